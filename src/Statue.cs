/*
 * A statue's Init takes the next ID from a counter shared by all statues, puts it at a random map
 * position, then hands it to the callback.
 */
using System;
using UnityEngine;

namespace Room.World_
{
    public class Statue : MonoBehaviour
    {
        private static int nextID = 0;

        public int ID { get; private set; }
        /// <summary>Its index in NetworkResources.Statues.</summary>
        public int ResourceID;
        public float RespawnTime;

        public void Init(Action<Statue> callback)
        {
            ID = nextID++;
            transform.position = World.RandomPosition();
            callback(this);
        }
    }
}

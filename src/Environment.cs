using System;
using UnityEngine;

namespace Room.World_.Environment_
{
    /// <summary>A tree, a stone and the like: it gives its loot when its health is gone.</summary>
    public class Environment : MonoBehaviour
    {
        private static int nextID = 0;

        public int ID { get; private set; }
        /// <summary>Its index in NetworkResources.Environment.</summary>
        public int ResourceID;
        public int Health;
        public Loot[] Loot;
        public Transform Transform => transform;

        public void Init(Action<Environment> callback)
        {
            ID = nextID++;
            transform.position = World.RandomPosition();
            callback(this);
        }
    }
}

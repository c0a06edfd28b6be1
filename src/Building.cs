/*
 * Init takes the next ID from a counter shared by all buildings, places the building and turns it
 * about the z axis, and sets Health to MaxHealth, so MaxHealth must be set before Init; a wall
 * starts at 300.
 */
using UnityEngine;

namespace Room.World_.Building_
{
    public class Building : MonoBehaviour
    {
        private static int nextID = 0;

        public int ID { get; private set; }
        /// <summary>Its index in NetworkResources.Buildings.</summary>
        public int ResourceID;
        /// <summary>Its kind, for the per-player counts.</summary>
        public int BuildingID;
        public int Health;
        public int MaxHealth;
        public Loot[] Loot;
        public Transform Transform => transform;

        public void Init(Vector2 position, float rotation, Player owner)
        {
            ID = nextID++;
            Transform.position = position;
            Transform.eulerAngles = new Vector3(0, 0, rotation);
            Health = MaxHealth;
        }
    }
}

using System;
using UnityEngine;

namespace Room.World_.Mobs_
{
    public class Mob : MonoBehaviour
    {
        private static int nextID = 0;

        public int ID { get; private set; }
        /// <summary>Its index in NetworkResources.Mobs.</summary>
        public int ResourceID;
        public int Health;
        public int MaxHealth;
        public Loot[] Loot;
        public float RespawnTime;
        public Transform Transform => transform;
        public Rigidbody2D Rigidbody => GetComponent<Rigidbody2D>();

        public void Init(Action<Mob> callback)
        {
            ID = nextID++;
            Health = MaxHealth;
            transform.position = World.RandomPosition();
            callback(this);
        }

        /// <summary>Pushes the mob away from that point with that force.</summary>
        public void AddKnockback(Vector2 from, float force)
        {
            Rigidbody.velocity = ((Vector2)Transform.position - from).normalized * force;
        }

        /// <summary>Turns the mob to face its attacker; null when no player dealt the damage.</summary>
        public void OnHit(IHealth attacker)
        {
            if (attacker == null) return;
            Vector2 direction = (Vector2)attacker.Transform.position - (Vector2)Transform.position;
            Transform.eulerAngles = new Vector3(0, 0, MathF.Atan2(direction.y, direction.x) * 180 / MathF.PI);
        }

        /// <summary>Brings a new mob of its kind, after its RespawnTime.</summary>
        public void OnDead(IHealth killer)
        {
            Server.SpawnMob(NetworkResources.Mobs[ResourceID]);
        }
    }
}

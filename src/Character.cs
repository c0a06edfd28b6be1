using Room.World_;
using UnityEngine;

namespace Room
{
    /// <summary>The player's body.</summary>
    public class Character : MonoBehaviour, IHealth
    {
        public int Health { get; set; }
        public int ToolID { get; set; }
        public CharacterAbilities Abilities { get; set; } = new CharacterAbilities();
        public Transform Transform => transform;
        public Rigidbody2D Rigidbody => GetComponent<Rigidbody2D>();

        /// <summary>Gives the character that health and puts it at a spawn place on the map.</summary>
        public void Init(int id, int health)
        {
            Health = health;
            transform.position = World.RandomPosition();
        }
    }
}

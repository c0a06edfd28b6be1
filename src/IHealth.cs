using UnityEngine;

namespace Room
{
    /// <summary>What has health and can hit: a mob turns to face it.</summary>
    public interface IHealth
    {
        int Health { get; set; }
        Transform Transform { get; }
    }
}

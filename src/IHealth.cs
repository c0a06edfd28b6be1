using UnityEngine;

namespace Room
{
    /// <summary>What a character is to a mob that it hits: the mob turns to face it.</summary>
    public interface IHealth
    {
        Transform Transform { get; }
    }
}

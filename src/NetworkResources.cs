/*
 * Builds, once per process, the prefabs the server copies to fill the world. Each entry sets its
 * ResourceID to its own index in its array, and Mob.OnDead finds its prefab again by that index,
 * so an entry that is added or moved must keep the two equal.
 */
using System;
using Room.World_.Building_;
using Room.World_.Mobs_;
using UnityEngine;

namespace Room.World_
{
    /// <summary>What the world is made from. A prefab is a GameObject holding the component with its values; Instantiate copies it.</summary>
    public static class NetworkResources
    {
        /// <summary>
        /// A tree or stone sets Health itself and has no MaxHealth to reset from, so each copy
        /// starts with the prefab's 100 or 200.
        /// </summary>
        public static readonly Environment_.Environment[] Environment =
        {
            Prefab<Environment_.Environment>("Tree", tree => { tree.ResourceID = 0; tree.Health = 100; tree.Loot = new[] { new Loot(ItemType.Wood, 10) }; }),
            Prefab<Environment_.Environment>("Stone", stone => { stone.ResourceID = 1; stone.Health = 200; stone.Loot = new[] { new Loot(ItemType.Stone, 10) }; })
        };

        /// <summary>
        /// BuildingID indexes Player.BuildingsMaxCounts and BuildingsCounts, so the wall, kind 0,
        /// gets the limit 20 and the door 5; a new kind needs a slot in both.
        /// </summary>
        public static readonly Building[] Buildings =
        {
            Prefab<Building>("Wall", wall => { wall.ResourceID = 0; wall.BuildingID = 0; wall.MaxHealth = 300; wall.Loot = new[] { new Loot(ItemType.Wood, 5) }; }),
            Prefab<Building>("Door", door => { door.ResourceID = 1; door.BuildingID = 1; door.MaxHealth = 200; door.Loot = new[] { new Loot(ItemType.Wood, 3) }; })
        };

        /// <summary>The full health of each skin.</summary>
        public static readonly int[] SkinHealths = { 100, 150, 200 };

        public static readonly Mob[] Mobs =
        {
            Prefab<Mob>("Wolf", wolf => { wolf.ResourceID = 0; wolf.MaxHealth = 50; wolf.RespawnTime = 10; wolf.Loot = new[] { new Loot(ItemType.Meat, 2) }; }),
            Prefab<Mob>("Bear", bear => { bear.ResourceID = 1; bear.MaxHealth = 120; bear.RespawnTime = 20; bear.Loot = new[] { new Loot(ItemType.Meat, 5) }; })
        };

        public static readonly Statue[] Statues =
        {
            Prefab<Statue>("Statue", statue => { statue.ResourceID = 0; statue.RespawnTime = 5; })
        };

        private static T Prefab<T>(string name, Action<T> values) where T : Component, new()
        {
            GameObject prefab = new GameObject(name);
            T component = prefab.AddComponent<T>();
            // Only mobs get a Rigidbody2D here, since Mob.Rigidbody and AddKnockback read it;
            // without it the knockback would find no body.
            if (component is Mob) _ = prefab.AddComponent<Rigidbody2D>();
            values(component);
            return component;
        }
    }
}

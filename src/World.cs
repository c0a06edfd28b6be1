using System.Collections.Generic;
using Room.World_.Mobs_;
using UnityEngine;

namespace Room.World_
{
    public static class World
    {
        /// <summary>The map spans from -MapSize to MapSize on each axis.</summary>
        public const float MapSize = 100;

        public static Dictionary<int, Environment_.Environment> Environment = new Dictionary<int, Environment_.Environment>();
        public static Dictionary<int, Mob> Mobs = new Dictionary<int, Mob>();
        public static Dictionary<int, Statue> Statues = new Dictionary<int, Statue>();

        /// <summary>The bytes of the world in Join and Reconnect beside the counts: 28 an environment, 28 a mob, 16 a statue and 4 for the battle time.</summary>
        public static int BufferSize => Environment.Count * 28 + Mobs.Count * 28 + Statues.Count * 16 + 4;

        /// <summary>Fills the world: each kind of environment 20 times, each mob 5 times, each statue once.</summary>
        public static void Init()
        {
            for (int i = 0; i < 20; i++)
            {
                foreach (Environment_.Environment environment in NetworkResources.Environment) Server.SpawnEnvironment(environment);
            }
            for (int i = 0; i < 5; i++)
            {
                foreach (Mob mob in NetworkResources.Mobs) Server.SpawnMob(mob);
            }
            foreach (Statue statue in NetworkResources.Statues) Server.SpawnStatue(statue);
        }

        public static void GenerateBullet(int resourceID, float pos_x, float pos_y, float rotation, int ownerID, ObjectType ownerType)
        {
            Server.SendCreateBullet(resourceID, pos_x, pos_y, rotation, ownerID, ownerType);
        }

        public static Vector2 RandomPosition()
        {
            return new Vector2(Random.Range(-MapSize, MapSize), Random.Range(-MapSize, MapSize));
        }
    }
}

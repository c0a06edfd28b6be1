/*
 * Keeps one player's server-side state: the constructor takes the next player ID, records the host
 * and connection Send goes through, sizes BuildingsCounts to BuildingsMaxCounts and builds the
 * character's GameObject with a Rigidbody2D and a Character whose health comes from the skin.
 * ChangeConnection swaps that address and clears disconnected, so later sends reach the new
 * connection.
 */
using System;
using System.Collections.Generic;
using Room.World_;
using Room.World_.Building_;
using UnityEngine;

namespace Room
{
    public class Player
    {
        private static int nextID = 0;

        public int ID { get; private set; }
        public long AccountID { get; private set; }
        public int Host { get; private set; }
        public int Connection { get; private set; }
        public string Nickname { get; private set; }
        public int SkinID { get; private set; }
        public int Rating { get; set; }
        public Clan Clan { get; set; }
        public Character Character { get; private set; }

        public Dictionary<int, Building> Buildings = new Dictionary<int, Building>();
        /// <summary>How many buildings of each kind (Building.BuildingID) a player may have.</summary>
        public int[] BuildingsMaxCounts = { 20, 5 };
        public int[] BuildingsCounts;

        public bool disconnected;
        public bool HasConnection;
        public int MovesCount;
        public int AllPing;
        public DateTime lastMoveTime = DateTime.Now;

        public Player(int connection, int host, long accountId, string nickname, int skinId)
        {
            ID = nextID++;
            Connection = connection;
            Host = host;
            AccountID = accountId;
            Nickname = nickname;
            SkinID = skinId;
            // One count per building kind, each starting at 0, kept the same length as
            // BuildingsMaxCounts since Building.BuildingID indexes both.
            BuildingsCounts = new int[BuildingsMaxCounts.Length];

            GameObject body = new GameObject(nickname);
            _ = body.AddComponent<Rigidbody2D>();
            Character = body.AddComponent<Character>();
            // skinId indexes SkinHealths, so only 0 to 2 are accepted and anything else makes the
            // constructor throw; skin 2 starts at 200.
            Character.Init(ID, NetworkResources.SkinHealths[skinId]);
        }

        public void Send(int channel, byte[] buffer, int count)
        {
            Server.Send(buffer, count, Host, Connection, channel);
        }

        public void ChangeConnection(int host, int connection)
        {
            Host = host;
            Connection = connection;
            disconnected = false;
        }
    }
}

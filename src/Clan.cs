/*
 * Holds a clan's name, owner and other members; the constructor takes the next ID from a counter
 * shared by all clans and sets the owner's Clan to the new clan.
 */
using System.Collections.Generic;

namespace Room
{
    public class Clan
    {
        private static int nextID = 0;

        public int ID { get; private set; }
        public string Name { get; private set; }
        public Player Owner { get; private set; }
        /// <summary>The members beside the owner.</summary>
        public List<Player> Members = new List<Player>();

        public Clan(string name, Player owner)
        {
            ID = nextID++;
            Name = name;
            Owner = owner;
            owner.Clan = this;
        }
    }
}

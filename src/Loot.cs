namespace Room.World_
{
    /// <summary>An item kind, sent as one byte.</summary>
    public enum ItemType : byte
    {
        Wood,
        Stone,
        Meat
    }

    public struct Loot
    {
        public ItemType Type;
        public int Count;

        public Loot(ItemType type, int count)
        {
            Type = type;
            Count = count;
        }
    }
}

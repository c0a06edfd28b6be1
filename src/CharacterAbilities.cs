using System;

namespace Room
{
    /// <summary>The character's ability levels, a byte each; a new character has the lowest, 0.</summary>
    public class CharacterAbilities
    {
        public const int DataSize = 4;

        private readonly byte[] levels = new byte[DataSize];

        public byte[] Serialize()
        {
            return (byte[])levels.Clone();
        }

        public static CharacterAbilities Deserialize(byte[] buffer, int offset)
        {
            CharacterAbilities abilities = new CharacterAbilities();
            Array.Copy(buffer, offset, abilities.levels, 0, DataSize);
            return abilities;
        }
    }
}

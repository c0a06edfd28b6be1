namespace Room
{
    /// <summary>A client that has connected and not joined: it gets the player count.</summary>
    public class Listener
    {
        public int Host { get; private set; }
        public int Connection { get; private set; }

        public Listener(int host, int connection)
        {
            Host = host;
            Connection = connection;
        }
    }
}

/*
 * Lets the handler tests play clients against one in-process Server: a Client writes framed
 * messages and reads framed replies, and the test thread is the only one running engine frames, so
 * every wait runs them itself or the Server would never read a message. GameTest starts the Server
 * once, speeds game time while waiting, joins players under fresh account numbers, and reads
 * replies by byte offset, with Walk stepping over the variable-length parts of a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Room.World_;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Room.Tests
{
    /// <summary>A client over the stand-in transport on loopback; waiting for a message runs the engine's frames.</summary>
    public sealed class Client : IDisposable
    {
        private readonly TcpClient tcp;
        private readonly List<byte> received = new List<byte>();
        public int ID;
        public byte[] Joined;

        public Client(int port) => tcp = new TcpClient("127.0.0.1", port) { NoDelay = true };

        /// <summary>Sends the type and the fields; a string goes as its byte count and its UTF-8 bytes.</summary>
        public void Send(ReceiveMessageType type, params object[] fields)
        {
            MemoryStream message = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(message);
            // A zero placeholder for the length, patched once the body's size is known; the length
            // counts the type byte and fields but not itself.
            writer.Write(0);
            writer.Write((byte)type);
            foreach (object field in fields)
            {
                switch (field)
                {
                    case int value: writer.Write(value); break;
                    case long value: writer.Write(value); break;
                    case float value: writer.Write(value); break;
                    case byte value: writer.Write(value); break;
                    case byte[] value: writer.Write(value); break;
                    // Written by hand rather than with BinaryWriter.Write(string), whose prefix is
                    // variable-length; "hello" takes 4 + 5 bytes.
                    case string value: writer.Write(Encoding.UTF8.GetByteCount(value)); writer.Write(Encoding.UTF8.GetBytes(value)); break;
                }
            }
            byte[] bytes = message.ToArray();
            // For Send(GetPing) the body is just the type byte, so the length written is 1.
            BitConverter.GetBytes(bytes.Length - 4).CopyTo(bytes, 0);
            tcp.GetStream().Write(bytes);
        }

        public byte[] Next()
        {
            DateTime deadline = DateTime.Now.AddSeconds(5);
            while (true)
            {
                while (tcp.Available > 0)
                {
                    byte[] chunk = new byte[tcp.Available];
                    received.AddRange(chunk[..tcp.GetStream().Read(chunk)]);
                }
                if (received.Count >= 4)
                {
                    int length = BitConverter.ToInt32(received.GetRange(0, 4).ToArray());
                    if (received.Count >= 4 + length)
                    {
                        byte[] message = received.GetRange(4, length).ToArray();
                        received.RemoveRange(0, 4 + length);
                        return message;
                    }
                }
                Assert.True(DateTime.Now < deadline, "no message came");
                EngineLoop.RunFrame();
                Thread.Sleep(1);
            }
        }

        /// <summary>The next message of that type; the others are passed over.</summary>
        public byte[] Expect(SendMessageType type)
        {
            byte[] message;
            // Messages of other types are read and dropped, so a test that expects A and then B
            // also asserts that A comes first: had B come first, it would be lost and the second
            // wait would time out.
            do message = Next(); while (message[0] != (byte)type);
            return message;
        }

        /// <summary>The messages that come before the answer to a ping.</summary>
        public List<byte[]> UntilPing()
        {
            Send(ReceiveMessageType.GetPing);
            List<byte[]> messages = new List<byte[]>();
            // Messages come in order on one TCP connection, so this list holds whatever the server
            // sent this client before it answered the ping.
            for (byte[] message = Next(); message[0] != (byte)SendMessageType.Ping; message = Next()) messages.Add(message);
            return messages;
        }

        public void ExpectNone(SendMessageType type) => Assert.DoesNotContain(UntilPing(), message => message[0] == (byte)type);

        public void Dispose() => tcp.Dispose();
    }

    /// <summary>One Server for all the tests, started on the stand-in's frame loop; each test ends when none of its players is left.</summary>
    public abstract class GameTest : IDisposable
    {
        private static long nextAccount = 1;
        private readonly List<Client> clients = new List<Client>();

        static GameTest()
        {
            _ = new GameObject("Server").AddComponent<Server>();
            // Waits until the world holds 10 mobs, World.Init's 5 of each of its 2 kinds, and a
            // statue, so every test starts from a filled world.
            Advance(() => World.Mobs.Count == 10 && World.Statues.Count > 0);
        }

        /// <summary>Runs frames, with game time 100 times as fast, until the condition holds.</summary>
        protected static void Advance(Func<bool> until)
        {
            Time.timeScale = 100;
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!until())
            {
                Assert.True(DateTime.Now < deadline, "the condition did not come");
                EngineLoop.RunFrame();
                Thread.Sleep(1);
            }
            Time.timeScale = 1;
        }

        protected static void Advance(float seconds)
        {
            // Time.time is game time, so the end is counted in game seconds: Advance(15) called at
            // game time 50 returns once Time.time reaches 65.
            float end = Time.time + seconds;
            Advance(() => Time.time >= end);
        }

        protected Client Connect(int port = 8567)
        {
            Client client = new Client(port);
            clients.Add(client);
            return client;
        }

        protected Client Join(string name = "player", int skin = 0, long account = 0)
        {
            Client client = Connect();
            // The account is a long and goes as 8 bytes, then the name, then the skin as a 4-byte
            // int.
            client.Send(ReceiveMessageType.Join, account == 0 ? nextAccount++ : account, name, skin);
            client.Joined = client.Expect(SendMessageType.Join);
            client.ID = Int(client.Joined, 1);
            return client;
        }

        protected static void Move(Client client, float x, float y) => client.Send(ReceiveMessageType.MovePlayer, client.ID, x, y, 0f, 0f, 0f);

        protected static Player PlayerOf(Client client) => Server.Players[client.ID];

        protected static int Int(byte[] message, int offset) => BitConverter.ToInt32(message, offset);

        protected static float Float(byte[] message, int offset) => BitConverter.ToSingle(message, offset);

        /// <summary>Walks the players, world and clans of a Join (from 5) or a Reconnect (from 1): the offset after them, then the counts of environments, mobs and statues.</summary>
        protected static int[] Walk(byte[] message, int i, bool join)
        {
            // Worked: for a Join holding one player named "ab" with no 24-byte entries, the count
            // at 5 moves i to 9, the fixed 12 bytes to 21, the name, 24 bytes and the 4 ability
            // bytes to 55, the zero entry count to 59, and the Join's extra 8 bytes to 67, where
            // the environment count is read.
            int players = Int(message, i);
            i += 4;
            for (int p = 0; p < players; p++)
            {
                i += 12;
                i += 4 + Int(message, i) + 24 + CharacterAbilities.DataSize;
                i += 4 + 24 * Int(message, i);
            }
            if (join) i += 8;
            int environments = Int(message, i);
            i += 4 + 28 * environments;
            int mobs = Int(message, i);
            i += 4 + 28 * mobs;
            int statues = Int(message, i);
            i += 4 + 16 * statues + 4;
            int clans = Int(message, i);
            i += 4;
            for (int c = 0; c < clans; c++)
            {
                i += 4;
                i += 4 + Int(message, i) + 4;
                i += 4 + 4 * Int(message, i);
            }
            return new[] { i, environments, mobs, statues };
        }

        public void Dispose()
        {
            foreach (Client client in clients) client.Dispose();
            // The Server and world outlive each test, so without this wait a test's players could
            // still be in the next test's Join snapshot; a disconnected player stays 60 game
            // seconds, which passes fast under Advance.
            Advance(() => Server.Players.Count == 0 && Server.Listeners.Count == 0);
        }
    }
}

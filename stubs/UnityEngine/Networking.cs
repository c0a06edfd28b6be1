// Stands in for the Unity engine's transport, UnityEngine.Networking. It carries the messages over TCP:
// each message, both ways, is a 4-byte little-endian length and then that many bytes.
// Channels, sizes and SSL paths are taken and change nothing.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace UnityEngine.Networking
{
    public enum QosType { Reliable, ReliableFragmented, UnreliableFragmented }

    public enum NetworkEventType { DataEvent, ConnectEvent, DisconnectEvent, Nothing }

    public enum NetworkError { Ok = 0, WrongConnection = 2 }

    public class GlobalConfig { }

    public class ConnectionConfig
    {
        private readonly List<QosType> channels = new List<QosType>();

        public ushort FragmentSize;
        public ushort WebSocketReceiveBufferMaxSize;
        public uint UdpSocketReceiveBufferMaxSize;
        public string SSLCertFilePath;
        public string SSLCAFilePath;
        public string SSLPrivateKeyFilePath;

        public byte AddChannel(QosType value)
        {
            channels.Add(value);
            return (byte)(channels.Count - 1);
        }
    }

    public class HostTopology
    {
        /// <summary>
        /// The connection count is ignored, so a host here accepts any number of connections, where
        /// Unity's refuses those past maxDefaultConnections.
        /// </summary>
        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections) { }
    }

    public static class NetworkTransport
    {
        private class Host
        {
            public TcpListener Listener;
            public Dictionary<int, Socket> Connections = new Dictionary<int, Socket>();
            public int NextConnection = 1;
        }

        private static readonly List<Host> hosts = new List<Host>();

        public static void Init(GlobalConfig config) { }

        /// <summary>Listens on the port; host ids are given from 0 up.</summary>
        public static int AddHost(HostTopology topology, int port, string ip)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            hosts.Add(new Host { Listener = listener });
            return hosts.Count - 1;
        }

        /// <summary>
        /// This speaks plain TCP with the same length framing, not the WebSocket protocol that
        /// Unity's websocket host speaks.
        /// </summary>
        public static int AddWebsocketHost(HostTopology topology, int port, string ip) => AddHost(topology, port, ip);

        /// <summary>The next event of any host, without blocking: Nothing when nothing has come.</summary>
        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer, int bufferSize, out int receivedSize, out byte error)
        {
            channelId = 0;
            receivedSize = 0;
            error = (byte)NetworkError.Ok;
            byte[] header = new byte[4];
            for (hostId = 0; hostId < hosts.Count; hostId++)
            {
                Host host = hosts[hostId];
                if (host.Listener.Pending())
                {
                    connectionId = host.NextConnection++;
                    host.Connections[connectionId] = host.Listener.AcceptSocket();
                    return NetworkEventType.ConnectEvent;
                }
                foreach (KeyValuePair<int, Socket> connection in host.Connections)
                {
                    connectionId = connection.Key;
                    Socket socket = connection.Value;
                    int available = socket.Available;
                    if (available >= 4 && socket.Receive(header, SocketFlags.Peek) == 4 && available - 4 >= BinaryPrimitives.ReadInt32LittleEndian(header))
                    {
                        _ = socket.Receive(header);
                        receivedSize = BinaryPrimitives.ReadInt32LittleEndian(header);
                        // bufferSize is never checked: a message longer than the buffer makes
                        // Socket.Receive throw, where Unity's Receive returns a MessageToLong
                        // error instead.
                        for (int read = 0; read < receivedSize;) read += socket.Receive(buffer, read, receivedSize - read, SocketFlags.None);
                        return NetworkEventType.DataEvent;
                    }
                    if (available == 0 && socket.Poll(0, SelectMode.SelectRead))
                    {
                        _ = host.Connections.Remove(connectionId);
                        socket.Close();
                        return NetworkEventType.DisconnectEvent;
                    }
                }
            }
            hostId = 0;
            connectionId = 0;
            return NetworkEventType.Nothing;
        }

        /// <summary>Sends one message; WrongConnection when that connection is not open.</summary>
        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            error = (byte)NetworkError.WrongConnection;
            if (hostId >= hosts.Count || !hosts[hostId].Connections.TryGetValue(connectionId, out Socket socket)) return false;
            byte[] message = new byte[4 + size];
            BinaryPrimitives.WriteInt32LittleEndian(message, size);
            Array.Copy(buffer, 0, message, 4, size);
            try
            {
                _ = socket.Send(message);
            }
            catch (SocketException)
            {
                return false;
            }
            error = (byte)NetworkError.Ok;
            return true;
        }
    }
}

/*
 * Runs the authoritative multiplayer game server as a Unity component. Start opens a UDP host and
 * a WebSocket host through UNET's NetworkTransport, and Update drains every queued network event
 * each frame. Data events are dispatched on their first byte to ExecuteRequest, which reads
 * fixed-offset BitConverter fields from the shared static receive buffer and updates players,
 * clans, buildings and world objects. Most handlers then rewrite the type byte of that same buffer
 * and relay it to every player. Server-side game code reuses this path by writing a request into
 * the buffer and calling ExecuteRequest with host and connection 0. New connections start as
 * listeners that only receive player counts; Join turns one into a player, and a disconnected
 * player is kept for 60 seconds so that Reconnect can reclaim it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Room.World_;
using Room.World_.Building_;
using Room.World_.Environment_;
using Room.World_.Mobs_;
using UnityEngine;
using UnityEngine.Networking;

namespace Room
{
    public class Server : MonoBehaviour
    {
        /// <summary>
        /// Set in Start so that static members can start and stop coroutines on the one scene
        /// instance, as Join and Reconnect do through Instance.StopCoroutine.
        /// </summary>
        public static Server Instance { get; private set; }

        /// <summary>
        /// Channel ids stay -1 until Start registers the channels on the connection config; every
        /// send in this class passes one of these three, so sending before Start would pass -1.
        /// </summary>
        public static int ReliableChannel { get; private set; } = -1;
        public static int ReliableFragmentedChannel { get; private set; } = -1;
        public static int UnReliableFragmentedChannel { get; private set; } = -1;

        /// <summary>
        /// Ids returned by AddHost and AddWebsocketHost. Receive reports which host a connection
        /// came through, and the (host, connection) pair identifies a client everywhere in this
        /// class.
        /// </summary>
        public static int Host { get; private set; }
        public static int WebHost { get; private set; }
        /// <summary>
        /// Set as the last step of Start; Update ignores the network until it is true.
        /// </summary>
        public static bool IsInitilized { get; private set; } = false;

        /// <summary>
        /// Join and Reconnect send the whole seconds elapsed since this moment, wrapped to a
        /// 720-second cycle.
        /// </summary>
        public static DateTime StartTime;

        /// <summary>
        /// Join refuses new players once Players holds this many, and every Update message to
        /// listeners carries it next to the current count.
        /// </summary>
        private static int MaxPlayerCount = 100;

        /// <summary>
        /// Connections that have connected but not joined; they receive only the 9-byte Update
        /// messages with player counts. A Join or a disconnect removes the entry.
        /// </summary>
        public static List<Listener> Listeners = new List<Listener>();
        /// <summary>
        /// Maps a live connection, packed by IntIntToLong, to its player. ExecuteRequest uses it to
        /// accept most message types. A disconnected player is removed from here at once but stays
        /// in Players during the grace period.
        /// </summary>
        public static Dictionary<long, Player> PlayerConnections = new Dictionary<long, Player>();
        /// <summary>
        /// Every player by ID, including disconnected ones still waiting out the grace period; all
        /// broadcasts loop over its values.
        /// </summary>
        public static Dictionary<int, Player> Players = new Dictionary<int, Player>();
        /// <summary>
        /// Holds an entry only while a disconnected player waits for removal, so Reconnect uses its
        /// presence to decide whether a player can be reclaimed.
        /// </summary>
        public static Dictionary<int, Coroutine> DisconnectCoroutines = new Dictionary<int, Coroutine>();

        /// <summary>
        /// A clan is removed when its owner is removed or when the owner sends DestroyClan.
        /// </summary>
        public static Dictionary<int, Clan> Clans = new Dictionary<int, Clan>();

        /// <summary>
        /// Receive buffer handed to NetworkTransport.Receive. ExecuteRequest reads from it, most
        /// handlers rewrite it in place and relay it, and the server-side damage and animation
        /// helpers fill it with a request before calling ExecuteRequest, so anything still in it
        /// from a received message is overwritten.
        /// </summary>
        private static byte[] buffer = new byte[65535];
        /// <summary>
        /// Scratch buffer for messages built from scratch. Every builder starts at index 0, so a
        /// message must be sent before another builder runs. It is kept apart from buffer, so
        /// building a message here does not disturb a reply still held in buffer.
        /// </summary>
        private static byte[] sendBuffer = new byte[65535];

        private void Start()
        {
            Instance = this;
            // Invariant culture makes float formatting in log messages independent of the machine
            // locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // The transport has to be initialised before any connection config or host is created.
            NetworkTransport.Init(new GlobalConfig());

            var config = new ConnectionConfig();
            // Messages on the fragmented channels are split into 900-byte fragments, so a join
            // snapshot of several kilobytes travels as many fragments.
            config.FragmentSize = 900;
            // Reliable carries single events, ReliableFragmented carries the large Join and
            // Reconnect snapshots, and UnreliableFragmented carries the frequent MapUpdate
            // replies, where a lost packet is replaced by the next one.
            ReliableChannel = config.AddChannel(QosType.Reliable);
            ReliableFragmentedChannel = config.AddChannel(QosType.ReliableFragmented);
            UnReliableFragmentedChannel = config.AddChannel(QosType.UnreliableFragmented);
            config.WebSocketReceiveBufferMaxSize = 45000;
            config.UdpSocketReceiveBufferMaxSize = 45000;
            // TLS is configured only when all three files exist in the working directory; if any
            // one is missing, no certificate paths are set.
            if (File.Exists("certificate.crt") && File.Exists("ca_bundle.crt") && File.Exists("private.key"))
            {
                config.SSLCertFilePath = "certificate.crt";
                config.SSLCAFilePath = "ca_bundle.crt";
                config.SSLPrivateKeyFilePath = "private.key";
            }

            // Both hosts share this topology, which allows up to 1000 connections per host.
            var topology = new HostTopology(config, 1000);
            // UDP clients connect on port 8567 and WebSocket clients on port 8568, both bound on
            // all interfaces.
            Host = NetworkTransport.AddHost(topology, 8567, "0.0.0.0");
            WebHost = NetworkTransport.AddWebsocketHost(topology, 8568, "0.0.0.0");

            StartTime = DateTime.Now;
            // The world is initialised after both hosts exist and before IsInitilized lets Update
            // handle messages.
            Room.World_.World.Init();

            IsInitilized = true;
        }

        private void Update()
        {
            // Update does nothing until Start has finished.
            if (!IsInitilized) return;
            NetworkEventType recData = NetworkEventType.Nothing;
            // Receiving repeats until the queue is empty, so every event queued since the last
            // frame is handled in this frame; the Nothing case returns at once.
            do
            {
                recData = NetworkTransport.Receive(out int host, out int connection, out int channelId, buffer, buffer.Length, out int dataSize, out byte error);
                switch (recData)
                {
                    case NetworkEventType.Nothing:
                        return;
                    case NetworkEventType.DataEvent:
                        // Data whose first byte is 117 is dropped without being dispatched.
                        if (buffer[0] != 117)
                        {
                            // MovePlayer and PlayerAnimation arrive continuously, so only other
                            // message types are logged.
                            if (buffer[0] != (int)ReceiveMessageType.MovePlayer &&
                                buffer[0] != (int)ReceiveMessageType.PlayerAnimation)
                            {
                                Debug.Log($"Data: {(ReceiveMessageType)buffer[0]}");
                            }

                            // The first byte is cast straight to ReceiveMessageType; the handler
                            // reads the rest of the message from buffer at fixed offsets.
                            ExecuteRequest((ReceiveMessageType)buffer[0], host, connection);
                        }
                        break;
                    case NetworkEventType.ConnectEvent:
                        Debug.Log("Listener Connected");
                        // Every new connection counts as a listener until it sends Join.
                        Listeners.Add(new Listener(host, connection));

                        {
                            // Update message, 9 bytes: type byte, current player count (4 bytes)
                            // and MaxPlayerCount (4 bytes); with 37 players it carries 37 and 100.
                            int i = 0;
                            sendBuffer[i++] = (int)SendMessageType.Update;
                            CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, i);
                            i += 4;
                            CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, i);
                            i += 4;

                            Send(sendBuffer, 9, host, connection, ReliableChannel);
                        }
                        break;
                    case NetworkEventType.DisconnectEvent:
                        // The closed connection may belong to a listener or to a player, so both
                        // collections are searched.
                        for(int i = 0; i < Listeners.Count; i++)
                        {
                            if (Listeners[i].Host == host && Listeners[i].Connection == connection)
                            {
                                Debug.Log("Listener Disconnected");
                                Listeners.RemoveAt(i);
                                break;
                            }
                        }

                        foreach (Player player in Players.Values)
                        {
                            if (player.Host == host && player.Connection == connection)
                            {
                                Debug.Log("Player Disconnected");
                                // The player stays in Players with its character and buildings;
                                // only the connection mapping is dropped, so nothing received on
                                // this connection acts for the player any more.
                                player.disconnected = true;
                                _ = PlayerConnections.Remove(IntIntToLong(player.Host, player.Connection));
                                // Assigning through the indexer replaces an earlier entry for the
                                // same ID instead of throwing.
                                DisconnectCoroutines[player.ID] = StartCoroutine(DissconnectCoroutine(player));
                                break;
                            }
                        }
                        break;
                }
            }
            while (recData != NetworkEventType.Nothing);
        }

        /// <summary>
        /// Waits 60 seconds and then removes the player completely. Reconnect, or a Join for the
        /// same account, stops this coroutine before it gets here. The removal steps match the ones
        /// in Join's removeOldPlayer.
        /// </summary>
        private IEnumerator DissconnectCoroutine(Player player)
        {
            yield return new WaitForSeconds(60);
            _ = DisconnectCoroutines.Remove(player.ID);
            _ = Players.Remove(player.ID);
            Destroy(player.Character.gameObject);

            if (player.Clan != null)
            {
                // When the owner leaves, the whole clan is dropped from Clans; any other member
                // only leaves the member list.
                if (player.Clan.Owner == player) _ = Clans.Remove(player.Clan.ID);
                else _ = player.Clan.Members.Remove(player);
            }

            // PlayerQuit is the type byte and the 4-byte player ID. The player was removed from
            // Players first, so the loop does not send it to the player who left.
            sendBuffer[0] = (byte)SendMessageType.PlayerQuit;
            _ = CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, 1);
            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, 5);
            }

            {
                // Listeners get the reduced player count.
                int i = 0;
                sendBuffer[i++] = (int)SendMessageType.Update;
                CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, i);
                i += 4;
                CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, i);
                i += 4;

                for (int i2 = 0; i2 < Listeners.Count; i2++)
                {
                    Send(sendBuffer, 9, Listeners[i2].Host, Listeners[i2].Connection, ReliableChannel);
                }
            }
        }

        /// <summary>
        /// Writes a request into the receive buffer with the layout a client uses: mob ID at 1,
        /// damage at 5, knockback position at 9 and 13, force at 17 and attacking player at 21. It
        /// then handles the request with host and connection 0, whose packed key 0 passes the
        /// connection check in ExecuteRequest. The offset i is only used for writing.
        /// </summary>
        public static void SendMobDamage(int id, int damage, Vector2 pos, float knockBackForce, int playerId)
        {
            int i = 0;
            buffer[i++] = (int)ReceiveMessageType.MobDamage;

            CopyBuffer(BitConverter.GetBytes(id), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(damage), buffer, i);
            i += 4;

            CopyBuffer(BitConverter.GetBytes(pos.x), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(pos.y), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(knockBackForce), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(playerId), buffer, i);
            i += 4;

            ExecuteRequest(ReceiveMessageType.MobDamage, 0, 0);
        }

        /// <summary>
        /// Same layout as the mob request minus the force, so the player ID lands at 17. The
        /// handler relays the first 21 bytes, which cover all of these fields.
        /// </summary>
        public static void SendEnvironmentDamage(int id, int damage, Vector2 pos, int playerId)
        {
            int i = 0;
            buffer[i++] = (int)ReceiveMessageType.EnvironmentDamage;
            CopyBuffer(BitConverter.GetBytes(id), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(damage), buffer, i);
            i += 4;

            CopyBuffer(BitConverter.GetBytes(pos.x), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(pos.y), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(playerId), buffer, i);
            i += 4;


            ExecuteRequest(ReceiveMessageType.EnvironmentDamage, 0, 0);
        }

        /// <summary>
        /// Building owner ID at 1, building ID at 5, damage at 9, position at 13 and 17, attacking
        /// player at 21. This is the offset layout the BuildingDamage case reads.
        /// </summary>
        public static void SendBuildingDamage(int ownerID, int id, int damage, Vector2 pos, int playerId)
        {
            int i = 0;
            buffer[i++] = (int)ReceiveMessageType.BuildingDamage;
            CopyBuffer(BitConverter.GetBytes(ownerID), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(id), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(damage), buffer, i);
            i += 4;

            CopyBuffer(BitConverter.GetBytes(pos.x), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(pos.y), buffer, i);
            i += 4;
            CopyBuffer(BitConverter.GetBytes(playerId), buffer, i);
            i += 4;


            ExecuteRequest(ReceiveMessageType.BuildingDamage, 0, 0);
        }

        /// <summary>
        /// Copies fromBuffer from fromStart up to fromEnd into toBuffer starting at index, where
        /// fromEnd -1 means the whole array. It returns index plus the length of fromBuffer, which
        /// callers use as the next write position; copying 4 bytes at 9 returns 13. Writing past
        /// the end of toBuffer throws IndexOutOfRangeException.
        /// </summary>
        public static int CopyBuffer(byte[] fromBuffer, byte[] toBuffer, int index, int fromStart = 0, int fromEnd = -1)
        {
            if (fromEnd == -1)
            {
                fromEnd = fromBuffer.Length;
            }

            for (int i = fromStart; i < fromEnd; i++)
            {
                toBuffer[i + index - fromStart] = fromBuffer[i];
            }
            return index + fromBuffer.Length;
        }

        /// <summary>
        /// Обработка принятого массива байтов
        /// </summary>
        public static void ExecuteRequest(ReceiveMessageType msgType, int host, int connection)
        {
            // Internal callers pass host 0 and connection 0, which packs to 0. The third branch
            // accepts that key without a PlayerConnections entry and leaves player null, so every
            // case that requires the target to be the sender's own player breaks out for
            // server-side calls.
            long connId = IntIntToLong(host, connection);
            // Join and Reconnect are handled before the connection check because the sender has no
            // player bound yet.
            if (msgType.Equals(ReceiveMessageType.Join))
            {
                #region Join

                // The joining connection stops being a listener and so no longer receives Update
                // messages, whether or not the join succeeds.
                for (int i = 0; i < Listeners.Count; i++)
                {
                    if (Listeners[i].Host == host && Listeners[i].Connection == connection)
                    {
                        Listeners.RemoveAt(i);
                        break;
                    }
                }

                // Join payload: 8-byte account ID at 1, name length at 9, UTF-8 name from 13, then
                // the 4-byte skin ID right after the name.
                long playerAccountId = BitConverter.ToInt64(buffer, 1);

                Action removeOldPlayer = null;
                // Removal is deferred into a lambda because changing Players while enumerating it
                // would throw InvalidOperationException. If several players match, only the last
                // match is removed.
                foreach (Player player in Players.Values)
                {
                    // A match is either the same account on another session or a player already
                    // bound to this exact connection.
                    if (player.AccountID == playerAccountId || (player.Host == host && player.Connection == connection))
                    {
                        removeOldPlayer = () =>
                        {
                            // A pending grace-period removal is cancelled so that it cannot remove
                            // the player a second time later.
                            if (DisconnectCoroutines.TryGetValue(player.ID, out Coroutine routine))
                            {
                                Instance.StopCoroutine(routine);
                                _ = DisconnectCoroutines.Remove(player.ID);
                            }

                            // Only a session on a different connection is told, through a 2-byte
                            // Exception message with code 2; a rejoin on the same connection gets
                            // no such message.
                            if (host != player.Host || connection != player.Connection)
                            {
                                sendBuffer[0] = (byte)SendMessageType.Exception;
                                sendBuffer[1] = 2;
                                player.Send(ReliableChannel, sendBuffer, 2);
                            }

                            _ = PlayerConnections.Remove(IntIntToLong(player.Host, player.Connection));
                            _ = Players.Remove(player.ID);
                            Destroy(player.Character.gameObject);

                            if (player.Clan != null)
                            {
                                if (player.Clan.Owner == player) _ = Clans.Remove(player.Clan.ID);
                                else _ = player.Clan.Members.Remove(player);
                            }

                            // The same quit broadcast and listener update as in
                            // DissconnectCoroutine.
                            sendBuffer[0] = (byte)SendMessageType.PlayerQuit;
                            _ = CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, 1);
                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, sendBuffer, 5);
                            }

                            {
                                int i = 0;
                                sendBuffer[i++] = (int)SendMessageType.Update;
                                CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, i);
                                i += 4;
                                CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, i);
                                i += 4;

                                for (int i2 = 0; i2 < Listeners.Count; i2++)
                                {
                                    Send(sendBuffer, 9, Listeners[i2].Host, Listeners[i2].Connection, ReliableChannel);
                                }
                            }
                        };
                    }
                }

                if (removeOldPlayer != null)
                {
                    removeOldPlayer();
                }

                // Players in the grace period still count towards the cap.
                if (Players.Count < MaxPlayerCount)
                {
                    int byteCount = BitConverter.ToInt32(buffer, 9);
                    string joinName = Encoding.UTF8.GetString(buffer, 13, byteCount);
                    int skinID = BitConverter.ToInt32(buffer, 13 + byteCount);
                    // The new player is not in Players until the snapshot has been sent, so the
                    // loops below cover only the players already there.
                    Player playerToAdd = new Player(connection, host, playerAccountId, joinName, skinID);
                    // Dictionary.Add throws if this connection key is already mapped; a player
                    // bound to this connection was removed by removeOldPlayer just above.
                    PlayerConnections.Add(connId, playerToAdd);

                    // Variable parts of the snapshot size: each existing player's UTF-8 name, plus
                    // a 4-byte building count and 24 bytes per building (six 4-byte fields).
                    int playerNamesBufferCountSum = 0;
                    int buildingsBufferCountSum = 0;
                    foreach (Player player in Players.Values)
                    {
                        playerNamesBufferCountSum += Encoding.UTF8.GetBytes(player.Nickname).Length;
                        buildingsBufferCountSum += 4 + 24 * player.Buildings.Count;
                    }

                    // Starts at 4 for the clan count. Each clan adds 16 bytes (ID, name length,
                    // owner ID, member count), its UTF-8 name and 4 bytes per member; a 4-byte
                    // name with 3 members adds 32.
                    int sumClanData = 4;
                    foreach (Clan clan in Clans.Values)
                    {
                        sumClanData += Encoding.UTF8.GetBytes(clan.Name).Length + clan.Members.Count * 4 + 16;
                    }

                    // Send length of the snapshot, computed apart from i2, so the two must stay in
                    // step when fields change. Each player record is 40 bytes: ID, name length,
                    // health, skin, rating and tool at 4 each, an 8-byte account ID and 8 bytes of
                    // position, plus the ability block. The 29 fixed bytes are 12 more than
                    // SendReconnect's 17, matching the new player's 4-byte ID and 8-byte spawn
                    // position.
                    int bufferSize = 29 + Players.Count * (40 + CharacterAbilities.DataSize) + playerNamesBufferCountSum + World_.World.BufferSize + buildingsBufferCountSum + sumClanData;

                    int i2 = 0;
                    // Snapshot header: type byte, the new player's ID and the number of existing
                    // players.
                    sendBuffer[i2++] = (byte)SendMessageType.Join;
                    i2 = CopyBuffer(BitConverter.GetBytes(playerToAdd.ID), sendBuffer, i2);
                    i2 = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, i2);

                    byte[] joinMessageNameBuffer = Encoding.UTF8.GetBytes(joinName);
                    // PlayerJoin for the players already present: 29 fixed bytes (type 1, ID 4,
                    // account 8, name length 4, skin 4, position 8) plus the name bytes.
                    byte[] joinMessage = new byte[joinMessageNameBuffer.Length + 29];
                    int joinMessageCount = 0;
                    joinMessage[joinMessageCount++] = (byte)SendMessageType.PlayerJoin;

                    joinMessageCount = CopyBuffer(BitConverter.GetBytes(playerToAdd.ID), joinMessage, joinMessageCount);

                    joinMessageCount = CopyBuffer(BitConverter.GetBytes(playerToAdd.AccountID), joinMessage, joinMessageCount);

                    joinMessageCount = CopyBuffer(BitConverter.GetBytes(joinMessageNameBuffer.Length), joinMessage, joinMessageCount);
                    joinMessageCount = CopyBuffer(joinMessageNameBuffer, joinMessage, joinMessageCount);
                    joinMessageCount = CopyBuffer(BitConverter.GetBytes(skinID), joinMessage, joinMessageCount);

                    joinMessageCount = CopyBuffer(BitConverter.GetBytes(playerToAdd.Character.Transform.position.x), joinMessage, joinMessageCount);
                    joinMessageCount = CopyBuffer(BitConverter.GetBytes(playerToAdd.Character.Transform.position.y), joinMessage, joinMessageCount);

                    // Each pass appends one existing player to the snapshot and also sends that
                    // player the PlayerJoin message about the newcomer.
                    foreach (Player player in Players.Values)
                    {
                        byte[] namesBuffer = Encoding.UTF8.GetBytes(player.Nickname);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.ID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.AccountID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(namesBuffer.Length), sendBuffer, i2);
                        i2 = CopyBuffer(namesBuffer, sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.Character.Health), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.SkinID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.Rating), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.x), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.Character.Transform.position.y), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(player.Character.ToolID), sendBuffer, i2);

                        i2 = CopyBuffer(player.Character.Abilities.Serialize(), sendBuffer, i2);


                        i2 = CopyBuffer(BitConverter.GetBytes(player.Buildings.Count), sendBuffer, i2);
                        // Each building is 24 bytes: ID, resource ID, health, x, y and z rotation.
                        foreach (Building building in player.Buildings.Values)
                        {
                            i2 = CopyBuffer(BitConverter.GetBytes(building.ID), sendBuffer, i2);
                            i2 = CopyBuffer(BitConverter.GetBytes(building.ResourceID), sendBuffer, i2);
                            i2 = CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, i2);
                            i2 = CopyBuffer(BitConverter.GetBytes(building.Transform.position.x), sendBuffer, i2);
                            i2 = CopyBuffer(BitConverter.GetBytes(building.Transform.position.y), sendBuffer, i2);
                            i2 = CopyBuffer(BitConverter.GetBytes(building.Transform.eulerAngles.z), sendBuffer, i2);
                        }

                        player.Send(ReliableChannel, joinMessage, joinMessage.Length);
                    }

                    // The newcomer's spawn position follows the player list.
                    i2 = CopyBuffer(BitConverter.GetBytes(playerToAdd.Character.Transform.position.x), sendBuffer, i2);
                    i2 = CopyBuffer(BitConverter.GetBytes(playerToAdd.Character.Transform.position.y), sendBuffer, i2);

                    #region Send Envs
                    // Each environment object is 28 bytes: ID, resource ID, x scale, x, y, z
                    // rotation and health.
                    i2 = CopyBuffer(BitConverter.GetBytes(World_.World.Environment.Count), sendBuffer, i2);
                    foreach (World_.Environment_.Environment environment in World_.World.Environment.Values)
                    {
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, i2);
                    }
                    #endregion
                    #region Send Mobs
                    // Mobs use the same 28-byte record as environment objects.
                    i2 = CopyBuffer(BitConverter.GetBytes(World_.World.Mobs.Count), sendBuffer, i2);
                    foreach (Mob mob in Room.World_.World.Mobs.Values)
                    {
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, i2);
                    }
                    #endregion
                    #region Send Statues
                    // Each statue is 16 bytes: ID, resource ID, x and y.
                    i2 = CopyBuffer(BitConverter.GetBytes(World_.World.Statues.Count), sendBuffer, i2);
                    foreach (Statue statue in World_.World.Statues.Values)
                    {
                        i2 = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, i2);
                    }
                    #endregion

                    TimeSpan timeOfBattle = DateTime.Now - StartTime;
                    // The cast runs before %, so whole elapsed seconds wrap every 720; after 1500
                    // seconds the value is 60.
                    i2 = CopyBuffer(BitConverter.GetBytes((int)timeOfBattle.TotalSeconds % 720), sendBuffer, i2);


                    i2 = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, i2);
                    foreach (Clan clan in Clans.Values)
                    {
                        byte[] nameBuffer = Encoding.UTF8.GetBytes(clan.Name);
                        i2 = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, i2);
                        i2 = CopyBuffer(BitConverter.GetBytes(nameBuffer.Length), sendBuffer, i2);
                        i2 = CopyBuffer(nameBuffer, sendBuffer, i2);
                        // -1 is written when Owner is null.
                        i2 = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, i2);

                        
                        i2 = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, i2);
                        for (int i3 = 0; i3 < clan.Members.Count; i3++)
                        {
                            i2 = CopyBuffer(BitConverter.GetBytes(clan.Members[i3].ID), sendBuffer, i2);
                        }
                    }


                    // The reliable fragmented channel is used because the snapshot can exceed one
                    // fragment.
                    playerToAdd.Send(ReliableFragmentedChannel, sendBuffer, bufferSize);

                    // Added only now, so the newcomer is missing from its own player list and
                    // received no PlayerJoin about itself.
                    Players.Add(playerToAdd.ID, playerToAdd);



                    // Listeners get the raised player count.
                    i2 = 0;
                    sendBuffer[i2++] = (int)SendMessageType.Update;
                    i2 = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, i2);
                    i2 = CopyBuffer(BitConverter.GetBytes(MaxPlayerCount), sendBuffer, i2);

                    for (int i3 = 0; i3 < Listeners.Count; i3++)
                    {
                        Send(sendBuffer, 9, Listeners[i3].Host, Listeners[i3].Connection, ReliableChannel);
                    }
                }
                else
                {
                    // At the cap the connection gets a 2-byte ServerFull exception. It is neither
                    // a player nor, since it was removed above, a listener.
                    int i2 = 0;
                    sendBuffer[i2++] = (byte)SendMessageType.Exception;
                    sendBuffer[i2++] = (byte)ExceptionType.ServerFull;

                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                }
                #endregion
            }
            else if (msgType.Equals(ReceiveMessageType.Reconnect))
            {
                #region Reconnect
                // Reconnect payload: player ID at 1. Only a player with a pending grace-period
                // coroutine can be reclaimed; that entry is removed and the coroutine stopped
                // before the player is rebound.
                int id = BitConverter.ToInt32(buffer, 1);
                if (DisconnectCoroutines.TryGetValue(id, out Coroutine routine))
                {
                    _ = DisconnectCoroutines.Remove(id);
                    Instance.StopCoroutine(routine);
                    Player player = Players[id];
                    // Dictionary.Add throws if this connection is already mapped to a player.
                    PlayerConnections.Add(connId, player);
                    // After the player is rebound to the new host and connection, it receives the
                    // full world snapshot.
                    player.ChangeConnection(host, connection);
                    SendReconnect(player);
                }
                else
                {
                    // A player that was never disconnected, or was already removed, cannot be
                    // reclaimed; the sender gets a 2-byte DoesntDisconnected exception.
                    int i = 0;
                    sendBuffer[i++] = (byte)SendMessageType.Exception;
                    sendBuffer[i++] = (byte)ExceptionType.DoesntDisconnected;

                    Send(sendBuffer, 2, host, connection, ReliableChannel);
                }
                #endregion
            }
            else if (PlayerConnections.TryGetValue(connId, out Player player) || connId == 0)
            {
                switch (msgType)
                {
                    case ReceiveMessageType.MovePlayer:
                        #region MovePlayer
                        {
                            // MovePlayer payload: player ID at 1, position at 5 and 9, z rotation
                            // at 13 and velocity at 17 and 21.
                            int id = BitConverter.ToInt32(buffer, 1);
                            // The ID in the message must name the sender's own player.
                            if (!Players.TryGetValue(id, out Player player1) || player1 != player) break;
                            player1.Character.Transform.position = new Vector2(BitConverter.ToSingle(buffer, 5), BitConverter.ToSingle(buffer, 9));
                            player1.Character.Rigidbody.velocity = new Vector2(BitConverter.ToSingle(buffer, 17), BitConverter.ToSingle(buffer, 21));
                            player1.Character.Transform.eulerAngles = new Vector3(0, 0, BitConverter.ToSingle(buffer, 13));
                            player1.HasConnection = true;

                            player1.MovesCount++;
                            // AllPing sums the milliseconds between consecutive MovePlayer
                            // messages and MovesCount counts them; Players[id] is the same object
                            // as player1.
                            player1.AllPing += (int)(DateTime.Now - Players[id].lastMoveTime).TotalMilliseconds;
                            player1.lastMoveTime = DateTime.Now;

                            // The reply is a MapUpdate centred on the moved player's new position.
                            float x = player1.Character.Transform.position.x;
                            float y = player1.Character.Transform.position.y;
                            float _x, _y;
                            int i = 0;
                            sendBuffer[i++] = (byte)SendMessageType.MapUpdate;
                            int playersCount = 0;
                            // Layout: type at 0, player count at 1 to 4 (written after the loop),
                            // 24-byte player records from 5 (ID, x, y, rotation, velocity x and
                            // y).
                            int playersIndex = 5;
                            foreach (Player _player in Players.Values)
                            {
                                if (!_player.Equals(player1))
                                {
                                    _x = _player.Character.Transform.position.x - x;
                                    _y = _player.Character.Transform.position.y - y;
                                    // A squared distance under 900 means within 30 units, without
                                    // taking a square root; offsets of 20 and 25 give 1025, so
                                    // that player is left out.
                                    if (_x * _x + _y * _y < 900)
                                    {
                                        playersCount++;
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.ID), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.position.x), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.position.y), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.eulerAngles.z), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Rigidbody.velocity.x), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Rigidbody.velocity.y), sendBuffer, playersIndex);
                                    }
                                }
                            }
                            CopyBuffer(BitConverter.GetBytes(playersCount), sendBuffer, 1);

                            // The mob section starts right after the player records with a 4-byte
                            // count slot; with 2 players the records end at 53, the mob count sits
                            // at 53 to 56 and mob records start at 57.
                            int mobsCountIndex = playersIndex;
                            int count = 0;
                            int mobsIndex = playersIndex + 4;
                            foreach (Mob mob in World_.World.Mobs.Values)
                            {
                                _x = mob.Transform.position.x - x;
                                _y = mob.Transform.position.y - y;
                                // Mobs with ResourceID 7 are sent at any distance; all others must
                                // be within 30 units.
                                if (mob.ResourceID.Equals(7) || _x * _x + _y * _y < 900)
                                {
                                    count++;
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), sendBuffer, mobsIndex);
                                }
                            }

                            CopyBuffer(BitConverter.GetBytes(count), sendBuffer, mobsCountIndex);

                            // Nothing is sent when nothing is near. mobsIndex is the total length:
                            // 2 players and 1 mob give 81 bytes.
                            if (playersCount + count > 0)
                                player1.Send(UnReliableFragmentedChannel, sendBuffer, mobsIndex);
                        }
                        break;
                    #endregion
                    // Same MapUpdate reply without changing position, velocity or ping statistics,
                    // and without the ResourceID 7 exception.
                    case ReceiveMessageType.NoMovePlayer:
                        #region NoMovePlayer
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(id, out Player player1) || player1 != player) break;
                            float x = player1.Character.Transform.position.x;
                            float y = player1.Character.Transform.position.y;
                            float _x, _y;
                            int i = 0;
                            sendBuffer[i++] = (byte)SendMessageType.MapUpdate;
                            int playersCount = 0;
                            int playersIndex = 5;
                            foreach (Player _player in Players.Values)
                            {
                                if (!ReferenceEquals(_player, player1))
                                {
                                    _x = _player.Character.Transform.position.x - x;
                                    _y = _player.Character.Transform.position.y - y;
                                    if (_x * _x + _y * _y < 900)
                                    {
                                        playersCount++;
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.ID), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.position.x), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.position.y), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.eulerAngles.z), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Rigidbody.velocity.x), sendBuffer, playersIndex);
                                        playersIndex = CopyBuffer(BitConverter.GetBytes(_player.Character.Rigidbody.velocity.y), sendBuffer, playersIndex);
                                    }
                                }
                            }
                            CopyBuffer(BitConverter.GetBytes(playersCount), sendBuffer, 1);

                            int mobsCountIndex = playersIndex;
                            int count = 0;
                            int mobsIndex = playersIndex + 4;

                            foreach (Mob mob in World_.World.Mobs.Values)
                            {
                                _x = mob.Transform.position.x - x;
                                _y = mob.Transform.position.y - y;
                                if (_x * _x + _y * _y < 900)
                                {
                                    count++;
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.x), sendBuffer, mobsIndex);
                                    mobsIndex = CopyBuffer(BitConverter.GetBytes(mob.Rigidbody.velocity.y), sendBuffer, mobsIndex);
                                }
                            }

                            CopyBuffer(BitConverter.GetBytes(count), sendBuffer, mobsCountIndex);

                            if (playersCount + count > 0)
                                player1.Send(UnReliableFragmentedChannel, sendBuffer, mobsIndex);
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.PlayerAnimation:
                        #region PlayerAnimation
                        // The received bytes are relayed with only the type byte changed: 6 bytes,
                        // to every player including the sender. Nothing checks that the content
                        // names the sender's own player.
                        buffer[0] = (int)SendMessageType.PlayerAnimation;
                        foreach (Player _player in Players.Values)
                        {
                            _player.Send(ReliableChannel, buffer, 6);
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.MobAnimation:
                        #region MobAnimation
                        // 9 bytes: type, mob ID and animation, the layout SendMobAnimation writes.
                        buffer[0] = (int)SendMessageType.MobAnimation;
                        foreach (Player _player in Players.Values)
                        {
                            _player.Send(ReliableChannel, buffer, 9);
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.PlayerTool:
                        #region PlayerTool
                        {
                            // Payload: player ID at 1 and tool ID at 5. The tool is stored so that
                            // later snapshots carry it, and the 9 bytes are relayed to everyone.
                            buffer[0] = (int)SendMessageType.Tool;
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(id, out Player player1) || player1 != player) break;

                            int toolID = BitConverter.ToInt32(buffer, 5);

                            player1.Character.ToolID = toolID;

                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 9);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.CreateBullet:
                        #region CreateBullet
                        {
                            // Payload: resource ID, x, y, rotation and owner ID, 4 bytes each from
                            // offset 1. The world creates the bullet and this case sends no reply
                            // itself.
                            int i = 1;
                            int resourceID = BitConverter.ToInt32(buffer, i);
                            i += 4;
                            float pos_x = BitConverter.ToSingle(buffer, i);
                            i += 4;
                            float pos_y = BitConverter.ToSingle(buffer, i);
                            i += 4;
                            float rotation = BitConverter.ToSingle(buffer, i);
                            i += 4;
                            int ownerID = BitConverter.ToInt32(buffer, i);
                            i += 4;

                            World_.World.GenerateBullet(resourceID, pos_x, pos_y, rotation, ownerID, ObjectType.Player);
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.EnvironmentDamage:
                        #region EnvironmentDamage
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            // Unknown IDs and objects already at zero health are ignored, so hits
                            // that arrive after destruction change nothing.
                            if (!World_.World.Environment.TryGetValue(id, out World_.Environment_.Environment environment) || environment.Health <= 0) break;
                            int damage = BitConverter.ToInt32(buffer, 5);
                            environment.Health -= damage;
                            // The new health overwrites the damage field, so clients receive the
                            // resulting health at offset 5.
                            _ = CopyBuffer(BitConverter.GetBytes(environment.Health), buffer, 5);
                            // A surviving object is relayed as 21 bytes. A destroyed one adds its
                            // loot count at 21 and 5 bytes per entry from 25 (type byte and 4-byte
                            // count); 2 entries give 35 bytes.
                            int ind = 21;
                            if (environment.Health <= 0)
                            {
                                Debug.Log($"Environment Destroy {{ID:{id}}}");
                                ind = 21 + environment.Loot.Length * 5 + 4;
                                _ = CopyBuffer(BitConverter.GetBytes(environment.Loot.Length), buffer, 21);
                                int i = 25;
                                for (int n = 0; n < environment.Loot.Length; n++)
                                {
                                    buffer[i++] = (byte)environment.Loot[n].Type;
                                    _ = CopyBuffer(BitConverter.GetBytes(environment.Loot[n].Count), buffer, i);
                                    i += 4;
                                }
                                // The object leaves the map first, then a replacement is spawned
                                // right away from the prefab for its ResourceID. SpawnEnvironment
                                // builds its message in sendBuffer, so the reply held in buffer
                                // survives until the broadcast below.
                                _ = World_.World.Environment.Remove(id);

                                SpawnEnvironment(NetworkResources.Environment[environment.ResourceID]);
                                Destroy(environment.gameObject);
                            }

                            buffer[0] = (int)SendMessageType.EnvironmentDamage;

                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, ind);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.MobDamage:
                        #region MobDamage
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            // Unknown mob IDs are ignored.
                            if (!World_.World.Mobs.TryGetValue(id, out Mob mob)) break;
                            int damage = BitConverter.ToInt32(buffer, 5);

 
                            {
                                // Damage is limited to the current health, and negative damage
                                // (healing) is limited so that health never passes MaxHealth.
                                // Health 10 with damage 15 becomes damage 10 and health 0; health
                                // 95 of 100 with damage -10 becomes -5 and health 100.
                                if (mob.Health - damage < 0) damage = mob.Health;
                                if (mob.Health - damage > mob.MaxHealth) damage = -(mob.MaxHealth - mob.Health);
                            }

                            mob.Health -= damage;
                            _ = CopyBuffer(BitConverter.GetBytes(mob.Health), buffer, 5);
                            int killerID = BitConverter.ToInt32(buffer, 21);
                            // The killer is the attacking player's character when the ID at 21
                            // names a player; -1 or an unknown ID gives null.
                            IHealth killer = killerID >= 0 && Players.TryGetValue(killerID, out Player killerPlayer) ? killerPlayer.Character : null;
                            int ind = 25;
                            int i = 0;
                            // A killed mob's reply adds its loot count at 25 and 5-byte loot
                            // entries from 29, for a length of 29 plus 5 per entry.
                            if (mob.Health <= 0)
                            {
                                Debug.Log($"Mob Destroy {{ID:{id}}}");
                                ind = 25 + mob.Loot.Length * 5 + 4;
                                _ = CopyBuffer(BitConverter.GetBytes(mob.Loot.Length), buffer, 25);
                                i = 29;
                                for (int n = 0; n < mob.Loot.Length; n++)
                                {
                                    buffer[i++] = (byte)mob.Loot[n].Type;
                                    _ = CopyBuffer(BitConverter.GetBytes(mob.Loot[n].Count), buffer, i);
                                    i += 4;
                                }

                                // Object.Destroy takes effect at the end of the frame, so the mob
                                // is still usable when OnDead runs after the broadcast.
                                _ = World_.World.Mobs.Remove(id);
                                Destroy(mob.gameObject);

                                buffer[0] = (int)SendMessageType.MobDamage;
                                foreach (Player _player in Players.Values)
                                {
                                    _player.Send(ReliableChannel, buffer, ind);
                                }

                                mob.OnDead(killer);
                            }
                            else
                            {
                                buffer[0] = (int)SendMessageType.MobDamage;

                                foreach (Player _player in Players.Values)
                                {
                                    _player.Send(ReliableChannel, buffer, ind);
                                }

                                // Knockback reads the vector at 9 and 13 and the force at 17, and
                                // is applied only to a surviving mob after clients have the new
                                // health.
                                Vector2 knockback = new Vector2();
                                {
                                    knockback.x = BitConverter.ToSingle(buffer, 9);
                                    knockback.y = BitConverter.ToSingle(buffer, 13);
                                    float KnockBackForce = BitConverter.ToSingle(buffer, 17);
                                    mob.AddKnockback(knockback, KnockBackForce);
                                    mob.OnHit(killer);
                                }
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.PlayerDamage:
                        #region PlayerDamage
                        {
                            // Same offsets as mob damage. Nothing limits the damage, so health can
                            // drop below 0. Only players with health above 0 can be hit, and
                            // nothing checks that the sender is the attacker.
                            buffer[0] = (int)SendMessageType.PlayerDamage;
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(id, out Player player1) || player1.Character.Health <= 0) break;
                            int damage = BitConverter.ToInt32(buffer, 5);

                            player1.Character.Health -= damage;
                            if (player1.Character.Health <= 0)
                            {
                                // Death hides the character until PlayerRespawn, resets the
                                // victim's rating to 0 and gives the killing player one point.
                                player1.Character.gameObject.SetActive(false);
                                player1.Rating = 0;
                                int killerID = BitConverter.ToInt32(buffer, 21);
                                if (killerID >= 0 && Players.TryGetValue(killerID, out Player killer))
                                {
                                    killer.Rating++;
                                }
                            }
                            _ = CopyBuffer(BitConverter.GetBytes(player1.Character.Health), buffer, 5);



                            foreach (Player _player in Players.Values)
                            {
                                // Always relayed as 25 bytes, with the new health at 5 and the
                                // killer ID still at 21.
                                _player.Send(ReliableChannel, buffer, 25);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.ChatMessage:
                        #region Message
                        {
                            buffer[0] = (int)SendMessageType.Message;
                            // The 4-byte length at 5 counts the text bytes starting at 9; a
                            // 12-byte text is relayed as 21 bytes. Bytes 1 to 4 are passed on as
                            // received.
                            int count = BitConverter.ToInt32(buffer, 5) + 9;
                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, count);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.BuildingDamage:
                        #region BuildingDamage
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            // The ID at 1 names the building's owner, not the sender, so a hit
                            // from any connected player or from the server counts.
                            if (!Players.TryGetValue(id, out Player player1)) break;

                            int buildingID = BitConverter.ToInt32(buffer, 5);
                            int damage = BitConverter.ToInt32(buffer, 9);

                            if (!player1.Buildings.TryGetValue(buildingID, out Building building)) break;
                            building.Health -= damage;
                            // The new health overwrites the damage field at 9.
                            _ = CopyBuffer(BitConverter.GetBytes(building.Health), buffer, 9);

                            int ind = 25;
                            if (building.Health <= 0)
                            {
                                // A destroyed building adds its loot count at 25 and 5-byte
                                // entries from 29; 3 entries give 44 bytes. The owner's count for
                                // that building type drops, so another one can be built.
                                ind = 29 + 5 * building.Loot.Length;
                                int n = 25;
                                n = CopyBuffer(BitConverter.GetBytes(building.Loot.Length), buffer, n);
                                for (int i = 0; i < building.Loot.Length; i++)
                                {
                                    buffer[n++] = (byte)building.Loot[i].Type;
                                    n = CopyBuffer(BitConverter.GetBytes(building.Loot[i].Count), buffer, n);
                                }
                                _ = player1.Buildings.Remove(buildingID);
                                player1.BuildingsCounts[building.BuildingID]--;

                                Destroy(building.gameObject);
                            }

                            buffer[0] = (int)SendMessageType.BuildingDamage;
                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, ind);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.PlayerHeal:
                        #region PlayerHeal
                        {
                            buffer[0] = (int)SendMessageType.PlayerHeal;
                            int id = BitConverter.ToInt32(buffer, 1);
                            // Only the sender's own player can be healed. The amount is added with
                            // no upper limit, and the new health goes out at 5 in a 9-byte
                            // message.
                            if (!Players.TryGetValue(id, out Player player1) || player1 != player) break;
                            int health = BitConverter.ToInt32(buffer, 5);

                            player1.Character.Health += health;
                            _ = CopyBuffer(BitConverter.GetBytes(Players[id].Character.Health), buffer, 5);



                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 9);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.CreateBuilding:
                        #region CreateBuilding
                        {
                            buffer[0] = (int)SendMessageType.CreateBuilding;
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(playerID, out Player player1) || player1 != player) break;

                            // The building ID indexes the NetworkResources.Buildings prefabs and
                            // is range-checked first. Once the per-type count reaches
                            // BuildingsMaxCounts, the request is dropped and nothing is sent.
                            int buildingID = BitConverter.ToInt32(buffer, 5);
                            if (buildingID < 0 || buildingID >= NetworkResources.Buildings.Length) break;
                            if (player1.BuildingsCounts[NetworkResources.Buildings[buildingID].BuildingID] >= player1.BuildingsMaxCounts[NetworkResources.Buildings[buildingID].BuildingID]) return;
                            Vector2 pos = new Vector2();

                            pos.x = BitConverter.ToSingle(buffer, 9);
                            pos.y = BitConverter.ToSingle(buffer, 13);
                            float rot = BitConverter.ToSingle(buffer, 17);

                            // The count is raised before Init. The assigned building ID is written
                            // at 21, and the 25-byte broadcast also carries position at 9 and 13
                            // and rotation at 17.
                            Building newBuilding = Instantiate(NetworkResources.Buildings[buildingID]);
                            player1.BuildingsCounts[newBuilding.BuildingID]++;
                            newBuilding.Init(pos, rot, player1);
                            _ = CopyBuffer(BitConverter.GetBytes(newBuilding.ID), buffer, 21);

                            // Stored under its owner so that snapshots and BuildingDamage can find
                            // it.
                            Players[playerID].Buildings.Add(newBuilding.ID, newBuilding);


                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 25);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.PlayerRespawn:
                        #region PlayerRespawn
                        {
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(id, out Player player1) || player1 != player) break;
                            
                            // The character is reactivated and initialised with the health for the
                            // player's skin, and the resulting position is written at 5 and 9 for
                            // a 13-byte broadcast.
                            player1.Character.gameObject.SetActive(true);

                            player1.Character.Init(id, NetworkResources.SkinHealths[player1.SkinID]);

                            buffer[0] = (int)SendMessageType.Respawn;
                            _ = CopyBuffer(BitConverter.GetBytes(Players[id].Character.Transform.position.x), buffer, 5);
                            _ = CopyBuffer(BitConverter.GetBytes(Players[id].Character.Transform.position.y), buffer, 9);

                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 13);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.AcceptClan:
                        #region AcceptClan
                        {
                            // The player ID at 1 is the applicant and the clan ID is at 5. Only
                            // the clan owner's connection can accept, and a player already in the
                            // member list is rejected.
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(playerID, out Player player1))
                                break;

                            int clanID = BitConverter.ToInt32(buffer, 5);
                            if (!Clans.TryGetValue(clanID, out Clan clan) || clan.Owner != player || clan.Members.Contains(player1)) break;
                            clan.Members.Add(player1);
                            player1.Clan = clan;

                            Debug.Log($"Accept Clan {{Player:{player1.Nickname}}} {{Clan {clan.Name}}}");



                            buffer[0] = (int)SendMessageType.AcceptClan;
                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 9);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.JoinClan:
                        #region JoinClan
                        {
                            // The sender asks to join. Only the first 5 bytes, the type and the
                            // applicant's ID, go to the clan owner; the owner answers with
                            // AcceptClan.
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(playerID, out Player player1) || player1 != player)
                                break;

                            int clanID = BitConverter.ToInt32(buffer, 5);
                            if (!Clans.TryGetValue(clanID, out Clan clan)) break;

                            Debug.Log($"Join Clan {{Player:{player1.Nickname}}} {{Clan {Clans[clanID].Name}}}");



                            buffer[0] = (int)SendMessageType.RequestJoinClan;
                            clan.Owner.Send(ReliableChannel, buffer, 5);
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.LeaveClan:
                        #region LeaveClan
                        {
                            int playerID = BitConverter.ToInt32(buffer, 1);
                            // A player with no clan is ignored. The 5-byte broadcast carries the
                            // leaving player's ID.
                            if (!Players.TryGetValue(playerID, out Player player1) || player1 != player || player1.Clan == null)
                                break;

                            player1.Clan.Members.Remove(player1);
                            player1.Clan = null;

                            buffer[0] = (int)SendMessageType.LeaveClan;
                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 5);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.CreateClan:
                        #region CreateClan
                        {
                            // Payload: owner ID at 1, name length at 5 and UTF-8 name from 9; the
                            // name is decoded before the sender is checked.
                            int ownerID = BitConverter.ToInt32(buffer, 1);
                            int nameLength = BitConverter.ToInt32(buffer, 5);
                            string name = Encoding.UTF8.GetString(buffer, 9, nameLength);

                            if (!Players.TryGetValue(ownerID, out Player player1) || player1 != player) break;

                            Clan clan = new Clan(name, player1);
                            Clans.Add(clan.ID, clan);
                            Debug.Log($"Creating Clan {{Name:{name}}} {{Owner {Players[ownerID].Nickname}}}");

                            buffer[0] = (int)SendMessageType.CreateClan;
                            // The new clan ID is appended after the name; with a 4-byte name it
                            // sits at 13 and the broadcast is 17 bytes.
                            _ = CopyBuffer(BitConverter.GetBytes(clan.ID), buffer, 9 + nameLength);


                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 13 + nameLength);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.DestroyClan:
                        #region DestroyClan
                        {
                            int clanID = BitConverter.ToInt32(buffer, 1);
                            // Only the owner can destroy a clan. Clients get the 5-byte message
                            // first; then the owner's and every member's Clan reference is cleared
                            // and the clan is removed.
                            if (!Clans.TryGetValue(clanID, out Clan clan) || clan.Owner != player) break;

                            Debug.Log($"Destroy Clan: {clan.Name}");

                            buffer[0] = (int)SendMessageType.DestroyClan;

                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 5);
                            }

                            clan.Owner.Clan = null;
                            for (int i = 0; i < clan.Members.Count; i++)
                            {
                                clan.Members[i].Clan = null;
                            }

                            _ = Clans.Remove(clanID);
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.ChangeAbilitys:
                        #region ChangeAbilitys
                        {
                            buffer[0] = (int)SendMessageType.ChangeAbilitys;
                            int id = BitConverter.ToInt32(buffer, 1);
                            if (!Players.TryGetValue(id, out Player player1) || player1 != player) break;

                            // The ability block starts at 5 and is relayed with its full
                            // CharacterAbilities.DataSize.
                            player1.Character.Abilities = CharacterAbilities.Deserialize(buffer, 5);

                            foreach (Player _player in Players.Values)
                            {
                                _player.Send(ReliableChannel, buffer, 5 + CharacterAbilities.DataSize);
                            }
                        }
                        break;
                    #endregion
                    case ReceiveMessageType.GetPing:
                        #region Ping
                        // A 1-byte reply goes only to the sender; any timing is left to the
                        // client.
                        sendBuffer[0] = (int)SendMessageType.Ping;
                        Send(sendBuffer, 1, host, connection, ReliableChannel);
                        break;
                        #endregion
                }
            }
        }

        /// <summary>
        /// Message is 22 bytes: type, resource ID, x, y, rotation and owner ID (4 bytes each), then
        /// the owner type as one byte, sent reliably to every player.
        /// </summary>
        public static void SendCreateBullet(int resourceID, float pos_x, float pos_y, float rotation, int ownerID, ObjectType ownerType)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.CreateBullet;

            {
                i = CopyBuffer(BitConverter.GetBytes(resourceID), sendBuffer, i);
                
                i = CopyBuffer(BitConverter.GetBytes(pos_x), sendBuffer, i);
                
                i = CopyBuffer(BitConverter.GetBytes(pos_y), sendBuffer, i);
                
                i = CopyBuffer(BitConverter.GetBytes(rotation), sendBuffer, i);

                
                i = CopyBuffer(BitConverter.GetBytes(ownerID), sendBuffer, i);
            }
            sendBuffer[i++] = (byte)ownerType;

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        /// <summary>
        /// Ok and WrongConnection are ignored; any other error code is logged.
        /// </summary>
        public static void Send(byte[] buffer, int count, int host, int connection, int channel)
        {
            NetworkTransport.Send(host, connection, channel, buffer, count, out byte error);
            switch (error)
            {
                case (byte)NetworkError.Ok:
                    break;
                case (byte)NetworkError.WrongConnection:
                    break;
                default:
                    Debug.LogError(error);
                    break;
            }
        }

        /// <summary>
        /// Goes through the MobAnimation case, which relays these 9 bytes to every player.
        /// </summary>
        public static void SendMobAnimation(int id, int animation)
        {
            int i = 0;
            buffer[i++] = (int)ReceiveMessageType.MobAnimation;
            i = CopyBuffer(BitConverter.GetBytes(id), buffer, i);
            i = CopyBuffer(BitConverter.GetBytes(animation), buffer, i);
            ExecuteRequest(ReceiveMessageType.MobAnimation, 0, 0);
        }

        /// <summary>
        /// Same offsets as a client's PlayerDamage request; -1 at 21 means no player is credited
        /// with a kill.
        /// </summary>
        public static void SendPlayerDamage(int id, int damage, Vector2 pos, float knockBackForce)
        {
            int i = 0;
            buffer[i++] = (int)ReceiveMessageType.PlayerDamage;
            i = CopyBuffer(BitConverter.GetBytes(id), buffer, i);
            i = CopyBuffer(BitConverter.GetBytes(damage), buffer, i);
            i = CopyBuffer(BitConverter.GetBytes(pos.x), buffer, i);
            i = CopyBuffer(BitConverter.GetBytes(pos.y), buffer, i);
            i = CopyBuffer(BitConverter.GetBytes(knockBackForce), buffer, i);

            i = CopyBuffer(BitConverter.GetBytes(-1), buffer, i);

            ExecuteRequest(ReceiveMessageType.PlayerDamage, 0, 0);
        }

        /// <summary>
        /// Message: type, mob ID, function ID and payload length (4 bytes each), then the payload
        /// when buf is given.
        /// </summary>
        public static void SendMobRPC(int id, int funcID, byte[] buf = null, int bufLength = 0)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.MobRPC;
            i = CopyBuffer(BitConverter.GetBytes(id), sendBuffer, i);
            i = CopyBuffer(BitConverter.GetBytes(funcID), sendBuffer, i);
            i = CopyBuffer(BitConverter.GetBytes(bufLength), sendBuffer, i);
            if (buf != null)
                i = CopyBuffer(buf, sendBuffer, i, 0, bufLength);

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        /// <summary>
        /// Sends the same 28-byte mob record used in the snapshots, behind the NewMob type byte.
        /// </summary>
        public static void SendSpawnMob(Mob mob)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.NewMob;

            i = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, i);

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        /// <summary>
        /// CoroutineManager.InvokeMethod is given the prefab's RespawnTime for creating the mob.
        /// The mob joins World.Mobs and is announced only when its Init calls back.
        /// </summary>
        public static void SpawnMob(Mob mobPref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                Instantiate(mobPref).Init((mob) =>
                {
                    World_.World.Mobs.Add(mob.ID, mob);
                    SendSpawnMob(mob);
                });
            }, mobPref.RespawnTime);
        }

        /// <summary>
        /// Same 28-byte record as the mob message, under the NewEnvironment type byte.
        /// </summary>
        public static void SendSpawnEnvironment(World_.Environment_.Environment environment)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.NewEnvironment;

            i = CopyBuffer(BitConverter.GetBytes(environment.ID), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(environment.ResourceID), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(environment.Transform.localScale.x), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.x), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(environment.Transform.position.y), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(environment.Transform.eulerAngles.z), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(environment.Health), sendBuffer, i);

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        /// <summary>
        /// Like SpawnMob: the statue is registered and announced in its Init callback, with the
        /// prefab's RespawnTime passed to CoroutineManager.InvokeMethod.
        /// </summary>
        public static void SpawnStatue(Statue statuePref)
        {
            CoroutineManager.InvokeMethod(() =>
            {
                Instantiate(statuePref).Init((statue) =>
                {
                    World_.World.Statues.Add(statue.ID, statue);
                    SendSpawnStatue(statue);
                });
            }, statuePref.RespawnTime);
        }

        /// <summary>
        /// 17 bytes: type, statue ID, resource ID, x and y.
        /// </summary>
        public static void SendSpawnStatue(Statue statue)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.NewStatue;

            i = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, i);

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        /// <summary>
        /// 9 bytes: type, statue ID and the player ID it now targets.
        /// </summary>
        public static void SendStatueChangeTarget(int statueId, int playerId)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.StatueChangeTarget;

            i = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, i);

            i = CopyBuffer(BitConverter.GetBytes(playerId), sendBuffer, i);

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        public static void SendDestroyStatue(int statueId)
        {
            int i = 0;
            sendBuffer[i++] = (int)SendMessageType.DestroyStatue;

            i = CopyBuffer(BitConverter.GetBytes(statueId), sendBuffer, i);

            foreach (Player _player in Players.Values)
            {
                _player.Send(ReliableChannel, sendBuffer, i);
            }
        }

        /// <summary>
        /// Created at once, unlike mobs and statues; registration and broadcast happen in the Init
        /// callback.
        /// </summary>
        public static void SpawnEnvironment(World_.Environment_.Environment environment)
        {
            Instantiate(environment).Init((env) =>
            {
                World_.World.Environment.Add(env.ID, env);
                SendSpawnEnvironment(env);
            });
        }

        /// <summary>
        /// Builds the same world snapshot as Join under the Reconnect type, without the own-ID and
        /// spawn-position fields. The reconnecting player is still in Players, so it appears in its
        /// own player list.
        /// </summary>
        public static void SendReconnect(Player player)
        {
            int playerNamesBufferCountSum = 0;
            int buildingsBufferCountSum = 0;
            foreach (Player _player in Players.Values)
            {
                playerNamesBufferCountSum += Encoding.UTF8.GetBytes(_player.Nickname).Length;
                buildingsBufferCountSum += 4 + 24 * _player.Buildings.Count;
            }

            int sumClanData = 4;
            foreach (Clan clan in Clans.Values)
            {
                sumClanData += Encoding.UTF8.GetBytes(clan.Name).Length + clan.Members.Count * 4 + 16;
            }

            // The 17 fixed bytes match Join's 29 minus its 4-byte ID and 8-byte spawn position;
            // the per-player and per-clan sizes are the same as in Join.
            int bufferSize = 17 + Players.Count * (40 + CharacterAbilities.DataSize) + playerNamesBufferCountSum + World_.World.BufferSize + buildingsBufferCountSum + sumClanData;

            int i = 0;
            sendBuffer[i++] = (byte)SendMessageType.Reconnect;
            i = CopyBuffer(BitConverter.GetBytes(Players.Count), sendBuffer, i);

            foreach (Player _player in Players.Values)
            {
                byte[] namesBuffer = Encoding.UTF8.GetBytes(_player.Nickname);
                i = CopyBuffer(BitConverter.GetBytes(_player.ID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_player.AccountID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(namesBuffer.Length), sendBuffer, i);
                i = CopyBuffer(namesBuffer, sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_player.Character.Health), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_player.SkinID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_player.Rating), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.position.x), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_player.Character.Transform.position.y), sendBuffer, i);
                
                i = CopyBuffer(BitConverter.GetBytes(_player.Character.ToolID), sendBuffer, i);

                i = CopyBuffer(_player.Character.Abilities.Serialize(), sendBuffer, i);


                i = CopyBuffer(BitConverter.GetBytes(_player.Buildings.Count), sendBuffer, i);
                foreach (Building building in _player.Buildings.Values)
                {
                    i = CopyBuffer(BitConverter.GetBytes(building.ID), sendBuffer, i);
                    i = CopyBuffer(BitConverter.GetBytes(building.ResourceID), sendBuffer, i);
                    i = CopyBuffer(BitConverter.GetBytes(building.Health), sendBuffer, i);
                    i = CopyBuffer(BitConverter.GetBytes(building.Transform.position.x), sendBuffer, i);
                    i = CopyBuffer(BitConverter.GetBytes(building.Transform.position.y), sendBuffer, i);
                    i = CopyBuffer(BitConverter.GetBytes(building.Transform.eulerAngles.z), sendBuffer, i);
                }
            }

            #region Send Envs
            i = CopyBuffer(BitConverter.GetBytes(World_.World.Environment.Count), sendBuffer, i);
            foreach (World_.Environment_.Environment _env in World_.World.Environment.Values)
            {
                i = CopyBuffer(BitConverter.GetBytes(_env.ID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_env.ResourceID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_env.Transform.localScale.x), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_env.Transform.position.x), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_env.Transform.position.y), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_env.Transform.eulerAngles.z), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(_env.Health), sendBuffer, i);
            }
            #endregion
            #region Send Mobs
            i = CopyBuffer(BitConverter.GetBytes(World_.World.Mobs.Count), sendBuffer, i);
            foreach (Mob mob in World_.World.Mobs.Values)
            {
                i = CopyBuffer(BitConverter.GetBytes(mob.ID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(mob.ResourceID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(mob.Transform.localScale.x), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.x), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(mob.Transform.position.y), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(mob.Transform.eulerAngles.z), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(mob.Health), sendBuffer, i);
            }
            #endregion
            #region Send Statues
            i = CopyBuffer(BitConverter.GetBytes(World_.World.Statues.Count), sendBuffer, i);
            foreach (Statue statue in World_.World.Statues.Values)
            {
                i = CopyBuffer(BitConverter.GetBytes(statue.ID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(statue.ResourceID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(statue.transform.position.x), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(statue.transform.position.y), sendBuffer, i);
            }
            #endregion

            TimeSpan timeOfBattle = DateTime.Now - StartTime;
            i = CopyBuffer(BitConverter.GetBytes((int)timeOfBattle.TotalSeconds % 720), sendBuffer, i);


            i = CopyBuffer(BitConverter.GetBytes(Clans.Count), sendBuffer, i);
            foreach (Clan clan in Clans.Values)
            {
                byte[] nameBuffer = Encoding.UTF8.GetBytes(clan.Name);
                i = CopyBuffer(BitConverter.GetBytes(clan.ID), sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(nameBuffer.Length), sendBuffer, i);
                i = CopyBuffer(nameBuffer, sendBuffer, i);
                i = CopyBuffer(BitConverter.GetBytes(clan.Owner?.ID ?? -1), sendBuffer, i);

                i = CopyBuffer(BitConverter.GetBytes(clan.Members.Count), sendBuffer, i);
                for (int i2 = 0; i2 < clan.Members.Count; i2++)
                {
                    i = CopyBuffer(BitConverter.GetBytes(clan.Members[i2].ID), sendBuffer, i);
                }
            }


            // Sent on the fragmented reliable channel, because the snapshot can exceed one
            // fragment.
            player.Send(ReliableFragmentedChannel, sendBuffer, bufferSize);
        }

        public static long IntIntToLong(int int1, int int2)
        {
            // The host goes in the high 32 bits and the connection is added below it; host 1 and
            // connection 5 give 4294967301.
            return (((long)int1) << 32) + int2;
        }
    }
}

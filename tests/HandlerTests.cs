/*
 * Checks each handler by sending client messages and reading the replies at fixed byte offsets, so
 * the offsets asserted here pin the wire layout. Tests run one at a time on the same Server and
 * world, and each starts only after the previous one's players are gone, which lets them assert
 * exact player counts. ExpectNone only sees what came before a ping answer.
 */
using System;
using System.Linq;
using System.Text;
using Room.World_;
using Room.World_.Building_;
using Room.World_.Mobs_;
using UnityEngine;
using Xunit;

namespace Room.Tests
{
    /// <summary>One test for each handler of the server, reaching it as a client does.</summary>
    public class HandlerTests : GameTest
    {
        [Fact]
        public void ListenerGetsThePlayerCountOnConnectJoinAndQuit()
        {
            Client listener = Connect();
            Client webListener = Connect(8568);
            // A listener's Update is 9 bytes: the type, a player count of 0 and then an int of
            // 100.
            byte[] noPlayers = { (byte)SendMessageType.Update, 0, 0, 0, 0, 100, 0, 0, 0 };
            Assert.Equal(noPlayers, listener.Next());
            Assert.Equal(noPlayers, webListener.Next());

            Client player = Join();
            Assert.Equal(1, Int(listener.Expect(SendMessageType.Update), 1));
            player.Dispose();
            // The player stays 60 game seconds after its connection closes, so the count falls
            // back to 0 only after this wait.
            Advance(() => Server.Players.Count == 0);
            Assert.Equal(noPlayers, listener.Expect(SendMessageType.Update));
        }

        [Fact]
        public void JoinSendsTheWorldToTheNewPlayerAndPlayerJoinToTheOthers()
        {
            Client first = Join("first");
            // [1..] drops Walk's offset, leaving the three counts, which must match the world's.
            Assert.Equal(new[] { World.Environment.Count, World.Mobs.Count, World.Statues.Count }, Walk(first.Joined, 5, true)[1..]);

            Client second = Join("second", 1);
            // The second player's snapshot lists one other player, first, whose ID opens its entry
            // at 9.
            Assert.Equal(1, Int(second.Joined, 5));
            Assert.Equal(first.ID, Int(second.Joined, 9));
            byte[] playerJoin = first.Expect(SendMessageType.PlayerJoin);
            Assert.Equal(second.ID, Int(playerJoin, 1));
            // The name's byte count is at 13 and the name from 17, so the skin sits right after
            // it: 17 + 6 bytes of "second" = 23.
            Assert.Equal("second", Encoding.UTF8.GetString(playerJoin, 17, Int(playerJoin, 13)));
            Assert.Equal(1, Int(playerJoin, 23));
        }

        [Fact]
        public void DisconnectedPlayerStaysSixtySecondsThenEveryPlayerGetsPlayerQuit()
        {
            Client stays = Join();
            Client leaves = Join();
            leaves.Dispose();
            // At 50 game seconds the player is still kept and no PlayerQuit has gone out; at 65 it
            // has, so the 60-second removal falls between them.
            Advance(50);
            Assert.True(Server.Players.ContainsKey(leaves.ID));
            stays.ExpectNone(SendMessageType.PlayerQuit);

            Advance(15);
            Assert.Equal(leaves.ID, Int(stays.Expect(SendMessageType.PlayerQuit), 1));
            Assert.False(Server.Players.ContainsKey(leaves.ID));
        }

        [Fact]
        public void ReconnectWithinSixtySecondsGetsTheSnapshotOnTheNewConnection()
        {
            _ = Join("other");
            Client player = Join();
            player.Dispose();
            Advance(30);

            Client again = Connect();
            again.Send(ReceiveMessageType.Reconnect, player.ID);
            // The Reconnect snapshot's player count, at 1, is 2: "other" and the reconnected
            // player itself.
            Assert.Equal(2, Int(again.Expect(SendMessageType.Reconnect), 1));
            // That makes 30 + 40 = 70 game seconds since the old connection closed, past the
            // 60-second removal, so the player still being there shows the reconnect stopped its
            // removal.
            Advance(40);
            Assert.True(Server.Players.ContainsKey(player.ID));
            again.Send(ReceiveMessageType.GetPing);
            _ = again.Expect(SendMessageType.Ping);
        }

        [Fact]
        public void MoveAndNoMoveSendMapUpdateWithThePlayersNearTheMover()
        {
            Client mover = Join();
            Client near = Join();
            // x 1000 and 1010 lie far outside the ±100 map where every other player is placed, so
            // no one else is near and the MapUpdate count is exactly 1.
            Move(near, 1000, 1000);
            _ = near.UntilPing();

            Move(mover, 1010, 1000);
            byte[] update = mover.Expect(SendMessageType.MapUpdate);
            Assert.Equal(1, Int(update, 1));
            // The player count is at 1, then the first entry with its ID at 5 and x at 9; the int
            // at 29 is 0.
            Assert.Equal(near.ID, Int(update, 5));
            Assert.Equal(1000f, Float(update, 9));
            Assert.Equal(0, Int(update, 29));
            Assert.Equal(1010f, PlayerOf(mover).Character.Transform.position.x);
            // near sends a move carrying mover's ID; mover's x staying 1010 after the ping shows a
            // move naming another player is not applied.
            near.Send(ReceiveMessageType.MovePlayer, mover.ID, 0f, 0f, 0f, 0f, 0f);
            _ = near.UntilPing();
            Assert.Equal(1010f, PlayerOf(mover).Character.Transform.position.x);

            // A NoMovePlayer without a position still answers with a MapUpdate, here listing mover
            // at 1010.
            near.Send(ReceiveMessageType.NoMovePlayer, near.ID);
            update = near.Expect(SendMessageType.MapUpdate);
            Assert.Equal(mover.ID, Int(update, 5));
            Assert.Equal(1010f, Float(update, 9));
        }

        [Fact]
        public void PlayerAndMobAnimationsAreRelayed()
        {
            Client player = Join();
            Client other = Join();
            player.Send(ReceiveMessageType.PlayerAnimation, player.ID, (byte)3);
            byte[] animation = other.Expect(SendMessageType.PlayerAnimation);
            Assert.Equal(6, animation.Length);
            Assert.Equal(player.ID, Int(animation, 1));
            Assert.Equal(3, animation[5]);

            // Mob ID 7 need not exist: the two ints come back unchanged, each little-endian.
            player.Send(ReceiveMessageType.MobAnimation, 7, 2);
            Assert.Equal(new byte[] { (byte)SendMessageType.MobAnimation, 7, 0, 0, 0, 2, 0, 0, 0 }, other.Expect(SendMessageType.MobAnimation));
        }

        [Fact]
        public void PlayerToolSetsAndRelaysTheTool()
        {
            Client player = Join();
            Client other = Join();
            player.Send(ReceiveMessageType.PlayerTool, player.ID, 4);
            byte[] tool = other.Expect(SendMessageType.Tool);
            Assert.Equal(player.ID, Int(tool, 1));
            Assert.Equal(4, Int(tool, 5));
            Assert.Equal(4, PlayerOf(player).Character.ToolID);
        }

        [Fact]
        public void CreateBulletReachesEveryPlayer()
        {
            Client player = Join();
            Client other = Join();
            // Fields: resource 2, x 1.5, y 2.5, rotation 90 and the owner; the sender gets its own
            // bullet back as well.
            player.Send(ReceiveMessageType.CreateBullet, 2, 1.5f, 2.5f, 90f, player.ID);
            foreach (Client client in new[] { player, other })
            {
                byte[] bullet = client.Expect(SendMessageType.CreateBullet);
                Assert.Equal(new[] { 1.5f, 2.5f, 90f }, new[] { Float(bullet, 5), Float(bullet, 9), Float(bullet, 13) });
                Assert.Equal(player.ID, Int(bullet, 17));
                Assert.Equal((byte)ObjectType.Player, bullet[21]);
            }
        }

        [Fact]
        public void EnvironmentDamageLowersHealthAndAtZeroSendsTheLootAndSpawnsANewOne()
        {
            Client player = Join();
            Client other = Join();
            World_.Environment_.Environment tree = World.Environment.Values.First(environment => environment.ResourceID == 0);
            int health = tree.Health;
            player.Send(ReceiveMessageType.EnvironmentDamage, tree.ID, 1, 0f, 0f, player.ID);
            byte[] damage = other.Expect(SendMessageType.EnvironmentDamage);
            // A 21-byte message with the new health at 5: no loot part while the tree stands.
            Assert.Equal(21, damage.Length);
            Assert.Equal(health - 1, Int(damage, 5));

            int count = World.Environment.Count;
            // Damage of the full starting health on a tree already at health − 1 overshoots; it
            // still falls.
            player.Send(ReceiveMessageType.EnvironmentDamage, tree.ID, health, 0f, 0f, player.ID);
            // The replacement's NewEnvironment, resource 0 at 5, comes before the final damage
            // message; in the other order Expect would drop the damage and the next wait would
            // time out.
            byte[] spawned = other.Expect(SendMessageType.NewEnvironment);
            Assert.Equal(0, Int(spawned, 5));
            damage = other.Expect(SendMessageType.EnvironmentDamage);
            // From byte 21 the loot: a count of 1, then Wood as one byte and 10 as an int, the
            // tree prefab's loot.
            Assert.Equal(new byte[] { 1, 0, 0, 0, (byte)ItemType.Wood, 10, 0, 0, 0 }, damage[21..]);
            Assert.False(World.Environment.ContainsKey(tree.ID));
            Assert.True(World.Environment.ContainsKey(Int(spawned, 1)));
            Assert.Equal(count, World.Environment.Count);
        }

        [Fact]
        public void MobDamageKnocksBackAndAtZeroSendsTheLootAndANewMobComesAfterItsRespawnTime()
        {
            Client player = Join();
            Client other = Join();
            Mob mob = World.Mobs.Values.First(candidate => candidate.ResourceID == 0);
            int health = mob.Health;
            // The hit comes from 1 unit left of the mob with force 5: (mob − from) is (1, 0),
            // which normalized and scaled gives a velocity of (5, 0).
            player.Send(ReceiveMessageType.MobDamage, mob.ID, 1, mob.Transform.position.x - 1, mob.Transform.position.y, 5f, player.ID);
            Assert.Equal(health - 1, Int(other.Expect(SendMessageType.MobDamage), 5));
            Assert.Equal(5f, mob.Rigidbody.velocity.x, 3);
            Assert.Equal(0f, mob.Rigidbody.velocity.y, 3);

            player.Send(ReceiveMessageType.MobDamage, mob.ID, health, 0f, 0f, 0f, player.ID);
            byte[] damage = other.Expect(SendMessageType.MobDamage);
            Assert.Equal(0, Int(damage, 5));
            // From byte 25 the loot: one entry, Meat, 2, the wolf prefab's loot.
            Assert.Equal(new byte[] { 1, 0, 0, 0, (byte)ItemType.Meat, 2, 0, 0, 0 }, damage[25..]);
            Assert.False(World.Mobs.ContainsKey(mob.ID));

            // The wolf's RespawnTime is 10: at 9 game seconds no NewMob has come and by 11 it has,
            // so the new mob waits out its respawn time.
            Advance(mob.RespawnTime - 1);
            other.ExpectNone(SendMessageType.NewMob);
            Advance(2);
            byte[] spawned = other.Expect(SendMessageType.NewMob);
            Assert.Equal(mob.ResourceID, Int(spawned, 5));
            // The new mob's resource at 5 and health at 25 equal the wolf's and its MaxHealth, 50.
            Assert.Equal(mob.MaxHealth, Int(spawned, 25));
            Assert.True(World.Mobs.ContainsKey(Int(spawned, 1)));
        }

        [Fact]
        public void PlayerDamageLowersHealthAndAtZeroMovesTheRating()
        {
            Client killer = Join();
            Client victim = Join();
            PlayerOf(victim).Rating = 3;
            // Skin 0 gives 100 health, so 40 damage leaves 60, sent in a 25-byte PlayerDamage with
            // the health at 5.
            killer.Send(ReceiveMessageType.PlayerDamage, victim.ID, 40, 0f, 0f, 0f, killer.ID);
            byte[] damage = victim.Expect(SendMessageType.PlayerDamage);
            Assert.Equal(25, damage.Length);
            Assert.Equal(60, Int(damage, 5));

            killer.Send(ReceiveMessageType.PlayerDamage, victim.ID, 60, 0f, 0f, 0f, killer.ID);
            Assert.Equal(0, Int(victim.Expect(SendMessageType.PlayerDamage), 5));
            // The kill takes the victim's rating from 3 to 0, leaves the killer at 1, and hides
            // the dead character.
            Assert.Equal(0, PlayerOf(victim).Rating);
            Assert.Equal(1, PlayerOf(killer).Rating);
            Assert.False(PlayerOf(victim).Character.gameObject.activeSelf);

            killer.Send(ReceiveMessageType.PlayerDamage, victim.ID, 10, 0f, 0f, 0f, killer.ID);
            // A hit on a dead character sends no PlayerDamage.
            victim.ExpectNone(SendMessageType.PlayerDamage);
        }

        [Fact]
        public void ChatMessageIsRelayed()
        {
            Client player = Join();
            Client other = Join();
            player.Send(ReceiveMessageType.ChatMessage, player.ID, "hello");
            byte[] message = other.Expect(SendMessageType.Message);
            // 14 bytes: the type, the ID at 1, an int at 5, and the 5 bytes of "hello" from 9.
            Assert.Equal(14, message.Length);
            Assert.Equal(player.ID, Int(message, 1));
            Assert.Equal("hello", Encoding.UTF8.GetString(message, 9, 5));
        }

        [Fact]
        public void CreateBuildingThenBuildingDamageToDestructionWithLoot()
        {
            Client builder = Join();
            Client other = Join();
            // Kind 0 is the wall; x 5, y 6 and a 90-degree rotation land on the building's
            // Transform.
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 0, 5f, 6f, 90f);
            int id = Int(other.Expect(SendMessageType.CreateBuilding), 21);
            Building wall = PlayerOf(builder).Buildings[id];
            Assert.Equal(300, wall.Health);
            Assert.Equal(new[] { 5f, 6f, 90f }, new[] { wall.Transform.position.x, wall.Transform.position.y, wall.Transform.eulerAngles.z });

            // The fields name the owner and the building ID; 300 − 100 leaves 200, at byte 9 of a
            // 25-byte message.
            other.Send(ReceiveMessageType.BuildingDamage, builder.ID, id, 100, 0f, 0f, other.ID);
            byte[] damage = builder.Expect(SendMessageType.BuildingDamage);
            Assert.Equal(25, damage.Length);
            Assert.Equal(200, Int(damage, 9));

            other.Send(ReceiveMessageType.BuildingDamage, builder.ID, id, 200, 0f, 0f, other.ID);
            damage = builder.Expect(SendMessageType.BuildingDamage);
            Assert.Equal(0, Int(damage, 9));
            // The remaining 200 destroys it; from 25 comes the wall's loot, 1 entry of 5 wood, and
            // the builder's count for kind 0 drops back to 0.
            Assert.Equal(new byte[] { 1, 0, 0, 0, (byte)ItemType.Wood, 5, 0, 0, 0 }, damage[25..]);
            Assert.Empty(PlayerOf(builder).Buildings);
            Assert.Equal(0, PlayerOf(builder).BuildingsCounts[0]);
        }

        [Fact]
        public void PlayerHealRaisesHealth()
        {
            Client player = Join();
            // Attacker −1 marks damage from no player; 100 − 50 + 20 = 70, reported in a 9-byte
            // PlayerHeal.
            player.Send(ReceiveMessageType.PlayerDamage, player.ID, 50, 0f, 0f, 0f, -1);
            player.Send(ReceiveMessageType.PlayerHeal, player.ID, 20);
            byte[] heal = player.Expect(SendMessageType.PlayerHeal);
            Assert.Equal(9, heal.Length);
            Assert.Equal(70, Int(heal, 5));
        }

        [Fact]
        public void PlayerRespawnGivesFullHealthForTheSkinAndANewPlace()
        {
            Client player = Join(skin: 2);
            // Moving to 3000 puts the player off the map, and 500 damage is past skin 2's 200
            // health, so the respawn has to restore both.
            Move(player, 3000, 3000);
            player.Send(ReceiveMessageType.PlayerDamage, player.ID, 500, 0f, 0f, 0f, -1);
            player.Send(ReceiveMessageType.PlayerRespawn, player.ID);
            byte[] respawn = player.Expect(SendMessageType.Respawn);
            Character character = PlayerOf(player).Character;
            Assert.Equal(NetworkResources.SkinHealths[2], character.Health);
            Assert.True(character.gameObject.activeSelf);
            Assert.Equal(13, respawn.Length);
            Assert.Equal(character.Transform.position.x, Float(respawn, 5));
            // The 13-byte Respawn carries the new x at 5 and y at 9; y back inside ±100 shows a
            // fresh place, not the old 3000.
            Assert.InRange(Float(respawn, 9), -World.MapSize, World.MapSize);
        }

        [Fact]
        public void ClansAreCreatedJoinedAcceptedLeftAndDestroyed()
        {
            Client owner = Join();
            Client member = Join();
            owner.Send(ReceiveMessageType.CreateClan, owner.ID, "Wolves");
            // The CreateClan message gives the new clan's ID at byte 15.
            int id = Int(member.Expect(SendMessageType.CreateClan), 15);
            Clan clan = Server.Clans[id];
            Assert.Same(clan, PlayerOf(owner).Clan);

            member.Send(ReceiveMessageType.JoinClan, member.ID, id);
            // Joining only asks: the owner gets RequestJoinClan naming the member, and Members
            // stays empty until an accept.
            Assert.Equal(member.ID, Int(owner.Expect(SendMessageType.RequestJoinClan), 1));
            // A member accepting itself and destroying a clan it does not own both change nothing:
            // no AcceptClan, no members, and the clan is still there.
            member.Send(ReceiveMessageType.AcceptClan, member.ID, id);
            member.Send(ReceiveMessageType.DestroyClan, id);
            member.ExpectNone(SendMessageType.AcceptClan);
            Assert.Empty(clan.Members);
            Assert.True(Server.Clans.ContainsKey(id));
            // Only the owner's AcceptClan admits the member and sets its Clan.
            owner.Send(ReceiveMessageType.AcceptClan, member.ID, id);
            _ = member.Expect(SendMessageType.AcceptClan);
            Assert.Equal(new[] { PlayerOf(member) }, clan.Members);
            Assert.Same(clan, PlayerOf(member).Clan);

            member.Send(ReceiveMessageType.LeaveClan, member.ID);
            Assert.Equal(member.ID, Int(owner.Expect(SendMessageType.LeaveClan), 1));
            Assert.Empty(clan.Members);
            Assert.Null(PlayerOf(member).Clan);

            owner.Send(ReceiveMessageType.DestroyClan, id);
            // Destroying sends the clan ID to the member, removes the clan from Server.Clans and
            // clears the owner's Clan.
            Assert.Equal(id, Int(member.Expect(SendMessageType.DestroyClan), 1));
            Assert.False(Server.Clans.ContainsKey(id));
            Assert.Null(PlayerOf(owner).Clan);
        }

        [Fact]
        public void ChangeAbilitysIsRelayedAndALaterJoinCarriesTheNewAbilities()
        {
            Client player = Join("player");
            byte[] levels = Enumerable.Range(1, CharacterAbilities.DataSize).Select(level => (byte)level).ToArray();
            player.Send(ReceiveMessageType.ChangeAbilitys, player.ID, levels);
            Assert.Equal(levels, player.Expect(SendMessageType.ChangeAbilitys)[5..]);

            Client later = Join();
            // 9 bytes (type, ID, player count), the 12-byte fixed part, the name's 4-byte count
            // and its 6 bytes, then 24 bytes: the abilities start at 55. This holds because
            // "player" is the only earlier player.
            int at = 9 + 12 + 4 + "player".Length + 24;
            Assert.Equal(levels, later.Joined[at..(at + CharacterAbilities.DataSize)]);
        }

        [Fact]
        public void GetPingAnswersPing()
        {
            Client player = Join();
            player.Send(ReceiveMessageType.GetPing);
            Assert.Single(player.Expect(SendMessageType.Ping));
        }

        [Fact]
        public void ServersOwnDamageCallsReachTheirHandler()
        {
            Client player = Join();
            // These calls run on the test thread outside any message; skin 0's 100 health minus 10
            // gives 90.
            Server.SendPlayerDamage(player.ID, 10, new Vector2(), 0);
            Assert.Equal(90, Int(player.Expect(SendMessageType.PlayerDamage), 5));
            Assert.Equal(90, PlayerOf(player).Character.Health);

            Mob mob = World.Mobs.Values.First();
            int mobHealth = mob.Health;
            Server.SendMobDamage(mob.ID, 1, new Vector2(), 0, -1);
            Assert.Equal(mobHealth - 1, Int(player.Expect(SendMessageType.MobDamage), 5));

            World_.Environment_.Environment environment = World.Environment.Values.First();
            int environmentHealth = environment.Health;
            Server.SendEnvironmentDamage(environment.ID, 1, new Vector2(), -1);
            Assert.Equal(environmentHealth - 1, Int(player.Expect(SendMessageType.EnvironmentDamage), 5));

            player.Send(ReceiveMessageType.CreateBuilding, player.ID, 0, 0f, 0f, 0f);
            int building = Int(player.Expect(SendMessageType.CreateBuilding), 21);
            Server.SendBuildingDamage(player.ID, building, 1, new Vector2(), -1);
            // A new wall has 300, so a 1-point hit reports 299.
            Assert.Equal(299, Int(player.Expect(SendMessageType.BuildingDamage), 9));

            Server.SendMobAnimation(mob.ID, 2);
            Assert.Equal(mob.ID, Int(player.Expect(SendMessageType.MobAnimation), 1));
        }

        [Fact]
        public void BroadcastsForWorldScriptsReachEveryPlayer()
        {
            Client first = Join();
            Client second = Join();
            // The message holds the ints 3, 4 and then 2 before the bytes 9 and 8, so the last
            // argument is written ahead of the byte array.
            Server.SendMobRPC(3, 4, new byte[] { 9, 8 }, 2);
            // Statue 5 need not exist for its target change or its destruction to be broadcast.
            Server.SendStatueChangeTarget(5, first.ID);
            Server.SendDestroyStatue(5);
            Server.SpawnStatue(NetworkResources.Statues[0]);
            // The statue's RespawnTime is 5, so 6 game seconds are enough for the spawned statue's
            // NewStatue to go out.
            Advance(NetworkResources.Statues[0].RespawnTime + 1);
            foreach (Client client in new[] { first, second })
            {
                // Because Expect drops other types, this also asserts that each player gets the
                // four broadcasts in the order they were sent.
                Assert.Equal(new byte[] { (byte)SendMessageType.MobRPC, 3, 0, 0, 0, 4, 0, 0, 0, 2, 0, 0, 0, 9, 8 }, client.Expect(SendMessageType.MobRPC));
                Assert.Equal(first.ID, Int(client.Expect(SendMessageType.StatueChangeTarget), 5));
                Assert.Equal(5, Int(client.Expect(SendMessageType.DestroyStatue), 1));
                Assert.True(World.Statues.ContainsKey(Int(client.Expect(SendMessageType.NewStatue), 1)));
            }
        }
    }
}

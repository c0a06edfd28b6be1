/*
 * Tests that drive the server through the GameTest client helpers and check its rules and
 * refusals: capacity, duplicate accounts, reconnects, the map update range, mob health bounds,
 * building limits, clan cleanup and message lengths. Each test joins clients, sends requests, then
 * asserts on the reply bytes or on server state. Waits go through Advance with a condition on that
 * state.
 */
using System.Collections.Generic;
using System.Linq;
using Room.World_;
using Room.World_.Mobs_;
using Xunit;

namespace Room.Tests
{
    /// <summary>The rules and error paths that the handlers rest on.</summary>
    public class RuleTests : GameTest
    {
        [Fact]
        public void FullServerAnswersServerFull()
        {
            // One hundred joins fill the server, so the 101st client gets ServerFull and the
            // player count stays at 100.
            for (int i = 0; i < 100; i++) _ = Join();
            Client late = Connect();
            late.Send(ReceiveMessageType.Join, 5_000_000L, "late", 0);
            Assert.Equal(new byte[] { (byte)SendMessageType.Exception, (byte)ExceptionType.ServerFull }, late.Expect(SendMessageType.Exception));
            Assert.Equal(100, Server.Players.Count);
        }

        [Fact]
        public void SecondJoinOfTheSameAccountDropsTheFirst()
        {
            Client other = Join();
            Client first = Join(account: 6_000_000);
            Client second = Join(account: 6_000_000);
            // The first connection of the account gets an Exception reply with these two raw
            // bytes. The third client sees the first one quit and the second one join.
            Assert.Equal(new byte[] { 1, 2 }, first.Expect(SendMessageType.Exception));
            // The player ID is the int read at offset 1, right after the message type byte.
            Assert.Equal(first.ID, Int(other.Expect(SendMessageType.PlayerQuit), 1));
            Assert.Equal(second.ID, Int(other.Expect(SendMessageType.PlayerJoin), 1));
            Assert.Equal(new[] { other.ID, second.ID }, Server.Players.Keys.OrderBy(id => id));
        }

        [Fact]
        public void ReconnectOfAPlayerThatIsNotDisconnectedAnswersDoesntDisconnected()
        {
            // A reconnect is refused both while the target is still connected and after it has
            // been removed from Players entirely.
            byte[] refused = { (byte)SendMessageType.Exception, (byte)ExceptionType.DoesntDisconnected };
            Client stays = Join();
            Client player = Join();
            player.Dispose();
            Client again = Connect();
            again.Send(ReceiveMessageType.Reconnect, stays.ID);
            Assert.Equal(refused, again.Expect(SendMessageType.Exception));

            Advance(() => !Server.Players.ContainsKey(player.ID));
            again.Send(ReceiveMessageType.Reconnect, player.ID);
            Assert.Equal(refused, again.Expect(SendMessageType.Exception));
        }

        [Fact]
        public void MapUpdateHoldsOnlyWhatIsWithinThirtyUnits()
        {
            Client mover = Join();
            Client inside = Join();
            Client outside = Join();
            // Seen from (2000, 2000), inside sits 29.9 units away on y and outside sits 30.1 units
            // away on x, so only inside may appear.
            Move(inside, 2000, 2029.9f);
            Move(outside, 2030.1f, 2000);
            // Drains both clients' pending messages up to a ping.
            _ = inside.UntilPing();
            _ = outside.UntilPing();
            Move(mover, 2000, 2000);
            byte[] update = mover.Expect(SendMessageType.MapUpdate);
            // The update holds a player count at offset 1 and then 24-byte player entries from
            // offset 5, so the only entry is inside.
            Assert.Equal(1, Int(update, 1));
            Assert.Equal(inside.ID, Int(update, 5));

            Mob mob = World.Mobs.Values.First();
            Move(mover, mob.Transform.position.x + 29.9f, mob.Transform.position.y);
            Assert.Contains(mob.ID, MobsIn(mover.Expect(SendMessageType.MapUpdate)));
            Move(mover, mob.Transform.position.x, mob.Transform.position.y - 30.1f);
            // After moving 30.1 units off the mob, no MapUpdate up to the next ping may list it.
            Assert.DoesNotContain(mover.UntilPing(), message => message[0] == (byte)SendMessageType.MapUpdate && MobsIn(message).Contains(mob.ID));
        }

        private static List<int> MobsIn(byte[] update)
        {
            // Mob entries follow the player entries. With one player, the mob count sits at 5 + 24
            // = 29 and the mob IDs at 33, 57, and so on.
            int at = 5 + 24 * Int(update, 1);
            return Enumerable.Range(0, Int(update, at)).Select(n => Int(update, at + 4 + 24 * n)).ToList();
        }

        [Fact]
        public void MobHealthStaysBetweenZeroAndMaxHealth()
        {
            Client player = Join();
            Mob mob = World.Mobs.Values.First();
            // Negative damage heals. The echoed health at offset 5 is clamped to MaxHealth, and
            // 1000 damage clamps it to 0.
            player.Send(ReceiveMessageType.MobDamage, mob.ID, -1000, 0f, 0f, 0f, -1);
            Assert.Equal(mob.MaxHealth, Int(player.Expect(SendMessageType.MobDamage), 5));
            player.Send(ReceiveMessageType.MobDamage, mob.ID, 1000, 0f, 0f, 0f, -1);
            Assert.Equal(0, Int(player.Expect(SendMessageType.MobDamage), 5));
        }

        [Fact]
        public void BuildingsOfAKindStopAtTheirLimitUntilOneIsDestroyed()
        {
            Client builder = Join();
            for (int i = 0; i < PlayerOf(builder).BuildingsMaxCounts[1]; i++)
            {
                builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 1, 0f, 0f, 0f);
                _ = builder.Expect(SendMessageType.CreateBuilding);
            }
            // Once kind 1 is at its limit, another kind 1 and the out-of-range kind
            // Buildings.Length both get no reply. Kind 0 still builds, so the limit applies per
            // kind.
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 1, 0f, 0f, 0f);
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, NetworkResources.Buildings.Length, 0f, 0f, 0f);
            builder.ExpectNone(SendMessageType.CreateBuilding);
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 0, 0f, 0f, 0f);
            _ = builder.Expect(SendMessageType.CreateBuilding);

            int door = PlayerOf(builder).Buildings.Values.First(building => building.BuildingID == 1).ID;
            // Destroying one kind-1 building with 1000 damage frees a slot for another.
            builder.Send(ReceiveMessageType.BuildingDamage, builder.ID, door, 1000, 0f, 0f, -1);
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 1, 0f, 0f, 0f);
            _ = builder.Expect(SendMessageType.CreateBuilding);
        }

        [Fact]
        public void MembersQuitLeavesTheClanAndOwnersQuitRemovesIt()
        {
            Client owner = Join();
            Client member = Join();
            owner.Send(ReceiveMessageType.CreateClan, owner.ID, "c");
            // The clan ID offset follows the UTF-8 length of the clan name. "c" is one byte and
            // "клан" is eight, so the offset moves from 10 to 17.
            int clan = Int(owner.Expect(SendMessageType.CreateClan), 10);
            owner.Send(ReceiveMessageType.AcceptClan, member.ID, clan);
            _ = owner.Expect(SendMessageType.AcceptClan);

            member.Dispose();
            Advance(() => !Server.Players.ContainsKey(member.ID));
            // A member who quits is removed from the clan. When the owner quits, the whole clan is
            // removed.
            Assert.Empty(Server.Clans[clan].Members);
            owner.Dispose();
            Advance(() => !Server.Clans.ContainsKey(clan));
        }

        [Fact]
        public void JoinAndReconnectAreAsLongAsWhatTheyHold()
        {
            // Non-ASCII names, a clan and a building make the join payload variable in length.
            Client owner = Join("名前");
            Client builder = Join("builder");
            owner.Send(ReceiveMessageType.CreateClan, owner.ID, "клан");
            int clan = Int(owner.Expect(SendMessageType.CreateClan), 17);
            owner.Send(ReceiveMessageType.AcceptClan, builder.ID, clan);
            builder.Send(ReceiveMessageType.CreateBuilding, builder.ID, 0, 0f, 0f, 0f);
            _ = builder.Expect(SendMessageType.CreateBuilding);

            Client late = Join("late");
            // Walking the payload from offset 5 must end exactly at its length, so nothing is
            // missing or left over.
            Assert.Equal(late.Joined.Length, Walk(late.Joined, 5, true)[0]);

            builder.Dispose();
            Advance(() => Server.DisconnectCoroutines.ContainsKey(builder.ID));
            Client again = Connect();
            again.Send(ReceiveMessageType.Reconnect, builder.ID);
            byte[] reconnect = again.Expect(SendMessageType.Reconnect);
            Assert.Equal(reconnect.Length, Walk(reconnect, 1, false)[0]);
        }
    }
}

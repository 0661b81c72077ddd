/*
 * Runs real Photon clients against the in-process virtual server. Covered are fragmentation,
 * property forwarding and storage, session resumption after silence, encryption, cached and
 * targeted events, pushes to one session, and master handover on leave. Every wait goes through
 * Game.Frames with all clients in the exchange, host included, and Ask wraps the
 * send-and-wait-for-response pattern most tests use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class VirtualServerTests : TestBase
    {
        /// <summary>
        /// Clears old responses first so a stale reply with the same op code cannot satisfy the
        /// wait. Waits up to 3000 while running the sender and the others. Returns null if no
        /// matching response came, which callers check with NotNull.
        /// </summary>
        private static OperationResponse Ask(LoadBalancingClient client, byte op, Dictionary<byte, object> parameters, params LoadBalancingClient[] others)
        {
            client.ReceivedResponses.Clear();
            Assert.True(client.LoadBalancingPeer.SendOperation(op, parameters, SendOptions.SendReliable));
            Game.Frames(() => client.ReceivedResponses.Any(r => r.OperationCode == op), 3000, others.Append(client).ToArray());
            return client.ReceivedResponses.FirstOrDefault(r => r.OperationCode == op);
        }

        // Job 5 (Virtual server): a message larger than one datagram goes out as fragments and arrives whole.
        [Fact]
        public void FragmentedEventArrivesWhole()
        {
            var (host, client) = Game.HostAndUdpClient();
            // 5000 bytes with the pattern i*7 mod 256 are too many for one datagram, and the
            // varying pattern makes misordered fragments fail the equality check.
            var big = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(client.RaiseEvent(9, big));
            Assert.True(Game.Frames(() => host.ReceivedEvents.Any(e => e.Code == 9), 3000, host, client));
            Assert.Equal(big, host.ReceivedEvents.First(e => e.Code == 9).CustomData);
            // A small event sent afterwards shows the channel still delivers once the fragmented
            // one is reassembled.
            Assert.True(client.RaiseEvent(10, "after"));
            Assert.True(Game.Frames(() => host.ReceivedEvents.Any(e => e.Code == 10), 3000, host, client));
            Game.Leave(client, host);
        }

        // Actor properties go out as the canonical event 253 with the target, room properties as the
        // request forwarded raw; both are kept for GetProperties.
        [Fact]
        public void PropertiesAreForwardedAndKept()
        {
            var (host, client) = Game.HostAndUdpClient();
            var props = new Hashtable { ["nick"] = "alice", [(byte)1] = 5 };
            // Op 252 naming actor 2 under key 254 sets that actor's properties; the next request,
            // with no target, sets room properties.
            Assert.NotNull(Ask(client, 252, new Dictionary<byte, object> { { 251, props }, { 254, 2 } }, host));
            Assert.NotNull(Ask(client, 252, new Dictionary<byte, object> { { 251, new Hashtable { ["map"] = "mine" } } }, host));
            Assert.True(Game.Frames(() => host.ReceivedEvents.Count(e => e.Code == 253) == 2, 3000, host, client));
            var changed = host.ReceivedEvents.Where(e => e.Code == 253).ToList();
            // Events arrive in request order: first the actor change carrying target 2, then the
            // room change.
            Assert.Equal((2, "alice"), (changed[0].Parameters[253], ((Hashtable)changed[0].Parameters[251])["nick"]));
            Assert.Equal("mine", ((Hashtable)changed[1].Parameters[251])["map"]);

            var response = Ask(client, 251, new Dictionary<byte, object>(), host);
            Assert.NotNull(response);
            // Op 251 with no parameters returns both stores: actor properties under 249 keyed by
            // actor number, room properties under 248.
            var actorProps = (Hashtable)((Hashtable)response.Parameters[249])[2];
            Assert.Equal(("alice", 5), (actorProps["nick"], actorProps[(byte)1]));
            var roomProps = (Hashtable)response.Parameters[248];
            // Byte key 248 in the room table holds the master actor: 1 here, and 2 in the leave
            // test once the host has gone.
            Assert.Equal((1, "mine"), (roomProps[(byte)248], roomProps["map"]));

            // The same client (same address), silent for over 30 s, joins again: it gets its actor number and properties back.
            var sessions = (System.Collections.IDictionary)typeof(VirtualServer).GetField("Sessions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (var session in sessions.Values)
                session.GetType().GetField("LastRecvTick").SetValue(session, Environment.TickCount - 31000);
            var again = new LoadBalancingClient();
            Assert.True(Game.Join(again, "room", null, host));
            // The returning client gets actor 2 back, and its stored properties come in its op 226
            // join response.
            Assert.Equal(2, again.LocalActorNumber);
            Assert.Equal("alice", ((Hashtable)((Hashtable)again.ReceivedResponses.Last(r => r.OperationCode == 226).Parameters[249])[2])["nick"]);
            Game.Leave(again, client, host);
        }

        [Fact]
        public void KeyExchangeThenEncryptedOperationsAndOtherOperationsAreAnswered()
        {
            var (host, client) = Game.HostAndUdpClient();
            Assert.True(client.LoadBalancingPeer.EstablishEncryption());
            // An encrypted operation may be sent only after the key exchange reports
            // EncryptionEstablished.
            Assert.True(Game.Frames(() => client.LastStatus == StatusCode.EncryptionEstablished, 3000, host, client));
            client.ReceivedResponses.Clear();
            Assert.True(client.LoadBalancingPeer.SendOperation(251, null, new SendOptions { Reliability = true, Encrypt = true }));
            Assert.True(Game.Frames(() => client.ReceivedResponses.Any(r => r.OperationCode == 251), 3000, host, client));
            // The encrypted request is read and answered like a plain one: room properties with
            // the host still master.
            Assert.Equal(1, ((Hashtable)client.ReceivedResponses[0].Parameters[248])[(byte)248]);
            Assert.Equal(0, Ask(client, 229, null, host).ReturnCode);   // join lobby
            Assert.Equal(0, Ask(client, 200, null, host).ReturnCode);   // any other operation: generic OK
            Game.Leave(client, host);
        }

        [Fact]
        public void CachedEventsReplayToLateJoinerTargetedEventsReachOnlyTheTarget()
        {
            var (host, first) = Game.HostAndUdpClient();
            // Cache option 4 keeps event 20 in the room for later joiners; event 21 is sent
            // uncached.
            Assert.True(host.RaiseEvent(20, "cached", cache: 4));
            Assert.True(host.RaiseEvent(21, "not cached"));
            // Waiting until first sees 21 makes sure both events reached the server before the
            // late client joins.
            Assert.True(Game.Frames(() => first.ReceivedEvents.Any(e => e.Code == 21), 3000, host, first));
            var late = new LoadBalancingClient();
            Assert.True(Game.Join(late, "room", null, host, first));
            Assert.True(Game.Frames(() => late.ReceivedEvents.Any(e => e.Code == 20), 3000, host, first, late));
            // The replayed event keeps its original sender, the host as actor 1.
            Assert.Equal(("cached", 1), (late.ReceivedEvents.First(e => e.Code == 20).CustomData, late.ReceivedEvents.First(e => e.Code == 20).Sender));
            Assert.DoesNotContain(late.ReceivedEvents, e => e.Code == 21);

            // The late joiner is actor 3, after the host as 1 and first as 2.
            Assert.True(host.RaiseEvent(22, "for 3", targetActors: new[] { 3 }));
            Assert.True(Game.Frames(() => late.ReceivedEvents.Any(e => e.Code == 22), 3000, host, first, late));
            // An always-false condition just runs 200 ms of frames so a stray delivery to first
            // would have time to show up.
            Game.Frames(() => false, 200, host, first, late);
            Assert.DoesNotContain(first.ReceivedEvents, e => e.Code == 22);

            var ev = new StreamBuffer();
            new Protocol16().SerializeEventData(ev, new EventData { Code = 77, Parameters = { [245] = "pushed" } }, false);
            // Pushes raw bytes, a two-byte prefix plus a serialized event, straight to the host's
            // session, bypassing any operation; parameter 245 surfaces as CustomData.
            VirtualServer.SendEventToSession("loopback:7778", new byte[] { 0xF3, 4 }.Concat(ev.ToArray()).ToArray());
            Assert.True(Game.Frames(() => host.ReceivedEvents.Any(e => e.Code == 77 && (string)e.CustomData == "pushed"), 3000, host));
            Game.Leave(late, first, host);
        }

        [Fact]
        public void LeaveHandsMasterOverAndDisconnectRemovesTheActor()
        {
            var (host, first) = Game.HostAndUdpClient();
            var second = new LoadBalancingClient();
            Assert.True(Game.Join(second, "room", null, host, first));
            // When the host leaves with op 254, master passes to first and the remaining actors
            // are 2 and 3.
            Assert.Equal(0, Ask(host, 254, null, first, second).ReturnCode);
            Assert.True(Game.Frames(() => first.Actors.SequenceEqual(new[] { 2, 3 }), 3000, first, second));
            Assert.Equal(2, ((Hashtable)Ask(first, 251, null, second).Parameters[248])[(byte)248]);
            // A plain disconnect, with no leave operation, must still remove actor 3 from the
            // others' lists.
            second.Disconnect();
            Assert.True(Game.Frames(() => first.Actors.SequenceEqual(new[] { 2 }), 3000, first, second));
            Game.Leave(first, host);
        }
    }
}

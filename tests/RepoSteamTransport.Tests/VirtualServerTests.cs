using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class VirtualServerTests : TestBase
    {
        private static (LoadBalancingClient host, LoadBalancingClient client) HostAndUdpClient()
        {
            ModConfig.Role.Value = "Host";
            var host = new LoadBalancingClient();
            Assert.True(Game.Join(host, "room"));
            ModConfig.Role.Value = "Client";
            ModConfig.HostAddress.Value = "127.0.0.1";
            var client = new LoadBalancingClient();
            Assert.True(Game.Join(client, "room", null, host));
            return (host, client);
        }

        private static OperationResponse Ask(LoadBalancingClient client, byte op, Dictionary<byte, object> parameters, params LoadBalancingClient[] others)
        {
            client.ReceivedResponses.Clear();
            Assert.True(client.LoadBalancingPeer.SendOperation(op, parameters, SendOptions.SendReliable));
            Game.Frames(() => client.ReceivedResponses.Any(r => r.OperationCode == op), 3000, others.Append(client).ToArray());
            return client.ReceivedResponses.FirstOrDefault(r => r.OperationCode == op);
        }

        // Job 5: a message larger than one datagram goes out as fragments and arrives whole.
        [Fact]
        public void FragmentedEventArrivesWhole()
        {
            var (host, client) = HostAndUdpClient();
            var big = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(client.RaiseEvent(9, big));
            Assert.True(Game.Frames(() => host.ReceivedEvents.Any(e => e.Code == 9), 3000, host, client));
            Assert.Equal(big, host.ReceivedEvents.First(e => e.Code == 9).CustomData);
            Assert.True(client.RaiseEvent(10, "after"));
            Assert.True(Game.Frames(() => host.ReceivedEvents.Any(e => e.Code == 10), 3000, host, client));
            Game.Leave(client, host);
        }

        [Fact]
        public void GetPropertiesAnswersOnceAnActorHasAProperty()
        {
            var (host, client) = HostAndUdpClient();
            var props = new Hashtable { ["nick"] = "alice", [(byte)1] = 5 };
            Assert.NotNull(Ask(client, 252, new Dictionary<byte, object> { { 251, props }, { 254, 2 } }, host));
            var response = Ask(client, 251, new Dictionary<byte, object>(), host);
            Assert.NotNull(response);
            var actorProps = (Hashtable)response.Parameters[249];
            Assert.Equal(("alice", 5), (actorProps["nick"], actorProps[(byte)1]));
            Assert.Equal(1, ((Hashtable)response.Parameters[248])[(byte)248]);
            Game.Leave(client, host);
        }
    }
}

/*
 * Checks that a client joining by address over plain UDP reaches the host's room. The client's
 * peer must point at the host's address, the client must be actor 2, and an event raised on each
 * side must arrive at the other with its content and sender intact.
 */
using System.Linq;
using Photon.Realtime;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class ClientTests : TestBase
    {
        // Job 3 (Join by address): Role=Client with HostAddress reaches the host's room over plain UDP.
        [Fact]
        public void ClientByAddressJoinsHostRoomAndEventsPassBothWays()
        {
            var (host, client) = Game.HostAndUdpClient();
            Assert.Equal("sdr://127.0.0.1:7778", client.LoadBalancingPeer.ServerAddress);
            Assert.Equal(2, client.LocalActorNumber);
            // The host learns of the second actor only when an event carrying the actor list
            // arrives and updates Actors, so the test waits for the count instead of asserting it
            // at once.
            Assert.True(Game.Frames(() => host.Actors.Length == 2, 3000, host, client));

            host.RaiseEvent(1, "from host");
            client.RaiseEvent(2, new object[] { "from client", 7 });
            Assert.True(Game.Frames(() => client.ReceivedEvents.Any(e => e.Code == 1) && host.ReceivedEvents.Any(e => e.Code == 2), 3000, host, client));
            var atClient = client.ReceivedEvents.First(e => e.Code == 1);
            Assert.Equal(("from host", 1), (atClient.CustomData, atClient.Sender));
            var atHost = host.ReceivedEvents.First(e => e.Code == 2);
            // The arrays are compared element by element, so the 7 must come back as a boxed int,
            // not as a short or a long.
            Assert.Equal(new object[] { "from client", 7 }, atHost.CustomData);
            Assert.Equal(2, atHost.Sender);
            Game.Leave(client, host);
        }
    }
}

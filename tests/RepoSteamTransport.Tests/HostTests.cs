using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class HostTests
    {
        // Job 2 (Host): the host's own client joins through the loopback pipe and the virtual server.
        [Fact]
        public void HostClientJoinsItsOwnRoomAsActorOne()
        {
            var host = new LoadBalancingClient();
            host.LoadBalancingPeer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);
            var statuses = new List<StatusCode>();
            host.StatusChanged += statuses.Add;
            var settings = new AppSettings { UseNameServer = false, Server = "sdr://loopback", Port = 7777 };

            Assert.True(Game.Join(host, "hostroom", settings));
            Assert.Contains(StatusCode.Connect, statuses);
            Assert.Equal("sdr://" + Game.HostId + ":7778", host.LoadBalancingPeer.ServerAddress);
            Assert.Equal(1, host.LocalActorNumber);
            Assert.Equal(new[] { 1 }, host.Actors);
            Game.Leave(host);
        }
    }
}

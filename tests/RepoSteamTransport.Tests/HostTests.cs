using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System.Net.Sockets;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class HostTests : TestBase
    {
        // Job 2 (Host): the game's client, through the patch, joins through the loopback pipe and the virtual server;
        // the game server sdr://<own SteamId>:7778 is the ladder's own-SteamId case, back to loopback.
        [Fact]
        public void HostClientJoinsItsOwnRoomAsActorOne()
        {
            ModConfig.Role.Value = "Host";
            var host = PhotonNetwork.NetworkingClient;
            var statuses = new List<StatusCode>();
            host.StatusChanged += statuses.Add;

            Assert.True(Game.Join(host, "hostroom"));
            Assert.Contains(StatusCode.Connect, statuses);
            Assert.Equal("sdr://" + Game.HostId + ":7778", host.LoadBalancingPeer.ServerAddress);
            Assert.Equal(1, host.LocalActorNumber);
            Assert.Equal(new[] { 1 }, host.Actors);
            host.StatusChanged -= statuses.Add;

            // Hosting opened the plain UDP listeners and the LAN responder.
            Assert.Throws<SocketException>(() => new UdpClient(7778));
            Assert.Equal("127.0.0.1", LanDiscovery.FindHost(Game.HostId, 1000));
            Game.Leave(host);
        }
    }
}

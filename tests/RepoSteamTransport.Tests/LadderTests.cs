/*
 * Tests each way a client can reach the host: the host's LAN responder, a ZeroTier address
 * published in the Steam lobby, a Steam relay connection handshaking with the virtual server, and
 * a relay with no listener. The join tests build a host through Game, switch SteamClient.SteamId
 * to the client's id, then join and leave with the shared JoinsOverUdp helper. The relay tests
 * work one level lower, on the SdrFabric connection or on the retry log.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using Steamworks;
using Steamworks.Data;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class LadderTests : TestBase
    {
        /// <summary>Signed in as another player, a client joins the host's room over plain UDP as actor 2.</summary>
        private static void JoinsOverUdp(LoadBalancingClient host)
        {
            // Set before the client is created so it signs in as a different player from the host.
            SteamClient.SteamId = Game.ClientId;
            var client = new LoadBalancingClient();
            Assert.True(Game.Join(client, "room", null, host));
            // The LAN route and the lobby's ZeroTier address must both end at this same direct
            // endpoint, so both join tests can share the helper.
            Assert.Equal("sdr://127.0.0.1:7778", client.LoadBalancingPeer.ServerAddress);
            // Actor 1 is the host, so the first client to join is numbered 2.
            Assert.Equal(2, client.LocalActorNumber);
            Game.Leave(client, host);
        }

        // Job 4 (Join by SteamId): the host's LAN responder answers the probe -> direct UDP.
        [Fact]
        public void ClientBySteamIdFindsTheHostOnTheLan()
        {
            var host = Game.Host();
            ModConfig.HostSteamId.Value = Game.HostId.ToString();
            JoinsOverUdp(host);
        }

        [Fact]
        public void NoLanAnswerFallsBackToTheLobbysZeroTierAddress()
        {
            var host = Game.Host();
            // The owner here is not Game.HostId and HostSteamId is left unset, so only the "ztip"
            // value set next leads to the host.
            var lobby = new Lobby(4001) { Owner = new Friend(76561198000000077) };
            lobby.SetData("ztip", "127.0.0.1");
            SteamLobbyManager.instance = new SteamLobbyManager { currentLobby = lobby };
            JoinsOverUdp(host);
        }

        [Fact]
        public void RelayConnectReachesTheVirtualServer()
        {
            SdrFabric.StartHost();
            SteamClient.SteamId = Game.ClientId;
            var mgr = SdrFabric.ConnectClient(Game.HostId, 7777);
            var received = new List<byte[]>();
            mgr.DataSink = received.Add;
            // Nothing may be sent until the connection reports Established; 2000 bounds the wait.
            Assert.True(Game.Frames(() => mgr.Established, 2000));

            // A single 12-byte ENet connect command: byte 0 holds the command type, byte 2 is set
            // to 1, and a big-endian 12 goes in at offset 4.
            var connect = new byte[12];
            connect[0] = EnetCodec.CT_CONNECT; connect[2] = 1;
            EnetCodec.WriteIntBE(connect, 4, 12);
            var datagram = EnetCodec.BuildDatagram(0, 1, 0x5151, new List<byte[]> { connect });
            Assert.Equal(Result.OK, mgr.Connection.SendMessage(datagram, SendType.NoNagle));
            // The virtual server counts as reached only when a datagram comes back whose first
            // parsed command is a verify-connect.
            Assert.True(Game.Frames(() => received.Exists(d =>
                EnetCodec.TryParseDatagram(d, out _, out _, out _, out var cmds) && cmds[0].Type == EnetCodec.CT_VERIFYCONNECT), 2000));
            SdrFabric.DisconnectClient(mgr);
        }

        [Fact]
        public void RelayWithNoListenerIsRetriedTwiceThenClosed()
        {
            // HostSteamId names a player with no listener, so every relay attempt fails, and the
            // log is captured to count the retries.
            ModConfig.Role.Value = "Client";
            ModConfig.Verbose.Value = true;
            ModConfig.HostSteamId.Value = "76561198000000099";
            SteamClient.SteamId = Game.ClientId;
            var client = new LoadBalancingClient();
            var log = Game.Log(() =>
            {
                Assert.True(client.ConnectUsingSettings(new AppSettings()));
                // 8000 bounds the wait for the server-logic disconnect that ends the attempts
                // after the second retry.
                Assert.True(Game.Frames(() => client.LastStatus == StatusCode.DisconnectByServerLogic, 8000, client));
            });
            Assert.Contains("retry #1", log);
            Assert.Contains("retry #2", log);
            Assert.DoesNotContain("retry #3", log);
            Assert.Equal(ClientState.Disconnected, client.State);
        }
    }
}

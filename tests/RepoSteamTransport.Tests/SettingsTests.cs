/*
 * Checks how ModConfig steers the Photon connection: the PhotonCompat serializer switch and the
 * AppSettings rewrite, the order in which the target host address is chosen, the Auto role taken
 * from the lobby owner, the Enabled switch, and voice forcing from Update. Tests write ModConfig
 * values, SteamClient.SteamId and SteamLobbyManager.instance directly and read the outcome back.
 * These are static, so a value set earlier in a test stays in force until it is set again.
 */
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.Voice.PUN;
using Steamworks;
using Steamworks.Data;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class SettingsTests : TestBase
    {
        // Job 7 (Settings): PhotonCompat on forces GpBinaryV16, blanks the AppIds and sets region "eu"; off leaves them.
        [Fact]
        public void PhotonCompatOnAndOff()
        {
            ModConfig.Role.Value = "Host";
            // Both settings run in one test with a fresh client and fresh AppSettings each pass;
            // Verbose is on only around the join, so the log holds that join's serializer line.
            foreach (bool compat in new[] { true, false })
            {
                ModConfig.PhotonCompat.Value = compat;
                var client = new LoadBalancingClient();
                var settings = new AppSettings { AppIdRealtime = "rt", AppIdVoice = "vc", FixedRegion = "" };
                ModConfig.Verbose.Value = true;
                var log = Game.Log(() => Assert.True(Game.Join(client, "room", settings)));
                ModConfig.Verbose.Value = false;
                Assert.Contains(compat ? "serializer = GpBinaryV16 (Protocol16)" : "serializer = GpBinaryV18 (Protocol18)", log);
                Assert.Equal(compat ? SerializationProtocol.GpBinaryV16 : SerializationProtocol.GpBinaryV18,
                    client.LoadBalancingPeer.SerializationProtocolType);
                // Compat on blanks both AppIds and forces region "eu"; off keeps the caller's
                // "rt", "vc" and empty region.
                Assert.Equal(compat ? ("", "", "eu") : ("rt", "vc", ""), (settings.AppIdRealtime, settings.AppIdVoice, settings.FixedRegion));
                // Whatever the compat setting, Server, Port and UseNameServer are rewritten so the
                // peer dials the virtual server on 7777 instead of a name server.
                Assert.Equal(("sdr://loopback", 7777, false), (settings.Server, settings.Port, settings.UseNameServer));
                Game.Leave(client);
            }
        }

        // HostAddress first, then HostSteamId over the lobby owner, then the lobby's ZeroTier address
        // while ZeroTierAuto is on, else "0".
        [Fact]
        public void TargetAddressResolutionOrder()
        {
            var lobby = new Lobby(4002) { Owner = new Friend(76561198000000066) };
            SteamLobbyManager.instance = new SteamLobbyManager { currentLobby = lobby };
            ModConfig.HostAddress.Value = "127.0.0.1";
            ModConfig.HostSteamId.Value = "76561198000000055";
            // HostAddress wins although HostSteamId and a lobby owner are both set.
            Assert.Equal("127.0.0.1", ModConfig.ResolveTargetAddress());
            ModConfig.HostAddress.Value = "";
            Assert.Equal("76561198000000055", ModConfig.ResolveTargetAddress());
            ModConfig.HostSteamId.Value = "";
            // With both config fields blank, the current lobby owner's id is the target.
            Assert.Equal("76561198000000066", ModConfig.ResolveTargetAddress());

            // A lobby with no owner falls through to its "ztip" data, which is used only while
            // ZeroTierAuto is on.
            var ownerless = new Lobby(4003);
            ownerless.SetData("ztip", "127.0.0.1");
            SteamLobbyManager.instance.currentLobby = ownerless;
            Assert.Equal("127.0.0.1", ModConfig.ResolveTargetAddress());
            ModConfig.ZeroTierAuto.Value = false;
            // "0" is what comes back when no source gives an address.
            Assert.Equal("0", ModConfig.ResolveTargetAddress());
        }

        // Role Auto: host with no lobby or as the lobby's owner, client as a member; Host and Client as set.
        [Fact]
        public void AutoRoleFollowsTheLobbyOwner()
        {
            // In the starting state there is no lobby, so the Auto role counts as host.
            Assert.True(ModConfig.IsHostRole());
            SteamLobbyManager.instance = new SteamLobbyManager { currentLobby = new Lobby(4004) { Owner = new Friend(Game.HostId) } };
            Assert.True(ModConfig.IsHostRole());
            SteamClient.SteamId = Game.ClientId;
            // Same lobby, but the signed-in id is no longer the owner, so Auto makes this player a
            // client.
            Assert.False(ModConfig.IsHostRole());
            ModConfig.Role.Value = "Host";
            Assert.True(ModConfig.IsHostRole());
            ModConfig.Role.Value = "Client";
            // An explicit Client role holds even while signed in as the lobby owner.
            SteamClient.SteamId = Game.HostId;
            Assert.False(ModConfig.IsHostRole());
        }

        // Enabled off: Photon is left as it is (and with no name server here, it does not connect).
        [Fact]
        public void EnabledOffLeavesSettingsAndPeerAlone()
        {
            ModConfig.Enabled.Value = false;
            var client = new LoadBalancingClient();
            var settings = new AppSettings { AppIdRealtime = "rt", FixedRegion = "" };
            Assert.False(client.ConnectUsingSettings(settings));
            // Nothing is rewritten: the name server stays on, Server and Port stay unset, and the
            // AppId and region keep the caller's values.
            Assert.Equal((true, null, 0, "rt", ""), (settings.UseNameServer, settings.Server, settings.Port, settings.AppIdRealtime, settings.FixedRegion));
            // No socket implementation is registered and the serializer keeps the V18 default.
            Assert.Empty(client.LoadBalancingPeer.SocketImplementationConfig);
            Assert.Equal(SerializationProtocol.GpBinaryV18, client.LoadBalancingPeer.SerializationProtocolType);
        }

        // ForceVoiceTransmit on opens the recorder every Update; off leaves the game's push-to-talk in charge.
        [Fact]
        public void ForceVoiceTransmitKeepsTheRecorderOpenOnlyWhileOn()
        {
            var voice = new PunVoiceClient();
            // Game.Call runs the plugin's Update, which reads ForceVoiceTransmit each time.
            Game.Call("Update");
            Assert.False(voice.PrimaryRecorder.TransmitEnabled);
            ModConfig.ForceVoiceTransmit.Value = true;
            Game.Call("Update");
            Assert.True(voice.PrimaryRecorder.TransmitEnabled);
            ModConfig.ForceVoiceTransmit.Value = false;
            // Reset by hand because turning the option off does not close the recorder; the next
            // Update must then leave it closed.
            voice.PrimaryRecorder.TransmitEnabled = false;
            Game.Call("Update");
            Assert.False(voice.PrimaryRecorder.TransmitEnabled);
        }
    }
}

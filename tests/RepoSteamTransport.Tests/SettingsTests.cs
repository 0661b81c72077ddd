using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.Voice.PUN;
using RepoSteamTransport.Transport;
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
            foreach (bool compat in new[] { true, false })
            {
                ModConfig.PhotonCompat.Value = compat;
                var client = new LoadBalancingClient();
                var settings = new AppSettings { AppIdRealtime = "rt", AppIdVoice = "vc", FixedRegion = "" };
                Assert.True(Game.Join(client, "room", settings));
                Assert.Equal(compat ? SerializationProtocol.GpBinaryV16 : SerializationProtocol.GpBinaryV18,
                    client.LoadBalancingPeer.SerializationProtocolType);
                Assert.Equal(compat ? ("", "", "eu") : ("rt", "vc", ""), (settings.AppIdRealtime, settings.AppIdVoice, settings.FixedRegion));
                Assert.Equal(("sdr://loopback", 7777, false), (settings.Server, settings.Port, settings.UseNameServer));
                Game.Leave(client);
            }
        }

        [Fact]
        public void EnabledOffLeavesSettingsAndPeerAlone()
        {
            ModConfig.Enabled.Value = false;
            var client = new LoadBalancingClient();
            var settings = new AppSettings { AppIdRealtime = "rt", FixedRegion = "" };
            Assert.False(client.ConnectUsingSettings(settings));
            Assert.Equal((true, null, 0, "rt", ""), (settings.UseNameServer, settings.Server, settings.Port, settings.AppIdRealtime, settings.FixedRegion));
            Assert.Empty(client.LoadBalancingPeer.SocketImplementationConfig);
            Assert.Equal(SerializationProtocol.GpBinaryV18, client.LoadBalancingPeer.SerializationProtocolType);
        }

        [Fact]
        public void ForceVoiceTransmitKeepsTheRecorderOpenOnlyWhileOn()
        {
            var voice = new PunVoiceClient();
            Game.Call("Update");
            Assert.False(voice.PrimaryRecorder.TransmitEnabled);
            ModConfig.ForceVoiceTransmit.Value = true;
            Game.Call("Update");
            Assert.True(voice.PrimaryRecorder.TransmitEnabled);
            ModConfig.ForceVoiceTransmit.Value = false;
            voice.PrimaryRecorder.TransmitEnabled = false;
            Game.Call("Update");
            Assert.False(voice.PrimaryRecorder.TransmitEnabled);
        }
    }
}

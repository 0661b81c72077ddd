using System.Linq;
using Photon.Realtime;
using Photon.Voice.PUN;
using RepoSteamTransport.Transport;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class VoiceTests : TestBase
    {
        // Job 6 (Voice): 202/203 in the voice room reach everyone, the sender included, as 245 with the
        // sender as 254; cached voice events are not replayed; the plug-in re-publishes the local voice's
        // info, forces transmission, and logs its diagnostics and who talks and who is silent.
        [Fact]
        public void VoiceEventsReachEveryoneInTheVoiceRoom()
        {
            ModConfig.Role.Value = "Host";
            var hostVoice = new PunVoiceClient();
            Assert.True(hostVoice.ConnectAndJoin("room"));
            Assert.True(Game.Frames(() => hostVoice.Client.State == ClientState.Joined, 5000, hostVoice));
            Assert.EndsWith("_voice_", hostVoice.Client.RoomName);
            Assert.Equal("sdr://" + Game.HostId + ":7779", hostVoice.Client.LoadBalancingPeer.ServerAddress);
            Assert.True(hostVoice.Client.RaiseEvent(202, new object[] { (byte)9, "cached" }, cache: 4));

            ModConfig.Role.Value = "Client";
            ModConfig.HostAddress.Value = "127.0.0.1";
            var clientVoice = new PunVoiceClient();
            Assert.True(clientVoice.ConnectAndJoin("room"));
            Assert.True(Game.Frames(() => hostVoice.VoiceClient.RemoteVoiceInfos.ContainsKey(2), 5000, hostVoice, clientVoice));
            Assert.DoesNotContain(clientVoice.Client.ReceivedEvents, e => e.Code == 202 && e.Sender == 1);

            ModConfig.ForceVoiceTransmit.Value = true;   // acts on the newest voice client: the client's
            ModConfig.Verbose.Value = true;
            string log = Game.Log(() =>
            {
                Assert.True(Game.Frames(() => hostVoice.Client.ReceivedEvents.Any(e => e.Code == 203)
                    && clientVoice.Client.ReceivedEvents.Any(e => e.Code == 203), 3000, hostVoice, clientVoice));
                Game.Expire(typeof(Plugin), Game.Plugin, "_voiceResendTick", 10000);
                Game.Expire(typeof(Plugin), Game.Plugin, "_voiceDiagTick", 15000);
                Game.Expire(typeof(VirtualServer), null, "_voiceCheckTick", 30000);
                Assert.True(Game.Frames(() => hostVoice.Client.ReceivedEvents.Count(e => e.Code == 202 && e.Sender == 2) == 2, 3000, hostVoice, clientVoice));
            });
            var frame = hostVoice.Client.ReceivedEvents.First(e => e.Code == 203);
            Assert.Equal((2, 40), (frame.Sender, ((byte[])frame.CustomData).Length));
            Assert.Equal(2, clientVoice.Client.ReceivedEvents.First(e => e.Code == 203).Sender);
            Assert.True(clientVoice.PrimaryRecorder.TransmitEnabled);
            Assert.Contains("[voice-resend] re-published voice info for 1 local voice(s)", log);
            Assert.Contains("[voice-diag] localVoices=1 remoteVoices=0 transmit=True", log);
            Assert.Matches(@"talking: actor 2 \(\d+ frames\) \| SILENT \(mic/push-to-talk\?\): actor 1", log);
            clientVoice.Client.Disconnect();
            hostVoice.Client.Disconnect();
        }

        // Job 4's refusal of an address that is none of its forms, and job 6's Photon Voice error, which
        // reaches the plug-in's log only while Verbose.
        [Fact]
        public void UnsupportedAddressIsRefusedAndTheVoiceErrorIsLoggedWhileVerbose()
        {
            ModConfig.Role.Value = "Client";   // no address, no SteamId, no lobby: "0"
            string errors = "";
            UnityEngine.Application.LogCallback collect = (msg, _, type) => errors += msg + "\n";
            UnityEngine.Application.logMessageReceived += collect;
            foreach (bool verbose in new[] { true, false })
            {
                ModConfig.Verbose.Value = verbose;
                var log = Game.Log(() => Assert.False(new PunVoiceClient().ConnectAndJoin("room")));
                Assert.Equal(verbose, log.Contains("[pv] PhotonVoice: voice client could not connect"));
            }
            UnityEngine.Application.logMessageReceived -= collect;
            Assert.Contains("SteamSdrSocket: unsupported address 'sdr://0:7777'", errors);
        }
    }
}

// Stand-in for Photon Voice: the PUN voice client with its own load-balancing client in the room
// "<room>_voice_", the voice client with its local voices and the remote voices whose info (event
// 202) arrived, and the recorder. The microphone is a stand-in: while the recorder transmits, each
// Service() sends one frame of silence with a running number as unreliable event 203.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Voice.Unity
{
    public class Recorder
    {
        public bool TransmitEnabled { get; set; }
    }
}

namespace Photon.Voice
{
    public class LocalVoice
    {
        internal readonly LoadBalancingClient Client;
        public byte Id { get; }
        internal int FramesSent;

        internal LocalVoice(LoadBalancingClient client, byte id) { Client = client; Id = id; }

        /// <summary>Publishes this voice's info (event 202) to the voice room.</summary>
        protected void sendVoiceInfoAndConfigFrame(bool logInfo, int[] targetPlayers)
        {
            if (!Client.RaiseEvent(202, new object[] { Id, "opus 48000Hz mono" }))
                UnityEngine.Debug.LogError("PhotonVoice: voice info of voice " + Id + " not sent (not in the voice room)");
        }

        internal void SendFrame()
        {
            var frame = new byte[40];
            BitConverter.GetBytes(++FramesSent).CopyTo(frame, 0);
            Client.RaiseEvent(203, new ByteArraySlice(frame, 0, frame.Length), reliable: false);
        }
    }

    public class LocalVoiceAudio : LocalVoice
    {
        internal LocalVoiceAudio(LoadBalancingClient client, byte id) : base(client, id) { }
        internal void Publish() => sendVoiceInfoAndConfigFrame(false, null);
    }

    public class VoiceClient
    {
        private readonly Dictionary<byte, LocalVoice> localVoices = new Dictionary<byte, LocalVoice>();

        /// <summary>The remote voices whose info arrived, by sender actor number.</summary>
        public Dictionary<int, object[]> RemoteVoiceInfos { get; } = new Dictionary<int, object[]>();

        internal VoiceClient(LoadBalancingClient client)
        {
            client.EventReceived += ev =>
            {
                if (ev.Code == 202 && ev.Sender != client.LocalActorNumber) RemoteVoiceInfos[ev.Sender] = ev.CustomData as object[];
            };
            client.StatusChanged += status =>
            {
                if (status == StatusCode.DisconnectByServerLogic)
                    UnityEngine.Debug.LogError("PhotonVoice: voice client disconnected: " + status);
            };
        }

        internal void Service(LoadBalancingClient client, bool transmit)
        {
            if (client.State != ClientState.Joined) return;
            if (localVoices.Count == 0)
            {
                var voice = new LocalVoiceAudio(client, 1);
                localVoices[voice.Id] = voice;
                voice.Publish();
            }
            if (transmit) foreach (var voice in localVoices.Values) voice.SendFrame();
        }
    }
}

namespace Photon.Voice.PUN
{
    public class PunVoiceClient
    {
        public static PunVoiceClient ExistingInstance { get; private set; }
        public LoadBalancingClient Client { get; } = new LoadBalancingClient();
        public VoiceClient VoiceClient { get; }
        public Unity.Recorder PrimaryRecorder { get; } = new Unity.Recorder();

        public PunVoiceClient()
        {
            VoiceClient = new VoiceClient(Client);
            ExistingInstance = this;
        }

        /// <summary>Connects the voice client and joins the voice room of the game's room.</summary>
        public bool ConnectAndJoin(string roomName)
        {
            var settings = new AppSettings { AppIdVoice = "voice" };
            Client.JoinRoom(roomName + "_voice_");
            if (Client.ConnectUsingSettings(settings)) return true;
            UnityEngine.Debug.LogError("PhotonVoice: voice client could not connect to the voice server");
            return false;
        }

        public void Service()
        {
            Client.Service();
            VoiceClient.Service(Client, PrimaryRecorder.TransmitEnabled);
        }
    }
}

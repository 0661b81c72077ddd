// Stand-in for Photon Realtime and PUN: the connection settings, the load-balancing client (connect
// to Server:Port, join a room by name following the master's redirect to the game server, raise
// events, track the actors and the events received) and PhotonNetwork.NetworkingClient.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class AppSettings
    {
        public string AppIdRealtime;
        public string AppIdVoice;
        public string FixedRegion;
        public bool UseNameServer = true;
        public string Server;
        public int Port;
        public ConnectionProtocol Protocol = ConnectionProtocol.Udp;
    }

    public class LoadBalancingPeer : PhotonPeer
    {
        public LoadBalancingPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType) : base(listener, protocolType) { }
    }

    public enum ClientState { Disconnected, ConnectingToMasterServer, ConnectedToMasterServer, ConnectingToGameServer, Joined }

    public class LoadBalancingClient : IPhotonPeerListener
    {
        private const byte OpJoinGame = 226, OpRaiseEvent = 253, ParamAddress = 230, ParamRoomName = 255;
        private string _appId, _roomToJoin;

        public LoadBalancingPeer LoadBalancingPeer { get; }
        public ClientState State { get; private set; }
        public string RoomName { get; private set; }
        public int LocalActorNumber { get; private set; }
        public int[] Actors { get; private set; } = Array.Empty<int>();
        /// <summary>
        /// Photon's client has none of these lists or LastStatus; the stub keeps every event and
        /// operation response it receives so callers can inspect them afterwards.
        /// </summary>
        public List<EventData> ReceivedEvents { get; } = new List<EventData>();
        public List<OperationResponse> ReceivedResponses { get; } = new List<OperationResponse>();
        public StatusCode? LastStatus { get; private set; }
        public event Action<EventData> EventReceived;
        public event Action<StatusCode> StatusChanged;

        public LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
        {
            LoadBalancingPeer = new LoadBalancingPeer(this, protocol);
        }

        /// <summary>Connects to the master server of the settings. There is no name server here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            // Photon's client connects to its name server when UseNameServer is true, but this
            // stub only supports a direct Server and Port and returns false in that case without
            // changing State.
            if (appSettings.UseNameServer) return false;
            _appId = appSettings.AppIdRealtime;
            State = ClientState.ConnectingToMasterServer;
            if (LoadBalancingPeer.Connect(appSettings.Server + ":" + appSettings.Port, _appId)) return true;
            State = ClientState.Disconnected;
            return false;
        }

        /// <summary>Joins (or creates) the room; on the master this follows the redirect to the game server.</summary>
        public bool JoinRoom(string roomName)
        {
            _roomToJoin = roomName;
            return State != ClientState.ConnectedToMasterServer || SendJoin();
        }

        private bool SendJoin() =>
            LoadBalancingPeer.SendOperation(OpJoinGame, new Dictionary<byte, object> { { ParamRoomName, _roomToJoin } }, SendOptions.SendReliable);

        public bool RaiseEvent(byte eventCode, object content, bool reliable = true, int[] targetActors = null, byte cache = 0)
        {
            var parameters = new Dictionary<byte, object> { { 244, eventCode }, { 245, content } };
            if (targetActors != null) parameters[252] = targetActors;
            if (cache > 0) parameters[247] = cache;
            return LoadBalancingPeer.SendOperation(OpRaiseEvent, parameters, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }

        public void Service() => LoadBalancingPeer.Service();

        public void Disconnect()
        {
            // Photon's client first moves to a Disconnecting state and reaches Disconnected only
            // when the disconnect status arrives; this stub sets Disconnected at once, before the
            // peer is told to disconnect.
            State = ClientState.Disconnected;
            LoadBalancingPeer.Disconnect();
        }

        // ---------------------------------------------------------------- IPhotonPeerListener
        public void DebugReturn(DebugLevel level, string message)
        {
            if (level == DebugLevel.ERROR) UnityEngine.Debug.LogError(message);
            else UnityEngine.Debug.Log(message);
        }

        public void OnStatusChanged(StatusCode statusCode)
        {
            if (statusCode == StatusCode.Connect)
            {
                if (State == ClientState.ConnectingToGameServer) SendJoin();
                else
                {
                    State = ClientState.ConnectedToMasterServer;
                    if (_roomToJoin != null) SendJoin();
                }
            }
            else if (statusCode != StatusCode.EncryptionEstablished && State != ClientState.ConnectingToGameServer)
                State = ClientState.Disconnected;
            LastStatus = statusCode;
            StatusChanged?.Invoke(statusCode);
        }

        public void OnOperationResponse(OperationResponse response)
        {
            ReceivedResponses.Add(response);
            if (response.OperationCode != OpJoinGame) return;
            if (response.Parameters.TryGetValue(ParamAddress, out var address))
            {
                RoomName = response.Parameters[ParamRoomName] as string;
                _roomToJoin = RoomName;
                State = ClientState.ConnectingToGameServer;   // Connect closes the master connection first
                if (!LoadBalancingPeer.Connect((string)address, _appId)) State = ClientState.Disconnected;
                return;
            }
            LocalActorNumber = (int)response.Parameters[254];
            Actors = (int[])response.Parameters[252];
            State = ClientState.Joined;
        }

        public void OnEvent(EventData eventData)
        {
            if ((eventData.Code == 255 || eventData.Code == 254) && eventData.Parameters.TryGetValue(252, out var actors))
                Actors = (int[])actors;
            ReceivedEvents.Add(eventData);
            EventReceived?.Invoke(eventData);
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>The game's client.</summary>
        public static Photon.Realtime.LoadBalancingClient NetworkingClient { get; } = new Photon.Realtime.LoadBalancingClient();
    }
}

// Stand-in for the Steam client library: the signed-in user, lobbies with their data, and an
// in-process relay. What one process hosts with CreateRelaySocket, the same process can reach with
// ConnectRelay; callbacks run inside Receive, on the caller's thread, as Steam runs them.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public bool IsValid => Value != 0;
        public static implicit operator ulong(SteamId id) => id.Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId id) { Id = id; }
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        /// <summary>The signed-in user; setting it stands in for signing in as someone.</summary>
        public static SteamId SteamId { get; set; }
        /// <summary>
        /// Facepunch's Init starts the Steam API and throws when that fails; this stub ignores the
        /// app id and the callback mode and always marks the client valid.
        /// </summary>
        public static void Init(uint appid, bool asyncCallbacks = true) { IsValid = true; }
    }

    public static class SteamNetworkingUtils
    {
        public static float ConnectionTimeout { get; set; }
        public static float Timeout { get; set; }
    }

    public enum Result { OK = 1, Fail = 2, NoConnection = 3 }

    [Flags]
    public enum SendType { NoNagle = 1, Reliable = 8 }

    public static class SteamNetworkingSockets
    {
        private static readonly ConcurrentDictionary<(ulong, int), SocketManager> Listeners =
            new ConcurrentDictionary<(ulong, int), SocketManager>();

        public static T CreateRelaySocket<T>(int virtualport = 0) where T : SocketManager, new()
        {
            var socket = new T { Self = SteamClient.SteamId };
            Listeners[(SteamClient.SteamId.Value, virtualport)] = socket;
            return socket;
        }

        public static T ConnectRelay<T>(SteamId serverId, int virtualport = 0) where T : ConnectionManager, new()
        {
            var manager = new T();
            var self = SteamClient.SteamId;
            if (!Listeners.TryGetValue((serverId.Value, virtualport), out var listener))
            {
                var info = new ConnectionInfo { Identity = new NetIdentity { SteamId = serverId }, State = ConnectionState.ProblemDetectedLocally, EndReason = 4001 };
                manager.Post(() => manager.OnDisconnected(info));
                return manager;
            }
            var client = new Connection(serverId);
            var server = new Connection(self);
            client.Remote = server; server.Remote = client;
            client.OnData = data => manager.Post(() => Native.Call(data, p => manager.OnMessage(p, data.Length, 0, 0, 0)));
            client.OnState = state =>
            {
                var info = client.Info(state);
                if (state == ConnectionState.Connected) manager.Post(() => { manager.Connected = true; manager.OnConnected(info); });
                else manager.Post(() => { manager.Connected = false; manager.OnDisconnected(info); });
            };
            var identity = new NetIdentity { SteamId = self };
            server.OnData = data => listener.Post(() => Native.Call(data, p => listener.OnMessage(server, identity, p, data.Length, 0, 0, 0)));
            server.OnState = state =>
            {
                var info = server.Info(state);
                if (state == ConnectionState.Connected) listener.Post(() => listener.OnConnected(server, info));
                else listener.Post(() => listener.OnDisconnected(server, info));
            };
            manager.Connection = client;
            listener.Post(() => listener.OnConnecting(server, server.Info(ConnectionState.Connecting)));
            return manager;
        }
    }

    /// <summary>Callbacks queued for the owner's Receive.</summary>
    public abstract class CallbackQueue
    {
        private readonly ConcurrentQueue<Action> _callbacks = new ConcurrentQueue<Action>();
        internal void Post(Action callback) => _callbacks.Enqueue(callback);

        public int Receive(int bufferSize = 32, bool receiveToEnd = true)
        {
            int count = 0;
            while ((receiveToEnd || count < bufferSize) && _callbacks.TryDequeue(out var callback))
            {
                callback();
                count++;
            }
            return count;
        }
    }

    public class SocketManager : CallbackQueue
    {
        internal SteamId Self;
        public virtual void OnConnecting(Connection connection, ConnectionInfo info) => connection.Accept();
        public virtual void OnConnected(Connection connection, ConnectionInfo info) { }
        public virtual void OnDisconnected(Connection connection, ConnectionInfo info) => connection.Close();
        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel) { }
    }

    public class ConnectionManager : CallbackQueue
    {
        public Connection Connection;
        public bool Connected;
        public virtual void OnConnected(ConnectionInfo info) { }
        public virtual void OnDisconnected(ConnectionInfo info) { }
        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel) { }
        public void Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            Connected = false;
            Connection?.Close(linger, reasonCode, debugString);
        }
    }

    internal static class Native
    {
        /// <summary>Hands the data to a callback in unmanaged memory, as Steam's message buffers are.</summary>
        public static void Call(byte[] data, Action<IntPtr> callback)
        {
            IntPtr p = Marshal.AllocHGlobal(Math.Max(1, data.Length));
            try { Marshal.Copy(data, 0, p, data.Length); callback(p); }
            finally { Marshal.FreeHGlobal(p); }
        }
    }
}

namespace Steamworks.Data
{
    public enum ConnectionState { None, Connecting, Connected, ClosedByPeer, ProblemDetectedLocally }

    public struct NetIdentity
    {
        public SteamId SteamId;
    }

    public struct ConnectionInfo
    {
        public NetIdentity Identity;
        public ConnectionState State;
        public int EndReason;
    }

    /// <summary>One end of an in-process relay link.</summary>
    public class Connection
    {
        private static int _nextId;
        public uint Id { get; } = (uint)System.Threading.Interlocked.Increment(ref _nextId);
        internal Connection Remote;
        internal Action<byte[]> OnData;
        internal Action<ConnectionState> OnState;
        private readonly SteamId _peer;
        private ConnectionState _state = ConnectionState.Connecting;
        private long _sent, _received;

        internal Connection(SteamId peer) { _peer = peer; }

        internal ConnectionInfo Info(ConnectionState state) =>
            new ConnectionInfo { Identity = new NetIdentity { SteamId = _peer }, State = state };

        public Result Accept()
        {
            if (_state != ConnectionState.Connecting) return Result.Fail;
            _state = Remote._state = ConnectionState.Connected;
            OnState(ConnectionState.Connected);
            Remote.OnState(ConnectionState.Connected);
            return Result.OK;
        }

        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable, ushort laneIndex = 0)
        {
            if (_state != ConnectionState.Connected) return Result.NoConnection;
            _sent++;
            System.Threading.Interlocked.Increment(ref Remote._received);
            Remote.OnData((byte[])data.Clone());
            return Result.OK;
        }

        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            if (_state == ConnectionState.None) return false;
            bool wasOpen = _state != ConnectionState.ClosedByPeer;
            _state = ConnectionState.None;
            if (wasOpen && Remote._state != ConnectionState.None)
            {
                Remote._state = ConnectionState.ClosedByPeer;
                Remote.OnState(ConnectionState.ClosedByPeer);
            }
            return true;
        }

        public string DetailedStatus() => $"peer {_peer} state {_state} sent {_sent} received {_received}";
    }

    public struct Lobby
    {
        private static readonly ConcurrentDictionary<(ulong, string), string> Data = new ConcurrentDictionary<(ulong, string), string>();
        private static readonly ConcurrentDictionary<ulong, Friend> Owners = new ConcurrentDictionary<ulong, Friend>();

        public SteamId Id { get; }
        public Lobby(SteamId id) { Id = id; }

        public Friend Owner
        {
            get => Owners.TryGetValue(Id.Value, out var owner) ? owner : default;
            // Facepunch's setter asks Steam to hand ownership to another member; here it only
            // records the owner in a table shared by the whole process.
            set => Owners[Id.Value] = value;
        }

        public string GetData(string key) => Data.TryGetValue((Id.Value, key), out var value) ? value : "";
        /// <summary>
        /// Steam lets only the lobby's owner set lobby data, but this stub stores a value from any
        /// caller in a table shared by the whole process and always returns true.
        /// </summary>
        public bool SetData(string key, string value) { Data[(Id.Value, key)] = value; return true; }
    }
}

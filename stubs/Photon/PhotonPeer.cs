// Stand-in for Photon's client peer (ExitGames.Client.Photon): PhotonPeer, its ENet layer (PeerBase)
// and the socket base class. ENet as the client does it: CT_CONNECT with a random challenge, the peer
// id from VERIFYCONNECT, the init message, StatusCode.Connect on the init response; every reliable
// command received is acked and handed on once; a payload larger than one datagram goes out as
// CT_SENDFRAGMENT commands. Queued status changes, responses and events reach the listener in Service().
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Photon.SocketServer.Security;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol { Udp = 0 }
    public enum DebugLevel { ERROR = 1, WARNING = 2, INFO = 3 }
    public enum PhotonSocketState { Disconnected, Connecting, Connected, Disconnecting }
    public enum PhotonSocketError { Success, Skipped, NoData, Exception }
    public enum StatusCode { Connect = 1024, Disconnect = 1025, DisconnectByServerLogic = 1043, EncryptionEstablished = 1048 }

    /// <summary>
    /// This stub models only reliability and encryption and sends every command on channel 0, while
    /// Photon's SendOptions also carries a channel.
    /// </summary>
    public struct SendOptions
    {
        public bool Reliability;
        public bool Encrypt;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    public interface IPhotonPeerListener
    {
        void DebugReturn(DebugLevel level, string message);
        void OnOperationResponse(OperationResponse operationResponse);
        void OnStatusChanged(StatusCode statusCode);
        void OnEvent(EventData eventData);
    }

    public class PhotonPeer
    {
        public Dictionary<ConnectionProtocol, Type> SocketImplementationConfig { get; } = new Dictionary<ConnectionProtocol, Type>();
        public SerializationProtocol SerializationProtocolType { get; set; } = SerializationProtocol.GpBinaryV18;
        public ConnectionProtocol TransportProtocol { get; }
        public IPhotonPeerListener Listener { get; }
        public DebugLevel DebugOut { get; set; } = DebugLevel.ERROR;
        internal readonly PeerBase peerBase;
        public string ServerAddress => peerBase.ServerAddress;

        public PhotonPeer(IPhotonPeerListener listener, ConnectionProtocol protocolType)
        {
            Listener = listener;
            TransportProtocol = protocolType;
            peerBase = new PeerBase(this);
        }

        /// <summary>
        /// This stub ignores appId, whereas Photon's peer sends it to the server in its init
        /// request.
        /// </summary>
        public bool Connect(string serverAddress, string appId) => peerBase.Connect(serverAddress);
        public void Disconnect() => peerBase.Disconnect();
        public bool EstablishEncryption() => peerBase.EstablishEncryption();

        /// <summary>
        /// This stub only runs queued callbacks, because outgoing commands already went out when
        /// they were sent; Photon's Service also sends the queued outgoing commands.
        /// </summary>
        public void Service()
        {
            while (peerBase.Dispatch.TryDequeue(out var action)) action();
        }

        public bool SendOperation(byte operationCode, Dictionary<byte, object> operationParameters, SendOptions sendOptions)
        {
            var request = new OperationRequest { OperationCode = operationCode };
            if (operationParameters != null) foreach (var kv in operationParameters) request.Parameters[kv.Key] = kv.Value;
            return peerBase.SendOperation(request, sendOptions);
        }
    }

    public class PeerBase
    {
        private const byte CtAck = 1, CtConnect = 2, CtVerifyConnect = 3, CtDisconnect = 4;
        private const byte CtSendReliable = 6, CtSendUnreliable = 7, CtSendFragment = 8;
        private const int Mtu = 1200;

        internal readonly ConcurrentQueue<Action> Dispatch = new ConcurrentQueue<Action>();
        private readonly PhotonPeer _peer;
        private readonly object _sync = new object();
        private IPhotonSocket _socket;
        private int _challenge, _peerId, _reliableSeq, _unreliableSeq;
        private bool _verified;
        private HashSet<int> _received = new HashSet<int>();
        private DiffieHellmanCryptoProvider _crypto;
        private bool _keyReady;

        public string ServerAddress { get; private set; }

        internal PeerBase(PhotonPeer peer) { _peer = peer; }

        private IProtocol Protocol => _peer.SerializationProtocolType == SerializationProtocol.GpBinaryV18 ? new Protocol18() : new Protocol16();
        internal IPhotonPeerListener Listener => _peer.Listener;
        internal DebugLevel DebugOut => _peer.DebugOut;
        internal void Enqueue(Action action) => Dispatch.Enqueue(action);

        internal bool Connect(string address)
        {
            // In this stub, a Connect while a socket exists tears it down and reports Disconnect
            // first, whereas Photon's peer refuses a Connect unless it is disconnected and returns
            // false.
            Disconnect();
            if (!_peer.SocketImplementationConfig.TryGetValue(_peer.TransportProtocol, out var type))
            {
                Enqueue(() => Listener.DebugReturn(DebugLevel.ERROR, "no socket implementation for " + _peer.TransportProtocol));
                return false;
            }
            IPhotonSocket socket;
            lock (_sync)
            {
                ServerAddress = address;
                _peerId = 0xFFFF; _reliableSeq = 0; _unreliableSeq = 0; _verified = false; _keyReady = false;
                _received = new HashSet<int>();
                _socket = socket = (IPhotonSocket)Activator.CreateInstance(type, this);
            }
            if (socket.Connect()) return true;
            lock (_sync) if (_socket == socket) _socket = null;
            return false;
        }

        /// <summary>Called by the socket once its transport is up: starts the ENet handshake.</summary>
        public void OnConnect()
        {
            lock (_sync)
            {
                _challenge = Random.Shared.Next(1, int.MaxValue);
                SendDatagram(Command(CtConnect, 1, 1, null, Array.Empty<byte>(), 0, 0));
            }
        }

        internal void Disconnect()
        {
            IPhotonSocket socket;
            lock (_sync)
            {
                socket = _socket;
                if (socket == null) return;
                if (_verified) SendDatagram(Command(CtDisconnect, 0, 0, null, Array.Empty<byte>(), 0, 0));
                _socket = null;
                _verified = false;
            }
            socket.Disconnect();
            Enqueue(() => Listener.OnStatusChanged(StatusCode.Disconnect));
        }

        internal void OnSocketException(IPhotonSocket from, StatusCode status)
        {
            lock (_sync)
            {
                if (from != _socket) return;
                _socket = null;
                _verified = false;
            }
            from.Disconnect();
            Enqueue(() => Listener.OnStatusChanged(status));
        }

        // ---------------------------------------------------------------- sending
        private static void PutInt(byte[] b, int off, int v) { b[off] = (byte)(v >> 24); b[off + 1] = (byte)(v >> 16); b[off + 2] = (byte)(v >> 8); b[off + 3] = (byte)v; }
        private static int GetInt(byte[] b, int off) => (b[off] << 24) | (b[off + 1] << 16) | (b[off + 2] << 8) | b[off + 3];

        private static byte[] Command(byte type, byte flags, int seq, int[] head, byte[] data, int offset, int count)
        {
            int headLen = 4 * (head?.Length ?? 0);
            var cmd = new byte[12 + headLen + count];
            cmd[0] = type; cmd[1] = type == CtConnect ? (byte)0xFF : (byte)0; cmd[2] = flags; cmd[3] = 4;
            PutInt(cmd, 4, cmd.Length);
            PutInt(cmd, 8, seq);
            for (int i = 0; i < headLen / 4; i++) PutInt(cmd, 12 + 4 * i, head[i]);
            Buffer.BlockCopy(data, offset, cmd, 12 + headLen, count);
            return cmd;
        }

        private void SendDatagram(params byte[][] commands)
        {
            int total = 12;
            foreach (var c in commands) total += c.Length;
            var d = new byte[total];
            d[0] = (byte)(_peerId >> 8); d[1] = (byte)_peerId; d[3] = (byte)commands.Length;
            PutInt(d, 4, Environment.TickCount & int.MaxValue);
            PutInt(d, 8, _challenge);
            int off = 12;
            foreach (var c in commands) { Buffer.BlockCopy(c, 0, d, off, c.Length); off += c.Length; }
            _socket?.Send(d, d.Length);
        }

        /// <summary>
        /// In this stub, reliable commands go out once and incoming acks are never read, so nothing
        /// is resent, unlike Photon's ENet layer, which repeats unacknowledged reliable commands
        /// until it times out.
        /// </summary>
        private bool Send(byte[] payload, bool reliable)
        {
            lock (_sync)
            {
                if (_socket == null || !_verified) return false;
                if (!reliable)
                {
                    SendDatagram(Command(CtSendUnreliable, 0, _reliableSeq, new[] { ++_unreliableSeq }, payload, 0, payload.Length));
                    return true;
                }
                int max = Mtu - 24;
                if (payload.Length <= max)
                {
                    SendDatagram(Command(CtSendReliable, 1, ++_reliableSeq, null, payload, 0, payload.Length));
                    return true;
                }
                int chunk = max - 20, count = (payload.Length + chunk - 1) / chunk, start = _reliableSeq + 1;
                for (int i = 0; i < count; i++)
                {
                    int offset = i * chunk, length = Math.Min(chunk, payload.Length - offset);
                    SendDatagram(Command(CtSendFragment, 1, ++_reliableSeq, new[] { start, count, i, payload.Length, offset }, payload, offset, length));
                }
                return true;
            }
        }

        private static byte[] Message(byte type, byte[] body)
        {
            var m = new byte[2 + body.Length];
            m[0] = 0xF3; m[1] = type;
            body.CopyTo(m, 2);
            return m;
        }

        internal bool SendOperation(OperationRequest request, SendOptions options)
        {
            var s = new StreamBuffer();
            Protocol.SerializeOperationRequest(s, request, false);
            byte[] body = s.ToArray();
            if (!options.Encrypt) return Send(Message(2, body), options.Reliability);
            if (!_keyReady) return false;
            return Send(Message(0x82, _crypto.Encrypt(body, 0, body.Length)), options.Reliability);
        }

        internal bool EstablishEncryption()
        {
            lock (_sync)
            {
                _crypto = new DiffieHellmanCryptoProvider();
                _keyReady = false;
                var s = new StreamBuffer();
                var request = new OperationRequest { OperationCode = 0 };
                request.Parameters[1] = _crypto.PublicKey;
                Protocol.SerializeOperationRequest(s, request, false);
                return Send(Message(6, s.ToArray()), true);
            }
        }

        // ---------------------------------------------------------------- receiving
        internal void ReceiveIncoming(IPhotonSocket from, byte[] d, int length)
        {
            var messages = new List<byte[]>();
            lock (_sync)
            {
                if (from != _socket || length < 12) return;
                var acks = new List<byte[]>();
                bool sendInit = false;
                int off = 12, sentTime = GetInt(d, 4);
                // This stub hands reliable commands on in arrival order, deduplicated only by
                // sequence and ignoring channel. It drops incoming fragments and server disconnect
                // commands, whereas Photon orders reliable commands per channel, reassembles
                // fragments and reports a server disconnect.
                for (int i = 0; i < d[3] && off + 12 <= length; i++)
                {
                    byte type = d[off], flags = d[off + 2];
                    int size = GetInt(d, off + 4), seq = GetInt(d, off + 8);
                    if (size < 12 || off + size > length) break;
                    if ((flags & 1) != 0) acks.Add(Command(CtAck, 0, 0, new[] { seq, sentTime }, d, 0, 0));
                    if (type == CtVerifyConnect && !_verified)
                    {
                        _verified = sendInit = true;
                        _peerId = (d[0] << 8) | d[1];
                    }
                    else if (type == CtSendReliable && _received.Add(seq)) messages.Add(d[(off + 12)..(off + size)]);
                    else if (type == CtSendUnreliable && size >= 16) messages.Add(d[(off + 16)..(off + size)]);
                    off += size;
                }
                if (acks.Count > 0) SendDatagram(acks.ToArray());
                if (sendInit) Send(new byte[] { 0xF3, 0 }, true);
            }
            foreach (var m in messages) HandleMessage(m);
        }

        private void HandleMessage(byte[] m)
        {
            if (m.Length < 2 || m[0] != 0xF3) return;
            byte type = (byte)(m[1] & 0x7F);
            byte[] body = (m[1] & 0x80) != 0 ? _crypto.Decrypt(m, 2, m.Length - 2) : m[2..];
            var s = new StreamBuffer(body);
            switch (type)
            {
                case 1:
                    Enqueue(() => Listener.OnStatusChanged(StatusCode.Connect));
                    break;
                case 3:
                    var response = Protocol.DeserializeOperationResponse(s, IProtocol.DeserializationFlags.None);
                    Enqueue(() => Listener.OnOperationResponse(response));
                    break;
                case 4:
                    var ev = Protocol.DeserializeEventData(s, null, IProtocol.DeserializationFlags.None);
                    Enqueue(() => Listener.OnEvent(ev));
                    break;
                case 7:
                    var internalResponse = Protocol.DeserializeOperationResponse(s, IProtocol.DeserializationFlags.None);
                    if (internalResponse.OperationCode != 0) break;
                    lock (_sync)
                    {
                        _crypto.DeriveSharedKey((byte[])internalResponse.Parameters[1]);
                        _keyReady = true;
                    }
                    Enqueue(() => Listener.OnStatusChanged(StatusCode.EncryptionEstablished));
                    break;
            }
        }
    }

    public abstract class IPhotonSocket
    {
        protected internal PeerBase peerBase;
        public PhotonSocketState State { get; protected set; }
        public int SocketErrorCode { get; protected set; }
        public IPhotonPeerListener Listener => peerBase.Listener;

        protected IPhotonSocket(PeerBase peerBase) { this.peerBase = peerBase; }

        public abstract bool Connect();
        public abstract bool Disconnect();
        public abstract PhotonSocketError Send(byte[] data, int length);
        public abstract PhotonSocketError Receive(out byte[] data);

        public bool ReportDebugOfLevel(DebugLevel levelOfMessage) => peerBase.DebugOut >= levelOfMessage;
        public void EnqueueDebugReturn(DebugLevel debugLevel, string message) => peerBase.Enqueue(() => Listener.DebugReturn(debugLevel, message));
        public void HandleReceivedDatagram(byte[] inBuffer, int length, bool willBeReused) => peerBase.ReceiveIncoming(this, inBuffer, length);
        public void HandleException(StatusCode statusCode) => peerBase.OnSocketException(this, statusCode);
    }
}

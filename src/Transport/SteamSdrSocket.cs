using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Steamworks;
using Steamworks.Data;

namespace RepoSteamTransport.Transport
{
    /// <summary>
    /// sdr:// IPhotonSocket: carries Photon's UDP datagrams over Steam networking sockets,
    /// a private loopback into <see cref="SdrFabric"/>, or plain UDP to the host.
    /// </summary>
    public class SteamSdrSocket : IPhotonSocket
    {
        /// <summary>
        /// The mode decides how Send, Disconnect and the UDP receive loop behave; None means no
        /// transport, and Send then returns Skipped.
        /// </summary>
        private enum Mode { None, Loopback, Client, Udp }

        /// <summary>
        /// Read without the state lock by the UDP receive thread, so moving it away from Udp ends
        /// that loop at its next check.
        /// </summary>
        private Mode _mode = Mode.None;
        /// <summary>
        /// Set only on the Steam path; Send copies it into a local before use, so a replacement by
        /// RetryConnect cannot change the manager partway through a send.
        /// </summary>
        private HostConnection _clientMgr;
        /// <summary>
        /// Kept so that RetryConnect can rebuild the Steam connection to the same host.
        /// </summary>
        private ulong _hostId;
        /// <summary>
        /// Counts RetryConnect calls: calls one and two reconnect, and the third takes the ZeroTier
        /// branch.
        /// </summary>
        private int _retries;

        /// <summary>
        /// Decouples the producers (UDP receive thread, fabric loopback, Steam manager DataSink)
        /// from the single pump thread that feeds Photon; it has no size limit.
        /// </summary>
        private readonly ConcurrentQueue<byte[]> _inbound = new ConcurrentQueue<byte[]>();
        private Thread _pumpThread;
        private Thread _udpThread;
        private UdpClient _udp;
        /// <summary>
        /// Guards State writes in Connect, OnEstablished and Disconnect, and the State read in
        /// RetryConnect; PumpLoop and UdpReceiveLoop read State without it.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Both counters cap their log messages at eight each; _skipsLogged is shared by Steam send
        /// skips and UDP send failures.
        /// </summary>
        private int _sendsLogged;
        private int _skipsLogged;
        /// <summary>
        /// Overwritten by Connect from the address, then reused for loopback sends and for
        /// RetryConnect's reconnects and ZeroTier fallback.
        /// </summary>
        private int _phasePort = 7777;

        public SteamSdrSocket(PeerBase peer) : base(peer)
        {
            if (ReportDebugOfLevel(DebugLevel.INFO))
                EnqueueDebugReturn(DebugLevel.INFO, "SteamSdrSocket created");
        }

        public override bool Connect()
        {
            lock (_stateLock)
            {
                // The lock covers only this check and set; the rest of Connect runs unlocked.
                if (State != PhotonSocketState.Disconnected)
                {
                    Listener.DebugReturn(DebugLevel.ERROR, "SteamSdrSocket.Connect(): already in state " + State);
                    return false;
                }
                // Connecting from here on, so a receive thread started below runs before OnEstablished.
                State = PhotonSocketState.Connecting;
            }

            // A null address becomes empty, fails the scheme check and ends at the
            // unsupported-address error.
            string addr = this.peerBase.ServerAddress ?? "";
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] connecting to '" + addr + "'");

            // sdr: forms:
            //   sdr://<ip>:port             direct UDP to the given address
            //   sdr://loopback              host peer -> private direct loopback (zero Steam)
            //   sdr://<steamid64>           LAN discovery, ZeroTier fallback, then Steam relay
            // Ports come as a ":port" suffix.
            const string sdrScheme = "sdr://";
            // The scheme match ignores case; any other address drops to the final error and
            // returns false.
            if (addr.StartsWith(sdrScheme, StringComparison.OrdinalIgnoreCase))
            {
                string spec = addr.Substring(sdrScheme.Length).Trim();
                int port = 7777;
                int colon = spec.LastIndexOf(':');
                if (colon > 0 && int.TryParse(spec.Substring(colon + 1), out int parsed))
                {
                    port = parsed;
                    spec = spec.Substring(0, colon);
                }
                _phasePort = port;

                // Only a dotted address is an IP: IPAddress.TryParse also takes plain numbers ("0" -> 0.0.0.0).
                if (spec.Contains('.') && IPAddress.TryParse(spec, out var directIp))
                {
                    // direct IP: plain UDP to the host address.
                    _mode = Mode.Udp;
                    try
                    {
                        // Port 0 binds an ephemeral local port; Connect fixes the remote so that
                        // Send can later pass no endpoint.
                        _udp = new UdpClient(0);
                        _udp.Connect(directIp, port);
                    }
                    catch (Exception e)
                    {
                        Listener.DebugReturn(DebugLevel.ERROR, $"SteamSdrSocket: UDP connect failed: {e}");
                        return false;
                    }
                    // The receive thread starts before OnEstablished, so datagrams arriving first
                    // wait in the queue until the pump starts. As a background thread it does not
                    // keep the process alive.
                    _udpThread = new Thread(UdpReceiveLoop) { IsBackground = true, Name = "SteamSdrSocket udp-recv" };
                    _udpThread.Start();
                    OnEstablished();
                    return true;
                }

                if (spec.Equals("loopback", StringComparison.OrdinalIgnoreCase))
                {
                    _mode = Mode.Loopback;
                    // Registers DeliverFromServer as the sink for this port; Disconnect
                    // unregisters the same delegate.
                    SdrFabric.StartLoopback(port, DeliverFromServer);
                    OnEstablished();
                    return true;
                }

                // A non-numeric spec, or an id of zero, skips this branch and ends at the
                // unsupported-address error.
                if (ulong.TryParse(spec, out ulong hostId) && hostId != 0)
                {
                    // Host is us: loopback instead of a self-connection.
                    if (SteamClient.IsValid && hostId == SteamClient.SteamId.Value)
                    {
                        if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] target is our own SteamId -> loopback (host peer)");
                        _mode = Mode.Loopback;
                        SdrFabric.StartLoopback(port, DeliverFromServer);
                        OnEstablished();
                        return true;
                    }

                    // LAN direct hop: discover the host's real IP, else the configured ZeroTier
                    // fallback IP. Both ride plain UDP. On miss, Steam P2P below.
                    string discoveredIp = LanDiscovery.FindHost(hostId, 2500);
                    if (!string.IsNullOrEmpty(discoveredIp) && IPAddress.TryParse(discoveredIp, out var lanIp))
                    {
                        if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] ladder 1/3: LAN host discovered at {discoveredIp} -> direct UDP (steamId {hostId})");
                        _mode = Mode.Udp;
                        try
                        {
                            _udp = new UdpClient(0);
                            _udp.Connect(discoveredIp, port);
                        }
                        catch (Exception e)
                        {
                            Listener.DebugReturn(DebugLevel.ERROR, $"SteamSdrSocket: UDP connect failed: {e}");
                            return false;
                        }
                        _udpThread = new Thread(UdpReceiveLoop) { IsBackground = true, Name = "SteamSdrSocket udp-recv" };
                        _udpThread.Start();
                        OnEstablished();
                        return true;
                    }

                    string zeroTierIp = ModConfig.GetZeroTierFallbackIp();
                    if (!string.IsNullOrEmpty(zeroTierIp) && IPAddress.TryParse(zeroTierIp, out var ztIp))
                    {
                        // On success the probe hands back an already connected client, which
                        // becomes _udp directly with no second socket.
                        var probed = ProbeUdpEndpoint(ztIp, port);
                        if (probed != null)
                        {
                            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] ladder 2/3: ZeroTier tunnel {zeroTierIp}:{port} reachable (probe ok) -> direct UDP");
                            _mode = Mode.Udp;
                            // The probe's 1500 ms ReceiveTimeout stays on this client, so
                            // UdpReceiveLoop gets a timeout SocketException after each 1.5 s of
                            // silence, logs it when verbose, and keeps looping.
                            _udp = probed;
                            _udpThread = new Thread(UdpReceiveLoop) { IsBackground = true, Name = "SteamSdrSocket udp-recv-zerotier" };
                            _udpThread.Start();
                            OnEstablished();
                            return true;
                        }
                        if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] ladder 2/3: ZeroTier probe failed -> Steam relay");
                    }

                    if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] ladder 3/3: no LAN host, ZeroTier unreachable -> Steam relay");
                    // From here Connect returns true while State is still Connecting; the move to
                    // Connected happens only when the manager invokes OnEstablished.
                    _mode = Mode.Client;
                    _hostId = hostId;
                    _clientMgr = SdrFabric.ConnectClient(hostId, port);
                    if (_clientMgr == null)
                    {
                        Listener.DebugReturn(DebugLevel.ERROR, "SteamSdrSocket: failed to start SDR client connect");
                        return false;
                    }
                    // Owner is set here and cleared by Disconnect before the manager is closed.
                    _clientMgr.Owner = this;
                    _clientMgr.OnEstablished = OnEstablished;
                    _clientMgr.OnClosed = OnRemoteClosed;
                    _clientMgr.DataSink = DeliverFromServer;

                    State = PhotonSocketState.Connecting;
                    return true;
                }
            }

            // Reached for non-sdr addresses and for sdr specs that are neither an IP, loopback nor
            // a nonzero number.
            Listener.DebugReturn(DebugLevel.ERROR, "SteamSdrSocket: unsupported address '" + addr + "' (expected sdr://loopback or sdr://<steamid64>)");
            return false;
        }

        /// <summary>
        /// Probes a UDP target with an ENet ping (short receive timeout, port-0 socket).
        /// Returns the connected client if the target answered, else null.
        /// </summary>
        private static UdpClient ProbeUdpEndpoint(IPAddress addr, int port)
        {
            UdpClient c = null;
            try
            {
                c = new UdpClient(0);
                c.Connect(addr, port);
                // The timeout bounds the wait for a reply; expiry throws a SocketException, caught
                // below, so the probe returns null.
                c.Client.ReceiveTimeout = 1500;
                // Masking with int.MaxValue clears the sign bit, so the tick value passed is never
                // negative.
                byte[] ping = EnetCodec.BuildDatagram(0, Environment.TickCount & int.MaxValue,
                    28036591, new System.Collections.Generic.List<byte[]> { EnetCodec.BuildPing() });
                c.Send(ping, ping.Length);
                var ep = new IPEndPoint(IPAddress.Any, 0);
                // Any reply counts as reachable; only its length is logged, not its contents.
                byte[] reply = c.Receive(ref ep);
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] probe {addr}:{port} answered ({reply.Length}B) — tunnel reachable");
                return c;
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] probe {addr}:{port} failed: {e.Message}");
                // The half-built client is closed so a failed probe leaves no open socket.
                try { c?.Close(); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Called when the host hasn't confirmed the SDR connection.
        /// Returns true to keep retrying, false if retries are exhausted.
        /// </summary>
        public bool RetryConnect()
        {
            // Only the Steam client path retries; every other mode returns false at once.
            if (_mode != Mode.Client) return false;
            lock (_stateLock)
            {
                // Once Connected or Disconnected, a late retry call does nothing.
                if (State != PhotonSocketState.Connecting) return false;
            }

            // Trace: the first and second calls sleep and reconnect; the third makes _retries 3,
            // enters here, and logs 2 attempts.
            if (++_retries > 2)
            {
                // P2P relay exhausted: fall back to the ZeroTier IP as a direct UDP path.
                string zeroTierIp = ModConfig.GetZeroTierIp() != null
                    ? ModConfig.GetZeroTierFallbackIp() : null;
                if (!string.IsNullOrEmpty(zeroTierIp) && IPAddress.TryParse(zeroTierIp, out var ztIp))
                {
                    if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Steam P2P failed after {_retries - 1} attempt(s) -> ZeroTier fallback {zeroTierIp}:{_phasePort}");
                    // The old manager is detached and closed before the switch. _clientMgr is cleared
                    // only once the UDP client is connected, and a failed connect leaves Mode.None.
                    SdrFabric.DisconnectClient(_clientMgr);
                    // Mode switches to Udp before the client exists; on a failed connect the catch
                    // below sets it back to None.
                    _mode = Mode.Udp;
                    try
                    {
                        _udp = new UdpClient(0);
                        _udp.Connect(zeroTierIp, _phasePort);
                    }
                    catch (Exception e)
                    {
                        Listener.DebugReturn(DebugLevel.ERROR, $"SteamSdrSocket: ZeroTier UDP connect failed: {e}");
                        _mode = Mode.None;
                        return false;
                    }
                    // Cleared only after the UDP client connects, so Disconnect no longer treats
                    // the socket as a Steam client.
                    _clientMgr = null;
                    _udpThread = new Thread(UdpReceiveLoop) { IsBackground = true, Name = "SteamSdrSocket udp-recv-zerotier" };
                    _udpThread.Start();
                    OnEstablished();
                    return true;
                }
                Plugin.Log.LogError($"[SteamSdrSocket] Steam P2P connect failed after {_retries - 1} attempt(s), no ZeroTier fallback available");
                return false;
            }

            // Blocks the calling thread for 1.2 s before each reconnect.
            Thread.Sleep(1200);
            // The failed manager is detached and closed, so it can no longer establish or close this socket.
            SdrFabric.DisconnectClient(_clientMgr);
            var mgr = SdrFabric.ConnectClient(_hostId, _phasePort);
            // If no new manager can be started, retrying ends with false.
            if (mgr == null) return false;
            _clientMgr = mgr;
            mgr.Owner = this;
            mgr.OnEstablished = OnEstablished;
            mgr.OnClosed = OnRemoteClosed;
            // Same wiring as Connect, so the new manager can establish, close and feed this
            // socket.
            mgr.DataSink = DeliverFromServer;
            if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Steam P2P retry #{_retries} -> sdr://{_hostId}:{_phasePort}");
            return true;
        }

        /// <summary>Transport is up. Start Photon's lifecycle.</summary>
        private void OnEstablished()
        {
            // State must be Connected before the pump thread starts, since PumpLoop exits
            // immediately under any other state.
            lock (_stateLock) State = PhotonSocketState.Connected;
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] transport established -> Photon peer Connected");
            peerBase.OnConnect();

            // Each call starts a new pump thread.
            _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = "SteamSdrSocket pump" };
            _pumpThread.Start();
        }

        /// <summary>
        /// Dedicated pump: drains the queued datagrams and feeds Photon while connected.
        /// </summary>
        private void PumpLoop()
        {
            // Ends once State leaves Connected, such as when Disconnect sets Disconnecting;
            // datagrams still queued are not delivered.
            while (State == PhotonSocketState.Connected)
            {
                if (_inbound.TryDequeue(out var dgram))
                {
                    // Each failure is caught and logged per datagram, so one bad datagram does not
                    // stop the pump.
                    try { base.HandleReceivedDatagram(dgram, dgram.Length, false); }
                    catch (Exception e) { Plugin.Log.LogError($"[SteamSdrSocket] pump delivery failed: {e}"); }
                }
                else
                {
                    // The 2 ms sleep on an empty queue avoids busy spinning at the cost of up to
                    // about 2 ms added latency.
                    Thread.Sleep(2);
                }
            }
        }

        /// <summary>Direct-UDP mode: plain UDP straight into the inbound queue.</summary>
        private void UdpReceiveLoop()
        {
            // The loop ends when the mode changes, when State is Disconnected, or when the socket
            // is closed.
            while (_mode == Mode.Udp && State != PhotonSocketState.Disconnected)
            {
                try
                {
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    // Receive blocks; closing _udp in Disconnect unblocks it with
                    // ObjectDisposedException or an Interrupted error, both of which break the
                    // loop.
                    byte[] dgram = _udp.Receive(ref remote);
                    DeliverFromServer(dgram);
                }
                catch (SocketException se)
                {
                    if (se.SocketErrorCode == SocketError.Interrupted) break;
                    // Other socket errors, including timeouts, are logged only when verbose, and
                    // the loop tries again.
                    if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] udp recv: {se.Message}");
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception e) { Plugin.Log.LogError($"[SteamSdrSocket] udp recv loop: {e}"); }
            }
        }

        private void OnRemoteClosed()
        {
            Listener.DebugReturn(DebugLevel.WARNING, "SteamSdrSocket: SDR connection closed by remote");
            // Routes the remote close through the base class's exception handling with
            // DisconnectByServerLogic as the status.
            this.HandleException(StatusCode.DisconnectByServerLogic);
        }

        public override bool Disconnect()
        {
            if (Plugin.Verbose) Plugin.Log.LogInfo("[SteamSdrSocket] Disconnect()");
            // Setting Disconnecting first makes the pump loop exit at its next check.
            lock (_stateLock) State = PhotonSocketState.Disconnecting;
            try
            {
                if (_mode == Mode.Client)
                {
                    // Owner is cleared before the manager is closed.
                    if (_clientMgr != null) _clientMgr.Owner = null;
                    SdrFabric.DisconnectClient(_clientMgr);
                }
                if (_mode == Mode.Loopback)
                    SdrFabric.UnregisterLoopbackSink(DeliverFromServer);
                if (_mode == Mode.Udp)
                {
                    // Closing the client unblocks the receive thread's pending Receive.
                    try { _udp?.Close(); } catch { }
                    _udp = null;
                }
                _clientMgr = null;
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] exception during disconnect: {e}");
            }
            // Mode and State are reset outside the try, so this happens even if teardown threw;
            // Disconnect always returns true.
            _mode = Mode.None;
            lock (_stateLock) State = PhotonSocketState.Disconnected;
            return true;
        }

        public override PhotonSocketError Send(byte[] data, int length)
        {
            try
            {
                switch (_mode)
                {
                    case Mode.Loopback:
                        // Direct private connection to the host's fabric. No Steam call here.
                        SdrFabric.LoopbackSend(_phasePort, CopyOf(data, length));
                        return PhotonSocketError.Success;
                    case Mode.Client:
                        // A local snapshot, so the null and connected checks and the send all use
                        // the same manager.
                        var mgr = _clientMgr;
                        if (mgr == null || !mgr.Connected)
                        {
                            if (_skipsLogged < 8)
                            {
                                _skipsLogged++;
                                if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] Send skipped: no live SDR connection (mgr={mgr != null}, connected={mgr?.Connected})");
                            }
                            return PhotonSocketError.Skipped;
                        }
                        byte[] owned = CopyOf(data, length);
                        // Sends the owned copy with Nagle disabled on channel 0.
                        Result r = mgr.Connection.SendMessage(owned, SendType.NoNagle, 0);
                        if (_sendsLogged < 8)
                        {
                            _sendsLogged++;
                            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SteamSdrSocket] Send #{_sendsLogged}: {length}B -> host, result={r}, connState={mgr.Connected}");
                        }
                        if (r != Result.OK)
                        {
                            if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] SendMessage result: {r}");
                            // A non-OK result is reported to Photon as Skipped rather than
                            // Exception.
                            return PhotonSocketError.Skipped;
                        }
                        return PhotonSocketError.Success;
                    case Mode.Udp:
                        // Sends straight from Photon's buffer with the given length; no copy is
                        // made.
                        try { _udp.Send(data, length); }
                        catch (Exception e)
                        {
                            if (_skipsLogged < 8) { _skipsLogged++; if (Plugin.Verbose) Plugin.Log.LogWarning($"[SteamSdrSocket] UDP send failed: {e.Message}"); }
                            return PhotonSocketError.Skipped;
                        }
                        return PhotonSocketError.Success;
                    default:
                        // Mode None, before connect or after disconnect, drops the datagram as
                        // Skipped.
                        return PhotonSocketError.Skipped;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[SteamSdrSocket] Send failed: {e}");
                // Only unexpected exceptions reach here; the error code is set and Exception is
                // returned.
                SocketErrorCode = 10054;
                return PhotonSocketError.Exception;
            }
        }

        // Data is delivered via callback; we never poll. The pump thread does the delivering.
        public override PhotonSocketError Receive(out byte[] data)
        {
            // Always NoData, because delivery runs through the queue and pump thread instead.
            data = null;
            return PhotonSocketError.NoData;
        }

        /// <summary>Called by the fabric or the UDP receive loop when a datagram arrives.</summary>
        public void DeliverFromServer(byte[] datagram)
        {
            // Safe to call from any thread because the queue is concurrent.
            _inbound.Enqueue(datagram);
        }

        private static byte[] CopyOf(byte[] src, int length)
        {
            var copy = new byte[length];
            // BlockCopy throws if length exceeds src.Length; inside Send that exception reaches
            // Send's outer catch.
            Buffer.BlockCopy(src, 0, copy, 0, length);
            return copy;
        }

    }
}

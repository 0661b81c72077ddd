using System;
using System.Reflection;
using UnityEngine;
using Steamworks;
using Steamworks.Data;

namespace RepoSteamTransport.Transport
{
    /// <summary>
    /// Raw incoming relay data from one client, tagged with the identity that
    /// sent it and the virtual port it was addressed to. Lets us route
    /// datagrams from different players to different VirtualServer instances.
    /// </summary>
    public readonly struct RemoteDatagram
    {
        public readonly byte[] Data;
        public readonly ulong SteamId;
        public readonly int VirtualPort;
        public readonly Connection Connection;
        /// <summary>"sdr:{steamId}:{virtualPort}" – stable key for routing.</summary>
        public string SourceKey => "sdr:" + SteamId + ":" + VirtualPort;
        /// <summary>
        /// Data is stored by reference. HostListener always passes a freshly copied buffer.
        /// </summary>
        public RemoteDatagram(byte[] data, ulong steamId, int virtualPort, Connection connection)
        {
            Data = data;
            SteamId = steamId;
            VirtualPort = virtualPort;
            Connection = connection;
        }
    }

    /// <summary>
    /// Accepts incoming relayed connections (SDR server side) on one virtual port
    /// and queues every received datagram for <see cref="SdrFabric.Pump"/>.
    /// </summary>
    public class HostListener : SocketManager
    {
        public int VirtualPort;
        public System.Collections.Concurrent.ConcurrentQueue<RemoteDatagram> Inbox =
            new System.Collections.Concurrent.ConcurrentQueue<RemoteDatagram>();
        public System.Collections.Concurrent.ConcurrentDictionary<uint, Connection> Connections =
            new System.Collections.Concurrent.ConcurrentDictionary<uint, Connection>();

        private string Key(ulong steamId) => "sdr:" + steamId + ":" + VirtualPort;

        /// <summary>
        /// Reflection handles used to attach each accepted connection to the
        /// listen socket's poll group, so that <see cref="SocketManager.Receive"/>
        /// picks up its messages.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PollGroupField =
            typeof(Steamworks.SocketManager).GetField("pollGroup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// This initializer must stay above SetPollGroup. Static field initializers run in textual
        /// order, so ResolveSetPollGroup would read a null singleton if the two were swapped.
        /// </summary>
        private static readonly object InternalSingleton = ResolveInternal();

        private static object ResolveInternal()
        {
            try
            {
                // Every reflection failure here yields null rather than throwing, so a library
                // without this property simply disables poll-group attachment.
                var prop = typeof(Steamworks.SteamNetworkingSockets).GetProperty("Internal",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                return prop?.GetValue(null);
            }
            catch { return null; }
        }
        private static readonly System.Reflection.MethodInfo SetPollGroup = ResolveSetPollGroup();
        private static System.Reflection.MethodInfo ResolveSetPollGroup()
        {
            try
            {
                return InternalSingleton?.GetType().GetMethod("SetConnectionPollGroup",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
            catch { return null; }
        }
        private static System.Reflection.MethodInfo ResolveGetConnectionInfo()
        {
            try
            {
                return InternalSingleton?.GetType().GetMethod("GetConnectionInfo",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            }
            catch { return null; }
        }

        public override void OnConnecting(Connection connection, ConnectionInfo info)
        {
            // Every incoming connection is accepted, with no check on the sender.
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[SDR host:{VirtualPort}] incoming from {info.Identity.SteamId} -> accept");
            // Tracked by connection id before Accept. The diagnostics dump and ConnectionsAny read
            // this map, and OnDisconnected removes the entry.
            Connections[connection.Id] = connection;
            var acceptResult = connection.Accept();
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[SDR host:{VirtualPort}] accept result: {acceptResult}");
            try
            {
                // The listener's poll group is read by reflection. Any null along the way skips
                // the attach, and any exception is only logged. In both cases the connection stays
                // accepted and tracked.
                var pg = PollGroupField?.GetValue(this);
                if (pg != null && SetPollGroup != null && InternalSingleton != null)
                {
                    var ok = SetPollGroup.Invoke(InternalSingleton, new object[] { connection, pg });
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[SDR host:{VirtualPort}] connection attached to poll group, steam_ok={ok}");
                }
                else if (Plugin.Verbose)
                    Plugin.Log.LogWarning($"[SDR host:{VirtualPort}] poll group reflection unavailable: singleton={InternalSingleton != null}, method={SetPollGroup != null}");
            }
            catch (Exception ex)
            {
                if (Plugin.Verbose)
                    Plugin.Log.LogWarning($"[SDR host:{VirtualPort}] poll group attach failed: {ex.Message}");
            }
        }

        public override void OnConnected(Connection connection, ConnectionInfo info)
        {
            base.OnConnected(connection, info);
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[SDR host:{VirtualPort}] connection established with {info.Identity.SteamId}");
        }

        public override void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            if (Plugin.Verbose)
                Plugin.Log.LogWarning($"[SDR host:{VirtualPort}] connection {info.Identity.SteamId} closed ({info.State}, end={info.EndReason})");
            Connections.TryRemove(connection.Id, out _);
            base.OnDisconnected(connection, info);
        }

        private int _loggedMessages = 0;
        public override void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size,
                                        long messageNum, long recvTime, int channel)
        {
            // The pointer refers to a native message buffer, so a managed copy is queued. That
            // lets the data outlive the callback until Pump drains the inbox.
            var buf = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(data, buf, 0, size);
            Inbox.Enqueue(new RemoteDatagram(buf, identity.SteamId, VirtualPort, connection));
            // The counter stops at 8 whether or not Verbose is on, so only the first eight
            // datagrams per listener can ever be logged.
            if (_loggedMessages < 8)
            {
                _loggedMessages++;
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[SDR host:{VirtualPort}] got datagram #{_loggedMessages}: {size}B from {identity.SteamId}");
            }
        }
    }

    /// <summary>
    /// SendSocket/ReceiveSocket equivalent for SDR: owns the client relay
    /// connection manager, a receive queue fed by Pump() and a send path.
    /// </summary>
    public class HostConnection : ConnectionManager
    {
        /// <summary>
        /// Set true only in OnConnected and cleared on disconnect. OnDisconnected uses it to tell a
        /// live session from a failed connect.
        /// </summary>
        public bool Established = false;
        public System.Action OnEstablished;
        /// <summary>Invoked once when the link dies (after a successful connection).</summary>
        public System.Action OnClosed;
        /// <summary>Optional sink: Pump() drains the inbox into it in arrival order.</summary>
        public System.Action<byte[]> DataSink;
        public SteamSdrSocket Owner;
        public System.Collections.Concurrent.ConcurrentQueue<byte[]> Inbox =
            new System.Collections.Concurrent.ConcurrentQueue<byte[]>();

        public override void OnConnected(ConnectionInfo info)
        {
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[SDR client] connected to host {info.Identity.SteamId}");
            base.OnConnected(info);
            Established = true;
            OnEstablished?.Invoke();
        }

        public override void OnDisconnected(ConnectionInfo info)
        {
            if (Plugin.Verbose)
                Plugin.Log.LogWarning($"[SDR client] disconnected from host ({info.State}, end={info.EndReason}, established={Established}, owner={Owner != null})");
            // Capture the flag before clearing it. It decides below whether this is the loss of a
            // live session or a failed first connect.
            bool wasEstablished = Established;
            Established = false;
            // A dead ConnectionManager is useless: drop it from SdrFabric so the pump no longer services it.
            SdrFabric.ClientDied(this);
            // Without an Owner, neither OnClosed nor a retry happens. The manager was still
            // removed from the fabric above.
            if (Owner == null) return;
            if (wasEstablished)
            {
                // Clean or abnormal close of a live session: let Photon react (Disconnected -> reconnect UI).
                OnClosed?.Invoke();
                return;
            }
            // Initial connect timed out / failed before the link was established.
            // Retry on a fresh SDR connection; only report the close if no retry was started.
            if (Owner != null && Owner.RetryConnect()) return;
            OnClosed?.Invoke();
        }

        public override void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
            var buf = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(data, buf, 0, size);
            Inbox.Enqueue(buf);
        }
    }

    /// <summary>
    /// Static glue between Unity and Steamworks. Steam sockets are serviced from
    /// <see cref="Pump"/>; the plain-UDP listeners are serviced by <see cref="PumpUdpLoop"/>.
    /// </summary>
    public static class SdrFabric
    {
        internal static readonly object Sync = new object();
        private static readonly System.Collections.Generic.List<HostListener> Hosts = new System.Collections.Generic.List<HostListener>();
        private static readonly System.Collections.Generic.List<HostConnection> Clients = new System.Collections.Generic.List<HostConnection>();
        static readonly System.Collections.Generic.List<System.Net.Sockets.UdpClient> UdpListeners = new System.Collections.Generic.List<System.Net.Sockets.UdpClient>();
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Net.IPEndPoint> UdpPeers = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Net.IPEndPoint>();
        private static readonly System.Collections.Generic.List<LoopbackPipe> Loopbacks = new System.Collections.Generic.List<LoopbackPipe>();
        public static ulong HostSteamId;
        static string _publishedZtIp = null;
        static System.Collections.Generic.List<System.Net.IPAddress> _localV4Cache = null;
        static long _localV4CacheTick = -10000;

        /// <summary>
        /// Local stand-in for an SDR link. Datagrams sent via <see cref="LoopbackSend"/>
        /// are delivered into the VirtualServer for that virtual port; whatever the server
        /// sends goes to the registered client sink.
        /// </summary>
        private sealed class LoopbackPipe
        {
            public int Port;
            public System.Action<byte[]> Sink;   // Photon client data sink
            public System.Collections.Concurrent.ConcurrentQueue<byte[]> ClientToServer =
                new System.Collections.Concurrent.ConcurrentQueue<byte[]>();
        }

        public static void StartLoopback(int port, System.Action<byte[]> sink)
        {
            foreach (var p in Loopbacks)
            {
                // A second call for the same port only swaps the sink. It returns before
                // StartHost, so hosting is started only for a new port.
                if (p.Port == port) { p.Sink = sink; return; }
            }
            Loopbacks.Add(new LoopbackPipe { Port = port, Sink = sink });
            StartHost();
        }

        public static void LoopbackSend(int port, byte[] datagram)
        {
            foreach (var p in Loopbacks)
            {
                // A port with no pipe drops the datagram silently.
                if (p.Port == port) { p.ClientToServer.Enqueue(datagram); return; }
            }
        }

        public static void UnregisterLoopbackSink(System.Action<byte[]> sink)
        {
            // The pipe is kept with a null sink. Later sends to its port are still queued and then
            // discarded by Pump.
            foreach (var p in Loopbacks) if (p.Sink == sink) p.Sink = null;
        }
        private static readonly object InternalSingleton = ResolveSingleton();

        public static bool StartHost()
        {
            // A non-empty Hosts list means hosting already started, so repeated calls (for example
            // from StartLoopback) return true without creating sockets.
            if (Hosts.Count > 0) return true;
            if (!SteamClient.IsValid)
            {
                Plugin.Log.LogError("[SDR] SteamClient is not initialized; cannot host.");
                return false;
            }
            try
            {
                // One listen socket per game port so that Photon's internal
                // client.Connect("host:port") lands on a matching virtual socket.
                foreach (int vp in new[] { 7777, 7778, 7779 })
                {
                    var listener = SteamNetworkingSockets.CreateRelaySocket<HostListener>(vp);
                    listener.VirtualPort = vp;
                    Hosts.Add(listener);
                }
                HostSteamId = (ulong)SteamClient.SteamId;
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] host listening on relay ports 7777/7778/7779 (SteamId {HostSteamId})");
                LanDiscovery.StartHostResponder(HostSteamId);
                // A background thread, so the endless publish loop never keeps the process alive
                // at exit.
                var ztPub = new System.Threading.Thread(ZtPublishLoop) { IsBackground = true, Name = "RepoSteamTransport zt-publish" };
                ztPub.Start();
                // Plain-UDP mirror of every game port: one listener per port (same 7777/7778/7779).
                // Runs beside the Steam SDR listeners; client connections land on whichever
                // transport they use.
                foreach (int gp in new[] { 7777, 7778, 7779 })
                    StartUdpListener(gp);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[SDR] failed to create relay socket: {ex}");
                return false;
            }
        }

        static void StartUdpListener(int port)
        {
            try
            {
                // Binds the port on all local interfaces. If the port is taken, the failure is
                // only logged; SDR hosting continues and StartHost still returns true.
                var client = new System.Net.Sockets.UdpClient(port);
                lock (Sync) UdpListeners.Add(client);
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] direct UDP listener on :{port} (LAN / local test mode)");
            }
            catch (Exception ex)
            {
                if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] UDP listener on :{port} unavailable: {ex.Message}");
            }
        }

        /// <summary>Ticks on a background thread: pushes the local ZeroTier address into the lobby
        /// data under the "ztip" key whenever it differs from the published value.</summary>
        static void ZtPublishLoop()
        {
            while (true)
            {
                try
                {
                    string zt = ModConfig.GetZeroTierIp();
                    if (!string.IsNullOrEmpty(zt) && ModConfig.TryGetLobby(out var lobby) && lobby.Id.IsValid)
                    {
                        string cur = lobby.GetData("ztip");
                        // Writes only when the lobby value differs. _publishedZtIp is updated only
                        // when SetData reports success, so a failed write is retried on the next 3
                        // s tick.
                        if (cur != zt && lobby.SetData("ztip", zt)) { _publishedZtIp = zt; if (Plugin.Verbose) Plugin.Log.LogInfo("[ZT] published ZeroTier address to lobby: " + zt); }
                    }
                }
                catch { /* lobby gone / matchmaking failure — retry next tick */ }
                System.Threading.Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Runs on a background thread every ~2 ms and services the plain-UDP listeners,
        /// independent of the Unity frame rate.
        /// </summary>
        public static void PumpUdpLoop()
        {
            while (true)
            {
                try { PumpUdp(); }
                catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[udp] background pump failed: {ex.Message}"); }
                System.Threading.Thread.Sleep(2);
            }
        }

        static void PumpUdp()
        {
            System.Net.Sockets.UdpClient[] snapshot;
            // Iterate a copy taken under Sync, so StartUdpListener adding to the list cannot break
            // enumeration.
            lock (Sync) snapshot = UdpListeners.ToArray();
            foreach (var udp in snapshot)
            {
                int gamePort = ((System.Net.IPEndPoint)udp.Client.LocalEndPoint).Port;
                // Drains every waiting datagram on this socket before moving on. An exception
                // abandons only this socket for the current pass, and the next 2 ms tick resumes
                // it.
                while (udp.Available > 0)
                {
                    try
                    {
                        var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                        byte[] datagram = udp.Receive(ref remote);
                        string advertiseIp = ResolveAdvertiseIp(remote.Address);
                        string key = $"udp:{gamePort}:{remote}";
                        UdpPeers[key] = remote;
                        VirtualServer.HandleClientDatagram(key, datagram, b => udp.Send(b, b.Length, remote), advertiseIp);
                    }
                    catch (Exception ex)
                    {
                        if (Plugin.Verbose) Plugin.Log.LogError($"[SDR] udp pump: {ex.Message}");
                        break;
                    }
                }
            }
        }

        /// <summary>IP for the ADVERTISE payload: the own IPv4 address from the interface whose
        /// /24 matches the client's UDP source, otherwise the first local IPv4 address (null if none).
        /// The local address list is cached for 10 seconds.</summary>
        static string ResolveAdvertiseIp(System.Net.IPAddress remote)
        {
            // A client on this machine (loopback source) is sent back to the loopback address.
            if (remote != null && System.Net.IPAddress.IsLoopback(remote)) return remote.ToString();
            int now = System.Environment.TickCount;
            // The list is rebuilt on first use and then at most every 10000 ms. For example,
            // cached at tick 14000, it refreshes once TickCount passes 24000.
            if (_localV4Cache == null || now - _localV4CacheTick > 10000)
            {
                var list = new System.Collections.Generic.List<System.Net.IPAddress>();
                try
                {
                    foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Only interfaces that are up count, and only their non-loopback IPv4
                        // unicast addresses are kept.
                        if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                        foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                        {
                            if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                            if (System.Net.IPAddress.Loopback.Equals(ua.Address)) continue;
                            list.Add(ua.Address);
                        }
                    }
                }
                catch { }
                _localV4Cache = list;
                _localV4CacheTick = now;
            }
            if (remote != null && remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                byte[] rb = remote.GetAddressBytes();
                if (rb.Length == 4)
                    foreach (var ip in _localV4Cache)
                    {
                        byte[] lb = ip.GetAddressBytes();
                        if (lb.Length == 4 && lb[0] == rb[0] && lb[1] == rb[1] && lb[2] == rb[2]) return ip.ToString();
                    }
            }
            // Returns null when no interface is up with a non-loopback IPv4 address.
            return _localV4Cache.Count > 0 ? _localV4Cache[0].ToString() : null;
        }

        // Diagnostics counters.
        static int _receivedBatches = 0;
        static int _pumpErrorCount = 0;
        static int _connDumpTick = 0;

        /// <summary>
        /// Call once per frame on the Unity main thread. Services the VirtualServer sessions,
        /// feeds loopback datagrams, pumps all SDR listeners and client connections, then hands
        /// queued datagrams to their callbacks.
        /// </summary>
        public static void Pump()
        {
            // Existing sessions are serviced before this frame's new datagrams are handed over.
            VirtualServer.PumpSessions();
            HostListener[] localHosts;
            HostConnection[] localClients;
            // Snapshots are used because callbacks raised during Receive can remove clients from
            // the live list.
            lock (Sync) { localHosts = Hosts.ToArray(); localClients = Clients.ToArray(); }

            // Loopback (local test mode) inbound first — feeds the host VirtualServers.
            LoopbackPipe[] localPipes;
            lock (Sync) { localPipes = Loopbacks.ToArray(); }
            foreach (var pipe in localPipes)
            {
                string srcKey = $"loopback:{pipe.Port}";
                var sink = pipe.Sink;
                while (pipe.ClientToServer.TryDequeue(out var datagram))
                {
                    // The queue is drained even without a sink, so datagrams sent after
                    // UnregisterLoopbackSink are dropped rather than held.
                    if (sink == null) continue;
                    VirtualServer.HandleClientDatagram(srcKey, datagram, b => sink(b));
                }
            }

            // --- per-socket receive ---
            try
            {
                int total = 0;
                // Facepunch's Receive(32, true) reads in batches of 32 until nothing is left.
                // OnMessage only enqueues, so all handling happens below on this thread.
                foreach (var listener in localHosts) total += listener.Receive(32, true);
                foreach (var client in localClients) total += client.Receive(32, true);

                // Cheap per-connection health dump while there are live connections.
                if (Environment.TickCount - _connDumpTick > 2000 && ConnectionsAny())
                {
                    _connDumpTick = Environment.TickCount;
                    foreach (var listener in localHosts)
                    foreach (var kv in listener.Connections)
                    {
                        try
                        {
                            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR diag] :{listener.VirtualPort} handle={kv.Key}\n{kv.Value.DetailedStatus()}");
                        }
                        catch (Exception ex)
                        {
                            if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR diag] :{listener.VirtualPort} handle={kv.Key} status query failed: {ex.Message}");
                        }
                    }
                }

                if (total > 0)
                {
                    _receivedBatches++;
                    if (_receivedBatches <= 8 && Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] receive pump: {total} message(s) pushed to callbacks");
                }
            }
            catch (Exception ex)
            {
                // Only the first three failures are logged. The rest of Pump still runs after a
                // failed receive.
                if (_pumpErrorCount < 3 && Plugin.Verbose)
                    Plugin.Log.LogWarning($"[SDR] receive pump failed: {ex}\n{ex.StackTrace}");
                _pumpErrorCount++;
            }

            // Re-snapshot: the pump above may have removed a dead client manager (OnDisconnected
            // -> ClientDied).
            lock (Sync) { localHosts = Hosts.ToArray(); localClients = Clients.ToArray(); }

            // Server: reply on the very connection each datagram came from.
            foreach (var listener in localHosts)
            {
                while (listener.Inbox.TryDequeue(out var item))
                {
                    // The reply lambda captures the sender's own connection, so responses return
                    // on the link the datagram arrived on.
                    var conn = item.Connection;
                    VirtualServer.HandleClientDatagram(item.SourceKey, item.Data, b =>
                    {
                        conn.SendMessage(b, SendType.NoNagle);
                    });
                }
            }

            // Client: connection is already bound to the host; deliver in arrival order.
            foreach (var client in localClients)
            {
                // With no sink the inbox is left untouched, so datagrams accumulate until a sink
                // is assigned. The loopback path instead discards them.
                var sink = client.DataSink;
                if (sink == null) continue;
                while (client.Inbox.TryDequeue(out var datagram)) sink(datagram);
            }
        }

        public static HostConnection ConnectClient(ulong hostSteamId, int virtualPort)
        {
            if (!SteamClient.IsValid)
            {
                Plugin.Log.LogError("[SDR] SteamClient is not initialized; cannot connect.");
                return null;
            }
            if (hostSteamId == 0)
            {
                Plugin.Log.LogError("[SDR] no host SteamId configured and no Steam lobby owner to resolve.");
                return null;
            }
            try
            {
                // Raise the connect handshake and connection timeouts to 30 s.
                SteamNetworkingUtils.ConnectionTimeout = 30000;
                SteamNetworkingUtils.Timeout = 30000;
                var mgr = SteamNetworkingSockets.ConnectRelay<HostConnection>(hostSteamId, virtualPort);
                // Added under Sync so the next Pump snapshot includes it.
                lock (Sync) Clients.Add(mgr);
                // Connecting as a client overwrites HostSteamId with the remote host's id.
                HostSteamId = hostSteamId;
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[SDR] connecting to host {hostSteamId} on virtual port {virtualPort} (timeout 30s)...");
                return mgr;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[SDR] failed to start relay connect: {ex}");
                return null;
            }
        }

        /// <summary>OnDisconnected path: drop a dead connection manager so the pump no longer
        /// services it.</summary>
        public static void ClientDied(HostConnection mgr)
        {
            // ClientDied runs from OnDisconnected, which fires inside Receive during Pump on the
            // main thread. That is why Pump re-snapshots Clients afterwards.
            Clients.Remove(mgr);
        }

        public static void DisconnectClient(HostConnection mgr)
        {
            if (mgr == null) return;
            mgr.Owner = null; // detached: its close starts no retry and reports nothing to the socket
            // The manager is removed before Close. An OnDisconnected raised by the close then
            // finds nothing to remove, and List.Remove is a no-op on a missing item.
            Clients.Remove(mgr);
            try
            {
                // Closes without lingering, using reason code 0 and the given debug text.
                mgr.Close(false, 0, "Closing Connection");
            }
            catch (Exception ex) { if (Plugin.Verbose) Plugin.Log.LogWarning($"[SDR] client close failed: {ex}"); }
        }

        /// <summary>True when at least one SDR host listener has a tracked connection.</summary>
        static bool ConnectionsAny()
        {
            lock (Sync) {
                foreach (var h in Hosts) if (h.Connections.Count > 0) return true;
            }
            return false;
        }

        private static object ResolveSingleton()
        {
            try
            {
                var prop = typeof(Steamworks.SteamNetworkingSockets).GetProperty("Internal",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                return prop?.GetValue(null);
            }
            catch { return null; }
        }
    }
}

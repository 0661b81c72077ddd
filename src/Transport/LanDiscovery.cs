/*
 * Finds a host on the local network over plain UDP. The host runs a background thread on a fixed
 * port that answers text queries with its SteamId. A client repeatedly sends a query naming the
 * SteamId it wants and returns the address of the first matching answer. Queries and answers are
 * ASCII strings made of a fixed prefix and a decimal SteamId. The only shared state is the
 * volatile running flag, which lets just one responder start at a time.
 */
using System;

namespace RepoSteamTransport.Transport
{
    // ---------------------------------------------------------------- LAN discovery

    public static class LanDiscovery
    {
        private const int Port = 47977;
        private const string QueryPrefix = "REPOQ|";
        private const string AnswerPrefix = "REPOA|";
        /// <summary>
        /// Set before the thread starts, so a second StartHostResponder call returns at once. In
        /// this class it is cleared only when the responder thread fails.
        /// </summary>
        private static volatile bool _hostRunning;

        /// <summary>Called on the host when it starts hosting: answer LAN probes.</summary>
        public static void StartHostResponder(ulong hostSteamId)
        {
            if (_hostRunning) return;
            _hostRunning = true;
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    // If another process already holds the port, the constructor throws into the
                    // outer catch, which clears the flag and ends the thread.
                    using (var udp = new System.Net.Sockets.UdpClient(Port))
                    {
                        while (_hostRunning)
                        {
                            try
                            {
                                var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                                var data = udp.Receive(ref remote);
                                var msg = System.Text.Encoding.ASCII.GetString(data);
                                if (!msg.StartsWith(QueryPrefix, StringComparison.Ordinal)) continue;
                                // Only answer queries that name no host or name us.
                                var named = msg.Substring(QueryPrefix.Length).Trim();
                                // A query with no id, an unparseable id or id 0 is answered too;
                                // only a valid, different SteamId is ignored. For example,
                                // "REPOQ|" and "REPOQ|abc" both get an answer.
                                if (named.Length > 0 && ulong.TryParse(named, out var asked) && asked != 0 && asked != hostSteamId) continue;
                                var resp = System.Text.Encoding.ASCII.GetBytes(AnswerPrefix + hostSteamId.ToString());
                                // The reply goes to the sender's own address and port, so the
                                // client reads it on the same socket it sent from.
                                udp.Send(resp, resp.Length, remote);
                            }
                            catch (System.Net.Sockets.SocketException se)
                            {
                                // An interrupted receive ends the loop. Any other socket error or
                                // exception is swallowed, and the loop waits for the next query.
                                if (se.SocketErrorCode == System.Net.Sockets.SocketError.Interrupted) break;
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception e)
                {
                    _hostRunning = false; // a later start may try again
                    if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] host responder stopped: " + e.Message);
                }
            })
            { IsBackground = true, Name = "RepoSteamTransport lan-responder" };
            t.Start();
            if (Plugin.Verbose) Plugin.Log?.LogInfo($"[LanDiscovery] host responder listening on udp/{Port} (steamId {hostSteamId})");
        }

        /// <summary>Probe the LAN from a client: send the host's SteamId to LanDiscoveryAddress (broadcast by default) and
        /// return the IP that answered, or null when nobody on this LAN is hosting.</summary>
        public static string FindHost(ulong hostSteamId, int timeoutMs)
        {
            try
            {
                using (var udp = new System.Net.Sockets.UdpClient())
                {
                    // Each receive waits at most 400 ms before the query is sent again, so a
                    // timeout of 2000 ms allows about five sends.
                    udp.Client.ReceiveTimeout = 400;
                    // If LanDiscoveryAddress is not a valid IP, Parse throws, and the outer catch
                    // turns that into a null result.
                    var bcast = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ModConfig.LanDiscoveryAddress?.Value ?? "255.255.255.255"), Port);
                    var query = System.Text.Encoding.ASCII.GetBytes(QueryPrefix + hostSteamId.ToString());
                    int deadline = Environment.TickCount + timeoutMs;
                    while (Environment.TickCount < deadline)
                    {
                        udp.Send(query, query.Length, bcast);
                        while (true)
                        {
                            System.Net.IPEndPoint remote = null;
                            byte[] data;
                            try { data = udp.Receive(ref remote); }
                            catch (System.Net.Sockets.SocketException se)
                            {
                                if (se.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut) break; // re-broadcast
                                // Any other socket error abandons the probe, which then returns
                                // null.
                                throw;
                            }
                            var msg = System.Text.Encoding.ASCII.GetString(data);
                            if (msg.StartsWith(AnswerPrefix, StringComparison.Ordinal))
                            {
                                var word = msg.Substring(AnswerPrefix.Length).Trim();
                                // Only an answer naming exactly the requested SteamId counts.
                                // Other answers are skipped, and receiving continues until a
                                // timeout triggers the next send.
                                if (ulong.TryParse(word, out var who) && who == hostSteamId && remote != null)
                                    return remote.Address.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Verbose) Plugin.Log?.LogWarning("[LanDiscovery] probe failed: " + e.Message);
            }
            return null;
        }
    }
}

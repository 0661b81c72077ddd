/*
 * Emulates a Photon server inside the process. Each incoming ENet datagram is parsed, and reliable
 * and fragmented commands are deduplicated per channel and reassembled. Their Photon payloads are
 * decrypted where needed, deserialized and dispatched to join, property, event and leave handlers,
 * which keep rooms, actors and cached events in static dictionaries. Replies are queued as tracked
 * reliable commands and sent back through the per-session delegate: first one ACK datagram, then
 * one payload datagram, then any cached-event replay. PumpSessions, meant to run periodically,
 * evicts silent sessions, sends keep-alive pings, retransmits unacknowledged commands and logs
 * voice-room silence, while one static lock guards the shared state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using ExitGames.Client.Photon;

namespace RepoSteamTransport.Transport
{
    /// <summary>
    /// In-process Photon-compatible server.
    ///
    /// REPO client ──ENet──> [VirtualServer] ──internal message forwarding──> clients
    ///   (Photon protocol)                    (room management, events, properties)
    ///
    /// Session identity: the ENet CONNECT carries one challenge value per connection. A new
    /// challenge on the same transport address = a new connection (the session state is discarded).
    ///
    /// Ping packets are answered here directly and not evaluated further.
    /// </summary>
    public static class VirtualServer
    {
        // ---------------- Message types (message[2]) ----------------
        private const byte MsgMagic = 0xF3;
        /// <summary>
        /// Values for the low seven bits of the second payload byte after the F3 marker;
        /// HandlePayload masks off the high bit, which flags encryption, before comparing against
        /// these.
        /// </summary>
        private const byte MsgInit = 0;
        private const byte MsgInitResponse = 1;
        private const byte MsgOperation = 2;
        private const byte MsgOperationResponse = 3;
        private const byte MsgEvent = 4;
        private const byte MsgInternalOperationRequest = 6;
        private const byte MsgInternalOperationResponse = 7;

        /// <summary>
        /// Operation codes matched against OperationRequest.OperationCode in HandleOperation; any
        /// code not listed here still gets an empty success response.
        /// </summary>
        private const byte OpJoinGame = 226;
        private const byte OpJoinRandomGame = 225;
        private const byte OpCreateGame = 227;
        private const byte OpJoinLobby = 229;
        private const byte OpGetProperties = 251;
        private const byte OpRaiseEvent = 253;
        private const byte OpSetProperties = 252;
        private const byte OpLeave = 254;

        /// <summary>
        /// Event codes the server builds itself; every other event code is relayed from RaiseEvent
        /// request bodies.
        /// </summary>
        private const byte EvJoin = 255;
        private const byte EvLeave = 254;
        private const byte EvPropertiesChanged = 253;

        // ---------------- Common parameter codes ----------------
        private const byte PkGameId = 255;          // join: game name
        /// <summary>
        /// Parameter keys used in request, response and event dictionaries; PkGameId and PkRoomName
        /// share the value 255.
        /// </summary>
        private const byte PkActorNr = 254;
        private const byte PkTargetActorNr = 253; // target actor of PropertiesChanged
        private const byte PkActors = 252;      // "Actor[]" - int array of actor numbers (RaiseEvent: the target actors)
        private const byte PkProperties = 251;  // Hashtable - partial or complete properties
        private const byte PkBroadcast = 250;
        private const byte PkActorProperties = 249;
        private const byte PkGameProperties = 248;

        /// <summary>RaiseEvent cache option: 4/5 put the event into the room cache, so that clients
        /// joining later get it delivered.</summary>
        private const byte PkCache = 247;
        private const byte PkReceiverGroup = 246;
        private const byte PkData = 245;
        private const byte PkEvCode = 244;
        /// <summary>
        /// Key inside VRoom.GameProps, not a parameter key, holding the master client's actor
        /// number; it is set on join and moved to the first remaining actor by RemoveActorFromRoom.
        /// </summary>
        private const byte RpMasterClientId = 248;
        /// <summary>
        /// RelayEventRaw stores an event in the room cache only when the cache parameter equals one
        /// of these two values; any other value just forwards the event.
        /// </summary>
        private const byte CacheAddedToRoomCache = 4;
        private const byte CacheAddedToRoomCacheGlobal = 5;
        /// <summary>
        /// Parameter key of the redirect address in the master-phase join response.
        /// </summary>
        private const byte PkAddress = 230;
        private const byte PkRoomName = 255;

        // ===========================================================
        // State
        // ===========================================================

        // Sessions, indexed by transport address (address:port)
        private static readonly Dictionary<string, ClientSession> Sessions =
            new Dictionary<string, ClientSession>();

        // Room = PhotonRoom: GameProps hashtable, actor list, NextActorNr
        private static readonly Dictionary<string, VRoom> Rooms =
            new Dictionary<string, VRoom>();

        /// <summary>
        /// Single lock guarding Sessions, Rooms and the mutable session and room state; C# locks
        /// are reentrant, so helpers such as SendEventRaw and RemoveActorFromRoom can lock again
        /// while their caller already holds it.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// Peer ids only grow, under Lock, so a session recreated for the same source key gets a
        /// new id.
        /// </summary>
        private static int _nextPeerId = 1;

        // Dump: logs the first 40 ev-200 bodies per process
        private static int _evDumpCount;

        /// <summary>Selected binary serializer: Protocol16 or Protocol18.</summary>
        private static IProtocol _serializer = new Protocol16();

        // ===========================================================
        // DiffieHellmanCryptoProvider by reflection from the Photon dll
        // (decrypts operations, encrypts responses)
        // ===========================================================
        private static readonly System.Reflection.MethodInfo DhDerive;
        /// <summary>
        /// Resolved once here and invoked on a provider instance per session; Decrypt and Encrypt
        /// take a buffer, an offset and a length.
        /// </summary>
        private static readonly System.Reflection.MethodInfo DhDecrypt;
        private static readonly System.Reflection.MethodInfo DhEncrypt;

        /// <summary>
        /// Looks the provider type up in the assembly that defines PhotonPeer; throwOnError is
        /// true, so a missing type aborts the type initializer and every later use of VirtualServer
        /// throws TypeInitializationException.
        /// </summary>
        static VirtualServer()
        {
            var t = typeof(ExitGames.Client.Photon.PhotonPeer).Assembly
                .GetType("Photon.SocketServer.Security.DiffieHellmanCryptoProvider", true);
            DhDerive = t.GetMethod("DeriveSharedKey");
            DhDecrypt = t.GetMethod("Decrypt", new[] { typeof(byte[]), typeof(int), typeof(int) });
            DhEncrypt = t.GetMethod("Encrypt", new[] { typeof(byte[]), typeof(int), typeof(int) });
        }

        /// <summary>
        /// Creates a fresh provider per key exchange; HandleInternalOperation stores it on the
        /// session, so each session has its own key pair and shared secret.
        /// </summary>
        private static object CreateDhProvider()
        {
            var t = typeof(ExitGames.Client.Photon.PhotonPeer).Assembly
                .GetType("Photon.SocketServer.Security.DiffieHellmanCryptoProvider", true);
            return Activator.CreateInstance(t);
        }

        /// <summary>
        /// Reads the PublicKey property by reflection; these bytes are sent to the client in the
        /// InitEncryption reply.
        /// </summary>
        private static byte[] GetPublicKey(object provider)
            => (byte[])provider.GetType().GetProperty("PublicKey").GetValue(provider);

        /// <summary>Serializer configuration: GpBinaryV18 => Protocol18 instead of Protocol16.</summary>
        public static void Configure(SerializationProtocol protocol)
        {
            // The serializer is one static instance shared by every session, so switching
            // protocols changes how all later requests are read and all later responses and events
            // are written.
            _serializer = protocol == SerializationProtocol.GpBinaryV18
                ? new Protocol18() : new Protocol16();
            if (Plugin.Verbose)
                Plugin.Log.LogInfo(
                    $"[vserver] serializer = {protocol} ({_serializer.GetType().Name})");
        }

        // ===========================================================
        // Entry point: ENet datagram from the REPO client
        // ===========================================================
        public static void HandleClientDatagram(string sourceKey, byte[] datagram,
            Action<byte[]> sendToClient, string advertiseAddress = null)
        {
            // Parsing yields the client's sent time, which is echoed in every ACK built below, the
            // connection challenge and the command list; a datagram that fails to parse is dropped
            // before any session is created.
            if (!EnetCodec.TryParseDatagram(datagram, out _, out int sentTime, out int challenge,
                    out List<EnetCodec.IncomingCommand> cmds))
            {
                if (Plugin.Verbose)
                    Plugin.Log.LogWarning($"[vserver:{sourceKey}] malformed datagram ({datagram?.Length ?? 0}B)");
                return;
            }

            ClientSession session;
            lock (Lock)
            {
                // Sessions are keyed by the transport source key, so the first datagram from a new
                // key creates one, whatever command it carries.
                if (!Sessions.TryGetValue(sourceKey, out session))
                {
                    // Transport layer known per sourceKey:
                    //   "udp:<port>:<addr>:<port>" / "loopback:<port>" / "sdr:<steamId>"
                    string peerKind = "loopback"; int peerPort = 7777;
                    // Worked example: "udp:7778:<addr>:51234" splits into four parts, giving Port
                    // 7778 and Peer <addr>, while "loopback:7779" gives Port 7779 and Peer
                    // loopback. When the last part is not an int, the defaults 7777 and loopback
                    // stay, and Port 7777 later makes joins answer with a master-phase redirect.
                    var ps = sourceKey.Split(':');
                    if (ps[0] == "udp")
                    {
                        if (ps.Length >= 4)
                        {
                            peerPort = int.TryParse(ps[1], out var pp) ? pp : 7777;
                            peerKind = ps[2];
                        }
                    }
                    else if (ps.Length >= 2 && int.TryParse(ps[ps.Length - 1], out var ep))
                    {
                        peerPort = ep;
                        // For any other prefix whose last part is an int, Peer becomes the second
                        // colon-separated segment.
                        peerKind = ps[0] == "loopback" ? "loopback" : ps[0] == "sdr" ? ps[1] : ps.Length > 1 ? ps[1] : "loopback";
                    }
                    session = new ClientSession
                    {
                        SourceKey = sourceKey,
                        PeerId = _nextPeerId++,
                        Port = peerPort,
                        Peer = peerKind,
                        Send = sendToClient
                    };
                    Sessions[sourceKey] = session;
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{sourceKey}] new session, assigned peerId {session.PeerId}");
                }

                // Update the sendToClient delegate on every datagram, so that responses
                // always go back the way that was used last.
              if (!string.IsNullOrEmpty(advertiseAddress)) session.AdvertiseAddress = advertiseAddress;
                // Replacing Send and LastRecvTick on every datagram keeps replies on the newest
                // route and restarts the 180 s eviction timer in PumpSessions and the 30 s ghost
                // test in HandleJoinGame.
                session.Send = sendToClient;
                session.LastRecvTick = Environment.TickCount;
            }

            // Collect all commands: ACKs (transport) and Photon payloads.
            var acks = new List<byte[]>();
            // Handlers append ready-built reliable commands here; they all go out together in one
            // datagram after the loop, following the ACK datagram.
            var payloads = new List<byte[]>();
            // SDR diagnostics: log every inbound multiplexed command (type + seq + length)
            bool isSdr = sourceKey.StartsWith("sdr:", StringComparison.Ordinal);
            if (isSdr)
            {
                var sb2 = new System.Text.StringBuilder();
                foreach (var c in cmds) sb2.Append($"{c.Type}(seq={c.ReliableSeq},{c.Size}B) ");
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{sourceKey}] recv dg {datagram.Length}B: {sb2}");
            }

            // An exception in any command stops the loop, but ACKs and payloads already collected
            // are still sent below.
            try
            {
            foreach (var cmd in cmds)
            {
                // ACK every flagged command - ping and disconnect too.
                if (EnetCodec.IsFlaggedReliable(cmd.Flags)) acks.Add(EnetCodec.BuildAck(cmd, sentTime));

                // ACKs are collected before the type switch, so a reliable command later
                // recognised as a duplicate, or a fragment that does not yet complete its message,
                // is still acknowledged.
                switch (cmd.Type)
                {
                    case EnetCodec.CT_CONNECT:
                        // A challenge of zero means none has been recorded yet. A different
                        // non-zero challenge from the same source key counts as a reconnect, which
                        // clears sequences, crypto, pending retransmits, fragments and room
                        // membership while the peer id stays.
                        if (session.Challenge != 0 && session.Challenge != challenge)
                        {
                            // New connection incarnation: discard the whole session state
                            // (decryption context, sequences, room membership).
                            if (Plugin.Verbose)
                                Plugin.Log.LogInfo($"[vserver:{sourceKey}] CT_CONNECT with new challenge " +
                                    $"0x{challenge:X8} (was 0x{session.Challenge:X8}) - resetting incarnation");
                            lock (Lock) session.ResetForNewIncarnation();
                        }
                        session.Challenge = challenge;
                        // Dedup state is cleared on every CONNECT, even when the challenge is
                        // unchanged, so the client's reliable sequences may start over.
                        session.LastDispatchedSeq.Clear(); session.DispatchedAbove.Clear();
                        // The verify reply echoes the raw connect command and goes out at once in
                        // its own datagram, ahead of the batched ACKs.
                        byte[] vc = EnetCodec.BuildVerifyConnect(cmd.Raw);
                        byte[] res = EnetCodec.BuildDatagram(
                            session.PeerId, TimeInt, session.Challenge, new List<byte[]> { vc });
                        if (Plugin.Verbose)
                            Plugin.Log.LogInfo($"[vserver:{sourceKey}] CT_CONNECT (seq {cmd.ReliableSeq}) " +
                                $"challenge=0x{session.Challenge:X8} -> CT_VERIFYCONNECT, peerId {session.PeerId}");
                        session.Send(res);
                        break;

                    case EnetCodec.CT_ACK:
                        // ENet transport ack for one of our outstanding sequences.
                        if (cmd.Raw.Length >= 16)
                        {
                            // The acknowledged reliable sequence is read big-endian at offset 12;
                            // removing it from all three tracking maps stops the retransmit pump
                            // from resending it. Shorter ACK commands are ignored.
                            int ackedSeq = EnetCodec.ReadIntBE(cmd.Raw, 12);
                            lock (Lock)
                            {
                                session.UnackedCmds.Remove(ackedSeq);
                                session.UnackedFirstTick.Remove(ackedSeq);
                                session.UnackedLastSentTick.Remove(ackedSeq);
                            }
                        }
                        break;

                    case EnetCodec.CT_DISCONNECT:
                        if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{sourceKey}] CT_DISCONNECT - closing session");
                        // send pending ACKs right away, then remove the session
                        if (acks.Count > 0)
                        {
                            // The return below skips the normal sends at the end of the method, so
                            // pending ACKs, including the one for this DISCONNECT, are flushed
                            // here; commands after it in the same datagram are not processed.
                            byte[] dgAck = EnetCodec.BuildDatagram(session.PeerId, TimeInt,
                                session.Challenge, acks);
                            session.Send(dgAck);
                            acks.Clear();
                        }
                        // Leaving the room broadcasts a leave event to the remaining actors; the
                        // session is then dropped, so the next datagram from this key creates a
                        // new session with a new peer id.
                        lock (Lock)
                        {
                            RemoveActorFromRoom(session);
                            Sessions.Remove(sourceKey);
                        }
                        return;

                    case EnetCodec.CT_SENDRELIABLE:
                    case EnetCodec.CT_SENDUNRELIABLE:
                        // Only reliable sends are deduplicated; unreliable ones are handled every
                        // time they arrive.
                        if (cmd.Type == EnetCodec.CT_SENDRELIABLE)
                        {
                            lock (Lock)
                            {
                                // A sequence of this channel that was already handled = duplicate
                                if (!session.MarkDispatched(cmd.Channel, cmd.ReliableSeq))
                                {
                                    // Retry: we have already answered - ACK only
                                    if (Plugin.Verbose)
                                        Plugin.Log.LogWarning($"[vserver:{sourceKey}] retry of reliable seq={cmd.ReliableSeq} on channel {cmd.Channel} - ack only (client did not accept our response!)");
                                    // This break leaves the switch, so the payload is skipped
                                    // while the ACK collected above still goes out.
                                    break;
                                }
                            }
                        }
                        if (isSdr && Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{sourceKey}] reliable op seq={cmd.ReliableSeq} {cmd.Size}B");
                        HandlePayload(session, cmd, payloads);
                        break;

                    case EnetCodec.CT_PING:
                        // Answer an ENet ping directly with a ping.
                        byte[] pong = EnetCodec.BuildPing();
                        // The pong is built the same way as any other ping and goes out
                        // immediately in its own datagram.
                        var pgDg = EnetCodec.BuildDatagram(session.PeerId, TimeInt,
                            session.Challenge, new List<byte[]> { pong });
                        session.Send(pgDg);
                        break;

                    case EnetCodec.CT_SENDFRAGMENT:
                    {
                        // Collect fragments by start sequence; the complete message is handled like
                        // a CT_SENDRELIABLE with that sequence.
                        // Layout: start seq, count, number, total length, offset (an int BE each), data.
                        if (cmd.Payload == null || cmd.Payload.Length < 20) break;
                        // Worked example: a 2500-byte message split into three fragments starting
                        // at sequence 10 carries 10, 3, the fragment number, 2500 and the byte
                        // offset. The first fragment to arrive allocates the 2500-byte buffer, and
                        // each fragment copies its data to its own offset.
                        int fragStart = EnetCodec.ReadIntBE(cmd.Payload, 0);
                        int fragCount = EnetCodec.ReadIntBE(cmd.Payload, 4);
                        EnetCodec.IncomingCommand whole;
                        // Each fragment's own sequence passes through MarkDispatched, so a resent
                        // fragment is ACKed but not copied again; the break statements inside this
                        // lock leave the switch.
                        lock (Lock)
                        {
                            // Each fragment carries its own sequence; one already received is only ACKed
                            if (!session.MarkDispatched(cmd.Channel, cmd.ReliableSeq)) break;
                            if (!session.Fragments.TryGetValue(fragStart, out var frag))
                                session.Fragments[fragStart] = frag = (new byte[EnetCodec.ReadIntBE(cmd.Payload, 12)], new HashSet<int>());
                            Buffer.BlockCopy(cmd.Payload, 20, frag.Data, EnetCodec.ReadIntBE(cmd.Payload, 16), cmd.Payload.Length - 20);
                            frag.Numbers.Add(EnetCodec.ReadIntBE(cmd.Payload, 8));
                            // Completion counts distinct fragment numbers, since Numbers is a set;
                            // until the count reaches fragCount, the partial buffer stays in
                            // session.Fragments.
                            if (frag.Numbers.Count < fragCount) break;
                            session.Fragments.Remove(fragStart);
                            // The rebuilt command takes the start sequence as its ReliableSeq and
                            // goes to HandlePayload as an ordinary reliable send, with no second
                            // MarkDispatched check.
                            whole = new EnetCodec.IncomingCommand { Type = EnetCodec.CT_SENDRELIABLE, Channel = cmd.Channel,
                                Flags = cmd.Flags, Size = EnetCodec.HeaderSize + frag.Data.Length, ReliableSeq = fragStart, Payload = frag.Data };
                        }
                        if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{sourceKey}] reassembled {fragCount} fragment(s) of seq={fragStart} ({whole.Payload.Length}B)");
                        HandlePayload(session, whole, payloads);
                        break;
                    }
                }
            }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[vserver:{sourceKey}] command processing failed: {ex}");
            }

            // ACKs in one datagram, protocol payloads collected in another.
            if (acks.Count > 0)
            {
                // All ACKs travel in one datagram, sent before the response payloads.
                byte[] dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, acks);
                // one-time dump of our own ACKs
                if (!session.OurAckDumped)
                {
                    // The hex dump of ACK bytes runs once per session object; the flag is set even
                    // when verbose logging is off.
                    session.OurAckDumped = true;
                    var sbo = new System.Text.StringBuilder();
                    foreach (var ack in acks)
                    {
                        for (int i = 0; i < ack.Length; i++) sbo.Append(ack[i].ToString("X2")).Append(' ');
                        sbo.Append("| ");
                    }
                    if (Plugin.Verbose) Plugin.Log.LogInfo($"[s2c-acks:{sourceKey}] our acks: {sbo}");
                }
                session.Send(dg);
            }
            if (payloads.Count > 0)
            {
                byte[] dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, payloads);
                session.Send(dg);
            }
            // After the join, deliver the cached room events, so that a
            // client joining late gets the current game state.
            List<byte[]> replay;
            // PendingReplay is taken and cleared under the lock, so cached events are replayed
            // once, and only after the payload datagram holding the join response and join event
            // has been sent.
            lock (Lock) { replay = session.PendingReplay; session.PendingReplay = null; }
            if (replay != null && replay.Count > 0)
            {
                var dgs = new List<byte[]>();
                foreach (var m in replay)
                {
                    // Each cached body already holds the sender parameter; it is wrapped with F3
                    // and the event type and gets its own tracked sequence, so lost replay
                    // commands are retransmitted like any other.
                    var wrapped = new byte[m.Length + 2]; wrapped[0]=MsgMagic; wrapped[1]=MsgEvent;
                    Buffer.BlockCopy(m, 0, wrapped, 2, m.Length);
                    int seq = session.NextServerReliableSeq++;
                    byte[] cmd = EnetCodec.BuildReliablePayload(channelId:0, seq, wrapped);
                    session.TrackUnacked(seq, cmd);
                    dgs.Add(cmd);
                }
                var dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, dgs);
                session.Send(dg);
            }
        }

        // ===========================================================
        // Timeout pump: remove sessions with nothing received for > 180s
        // ===========================================================
        private static int _unackedRetransmitTick = -100000;
        /// <summary>
        /// Last-run ticks of the three throttled pumps; the start value of -100000 lets the
        /// interval checks pass on an early first call instead of waiting a full interval.
        /// </summary>
        private static int _serverPingTick = -100000;
        private static int _voiceCheckTick = -100000;

        /// <summary>
        /// Meant to be called repeatedly; each step throttles itself by its own tick field, so
        /// frequent calls mostly cost only the eviction scan.
        /// </summary>
        public static void PumpSessions()
        {
            List<ClientSession> stale = null;
            int now = Environment.TickCount;
            lock (Lock)
            {
                foreach (var kv in Sessions)
                {
                    // Tick differences use unchecked int arithmetic, so they stay correct across
                    // the wrap of Environment.TickCount; 180000 ms is the 180 s limit.
                    if (now - kv.Value.LastRecvTick > 180000)
                        (stale ?? (stale = new List<ClientSession>())).Add(kv.Value);
                }
                if (stale != null)
                    foreach (var s in stale)
                    {
                        if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{s.SourceKey}] session silent >180s - evicting (actor {s.Actor?.ActorNr.ToString() ?? "none"})");
                        // Eviction removes the actor first, which broadcasts a leave event and may
                        // hand the master role on, and then forgets the session.
                        RemoveActorFromRoom(s);
                        Sessions.Remove(s.SourceKey);
                    }
            }
            PumpVoiceSilenceDetector();
            PumpServerPings();
            PumpUnackedRetransmit();
        }

        /// <summary>Retransmit pump: resend unacknowledged reliable commands every 250ms, drop them after 10s.</summary>
        private static void PumpUnackedRetransmit()
        {
            int nowTick = Environment.TickCount;
            // Worked example: a command first sent at tick 0 is resent whenever the pump sees 250
            // ms or more since its last send, so roughly at 250, 500 and onward. Once more than
            // 10000 ms have passed since the first send, it is dropped without an ACK.
            if (nowTick - _unackedRetransmitTick < 250) return;
            _unackedRetransmitTick = nowTick;

            ClientSession[] sessions;
            lock (Lock) { sessions = System.Linq.Enumerable.ToArray(Sessions.Values); }
            foreach (var session in sessions)
            {
                List<byte[]> retry = null;
                List<int> expired = null;
                lock (Lock)
                {
                    foreach (var kv in session.UnackedCmds)
                    {
                        int sq = kv.Key;
                        if (session.UnackedLastSentTick.TryGetValue(sq, out int lastSent) &&
                            session.UnackedFirstTick.TryGetValue(sq, out int firstSend))
                        {
                            if (nowTick - firstSend > 10000)
                            {
                                (expired ?? (expired = new List<int>())).Add(sq);
                            }
                            else if (nowTick - lastSent >= 250)
                            {
                                (retry ?? (retry = new List<byte[]>())).Add(kv.Value);
                                // Only the last-sent tick is updated on a resend; the first-send
                                // tick stays, so the 10 s limit counts from the original send.
                                session.UnackedLastSentTick[sq] = nowTick;
                            }
                        }
                    }
                    // Expired entries are removed after the loop, because a dictionary cannot be
                    // changed while it is being enumerated.
                    if (expired != null)
                    {
                        foreach (var sq in expired)
                        {
                            session.UnackedCmds.Remove(sq);
                            session.UnackedFirstTick.Remove(sq);
                            session.UnackedLastSentTick.Remove(sq);
                        }
                    }
                }
                // All due resends of one session go out together in one datagram.
                if (retry != null && retry.Count > 0)
                {
                    var dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge, retry);
                    session.Send(dg);
                }
            }
        }

        /// <summary>Server-side ping keep-alive to every session every 2s. The session list is snapshotted under the lock.</summary>
        private static void PumpServerPings()
        {
            int now = Environment.TickCount;
            // Every 2000 ms each session gets a ping datagram; a failing Send is swallowed, so one
            // broken route does not stop pings to the others.
            if (now - _serverPingTick < 2000) return;
            _serverPingTick = now;
            ClientSession[] sessions;
            lock (Lock) { sessions = System.Linq.Enumerable.ToArray(Sessions.Values); }
            foreach (var s in sessions)
            {
                try
                {
                    var ping = EnetCodec.BuildPing();
                    var dg = EnetCodec.BuildDatagram(s.PeerId, TimeInt, s.Challenge,
                        new List<byte[]> { ping });
                    lock (Lock) { s.Send(dg); }
                }
                catch { }
            }
        }

        private static void PumpVoiceSilenceDetector()
        {
            int now = Environment.TickCount;
            // Runs every 30000 ms over sessions whose room name contains _voice_; each actor's
            // frame counter is compared with its value at the previous run and then becomes the
            // new baseline.
            if (now - _voiceCheckTick < 30000) return;
            _voiceCheckTick = now;
            ClientSession[] sessions;
            lock (Lock) { sessions = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(Sessions.Values, s => s.Room?.Name != null && s.Room.Name.Contains("_voice_"))); }
            foreach (var sess in sessions)
            {
                // Rooms with fewer than two actors are skipped, and the warning is logged only
                // when at least one actor sent frames and another sent none.
                var room = sess.Room; if (room == null || room.Actors.Count < 2) continue;
                var talking = new List<string>(); var silent = new List<string>();
                lock (Lock)
                {
                    foreach (var a in room.Actors)
                    {
                        if (a.Session == null) continue;
                        if (a.Session.VoiceFramesSent == a.Session.VoiceFramesSentPrev) silent.Add($"actor {a.ActorNr} ({a.Session.SourceKey})");
                        else talking.Add($"actor {a.ActorNr} ({a.Session.VoiceFramesSent} frames)");
                        a.Session.VoiceFramesSentPrev = a.Session.VoiceFramesSent;
                    }
                }
                if (silent.Count > 0 && talking.Count > 0 && Plugin.Verbose)
                    Plugin.Log.LogWarning("[voice] " + room.Name + ": talking: " + string.Join(", ", talking) + " | SILENT (mic/push-to-talk?): " + string.Join(", ", silent));
            }
        }

        // ===========================================================
        // Evaluate a command's Photon payload
        //
        // Layout: F3 <flags> <body>
        //   flags & 0x80 = encrypted, flags & 0x7F = message type
        //   (0 = Init, 2 = Operation, 6 = internal operation)
        // ===========================================================
        private static void HandlePayload(ClientSession session, EnetCodec.IncomingCommand cmd,
                                         List<byte[]> payloads)
        {
            // Payloads shorter than two bytes cannot hold the F3 marker and the flags byte, so
            // they are ignored.
            if (cmd.Payload == null || cmd.Payload.Length < 2) return;

            if (cmd.Payload[0] != MsgMagic)
            {
                Plugin.Log.LogDebug($"[vserver:{session.SourceKey}] non-F3 payload ({cmd.Payload.Length}B, first=0x{cmd.Payload[0]:X2}) - ignored");
                return;
            }

            byte flags = cmd.Payload[1];
            // Flags example: 0x82 has the high bit set, so it is an encrypted message of type 2,
            // an operation request.
            bool encrypted = (flags & 0x80) != 0;
            byte msgType = (byte)(flags & 0x7F);

            byte[] body;
            if (encrypted)
            {
                // Encrypted messages need the provider set by InitEncryption; decryption covers
                // the bytes after the two header bytes.
                if (session.Crypto == null)
                {
                    Plugin.Log.LogError($"[vserver:{session.SourceKey}] encrypted payload before key exchange");
                    return;
                }
                body = (byte[])DhDecrypt.Invoke(session.Crypto,
                    new object[] { cmd.Payload, 2, cmd.Payload.Length - 2 });
            }
            else
            {
                body = new byte[cmd.Payload.Length - 2];
                Array.Copy(cmd.Payload, 2, body, 0, body.Length);
            }

            switch (msgType)
            {
                case MsgInit:
                    // Client init handshake: answer with F3 01 (InitResponse).
                    if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] Init request ({body.Length}B) -> InitResponse");
                    // The init reply is just F3 01 with no body, queued as a tracked reliable
                    // command.
                    QueueTrackedPayload(session, payloads, new byte[] { MsgMagic, MsgInitResponse });
                    break;

                case MsgOperation:
                {
                    OperationRequest req;
                    try
                    {
                        // A body that fails to deserialize is logged and dropped without any
                        // response.
                        req = _serializer.DeserializeOperationRequest(
                            new StreamBuffer(body), IProtocol.DeserializationFlags.None);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to deserialize OperationRequest: {ex}");
                        break;
                    }
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] OperationRequest opCode={req.OperationCode} params={(req.Parameters != null ? req.Parameters.Count : 0)}{(encrypted ? " (decrypted)" : "")}");
                    // The raw body is passed along too, decrypted if needed, because SetProperties
                    // and RaiseEvent forward it byte for byte as an event body.
                    HandleOperation(session, req, body, payloads, encrypted);
                    break;
                }

                case MsgInternalOperationRequest:
                    HandleInternalOperation(session, body, payloads);
                    break;

                default:
                    Plugin.Log.LogDebug($"[vserver:{session.SourceKey}] payload msgType {msgType} ({body.Length}B) - ignored");
                    break;
            }
        }

        // ----------------------------------------------------------
        // Internal operation (0xF3 0x06):
        //   OperationCode 0 = InitEncryption. Parameter 1 holds the
        //   client's DH public key. We create a provider of our own,
        //   derive the shared secret, answer with our own public key
        //   and arm encryption for this session.
        //   OperationCode 1 = Ping
        // ----------------------------------------------------------
        private static void HandleInternalOperation(ClientSession session, byte[] body,
                                                    List<byte[]> payloads)
        {
            // The first body byte selects the internal operation, and an empty body reads as zero,
            // InitEncryption; subtypes other than 0 and 1 get no reply.
            byte subtype = body.Length > 0 ? body[0] : (byte)0;

            if (subtype == 0) // InitEncryption
            {
                // The whole body, including its first byte, is handed to the deserializer, and the
                // client key is read from parameter 1.
                var req = _serializer.DeserializeOperationRequest(
                    new StreamBuffer(body), IProtocol.DeserializationFlags.None);

                byte[] clientKey = null;
                if (req.Parameters != null && req.Parameters.TryGetValue(1, out var ck))
                    clientKey = ck as byte[];
                if (clientKey == null) { Plugin.Log.LogError($"[vserver:{session.SourceKey}] InitEncryption without ClientKey"); return; }

                lock (Lock)
                {
                    // A new provider replaces any earlier one, so a repeated key exchange re-keys
                    // the session; the reply itself is sent unencrypted.
                    session.Crypto = CreateDhProvider();
                    var serverKey = GetPublicKey(session.Crypto);
                    DhDerive.Invoke(session.Crypto, new object[] { clientKey });
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] key exchange done (clientKey {clientKey.Length}B, serverKey {serverKey.Length}B) - payload encryption armed");

                    // Response: [0xF3][0x07][sub=0], short 0, dict marker 42,
                    //          count 1, key 1 = byte[] serverKey
                    var sb = new StreamBuffer(256);
                    sb.WriteByte(MsgMagic); sb.WriteByte(MsgInternalOperationResponse); sb.WriteByte(0);
                    _serializer.SerializeShort(sb, 0, false);
                    sb.WriteByte(42); _serializer.SerializeShort(sb, 1, false);
                    sb.WriteByte(1);
                    _serializer.Serialize(sb, serverKey, true);

                    // Queued inside the lock, so the reply's sequence number and tracking entry
                    // are assigned together with the new Crypto value.
                    QueueTrackedPayload(session, payloads, sb.ToArray());
                }
            }
            else if (subtype == 1) // Ping
            {
                // Response: [0xF3][0x07][sub=1], short 0, dict marker 42,
                //          count 2, key 1 = int tick, key 2 = int server tick
                var sb = new StreamBuffer(96);
                // Both values are TimeInt, the server's masked tick; the reply is tracked and
                // retransmitted like other reliable commands.
                sb.WriteByte(MsgMagic); sb.WriteByte(MsgInternalOperationResponse); sb.WriteByte(1);
                _serializer.SerializeShort(sb, 0, false);
                sb.WriteByte(42); _serializer.SerializeShort(sb, 2, false);
                sb.WriteByte(1); _serializer.Serialize(sb, TimeInt, true);
                sb.WriteByte(2); _serializer.Serialize(sb, TimeInt, true);
                QueueTrackedPayload(session, payloads, sb.ToArray());
            }
        }

        // ----------------------------------------------------------
        // Master-phase join: the join response redirects the client to the game port:
        //   Spielraum: sdr://<host>:7778
        //   Voice:     sdr://<host>:7779
        // If a room of the same kind exists already, it gives the name.
        // ----------------------------------------------------------
        private static void MasterPhaseJoin(ClientSession session, OperationRequest req,
                                            List<byte[]> payloads, bool encrypted)
        {
            // The requested name mainly picks the voice or game kind: when a room of that kind
            // exists, its name is returned instead.
            string name = (req.Parameters != null && req.Parameters.TryGetValue(
                    PkGameId, out var g)) ? g as string : null;
            bool isVoice = name != null && name.EndsWith("_voice_", StringComparison.Ordinal);
            lock (Lock)
            {
                // Worked example: a request for "abc_voice_" while "default" and "x_voice_" exist
                // answers with "x_voice_"; with no voice room it keeps "abc_voice_", and an empty
                // name with no rooms becomes "default".
                foreach (var vr in Rooms.Values)
                    if (vr.Name.EndsWith("_voice_", StringComparison.Ordinal) == isVoice) { name = vr.Name; break; }
            }
            if (string.IsNullOrEmpty(name))
                name = isVoice ? "default_voice_" : "default";

            // An advertised address supplied with a datagram wins; otherwise the host id from
            // SdrFabric is used. Game rooms point at port 7778, voice rooms at 7779.
            string ip = session.AdvertiseAddress ?? SdrFabric.HostSteamId.ToString();
            string address = $"sdr://{ip}:{(isVoice ? 7779 : 7778)}";
            {
                var resp = new ParameterDictionary();
                resp.Add(PkAddress, address);
                resp.Add(PkGameId, name);
                // No room or actor is created in this phase; joining happens in HandleJoinGame, on
                // a session whose Port is not 7777.
                QueueOperationResponse(session, req.OperationCode, resp, payloads, encrypted);
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> master-phase Join response: Address={address} room='{name}'");
            }
        }

        // ----------------------------------------------------------
        // Operation handling
        // ----------------------------------------------------------
        private static void HandleOperation(ClientSession session, OperationRequest req,
                                            byte[] rawBody, List<byte[]> payloads, bool encrypted)
        {
            switch (req.OperationCode)
            {
                case OpJoinLobby:
                    // Simply confirm the lobby join
                    QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
                    break;

                case OpJoinRandomGame:
                case OpJoinGame:
                case OpCreateGame:
                    // Port comes from the source key parsed when the session was created; 7777,
                    // which is also the default for keys that cannot be parsed, marks the master
                    // phase.
                    if (session.Port == 7777)
                    {
                        // Master-phase join: REPO expects a redirect
                        MasterPhaseJoin(session, req, payloads, encrypted);
                    }
                    else
                    {
                        HandleJoinGame(session, req, payloads, encrypted);
                    }
                    break;

                case OpSetProperties:
                    HandleSetProperties(session, req, rawBody, payloads, encrypted);
                    break;

                case OpRaiseEvent:
                    HandleRaiseEvent(session, req, rawBody, payloads, encrypted);
                    break;

                case OpLeave:
                    HandleLeave(session, req, payloads, encrypted);
                    break;

                case OpGetProperties:
                    HandleGetProperties(session, req, payloads, encrypted);
                    break;

                default:
                    // Generic OK - the client must never wait for a response
                    QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> OperationResponse opCode={req.OperationCode} returnCode=0 (generic OK)");
                    break;
            }
        }

        private static void HandleJoinGame(ClientSession session, OperationRequest req,
                                           List<byte[]> payloads, bool encrypted)
        {
            string gameName = (req.Parameters != null && req.Parameters.TryGetValue(PkGameId, out var gn))
                              ? gn as string : null;
            if (string.IsNullOrEmpty(gameName))
            {
                // Without a game name, into the default room
                if (Plugin.Verbose) Plugin.Log.LogWarning($"[vserver:{session.SourceKey}] join without GameId");
                gameName = "default";
            }

            VRoom room;
            VActor actor;
            int[] actorNumbers;

            lock (Lock)
            {
                // Only one room per kind exists: an unknown name is redirected to the first room
                // whose voice suffix matches, and a new room is created only when none matches,
                // copying the request's game properties.
                if (!Rooms.TryGetValue(gameName, out room))
                {
                // There is only one room per kind (game/voice); other names are redirected.
                bool isVoice = gameName.EndsWith("_voice_", StringComparison.Ordinal);
                VRoom existing = null;
                foreach (var r in Rooms.Values)
                    if (r.Name.EndsWith("_voice_", StringComparison.Ordinal) == isVoice) { existing = r; break; }
                if (existing != null)
                {
                    if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] join '{gameName}' -> redirecting to existing room '{existing.Name}'");
                    gameName = existing.Name;
                    room = existing;
                }
                else
                {
                    room = new VRoom { Name = gameName };
                    var cp = (req.Parameters != null && req.Parameters.TryGetValue(PkGameProperties, out var gp))
                             ? gp as Hashtable : null;
                    if (cp != null)
                        foreach (System.Collections.DictionaryEntry de in cp)
                            room.GameProps[de.Key] = de.Value;
                    Rooms[gameName] = room;
                    if (Plugin.Verbose)
                        Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] room '{gameName}' created ({room.GameProps.Count} props)");
                }
                }

                // Empty room: restart the actor numbering and the event cache
                if (room.Actors.Count == 0)
                {
                    // Resetting an empty room makes the next joiner actor 1 and drops cached
                    // events left by earlier occupants.
                    room.NextActorNr = 1;
                    room.Cache.Clear();
                }

                // Ghost cleanup: actors of the same client identity (both loopback or
                // the same UDP address) that have been silent for more than 30s are removed.
                if (session.Actor == null)
                {
                    // UDP sourceKeys are always "udp:<port>:<address>:<port>".
                    var peers = new System.Collections.Generic.List<ClientSession>();
                    // Client identity: loopback sessions all match each other, and UDP sessions
                    // match on the third colon-separated segment, the address; other kinds never
                    // match. A session that already has an actor skips this block and keeps its
                    // actor.
                    bool srcLoop = session.SourceKey.StartsWith("loopback", StringComparison.Ordinal);
                    string srcIp = session.SourceKey.StartsWith("udp:", StringComparison.Ordinal)
                        ? session.SourceKey.Split(':')[2] : null;
                    foreach (var a in room.Actors)
                    {
                        var other = a.Session;
                        if (other == null || other == session) continue;
                        bool oLoop = other.SourceKey.StartsWith("loopback", StringComparison.Ordinal);
                        string oIp = other.SourceKey.StartsWith("udp:", StringComparison.Ordinal)
                            ? other.SourceKey.Split(':')[2] : null;
                        if ((srcLoop && oLoop) || (!srcLoop && !oLoop && srcIp != null && srcIp == oIp))
                            peers.Add(other);
                    }
                    int nowTick = Environment.TickCount;
                    // Only matching peers silent for more than 30000 ms stay in the list, so
                    // active sessions of the same client are left alone.
                    peers.RemoveAll(g => nowTick - g.LastRecvTick <= 30000);
                    // Take over the actor number + props of a session of the same client that is being removed
                    // (before the removal, which sets Actor to null).
                    int existingActorNr = 0; Hashtable inheritedProps = null;
                    foreach (var p in peers)
                    {
                        // Among the evicted peers, the lowest actor number is taken over together
                        // with its property hashtable, which is shared rather than copied; this
                        // must happen before RemoveActorFromRoom clears their Actor fields.
                        if (p.Actor != null && (existingActorNr == 0 || p.Actor.ActorNr < existingActorNr))
                        { existingActorNr = p.Actor.ActorNr; inheritedProps = p.Actor.Props; }
                    }
                    foreach (var stale in peers)
                    {
                        if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] ghost cleanup: evicting stale actor {stale.Actor?.ActorNr.ToString() ?? "?"} of same client ({stale.SourceKey})");
                        // Each eviction broadcasts a leave event to the room before the newcomer
                        // is added.
                        RemoveActorFromRoom(stale);
                        if (!string.Equals(stale.SourceKey, session.SourceKey, StringComparison.Ordinal))
                            Sessions.Remove(stale.SourceKey);
                    }
                    // Example: a ghost holding actor 2 is evicted, so the newcomer becomes actor 2
                    // with its props; without a ghost it takes NextActorNr, which then grows by
                    // one.
                    if (existingActorNr > 0)
                    {
                        actor = new VActor { ActorNr = existingActorNr, Session = session };
                        if (inheritedProps != null) actor.Props = inheritedProps;
                    } else actor = new VActor { ActorNr = room.NextActorNr++, Session = session };
                    room.Actors.Add(actor);
                    session.Room = room;
                    session.Actor = actor;
                    // Actor 1 always claims the master client id, and any actor claims it when the
                    // room has none yet.
                    if (actor.ActorNr == 1 || !room.GameProps.ContainsKey(RpMasterClientId))
                        room.GameProps[RpMasterClientId] = actor.ActorNr;
                }
                else
                {
                    actor = session.Actor;
                }

                // Actor numbers are copied under the lock, so the response and the join event list
                // the room as it was right after this join.
                actorNumbers = room.Actors.ConvertAll(a => a.ActorNr).ToArray();
            }

            // OperationResponse for the joiner
            var joinResp = new ParameterDictionary();
            joinResp.Add(PkActorNr, actor.ActorNr);
            joinResp.Add(PkActors, actorNumbers);
            // RP_GameProperties at index 248
            joinResp.Add(PkGameProperties, room.GameProps);
            // RP_ActorProperties at index 249, by actor number
            joinResp.Add(PkActorProperties, new Hashtable { [actor.ActorNr] = actor.Props });

            QueueOperationResponse(session, req.OperationCode, joinResp, payloads, encrypted);
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> JoinResponse opCode={req.OperationCode} actorNr={actor.ActorNr} actors=[{string.Join(",", Array.ConvertAll(actorNumbers, n => n.ToString()))}] room '{gameName}'");

            // Join event to the joiner and to all others
            var join = new ParameterDictionary();
            join.Add(PkActorNr, actor.ActorNr);
            join.Add(PkActors, actorNumbers);
            join.Add(PkActorProperties, actor.Props);
            // The joiner receives its own join event inside the payload batch, right after the
            // response; the others get it immediately, in separate datagrams.
            QueueEventPayload(session, EvJoin, join, payloads);
            BroadcastEvent(room, EvJoin, join, actor.ActorNr);
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev Join(255) actorNr={actor.ActorNr} to {room.Actors.Count} actor(s)");

            // In a voice room, cached events 202 and 203 are not replayed; everything else in the
            // cache is handed to HandleClientDatagram, to be sent after this batch.
            bool rvIsVoice = room.Name.EndsWith("_voice_", StringComparison.Ordinal);
            var replayEvents = new List<byte[]>();
            foreach (var ev in room.Cache)
            {
                if (rvIsVoice && (ev.EvCode == 202 || ev.EvCode == 203)) continue;
                replayEvents.Add(ev.RawBody);
            }
            if (replayEvents.Count > 0) { session.PendingReplay = replayEvents; if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> queued {replayEvents.Count} cached event(s) for deferred replay"); }
        }



        private static void HandleSetProperties(ClientSession session, OperationRequest req,
                                                byte[] rawBody, List<byte[]> payloads, bool encrypted)
        {
            req.Parameters.TryGetValue(PkProperties, out var pv);
            var props = pv as Hashtable;
            req.Parameters.TryGetValue(PkActorNr, out var an);
            // A target of 0, when the actor parameter is missing or not an int, means room
            // properties; otherwise it names the actor whose properties change.
            int target = an is int ti ? ti : 0;

            var room = session.Room;
            if (room == null || props == null)
            {
                QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
                return;
            }

            // 1) Update the server state, so that clients joining later get the
            //    current properties
            lock (Lock)
            {
                // Entries are merged key by key into the existing hashtables, so keys absent from
                // the request keep their values.
                if (target == 0)
                {
                    foreach (System.Collections.DictionaryEntry de in props)
                        room.GameProps[de.Key] = de.Value;
                }
                else
                {
                    var act = room.Actors.Find(a => a.ActorNr == target);
                    if (act != null)
                        foreach (System.Collections.DictionaryEntry de in props)
                            act.Props[de.Key] = de.Value;
                    // unknown target actor: ignore
                }
            }

            // The success response is queued before any event, and it is sent even when the target
            // actor does not exist.
            QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);

            // Actor property changes are re-serialized as a new event carrying only the properties
            // and the target actor, and sent to every other actor in the room; the sender gets
            // none.
            if (target != 0)
            {
                var evP = new ParameterDictionary();
                evP.Add(PkProperties, props);
                evP.Add(PkTargetActorNr, target);
                if (session.Room != null)
                {
                    List<ClientSession> peerSessions;
                    lock (Lock)
                    {
                        peerSessions = new List<ClientSession>(System.Linq.Enumerable.Select(
                            System.Linq.Enumerable.Where(session.Room.Actors,
                                a => a.Session != null && a.Session != session),
                            a => a.Session));
                    }
                    foreach (var p in peerSessions)
                        SendEvent(p, EvPropertiesChanged, evP);
                }
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev PropertiesChanged(253) actorNr={target} (canonical) to others");
            }
            else
            {
                // Room properties: forward the request body as event 253
                var evBody = new byte[rawBody.Length];
                // Room property changes reuse the request body: byte 0 is replaced with event code
                // 253 and the rest is left as it came, so the event carries exactly the request's
                // parameters.
                Buffer.BlockCopy(rawBody, 0, evBody, 0, rawBody.Length);
                evBody[0] = EvPropertiesChanged;
                // In a voice room BroadcastEventRaw includes the sender; elsewhere it sends only
                // to the other actors.
                BroadcastEventRaw(session, evBody);
                if (Plugin.Verbose)
                    Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev PropertiesChanged(253) actorNr={target} (raw forward) to others");
            }
        }

        private static void HandleRaiseEvent(ClientSession session, OperationRequest req,
                                             byte[] rawBody, List<byte[]> payloads, bool encrypted)
        {
            // Parameters may arrive as a boxed byte or int - hence Convert.
            req.Parameters.TryGetValue(PkEvCode, out var evObj);
            // Example: an event code sent as the int 200 is not a byte, so Convert.ToByte turns it
            // into 200; a missing code becomes 0.
            byte evCode = evObj is byte eb ? eb : Convert.ToByte(evObj ?? (byte)0);
            // Missing cache and receiver parameters default to 0, and targets is null unless
            // parameter 252 holds an int array.
            int cache = req.Parameters.TryGetValue(PkCache, out var cv) ? Convert.ToInt32(cv) : 0;
            int receiver = req.Parameters.TryGetValue(PkReceiverGroup, out var rv) ? Convert.ToInt32(rv ?? 0) : 0;
            int[] targets = req.Parameters.TryGetValue(PkActors, out var tv) ? tv as int[] : null;

            var room = session.Room;
            if (room == null)
            {
                QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
                return;
            }

            // A session that is in a room but has no actor relays events with sender 0.
            int senderActorNr = session.Actor?.ActorNr ?? 0;

            // OpResponse *before* the events
            QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
            // Dump of the event bodies (202 always, 200 the first 40)
            if ((evCode == 202 || (evCode == 200 && _evDumpCount < 40)))
            {
                // _evDumpCount is shared by all sessions, so only 40 dumps of event 200 are logged
                // per process; 202 bodies are dumped every time, at most 120 bytes each.
                if (evCode == 200) _evDumpCount++;
                var body = new System.Text.StringBuilder();
                for (int i = 0; i < Math.Min(120, rawBody.Length); i++)
                    body.Append(rawBody[i].ToString("X2") + " ");
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] ev {evCode} from {senderActorNr} body: {body}");
            }
            // Voice events (202/203) in the voice room: only the data parameter is
            // re-serialized as parameter 245, plus the sender as parameter 254.
            if (evCode == 202 || evCode == 203)
            {
                // Voice events outside a voice room take the generic relay path, where they can be
                // cached.
                if (room.Name.EndsWith("_voice_", StringComparison.Ordinal))
                {
                    object vKeyObj = null;
                    // The payload value comes from parameter 245, or from 244 when 245 is absent;
                    // with neither, the event is relayed raw.
                    if (req.Parameters.TryGetValue(PkData, out var d245)) vKeyObj = d245;
                    else if (req.Parameters.TryGetValue(PkEvCode, out var d244)) vKeyObj = d244;
                    if (vKeyObj == null) { RelayEventRaw(room, session, evCode, senderActorNr, cache, rawBody, targets, receiver); return; }
                    var p = new ParameterDictionary();
                    p.Add(PkData, vKeyObj);
                    var evBody = BuildEventBody(evCode, p);
                    // The 6 appended bytes hold the sender parameter: key 254, a type byte, then
                    // the actor number big-endian, so actor 3 becomes 00 00 00 03.
                    var withSender = new byte[evBody.Length + 6];
                    Buffer.BlockCopy(evBody, 0, withSender, 0, evBody.Length);
                    int o = evBody.Length;
                    withSender[o] = PkActorNr; withSender[o + 1] = 105;
                    withSender[o + 2] = (byte)(senderActorNr >> 24);
                    withSender[o + 3] = (byte)(senderActorNr >> 16);
                    withSender[o + 4] = (byte)(senderActorNr >> 8);
                    withSender[o + 5] = (byte)senderActorNr;
                    // Bytes 1 and 2 of the serialized event hold its parameter count big-endian;
                    // for example, 1 becomes 2 to include the appended sender.
                    int oldLen = (withSender[1] << 8) | withSender[2];
                    int newLen = oldLen + 1;
                    withSender[1] = (byte)(newLen >> 8); withSender[2] = (byte)(newLen & 0xFF);
                    if (evCode == 202)
                    { if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev 202 (voice info) from {senderActorNr}: canonical forward (245 key)"); }
                    else
                    {
                        // Frames counted here feed PumpVoiceSilenceDetector; a log line appears
                        // for the first frame and for every 500th.
                        session.VoiceFramesSent++;
                        int vf = session.VoiceFramesSent;
                        if (vf == 1 || vf % 500 == 0) { if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev 203 (voice) from {senderActorNr}: {vf} frames so far"); }
                    }
                    // Re-serialized voice events are never added to the room cache.
                    SendEventRawToTargets(room, session, withSender, targets);
                    return;
                }
                RelayEventRaw(room, session, evCode, senderActorNr, cache, rawBody, targets, receiver);
                return;
            }
            RelayEventRaw(room, session, evCode, senderActorNr, cache, rawBody, targets, receiver);
        }
        private static void RelayEventRaw(VRoom room, ClientSession session, byte evCode, int sender, int cache, byte[] rawBody, int[] targets, int receiver)
        {
            // Builds the event from the request body without re-serializing: byte 0 becomes the
            // event code, bytes 1 and 2 the parameter count plus one, the remaining bytes are
            // copied unchanged, and the sender parameter is appended.
            int oldLen = (rawBody.Length >= 3) ? ((rawBody[1] << 8) | rawBody[2]) : 0;
            int newLen = oldLen + 1;
            var withSender = new byte[rawBody.Length + 6];
            withSender[0] = evCode;
            withSender[1] = (byte)(newLen >> 8); withSender[2] = (byte)(newLen & 0xFF);
            // Example: a 40-byte body with count 3 yields a 46-byte event with count 4, and the
            // sender parameter in bytes 40 to 45.
            Buffer.BlockCopy(rawBody, 3, withSender, 3, rawBody.Length - 3);
            int o = rawBody.Length;
            withSender[o] = PkActorNr; withSender[o + 1] = 105;
            withSender[o + 2] = (byte)(sender >> 24);
            withSender[o + 3] = (byte)(sender >> 16);
            withSender[o + 4] = (byte)(sender >> 8);
            withSender[o + 5] = (byte)sender;

            // Cache actions 4/5 are room-level. targets select the destination
            // actors for ordinary events but are not a cache discriminator.
            if (cache == CacheAddedToRoomCache || cache == CacheAddedToRoomCacheGlobal)
                lock (Lock) { room.Cache.Add(new CachedEvent { EvCode = evCode, Sender = sender, RawBody = withSender }); }

            // Cached events are stored after the sender is appended, so replays to late joiners
            // carry the original sender.
            SendEventRawToTargets(room, session, withSender, targets);

            if (evCode == 203)
            {
                session.VoiceFramesSent++;
                int vf = session.VoiceFramesSent;
                if ((vf == 1 || vf % 500 == 0) && Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev 203 (voice) from {sender}: {vf} frames so far");
                return;
            }
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> Ev {evCode} (raw forward) from {sender} receiver={receiver} targets={(targets == null ? "-" : string.Join(",", targets))} cache={cache} to others");
          }

        private static void HandleLeave(ClientSession session, OperationRequest req,
                                        List<byte[]> payloads, bool encrypted)
        {
            // The response is queued before the removal, which broadcasts a leave event and moves
            // the master role if needed; the session itself stays and can join again.
            QueueOperationResponse(session, req.OperationCode, new ParameterDictionary(), payloads, encrypted);
            RemoveActorFromRoom(session);
            if (Plugin.Verbose)
                Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] left room");
        }

        private static void HandleGetProperties(ClientSession session, OperationRequest req,
                                                List<byte[]> payloads, bool encrypted)
        {
            var room = session.Room;
            // Outside a room the response has no parameters; inside one, it holds the whole game
            // properties and a hashtable of each actor's properties keyed by actor number.
            var p = new ParameterDictionary();
            if (room != null)
            {
                p[PkGameProperties] = room.GameProps;
                var actorProps = new Hashtable();
                foreach (var a in room.Actors)
                    actorProps[a.ActorNr] = a.Props;
                p[PkActorProperties] = actorProps;
            }
            QueueOperationResponse(session, req.OperationCode, p, payloads, encrypted);
        }


        // ----------------------------------------------------------
        // Serialization/sending
        // ----------------------------------------------------------
        private static byte[] BuildEventBody(byte evCode, ParameterDictionary evParams)
        {
            var ev = new EventData { Code = evCode };
            foreach (var kv in evParams) ev.Parameters[kv.Key] = kv.Value;
            var buf = new StreamBuffer(256);
            _serializer.SerializeEventData(buf, ev, false);
            return buf.ToArray();
        }

        /// <summary>Queues a reliable event and tracks it for retransmission.</summary>
        private static void QueueEventPayload(ClientSession session, byte evCode,
                                              ParameterDictionary evParams, List<byte[]> payloads)
        {
            // Builds the event and adds it as a tracked reliable command to the caller's batch
            // instead of sending it; the batch goes out at the end of HandleClientDatagram.
            byte[] evBody = BuildEventBody(evCode, evParams);
            byte[] wrapped = new byte[2 + evBody.Length];
            wrapped[0] = MsgMagic; wrapped[1] = MsgEvent;
            Buffer.BlockCopy(evBody, 0, wrapped, 2, evBody.Length);
            int seq = session.NextServerReliableSeq++;
            byte[] cmd = EnetCodec.BuildReliablePayload(channelId: 0, seq, wrapped);
            session.TrackUnacked(seq, cmd);
            payloads.Add(cmd);
        }

        /// <summary>
        /// Same as QueueEventPayload, for an event body that is already serialized.
        /// </summary>
        private static void QueueEventPayloadRaw(ClientSession session, byte[] evBody, List<byte[]> payloads)
        {
            byte[] wrapped = new byte[2 + evBody.Length];
            wrapped[0] = MsgMagic; wrapped[1] = MsgEvent;
            Buffer.BlockCopy(evBody, 0, wrapped, 2, evBody.Length);
            int seq = session.NextServerReliableSeq++;
            byte[] cmd = EnetCodec.BuildReliablePayload(0, seq, wrapped);
            session.TrackUnacked(seq, cmd);
            payloads.Add(cmd);
        }

        /// <summary>Queues an already-wrapped op response/internal reply for tracked send.</summary>
        private static void QueueTrackedPayload(ClientSession session, List<byte[]> payloads, byte[] payload)
        {
            // The payload must already carry its F3 header; only the ENet reliable framing and the
            // retransmit tracking are added.
            int seq = session.NextServerReliableSeq++;
            byte[] cmd = EnetCodec.BuildReliablePayload(0, seq, payload);
            session.TrackUnacked(seq, cmd);
            payloads.Add(cmd);
        }

        /// <summary>Sends an event body to one session immediately.</summary>
        private static void SendEventRaw(ClientSession session, byte[] evBody)
        {
            // Unlike the Queue methods, this sends at once in its own datagram; sequence number,
            // tracking and send happen under the lock, so concurrent sends to one session leave in
            // sequence order.
            byte[] wrapped = new byte[2 + evBody.Length];
            wrapped[0] = MsgMagic; wrapped[1] = MsgEvent;
            Buffer.BlockCopy(evBody, 0, wrapped, 2, evBody.Length);
            lock (Lock)
            {
                int seq = session.NextServerReliableSeq++;
                byte[] cmd = EnetCodec.BuildReliablePayload(channelId: 0, seq, wrapped);
                session.TrackUnacked(seq, cmd);
                byte[] dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge,
                    new List<byte[]> { cmd });
                session.Send(dg);
            }
        }

        /// <summary>Sends an event body to the listed target actors, never back to the sender,
        /// or to the room when there is no list.</summary>
        private static void SendEventRawToTargets(VRoom room, ClientSession session, byte[] evBody, int[] targets)
        {
            // Example: targets [2,5] in a room with actors 1, 2 and 3 reach only actor 2; numbers
            // not in the room are ignored.
            if (targets == null) { BroadcastEventRaw(session, evBody); return; }
            lock (Lock)
            {
                foreach (var tgt in room.Actors.FindAll(x => Array.IndexOf(targets, x.ActorNr) >= 0))
                    if (tgt.Session != null && tgt.Session != session) SendEventRaw(tgt.Session, evBody);
            }
        }

        private static void BroadcastEventRaw(ClientSession session, byte[] evBody)
        {
            bool rbIsVoice;
            List<ClientSession> peers;
            lock (Lock)
            {
                // The recipient list is snapshotted under the lock and used outside it, where each
                // SendEventRaw takes the lock again per recipient.
                rbIsVoice = session.Room != null && session.Room.Name.EndsWith("_voice_", StringComparison.Ordinal);
                peers = new List<ClientSession>(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(session.Room.Actors, a => a.Session != null && (rbIsVoice || a.Session != session)),
                    a => a.Session));
            }
            foreach (var p in peers) SendEventRaw(p, evBody);
        }

        private static void SendEvent(ClientSession session, byte evCode,
                                      ParameterDictionary evParams)
        {
            byte[] evBody = BuildEventBody(evCode, evParams);
            byte[] wrapped = new byte[2 + evBody.Length];
            wrapped[0] = MsgMagic; wrapped[1] = MsgEvent;
            Buffer.BlockCopy(evBody, 0, wrapped, 2, evBody.Length);
            lock (Lock)
            {
                int seq = session.NextServerReliableSeq++;
                byte[] cmd = EnetCodec.BuildReliablePayload(channelId: 0, seq, wrapped);
                session.TrackUnacked(seq, cmd);
                byte[] dg = EnetCodec.BuildDatagram(session.PeerId, TimeInt, session.Challenge,
                    new List<byte[]> { cmd });
                session.Send(dg);
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] -> SendEvent ev={evCode} ({dg.Length}B datagram, seq {seq})");
            }
        }

        private static void BroadcastEvent(VRoom room, byte evCode, ParameterDictionary evParams,
                                           int exceptActorNr)
        {
            List<ClientSession> peers;
            lock (Lock)
            {
                // exceptActorNr leaves out one actor by number; callers pass the joining or
                // leaving actor.
                peers = new List<ClientSession>(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(room.Actors, a => a.Session != null && a.ActorNr != exceptActorNr),
                    a => a.Session));
            }
            foreach (var p in peers) SendEvent(p, evCode, evParams);
        }

        private static void QueueOperationResponse(ClientSession session, byte opCode,
                                                   ParameterDictionary parameters, List<byte[]> payloads, bool encrypted)
        {
            // Every response built here reports return code 0 and an empty debug message.
            var resp = new OperationResponse
            {
                OperationCode = opCode,
                ReturnCode = 0,
                DebugMessage = string.Empty,
                Parameters = parameters
            };
            byte[] respBody;
            try
            {
                var sbuf = new StreamBuffer(256);
                _serializer.SerializeOperationResponse(sbuf, resp, false);
                respBody = sbuf.ToArray();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[vserver:{session.SourceKey}] failed to serialize OperationResponse: {ex}");
                return;
            }

            byte[] wrapped;
            // A response is encrypted only when its request was and the session has a provider;
            // 0x83 is the encrypted flag 0x80 combined with response type 3.
            if (encrypted && session.Crypto != null)
            {
                // F3/0x83 = encrypted OperationResponse
                var enc = (byte[])DhEncrypt.Invoke(session.Crypto,
                    new object[] { respBody, 0, respBody.Length });
                wrapped = new byte[2 + enc.Length];
                wrapped[0] = MsgMagic; wrapped[1] = 0x83;
                Buffer.BlockCopy(enc, 0, wrapped, 2, enc.Length);
            }
            else
            {
                wrapped = new byte[2 + respBody.Length];
                wrapped[0] = MsgMagic; wrapped[1] = MsgOperationResponse;
                Buffer.BlockCopy(respBody, 0, wrapped, 2, respBody.Length);
            }
            int seq = session.NextServerReliableSeq++;
            byte[] cmd = EnetCodec.BuildReliablePayload(channelId: 0, seq, wrapped);
            session.TrackUnacked(seq, cmd);
            payloads.Add(cmd);
        }

        // ----------------------------------------------------------
        // Session helpers
        // ----------------------------------------------------------
        private static void RemoveActorFromRoom(ClientSession session)
        {
            // Room and Actor are cleared before anything else, so a second call, or a call for a
            // session never in a room, does nothing.
            var room = session.Room;
            var actor = session.Actor;
            session.Room = null;
            session.Actor = null;
            if (room == null || actor == null) return;

            room.Actors.Remove(actor);
            var actorNumbers = room.Actors.ConvertAll(a => a.ActorNr).ToArray();

            // The last actor leaving sends no event; the room stays in Rooms and is reset by the
            // next join.
            if (room.Actors.Count == 0)
            {
                if (Plugin.Verbose) Plugin.Log.LogInfo($"[vserver:{session.SourceKey}] room '{room.Name}' is empty now");
                return;
            }

            var p = new ParameterDictionary();
            p.Add(PkActorNr, actor.ActorNr);
            p.Add(PkActors, actorNumbers);
            BroadcastEvent(room, EvLeave, p, actor.ActorNr);

            // Master hand-off: if the leaving actor held RpMasterClientId, the role moves to the
            // first remaining actor in list order. Example: actors 1, 2 and 3 with master 1; when
            // 1 leaves, 2 becomes master.
            int next = actorNumbers.Length != 0 ? actorNumbers[0] : 0;
            int master = (int)room.GameProps[RpMasterClientId];
            if (master == actor.ActorNr && next > 0)
                room.GameProps[RpMasterClientId] = next;
        }

        /// <summary>Sends a message into a live connection from outside the pump
        /// (e.g. forced disconnect). Thread-safe via server lock.</summary>
        public static void SendEventToSession(string sourceKey, byte[] f3Message)
        {
            // Public entry for callers outside the datagram path; an unknown source key is
            // ignored, and the message must already start with the F3 header.
            lock (Lock)
            {
                if (!Sessions.TryGetValue(sourceKey, out var s)) return;
                int seq = s.NextServerReliableSeq++;
                byte[] cmd = EnetCodec.BuildReliablePayload(0, seq, f3Message);
                s.TrackUnacked(seq, cmd);
                byte[] dg = EnetCodec.BuildDatagram(s.PeerId, TimeInt, s.Challenge,
                    new List<byte[]> { cmd });
                s.Send(dg);
            }
        }

        /// <summary>
        /// Masks off the sign bit so the timestamp is never negative; for example, a tick of -5
        /// becomes 2147483643.
        /// </summary>
        private static int TimeInt => Environment.TickCount & int.MaxValue;

        // ===========================================================
        // Internal types
        // ===========================================================
        private class ClientSession
        {
            /// <summary>
            /// Per-connection state stored in Sessions under SourceKey; most fields are changed
            /// while VirtualServer.Lock is held.
            /// </summary>
            public string SourceKey, Peer;
            /// <summary>
            /// Challenge 0 means no CONNECT has been seen yet; PeerId is written into the header of
            /// every datagram sent to this client.
            /// </summary>
            public int PeerId, Challenge;
            public object Crypto;          // DiffieHellmanCryptoProvider, arms encryption
            public VRoom Room;
            public VActor Actor;
            /// <summary>
            /// AdvertiseAddress, once set from a datagram, replaces the host id in master-phase
            /// redirects.
            /// </summary>
            public string Address, AdvertiseAddress;
            /// <summary>
            /// Port 7777 marks the master phase, in which join operations get a redirect instead of
            /// a room.
            /// </summary>
            public int Port;
            // ENet counts sequences per channel: LastDispatchedSeq = everything handled up to here,
            // DispatchedAbove = those handled one by one above it (loss/order). A sequence already
            // handled = retry, confirmed by ACK but NOT handled again.
            public readonly Dictionary<byte, int> LastDispatchedSeq = new Dictionary<byte, int>();
            public readonly HashSet<(byte, int)> DispatchedAbove = new HashSet<(byte, int)>();
            public int LastRecvTick;                  // session timeout
            /// <summary>
            /// VoiceFramesSentPrev is the baseline from the previous silence check; OurAckDumped
            /// limits the ACK hex dump to once per session.
            /// </summary>
            public int VoiceFramesSent, VoiceFramesSentPrev; public bool AckDumped, OurAckDumped;
            // cached room events for a newcomer
            public List<byte[]> PendingReplay;
            /// <summary>
            /// Replaced on every incoming datagram, so sends use the most recent route.
            /// </summary>
            public Action<byte[]> Send;

            // sequence number for our reliable commands
            public int NextServerReliableSeq = 1;
            // unacknowledged reliable commands for the retransmit pump
            public readonly Dictionary<int, byte[]> UnackedCmds = new Dictionary<int, byte[]>();
            /// <summary>
            /// First and last send ticks per sequence drive the 10 s drop and the 250 ms resend in
            /// PumpUnackedRetransmit; entries always leave all three maps together.
            /// </summary>
            public readonly Dictionary<int, int> UnackedFirstTick = new Dictionary<int, int>();
            public readonly Dictionary<int, int> UnackedLastSentTick = new Dictionary<int, int>();
            // incomplete fragmented messages by start sequence
            public readonly Dictionary<int, (byte[] Data, HashSet<int> Numbers)> Fragments = new Dictionary<int, (byte[] Data, HashSet<int> Numbers)>();

            /// <summary>Marks seq on the channel as handled; false if it already was.</summary>
            public bool MarkDispatched(byte channel, int seq)
            {
                // Worked example: with last at 3, seq 5 arrives and is stored in DispatchedAbove;
                // then seq 4 arrives, is stored, and the loop removes 4 and 5, moving last to 5. A
                // later 4 or 5 returns false because it is not above last, and seq 7 arriving
                // twice fails the second set Add.
                LastDispatchedSeq.TryGetValue(channel, out int last);
                if (seq <= last || !DispatchedAbove.Add((channel, seq))) return false;
                while (DispatchedAbove.Remove((channel, last + 1))) last++;
                LastDispatchedSeq[channel] = last;
                return true;
            }

            public void TrackUnacked(int seq, byte[] cmd)
            {
                // Re-tracking an existing sequence keeps its first-send tick and only refreshes
                // the last-send tick.
                int now = Environment.TickCount;
                UnackedCmds[seq] = cmd;
                if (!UnackedFirstTick.ContainsKey(seq)) UnackedFirstTick[seq] = now;
                UnackedLastSentTick[seq] = now;
            }

            /// <summary>Resets the session state for a new connection.</summary>
            public void ResetForNewIncarnation()
            {
                // PeerId, Send, the challenge and the timers survive; the outgoing sequence
                // restarts at 1, and the actor leaves its room, broadcasting a leave event.
                LastDispatchedSeq.Clear(); DispatchedAbove.Clear();
                NextServerReliableSeq = 1;
                Crypto = null;
                UnackedCmds.Clear();
                UnackedFirstTick.Clear();
                UnackedLastSentTick.Clear();
                Fragments.Clear();
                VirtualServer.RemoveActorFromRoom(this);
            }
        }

        private class VRoom
        {
            /// <summary>
            /// Name is also the key in Rooms, and a name ending in _voice_ marks a voice room.
            /// </summary>
            public string Name;
            public readonly List<VActor> Actors = new List<VActor>();
            /// <summary>
            /// Number for the next new actor; it is reset to 1 when a join finds the room empty,
            /// and numbers are reused while others remain only through ghost takeover.
            /// </summary>
            public int NextActorNr = 1;
            /// <summary>
            /// Events stored by RelayEventRaw with cache value 4 or 5 and replayed to each later
            /// joiner; cleared only when a join finds the room empty.
            /// </summary>
            public readonly List<CachedEvent> Cache = new List<CachedEvent>();
            /// <summary>
            /// Merged by SetProperties with target 0 and returned in join and GetProperties
            /// responses; it also holds the master client id under key 248.
            /// </summary>
            public Hashtable GameProps = new Hashtable();
        }

        private class CachedEvent
        {
            /// <summary>
            /// EvCode lets the join replay skip events 202 and 203 in voice rooms.
            /// </summary>
            public byte EvCode;
            public int Sender;
            public byte[] RawBody;   // full event incl. sender(254)
        }
        private class VActor
        {
            /// <summary>
            /// ActorNr is unique within its room; Session links back, so events and removals can
            /// reach the client.
            /// </summary>
            public int ActorNr;
            public ClientSession Session;
            /// <summary>
            /// Each actor's property hashtable; ghost takeover hands this same instance to the new
            /// actor.
            /// </summary>
            public Hashtable Props = new Hashtable();
        }
    }
}

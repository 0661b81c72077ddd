/*
 * Moves the game's networking onto a Steam-based transport and keeps Photon Voice working over it,
 * using a BepInEx plugin. ModConfig binds the settings once. It then answers role and
 * connection-target questions by combining config values with the current Steam lobby, which it
 * reads through a reflected field. Awake must run ModConfig.Initialize before anything reads
 * settings. It then registers a voice serializer, starts a background UDP pump thread and applies
 * every Harmony-attributed class in the assembly. Each frame, Update pumps the transport and runs
 * throttled voice ticks; the diagnostic tick resolves the reflection handles that the resend and
 * open-mic ticks reuse, so it runs first.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using RepoSteamTransport.Transport;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Photon.Voice.PUN;
using Photon.Voice;
using System.Reflection;

namespace RepoSteamTransport
{
    // ---------------------------------------------------------------- config
    public static class ModConfig
    {
        /// <summary>
        /// All ConfigEntry fields stay null until Initialize runs, which is why every reader uses
        /// ?. with a fallback default.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// IsHostRole trims and lowercases this value, so case and spaces do not matter, and any
        /// value other than host or client acts as Auto.
        /// </summary>
        public static ConfigEntry<string> Role;          // "Auto" | "Host" | "Client"
        /// <summary>
        /// ResolveHostSteamId uses this value only when it parses as a non-zero ulong; otherwise it
        /// falls back to the lobby owner.
        /// </summary>
        public static ConfigEntry<string> HostSteamId;   // SteamId64 of host (Client role / Auto fallback)
        /// <summary>
        /// ResolveTargetAddress returns this value verbatim after trimming, ahead of every other
        /// source.
        /// </summary>
        public static ConfigEntry<string> HostAddress;  // direct UDP host ip (empty = Steam relay)
        public static ConfigEntry<bool> ZeroTierAuto;   // fallback step 2: ZeroTier IP from the lobby
        public static ConfigEntry<bool> ForceVoiceTransmit;
        public static ConfigEntry<bool> PhotonCompat;
        public static ConfigEntry<bool> Verbose;
        public static ConfigEntry<int> VirtualPort;
        public static ConfigEntry<string> LanDiscoveryAddress;

        private static ConfigFile _file;
        /// <summary>
        /// Handle to SteamLobbyManager's currentLobby field, found by name with both public and
        /// non-public instance flags; when it is null, TryGetLobby always reports no lobby.
        /// </summary>
        private static System.Reflection.FieldInfo _currentLobbyField;

        public static void Initialize(ConfigFile file)
        {
            _file = file;
            Enabled = file.Bind("General", "Enabled", true, "Master switch for the Steam SDR transport.");
            Role = file.Bind("General", "Role", "Auto",
                "Auto (resolve from Steam lobby) | Host | Client");
            HostSteamId = file.Bind("General", "HostSteamId", "",
                "SteamId64 of the host when Role=Client (or Auto fallback).");
            HostAddress = file.Bind("General", "HostAddress", "",
                "Direct host IP (e.g. 127.0.0.1 for a local two-instance test, or a LAN IP). Uses plain UDP instead of Steam relay.");
            ZeroTierAuto = file.Bind("General", "ZeroTierAuto", true,
                "Fallback step 2/3 of the connection ladder: try the host's ZeroTier IP published in the Steam lobby (direct UDP tunnel) before the Steam relay. The ladder: Steam P2P (LAN direct) → ZeroTier → Steam relay.");
            ForceVoiceTransmit = file.Bind("General", "ForceVoiceTransmit", false,
                "When true: open microphone (always transmit in a room, ignoring PushToTalk/mute). When false: REPO's native voice logic (Push to Talk setting in game options works normally).");
            PhotonCompat = file.Bind("General", "PhotonCompat", true,
                "Photon compatibility shim (merged from Self_Hosted_Photon): forces GpBinaryV16 serialization our virtual server is tuned for, blanks Photon cloud AppIds, overrides empty lobby Region to 'eu'. Keep enabled.");
            Verbose = file.Bind("General", "Verbose", false, "Detailed transport logging (every datagram, operation and voice event). Only enable for diagnostics — very spammy.");
            VirtualPort = file.Bind("General", "VirtualPort", 0, "SteamNetworkingSockets virtual port for the SDR session.");
            LanDiscoveryAddress = file.Bind("General", "LanDiscoveryAddress", "255.255.255.255", "The address the LAN discovery probe is sent to.");

            // The field is looked up once here, so each later lobby lookup is a single GetValue
            // call.
            _currentLobbyField = typeof(SteamLobbyManager).GetField(
                "currentLobby",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
        }

        /// <summary>The Steam lobby REPO is currently in.</summary>
        public static bool TryGetLobby(out Lobby lobby) 
        {
            // Assigned first so the out parameter is defined on every false path, including the
            // catch.
            lobby = default;
            try
            {
                var mgr = SteamLobbyManager.instance;
                if (mgr == null || _currentLobbyField == null) return false;
                // The unbox and any reflection exception are caught below and turn into false; a
                // lobby only counts when its Id is valid.
                lobby = (Lobby)_currentLobbyField.GetValue(mgr);
                return lobby.Id.IsValid;
            }
            catch { return false; }
        }

        /// <summary>
        /// Yields the lobby owner's raw SteamId64, or false with 0 when no lobby is resolvable;
        /// callers treat both as no owner known.
        /// </summary>
        private static bool TryGetCurrentLobby(out ulong ownerId)
        {
            ownerId = 0;
            if (!TryGetLobby(out var lobby)) return false;
            ownerId = lobby.Owner.Id.Value;
            return true;
        }

        /// <summary>Local IPv4 address of a running ZeroTier adapter, if any.</summary>
        public static string GetZeroTierIp()
        {
            try
            {
                // Returns the first IPv4 address of the first up adapter whose name or description
                // contains ZeroTier, in enumeration order; adapters with only IPv6 are skipped,
                // and any enumeration exception yields null.
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    var name = ni.Name + " " + ni.Description;
                    if (name.IndexOf("ZeroTier", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                        if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            return addr.Address.ToString();
                }
            }
            catch { }
            return null;
        }

        public static bool IsHostRole()
        {
            // A null Role entry is treated as Auto, so IsHostRole still works before Initialize.
            var role = (Role?.Value ?? "Auto").Trim().ToLowerInvariant();
            switch (role)
            {
                case "host": return true;
                case "client": return false;
                default:
                    // Auto: prefer the Steam lobby owner info.
                    if (TryGetCurrentLobby(out var owner))
                    {
                        // The local player is host only if they own the lobby; if reading the
                        // local SteamId throws, host is assumed.
                        try { return owner == SteamClient.SteamId.Value; } catch { return true; }
                    }
                    // No lobby resolvable (e.g. local two-instance test) -> host.
                    return true;
            }
        }

        public static ulong ResolveHostSteamId()
        {
            // Explicit config (a non-zero number) wins.
            var cfg = (HostSteamId?.Value ?? "").Trim();
            // Example: " 12345 " trims and parses to 12345 and wins; "", "0" or non-numeric text
            // falls through to the lobby owner.
            if (ulong.TryParse(cfg, out var parsed) && parsed != 0) return parsed;
            // Fall back to the Steam lobby owner.
            if (TryGetCurrentLobby(out var owner) && owner != 0) return owner;
            return 0;
        }

        /// <summary>Lobby-data key the host publishes its ZeroTier IP under.</summary>
        private const string ZtipLobbyKey = "ztip";

        /// <summary>ZeroTier host IP fallback, read from the lobby metadata published by the host.
        /// Returns null when nothing is available.</summary>
        public static string GetZeroTierFallbackIp()
        {
            // A null ZeroTierAuto entry counts as enabled; when it is disabled, the lobby is never
            // read.
            if (!(ZeroTierAuto?.Value ?? true)) return null;
            if (TryGetLobby(out var lobby) && lobby.Id.IsValid)
            {
                try
                {
                    // An empty value or an exception from GetData means the host published
                    // nothing, and null is returned.
                    var lobbyZ = lobby.GetData(ZtipLobbyKey);
                    if (!string.IsNullOrEmpty(lobbyZ)) return lobbyZ;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Address to connect to. Priority chain:
        /// 1) explicit HostAddress (direct UDP),
        /// 2) Steam lobby owner / HostSteamId → Steam SDR relay,
        /// 3) ZeroTier host IP from the lobby data → direct UDP over the tunnel,
        /// 4) "0" sentinel (no possible target).</summary>
        public static string ResolveTargetAddress()
        {
            var direct = (HostAddress?.Value ?? "").Trim();
            if (direct.Length > 0) return direct;
            // Trace: HostAddress empty, HostSteamId empty, lobby owner 42 gives "42"; with no
            // lobby and no ztip data, the chain ends at "0".
            var steam = ResolveHostSteamId();
            // The SteamId is returned as a decimal string, so one string carries either an IP or a
            // numeric SteamId.
            if (steam != 0) return steam.ToString();
            var zt = GetZeroTierFallbackIp();
            if (!string.IsNullOrEmpty(zt))
            {
                if (Plugin.Verbose) Plugin.Log?.LogInfo("[config] no SteamId available -> ZeroTier fallback: " + zt);
                return zt;
            }
            return "0";
        }
    }

    internal static class ObjectLetExtensions
    {
        /// <summary>
        /// Runs the action only for a non-null receiver, which lets reflection results be chained
        /// without explicit null checks.
        /// </summary>
        public static void Let<T>(this T obj, Action<T> action)
        {
            if (obj != null) action(obj);
        }
    }

    // ---------------------------------------------------------------- plugin

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "local.repoversteam.transport";
        public const string PluginName = "REPO Steam Transport";
        public const string PluginVersion = "1.1.0";
        /// <summary>
        /// Suffix built from the plugin assembly file's last write time; it is empty when the
        /// location is unavailable or reading it throws.
        /// </summary>
        private static string PluginBuildTag()
        {
            try
            {
                var path = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(path))
                    return string.Format(" build {0:yyyy-MM-dd HH:mm:ss}", System.IO.File.GetLastWriteTime(path));
            }
            catch { }
            return "";
        }

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        /// <summary>
        /// Read live on every access, so a config change applies immediately; false before
        /// Initialize.
        /// </summary>
        internal static bool Verbose => (ModConfig.Verbose?.Value ?? false);

        internal Harmony Harmony { get; private set; }

        /// <summary>
        /// Cached after VoiceInfoResendTick first finds it, so the method search runs only until it
        /// succeeds.
        /// </summary>
        private MethodInfo _sendVoiceInfoMethod;
        /// <summary>
        /// Start stamps lie far in the past so that the first throttle check normally passes.
        /// </summary>
        private int _voiceResendTick = -100000;

        // Voice diagnostics.
        private MethodInfo _remoteVoicesGetter;
        /// <summary>
        /// Private localVoices dictionary of VoiceClient, read through IDictionary because its
        /// generic type is not referenced here.
        /// </summary>
        private FieldInfo _localVoicesField;
        private int _voiceDiagTick = -100000;
        private PropertyInfo _pvcInstance;
        private PropertyInfo _voiceClientProp;
        private PropertyInfo _primaryRecorderGetter;

        private void Awake()
        {
            // Instance and Log are set first because ModConfig and later steps log through
            // Plugin.Log.
            Instance = this;
            Log = BepInEx.Logging.Logger.CreateLogSource(PluginGuid);
            // Must precede RegisterVoiceCustomTypes and the log hook, which both read Verbose.
            ModConfig.Initialize(Config);

            RegisterVoiceCustomTypes();

            // Forward Photon Voice library logs into BepInEx so we can see codec / room / client errors.
            Application.logMessageReceived += (msg, _, type) =>
            {
                // Forwards a message only when Verbose is on and it contains one of the voice
                // keywords; text is cut to 220 characters, and errors or exceptions are raised to
                // warnings.
                if (!Verbose || msg == null) return;
                if (msg.Contains("PhotonVoice") || msg.Contains("VoiceClient") || msg.Contains("Voice room")
                    || msg.Contains("Voice client") || msg.Contains("OnVoiceStateChanged")
                    || msg.Contains("FollowLeader") || msg.Contains("voice room") || msg.Contains("Recorder"))
                {
                    var tag = msg.Length > 220 ? msg.Substring(0, 220) : msg;
                    if (type == LogType.Error || type == LogType.Exception) Log?.LogWarning("[pv] " + tag); else Log?.LogInfo("[pv] " + tag);
                }
            };

            // Keep sim/network updating while the game window is unfocused.
            Application.runInBackground = true;

            // Dedicated UDP pump thread.
            var udpThread = new Thread(SdrFabric.PumpUdpLoop) { IsBackground = true, Name = "RepoSteamTransport udp" };
            // The thread is marked background so it does not keep the process alive, and it pumps
            // UDP independently of the frame rate.
            udpThread.Start();

            Harmony = new Harmony(PluginGuid);
            foreach (var t in System.Reflection.Assembly.GetExecutingAssembly().GetTypes())
            {
                // Only types that carry a Harmony attribute directly (inherit false) are patched,
                // each in its own try, so one failed patch does not stop the others.
                if (t.GetCustomAttributes(typeof(HarmonyAttribute), false).Length == 0) continue;
                try { Harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log?.LogError("[patch] FAILED to apply " + t.Name + ": " + e.Message); }
            }

            if (Verbose) Log.LogInfo(PluginName + " v" + PluginVersion + PluginBuildTag() + " loaded. Transport is Steam SDR; virtual LB server = in-process on host.");
        }

        private void Update()
        {
            // Keep running in the background and pump the transport every frame.
            if (!Application.runInBackground) Application.runInBackground = true;
            // Pump exceptions are swallowed, so a transport failure never skips the voice ticks in
            // the same frame.
            try { SdrFabric.Pump(); }
            catch (Exception e) { if (Verbose) Log?.LogWarning("[pump] update pump failed: " + e.Message); }

            // Order matters: the diagnostics tick resolves the reflection handles that the next
            // two ticks read.
            VoiceDiagnosticsTick();
            VoiceInfoResendTick();
            // Read live each frame, so toggling ForceVoiceTransmit takes effect immediately.
            if (ModConfig.ForceVoiceTransmit?.Value ?? false) ForceVoiceTransmitTick();
        }

        /// <summary>Open microphone: keeps the primary recorder transmitting (handles resolved by VoiceDiagnosticsTick).</summary>
        private void ForceVoiceTransmitTick()
        {
            try
            {
                // Until VoiceDiagnosticsTick has resolved the handles, they are null and nothing
                // happens.
                var pvc = _pvcInstance?.GetValue(null);
                var recorder = pvc == null ? null : _primaryRecorderGetter?.GetValue(pvc);
                // Sets TransmitEnabled to true every frame, which overrides push-to-talk and mute;
                // a missing property throws and is swallowed.
                recorder?.GetType().GetProperty("TransmitEnabled").SetValue(recorder, true);
            }
            catch { }
        }

        /// <summary>Periodically re-publishes the info of every local voice, throttled to every 10s.</summary>
        private void VoiceInfoResendTick()
        {
            try
            {
                // Example: last run at 20000 and now 25000 gives 5000, which is below 10000, so
                // the tick returns.
                if (Environment.TickCount - _voiceResendTick < 10000) return;
                // The stamp is updated before the lookups, so a tick that finds nothing still
                // waits the full 10s.
                _voiceResendTick = Environment.TickCount;
                if (_pvcInstance == null || _voiceClientProp == null || _localVoicesField == null) return;
                object pvc = _pvcInstance.GetValue(null);
                if (pvc == null) return;
                object vc = _voiceClientProp.GetValue(pvc);
                if (vc == null) return;
                var localDict = _localVoicesField.GetValue(vc) as System.Collections.IDictionary;
                if (localDict == null || localDict.Count == 0) return;

                // The method is searched on the base type of the first local voice, first by the
                // exact (bool, int[]) signature and then by name with two parameters.
                if (_sendVoiceInfoMethod == null)
                {
                    object probe = null;
                    foreach (var v in localDict.Values) { probe = v; break; }
                    var voiceBase = probe?.GetType().BaseType;
                    _sendVoiceInfoMethod = voiceBase?.GetMethod("sendVoiceInfoAndConfigFrame",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new[] { typeof(bool), typeof(int[]) }, null);
                    if (_sendVoiceInfoMethod == null && voiceBase != null)
                    {
                        foreach (var m in voiceBase.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                        {
                            if (m.Name == "sendVoiceInfoAndConfigFrame" && m.GetParameters().Length == 2) { _sendVoiceInfoMethod = m; break; }
                        }
                    }
                }
                if (_sendVoiceInfoMethod == null) return;

                foreach (var v in localDict.Values)
                    _sendVoiceInfoMethod.Invoke(v, new object[] { false, null });

                if (Verbose) Log?.LogInfo($"[voice-resend] re-published voice info for {localDict.Count} local voice(s)");
            }
            catch { }
        }

        private void VoiceDiagnosticsTick()
        {
            try
            {
                // Runs at most every 15s, and only this tick resolves the shared reflection
                // handles.
                if (Environment.TickCount - _voiceDiagTick < 15000) return;
                _voiceDiagTick = Environment.TickCount;

                // Resolve reflection handles once.
                if (_pvcInstance == null)
                {
                    var pvcType = typeof(Photon.Voice.PUN.PunVoiceClient);
                    _pvcInstance = pvcType.GetProperty("ExistingInstance",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    _voiceClientProp = pvcType.GetProperty("VoiceClient",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    var vcType = typeof(Photon.Voice.VoiceClient);
                    _remoteVoicesGetter = vcType.GetProperty("RemoteVoiceInfos",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)?.GetMethod;
                    _localVoicesField = vcType.GetField("localVoices",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                    _primaryRecorderGetter = pvcType.GetProperty("PrimaryRecorder",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                }
                // Without the instance and VoiceClient handles, there is nothing to inspect.
                if (_pvcInstance == null || _voiceClientProp == null) return;

                var pvc = _pvcInstance.GetValue(null);
                if (pvc == null) return;
                var vc = _voiceClientProp.GetValue(pvc);
                if (vc == null) return;

                // localVoices dictionary (private in VoiceClient), counted through the non-generic IDictionary.
                int localCount = -1;
                _localVoicesField?.GetValue(vc).Let(o =>
                {
                    if (o is System.Collections.IDictionary d) localCount = d.Count;
                });

                // RemoteVoiceInfos — public property returning Dictionary<int,RemoteVoiceInfo>; count via reflection.
                int remoteCount = -1;
                var remoteDict = _remoteVoicesGetter?.Invoke(vc, null);
                // IDictionary.Count is preferred; any other enumerable is counted by iterating it.
                if (remoteDict is System.Collections.IDictionary d2) remoteCount = d2.Count;
                else if (remoteDict is System.Collections.IEnumerable e)
                {
                    int c = 0; foreach (var _ in e) c++; remoteCount = c;
                }

                // Stays "?" when there is no recorder or reading TransmitEnabled throws.
                string transmit = "?";
                try
                {
                    var recorder = _primaryRecorderGetter?.GetValue(pvc);
                    if (recorder != null)
                        transmit = (bool)recorder.GetType().GetProperty("TransmitEnabled").GetValue(recorder) ? "True" : "False";
                }
                catch { }

                if (localCount >= 0 || remoteCount >= 0) if (Verbose) Log?.LogInfo($"[voice-diag] localVoices={localCount} remoteVoices={remoteCount} transmit={transmit}");
            }
            catch { }
        }

        /// <summary>Registers ByteArraySlice as a Photon custom type so voice user data can be serialized.</summary>
        private void RegisterVoiceCustomTypes()
        {
            try
            {
                // Try the free type codes 0x44..0x4F; register the byte-array serializer first,
                // then the stream serializer on the same code.
                var sliceType = typeof(ByteArraySlice);
                // The first code where both registrations succeed wins; if 0x44 is refused, 0x45
                // is tried, up to 0x4F.
                for (byte typeCode = 0x44; typeCode < 0x50; typeCode++)
                {
                    // Byte-array signature.
                    bool okValue = Protocol.TryRegisterType(sliceType, typeCode,
                        obj =>
                        {
                            var s = (ByteArraySlice)obj;
                            // Copies exactly Count bytes from Offset, so only the slice, not the
                            // whole backing buffer, is serialized; deserializing returns a plain
                            // byte[].
                            var copy = new byte[s.Count];
                            Buffer.BlockCopy(s.Buffer, s.Offset, copy, 0, s.Count);
                            return copy;
                        },
                        buffer => buffer);
                    if (okValue)
                    {
                        // Stream signature.
                        bool okStream = Protocol.TryRegisterType(sliceType, typeCode,
                            (ExitGames.Client.Photon.StreamBuffer dout, object obj) =>
                            {
                                var s = (ByteArraySlice)obj;
                                dout.Write(s.Buffer, s.Offset, s.Count);
                                // Count is returned as a short, and the stream deserializer
                                // receives it as len.
                                return (short)s.Count;
                            },
                            (ExitGames.Client.Photon.StreamBuffer din, short len) =>
                            {
                                var buf = new byte[len];
                                var read = din.Read(buf, 0, len);
                                // On a short read, only the prefix actually read is returned, via
                                // a range copy.
                                return read == len ? buf : buf[..read];
                            });
                        if (okStream)
                        {
                            if (Verbose) Log.LogInfo($"[Voice] ByteArraySlice registered as custom serializer type 0x{typeCode:X2}");
                            return;
                        }
                    }
                }
                // Reached only when no code in the range accepted both registrations.
                if (Verbose) Log.LogWarning("[Voice] failed to register ByteArraySlice serializer (codes busy)");
            }
            catch (Exception e)
            {
                if (Verbose) Log.LogWarning("[Voice] ByteArraySlice registration failed: " + e.Message);
            }
        }

    }
}

using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Photon.Realtime;
using Photon.Voice.PUN;
using RepoSteamTransport;
using RepoSteamTransport.Transport;
using Steamworks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RepoSteamTransport.Tests
{
    /// <summary>Plays the loader's part once per run, as BepInEx does: Plugin created and Awake called in
    /// a game folder of its own with the config file; then frames: Update and each client's Service.</summary>
    /// <summary>Each test starts from the config file's settings.</summary>
    public abstract class TestBase
    {
        protected TestBase() => Game.Reset();
    }

    public static class Game
    {
        public const ulong HostId = 76561198000000001, ClientId = 76561198000000002;
        public static readonly Plugin Plugin;

        static Game()
        {
            var dir = Directory.CreateTempSubdirectory("repo-transport-").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", Plugin.PluginGuid + ".cfg"),
                "[General]\n# test settings\nLanDiscoveryAddress = 127.0.0.1\nZeroTierAuto = true\nVirtualPort = 9\n");
            Directory.SetCurrentDirectory(dir);
            SteamClient.Init(480);
            SteamClient.SteamId = HostId;
            Plugin = new Plugin();
            Call("Awake");
        }

        /// <summary>The settings of the config file, signed in as the host, in no lobby.</summary>
        public static void Reset()
        {
            ModConfig.Enabled.Value = true;
            ModConfig.Role.Value = "Auto";
            ModConfig.HostSteamId.Value = "";
            ModConfig.HostAddress.Value = "";
            ModConfig.PhotonCompat.Value = true;
            ModConfig.ForceVoiceTransmit.Value = false;
            ModConfig.Verbose.Value = false;
            ModConfig.ZeroTierAuto.Value = true;
            SteamClient.SteamId = HostId;
            SteamLobbyManager.instance = null;
            SdrFabric.HostSteamId = HostId; // a relay connect as a client overwrites it
        }

        public static void Call(string method) =>
            typeof(Plugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Plugin, null);

        /// <summary>Runs frames (Update, then each client's or voice client's Service) until the condition holds; false on timeout.</summary>
        public static bool Frames(Func<bool> until, int timeoutMs, params object[] clients)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                Call("Update");
                foreach (var c in clients)
                    if (c is PunVoiceClient voice) voice.Service(); else ((LoadBalancingClient)c).Service();
                if (until()) return true;
                Thread.Sleep(15);
            }
            return false;
        }

        /// <summary>Connects a client with the given settings and joins the room; true once joined.</summary>
        public static bool Join(LoadBalancingClient client, string room, AppSettings settings = null, params object[] others)
        {
            client.JoinRoom(room);
            if (!client.ConnectUsingSettings(settings ?? new AppSettings())) return false;
            var all = new object[others.Length + 1];
            all[0] = client; others.CopyTo(all, 1);
            return Frames(() => client.State == ClientState.Joined, 8000, all);
        }

        /// <summary>The host's client joined "room" through loopback; the settings are then a client's.</summary>
        public static LoadBalancingClient Host()
        {
            ModConfig.Role.Value = "Host";
            var host = new LoadBalancingClient();
            Assert.True(Join(host, "room"));
            ModConfig.Role.Value = "Client";
            return host;
        }

        /// <summary>The host, and a client by address (HostAddress 127.0.0.1, plain UDP) joined as actor 2.</summary>
        public static (LoadBalancingClient host, LoadBalancingClient client) HostAndUdpClient()
        {
            var host = Host();
            ModConfig.HostAddress.Value = "127.0.0.1";
            var client = new LoadBalancingClient();
            Assert.True(Join(client, "room", null, host));
            return (host, client);
        }

        public static void Leave(params LoadBalancingClient[] clients)
        {
            foreach (var c in clients) c.Disconnect();
            Frames(() => false, 100, clients);
        }

        /// <summary>What the plug-in logs (to standard output) while the body runs.</summary>
        public static string Log(Action body)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(writer));
            try { body(); }
            finally { Console.SetOut(old); }
            return writer.ToString();
        }

        /// <summary>Moves a throttle's last tick back, so its next frame runs it.</summary>
        public static void Expire(Type type, object target, string tickField, int periodMs) =>
            type.GetField(tickField, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
                .SetValue(target, Environment.TickCount - periodMs - 1);
    }
}

using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using RepoSteamTransport.Transport;

namespace RepoSteamTransport
{
    // ---------------------------------------------------------------- connect patch

    /// <summary>Hands the transport to Photon: every client (the game's and the voice client) connects
    /// through ConnectUsingSettings, which is pointed at the virtual server over the sdr:// socket.</summary>
    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.ConnectUsingSettings))]
    internal static class ConnectUsingSettingsPatch
    {
        private static void Prefix(LoadBalancingClient __instance, AppSettings __0)
        {
            // A null Enabled or PhotonCompat entry counts as true, so the rewrite still applies.
            if (!(ModConfig.Enabled?.Value ?? true)) return;
            var peer = __instance.LoadBalancingPeer;
            peer.SocketImplementationConfig[ConnectionProtocol.Udp] = typeof(SteamSdrSocket);

            __0.UseNameServer = false;
            __0.Protocol = ConnectionProtocol.Udp;
            __0.Port = 7777;
            __0.Server = ModConfig.IsHostRole() ? "sdr://loopback" : "sdr://" + ModConfig.ResolveTargetAddress();

            if (ModConfig.PhotonCompat?.Value ?? true)
            {
                peer.SerializationProtocolType = SerializationProtocol.GpBinaryV16;
                __0.AppIdRealtime = "";
                __0.AppIdVoice = "";
                if (string.IsNullOrEmpty(__0.FixedRegion)) __0.FixedRegion = "eu";
            }
            // Configure runs after the compat block so that VirtualServer gets the protocol the
            // peer will actually use.
            VirtualServer.Configure(peer.SerializationProtocolType);
            if (Plugin.Verbose) Plugin.Log.LogInfo($"[patch] ConnectUsingSettings -> {__0.Server}:{__0.Port} ({peer.SerializationProtocolType})");
        }
    }
}

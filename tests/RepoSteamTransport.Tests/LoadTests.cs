/*
 * Checks what plugin load leaves in place: config values read from file, ByteArraySlice registered
 * as a Protocol16 custom type, and the plugin's Harmony patch on ConnectUsingSettings.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using Xunit;

namespace RepoSteamTransport.Tests
{
    public class LoadTests : TestBase
    {
        // Job 1 (Load): Awake read the config file, registered ByteArraySlice and applied the patch.
        // (Update pumping SdrFabric carries every other test.)
        [Fact]
        public void AwakeReadsTheConfigRegistersByteArraySliceAndAppliesThePatch()
        {
            Assert.Equal(("127.0.0.1", 9, true), (ModConfig.LanDiscoveryAddress.Value, ModConfig.VirtualPort.Value, ModConfig.ZeroTierAuto.Value));

            var stream = new StreamBuffer();
            // Offset 1 and count 2 over {1,2,3,4} must serialize only the slice, so the round trip
            // shows the registered serializer honours both.
            new Protocol16().Serialize(stream, new ByteArraySlice(new byte[] { 1, 2, 3, 4 }, 1, 2), true);
            var bytes = stream.ToArray();
            Assert.Equal(99, bytes[0]);
            Assert.InRange(bytes[1], 0x44, 0x4F);
            stream.Position = 0;
            // The type byte read first is handed to Deserialize, which must rebuild a plain byte
            // array holding just {2, 3}.
            Assert.Equal(new byte[] { 2, 3 }, new Protocol16().Deserialize(stream, (byte)stream.ReadByte()));

            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(LoadBalancingClient), nameof(LoadBalancingClient.ConnectUsingSettings)));
            // The plugin's GUID must appear among the owners of the patches on
            // ConnectUsingSettings.
            Assert.Contains(Plugin.PluginGuid, patches.Owners);
        }
    }
}

/*
 * Checks one plug-in start: the Harmony patch count, prefab and bundle loading, the config file
 * written to the session's own folder, and the components added to the plug-in object.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CarVehicleMod.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void Start_BindsConfig_AppliesPatches_ScansBundles_AddsComponents()
        {
            using var s = new Session();

            Assert.Contains("Harmony summary: 43 patched, 0 skipped.", s.Log);
            Assert.Contains("Loaded prefab 'HumveeRoot' from bundle.", s.Log);
            // the scan runs once a process (the garage keeps its list from world to world)
            Assert.Equal(8, HmmwvMod.HumveeGarage.VehicleDefs.Count(d => d.IsLoaded));
            Assert.Contains("CarVehicleMod loaded. F1 = garage", s.Log);
            // Session copies the built plug-in folder to a fresh temp directory, so this cfg is
            // the one written by this run, holding the default smoke key J.
            Assert.Contains("SmokeKey = J", File.ReadAllText(Path.Combine(s.Folder, "config", "com.example.carvehiclemod.cfg")));
            foreach (string c in new[] { "HumveeMultiplayer", "HumveeSpawner", "HumveeModHud", "HumveeGarageMenu", "VehiclePlacement", "HumveeWorldHooks" })
                Assert.NotNull(s.Host.Plugin.GetComponent(c));
        }
    }
}

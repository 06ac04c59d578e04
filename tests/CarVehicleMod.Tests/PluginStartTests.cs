using System.IO;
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
            Assert.Contains("Garage loaded vehicle 'M3A3 Bradley'", s.Log);
            Assert.Contains("CarVehicleMod loaded. F1 = garage", s.Log);
            Assert.Contains("SmokeKey = J", File.ReadAllText(Path.Combine(s.Folder, "config", "com.example.carvehiclemod.cfg")));
            foreach (string c in new[] { "HumveeMultiplayer", "HumveeSpawner", "HumveeModHud", "HumveeGarageMenu", "VehiclePlacement", "HumveeWorldHooks" })
                Assert.NotNull(s.Host.Plugin.GetComponent(c));
        }
    }
}

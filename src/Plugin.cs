/*
 * Entry point that sets up the mod when the plugin loads. Awake binds the smoke-grenade key and
 * applies all Harmony patches. It then loads assets and scans the garage, each step in its own try
 * so a failure is logged and the rest still runs. Next it adds the multiplayer, spawner, HUD,
 * garage menu, placement and world-hook components to the plugin's GameObject. On quit and on
 * destroy, active trunks are saved; destroy also removes this plugin's patches. Static helpers
 * read, label and rebind the smoke key for the gunner HUD.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.example.carvehiclemod";
        public const string PluginName = "CarVehicleMod";
        public const string PluginVersion = "1.0.0";

        internal static new BepInEx.Logging.ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        internal static ConfigEntry<KeyboardShortcut> LavAdSmokeKey { get; private set; }

        private void Awake()
        {
            Log = Logger;
            // Default key is J; the binding is stored under the LAV-AD section of the plugin
            // config.
            LavAdSmokeKey = Config.Bind("LAV-AD", "SmokeKey", new KeyboardShortcut(KeyCode.J),
                "LAV-AD smoke grenades (gunner only). 10 cans, 20s cooldown, 15s white cloud. Click SMOKE on the HUD to rebind.");
            Log.LogInfo($"Starting {PluginName} v{PluginVersion} from {Info.Location}");

            try
            {
                _harmony = new Harmony(PluginGuid);
                // Patching runs before asset loading, and a patch failure does not stop the later
                // steps.
                HumveeHarmonyBootstrap.ApplyAll(_harmony, typeof(Plugin).Assembly);
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Harmony patch failed: {ex}");
            }

            try
            {
                HumveeAssets.Initialize(Info.Location);
                GunRoundAssets.Initialize();
                GunnerAudio.Initialize();
            }
            catch (System.Exception ex)
            {
                Log.LogError($"Asset init failed: {ex}");
            }

            try
            {
                HumveeGarage.EnsureScanned();
            }
            catch (System.Exception ex)
            {
                Log.LogWarning("Garage scan: " + ex.Message);
            }

            gameObject.AddComponent<HumveeMultiplayer>();
            gameObject.AddComponent<HumveeSpawner>();
            gameObject.AddComponent<HumveeModHud>();
            gameObject.AddComponent<HumveeGarageMenu>();
            gameObject.AddComponent<VehiclePlacement>();
            gameObject.AddComponent<HumveeWorldHooks>();

            // IsReady is logged only; the components above are added whether or not the model
            // loaded.
            if (HumveeAssets.IsReady)
                Log.LogInfo("CarVehicleMod loaded. F1 = garage (SPAWN click), F3 = clean debris.");
            else
                Log.LogError("CarVehicleMod loaded but vehicle model failed to load — check BepInEx log.");
        }

        private void OnApplicationQuit()
        {
            HumveeSeating.ReleaseOnLogout();
            // Save errors are swallowed so shutdown continues.
            try { HumveeTrunk.SaveAllActive(); } catch { }
        }

        private void OnDestroy()
        {
            try { HumveeTrunk.SaveAllActive(); } catch { }
            _harmony?.UnpatchSelf();
        }

        internal static bool SmokeGrenadePressed()
        {
            // Returns false while the HUD is rebinding, so the key press used to pick a new key
            // does not also fire a grenade.
            if (LavAdGunnerHud.IsRebindingSmoke)
                return false;
            var binding = LavAdSmokeKey;
            // G is used only when the binding is null, which happens before Awake has run.
            return binding == null ? Input.GetKeyDown(KeyCode.G) : binding.Value.IsDown();
        }

        internal static string SmokeGrenadeKeyLabel()
        {
            var binding = LavAdSmokeKey;
            // Only the main key is shown; any modifiers in the shortcut are left out of the label.
            return binding == null ? "G" : binding.Value.MainKey.ToString();
        }

        internal static void SetSmokeGrenadeKey(KeyCode key)
        {
            if (key == KeyCode.None)
                return;
            if (LavAdSmokeKey == null)
                return;
            // Replaces the shortcut with a single key and no modifiers, then saves the config file
            // at once so the new key persists.
            LavAdSmokeKey.Value = new KeyboardShortcut(key);
            LavAdSmokeKey.ConfigFile.Save();
        }
    }
}

/*
 * Keeps a fixed-size list of vehicle types found as asset bundles in the plugin folder, plus a
 * list of the vehicles this client has spawned. The first read of the type list triggers a single
 * scan. The scan fills the list in a set order: the HMMWV bundle, subfolders, loose bundle files,
 * placeholder entries for foreign DLLs, and then blank padding up to the cap. TryResolvePrefab
 * finds a type by pack id and reloads it from disk when its entry has no prefab. The slot and
 * net-id helpers pack a player id and a slot index into one long, and NextFreeSlot reads the live
 * spawn list to pick the lowest free slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeGarage
    {
        /// <summary>
        /// This caps the type list, and it also bounds slot indices: slots wrap modulo this value
        /// and NextFreeSlot only searches 0..19.
        /// </summary>
        internal const int MaxVehicleTypes = 20;
        internal const int MaxSpawnedVehicles = 20;
        /// <summary>
        /// A net id is playerId * 100 + slot. For example, player 7 with slot 3 gives 703.
        /// </summary>
        private const long SlotIdBase = 100L;

        private static readonly List<HumveeVehicleDef> Defs =
            new List<HumveeVehicleDef>(MaxVehicleTypes);
        private static readonly List<GameObject> LocalSpawns =
            new List<GameObject>(MaxSpawnedVehicles);
        /// <summary>
        /// This is set before the first scan runs, so the automatic scan happens once per process.
        /// A later refresh has to call Rescan directly.
        /// </summary>
        private static bool _scanned;
        private static int _selectedIndex = -1;

        internal static IReadOnlyList<HumveeVehicleDef> VehicleDefs
        {
            get { EnsureScanned(); return Defs; }
        }

        internal static int SelectedIndex
        {
            get { return _selectedIndex; }
            // The setter scans first so that the clamp uses the real count. With 20 types, a value
            // of 25 becomes 19, and any negative value clears the selection to -1.
            set
            {
                EnsureScanned();
                if (Defs.Count == 0) { _selectedIndex = -1; return; }
                if (value < 0) { _selectedIndex = -1; return; }
                _selectedIndex = Mathf.Clamp(value, 0, Defs.Count - 1);
            }
        }

        internal static bool HasSelection
        {
            // This does not trigger a scan. Before the first scan the list is empty, so it reports
            // false.
            get { return _selectedIndex >= 0 && _selectedIndex < Defs.Count; }
        }

        internal static HumveeVehicleDef SelectedDef
        {
            get
            {
                EnsureScanned();
                if (!HasSelection) return null;
                return Defs[_selectedIndex];
            }
        }

        internal static int LocalSpawnCount
        {
            // Destroyed objects are pruned first, so the count only includes vehicles still in the
            // world.
            get { PruneDestroyed(); return LocalSpawns.Count; }
        }

        internal static void EnsureScanned()
        {
            if (_scanned) return;
            _scanned = true;
            Rescan();
        }

        /// <summary>Find prefab by pack id — from scanned defs or bundle file fallback.</summary>
        internal static bool TryResolvePrefab(string defId, out GameObject prefab, out string displayName)
        {
            prefab = null;
            displayName = null;

            // The id is normalised first, so every later comparison and the bundle path lookup use
            // the same form of the pack id.
            string id = HumveeSounds.NormalizeVehicleId(defId);
            if (IsRetiredVehicleId(id)) return false;

            EnsureScanned();

            foreach (HumveeVehicleDef def in Defs)
            {
                if (def == null || !HumveeSounds.SamePack(def.Id, id)) continue;
                // Only the first matching entry is checked. If it has no prefab, the loop exits to
                // the disk reload below instead of looking further.
                if (def.Prefab == null) break; // stale broken entry — reload from disk
                prefab = def.Prefab;
                displayName = def.DisplayName;
                return true;
            }

            string bundlePath = HumveeAssets.ResolveBundlePath(HumveeAssets.PluginFolderPath, id);
            if (!string.IsNullOrEmpty(bundlePath) && File.Exists(bundlePath))
            {
                // Prefab-less entries for this pack are removed before reloading, so the new load
                // is not blocked and no stale copy stays in the list.
                Defs.RemoveAll(d => d != null && HumveeSounds.SamePack(d.Id, id) && d.Prefab == null);
                // When the list is full, a broken placeholder is evicted to make room. For
                // example, with 20 entries where index 12 is a DLL placeholder, index 12 is
                // removed before the bundle is added.
                if (Defs.Count >= MaxVehicleTypes)
                {
                    int replaceIdx = Defs.FindIndex(d => d != null && d.IsBroken && d.Prefab == null);
                    if (replaceIdx >= 0) Defs.RemoveAt(replaceIdx);
                }
                TryAddBundle(bundlePath, ResolveDisplayName(id));
                // TryAddBundle reports nothing back, so the list is searched again to see whether
                // the load produced a usable prefab.
                foreach (HumveeVehicleDef def in Defs)
                {
                    if (def == null || !HumveeSounds.SamePack(def.Id, id)) continue;
                    if (def.Prefab == null) continue;
                    prefab = def.Prefab;
                    displayName = def.DisplayName;
                    return true;
                }
            }

            // HMMWV always manual-loads, even when scanned entries are all slot holders.
            if (id == "humvee" && HumveeAssets.GetPrefab() != null)
            {
                prefab = HumveeAssets.GetPrefab();
                displayName = "HMMWV M998";
                return true;
            }

            return false;
        }

        internal static void Rescan()
        {
            // Clearing also resets the selection, because old indices no longer refer to the same
            // entries.
            Defs.Clear();
            _selectedIndex = -1;

            string folder = HumveeAssets.PluginFolderPath;
            // With no plugin folder, the list holds only the built-in HMMWV, and only if
            // HumveeAssets already has its prefab.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                AddFallbackHumvee();
                return;
            }

            // The HMMWV bundle is tried first, so it sits at index 0 whenever it loads.
            TryAddBundle(HumveeAssets.ResolveBundlePath(folder, "humvee"), "HMMWV M998");

            foreach (string sub in Directory.GetDirectories(folder))
            {
                if (Defs.Count >= MaxVehicleTypes) break;
                string name = Path.GetFileName(sub);
                if (string.IsNullOrEmpty(name)) continue;
                // Folders that hold sound packs or saves are not vehicle packs.
                if (string.Equals(name, "sounds", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, "saves", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.EndsWith("_sounds", StringComparison.OrdinalIgnoreCase)) continue;
                if (IsRetiredVehicleId(name)) continue;

                string id = HumveeSounds.NormalizeVehicleId(name);
                // A folder whose id normalises to "humvee" is skipped once the HMMWV is already
                // loaded.
                if (string.Equals(id, "humvee", StringComparison.OrdinalIgnoreCase))
                {
                    if (Defs.Exists(d => d.Id == "humvee" && d.IsLoaded)) continue;
                }

                if (Defs.Exists(d => d != null && HumveeSounds.SamePack(d.Id, id) && d.IsLoaded))
                    continue;

                string bundlePath = HumveeAssets.ResolveBundlePath(folder, id);
                TryAddBundle(bundlePath, ResolveDisplayName(id));
            }

            foreach (string file in Directory.GetFiles(folder))
            {
                if (Defs.Count >= MaxVehicleTypes) break;
                string fileName = Path.GetFileName(file);
                // A file named exactly "humvee" was already handled as the first bundle.
                if (string.Equals(fileName, "humvee", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) continue;
                if (fileName.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)) continue;

                string ext = Path.GetExtension(fileName);
                // Only files with no extension, ".bundle" or ".assets" get through. For example,
                // "mxt.bundle" and a bare "mxt" are kept, while "notes.md" and "data.xml" are
                // skipped.
                if (!string.IsNullOrEmpty(ext)
                    && !ext.Equals(".bundle", StringComparison.OrdinalIgnoreCase)
                    && !ext.Equals(".assets", StringComparison.OrdinalIgnoreCase))
                    continue;

                string stem = Path.GetFileNameWithoutExtension(fileName);
                string stemId = HumveeSounds.NormalizeVehicleId(stem);
                if (IsRetiredVehicleId(stemId)) continue;
                if (Defs.Exists(d => d != null && HumveeSounds.SamePack(d.Id, stemId) && d.IsLoaded))
                    continue;

                TryAddBundle(file, ResolveDisplayName(stemId));
            }

            // Each remaining DLL becomes a prefab-less, broken entry that shows its upper-cased
            // name. TryAddBundle may evict these entries later to make room.
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                if (Defs.Count >= MaxVehicleTypes) break;
                string name = Path.GetFileNameWithoutExtension(file);
                if (ShouldSkipDllName(name)) continue;
                if (Defs.Exists(d => string.Equals(d.Id, name, StringComparison.OrdinalIgnoreCase))) continue;
                Defs.Add(new HumveeVehicleDef
                {
                    Id = name.ToLowerInvariant(),
                    DisplayName = ResolveDisplayName(name, name.ToUpperInvariant()),
                    Prefab = null,
                    IsBroken = true
                });
            }

            // The list is padded with blank broken entries until it has exactly MaxVehicleTypes
            // items, so a type's position stays a fixed slot index.
            while (Defs.Count < MaxVehicleTypes)
            {
                Defs.Add(new HumveeVehicleDef
                {
                    Id = string.Format("empty_{0}", Defs.Count),
                    DisplayName = "",
                    Prefab = null,
                    IsBroken = true
                });
            }

            if (Defs.Count == 0) AddFallbackHumvee();

            // If nothing loaded, the blank placeholders are dropped, the built-in HMMWV is added,
            // and the list is padded again. For example, an empty folder gives 20 blanks, which
            // become the HMMWV plus 19 blanks.
            if (Defs.Count == 0 || Defs.TrueForAll(d => d.IsBroken && !d.IsLoaded))
            {
                Defs.RemoveAll(d => d.IsBroken && string.IsNullOrEmpty(d.DisplayName));
                AddFallbackHumvee();
                while (Defs.Count < MaxVehicleTypes)
                {
                    Defs.Add(new HumveeVehicleDef
                    {
                        Id = string.Format("empty_{0}", Defs.Count),
                        DisplayName = "",
                        Prefab = null,
                        IsBroken = true
                    });
                }
            }

            Plugin.Log.LogInfo(string.Format("Garage: {0} vehicle type(s) available.", Defs.Count));
        }

        /// <summary>
        /// This filters out DLLs that belong to the mod itself, the runtime, the mod loader and
        /// common dependency libraries, so they never show up as vehicle placeholders.
        /// </summary>
        private static bool ShouldSkipDllName(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            string lower = name.ToLowerInvariant();
            if (lower == "carvehiclemod" || lower == "hmmwvmod") return true;
            if (lower.StartsWith("system.")) return true;
            if (lower.StartsWith("microsoft.")) return true;
            if (lower.StartsWith("unity.")) return true;
            if (lower.Contains("harmony") || lower.Contains("bepinex")) return true;
            if (lower.StartsWith("0harmony")) return true;
            if (lower.Contains("memory") || lower.Contains("buffers") || lower.Contains("unsafe") || lower.Contains("vectors"))
                return true;
            if (IsRetiredVehicleId(lower)) return true;
            return false;
        }

        /// <summary>
        /// Known vehicle configs are matched first, then HMMWV aliases, then the caller's fallback,
        /// then the upper-cased id. "HMMWV M998" is used only when the id is empty. For example,
        /// "xyz" with no fallback gives "XYZ".
        /// </summary>
        internal static string ResolveDisplayName(string vehicleId, string fallback = null)
        {
            string id = HumveeSounds.NormalizeVehicleId(vehicleId);
            if (CougarConfig.IsCougar(id)) return "Cougar H";
            if (M1117Config.IsM1117(id)) return "M1117 Guardian";
            if (MtvRConfig.IsMtvR(id)) return "MTVR MK23";
            if (MxtConfig.IsMxt(id)) return "MXT-MV";
            if (LavAdConfig.IsLavAd(id)) return "LAV-AD";
            if (M1A2Config.IsM1A2(id)) return "M1A2 Abrams";
            if (M3A3Config.IsM3A3(id)) return "M3A3 Bradley";
            if (C130Config.IsC130(id)) return "C-130 Hercules";
            if (id == "humvee" || id == "hmmwv" || id == "m998") return "HMMWV M998";
            if (!string.IsNullOrEmpty(fallback)) return fallback;
            if (!string.IsNullOrEmpty(id)) return id.ToUpperInvariant();
            return "HMMWV M998";
        }

        /// <summary>Bundle stems no longer shipped — never auto-spawn or offer in scan.</summary>
        private static bool IsRetiredVehicleId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            string lower = id.ToLowerInvariant();
            if (lower.StartsWith("ch-53") || lower.StartsWith("ch53")
                || lower.StartsWith("ch-47") || lower.StartsWith("ch47")
                || lower.Contains("helicopter") || lower.Contains("stallion")
                || lower.Contains("chinook") || lower == "m1200" || lower.StartsWith("m1200"))
                return true;
            if (lower == "c-130" || lower == "c130" || lower == "c_130" || lower == "c130j"
                || lower == "hercules" || lower == "m1a2_ambrams" || lower == "m1a2"
                || lower == "abrams" || lower == "m1a2abrams")
                return true;
            return lower == "m939root" || lower == "m939" || lower == "m35a2root"
                || lower == "m35a2" || lower == "m35";
        }

        private static void AddFallbackHumvee()
        {
            // Nothing is added when HumveeAssets has no prefab, so callers can end up with an
            // empty list.
            GameObject prefab = HumveeAssets.GetPrefab();
            if (prefab == null) return;
            Defs.Add(new HumveeVehicleDef
            {
                Id = "humvee",
                DisplayName = "HMMWV M998",
                Prefab = prefab
            });
        }

        private static void TryAddBundle(string path, string displayName)
        {
            // When the list is full, the first broken prefab-less entry is evicted. If there is no
            // such entry, the bundle is not added.
            if (Defs.Count >= MaxVehicleTypes)
            {
                int replaceIdx = Defs.FindIndex(d => d != null && d.IsBroken && d.Prefab == null);
                if (replaceIdx >= 0) Defs.RemoveAt(replaceIdx);
                else return;
            }

            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;

            string stem = Path.GetFileNameWithoutExtension(path);
            string id = HumveeSounds.NormalizeVehicleId(stem);
            // Both the raw file stem and the normalised id are checked, so a retired name is
            // rejected under either spelling.
            if (IsRetiredVehicleId(stem) || IsRetiredVehicleId(id)) return;
            // A pack that is already loaded is not added twice.
            if (Defs.Exists(d => d != null && HumveeSounds.SamePack(d.Id, id) && d.IsLoaded)) return;

            // The HMMWV reuses the prefab HumveeAssets already holds instead of opening its bundle
            // file a second time.
            if (id == "humvee" && HumveeAssets.GetPrefab() != null)
            {
                Defs.Add(new HumveeVehicleDef
                {
                    Id = "humvee",
                    DisplayName = string.IsNullOrEmpty(displayName) ? "HMMWV M998" : displayName,
                    Prefab = HumveeAssets.GetPrefab()
                });
                return;
            }

            try
            {
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null) return;
                GameObject prefab = null;
                // C-130 bundles try named prefabs first. Other bundles, and C-130 bundles where no
                // hint matches, take the first ".prefab" asset that loads.
                if (C130Config.IsC130(id))
                    prefab = LoadPreferredPrefab(bundle, "c130new", "C130new", "c130safety", "C130Safety");
                if (prefab == null)
                {
                    foreach (string asset in bundle.GetAllAssetNames())
                    {
                        if (asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase))
                        {
                            prefab = bundle.LoadAsset<GameObject>(asset);
                            if (prefab != null) break;
                        }
                    }
                }

                // Without a prefab, the bundle is unloaded so it does not stay in memory. A
                // successful bundle is left loaded because the prefab comes from it.
                if (prefab == null)
                {
                    bundle.Unload(false);
                    return;
                }

                // The prefab is prepared once here, before it is stored, so every later spawn
                // copies an already fixed template.
                MaterialShaderFixer.FixRecursive(prefab);
                if (C130Config.IsC130(id))
                    C130VehicleSetup.SanitizePaint(prefab);
                displayName = ResolveDisplayName(id, displayName);
                VehicleTextureOverride.Apply(prefab, id);
                HumveeAssets.SanitizePrefab(prefab);
                HumveeVisualUtil.EnableShadowsRecursive(prefab);

                // The entry is added only after every step has succeeded. An exception anywhere
                // above leaves the list unchanged and is only logged.
                Defs.Add(new HumveeVehicleDef
                {
                    Id = id,
                    DisplayName = string.IsNullOrEmpty(displayName) ? ResolveDisplayName(id) : displayName,
                    Prefab = prefab
                });
                Plugin.Log.LogInfo("Garage loaded vehicle '" + displayName + "' from " + path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Garage skip '" + path + "': " + ex.Message);
            }
        }

        private static GameObject LoadPreferredPrefab(AssetBundle bundle, params string[] hints)
        {
            if (bundle == null || hints == null) return null;
            string[] names = bundle.GetAllAssetNames();
            if (names == null) return null;
            // Hint order takes priority over asset order: every asset is checked against the first
            // hint before the second hint is tried. The match is a case-insensitive substring
            // match on the asset path.
            for (int h = 0; h < hints.Length; h++)
            {
                string hint = hints[h];
                if (string.IsNullOrEmpty(hint)) continue;
                string hintLower = hint.ToLowerInvariant();
                for (int i = 0; i < names.Length; i++)
                {
                    string asset = names[i];
                    if (asset == null) continue;
                    if (!asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!asset.ToLowerInvariant().Contains(hintLower)) continue;
                    GameObject go = bundle.LoadAsset<GameObject>(asset);
                    if (go != null)
                    {
                        Plugin.Log.LogInfo("C-130 prefab '" + go.name + "' from " + asset);
                        return go;
                    }
                }
            }
            return null;
        }

        internal static long MakeVehicleNetId(long playerId, int slot)
        {
            // Negative slots map to 0, and large slots wrap around. For example, player 7 with
            // slot 23 gives idx 3 and net id 703.
            int idx = slot < 0 ? 0 : slot % MaxVehicleTypes;
            return playerId * SlotIdBase + idx;
        }

        internal static int GetSlotFromNetId(long netId, long playerId)
        {
            // Player id 0 never owns a slot.
            if (playerId == 0L) return -1;
            // This is the current scheme: 703 / 100 = 7 matches player 7, and 703 % 100 gives slot
            // 3.
            if (netId / SlotIdBase == playerId)
            {
                int slot = (int)(netId % SlotIdBase);
                if (slot >= 0 && slot < MaxVehicleTypes) return slot;
            }
            // This is the older ten-based scheme, with slots 0..9. For example, net id 75 for
            // player 7 decodes as slot 5.
            if (netId / 10L == playerId)
            {
                int slot = (int)(netId % 10L);
                if (slot >= 0 && slot < 10) return slot;
            }
            return -1;
        }

        internal static bool IsLocalPlayerVehicle(long netId)
        {
            // With no local player, for example before the player is in the world, nothing counts
            // as the local player's vehicle.
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            return GetSlotFromNetId(netId, local.GetPlayerID()) >= 0;
        }

        internal static int NextFreeSlot(long playerId)
        {
            PruneDestroyed();
            HashSet<int> used = new HashSet<int>();
            // Used slots are read back from each spawn controller's OwnerId. A spawn with no
            // controller, or owned by another player, does not block a slot.
            foreach (GameObject go in LocalSpawns)
            {
                if (go == null) continue;
                HumveeVehicleController controller = go.GetComponent<HumveeVehicleController>();
                if (controller == null) continue;
                int slot = GetSlotFromNetId(controller.OwnerId, playerId);
                if (slot >= 0) used.Add(slot);
            }

            // The lowest free index is returned. For example, with slots {0, 1, 3} in use the
            // result is 2. The result is -1 when all 20 are taken.
            for (int i = 0; i < MaxVehicleTypes; i++)
            {
                if (!used.Contains(i)) return i;
            }
            return -1;
        }

        /// <summary>True if a live local spawn of this type is still in the world.</summary>
        internal static bool IsTypeSpawned(string defId)
        {
            if (string.IsNullOrEmpty(defId)) return false;
            PruneDestroyed();
            foreach (GameObject go in LocalSpawns)
            {
                if (go == null) continue;
                // The type is identified by the HumveeVehicleTag component. Spawns without one
                // never match.
                HumveeVehicleTag tag = go.GetComponent<HumveeVehicleTag>();
                if (tag != null && HumveeSounds.SamePack(tag.DefId, defId))
                    return true;
            }
            return false;
        }

        internal static void RegisterLocalSpawn(GameObject vehicle)
        {
            if (vehicle == null) return;
            // Pruning before adding keeps destroyed entries from building up, and the Contains
            // check makes repeated registration do nothing.
            PruneDestroyed();
            if (!LocalSpawns.Contains(vehicle)) LocalSpawns.Add(vehicle);
        }

        internal static void UnregisterLocalSpawn(GameObject vehicle)
        {
            if (vehicle == null) return;
            LocalSpawns.Remove(vehicle);
        }

        internal static void PruneDestroyed()
        {
            // Unity's overloaded equality treats destroyed objects as null, so this removes
            // vehicles destroyed anywhere without an explicit unregister.
            LocalSpawns.RemoveAll(go => go == null);
        }

        internal static IReadOnlyList<GameObject> GetLocalSpawns()
        {
            PruneDestroyed();
            // This returns the live internal list, so later registrations and prunes show up in a
            // reference the caller holds.
            return LocalSpawns;
        }

        /// <summary>First live local spawn of this def type (for stance / find).</summary>
        internal static GameObject FindLocalSpawnOfType(string defId)
        {
            PruneDestroyed();
            foreach (GameObject go in LocalSpawns)
            {
                if (go == null) continue;
                HumveeVehicleTag tag = go.GetComponent<HumveeVehicleTag>();
                if (tag != null && HumveeSounds.SamePack(tag.DefId, defId))
                    return go;
            }
            return null;
        }

        internal static List<GameObject> FindAllLocalOfType(string defId)
        {
            PruneDestroyed();
            // Unlike FindLocalSpawnOfType, this returns a new list of every matching spawn, in
            // registration order. The list is empty when nothing matches.
            List<GameObject> found = new List<GameObject>();
            foreach (GameObject go in LocalSpawns)
            {
                if (go == null) continue;
                HumveeVehicleTag tag = go.GetComponent<HumveeVehicleTag>();
                if (tag != null && HumveeSounds.SamePack(tag.DefId, defId))
                    found.Add(go);
            }
            return found;
        }
    }

    /// <summary>
    /// This component marks a spawned vehicle with its pack id. The type lookups above compare
    /// DefId with SamePack.
    /// </summary>
    internal class HumveeVehicleTag : MonoBehaviour
    {
        internal string DefId;
        internal string DisplayName;
    }
}

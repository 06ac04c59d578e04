/*
 * Stores each vehicle's trunk contents as a small binary file: one folder per world under the
 * plugin folder's saves directory, and one file per owner id. It also rebuilds inventories from
 * those files or from network snapshots. An entry is a (name, stack, quality, variant) tuple,
 * written with ZPackage as a count followed by each entry's four fields. Unless told otherwise,
 * saving will not replace a file that holds entries with an empty inventory. Restoring resolves
 * each name to a prefab and adds a clone of its item data, falling back to a name-based AddItem
 * overload found by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Per-world folder + per-vehicle save file.
    /// </summary>
    internal static class HumveeTrunkPersistence
    {
        /// <summary>
        /// The AddItem(ItemData) overload, found by exact signature. It is null if absent, which
        /// sends TryAddEntry straight to the name-based path.
        /// </summary>
        private static readonly MethodInfo AddItemDataMethod =
            typeof(Inventory).GetMethod(
                "AddItem",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(ItemDrop.ItemData) },
                null);

        private static readonly MethodInfo AddItemByNameMethod = ResolveAddItemByName();

        /// <summary>
        /// Among the public AddItem overloads with at least seven parameters that start with string
        /// and int, picks the one with the most parameters. Returns null if none matches.
        /// TryAddEntry fills the first six arguments by position and the rest by type.
        /// </summary>
        private static MethodInfo ResolveAddItemByName()
        {
            MethodInfo best = null;
            foreach (MethodInfo m in typeof(Inventory).GetMethods(
                         BindingFlags.Instance | BindingFlags.Public))
            {
                if (m.Name != nameof(Inventory.AddItem))
                {
                    continue;
                }

                ParameterInfo[] p = m.GetParameters();
                if (p.Length < 7 || p[0].ParameterType != typeof(string) ||
                    p[1].ParameterType != typeof(int))
                {
                    continue;
                }

                if (best == null || p.Length > best.GetParameters().Length)
                {
                    best = m;
                }
            }

            return best;
        }

        /// <summary>
        /// Set by CacheWorldName and GetWorldName, and reused for every save path once set; an
        /// empty world name never replaces it.
        /// </summary>
        internal static string CachedWorldName { get; set; }

        /// <summary>
        /// Without a plugin folder this resolves to a relative "saves" path; Save refuses to write
        /// in that case.
        /// </summary>
        private static string SaveDirectory =>
            Path.Combine(HumveeAssets.PluginFolderPath ?? "", "saves");

        internal static void CacheWorldName()
        {
            try
            {
                if (ZNet.instance == null)
                {
                    return;
                }

                string name = ZNet.instance.GetWorldName();
                if (!string.IsNullOrEmpty(name))
                {
                    CachedWorldName = name;
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Does nothing for owner id 0 or a null inventory. With allowEmpty false, an empty
        /// inventory does not replace an existing file longer than four bytes. Those four bytes are
        /// the entry count, so a file holding only a zero count is still overwritten.
        /// </summary>
        internal static void Save(long ownerId, Inventory inventory, bool allowEmpty = false)
        {
            if (ownerId == 0 || inventory == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(HumveeAssets.PluginFolderPath))
            {
                Plugin.Log.LogWarning("Trunk save skipped: plugin folder path missing.");
                return;
            }

            CacheWorldName();

            try
            {
                string path = GetSavePath(ownerId);
                // Creates the world folder on the first save in that world.
                Directory.CreateDirectory(Path.GetDirectoryName(path));

                List<(string name, int stack, int quality, int variant)> entries =
                    BuildEntries(inventory);
                if (entries.Count == 0 && !allowEmpty && File.Exists(path) &&
                    new FileInfo(path).Length > 4)
                {
                    Plugin.Log.LogInfo("Trunk save skipped (empty inventory) — keeping previous save.");
                    return;
                }

                // Uses the same layout as WriteEntries: a count, then name, stack, quality and
                // variant for each entry. Load reads the fields back in this order.
                ZPackage pkg = new ZPackage();
                pkg.Write(entries.Count);
                foreach ((string name, int stack, int quality, int variant) in entries)
                {
                    pkg.Write(name);
                    pkg.Write(stack);
                    pkg.Write(quality);
                    pkg.Write(variant);
                }

                // Replaces the whole file. Any failure above is logged here and not passed on to
                // the caller.
                File.WriteAllBytes(path, pkg.GetArray());
                Plugin.Log.LogInfo($"Trunk saved {entries.Count} stack(s) -> {path}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trunk save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the order of GetAllItems. Null items and items without a save name are dropped, so
        /// the list can be shorter than the inventory, and a null inventory yields an empty list.
        /// </summary>
        internal static List<(string name, int stack, int quality, int variant)> BuildEntries(
            Inventory inventory)
        {
            List<(string, int, int, int)> entries = new List<(string, int, int, int)>();
            List<ItemDrop.ItemData> items = inventory?.GetAllItems();
            if (items == null)
            {
                return entries;
            }

            foreach (ItemDrop.ItemData item in items)
            {
                if (item == null)
                {
                    continue;
                }

                string saveName = HumveeTrunkItemNames.GetSaveName(item);
                if (string.IsNullOrEmpty(saveName))
                {
                    continue;
                }

                entries.Add((saveName, item.m_stack, item.m_quality, item.m_variant));
            }

            return entries;
        }

        /// <summary>
        /// The network form of the file layout; a null list is written as a count of zero.
        /// </summary>
        internal static void WriteEntries(
            ZPackage pkg,
            List<(string name, int stack, int quality, int variant)> entries)
        {
            pkg.Write(entries?.Count ?? 0);
            if (entries == null)
            {
                return;
            }

            foreach ((string name, int stack, int quality, int variant) in entries)
            {
                pkg.Write(name);
                pkg.Write(stack);
                pkg.Write(quality);
                pkg.Write(variant);
            }
        }

        /// <summary>
        /// Reads every entry the count announces, but keeps only named entries with a positive
        /// stack, so the list can be shorter than the count.
        /// </summary>
        internal static List<(string name, int stack, int quality, int variant)> ReadEntries(
            ZPackage pkg)
        {
            List<(string, int, int, int)> entries = new List<(string, int, int, int)>();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = pkg.ReadString();
                int stack = pkg.ReadInt();
                int quality = pkg.ReadInt();
                int variant = pkg.ReadInt();
                if (!string.IsNullOrEmpty(name) && stack > 0)
                {
                    entries.Add((name, stack, quality, variant));
                }
            }

            return entries;
        }

        /// <summary>
        /// Returns how many entries were added. With clearFirst the inventory is emptied first, so
        /// a snapshot replaces the contents instead of merging into them. A missing item database
        /// returns 0 before anything is cleared, while a null list after clearing leaves the
        /// inventory empty.
        /// </summary>
        internal static int ApplyEntries(Inventory inventory,
            List<(string name, int stack, int quality, int variant)> entries,
            bool clearFirst = true)
        {
            if (inventory == null)
            {
                return 0;
            }

            if (ObjectDB.instance == null)
            {
                return 0;
            }

            if (clearFirst)
            {
                try
                {
                    inventory.RemoveAll();
                }
                catch
                {
                    // ignored
                }
            }

            int added = 0;
            if (entries == null)
            {
                return 0;
            }

            foreach ((string name, int stack, int quality, int variant) in entries)
            {
                if (TryAddEntry(inventory, name, stack, quality, variant))
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// First clones the prefab's item data, stamps it with stack, quality, variant and drop
        /// prefab, and adds it. If that path is unavailable or AddItem returns false, the
        /// name-based overload is tried. Unknown names and exceptions are logged and return false.
        /// </summary>
        private static bool TryAddEntry(Inventory inventory, string name, int stack, int quality,
            int variant)
        {
            if (inventory == null || string.IsNullOrEmpty(name) || stack <= 0)
            {
                return false;
            }

            GameObject prefab = HumveeTrunkItemNames.ResolvePrefab(name);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"Trunk add: unknown item '{name}'.");
                return false;
            }

            try
            {
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if ((object)itemDrop != null && itemDrop.m_itemData != null && AddItemDataMethod != null)
                {
                    ItemDrop.ItemData data = itemDrop.m_itemData.Clone();
                    data.m_stack = stack;
                    data.m_quality = quality;
                    data.m_variant = variant;
                    data.m_dropPrefab = prefab;
                    if ((bool)AddItemDataMethod.Invoke(inventory, new object[] { data }))
                    {
                        return true;
                    }
                }

                if (AddItemByNameMethod != null)
                {
                    ParameterInfo[] pinfo = AddItemByNameMethod.GetParameters();
                    object[] args = new object[pinfo.Length];
                    // The first six arguments are filled by position, though ResolveAddItemByName
                    // checked only the types of the first two.
                    args[0] = prefab.name;
                    args[1] = stack;
                    args[2] = quality;
                    args[3] = variant;
                    args[4] = 0L;    // crafterID
                    args[5] = "";    // crafterName
                    for (int i = 6; i < pinfo.Length; i++)
                    {
                        if (pinfo[i].ParameterType == typeof(bool))
                        {
                            args[i] = true;
                        }
                        else if (pinfo[i].ParameterType == typeof(Vector2i))
                        {
                            args[i] = new Vector2i(-1, -1);
                        }
                        else if (pinfo[i].ParameterType.IsValueType)
                        {
                            args[i] = Activator.CreateInstance(pinfo[i].ParameterType);
                        }
                        else
                        {
                            args[i] = null;
                        }
                    }

                    object result = AddItemByNameMethod.Invoke(inventory, args);
                    // Any non-null result from the name-based overload counts as success.
                    if (result != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Trunk add '{name}': {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Missing file, empty file, or a count of zero or less leaves the inventory untouched.
        /// Nothing is cleared first, so restored stacks are added to whatever the inventory already
        /// holds.
        /// </summary>
        internal static void Load(long ownerId, Inventory inventory)
        {
            if (ownerId == 0 || inventory == null)
            {
                return;
            }

            CacheWorldName();
            string path = GetSavePath(ownerId);
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo($"Trunk save not found: {path}");
                return;
            }

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes == null || bytes.Length == 0)
                {
                    return;
                }

                ZPackage pkg = new ZPackage(bytes);
                int count = pkg.ReadInt();
                if (count <= 0)
                {
                    return;
                }

                // The item database is checked after the count is read, so an empty save never
                // needs it.
                if (ObjectDB.instance == null)
                {
                    Plugin.Log.LogWarning("Trunk load skipped: ObjectDB not ready.");
                    return;
                }

                int added = 0;
                for (int i = 0; i < count; i++)
                {
                    string name = pkg.ReadString();
                    int stack = pkg.ReadInt();
                    int quality = pkg.ReadInt();
                    int variant = pkg.ReadInt();
                    if (string.IsNullOrEmpty(name) || stack <= 0)
                    {
                        continue;
                    }

                    if (!TryAddEntry(inventory, name, stack, quality, variant))
                    {
                        Plugin.Log.LogWarning(
                            $"Trunk load: failed to add '{name}' x{stack}.");
                        continue;
                    }

                    added++;
                }

                // The HUD notice appears only when at least one stack came back; with 3 saved and
                // 2 resolvable, the log reads "loaded 2/3" and the notice reports 2 stacks.
                if (added > 0)
                {
                    Plugin.Log.LogInfo($"Trunk loaded {added}/{count} stack(s) from save.");
                    HumveeHud.Center($"Trunk restored: {added} item stack(s).");
                }
                else if (count > 0)
                {
                    Plugin.Log.LogWarning(
                        $"Trunk load: saved {count} stack(s) but none could be restored.");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trunk load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes this owner's file in the current world folder. Owner 0 is ignored, and a missing
        /// file only logs.
        /// </summary>
        internal static void Clear(long ownerId)
        {
            if (ownerId == 0)
            {
                return;
            }

            try
            {
                string path = GetSavePath(ownerId);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                Plugin.Log.LogInfo($"Trunk save cleared: {path}");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Trunk clear save: " + ex.Message);
            }
        }

        /// <summary>
        /// GetActiveTrunks returns a copy of the list, so nothing PersistContents does can disturb
        /// this loop.
        /// </summary>
        internal static void SaveAllActive()
        {
            foreach (HumveeTrunk trunk in HumveeTrunk.GetActiveTrunks())
            {
                trunk?.PersistContents();
            }
        }

        /// <summary>
        /// Example: on Windows, where ':' is invalid in file names, world "My:World" and owner 42
        /// give saves/My_World/trunk_42.dat.
        /// </summary>
        private static string GetSavePath(long ownerId)
        {
            string worldFolder = SanitizeFileName(GetWorldName());
            string folder = Path.Combine(SaveDirectory, worldFolder);
            return Path.Combine(folder, $"trunk_{ownerId}.dat");
        }

        /// <summary>
        /// Falls back to "default" when no world name can be found, so such saves share one folder.
        /// </summary>
        private static string GetWorldName()
        {
            if (!string.IsNullOrEmpty(CachedWorldName))
            {
                return CachedWorldName;
            }

            try
            {
                if (ZNet.instance != null)
                {
                    string name = ZNet.instance.GetWorldName();
                    if (!string.IsNullOrEmpty(name))
                    {
                        CachedWorldName = name;
                        return name;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return "default";
        }

        private static string SanitizeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid)
            {
                name = name.Replace(c, '_');
            }

            return string.IsNullOrEmpty(name) ? "default" : name;
        }
    }
}

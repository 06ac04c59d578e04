/*
 * Removes loose item drops whose names are in a fixed list (wood, stone, forage and grey-dwarf
 * loot) when the F3 key is pressed, spreading the work over several frames. TryCleanupNearby needs
 * a local player and the world-hooks host, refuses online clients and refuses while a pass is
 * running, then starts CleanupRoutine on that host. The routine shares one removal budget across
 * three passes in order: live ItemDrop objects, networked objects in the sectors around the
 * player, then the ZDO id dictionary. Each later pass gets only what earlier passes left. Every
 * pass yields a frame after each perFrame removals. The static _running flag rejects a new start
 * while a pass is in progress, and the ZDO count before and after goes to the HUD and log.
 */
using BepInEx;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace HmmwvMod
{
    /// <summary>
    /// F3: remove only wood, stone, berries/forage and mutant loot drops.
    /// </summary>
    internal static class HumveeDebrisCleanup
    {
        /// <summary>
        /// Reflected static list of live ItemDrop instances; if the field is not found this is null
        /// and SnapshotItemDrops falls back to a scene-wide search.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ItemDropInstancesField =
            typeof(ItemDrop).GetField("s_instances",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Reflected ZDOMan dictionary of ZDOs keyed by id, used by the last removal pass and by
        /// CountZdos; when null, that pass is skipped and the count reads -1.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ZdoByIdField =
            typeof(ZDOMan).GetField("m_objectsByID",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Entries are lowercase with no spaces, matching names after IsAllowedName normalisation
        /// or shared item names after "$item_" and "$" are stripped. Grey-dwarf trophies are also
        /// admitted by a substring test, so this set is not the only gate.
        /// </summary>
        private static readonly HashSet<string> AllowedExact = new HashSet<string>
        {
            // Wood
            "wood", "finewood", "roundlog", "corewood", "elderbark", "yggdrasilwood", "blackwood",
            // Stone
            "stone", "flint", "coal",
            // Berries
            "raspberry", "blueberry", "cloudberry", "mushroom", "mushroomyellow", "mushroomblue",
            "thistle", "dandelion", "fircone", "pinecone", "beechseeds", "birchseeds", "acorn", "resin",
            // Mutant loot
            "greydwarfeye", "bonefragments", "entrails", "bloodbag", "ooze", "guck",
            // Mutant trophies
            "trophygreydwarf", "trophygreydwarfbrute", "trophygreydwarfshaman", "trophygreyling"
        };

        /// <summary>
        /// Set at the start of CleanupRoutine and cleared at its end; TryCleanupNearby reads it to
        /// reject a second press.
        /// </summary>
        private static bool _running;

        internal static void TryCleanupNearby()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                HumveeHud.Center("Enter the world first");
                return;
            }

            // Only online clients are refused; offline play, or a null ZNet instance, passes
            // through as host.
            if (HumveeNet.IsOnlineSession() && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                HumveeHud.Center("Only host can clean debris in multiplayer [F3]");
                return;
            }

            if (_running)
            {
                HumveeHud.Center("F3 CLEAN: still running — wait a moment");
                return;
            }

            var host = HumveeWorldHooks.Instance;
            if (host == null)
            {
                HumveeHud.Center("Enter the world first");
                return;
            }

            // A static class cannot run a coroutine itself, so it runs on the world-hooks
            // MonoBehaviour.
            host.StartCoroutine(CleanupRoutine(player));
        }

        private static IEnumerator CleanupRoutine(Player player)
        {
            _running = true;
            // May be -1 when the id dictionary cannot be read; the HUD then shows -1 as is.
            int before = CountZdos();
            int max = HumveeConfig.CleanupMaxPerPress;
            int perFrame = HumveeConfig.CleanupPerFrame;
            int removed = 0;

            HumveeHud.Center("F3 CLEAN: clearing wood/stone/berries/mutant loot…");

            // Yielding a nested IEnumerator runs that pass to completion first; its callback adds
            // to removed, so the next pass gets max - removed. Example: max 500 and 120 drops
            // removed leaves a budget of 380 for the sector pass.
            yield return RemoveItemDropsBatched(max, perFrame, n => removed += n);

            // The player is checked again because frames were yielded and Unity's null check turns
            // true once the player object is destroyed.
            if (removed < max && player != null)
            {
                yield return RemoveSectorZdosBatched(player.transform.position, HumveeConfig.CleanupRadius,
                    max - removed, perFrame, n => removed += n);
            }

            if (removed < max)
            {
                yield return RemoveDictionaryZdosBatched(max - removed, perFrame, n => removed += n);
            }

            int after = CountZdos();
            HumveeHud.Center(removed > 0
                ? $"F3 CLEAN: removed {removed} | ZDO {before} → {after} — wood/stone/berries/mutant only"
                : $"F3 CLEAN: nothing matching (ZDO={before}) — only wood/stone/berries/mutant loot");

            Plugin.Log.LogInfo($"F3 cleanup removed={removed} ZDO {before}->{after} (wood/stone/berries/mutant only)");
            _running = false;
        }

        private static IEnumerator RemoveItemDropsBatched(int budget, int perFrame, System.Action<int> onRemoved)
        {
            if (budget <= 0)
                yield break;

            // Iterates a copied list, so destroying drops does not alter the collection being
            // walked.
            var drops = SnapshotItemDrops();
            int frameCount = 0;
            int removed = 0;

            foreach (var drop in drops)
            {
                if (removed >= budget)
                    break;
                if (drop == null)
                    continue;
                if (!IsAllowedCleanupDrop(drop))
                    continue;
                // TryDestroyDrop refuses networked drops when not the server, and those do not
                // count toward the budget.
                if (!TryDestroyDrop(drop))
                    continue;

                removed++;
                frameCount++;
                // Only successful removals count toward perFrame, so a long run of non-matching
                // entries is scanned within one frame.
                if (frameCount >= perFrame)
                {
                    frameCount = 0;
                    yield return null;
                }
            }

            onRemoved?.Invoke(removed);
        }

        private static IEnumerator RemoveSectorZdosBatched(Vector3 origin, float radius, int budget,
            int perFrame, System.Action<int> onRemoved)
        {
            if (budget <= 0 || ZDOMan.instance == null)
                yield break;
            if (ZNetScene.instance == null)
                yield break;

            Vector2s zone = ZoneSystem.GetZone(origin);
            // Sector area from radius. Example: radius 100 gives ceil(100/64)=2, plus 1 is 3;
            // radius 0 gives 1, which the clamp lifts to 2; the upper bound is 20.
            int area = Mathf.Clamp(Mathf.CeilToInt(radius / 64f) + 1, 2, 20);
            var list = new List<ZDO>(8192);
            // Any exception here ends the pass without calling onRemoved, so removed stays as the
            // earlier passes left it.
            try
            {
                var sim = new SimulationDistance(area, 0, true);
                ZDOMan.instance.FindSectorObjects(zone, sim, list, null);
            }
            catch
            {
                yield break;
            }

            int frameCount = 0;
            int removed = 0;
            foreach (var zdo in list)
            {
                if (removed >= budget)
                    break;
                if (!TryDestroyAllowedZdo(zdo))
                    continue;

                removed++;
                frameCount++;
                if (frameCount >= perFrame)
                {
                    frameCount = 0;
                    yield return null;
                }
            }

            onRemoved?.Invoke(removed);
        }

        private static IEnumerator RemoveDictionaryZdosBatched(int budget, int perFrame, System.Action<int> onRemoved)
        {
            if (budget <= 0 || ZDOMan.instance == null)
                yield break;
            if (ZdoByIdField == null)
                yield break;

            System.Collections.IDictionary dict;
            try
            {
                dict = ZdoByIdField.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            }
            catch
            {
                yield break;
            }

            if (dict == null || dict.Count == 0)
                yield break;

            // Only the first budget*3 ZDOs in dictionary enumeration order are gathered. Example:
            // budget 200 examines at most 600 entries, whatever the dictionary size. Copying them
            // first means removals start only after the dictionary enumeration is over.
            var candidates = new List<ZDO>(Mathf.Min(dict.Count, budget * 3));
            foreach (System.Collections.DictionaryEntry entry in dict)
            {
                if (entry.Value is ZDO zdo)
                    candidates.Add(zdo);
                if (candidates.Count >= budget * 3)
                    break;
            }

            int frameCount = 0;
            int removed = 0;
            foreach (var zdo in candidates)
            {
                if (removed >= budget)
                    break;
                if (!TryDestroyAllowedZdo(zdo))
                    continue;

                removed++;
                frameCount++;
                if (frameCount >= perFrame)
                {
                    frameCount = 0;
                    yield return null;
                }
            }

            onRemoved?.Invoke(removed);
        }

        private static List<ItemDrop> SnapshotItemDrops()
        {
            var list = new List<ItemDrop>(256);
            // Entries that are not ItemDrop are skipped; the fallback scan runs only when the list
            // is missing or empty.
            var all = ItemDropInstancesField?.GetValue(null) as System.Collections.IList;
            if (all != null && all.Count > 0)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i] is ItemDrop d)
                        list.Add(d);
                }
                return list;
            }

            // Desync / empty registry — light scene scan
            var found = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
            foreach (var d in found)
            {
                if (d != null)
                    list.Add(d);
            }
            return list;
        }

        private static bool IsAllowedCleanupDrop(ItemDrop drop)
        {
            if (drop == null)
                return false;

            var go = drop.gameObject;
            if (go == null)
                return false;

            // Protect Humvee and player loot
            if (go.GetComponentInParent<HumveeVehicleController>() != null)
                return false;
            if (go.GetComponentInParent<Player>() != null)
                return false;
            if (go.GetComponentInParent<Container>() != null)
                return false;

            // The checks run in order: GameObject name, drop prefab name, then the shared item
            // name. The first match wins.
            if (IsAllowedName(go.name))
                return true;

            try
            {
                var item = drop.m_itemData;
                if (item?.m_dropPrefab != null && IsAllowedName(item.m_dropPrefab.name))
                    return true;

                if (item?.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                {
                    // Example: "$item_wood" becomes "wood" and matches; "$item_trophygreydwarf"
                    // becomes "trophygreydwarf", which matches the set and the trophy test.
                    string key = item.m_shared.m_name.ToLowerInvariant().Replace("$item_", "").Replace("$", "");
                    if (AllowedExact.Contains(key))
                        return true;

                    // Trophy items
                    if (key.Contains("trophy"))
                    {
                        // Allow only grey dwarf family trophies
                        if (key.Contains("greydwarf") || key.Contains("greyling"))
                            return true;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private static bool IsAllowedName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return false;

            // Normalisation example: "Wood(Clone)" becomes "wood", and "Trophy Greydwarf" becomes
            // "trophygreydwarf".
            string n = raw.ToLowerInvariant();
            int clone = n.IndexOf("(clone)", System.StringComparison.Ordinal);
            if (clone >= 0)
                n = n.Substring(0, clone);
            n = n.Trim().Replace(" ", "");

            if (AllowedExact.Contains(n))
                return true;

            // Admits any name containing "trophy" together with "greydwarf" or "greyling", even if
            // it is absent from AllowedExact.
            if (n.Contains("trophy"))
            {
                if (n.Contains("greydwarf") || n.Contains("greyling"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The ZDO must be valid and have a non-zero prefab hash. That hash must resolve through
        /// ZNetScene to a prefab carrying ItemDrop with an allowed name.
        /// </summary>
        private static bool TryDestroyAllowedZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
                return false;

            try
            {
                int prefabHash = zdo.GetPrefab();
                if (prefabHash == 0)
                    return false;

                var prefab = ZNetScene.instance?.GetPrefab(prefabHash);
                if (prefab == null)
                    return false;

                if (prefab.GetComponent<ItemDrop>() == null)
                    return false;

                if (!IsAllowedName(prefab.name))
                    return false;

                // When the object is loaded, the parent checks apply and it is destroyed through
                // its view. When it is not loaded, only the ZDO is destroyed and no parent checks
                // are possible.
                var znv = ZNetScene.instance.FindInstance(zdo);
                if (znv != null)
                {
                    var go = znv.gameObject;
                    if (go.GetComponentInParent<HumveeVehicleController>() != null)
                        return false;
                    if (go.GetComponentInParent<Player>() != null)
                        return false;
                    if (go.GetComponentInParent<Container>() != null)
                        return false;

                    DestroyNetworked(go, zdo);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(zdo);
                }

                return true;
            }
            catch
            {
                // Any exception counts as not removed, so it consumes no budget.
                return false;
            }
        }

        private static bool TryDestroyDrop(ItemDrop drop)
        {
            if (drop == null)
                return false;

            var go = drop.gameObject;
            if (go == null)
                return false;

            var znv = drop.GetComponent<ZNetView>();
            // A valid networked drop is removed only on the server. A drop without a valid view is
            // destroyed locally.
            if (znv != null && znv.IsValid())
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                    return false;
                DestroyNetworked(go, znv.GetZDO());
                return true;
            }

            UnityEngine.Object.Destroy(go);
            return true;
        }

        /// <summary>
        /// Prefers ZNetView.Destroy. Otherwise it destroys the ZDO and the GameObject separately.
        /// </summary>
        private static void DestroyNetworked(GameObject go, ZDO zdo)
        {
            var znv = go != null ? go.GetComponent<ZNetView>() : null;
            if (znv != null && znv.IsValid())
            {
                znv.Destroy();
                return;
            }

            if (zdo != null && zdo.IsValid() && ZDOMan.instance != null)
                ZDOMan.instance.DestroyZDO(zdo);

            if (go != null)
                UnityEngine.Object.Destroy(go);
        }

        private static int CountZdos()
        {
            try
            {
                if (ZDOMan.instance == null || ZdoByIdField == null)
                    return -1;
                var dict = ZdoByIdField.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
                if (dict != null)
                    return dict.Count;
            }
            catch
            {
                // ignore
            }
            return -1;
        }
    }
}

/*
 * Turns trunk items into the name strings used in save files and network snapshots, and turns
 * those names back into item prefabs. GetSaveName uses the drop prefab's name when there is one.
 * Otherwise it uses the shared display name, with its $item_ prefix removed and its first letter
 * capitalised. ResolvePrefab tries several spellings against the item database's exact lookup. If
 * all of them miss, it walks the database's item list by reflection and compares raw and
 * normalised names without regard to case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Maps save names to item prefabs (short prefab id vs $item_ display string).
    /// </summary>
    internal static class HumveeTrunkItemNames
    {
        /// <summary>
        /// Returns an empty string for a null item, or when there is neither a prefab name nor a
        /// shared name; BuildEntries leaves out any item that gets an empty name.
        /// </summary>
        internal static string GetSaveName(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return "";
            }

            // Reading the prefab name is guarded, so a failure here falls through to the
            // display-name path instead of aborting the whole save.
            try
            {
                if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name))
                {
                    return item.m_dropPrefab.name;
                }
            }
            catch
            {
                // ignored.
            }

            string raw = item.m_shared != null ? item.m_shared.m_name : null;
            return NormalizeName(raw);
        }

        internal static GameObject ResolvePrefab(string savedName)
        {
            if (string.IsNullOrEmpty(savedName) || ObjectDB.instance == null)
            {
                return null;
            }

            // Candidates are tried in BuildCandidates' order and the first hit wins; a saved
            // "$item_wood" is tried as "$item_wood", then "wood", then "Wood", and so on.
            foreach (string candidate in BuildCandidates(savedName))
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(candidate);
                if (prefab != null)
                {
                    return prefab;
                }
            }

            // Reached only when every candidate missed the exact lookup; the scan is linear over
            // all items.
            return ScanObjectDb(savedName);
        }

        private static GameObject ScanObjectDb(string savedName)
        {
            try
            {
                FieldInfo itemsField = typeof(ObjectDB).GetField("m_items",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                IList items = itemsField?.GetValue(ObjectDB.instance) as IList;
                if (items == null)
                {
                    return null;
                }

                foreach (object entry in items)
                {
                    GameObject go = entry as GameObject;
                    // Casting to object makes this a plain reference null check rather than
                    // Unity's destroyed-object comparison.
                    if ((object)go == null || string.IsNullOrEmpty(go.name))
                    {
                        continue;
                    }

                    if (string.Equals(go.name, savedName, StringComparison.OrdinalIgnoreCase))
                    {
                        return go;
                    }

                    // Comparing normalised forms lets a saved "$item_wood" match an item named
                    // "Wood", since both normalise to "Wood".
                    if (string.Equals(NormalizeName(go.name), NormalizeName(savedName),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return go;
                    }
                }
            }
            catch
            {
                // ignored.
            }

            return null;
        }

        private static string NormalizeName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }

            // Removes the six-character $item_ prefix in any letter case, then capitalises only
            // the first character: "$item_bronze" becomes "Bronze", and a bare "$item_" becomes
            // empty.
            if (raw.StartsWith("$item_", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring(6);
            }

            if (raw.Length == 0)
            {
                return raw;
            }

            return char.ToUpperInvariant(raw[0]) + raw.Substring(1);
        }

        /// <summary>
        /// Yields names lazily in priority order and may repeat them: for "wood" the sequence is
        /// "wood", "Wood", "wood", "Wood". A repeat only costs an extra lookup.
        /// </summary>
        private static IEnumerable<string> BuildCandidates(string savedName)
        {
            yield return savedName;

            if (savedName.StartsWith("$item_", StringComparison.OrdinalIgnoreCase))
            {
                string stripped = savedName.Substring(6);
                yield return stripped;
                yield return NormalizeName(stripped);
            }

            yield return NormalizeName(savedName);

            if (savedName.Length > 0)
            {
                yield return savedName.ToLowerInvariant();
                yield return char.ToUpperInvariant(savedName[0]) + savedName.Substring(1);
            }
        }
    }
}

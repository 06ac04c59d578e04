/*
 * Applies Harmony patches one class at a time instead of in a single call. A class that fails is
 * logged and skipped without stopping the others, and a final line reports how many classes were
 * patched and how many were skipped.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace HmmwvMod
{
    internal static class HumveeHarmonyBootstrap
    {
        internal static void ApplyAll(Harmony harmony, Assembly assembly)
        {
            int applied = 0;
            int skipped = 0;

            foreach (Type type in assembly.GetTypes())
            {
                // Only classes that carry HarmonyPatch directly are processed, because inherited
                // attributes are excluded.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    continue;

                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                    applied++;
                    Plugin.Log.LogInfo("Harmony OK: " + type.FullName);
                }
                catch (Exception ex)
                {
                    // A failed class is counted as skipped and logged with its short name and the
                    // exception message.
                    skipped++;
                    Plugin.Log.LogWarning("Harmony skipped " + type.Name + ": " + ex.Message);
                }
            }

            Plugin.Log.LogInfo(string.Format("Harmony summary: {0} patched, {1} skipped.", applied, skipped));
        }
    }
}

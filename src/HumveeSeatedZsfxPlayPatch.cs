/*
 * Harmony prefix on ZSFX.Play that returns false to skip playback for any effect whose object name
 * begins with hmmwv_wake and, while someone is seated, for effects whose creator ZDOID
 * HumveeSeating reports as seated. Every other case, including a reflection failure, lets the
 * sound play.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Keeps sound effects created by seated passengers from playing.</summary>
    [HarmonyPatch(typeof(ZSFX), "Play")]
    internal static class HumveeSeatedZsfxPlayPatch
    {
        /// <summary>
        /// Looked up on first need; while the field is not found it stays null and the lookup
        /// repeats on later calls.
        /// </summary>
        private static FieldInfo _creator;

        [HarmonyPrefix]
        private static bool Prefix(ZSFX __instance)
        {
            if (__instance == null) { return true; }
            GameObject go = __instance.gameObject;
            if (go != null)
            {
                string name = go.name;
                // Wake effects are always skipped here.
                if (name != null && name.StartsWith("hmmwv_wake", StringComparison.Ordinal))
                {
                    return false;
                }
            }
            if (!HumveeSeating.HasAnyoneSeated()) { return true; }

            if (_creator == null)
            {
                _creator = AccessTools.Field(typeof(ZSFX), "m_sfxCreator");
            }
            if (_creator == null) { return true; }

            try
            {
                object raw = _creator.GetValue(__instance);
                // A missing creator, a non-ZDOID value or ZDOID.None cannot be matched to a
                // passenger, so the sound plays.
                if (!(raw is ZDOID id) || id == ZDOID.None) { return true; }
                return !HumveeSeating.IsSeatedZdo(id);
            }
            catch
            {
                return true;
            }
        }
    }
}

/*
 * Hides the game's enemy hover HUD for any character seated in a Humvee, and provides online and
 * server checks for the Humvee code. A Harmony postfix runs after EnemyHud.LateUpdate. It reads
 * the private m_huds dictionary by reflection and deactivates each seated character's m_gui
 * object. HumveeNet wraps ZNet queries in try/catch, so any exception reads as false.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Hide vanilla enemy hover HUD for characters seated in a Humvee.</summary>
    [HarmonyPatch(typeof(EnemyHud), "LateUpdate")]
    internal static class EnemyHudSeatedPatch
    {
        /// <summary>
        /// Resolved once when the type loads. If the field does not exist it is null and the
        /// postfix does nothing.
        /// </summary>
        private static readonly FieldInfo HudsField =
            AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// Filled lazily from the runtime type of the first non-null HUD entry, because that entry
        /// type is only reached through reflection.
        /// </summary>
        private static FieldInfo _guiField;

        private static void Postfix(EnemyHud __instance)
        {
            if (HudsField == null)
            {
                return;
            }

            IDictionary huds = HudsField.GetValue(__instance) as IDictionary;
            if (huds == null)
            {
                return;
            }

            foreach (DictionaryEntry entry in huds)
            {
                Character character = entry.Key as Character;
                if (character == null || !HumveeSeating.IsCharacterSeated(character))
                {
                    continue;
                }

                if (_guiField == null && entry.Value != null)
                {
                    _guiField = entry.Value.GetType().GetField("m_gui");
                }

                // Because this runs after vanilla LateUpdate, it overrides whatever vanilla
                // activated this frame. The activeSelf check avoids repeated SetActive calls.
                GameObject gui = _guiField?.GetValue(entry.Value) as GameObject;
                if (gui != null && gui.activeSelf)
                {
                    gui.SetActive(false);
                }
            }
        }
    }

    internal static class HumveeNet
    {
        /// <summary>
        /// A multiplayer game is online. So is a single-player host with at least one peer
        /// connection, since GetPeerConnections() &gt; 0 then counts.
        /// </summary>
        internal static bool IsOnlineSession()
        {
            if (ZNet.instance == null)
            {
                return false;
            }

            try
            {
                if (!ZNet.IsSinglePlayer)
                {
                    return true;
                }

                return ZNet.instance.GetPeerConnections() > 0;
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsServer()
        {
            try
            {
                return ZNet.instance != null && ZNet.instance.IsServer();
            }
            catch
            {
                return false;
            }
        }
    }
}

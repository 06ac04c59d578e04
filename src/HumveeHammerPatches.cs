/*
 * Lets the local player destroy a Humvee with the hammer in two ways. One is an attack that
 * started, whose eye ray hits a Humvee collider within 6 units. The other is pressing Use or
 * Attack during a placement update while looking at the nearest Humvee within 12 units. Both paths
 * require IsHammerEquipped and end in DestroyFromHammer.
 */
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    [HarmonyPatch(typeof(Attack), "Start")]
    internal static class HumveeHammerAttackPatch
    {
        private static void Postfix(bool __result, Humanoid character)
        {
            // Acts only when the original Attack.Start returned true and the attacker is the local
            // player's own character.
            if (!__result)
                return;

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || character != localPlayer || !HumveeDestructible.IsHammerEquipped(localPlayer))
                return;

            // Casts on all layers and ignores triggers. The first solid hit decides, so anything
            // in front blocks the Humvee. GetComponentInParent also finds the component on an
            // ancestor of the hit collider.
            if (!Physics.Raycast(localPlayer.GetEyePoint(), localPlayer.GetLookDir(), out RaycastHit hit, 6f, -1, QueryTriggerInteraction.Ignore))
                return;

            HumveeDestructible hum = hit.collider.GetComponentInParent<HumveeDestructible>();
            hum?.DestroyFromHammer();
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class HumveeHammerPlacementPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            if (!HumveeDestructible.IsHammerEquipped(__instance))
                return;

            HumveeDestructible nearest = FindNearestHumvee(__instance.transform.position, 12f);
            if (nearest == null)
                return;

            if (!HumveeDestructible.IsPlayerLookingAt(nearest.transform, __instance, 8f))
                return;

            if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("Attack"))
                nearest.DestroyFromHammer();
        }

        /// <summary>
        /// Scans every HumveeDestructible in the scene. Starting bestDist at range drops anything
        /// at or beyond it, and null is returned if nothing is closer. Example: Humvees at 5 and 11
        /// units with range 12 yield the one at 5.
        /// </summary>
        private static HumveeDestructible FindNearestHumvee(Vector3 pos, float range)
        {
            HumveeDestructible best = null;
            float bestDist = range;
            HumveeDestructible[] all = UnityEngine.Object.FindObjectsOfType<HumveeDestructible>();
            foreach (HumveeDestructible hum in all)
            {
                float d = Vector3.Distance(pos, hum.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = hum;
                }
            }

            return best;
        }
    }
}

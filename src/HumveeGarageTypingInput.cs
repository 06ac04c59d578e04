/*
 * Makes the game's TakeInput checks on Player and PlayerController return false while the garage
 * menu is open. Callers then see input as not theirs to take until the menu closes.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    [HarmonyPatch]
    internal static class HumveeGarageTypingInputPatch
    {
        /// <summary>
        /// Yields only those of the two TakeInput methods that AccessTools can find. A missing one
        /// is left out rather than failing the patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo playerTake = AccessTools.Method(typeof(Player), "TakeInput");
            if (playerTake != null)
                yield return playerTake;

            MethodInfo controllerTake = AccessTools.Method(typeof(PlayerController), "TakeInput");
            if (controllerTake != null)
                yield return controllerTake;
        }

        /// <summary>
        /// Runs after the original method and can only force the result to false. When the menu is
        /// absent or closed, the original value passes through unchanged.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
                __result = false;
        }
    }
}

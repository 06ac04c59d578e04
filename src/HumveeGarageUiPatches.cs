/*
 * Frees the mouse cursor while the garage menu or the local trunk window is open. HumveeUiCursor
 * decides when to unlock and does the unlocking. Two GameCamera patches call it: one replaces
 * mouse capture outright, and one runs before LateUpdate. A third patch zeroes mouse delta only
 * while the trunk is open.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveeUiCursor
    {
        private static Type _zCursorType;
        private static PropertyInfo _zCursorLockState;
        private static MethodInfo _zCursorShow;
        private static bool _zCursorResolved;

        internal static bool ShouldUnlock()
        {
            if (HumveeGarageMenu.Instance != null && HumveeGarageMenu.Instance.IsOpen)
                return true;

            return HumveeTrunk.IsLocalGuiOpen;
        }

        internal static void Unlock()
        {
            // The ZCursor members are optional. Null-conditional calls skip any that were not
            // found, and exceptions are swallowed so Unity's own Cursor settings below are still
            // applied.
            ResolveZCursor();
            try
            {
                _zCursorLockState?.SetValue(null, CursorLockMode.None);
                _zCursorShow?.Invoke(null, null);
            }
            catch { }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private static void ResolveZCursor()
        {
            if (_zCursorResolved)
                return;

            Type cursorType = FindZCursorType();
            if (cursorType == null)
                return;

            // The flag is set only once the type has been found, so a failed lookup is tried again
            // on the next Unlock call.
            _zCursorResolved = true;
            _zCursorType = cursorType;
            _zCursorLockState = cursorType.GetProperty("LockState", BindingFlags.Public | BindingFlags.Static);
            _zCursorShow = cursorType.GetMethod("Show", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// Asks each loaded assembly for a type named ZCursor and ignores assemblies that throw. If
        /// none has it, it falls back to an assembly-qualified lookup in assembly_utils.
        /// </summary>
        private static Type FindZCursorType()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = assembly.GetType("ZCursor", false);
                    if (t != null)
                        return t;
                }
                catch
                {
                }
            }

            return Type.GetType("ZCursor, assembly_utils");
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class HumveeGarageMouseCapturePatch
    {
        private static bool Prefix()
        {
            if (!HumveeUiCursor.ShouldUnlock())
                return true;

            HumveeUiCursor.Unlock();
            // Returning false skips the original UpdateMouseCapture, so the camera cannot
            // re-capture the cursor while either window is open.
            return false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class HumveeGarageCameraLateUpdatePatch
    {
        private static void Prefix()
        {
            if (!HumveeUiCursor.ShouldUnlock())
                return;

            HumveeUiCursor.Unlock();
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
    internal static class HumveeTrunkMouseLookPatch
    {
        /// <summary>
        /// Only the trunk window blocks mouse look; with just the garage menu open, the delta
        /// passes through unchanged.
        /// </summary>
        private static void Postfix(ref Vector2 __result)
        {
            if (!HumveeTrunk.IsLocalGuiOpen)
                return;

            __result = Vector2.zero;
        }
    }
}

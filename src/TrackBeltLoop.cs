/*
 * Attaches a belt's renderers to a TrackedScroll on the belt, reusing one already there. The
 * scroll gets the belt's length along the vehicle's z axis and a repeat count chosen by label.
 */
using System;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Binds one belt mesh to scroll with its side's belt speed, through a TrackedScroll of its own.
    /// </summary>
    internal static class TrackBeltLoop
    {
        internal static bool TryBind(Transform belt, Transform vehicle, bool left, string label)
        {
            Renderer[] renderers = belt.GetComponentsInChildren<Renderer>(true);
            // With no renderer, a warning is logged, false is returned and no component is added.
            if (renderers.Length == 0)
            {
                Plugin.Log.LogWarning($"{label} belt '{belt.name}' has no renderer to scroll");
                return false;
            }

            var scroll = belt.GetComponent<TrackedScroll>();
            if (scroll == null)
            {
                scroll = belt.gameObject.AddComponent<TrackedScroll>();
            }

            float length = TrackedVehicleSetup.LocalBounds(vehicle, belt).size.z;
            // M1A2Config's count applies only when the label equals its display name exactly
            // (ordinal). Any other label gets M3A3Config's.
            float repeats = string.Equals(label, M1A2Config.DisplayName, StringComparison.Ordinal)
                ? M1A2Config.TrackScrollRepeats
                : M3A3Config.TrackScrollRepeats;
            var none = new Renderer[0];
            // The renderers fill one side's slot, and the other side gets an empty array.
            scroll.Bind(left ? renderers : none, left ? none : renderers, length, repeats);
            Plugin.Log.LogInfo($"{label} belt loop '{belt.name}' left={left} len={length:F2}");
            return true;
        }
    }
}

/*
 * Two Harmony patches on GameCamera change the third-person camera while the player sits in a
 * vehicle. Around CollideRay2, the prefix remembers the requested camera end and the postfix
 * undoes the game's pull-in when only vehicle colliders stand between eye and camera. The
 * LateUpdate prefix writes a C-130 distance cap into private camera fields through reflection
 * while seated in a C-130, then restores the saved values once the player is not. All their state
 * is static and shared by every GameCamera instance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Keeps the third-person camera from being pulled in by the vehicle itself.
    /// While seated, the camera may reach its desired end unless geometry other than
    /// a vehicle collider lies between the eye and the camera.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "CollideRay2")]
    internal static class HumveeCameraCollideRayPatch
    {
        /// <summary>
        /// Written by the prefix and read by the postfix of the same call, both only while
        /// BlockDetach is true.
        /// </summary>
        private static Vector3 _desiredEnd;

        private static void Prefix(ref Vector3 end)
        {
            if (!HumveeSeating.BlockDetach)
            {
                return;
            }

            _desiredEnd = end;
        }

        private static void Postfix(Vector3 offsetedEyePos, ref Vector3 end)
        {
            if (!HumveeSeating.BlockDetach)
            {
                return;
            }

            float desiredDist = Vector3.Distance(_desiredEnd, offsetedEyePos);
            float vanillaDist = Vector3.Distance(end, offsetedEyePos);
            // Small pull-ins are left alone: with a desired 5 m, a vanilla 4.7 m passes, since 4.7
            // ≥ 4.6.
            if (vanillaDist >= desiredDist * 0.92f)
            {
                return;
            }

            Vector3 dir = _desiredEnd - offsetedEyePos;
            // Guards the normalization below against a near-zero direction, that is, a length
            // under 0.01.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            dir.Normalize();
            // Checks all layers and skips triggers; RaycastAll reports every hit along the ray,
            // not only the nearest.
            RaycastHit[] hits = Physics.RaycastAll(
                    offsetedEyePos,
                    dir,
                    desiredDist,
                    -1,
                    QueryTriggerInteraction.Ignore);
            // A single non-vehicle hit keeps the vanilla end; with no hits at all the desired end
            // is restored.
            foreach (RaycastHit hit in hits)
            {
                if (!HumveeVehicleUtil.IsVehicleCollider(hit.collider))
                {
                    return;
                }
            }

            end = _desiredEnd;
        }
    }

    /// <summary>
    /// Allows a longer third-person camera while seated in a C-130: stretches the
    /// distance/fly caps and lowers the active camera distance when it exceeds them.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class C130CameraDistancePatch
    {
        /// <summary>
        /// -1 marks that no original value is held; originals are captured on the first seated
        /// frame only.
        /// </summary>
        private static float _savedMax = -1f;
        private static float _savedFly = -1f;
        private static FieldInfo _maxDist;
        private static FieldInfo _flyDist;
        private static FieldInfo _distance;
        /// <summary>
        /// Set before the lookups, so missing fields are searched for once and not every frame.
        /// </summary>
        private static bool _resolved;

        private static void Prefix(GameCamera __instance)
        {
            if (__instance == null)
            {
                return;
            }

            Resolve();
            if (_maxDist == null)
            {
                return;
            }

            // Zero means no override this frame.
            float desired = 0f;
            if (HumveeSeating.Active != null && C130Config.IsC130(HumveeSeating.Active.VehicleId))
            {
                desired = C130Config.CameraMaxDistance;
            }

            if (desired > 0f)
            {
                if (_savedMax < 0f)
                {
                    _savedMax = (float)_maxDist.GetValue(__instance);
                }

                _maxDist.SetValue(__instance, desired);

                if (_flyDist != null)
                {
                    if (_savedFly < 0f)
                    {
                        _savedFly = (float)_flyDist.GetValue(__instance);
                    }

                    _flyDist.SetValue(__instance, desired);
                }

                // Only lowers the live distance: with a cap of 15, a current 20 becomes 15 while
                // 10 stays.
                if (_distance != null)
                {
                    float current = (float)_distance.GetValue(__instance);
                    if (current > desired)
                    {
                        _distance.SetValue(__instance, desired);
                    }
                }
            }
            else if (_savedMax >= 0f)
            {
                // Runs once after leaving the C-130; resetting the sentinels lets the next seating
                // capture fresh originals.
                _maxDist.SetValue(__instance, _savedMax);
                if (_flyDist != null && _savedFly >= 0f)
                {
                    _flyDist.SetValue(__instance, _savedFly);
                }

                _savedMax = -1f;
                _savedFly = -1f;
            }
        }

        private static void Resolve()
        {
            if (_resolved)
            {
                return;
            }

            _resolved = true;
            Type t = typeof(GameCamera);
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _maxDist = t.GetField("m_maxDistance", flags);
            _flyDist = t.GetField("m_flyingDistance", flags);
            _distance = t.GetField("m_distance", flags);
            if (_maxDist == null)
            {
                Plugin.Log.LogWarning("C-130 camera: GameCamera.m_maxDistance not found");
            }
        }
    }
}

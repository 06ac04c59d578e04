/*
 * Helpers used to seat and unseat a player, plus patches that silence a seated character. The
 * helpers move the transform and Rigidbody together, lock or restore the body's physics, toggle
 * colliders and renderers, set seated or standing animator flags, and clear fall state. Private
 * Character fields are found by reflection the first time any helper needs them. A missing field
 * is simply skipped. The Harmony patches gather target methods by name, so a name that is not
 * declared adds no target. Each patch lets the vanilla call run unless the character is seated.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HmmwvMod
{
    internal static class HumveePlayerUtil
    {
        /// <summary>
        /// Cached reflected Character fields. ResolveFields fills them; any that do not exist stay
        /// null, and the code that writes them skips them.
        /// </summary>
        private static FieldInfo _zanimField;
        private static FieldInfo _crouchField;
        private static FieldInfo _fallField;
        private static FieldInfo _fallingField;
        private static FieldInfo _fallTimerField;
        private static FieldInfo _fallSpeedField;
        private static FieldInfo _lastGroundTouchField;
        private static FieldInfo _groundContactField;
        /// <summary>
        /// Set before the lookups, so resolution is tried once even when fields are missing.
        /// </summary>
        private static bool _fieldsResolved;

        internal static Rigidbody GetBody(Player player)
        {
            return player != null ? player.GetComponent<Rigidbody>() : null;
        }

        internal static void SyncTransform(Player player, Vector3 position, Quaternion rotation)
        {
            if (player == null)
            {
                return;
            }

            // Transform and body move together and the body's velocity is zeroed, so physics does
            // not pull the player back from the new pose.
            player.transform.SetPositionAndRotation(position, rotation);
            SyncBodyPosition(player, position, true, rotation);
        }

        internal static void SyncPositionOnly(Player player, Vector3 position)
        {
            if (player == null)
            {
                return;
            }

            // Only the position changes. The body keeps its own rotation because syncRotation is
            // false.
            player.transform.position = position;
            SyncBodyPosition(player, position, false, player.transform.rotation);
        }

        /// <summary>Mount onto vehicle — do not use vanilla TeleportTo (world import).</summary>
        internal static void SetTransformDirect(Player player, Vector3 position, Quaternion rotation)
        {
            if (player == null)
            {
                return;
            }

            player.transform.SetPositionAndRotation(position, rotation);
            SyncBodyPosition(player, position, true, rotation);
        }

        private static void SyncBodyPosition(Player player, Vector3 position, bool syncRotation, Quaternion rotation)
        {
            Rigidbody body = GetBody(player);
            if (body == null)
            {
                return;
            }

            body.position = position;
            if (syncRotation)
            {
                body.rotation = rotation;
            }

            // Velocity is zeroed whether or not rotation was synced.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        internal static void KeepInvulnerable(Player player)
        {
            if (player == null)
            {
                return;
            }

            // Health and stamina are topped up by the difference to their maximum, e.g. health 60
            // of 100 calls Heal(40, false). Nothing happens when already full.
            float maxHealth = player.GetMaxHealth();
            float health = player.GetHealth();
            if (health < maxHealth)
            {
                player.Heal(maxHealth - health, false);
            }

            if (player.GetStamina() < player.GetMaxStamina())
            {
                player.AddStamina(player.GetMaxStamina() - player.GetStamina());
            }

            Rigidbody body = GetBody(player);
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        internal static void SetCollidersEnabled(Player player, bool enabled)
        {
            if (player == null)
            {
                return;
            }

            // The true argument includes inactive children, so colliders on disabled objects
            // switch too.
            Collider[] colliders = player.GetComponentsInChildren<Collider>(true);
            foreach (Collider col in colliders)
            {
                col.enabled = enabled;
            }
        }

        internal static void SetSeatedPose(Player player, bool seated)
        {
            if (player == null)
            {
                return;
            }

            ResolveFields();

            // The crouch field is written before the animator lookup, so it changes even when
            // m_zanim cannot be read.
            if (_crouchField != null)
            {
                _crouchField.SetValue(player, seated);
            }

            ZSyncAnimation zanim = GetZanim(player);
            if (zanim == null)
            {
                return;
            }

            zanim.SetBool("sit", seated);
            zanim.SetBool("crouch", seated);
            // Only seating clears run/walk state; unseating leaves it as it is.
            if (seated)
            {
                ZeroLocomotionAnim(player);
            }
        }

        /// <summary>Clear stale run/walk Animator state.</summary>
        internal static void ZeroLocomotionAnim(Player player)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                // Each call has its own try, so a failure in one still lets the other and the
                // animator reset run.
                player.SetRun(false);
            }
            catch
            {
            }

            try
            {
                player.SetWalk(false);
            }
            catch
            {
            }

            ZSyncAnimation zanim = GetZanim(player);
            if (zanim == null)
            {
                return;
            }

            // This also sets sit and crouch to true, so calling it on a standing player puts them
            // in the seated pose.
            zanim.SetBool("sit", true);
            zanim.SetBool("crouch", true);
            zanim.SetBool("run", false);
            zanim.SetBool("walk", false);
            SetAnimFloat(zanim, "s_forwardSpeed", 0f);
            SetAnimFloat(zanim, "s_sidewaySpeed", 0f);
            SetAnimBool(zanim, "s_inWater", false);
            SetAnimBool(zanim, "s_onGround", true);
        }

        private static void SetAnimFloat(ZSyncAnimation zanim, string field, float value)
        {
            // A static int field on Character with this name supplies the animator hash. Without
            // it the float falls back to the parameter name without its "s_" prefix, e.g.
            // "s_forwardSpeed" becomes "forwardSpeed".
            int hash = ReadStaticHash(field);
            if (hash != 0)
            {
                zanim.SetFloat(hash, value);
                return;
            }

            zanim.SetFloat(field.StartsWith("s_") ? field.Substring(2) : field, value);
        }

        private static void SetAnimBool(ZSyncAnimation zanim, string field, bool value)
        {
            // Unlike SetAnimFloat there is no name fallback. A missing hash leaves the bool
            // unchanged.
            int hash = ReadStaticHash(field);
            if (hash != 0)
            {
                zanim.SetBool(hash, value);
            }
        }

        private static int ReadStaticHash(string fieldName)
        {
            FieldInfo f = typeof(Character).GetField(
                fieldName,
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // 0 means "not found" to both callers. It is also returned when the value cannot be
            // cast to int.
            if (f == null)
            {
                return 0;
            }

            try
            {
                return (int)f.GetValue(null);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>Keep player physics off while mounted — vanilla gravity/AttachStop snap you to the ground.</summary>
        internal static void SetPlayerPhysicsLocked(Player player, bool locked)
        {
            Rigidbody body = GetBody(player);
            if (body == null)
            {
                return;
            }

            // Locked makes the body kinematic without gravity; unlocked restores dynamic physics
            // with gravity. Velocity is zeroed both ways.
            body.isKinematic = locked;
            body.useGravity = !locked;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        internal static void SetPlayerBodyVisible(Player player, bool visible)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                // Only renderers under a child named "Visual" change. Without that child nothing
                // changes, and exceptions are swallowed.
                Transform visual = player.transform.Find("Visual");
                if (visual == null)
                {
                    return;
                }

                Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in renderers)
                {
                    r.enabled = visible;
                }
            }
            catch
            {
            }
        }

        internal static void ResetFallState(Player player)
        {
            if (player == null)
            {
                return;
            }

            ResolveFields();
            // All field writes share one try, so an exception stops the remaining writes. The body
            // reset below still runs.
            try
            {
                if (_fallField != null)
                {
                    _fallField.SetValue(player, 0f);
                }

                if (_fallingField != null)
                {
                    _fallingField.SetValue(player, false);
                }

                if (_fallTimerField != null)
                {
                    _fallTimerField.SetValue(player, 0f);
                }

                if (_fallSpeedField != null)
                {
                    _fallSpeedField.SetValue(player, 0f);
                }

                // The ray starts 0.3 m above the feet and is 1.2 m long, so it finds ground up to
                // 0.9 m below them. normal.y > 0.4 accepts slopes under about 66°. It tests all
                // layers (~0) and ignores triggers.
                Vector3 origin = player.transform.position + Vector3.up * 0.3f;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 1.2f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.normal.y > 0.4f)
                {
                    // On ground, the last ground touch is stamped with the current time and
                    // contact is set. Otherwise contact is cleared and the last touch time is
                    // kept.
                    if (_lastGroundTouchField != null)
                    {
                        _lastGroundTouchField.SetValue(player, Time.time);
                    }

                    if (_groundContactField != null)
                    {
                        _groundContactField.SetValue(player, true);
                    }
                }
                else if (_groundContactField != null)
                {
                    _groundContactField.SetValue(player, false);
                }
            }
            catch
            {
            }

            Rigidbody body = GetBody(player);
            if (body != null)
            {
                // The body is always made dynamic with gravity here, which reverses
                // SetPlayerPhysicsLocked(player, true).
                body.isKinematic = false;
                body.useGravity = true;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        internal static void ForceStandUp(Player player)
        {
            if (player == null)
            {
                return;
            }

            ResolveFields();

            if (_crouchField != null)
            {
                _crouchField.SetValue(player, false);
            }

            ZSyncAnimation zanim = GetZanim(player);
            if (zanim != null)
            {
                // The standing flags are cleared before AttachStop, along with the bed and emote
                // states that also hold a resting pose.
                zanim.SetBool("sit", false);
                zanim.SetBool("crouch", false);
                zanim.SetBool("inBed", false);
                zanim.SetBool("emote", false);
                zanim.SetBool("emote_sit", false);
            }

            try
            {
                // The try swallows failures, so the velocity reset below still runs.
                player.AttachStop();
            }
            catch
            {
            }

            Rigidbody body = GetBody(player);
            if (body != null)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        internal static void ResetLocomotion(Player player)
        {
            // Does exactly what ForceStandUp does.
            ForceStandUp(player);
        }

        private static ZSyncAnimation GetZanim(Player player)
        {
            ResolveFields();
            // Null when m_zanim was not found or holds something other than a ZSyncAnimation.
            return _zanimField?.GetValue(player) as ZSyncAnimation;
        }

        private static void ResolveFields()
        {
            if (_fieldsResolved)
            {
                return;
            }

            _fieldsResolved = true;
            _zanimField = typeof(Character).GetField("m_zanim", BindingFlags.NonPublic | BindingFlags.Instance);
            _crouchField = typeof(Character).GetField("m_crouch", BindingFlags.NonPublic | BindingFlags.Instance);
            _fallField = typeof(Character).GetField("m_fall", BindingFlags.NonPublic | BindingFlags.Instance);
            _fallingField = typeof(Character).GetField("m_falling", BindingFlags.NonPublic | BindingFlags.Instance);
            _fallTimerField = typeof(Character).GetField("m_fallTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            _fallSpeedField = typeof(Character).GetField("m_fallSpeed", BindingFlags.NonPublic | BindingFlags.Instance);
            _lastGroundTouchField = typeof(Character).GetField("m_lastGroundTouch", BindingFlags.NonPublic | BindingFlags.Instance);
            _groundContactField = typeof(Character).GetField("m_groundContact", BindingFlags.NonPublic | BindingFlags.Instance);
        }
    }

    [HarmonyPatch]
    internal static class HumveeSeatedFootStepSkipPatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            // A HashSet keeps each overload once; every declared overload whose name matches is
            // added.
            HashSet<MethodBase> list = new HashSet<MethodBase>();
            Type fs = typeof(FootStep);
            AddAllNamed(list, fs, "CustomUpdate", "UpdateFootstep", "UpdateFootlessFootstep",
                "UpdateFootstepCurveTrigger", "OnFoot", "DoEffect", "RPC_Step");
            // The logged count shows how many of the listed names resolved to methods.
            Plugin.Log.LogInfo($"Seated FootStep skip: {list.Count} methods");
            return list;
        }

        /// <summary>
        /// Looked up on the first call to CharacterOf and reused afterwards.
        /// </summary>
        private static FieldInfo _characterField;

        private static bool Prefix(FootStep __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // Skips the footstep method while the owning character is seated.
            return !HumveeSeating.IsCharacterSeated(CharacterOf(__instance));
        }

        internal static Character CharacterOf(FootStep fs)
        {
            if (fs == null)
            {
                return null;
            }

            if (_characterField == null)
            {
                _characterField = AccessTools.Field(typeof(FootStep), "m_character");
            }

            Character result = _characterField != null ? _characterField.GetValue(fs) as Character : null;
            // If the field is missing or holds null, a Character component on the same object is
            // used instead.
            return result != null ? result : fs.GetComponent<Character>();
        }

        internal static void AddAllNamed(HashSet<MethodBase> list, Type type, params string[] names)
        {
            if (type == null)
            {
                return;
            }

            // Only methods declared on this type are scanned. Inherited methods with a matching
            // name are not included.
            var all = AccessTools.GetDeclaredMethods(type);
            if (all == null)
            {
                return;
            }

            foreach (MethodInfo m in all)
            {
                if (m == null)
                {
                    continue;
                }

                // Every name is compared against every method. A name repeated in the list still
                // adds the method once because of the HashSet.
                for (int n = 0; n < names.Length; n++)
                {
                    if (m.Name == names[n])
                    {
                        list.Add(m);
                    }
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class HumveeSeatedAnimEventSkipPatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            HashSet<MethodBase> list = new HashSet<MethodBase>();
            // Targets the FootStep animation event, so seated characters do not trigger footsteps
            // from animation.
            HumveeSeatedFootStepSkipPatch.AddAllNamed(list, typeof(CharacterAnimEvent), "FootStep");
            return list;
        }

        private static FieldInfo _characterField;

        private static bool Prefix(CharacterAnimEvent __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            if (_characterField == null)
            {
                _characterField = AccessTools.Field(typeof(CharacterAnimEvent), "m_character");
            }

            Character c = _characterField != null
                ? _characterField.GetValue(__instance) as Character
                : null;
            // As in CharacterOf, a Character component on the same object is used when the field
            // gives nothing.
            if (c == null)
            {
                c = __instance.GetComponent<Character>();
            }

            return !HumveeSeating.IsCharacterSeated(c);
        }
    }

    [HarmonyPatch]
    internal static class HumveeSeatedCharacterAudioSkipPatch
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            HashSet<MethodBase> list = new HashSet<MethodBase>();
            // Walking, swimming, water and continuous-effect updates are all skipped while seated;
            // absent names are ignored.
            HumveeSeatedFootStepSkipPatch.AddAllNamed(list, typeof(Character),
                "UpdateWalking", "UpdateSwimming", "OnSwimming", "UpdateWater",
                "UpdateAshlandsWater", "UpdateContinousEffects", "SetLiquidLevel", "CalculateLiquidDepth");
            Plugin.Log.LogInfo($"Seated Character audio skip: {list.Count} methods");
            return list;
        }

        private static bool Prefix(Character __instance)
        {
            // A null instance lets vanilla run.
            return __instance == null || !HumveeSeating.IsCharacterSeated(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "SetupContinuousEffect")]
    internal static class HumveeSeatedSetupContinuousEffectPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Continuous effects are not set up for seated characters.
            return __instance == null || !HumveeSeating.IsCharacterSeated(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    internal static class HumveeSeatedCharacterFixedUpdatePatch
    {
        private static void Prefix(Character __instance)
        {
            if (__instance == null || !HumveeSeating.IsCharacterSeated(__instance))
            {
                return;
            }

            // Runs before every fixed update of a seated character; unseated characters are left
            // alone.
            HumveeSeatedAudioMute.ForceDry(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "SyncVelocity")]
    internal static class HumveeSeatedSyncVelocityPatch
    {
        private static void Prefix(Character __instance)
        {
            if (__instance == null || !HumveeSeating.IsCharacterSeated(__instance))
            {
                return;
            }

            // Velocity is zeroed before vanilla SyncVelocity, so the sync works from a stationary
            // character.
            __instance.SetVelocity(Vector3.zero);
        }
    }
}

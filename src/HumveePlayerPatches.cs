/*
 * Harmony patches on Character and Player that change vanilla behaviour for Humvee occupants.
 * While HumveeSeating.BlockDetach is set, they pin the local player's body, skip vanilla
 * AttachStop and strip movement inputs. Death of the local player is passed to HumveeSeating
 * first. Damage, fall handling, fall damage, noise and status effects whose names contain certain
 * fragments are suppressed for any character HumveePlayerProtection reports as protected. A prefix
 * returning false skips the vanilla method.
 */
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    [HarmonyPatch(typeof(Character), "UpdateBody")]
    internal static class CharacterUpdateBodyPatch
    {
        private static void Postfix(Character __instance)
        {
            // Affects the local player only; other characters' bodies are left to vanilla physics.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            if (!HumveeSeating.BlockDetach)
            {
                return;
            }

            Rigidbody body = HumveePlayerUtil.GetBody(__instance as Player);
            if (body == null)
            {
                return;
            }

            // After vanilla UpdateBody, the body is put back on the transform with zero velocity,
            // so physics cannot carry the player off the seat.
            body.position = __instance.transform.position;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }

    [HarmonyPatch(typeof(Character), "AttachStop")]
    internal static class AttachStopPatch
    {
        private static bool Prefix(Character __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            if (!HumveeSeating.BlockDetach)
            {
                return true;
            }

            // Returning false skips vanilla AttachStop for the local player while detach is
            // blocked.
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeathHumveePatch
    {
        private static void Prefix(Character __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // The prefix runs before vanilla death handling, with the local player cast to Player.
            HumveeSeating.HandlePlayerDeath(__instance as Player);
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class PlayerDamageBlockPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Damage, RPC_Damage and ApplyDamage all use the same rule, so no entry point lets a
            // blocked hit through.
            return HumveePlayerProtection.AllowDamage(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PlayerRpcDamageBlockPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            return HumveePlayerProtection.AllowDamage(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class PlayerApplyDamageBlockPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            return HumveePlayerProtection.AllowDamage(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), "CheckFall")]
    internal static class PlayerCheckFallBlockPatch
    {
        private static bool Prefix(Character __instance)
        {
            // False skips vanilla CheckFall, and the DeathByFall patch below does the same, for
            // protected characters.
            return !HumveePlayerProtection.ShouldBlock(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "DeathByFall")]
    internal static class PlayerDeathByFallBlockPatch
    {
        private static bool Prefix(Character __instance)
        {
            return !HumveePlayerProtection.ShouldBlock(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "ModifyFallDamage")]
    internal static class PlayerModifyFallDamageBlockPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            // As a postfix it overwrites the vanilla result with 0 for protected characters,
            // whatever the computed fall damage was.
            if (HumveePlayerProtection.ShouldBlock(__instance))
            {
                __result = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(Character), "AddNoise")]
    internal static class PlayerAddNoiseBlockPatch
    {
        private static bool Prefix(Character __instance)
        {
            // Only the local player's protected flag is checked here, not whether a character is
            // seated.
            if (__instance == Player.m_localPlayer && HumveeSeating.IsPlayerProtected())
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "AddSE")]
    internal static class PlayerAddSeBlockPatch
    {
        private static bool Prefix(Character __instance, string name)
        {
            // Characters that are not protected keep every status effect.
            if (!HumveePlayerProtection.ShouldBlock(__instance))
            {
                return true;
            }

            if (string.IsNullOrEmpty(name))
            {
                return true;
            }

            // Case-insensitive substring match, so a fragment anywhere in the name blocks the
            // effect. Example: "Burning" lowercases to "burning", which contains "burn".
            string lower = name.ToLowerInvariant();
            if (lower.Contains("burn")
                || lower.Contains("poison")
                || lower.Contains("frost")
                || lower.Contains("freeze")
                || lower.Contains("wet")
                || lower.Contains("lightning")
                || lower.Contains("smoke")
                || lower.Contains("tar")
                || lower.Contains("damage")
                || lower.Contains("cold")
                || lower.Contains("heat"))
            {
                return false;
            }

            return true;
        }
    }

    internal static class HumveePlayerProtection
    {
        internal static bool ShouldBlock(Character character)
        {
            // A null character is never blocked.
            if (character == null)
            {
                return false;
            }

            // Checks run in order: seated, then the exit-protection window, then the local
            // player's protected flag.
            if (HumveeSeating.IsCharacterSeated(character))
            {
                return true;
            }

            if (HumveeSeating.IsExitProtected(character))
            {
                return true;
            }

            return character == Player.m_localPlayer && HumveeSeating.IsPlayerProtected();
        }

        internal static bool AllowDamage(Character character, HitData hit)
        {
            // Turret hits pass even when the character is otherwise protected.
            if (IsTurretHit(hit))
            {
                return true;
            }

            return !ShouldBlock(character);
        }

        internal static bool IsTurretHit(HitData hit)
        {
            // Any exception while reading the hit type counts as not a turret hit.
            try
            {
                return hit != null && hit.m_hitType == HitData.HitType.Turret;
            }
            catch
            {
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class BlockPlayerControlsPatch
    {
        private static bool Prefix(
            Player __instance,
            ref Vector3 movedir,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold,
            ref bool jump,
            ref bool crouch,
            ref bool run,
            ref bool autoRun,
            ref bool dodge)
        {
            // Other players' controls pass through unchanged.
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            if (VehiclePlacement.IsActive)
            {
                // During vehicle placement only attack and block inputs are cleared; movement
                // still works. Returning true lets vanilla SetControls run with the changed
                // arguments.
                attack = false;
                attackHold = false;
                secondaryAttack = false;
                secondaryAttackHold = false;
                block = false;
                blockHold = false;
                return true;
            }

            if (!HumveeSeating.BlockDetach)
            {
                return true;
            }

            // While detach is blocked, movement, jump, run, dodge and attacks are cleared. Block,
            // crouch and autoRun pass through unchanged.
            movedir = Vector3.zero;
            jump = false;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            run = false;
            dodge = false;

            return true;
        }
    }
}

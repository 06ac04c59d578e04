/*
 * Turns vehicle impacts into damage on natural world objects. TryBreakOnImpact sets a speed
 * threshold and damage from the profile and from whether the hit object's transform chain is named
 * like a stump or a tree or log. It then finds the first matching target type and sends chop or
 * pickaxe damage through ApplyChopDamage or ApplyPickDamage, which both build their HitData in
 * BuildHit. TrySuperBreak skips the speed and name tests and hits any non-player destructible with
 * every tool type at once. Each path keeps its own static table of per-target Time.time expiry
 * values, and old entries are pruned once a table grows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod;

/// <summary>
/// Breaks trees, stumps, logs and rocks the vehicle drives into.
/// </summary>
internal static class HumveeWorldCollision
{
    /// <summary>
    /// Maps a root object's instance ID to the Time.time until which impact breaks on it are
    /// ignored; MarkHit writes and prunes it.
    /// </summary>
    private static readonly Dictionary<int, float> HitCooldownUntil = new(64);
    /// <summary>
    /// Separate expiry table for TrySuperBreak, keyed by the destructible component's ID, so forced
    /// breaks and impact breaks never block each other.
    /// </summary>
    private static readonly Dictionary<int, float> SuperCooldownUntil = new();
    /// <summary>
    /// Earliest Time.time at which MarkHit may next scan HitCooldownUntil for expired entries.
    /// </summary>
    private static float _nextCleanupAt;

    /// <summary>
    /// Returns true only when damage was sent. Checks run in order: speed threshold, then cooldown,
    /// then the first matching target among TreeBase, TreeLog, MineRock, MineRock5, a rock-named
    /// non-player IDestructible, and finally any IDestructible named like a tree or log. Example
    /// with a profile base of 20 and 2 per km/h: at 30 km/h damage is max(20, 60) = 60, so a
    /// TreeLog not named as a stump takes 51.
    /// </summary>
    internal static bool TryBreakOnImpact(
        GameObject hitGo,
        float speedKmh,
        Vector3 velocity,
        Vector3 contactPoint,
        Player attacker,
        HumveeConfig.DriveProfile? profile = null)
    {
        if (hitGo == null)
        {
            return false;
        }

        // Objects under a HumveeDestructible are rejected before any other test, so they never
        // take damage from this path.
        if (hitGo.GetComponentInParent<HumveeDestructible>() != null)
        {
            return false;
        }

        var p = profile ?? HumveeConfig.GetDriveProfile("humvee");
        bool stump = LooksLikeStump(hitGo);
        // A stump always counts as tree or log, so a stump-named object with no TreeBase or
        // TreeLog can still reach the generic destructible fallback at the end.
        bool treeOrLog = stump || LooksLikeTreeOrLog(hitGo);

        float minSpeed = stump ? p.StumpMinSpeedKmh : p.VegetationMinSpeedKmh;
        if (speedKmh < minSpeed)
        {
            return false;
        }

        // The cooldown is keyed on the root object, so several colliders belonging to one object
        // share a single cooldown.
        int id = hitGo.transform.root != null ? hitGo.transform.root.gameObject.GetInstanceID() : hitGo.GetInstanceID();
        float cooldown = stump ? p.StumpHitCooldown : p.VegetationHitCooldown;
        if (HitCooldownUntil.TryGetValue(id, out var until) && Time.time < until)
        {
            return false;
        }

        // Speed-scaled damage never drops below the vegetation base, and for stumps also never
        // below the stump base.
        float damage = Mathf.Max(p.VegetationBaseDamage, speedKmh * p.VegetationDamagePerKmh);
        if (stump)
        {
            damage = Mathf.Max(damage, p.StumpBaseDamage);
        }

        // The first match in this chain wins, so a hit that finds both a TreeBase and a TreeLog is
        // treated as a tree.
        var tree = hitGo.GetComponent<TreeBase>() ?? hitGo.GetComponentInParent<TreeBase>();
        if (tree != null)
        {
            ApplyChopDamage(tree, damage, velocity, contactPoint, attacker);
            // The cooldown is set only after damage is sent; every early return leaves the target
            // free to be hit on the next contact.
            MarkHit(id, cooldown);
            return true;
        }

        var log = hitGo.GetComponent<TreeLog>() ?? hitGo.GetComponentInParent<TreeLog>();
        if (log != null)
        {
            ApplyChopDamage(log, damage * (stump ? 1.25f : 0.85f), velocity, contactPoint, attacker);
            MarkHit(id, cooldown);
            return true;
        }

        var mine = hitGo.GetComponent<MineRock>() ?? hitGo.GetComponentInParent<MineRock>();
        if (mine != null)
        {
            ApplyPickDamage(mine, damage, velocity, contactPoint, attacker);
            MarkHit(id, cooldown);
            return true;
        }

        var mine5 = hitGo.GetComponent<MineRock5>() ?? hitGo.GetComponentInParent<MineRock5>();
        if (mine5 != null)
        {
            ApplyPickDamage(mine5, damage * 1.1f, velocity, contactPoint, attacker);
            MarkHit(id, cooldown);
            return true;
        }

        // Rock-named objects count only when they are not a player-placed Piece, so player-built
        // pieces with stone-like names are left alone.
        var rockPiece = hitGo.GetComponentInParent<Piece>();
        if (LooksLikeRockOrStone(hitGo) && (rockPiece == null || !rockPiece.IsPlacedByPlayer()))
        {
            var stone = hitGo.GetComponent<IDestructible>() ?? hitGo.GetComponentInParent<IDestructible>();
            if (stone != null && stone is not HumveeDestructible)
            {
                ApplyPickDamage(stone, damage * 0.85f, velocity, contactPoint, attacker);
                MarkHit(id, cooldown);
                return true;
            }
        }

        // Past this point only tree- or log-named objects are damaged; any other unmatched object
        // returns false without starting a cooldown.
        if (!treeOrLog)
        {
            return false;
        }

        var destructible = hitGo.GetComponent<IDestructible>() ?? hitGo.GetComponentInParent<IDestructible>();
        if (destructible == null || destructible is HumveeDestructible)
        {
            return false;
        }

        // The fallback deals 1.5 times the speed damage to stumps and 0.7 times to other
        // vegetation, e.g. 60 becomes 90 or 42.
        ApplyChopDamage(destructible, damage * (stump ? 1.5f : 0.7f), velocity, contactPoint, attacker);
        MarkHit(id, cooldown);
        return true;
    }

    /// <summary>
    /// Forced break: chop, pickaxe and blunt damage at tool tier 1000 on a natural destructible,
    /// with a per-target cooldown.
    /// </summary>
    internal static bool TrySuperBreak(
        GameObject hitGo,
        Vector3 velocity,
        Vector3 contactPoint,
        Player attacker,
        float damage,
        float cooldown)
    {
        // Rejects vehicles, characters and terrain heightmaps along with HumveeDestructible
        // targets, so only world objects can be force-broken.
        if (hitGo == null ||
            hitGo.GetComponentInParent<HumveeDestructible>() != null ||
            hitGo.GetComponentInParent<HumveeVehicleController>() != null ||
            hitGo.GetComponentInParent<Character>() != null ||
            hitGo.GetComponent<Heightmap>() != null)
        {
            return false;
        }

        var piece = hitGo.GetComponentInParent<Piece>();
        if (piece != null && piece.IsPlacedByPlayer())
        {
            return false;
        }

        IDestructible destructible = hitGo.GetComponent<IDestructible>() ?? hitGo.GetComponentInParent<IDestructible>();
        if (destructible == null || destructible is HumveeDestructible)
        {
            return false;
        }

        // The ID comes from the destructible component when it is a Component, so colliders that
        // share one destructible also share one cooldown.
        int id = (destructible as Component) != null
            ? ((Component)destructible).GetInstanceID()
            : hitGo.GetInstanceID();
        if (SuperCooldownUntil.TryGetValue(id, out float until) && Time.time < until)
        {
            return false;
        }

        // The expiry is stored before damage is applied, so a repeat call for the same target
        // inside the window returns false.
        SuperCooldownUntil[id] = Time.time + cooldown;

        // Unlike MarkHit, this pruning has no time throttle: every call made while more than 400
        // entries are stored scans the whole table, and it removes only entries that have already
        // expired.
        if (SuperCooldownUntil.Count > 400)
        {
            var stale = new List<int>();
            foreach (var kv in SuperCooldownUntil)
            {
                if (kv.Value < Time.time)
                {
                    stale.Add(kv.Key);
                }
            }

            foreach (int k in stale)
            {
                SuperCooldownUntil.Remove(k);
            }
        }

        var hit = BuildHit(damage, velocity, contactPoint, attacker);
        hit.m_damage.m_chop = damage;
        hit.m_damage.m_pickaxe = damage;
        hit.m_damage.m_blunt = damage;
        // Unlike ApplyChopDamage and ApplyPickDamage, which send one main type plus partial blunt
        // at tier 4, this hit carries the full amount as chop, pickaxe and blunt at once.
        hit.m_toolTier = 1000;
        destructible.Damage(hit);
        return true;
    }

    /// <summary>
    /// Uses the same name tests as TryBreakOnImpact; LooksLikeTreeOrLog also matches "stump", so
    /// the stump test here only returns early.
    /// </summary>
    internal static bool IsStumpOrLogObstacle(GameObject hitGo)
    {
        return hitGo != null && (LooksLikeStump(hitGo) || LooksLikeTreeOrLog(hitGo));
    }

    /// <summary>
    /// Sets the target's expiry, then prunes expired entries at most once every 30 seconds and only
    /// when at least 200 are stored; the 30-second timer restarts even when the table is small.
    /// </summary>
    private static void MarkHit(int id, float cooldown)
    {
        HitCooldownUntil[id] = Time.time + cooldown;
        if (Time.time < _nextCleanupAt)
        {
            return;
        }

        _nextCleanupAt = Time.time + 30f;
        if (HitCooldownUntil.Count < 200)
        {
            return;
        }

        var stale = new List<int>();
        foreach (var kv in HitCooldownUntil)
        {
            if (kv.Value < Time.time)
            {
                stale.Add(kv.Key);
            }
        }

        foreach (int k in stale)
        {
            HitCooldownUntil.Remove(k);
        }
    }

    private static bool LooksLikeStump(GameObject go)
    {
        // Walks from the hit object up through every parent, so a child collider under a matching
        // name still counts; lowercasing makes the match ignore case.
        for (var t = go.transform; t != null; t = t.parent)
        {
            string n = t.name.ToLowerInvariant();
            if (n.Contains("stump") || n.Contains("stub") || n.Contains("stubbe"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeTreeOrLog(GameObject go)
    {
        for (var t = go.transform; t != null; t = t.parent)
        {
            string n = t.name.ToLowerInvariant();
            if (n.Contains("tree") || n.Contains("log") || n.Contains("stump") ||
                n.Contains("beech") || n.Contains("birch") || n.Contains("fir") ||
                n.Contains("oak") || n.Contains("pine") || n.Contains("ancient") ||
                n.Contains("bush") || n.Contains("shrub"))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeRockOrStone(GameObject go)
    {
        for (var t = go.transform; t != null; t = t.parent)
        {
            string n = t.name.ToLowerInvariant();
            // A name match alone does not cause damage, because TryBreakOnImpact still requires an
            // IDestructible and a target that is not a player-placed piece.
            if (n.Contains("rock") || n.Contains("stone") || n.Contains("boulder") ||
                n.Contains("mine") || n.Contains("ore") || n.Contains("vein") ||
                n.Contains("frac") || n.Contains("copper") || n.Contains("tin") ||
                n.Contains("silver") || n.Contains("iron") || n.Contains("blackmetal") ||
                n.Contains("flametal") || n.Contains("meteorite") || n.Contains("leviathan") ||
                n.Contains("mudpile") || n.Contains("monolith") || n.Contains("pillar") ||
                n.Contains("tarlump") || n.Contains("crystal") || n.Contains("obsidian") ||
                n.Contains("granite") || n.Contains("widestone") || n.Contains("highstone"))
            {
                return true;
            }
        }

        return false;
    }

    private static void ApplyChopDamage(
        IDestructible target, float damage, Vector3 velocity, Vector3 contactPoint, Player attacker)
    {
        var hit = BuildHit(damage, velocity, contactPoint, attacker);
        hit.m_damage.m_chop = damage;
        // Chop hits carry half as much blunt as chop, while pickaxe hits carry 0.65 of the pickaxe
        // amount as blunt.
        hit.m_damage.m_blunt = damage * 0.5f;
        hit.m_toolTier = 4;
        target.Damage(hit);
    }

    private static void ApplyPickDamage(
        IDestructible target, float damage, Vector3 velocity, Vector3 contactPoint, Player attacker)
    {
        var hit = BuildHit(damage, velocity, contactPoint, attacker);
        hit.m_damage.m_pickaxe = damage;
        hit.m_damage.m_blunt = damage * 0.65f;
        hit.m_toolTier = 4;
        target.Damage(hit);
    }

    private static HitData BuildHit(float damage, Vector3 velocity, Vector3 contactPoint, Player attacker)
    {
        var hit = new HitData();
        hit.m_point = contactPoint;
        // Velocity below 0.1 m/s (squared magnitude 0.01) falls back to world forward, so the hit
        // direction is never a zero vector.
        hit.m_dir = velocity.sqrMagnitude > 0.01f ? velocity.normalized : Vector3.forward;
        // Push is 15% of damage capped at 80: 200 damage pushes 30, and 600 damage would push 90
        // but is cut to 80.
        hit.m_pushForce = Mathf.Min(damage * 0.15f, 80f);
        if (attacker != null)
        {
            hit.SetAttacker(attacker);
        }

        return hit;
    }
}

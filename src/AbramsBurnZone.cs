/*
 * Spawns a timed fire zone at a point: a GameObject with a point light, a looping particle system
 * and emissive sphere blobs. Update counts it down from M1A2Config.BurnSeconds and then destroys
 * it. When applyDamage is true, the zone keeps the turret and calls its ApplyBurnTick at the
 * zone's position every M1A2Config.BurnTick seconds, and StokeNearbyFires scatters self-expiring
 * embers over the ground and nearby colliders. When applyDamage is false, the turret reference is
 * null and the zone is only visual. AttachFire and AttachBlob expose embers and blobs to other
 * callers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod;

/// <summary>Area burn: sheets the surrounding ground / structures with fire-blob flames for ~12 s.</summary>
internal class AbramsBurnZone : MonoBehaviour
{
    private TankTurret _turret;
    private Player _attacker;
    private float _life;
    private float _nextTick;

    internal static void Spawn(Vector3 point, TankTurret turret, Player attacker, bool applyDamage)
    {
        var go = new GameObject("m1a2_burn_zone") { transform = { position = point } };
        var zone = go.AddComponent<AbramsBurnZone>();
        // Storing null here is what turns damage off: the null-conditional call in Update then
        // skips every burn tick, while the attacker is still kept.
        zone._turret = applyDamage ? turret : null;
        zone._attacker = attacker;
        zone._life = M1A2Config.BurnSeconds;
        // Zero makes the first burn tick fire on the zone's first Update.
        zone._nextTick = 0f;
        SpawnFireFx(go, point);
        TryValheimFireVfx(point);
        if (applyDamage) StokeNearbyFires(point, turret, attacker);
    }

    private void Update()
    {
        _life -= Time.deltaTime;
        // Destroying the zone also removes its child flames and blobs; embers from
        // StokeNearbyFires are separate objects with their own timed destroy.
        if (_life <= 0f) { Destroy(gameObject); return; }
        if (Time.time < _nextTick) return;
        // Ticks are scheduled on absolute Time.time, so a long frame produces at most one tick
        // rather than catching up on missed ones.
        _nextTick = Time.time + M1A2Config.BurnTick;
        _turret?.ApplyBurnTick(transform.position, _attacker);
    }

    private static void SpawnFireFx(GameObject go, Vector3 point)
    {
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.48f, 0.12f);
        light.range = 12f;
        light.intensity = 11f;

        var flames = new GameObject("flame");
        flames.transform.SetParent(go.transform, false);
        var fire = flames.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared first because Unity does not allow changing
        // main.duration while a system plays; Play restarts it once setup is done.
        fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = fire.main;
        main.loop = true;
        main.playOnAwake = true;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.15f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(2.4f);
        // Orange fire tint.
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.45f, 0.08f, 0.95f));
        main.maxParticles = 96;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // Flames rise.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.35f);
        var emission = fire.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(48f);
        var shape = fire.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 1.65f;
        var col = fire.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(new[]
        {
            new GradientColorKey(new Color(1f, 0.85f, 0.25f), 0f),
            new GradientColorKey(new Color(1f, 0.28f, 0.04f), 0.45f),
            new GradientColorKey(new Color(0.12f, 0.08f, 0.06f), 1f),
        }, new[]
        {
            new GradientAlphaKey(0.15f, 0f),
            new GradientAlphaKey(0.9f, 0.12f),
            new GradientAlphaKey(0.55f, 0.55f),
            new GradientAlphaKey(0f, 1f),
        });
        col.color = new ParticleSystem.MinMaxGradient(grad);
        var prend = go.GetComponent<ParticleSystemRenderer>();
        if (prend == null)
            prend = flames.GetComponent<ParticleSystemRenderer>();
        if (prend != null)
        {
            prend.renderMode = ParticleSystemRenderMode.Billboard;
            prend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        MaterialShaderFixer.ApplyParticle(fire, new Color(1f, 0.5f, 0.1f, 0.8f), true);
        fire.Play();

        AddFireBlob(go.transform, Vector3.up * 0.4f, 2.8f, new Color(1f, 0.85f, 0.25f, 1f));
        AddFireBlob(go.transform, Vector3.up * 1.1f, 3.6f, new Color(1f, 0.35f, 0.05f, 0.95f));
        AddFireBlob(go.transform, Vector3.up * 1.9f, 2.4f, new Color(1f, 0.18f, 0.02f, 0.8f));
    }

    private static void StokeNearbyFires(Vector3 point, TankTurret turret, Player attacker)
    {
        // Ring of embers sheeting the impact-site ground + small fires for nearby props.
        for (int i = 0; i < 6; i++)
        {
            // Six embers at 60 degree steps on a 2.35 m circle: for i = 1 the offset is (cos 60°,
            // 0, sin 60°) × 2.35 ≈ (1.18, 0, 2.04), lifted 8 cm.
            float ang = i * 60f * Mathf.Deg2Rad;
            SpawnEmber(point + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 2.35f + Vector3.up * 0.08f, null);
        }

        var cols = Physics.OverlapSphere(point, M1A2Config.IncendiarySplash, ~0, QueryTriggerInteraction.Ignore);
        if (cols == null) return;
        int firesSpawned = 0;
        var seen = new HashSet<int>();
        // At most 16 fires are spawned, however many colliders the sphere returns; skipped
        // colliders do not count toward the cap.
        for (int i = 0; i < cols.Length && firesSpawned < 16; i++)
        {
            var col = cols[i];
            if (col == null) continue;
            // Colliders in the firing tank's own hierarchy are skipped so the turret does not set
            // fire to itself.
            if (turret != null && col.transform.root == turret.transform.root) continue;
            int rootId = col.transform.root.GetInstanceID();
            // Deduplicates by root object, so a structure made of many colliders gets one ember,
            // at the first of its colliders returned.
            if (!seen.Add(rootId)) continue;
            var hit = col.ClosestPoint(point);
            // Embers on props are parented to the hit collider so they follow it and are destroyed
            // with it; embers on terrain stay unparented.
            Transform attach = IsTerrain(col) ? null : col.transform;
            SpawnEmber(hit + Vector3.up * 0.15f, attach);
            TryValheimFireVfx(hit);
            firesSpawned++;
        }
    }

    private static bool IsTerrain(Collider col)
    {
        if (col == null) return false;
        // Compared by type name; a Heightmap on the collider or its root also counts as ground.
        if (col.GetType().Name == "TerrainCollider") return true;
        return col.GetComponent<Heightmap>() != null || col.transform.root.GetComponent<Heightmap>() != null;
    }

    /// <summary>Ignite a building / structure part with embers, once per part.</summary>
    internal static void AttachFire(Transform host, Vector3 worldPoint)
    {
        if (host == null) return;
        // Only direct children of host named m1a2_ember count, so once an ember's timed destroy
        // removes it, the same host can be ignited again.
        for (int i = 0; i < host.childCount; i++)
            if (host.GetChild(i).name == "m1a2_ember") return;
        SpawnEmber(worldPoint, host);
    }

    internal static void AttachBlob(Transform parent, Vector3 localPos, float size, Color color) =>
        AddFireBlob(parent, localPos, size, color);

    private static void SpawnEmber(Vector3 point, Transform follow)
    {
        var go = new GameObject("m1a2_ember");
        go.transform.position = point;
        if (follow != null)
            go.transform.SetParent(follow, worldPositionStays: true);

        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.40f, 0.08f);
        light.range = 5.5f;
        light.intensity = 5.5f;

        AddFireBlob(go.transform, Vector3.up * 0.25f, 1.8f, new Color(1f, 0.7f, 0.15f, 1f));
        AddFireBlob(go.transform, Vector3.up * 0.85f, 2.4f, new Color(1f, 0.28f, 0.04f, 0.9f));

        // Each ember removes itself after BurnSeconds, whether or not the zone that spawned it
        // still exists.
        Destroy(go, M1A2Config.BurnSeconds);
    }

    private static void AddFireBlob(Transform parent, Vector3 localPos, float size, Color color)
    {
        // Emissive flame lump.
        var blob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        // The primitive's collider is destroyed so blobs do not block shell sphere casts or burn
        // overlaps.
        Destroy(blob.GetComponent<Collider>());
        blob.name = "fire_blob";
        blob.transform.SetParent(parent, false);
        blob.transform.localPosition = localPos;
        blob.transform.localScale = Vector3.one * size;
        var r = blob.GetComponent<MeshRenderer>();
        if (r != null)
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var mat = MaterialShaderFixer.MakeFx(color, true);
            if (mat != null) r.material = mat;
        }
    }

    private static void TryValheimFireVfx(Vector3 point)
    {
        var scene = ZNetScene.instance;
        if (scene == null) return;
        // Uses the first of these prefab names the scene can provide; if none exists, no game
        // effect is added.
        var fx = scene.GetPrefab("vfx_FireWork") ??
                 scene.GetPrefab("vfx_Fire") ??
                 scene.GetPrefab("vfx_burning") ??
                 scene.GetPrefab("vfx_foresttroll_hit") ??
                 scene.GetPrefab("fx_fireball_explosion");
        if (fx == null) return;
        var inst = Object.Instantiate(fx, point, Quaternion.identity);
        // Instances are removed after 12.5 s, independent of the zone's own lifetime.
        Object.Destroy(inst, 12.5f);
    }
}

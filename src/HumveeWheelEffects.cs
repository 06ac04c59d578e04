/*
 * Spawns muted water-ripple effects around a vehicle's hull while its wheels or body sit in water
 * and it moves at 2 m/s or more. Initialize takes the wheel colliders from the controller and
 * strips particle leftovers from them. Update then, each frame, keeps trying to build a shared
 * ripple template, tests for submersion, and places six ripples on the water surface at points
 * relative to the hull. The template is a static, inactive clone of a game effect prefab with
 * network views, audio and camera-shake components removed. It is found by fixed prefab names
 * first, then from impact effects read by reflection from Floating, then by scanning the scene's
 * prefabs. Water tests combine WaterVolume surface heights with a downward raycast for the ground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HmmwvMod
{
    /// <summary>
    /// Per-vehicle component; its instance state is only the wheel list and the ripple timer, while
    /// the template and reflection cache are static and shared by every vehicle.
    /// </summary>
    internal class HumveeWheelEffects : MonoBehaviour
    {
        private HumveeVehicleController _controller;
        /// <summary>
        /// Taken from the controller in Initialize; while it is null, Update does nothing.
        /// </summary>
        private WheelCollider[] _wheels;
        /// <summary>
        /// Earliest Time.time at which the next batch of six ripples may spawn.
        /// </summary>
        private float _nextRippleTime;

        /// <summary>
        /// Inactive, DontDestroyOnLoad clone that every ripple is instantiated from; when it is
        /// null, nothing spawns. It is replaced by AdoptSilentFromPrefab and cleared when a spawn
        /// throws.
        /// </summary>
        private static GameObject _silentRipplePrefab;
        /// <summary>
        /// Cached reflection handle for Floating.m_impactEffects; it is resolved once and reused by
        /// TryReadImpact.
        /// </summary>
        private static FieldInfo _floatingImpactField;
        /// <summary>
        /// Set once a template has been built; after that, ResolveLogImpactEffects returns
        /// immediately and no further lookups or rebuilds happen.
        /// </summary>
        private static bool _impactResolved;

        /// <summary>
        /// 2 m/s equals 7.2 km/h; below that speed no ripples are spawned even when submerged.
        /// </summary>
        private const float WakeMinSpeedMs = 2f;
        /// <summary>Wheel metres submerged below calm water.</summary>
        private const float WaterDepthEnter = 0.18f;
        /// <summary>Bottom must be at least this far below the calm surface (not just a damp bank).</summary>
        private const float WaterColumnMin = 0.2f;

        /// <summary>
        /// Seconds a spawned ripple lives before TimedDestruction or Destroy removes it.
        /// </summary>
        private const float RippleLifetime = 6.5f;
        /// <summary>
        /// Spawn interval at WakeMinSpeedMs; it shrinks linearly toward RippleIntervalFast as speed
        /// approaches 12 m/s.
        /// </summary>
        private const float RippleIntervalSlow = 0.25f;
        private const float RippleIntervalFast = 0.15f;

        /// <summary>
        /// Tried in this order by TryAdoptNamedWaterPrefabs; the first one that exists, passes
        /// ShouldDropImpactPrefab and clones without error becomes the template.
        /// </summary>
        private static readonly string[] WaterRipplePrefabNames =
        {
            "fx_float_hitwater",
            "vfx_WaterImpact_Karve",
            "vfx_WaterImpact_Raft",
            "fx_WaterImpact_Big"
        };

        /// <summary>
        /// Must be called once after the component is added; until then, and also when the
        /// controller is null, Update returns early.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller)
        {
            _controller = controller;
            _wheels = controller != null ? controller.WheelColliders : null;

            // An empty wheel array is stored as is, so Update still runs; only the stripping and
            // the ready log are skipped.
            if (_wheels == null || _wheels.Length == 0)
            {
                Plugin.Log.LogWarning("WheelEffects: no WheelColliders.");
                return;
            }

            // Removes dirt and particle children from the wheels so that only the ripples below
            // provide water effects.
            StripWheelParticleLeftovers(_wheels);
            Plugin.Log.LogInfo(
                $"WheelEffects ready (6 hull ripples every {RippleIntervalFast:0.00}-{RippleIntervalSlow:0.00}s, " +
                $"lifetime={RippleLifetime:0.0}s, no WheelDirt, {_wheels.Length} wheels).");
        }

        private void Update()
        {
            // Guards against Initialize not having run yet or having received a null controller.
            if (_controller == null || _wheels == null)
            {
                return;
            }

            // Some prefabs finish loading late; retry until we have silent water FX.
            ResolveLogImpactEffects();

            // The controller reports km/h; UpdateLogRipples converts it to m/s.
            float speedKmh = _controller.SpeedKmh;
            bool submerged = false;
            // Each wheel is probed at its ground contact point when grounded, otherwise at the
            // bottom of the tyre (centre minus radius). A probe counts when the calm surface is
            // more than 0.18 m above it, for example surface y=10 and contact y=9.7 gives 0.3 m.
            // The loop keeps scanning after a hit, but the result is the same.
            for (int i = 0; i < _wheels.Length; i++)
            {
                WheelCollider w = _wheels[i];
                if (w == null || !IsPointSubmerged(
                        w.GetGroundHit(out WheelHit hit) ? hit.point : w.transform.position - Vector3.up * w.radius,
                        WaterDepthEnter))
                {
                    continue;
                }

                submerged = true;
            }

            // Belly under water when wheels are not (e.g. high axle, or hull hang).
            if (!submerged && IsPointSubmerged(transform.position, WaterDepthEnter))
            {
                // The body check also requires at least 0.2 m of water between calm surface and
                // ground, or no ground hit at all, so a hull resting on a shallow bank does not
                // count.
                if (HasWaterColumn(transform.position, out _))
                {
                    submerged = true;
                }
            }

            // Only the submersion decision gates ripples here; speed and timing are checked inside
            // UpdateLogRipples.
            if (submerged)
            {
                UpdateLogRipples(speedKmh);
            }
        }

        /// <summary>
        /// Audio-stripped log impact prefab — gentle rings along the low hull sides.
        /// </summary>
        private void UpdateLogRipples(float speedKmh)
        {
            // No template yet, or it was cleared after a failed spawn.
            if (_silentRipplePrefab == null)
            {
                return;
            }

            // For example, 36 km/h becomes 10 m/s.
            float speedMs = speedKmh / 3.6f;
            if (speedMs < WakeMinSpeedMs)
            {
                return;
            }

            // The timer only advances after a batch spawns, so the first batch in water comes as
            // soon as speed and template allow.
            if (Time.time < _nextRippleTime)
            {
                return;
            }

            // t maps 2..12 m/s onto 0..1 and clamps above. At 10 m/s, t = 0.8, hullScale = 1 +
            // 0.35 * 0.8 = 1.28, and the next interval is 0.25 - 0.1 * 0.8 = 0.17 s.
            EstimateHull(out float halfW, out float halfL);
            float t = Mathf.InverseLerp(WakeMinSpeedMs, 12f, speedMs);
            float hullScale = Mathf.Lerp(1f, 1.35f, t);

            // The points are in vehicle-local space, so they turn with the vehicle. Their height
            // is discarded later, because SpawnQuietRipple moves each ripple onto the water
            // surface.
            var nose = transform.TransformPoint(new Vector3(0f, 0f, halfL));
            var leftFlank = transform.TransformPoint(new Vector3(-halfW, 0f, halfL * 0.45f));
            var rightFlank = transform.TransformPoint(new Vector3(halfW, 0f, halfL * 0.45f));
            var leftQuarter = transform.TransformPoint(new Vector3(-halfW, 0f, -halfL * 0.25f));
            var rightQuarter = transform.TransformPoint(new Vector3(halfW, 0f, -halfL * 0.25f));
            var stern = transform.TransformPoint(new Vector3(0f, 0f, -halfL));

            // The scale shrinks from nose to stern (1.0, 0.92, 0.88, 0.82 times hullScale); a
            // point over too little water is skipped individually.
            SpawnQuietRipple(nose, hullScale);
            SpawnQuietRipple(leftFlank, hullScale * 0.92f);
            SpawnQuietRipple(rightFlank, hullScale * 0.92f);
            SpawnQuietRipple(leftQuarter, hullScale * 0.88f);
            SpawnQuietRipple(rightQuarter, hullScale * 0.88f);
            SpawnQuietRipple(stern, hullScale * 0.82f);

            // The timer is set even if some or all of the six points had too little water.
            _nextRippleTime = Time.time + Mathf.Lerp(RippleIntervalSlow, RippleIntervalFast, t);
        }

        /// <summary>
        /// Approximates hull half-width and half-length from the spread of wheel positions. The
        /// defaults of 1.1 and 2.0 m remain when there are fewer than two wheel entries or every
        /// entry is null.
        /// </summary>
        private void EstimateHull(out float halfW, out float halfL)
        {
            halfW = 1.1f;
            halfL = 2.0f;
            if (_wheels == null || _wheels.Length < 2)
            {
                return;
            }

            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            bool any = false;
            foreach (WheelCollider w in _wheels)
            {
                if (w == null)
                {
                    continue;
                }

                // Positions are measured in this transform's local space, so x is across the
                // vehicle and z is along it, whatever its heading.
                var local = transform.InverseTransformPoint(w.transform.position);
                minX = Mathf.Min(minX, local.x);
                maxX = Mathf.Max(maxX, local.x);
                minZ = Mathf.Min(minZ, local.z);
                maxZ = Mathf.Max(maxZ, local.z);
                any = true;
            }

            if (!any)
            {
                return;
            }

            // Span times 0.55 puts the ripples about 10% outside the wheels. For example, wheels
            // at x ±0.9 and z ±1.6 give halfW 0.99 and halfL 1.76. A single non-null wheel gives
            // zero spans and therefore the floors 0.7 and 1.2.
            halfW = Mathf.Max(0.7f, (maxX - minX) * 0.55f);
            halfL = Mathf.Max(1.2f, (maxZ - minZ) * 0.55f);
        }

        /// <summary>
        /// Only the x and z of the argument are used; the ripple is placed at the wavy surface
        /// height returned by HasWaterColumn.
        /// </summary>
        private void SpawnQuietRipple(Vector3 xz, float scale)
        {
            if (_silentRipplePrefab == null)
            {
                return;
            }

            // Skips points where the water is shallower than WaterColumnMin or where no liquid
            // volume covers the spot.
            if (!HasWaterColumn(xz, out float surface))
            {
                return;
            }

            var pos = new Vector3(xz.x, surface, xz.z);
            try
            {
                // The template is inactive, so the copy starts inactive too, and its scale and
                // name are set before any of its scripts run.
                GameObject go = Instantiate(_silentRipplePrefab, pos, Quaternion.identity);
                if (go == null)
                {
                    return;
                }

                go.name = "hmmwv_wake_fx";
                // The scale is floored at 0.1 so that a zero or negative value still produces a
                // visible object.
                go.transform.localScale = Vector3.one * Mathf.Max(0.1f, scale);
                // Prefab is built with active=false so Awake/Start never run until here.
                go.SetActive(true);
                // The template's TimedDestruction components were removed in StripNetworkAndAudio,
                // so this normally falls back to Destroy after RippleLifetime.
                ApplyRippleLifetime(go);
            }
            catch (Exception ex)
            {
                // Clearing the shared template stops all later spawns on every vehicle; because
                // _impactResolved stays true, the resolver does not build a new one.
                Plugin.Log.LogWarning("WheelEffects: ripple spawn failed: " + ex.Message);
                _silentRipplePrefab = null;
            }
        }

        /// <summary>Legacy — prefab is pre-sanitized.</summary>
        private static void SanitizeRipple(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            MuteAudio(go);
            DisableCamShake(go);
            StripDebrisParticles(go);
            if (go == null)
            {
                return;
            }

            // HasAnyVisual counts particle renderers and ParticleSystems, so a particle-only
            // splash survives here, while a trail-only object is destroyed.
            if (!HasAnyVisual(go))
            {
                Destroy(go);
                return;
            }

            ApplyRippleLifetime(go);
        }

        /// <summary>
        /// Silences a live object by disabling its audio sources and the ZSFX/ZSFXLoop behaviours,
        /// which are matched by type name. The components are kept, unlike StripNetworkAndAudio,
        /// which destroys them.
        /// </summary>
        private static void MuteAudio(GameObject go)
        {
            AudioSource[] sources = go.GetComponentsInChildren<AudioSource>(true);
            if (sources != null)
            {
                for (int i = 0; i < sources.Length; i++)
                {
                    AudioSource src = sources[i];
                    if (src == null)
                    {
                        continue;
                    }

                    src.Stop();
                    src.mute = true;
                    src.volume = 0f;
                    src.playOnAwake = false;
                    src.enabled = false;
                }
            }

            MonoBehaviour[] all = go.GetComponentsInChildren<MonoBehaviour>(true);
            if (all == null)
            {
                return;
            }

            for (int i = 0; i < all.Length; i++)
            {
                MonoBehaviour mb = all[i];
                if (mb == null)
                {
                    continue;
                }

                string type = mb.GetType().Name;
                if (type == "ZSFX" || type == "ZSFXLoop")
                {
                    mb.enabled = false;
                }
            }
        }

        /// <summary>
        /// Disables behaviours whose type name is CamShaker, including those on inactive children.
        /// </summary>
        private static void DisableCamShake(GameObject go)
        {
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            if (behaviours == null)
            {
                return;
            }

            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour mb = behaviours[i];
                if (mb == null)
                {
                    continue;
                }

                if (mb.GetType().Name == "CamShaker")
                {
                    mb.enabled = false;
                }
            }
        }

        /// <summary>
        /// Leftover ground/chip debris systems (fast chunk shooting out) — water motion only.
        /// </summary>
        private static void StripDebrisParticles(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // A system is removed only when its own object name or the root name looks like debris
            // and neither name looks like water. For example, "smoke_puff" under
            // "fx_WaterImpact_Big" is kept because the root contains "water".
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            if (systems == null)
            {
                return;
            }

            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null)
                {
                    continue;
                }

                string psName = ps.gameObject != null ? ps.gameObject.name : null;
                if (!LooksLikeDebrisName(psName) && !LooksLikeDebrisName(go.name))
                {
                    continue;
                }

                if (LooksLikeWaterName(psName) || LooksLikeWaterName(go.name))
                {
                    continue;
                }

                KillParticleSystem(ps);
                // Objects that only carry particles or trails are destroyed as a whole, but the
                // root object itself never is.
                if (ps.gameObject != null && ps.gameObject != go && IsParticleOnlyObject(ps.gameObject))
                {
                    Destroy(ps.gameObject);
                }
            }
        }

        /// <summary>
        /// Stops and clears the system, zeroes its emission and capacity, hides its renderer, then
        /// destroys the component. Destroy is deferred to the end of the frame, so the zeroed
        /// settings keep it silent until then.
        /// </summary>
        private static void KillParticleSystem(ParticleSystem ps)
        {
            if (ps == null)
            {
                return;
            }

            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.Clear(true);
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            em.rateOverTime = 0f;
            em.rateOverDistance = 0f;
            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.maxParticles = 0;

            ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
            if (psr != null)
            {
                psr.enabled = false;
                psr.maxParticleSize = 0f;
            }

            Destroy(ps);
        }

        /// <summary>
        /// Looks only at this object's own components, not its children. It returns false if any
        /// renderer other than a particle or trail renderer is present, and otherwise true only
        /// when a ParticleSystem or TrailRenderer exists. An empty object returns false.
        /// </summary>
        private static bool IsParticleOnlyObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            Renderer[] renderers = go.GetComponents<Renderer>();
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null)
                    {
                        continue;
                    }

                    if (r is ParticleSystemRenderer || r is TrailRenderer)
                    {
                        continue;
                    }

                    return false;
                }
            }

            return go.GetComponent<ParticleSystem>() != null || go.GetComponent<TrailRenderer>() != null;
        }

        /// <summary>
        /// True when any enabled renderer in the hierarchy (inactive children included) is neither
        /// a particle nor a trail renderer, or when any Projector exists. Disabled mesh renderers
        /// do not count.
        /// </summary>
        private static bool HasNonParticleVisual(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled || r is ParticleSystemRenderer || r is TrailRenderer)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return go.GetComponentInChildren<Projector>(true) != null;
        }

        /// <summary>
        /// Like HasNonParticleVisual, except that particle renderers count as visible and any
        /// ParticleSystem or Projector anywhere also qualifies; trail renderers alone do not.
        /// </summary>
        private static bool HasAnyVisual(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer r = renderers[i];
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }

                    if (r is TrailRenderer)
                    {
                        continue;
                    }

                    return true;
                }
            }

            return go.GetComponentInChildren<Projector>(true) != null ||
                   go.GetComponentInChildren<ParticleSystem>(true) != null;
        }

        /// <summary>
        /// Case-insensitive substring match; null or empty names are never water.
        /// </summary>
        private static bool LooksLikeWaterName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string n = name.ToLowerInvariant();
            return n.Contains("water") ||
                   n.Contains("splash") ||
                   n.Contains("ripple") ||
                   n.Contains("wave") ||
                   n.Contains("foam") ||
                   n.Contains("wake") ||
                   n.Contains("float_hit") ||
                   n.Contains("hitwater");
        }

        /// <summary>
        /// Case-insensitive substring match on broad keywords, so names such as "smoke_trail" or
        /// "mud_splash" both match. ShouldDropImpactPrefab and StripDebrisParticles still let water
        /// names override this.
        /// </summary>
        private static bool LooksLikeDebrisName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            string n = name.ToLowerInvariant();
            return n.Contains("debris") ||
                   n.Contains("chip") ||
                   n.Contains("splinter") ||
                   n.Contains("fragment") ||
                   n.Contains("bark") ||
                   n.Contains("spark") ||
                   n.Contains("smoke") ||
                   n.Contains("dust") ||
                   n.Contains("dirt") ||
                   n.Contains("mud") ||
                   n.Contains("wooddust") ||
                   n.Contains("wheeldirt");
        }

        private static void ApplyRippleLifetime(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Every TimedDestruction in the hierarchy receives the lifetime; the root is destroyed
            // directly only when none exists.
            TimedDestruction[] timed = go.GetComponentsInChildren<TimedDestruction>(true);
            bool handled = false;
            if (timed != null)
            {
                for (int i = 0; i < timed.Length; i++)
                {
                    if (timed[i] == null)
                    {
                        continue;
                    }

                    timed[i].Trigger(RippleLifetime);
                    handled = true;
                }
            }

            if (!handled)
            {
                Destroy(go, RippleLifetime);
            }
        }

        /// <summary>
        /// Called from every Update until a template exists. The sources are tried in order: named
        /// water prefabs, then live Floating instances, then a scan of all scene prefabs. Any
        /// failure leaves _impactResolved false, so the whole search repeats next frame.
        /// </summary>
        private static void ResolveLogImpactEffects()
        {
            if (_impactResolved)
            {
                return;
            }

            try
            {
                if (TryAdoptNamedWaterPrefabs())
                {
                    _impactResolved = true;
                    return;
                }

                // The reflected field is required by the two later sources; while it cannot be
                // found, only the named-prefab path is retried.
                if (_floatingImpactField == null)
                {
                    _floatingImpactField = typeof(Floating).GetField("m_impactEffects",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_floatingImpactField == null)
                    {
                        Plugin.Log.LogWarning("WheelEffects: Floating.m_impactEffects not found (will keep trying named water prefabs).");
                        return;
                    }
                }

                // TryTakeFromLiveInstances returns true once it has tried a list, even if no
                // template came out, so the template is checked as well.
                if (TryTakeFromLiveInstances() && _silentRipplePrefab != null)
                {
                    _impactResolved = true;
                    return;
                }

                // ZNetScene.instance is null before the scene's prefab registry exists; the search
                // simply waits for a later frame.
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    return;
                }

                EffectList best = null;
                string bestName = null;
                // Prefabs whose name contains "log" or "wood" win immediately if they produce a
                // template. Otherwise the first prefab in registry order that has impact effects
                // is adopted after the loop.
                foreach (string prefabName in scene.GetPrefabNames())
                {
                    if (string.IsNullOrEmpty(prefabName))
                    {
                        continue;
                    }

                    GameObject prefab = scene.GetPrefab(prefabName);
                    if (prefab == null)
                    {
                        continue;
                    }

                    Floating floating = prefab.GetComponent<Floating>() ??
                                        prefab.GetComponentInChildren<Floating>(true);
                    if (floating == null || !TryReadImpact(floating, out EffectList list))
                    {
                        continue;
                    }

                    string lower = prefabName.ToLowerInvariant();
                    if (lower.Contains("log") || lower.Contains("wood"))
                    {
                        AdoptImpactList(list, prefabName);
                        if (_silentRipplePrefab != null)
                        {
                            _impactResolved = true;
                            return;
                        }
                    }

                    if (best == null)
                    {
                        best = list;
                        bestName = prefabName;
                    }
                }

                // If even the fallback yields no template, the scan runs again next frame.
                if (best != null)
                {
                    AdoptImpactList(best, bestName);
                    if (_silentRipplePrefab != null)
                    {
                        _impactResolved = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("WheelEffects: resolve log impact failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefer known water impact prefabs: fx_float_hitwater, vfx_WaterImpact_Karve, etc.
        /// </summary>
        private static bool TryAdoptNamedWaterPrefabs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            for (int i = 0; i < WaterRipplePrefabNames.Length; i++)
            {
                string name = WaterRipplePrefabNames[i];
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null)
                {
                    continue;
                }

                if (ShouldDropImpactPrefab(prefab, out _))
                {
                    continue;
                }

                AdoptSilentFromPrefab(prefab, name);
                if (_silentRipplePrefab != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adopts from the first registered Floating whose impact list has effects. It returns true
        /// after that attempt even if filtering left nothing usable.
        /// </summary>
        private static bool TryTakeFromLiveInstances()
        {
            // Null when no static instance collection is found by reflection; that falls through
            // to the prefab scan.
            IList instances = GetFloatingInstances();
            if (instances == null)
            {
                return false;
            }

            for (int i = 0; i < instances.Count; i++)
            {
                Floating floating = instances[i] as Floating;
                if (floating == null)
                {
                    continue;
                }

                if (!TryReadImpact(floating, out EffectList list))
                {
                    continue;
                }

                AdoptImpactList(list, "live Floating");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Filters the impact list and builds the template from the first remaining entry with a
        /// prefab. Later entries are ignored, and nothing changes if none survive.
        /// </summary>
        private static void AdoptImpactList(EffectList source, string fromName)
        {
            EffectList filtered = FilterQuietRipples(source);
            GameObject useful = null;

            if (filtered != null && filtered.m_effectPrefabs != null)
            {
                for (int i = 0; i < filtered.m_effectPrefabs.Length; i++)
                {
                    EffectList.EffectData data = filtered.m_effectPrefabs[i];
                    if (data == null || data.m_prefab == null)
                    {
                        continue;
                    }

                    useful = data.m_prefab;
                    break;
                }
            }

            // Used only for the log line; a null list or array counts as zero.
            int sourceCount = source?.m_effectPrefabs != null ? source.m_effectPrefabs.Length : 0;
            if (useful == null)
            {
                Plugin.Log.LogInfo($"WheelEffects: '{fromName}' impact had no water-ripple prefabs ({sourceCount} source).");
                return;
            }

            AdoptSilentFromPrefab(useful, fromName);
        }

        /// <summary>
        /// Replaces the shared template only on success; a failed clone keeps the previous
        /// template.
        /// </summary>
        private static void AdoptSilentFromPrefab(GameObject prefab, string sourceName)
        {
            GameObject template = BuildSilentTemplate(prefab);
            if (template == null)
            {
                return;
            }

            // The old template is destroyed so that repeated adoption does not leave inactive
            // clones behind across scenes.
            if (_silentRipplePrefab != null)
            {
                Destroy(_silentRipplePrefab);
            }

            _silentRipplePrefab = template;
            Plugin.Log.LogInfo($"WheelEffects: silent local wake from '{sourceName}' (no ZNetView, no audio).");
        }

        /// <summary>
        /// Clone the game prefab once, strip networking and audio, keep it inactive.
        /// Cloning inactive avoids Awake/Start running on the template.
        /// </summary>
        private static GameObject BuildSilentTemplate(GameObject source)
        {
            if (source == null)
            {
                return null;
            }

            // The source's own activeSelf is saved, because deactivating the game's prefab also
            // changes it for every other user until the finally block restores it.
            bool wasActive = source.activeSelf;
            try
            {
                source.SetActive(false);
                // Instantiate copies the inactive state, so the clone's Awake and Start do not run
                // while it is being stripped.
                GameObject clone = Instantiate(source);
                clone.name = "hmmwv_wake_fx";
                clone.SetActive(false);
                // The clone has no parent, so it can be kept across scene loads; instances spawned
                // from it are ordinary scene objects.
                DontDestroyOnLoad(clone);
                StripNetworkAndAudio(clone);
                return clone;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("WheelEffects: silent template failed: " + ex.Message);
                return null;
            }
            finally
            {
                // The restore is wrapped separately so that an exception here cannot replace the
                // clone being returned or the null from the catch.
                try
                {
                    source.SetActive(wasActive);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Uses DestroyImmediate because the template can be instantiated in the same frame (Update
        /// resolves and then spawns), and a deferred Destroy would let those copies keep the
        /// components.
        /// </summary>
        private static void StripNetworkAndAudio(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            ZNetView[] views = go.GetComponentsInChildren<ZNetView>(true);
            if (views != null)
            {
                for (int i = 0; i < views.Length; i++)
                {
                    if (views[i] != null)
                    {
                        DestroyImmediate(views[i]);
                    }
                }
            }

            // Removing TimedDestruction from the template makes ApplyRippleLifetime schedule a
            // plain Destroy on each spawned copy.
            TimedDestruction[] timed = go.GetComponentsInChildren<TimedDestruction>(true);
            if (timed != null)
            {
                for (int i = 0; i < timed.Length; i++)
                {
                    if (timed[i] != null)
                    {
                        DestroyImmediate(timed[i]);
                    }
                }
            }

            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            if (behaviours != null)
            {
                for (int i = 0; i < behaviours.Length; i++)
                {
                    MonoBehaviour mb = behaviours[i];
                    if (mb == null)
                    {
                        continue;
                    }

                    string type = mb.GetType().Name;
                    // Also covers ZSFX, ZSFXLoop and CamShaker behaviours, which are matched by
                    // type name.
                    if (type == "ZSFX" || type == "ZSFXLoop" || type == "CamShaker")
                    {
                        DestroyImmediate(mb);
                    }
                }
            }

            AudioSource[] sources = go.GetComponentsInChildren<AudioSource>(true);
            if (sources != null)
            {
                for (int i = 0; i < sources.Length; i++)
                {
                    if (sources[i] != null)
                    {
                        DestroyImmediate(sources[i]);
                    }
                }
            }

            StripDebrisParticles(go);
        }

        /// <summary>
        /// Returns a new list with copies of the enabled entries that ShouldDropImpactPrefab keeps;
        /// the source list is not modified. A null source or array yields an empty array, never
        /// null.
        /// </summary>
        private static EffectList FilterQuietRipples(EffectList source)
        {
            var result = new EffectList();
            if (source == null || source.m_effectPrefabs == null)
            {
                result.m_effectPrefabs = Array.Empty<EffectList.EffectData>();
                return result;
            }

            var keep = new List<EffectList.EffectData>();
            var dropped = new List<string>();
            for (int i = 0; i < source.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData data = source.m_effectPrefabs[i];
                if (data == null || !data.m_enabled || data.m_prefab == null)
                {
                    continue;
                }

                if (ShouldDropImpactPrefab(data.m_prefab, out string reason))
                {
                    dropped.Add($"{data.m_prefab.name} ({reason})");
                    continue;
                }

                keep.Add(CloneEffectData(data));
            }

            if (dropped.Count > 0)
            {
                Plugin.Log.LogInfo("WheelEffects: dropped impact prefabs: " + string.Join(", ", dropped));
            }

            result.m_effectPrefabs = keep.ToArray();
            return result;
        }

        /// <summary>
        /// Copies the entry but forces it enabled and detached (no attach, no follow). Within this
        /// component, only m_prefab is later read by AdoptImpactList.
        /// </summary>
        private static EffectList.EffectData CloneEffectData(EffectList.EffectData data)
        {
            return new EffectList.EffectData
            {
                m_prefab = data.m_prefab,
                m_enabled = true,
                m_variant = data.m_variant,
                m_attach = false,
                m_follow = false,
                m_inheritParentRotation = data.m_inheritParentRotation,
                m_inheritParentScale = data.m_inheritParentScale,
                m_multiplyParentVisualScale = data.m_multiplyParentVisualScale,
                m_randomRotation = data.m_randomRotation,
                m_scale = data.m_scale,
                m_childTransform = data.m_childTransform
            };
        }

        /// <summary>
        /// The order of tests decides the outcome. Audio-like names are dropped first, even when
        /// they also say water: "sfx_splash" gives "audio". Debris names without a water word give
        /// "debris". Audio-only prefabs are dropped next, and any remaining water name is kept.
        /// Otherwise particles without a mesh or projector are dropped, particles with one are
        /// kept, and a prefab with no visual at all is dropped. The prefab must not be null,
        /// because its name is read first.
        /// </summary>
        private static bool ShouldDropImpactPrefab(GameObject prefab, out string reason)
        {
            reason = null;
            string lower = prefab.name.ToLowerInvariant();
            if (lower.Contains("sfx") || lower.Contains("audio") ||
                lower.Contains("sound") || lower.Contains("voice"))
            {
                reason = "audio";
                return true;
            }

            if (LooksLikeDebrisName(lower) && !LooksLikeWaterName(lower))
            {
                reason = "debris";
                return true;
            }

            if (IsAudioOnlyPrefab(prefab))
            {
                reason = "audio-only";
                return true;
            }

            if (LooksLikeWaterName(lower))
            {
                return false;
            }

            bool hasParticles = prefab.GetComponentInChildren<ParticleSystem>(true) != null;
            bool hasVisual = HasNonParticleVisual(prefab);
            if (hasParticles && !hasVisual)
            {
                reason = "particles-only";
                return true;
            }

            if (hasParticles && hasVisual)
            {
                return false;
            }

            if (!hasVisual)
            {
                reason = "no-visual";
                return true;
            }

            return false;
        }

        /// <summary>
        /// A prefab counts as having audio if it has an AudioSource or a ZSFX/ZSFXLoop behaviour
        /// anywhere below it. It is audio-only when it also has no non-particle visual and no
        /// ParticleSystem.
        /// </summary>
        private static bool IsAudioOnlyPrefab(GameObject prefab)
        {
            bool hasAudio = prefab.GetComponentInChildren<AudioSource>(true) != null;
            if (!hasAudio)
            {
                MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                if (behaviours != null)
                {
                    for (int i = 0; i < behaviours.Length; i++)
                    {
                        MonoBehaviour mb = behaviours[i];
                        if (mb == null)
                        {
                            continue;
                        }

                        string type = mb.GetType().Name;
                        if (type == "ZSFX" || type == "ZSFXLoop")
                        {
                            hasAudio = true;
                            break;
                        }
                    }
                }
            }

            if (!hasAudio)
            {
                return false;
            }

            return !HasNonParticleVisual(prefab) &&
                   prefab.GetComponentInChildren<ParticleSystem>(true) == null;
        }

        /// <summary>
        /// Remove WheelDirt/ground leftovers such as WheelDirtRF / WheelDirtRR.
        /// </summary>
        private static void StripWheelParticleLeftovers(WheelCollider[] wheels)
        {
            if (wheels == null)
            {
                return;
            }

            for (int i = 0; i < wheels.Length; i++)
            {
                WheelCollider wheel = wheels[i];
                if (wheel == null)
                {
                    continue;
                }

                // Iterating children backwards keeps the remaining indices valid whichever way the
                // children are removed.
                for (int c = wheel.transform.childCount - 1; c >= 0; c--)
                {
                    Transform child = wheel.transform.GetChild(c);
                    if (child == null)
                    {
                        continue;
                    }

                    if (child.name.StartsWith("WheelDirt"))
                    {
                        Destroy(child.gameObject);
                        continue;
                    }

                    // Any direct child whose subtree contains a ParticleSystem, inactive ones
                    // included, is destroyed whole, together with everything else on it.
                    ParticleSystem[] systems = child.GetComponentsInChildren<ParticleSystem>(true);
                    if (systems != null && systems.Length > 0)
                    {
                        Destroy(child.gameObject);
                    }
                }

                ParticleSystem[] onWheel = wheel.GetComponents<ParticleSystem>();
                if (onWheel != null)
                {
                    for (int p = 0; p < onWheel.Length; p++)
                    {
                        KillParticleSystem(onWheel[p]);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a static "Instances" property first, then for static fields "m_instances" and
        /// "s_instances". The first member found decides the result; if its value is not an IList,
        /// null comes back without trying the others.
        /// </summary>
        private static IList GetFloatingInstances()
        {
            PropertyInfo instancesProp = typeof(Floating).GetProperty("Instances",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (instancesProp != null)
            {
                return instancesProp.GetValue(null) as IList;
            }

            foreach (string name in new[] { "m_instances", "s_instances" })
            {
                FieldInfo field = typeof(Floating).GetField(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    return field.GetValue(null) as IList;
                }
            }

            return null;
        }

        /// <summary>
        /// Fails while the reflected field is unresolved. It also fails when the list is missing or
        /// HasEffects reports it empty.
        /// </summary>
        private static bool TryReadImpact(Floating floating, out EffectList list)
        {
            list = null;
            if (floating == null || _floatingImpactField == null)
            {
                return false;
            }

            list = _floatingImpactField.GetValue(floating) as EffectList;
            return list != null && list.HasEffects();
        }

        /// <summary>
        /// Strict comparison: for example, a point exactly 0.18 m below a calm surface does not
        /// count as submerged.
        /// </summary>
        private static bool IsPointSubmerged(Vector3 worldPos, float minDepth)
        {
            if (!TryGetCalmSurface(worldPos, out float calm, out _))
            {
                return false;
            }

            return calm - worldPos.y > minDepth;
        }

        /// <summary>
        /// Instance method because TryGetGroundY skips this vehicle's own colliders. When no ground
        /// is hit, the water is treated as deep enough. For example, calm 10 and ground 9.85 give
        /// 0.15 m, below WaterColumnMin, so the result is false.
        /// </summary>
        private bool HasWaterColumn(Vector3 xz, out float wavySurfaceY)
        {
            wavySurfaceY = xz.y;
            // The initial assignment of wavySurfaceY is replaced here; on failure
            // TryGetCalmSurface sets it back to xz.y.
            if (!TryGetCalmSurface(xz, out float calm, out wavySurfaceY))
            {
                return false;
            }

            if (!TryGetGroundY(xz, out float groundY))
            {
                return true;
            }

            return calm - groundY >= WaterColumnMin;
        }

        /// <summary>
        /// Among liquid volumes near the point, picks the one with the highest calm surface. The
        /// calm height is read with argument 0 and the wavy height with argument 1 from that same
        /// volume. On failure, both outputs equal the input height.
        /// </summary>
        internal static bool TryGetCalmSurface(Vector3 worldPos, out float calm, out float wavy)
        {
            calm = worldPos.y;
            wavy = worldPos.y;

            List<WaterVolume> instances = WaterVolume.Instances;
            if (instances == null || instances.Count == 0)
            {
                return false;
            }

            WaterVolume best = null;
            float bestCalm = float.MinValue;
            for (int i = 0; i < instances.Count; i++)
            {
                WaterVolume vol = instances[i];
                if (vol == null || !IsWaterLiquid(vol) || !VolumeOverlapsXZ(vol, worldPos))
                {
                    continue;
                }

                float surface;
                try
                {
                    // A volume that throws is skipped instead of failing the whole lookup.
                    surface = vol.GetWaterSurface(worldPos, 0f);
                }
                catch
                {
                    continue;
                }

                if (surface <= bestCalm)
                {
                    continue;
                }

                bestCalm = surface;
                best = vol;
            }

            if (best == null)
            {
                return false;
            }

            calm = bestCalm;
            try
            {
                // If the wavy read throws, the calm height is used, so callers always get a usable
                // height on success.
                wavy = best.GetWaterSurface(worldPos, 1f);
            }
            catch
            {
                wavy = calm;
            }

            return true;
        }

        /// <summary>
        /// Judges the liquid by the name of its type: an empty name counts as water, any name
        /// containing tar or lava is rejected, and names containing "water" are accepted. Any
        /// exception counts as water.
        /// </summary>
        private static bool IsWaterLiquid(WaterVolume vol)
        {
            try
            {
                string liquid = vol.GetLiquidType().ToString();
                if (string.IsNullOrEmpty(liquid))
                {
                    return true;
                }

                if (liquid.IndexOf("tar", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                if (liquid.IndexOf("lava", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                return liquid.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0
                       || liquid == "0"; // LiquidType.Water
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// A volume without a collider is treated as covering every point. Otherwise the point must
        /// lie within the collider's bounds widened by 0.75 m on x and z. It must then also lie
        /// within 1.5 m horizontally of the collider's closest point, taken at the bounds' centre
        /// height.
        /// </summary>
        private static bool VolumeOverlapsXZ(WaterVolume vol, Vector3 worldPos)
        {
            Collider col = vol.GetComponent<Collider>() ?? vol.GetComponentInChildren<Collider>();
            if (col == null)
            {
                return true;
            }

            Bounds b = col.bounds;
            if (worldPos.x < b.min.x - 0.75f || worldPos.x > b.max.x + 0.75f ||
                worldPos.z < b.min.z - 0.75f || worldPos.z > b.max.z + 0.75f)
            {
                return false;
            }

            Vector3 probe = new Vector3(worldPos.x, b.center.y, worldPos.z);
            // Unity's ClosestPoint returns the probe itself when the probe is inside the collider,
            // so the distance is then zero.
            Vector3 close = col.ClosestPoint(probe);
            float dx = close.x - worldPos.x;
            float dz = close.z - worldPos.z;
            return dx * dx + dz * dz < 1.5f * 1.5f;
        }

        /// <summary>
        /// Finds the highest solid surface under the point, ignoring this vehicle, wheel colliders
        /// and water colliders. It returns false when nothing qualifies.
        /// </summary>
        private bool TryGetGroundY(Vector3 worldPos, out float groundY)
        {
            groundY = worldPos.y;
            // The ray starts 8 m above the point and runs 20 m down, so it sees ground up to 12 m
            // below the point. It tests all layers and ignores triggers.
            RaycastHit[] hits = Physics.RaycastAll(
                worldPos + Vector3.up * 8f, Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            float best = float.MinValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null)
                {
                    continue;
                }

                // IsChildOf is also true for this transform itself, so the vehicle root's own
                // colliders are skipped too.
                if (h.collider.transform != null && h.collider.transform.IsChildOf(transform))
                {
                    continue;
                }

                if (h.collider.GetComponent<WheelCollider>() != null)
                {
                    continue;
                }

                if (h.collider.GetComponentInParent<WaterVolume>() != null)
                {
                    continue;
                }

                string lower = h.collider.name.ToLowerInvariant();
                // Colliders named like water are excluded even without a WaterVolume parent, so a
                // water surface collider is not taken for the ground.
                if (lower.Contains("water") || lower.Contains("ocean") || lower.Contains("liquid"))
                {
                    continue;
                }

                if (h.point.y > best)
                {
                    best = h.point.y;
                    found = true;
                }
            }

            if (!found)
            {
                return false;
            }

            groundY = best;
            return true;
        }
    }
}

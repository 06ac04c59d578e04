/*
 * Builds exhaust smoke for a vehicle from two looping particle systems: a narrow, fast core jet
 * and a wide, slow, drifting plume. Both sit on an anchor parented to the controller, and each
 * frame their emission, speed and size are driven by the controller's throttle, RPM and forward
 * speed. Initialize must run first. It places the anchor through PlaceExhaustAnchor, configures
 * both systems, then stops and clears them. Update starts the smoke while the engine runs and
 * otherwise calls StopSmoke. All instances share one static material, built on first use from a
 * game fire prefab's material or from a fallback shader with a generated texture.
 */
using System;
using UnityEngine;

namespace HmmwvMod
{
    internal class HumveeExhaust : MonoBehaviour
    {
        /// <summary>
        /// Lives on the anchor object itself, so its cone and local velocity push along the
        /// anchor's +Z.
        /// </summary>
        private ParticleSystem _coreSmoke;
        /// <summary>
        /// Lives on a child of the anchor at zero offset, so it shares the anchor's position and
        /// facing.
        /// </summary>
        private ParticleSystem _plumeSmoke;
        private HumveeVehicleController _controller;
        private Transform _exhaustAnchor;
        /// <summary>
        /// Phase for the idle puff sine; it advances faster as throttle and RPM rise.
        /// </summary>
        private float _pulseTime;
        /// <summary>
        /// Low-pass-filtered throttle. StopSmoke zeroes it, so each restart ramps up from idle.
        /// </summary>
        private float _throttleSmoothed;
        /// <summary>
        /// Shared by every instance. GetParticleMaterial creates it once and returns it from then
        /// on.
        /// </summary>
        private static Material _particleMaterial;

        /// <summary>
        /// Update does nothing until this has set the controller and both particle systems.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visualRoot)
        {
            _controller = controller;

            // Smoke comes out of the muffler / pipe.
            GameObject exhaustGo = new GameObject("Exhaust");
            // With worldPositionStays false the anchor starts at the controller's origin.
            // PlaceExhaustAnchor then overwrites either its local or its world pose.
            exhaustGo.transform.SetParent(controller.transform, false);
            _exhaustAnchor = exhaustGo.transform;
            // The anchor is placed before the systems are added, so their emission cones take its
            // final orientation.
            PlaceExhaustAnchor(_exhaustAnchor, controller, visualRoot);

            _coreSmoke = exhaustGo.AddComponent<ParticleSystem>();
            ConfigureCoreSmoke(_coreSmoke);

            GameObject plumeGo = new GameObject("ExhaustPlume");
            plumeGo.transform.SetParent(_exhaustAnchor, false);
            plumeGo.transform.localPosition = Vector3.zero;
            plumeGo.transform.localRotation = Quaternion.identity;
            _plumeSmoke = plumeGo.AddComponent<ParticleSystem>();
            ConfigurePlumeSmoke(_plumeSmoke);

            // Clearing right after creation means no smoke shows until Update finds the engine
            // running.
            StopSmoke(true);
            Plugin.Log.LogInfo("Exhaust ready (engine on).");
        }

        /// <summary>
        /// Tries the cases in order: Cougar, LAV-AD, tracked, a named part in the visual, then a
        /// bounds estimate. The first case that applies sets the pose and returns.
        /// </summary>
        private static void PlaceExhaustAnchor(Transform exhaust, HumveeVehicleController controller, Transform visualRoot)
        {
            if (controller != null && CougarConfig.IsCougar(controller.VehicleId))
            {
                // Starting at 2.15 makes the result the frontmost wheel's local Z, but never less
                // than 2.15. Wheels at -1.8 and 1.9 give 2.15, while a wheel at 2.4 gives 2.4.
                float frontAxleZ = 2.15f;
                WheelCollider[] wheels = controller.WheelColliders;
                if (wheels != null)
                {
                    foreach (WheelCollider wc in wheels)
                    {
                        if (wc == null)
                            continue;

                        float z = controller.transform.InverseTransformPoint(wc.transform.position).z;
                        frontAxleZ = Mathf.Max(frontAxleZ, z);
                    }
                }

                Vector3 cougarExhaust = new Vector3(CougarConfig.ExhaustLocalX, CougarConfig.ExhaustLocalY, frontAxleZ + CougarConfig.ExhaustLocalZPastFrontAxle);
                exhaust.localPosition = cougarExhaust;
                // A negative X angle tilts the emission axis 55 degrees upward from the vehicle's
                // forward direction.
                exhaust.localRotation = Quaternion.Euler(-55f, 0f, 0f);
                Plugin.Log.LogInfo($"Cougar exhaust local {cougarExhaust}");
                return;
            }

            // LAV-AD rear-deck exhaust.
            if (controller != null && LavAdConfig.IsLavAd(controller.VehicleId))
            {
                // Starting at 0 makes this the rearmost wheel's local Z, or 0 when there are no
                // wheels or every wheel is ahead of the origin.
                float rearZ = 0f;
                WheelCollider[] wheels = controller.WheelColliders;
                if (wheels != null)
                {
                    foreach (WheelCollider wc in wheels)
                    {
                        if (wc == null)
                            continue;

                        float z = controller.transform.InverseTransformPoint(wc.transform.position).z;
                        rearZ = Mathf.Min(rearZ, z);
                    }
                }

                Vector3 lavExhaust = new Vector3(LavAdConfig.ExhaustLocalX, LavAdConfig.ExhaustLocalY, rearZ + LavAdConfig.ExhaustLocalZPastRearAxle);
                exhaust.localPosition = lavExhaust;
                // Yaw 180 aims the emission axis backward, and the -25 pitch raises it 25 degrees
                // above horizontal.
                exhaust.localRotation = Quaternion.Euler(-25f, 180f, 0f);
                Plugin.Log.LogInfo($"LAV-AD exhaust local {lavExhaust}");
                return;
            }

            // Bradley or M1A2 rear exhaust deck.
            if (controller != null && TrackedVehicleSetup.IsTracked(controller.VehicleId))
            {
                float rearZ = 0f;
                WheelCollider[] wheels = controller.WheelColliders;
                if (wheels != null)
                {
                    foreach (WheelCollider wc in wheels)
                    {
                        if (wc == null)
                            continue;

                        float z = controller.transform.InverseTransformPoint(wc.transform.position).z;
                        rearZ = Mathf.Min(rearZ, z);
                    }
                }
                // M1A2 ids take M1A2Config offsets; every other tracked id takes M3A3Config
                // offsets.
                bool m1a2 = M1A2Config.IsM1A2(controller.VehicleId);
                Vector3 trackExhaust = new Vector3(m1a2 ? M1A2Config.ExhaustLocalX : M3A3Config.ExhaustLocalX, m1a2 ? M1A2Config.ExhaustLocalY : M3A3Config.ExhaustLocalY, rearZ + (m1a2 ? M1A2Config.ExhaustLocalZPastRearAxle : M3A3Config.ExhaustLocalZPastRearAxle));
                exhaust.localPosition = trackExhaust;
                exhaust.localRotation = Quaternion.Euler(-25f, 180f, 0f);
                Plugin.Log.LogInfo($"{(m1a2 ? "M1A2 Abrams" : "M3A3 Bradley")} exhaust local {trackExhaust}");
                return;
            }

            string vehicleId = controller != null ? controller.VehicleId : null;
            // Also true for a null id only if those checks accept null. The tracked branch above
            // is the only other place that reads controller.
            bool otherHeavyTruck = M1117Config.IsM1117(vehicleId) || MtvRConfig.IsMtvR(vehicleId) || MxtConfig.IsMxt(vehicleId);

            // The heavy-truck list adds "snorkel" and "stack" to the names searched for.
            string[] names = otherHeavyTruck
                ? new[] { "snorkel", "smokestack", "exhaust", "muffler", "tailpipe", "tail_pipe", "stack" }
                : new[] { "exhaust", "muffler", "tailpipe", "tail_pipe", "pipe_rear", "smokestack" };

            Transform found = HumveeVisualUtil.FindTransform(visualRoot, names);
            // A discarded snorkel match falls through to the rear bounds estimate at the end, not
            // to the heavy-truck fallback.
            if (found != null && !otherHeavyTruck)
            {
                string n = found.name.ToLowerInvariant();
                if (n.Contains("snorkel"))
                    found = null; // snorkel is an air intake here, skip it
            }
            if (found != null)
            {
                Renderer r = found.GetComponentInChildren<Renderer>();
                // For heavy trucks with a mesh, the anchor sits 0.04 above the top of the
                // renderer's world bounds, at its horizontal center. It points 70 degrees up from
                // the vehicle's forward direction.
                if (r != null && otherHeavyTruck)
                {
                    Bounds b = r.bounds;
                    exhaust.position = new Vector3(b.center.x, b.max.y + 0.04f, b.center.z);
                    exhaust.rotation = controller.transform.rotation * Quaternion.Euler(-70f, 0f, 0f);
                }
                else
                {
                    exhaust.position = found.position;
                    exhaust.rotation = found.rotation;
                    // If the found part's +Z points partly forward, it is flipped about its own up
                    // axis so smoke leaves toward the rear.
                    if (Vector3.Dot(exhaust.forward, controller.transform.forward) > 0f)
                        exhaust.Rotate(0f, 180f, 0f, Space.Self);
                }
                Plugin.Log.LogInfo("Exhaust snapped to '" + found.name + "'");
                return;
            }

            if (otherHeavyTruck)
            {
                // The bounds are world-aligned, but the offsets use the vehicle's own axes.
                // Extents of (1.2, 1.5, 4) give an offset of 0.66 right, 1.08 up and 0.48 forward
                // of center.
                Bounds lb = HumveeVisualUtil.CalculateBounds(visualRoot);
                Vector3 pos = lb.center
                    + controller.transform.right * lb.extents.x * 0.55f
                    + Vector3.up * lb.extents.y * 0.72f
                    + controller.transform.forward * lb.extents.z * 0.12f;
                exhaust.position = pos;
                exhaust.rotation = controller.transform.rotation * Quaternion.Euler(-70f, 0f, 0f);
                Plugin.Log.LogInfo($"Exhaust stack fallback {controller.transform.InverseTransformPoint(pos)}");
                return;
            }

            Bounds hb = HumveeVisualUtil.CalculateBounds(visualRoot);
            // Sits 92% of the half-length behind center, at 22% of the height up from the bottom.
            // Bounds with min y 0 and height 2 give y 0.44, aimed straight backward.
            Vector3 rear = hb.center - controller.transform.forward * hb.extents.z * 0.92f;
            rear.y = hb.min.y + hb.size.y * 0.22f;
            exhaust.position = rear;
            exhaust.rotation = Quaternion.LookRotation(-controller.transform.forward, Vector3.up);
        }

        /// <summary>
        /// Dense grey jet from the tailpipe, pushed along the pipe axis.
        /// </summary>
        private static void ConfigureCoreSmoke(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.8f, 3.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.12f, 0.12f, 0.28f));
            main.maxParticles = 100;
            // Local would make the cone rotate with the truck, which can look cartoony.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.02f;

            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission starts at zero; Update sets the real rate every frame.
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 4f;
            shape.radius = 0.02f;

            // Push along the pipe axis (+Z)
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Only an initial range; Update replaces it each frame with values that depend on
            // throttle and speed.
            vel.z = new ParticleSystem.MinMaxCurve(3f, 7f);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Multiplies start size by 0.25 at birth, 1 at 35% of lifetime and 2.2 at death. A
            // 0.05 particle grows from 0.0125 to 0.11.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.25f),
                    new Keyframe(0.35f, 1f),
                    new Keyframe(1f, 2.2f)));

            ApplySmokeColorGradient(ps, dense: true);
            SetupRenderer(ps);
        }

        private static void ConfigurePlumeSmoke(ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.18f, 0.18f, 0.18f, 0.1f));
            main.maxParticles = 50;
            // World space: smoke expands behind the truck instead of sliding ahead of it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A negative gravity modifier makes the plume rise slowly instead of falling.
            main.gravityModifier = -0.08f;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.05f;

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Grows from 0.35x to 2.8x start size, so the plume spreads into a wide haze as it
            // fades.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(
                    new Keyframe(0f, 0.35f),
                    new Keyframe(0.5f, 1.4f),
                    new Keyframe(1f, 2.8f)));

            ApplySmokeColorGradient(ps, dense: false);

            ParticleSystem.NoiseModule noise = ps.noise;
            // Noise adds slow drifting turbulence, so the plume doesn't travel in straight lines.
            noise.enabled = true;
            noise.strength = 0.45f;
            noise.frequency = 0.3f;
            noise.scrollSpeed = 0.15f;

            SetupRenderer(ps);
        }

        private static void SetupRenderer(ParticleSystem ps)
        {
            // Adding a ParticleSystem also adds this renderer, so the lookup finds it.
            ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            // Screen align by default — velocity alignment stretches dots into one-frame streaks.
            psr.alignment = ParticleSystemRenderSpace.View;
            psr.material = GetParticleMaterial();
        }

        /// <summary>Dark grey that lightens slightly over lifetime, then fades out.</summary>
        private static void ApplySmokeColorGradient(ParticleSystem ps, bool dense)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;

            Gradient g = new Gradient();
            // The gradient multiplies the start color. A core particle with start alpha 0.28
            // therefore begins at about 0.09 alpha, and plume particles at about 0.014.
            if (dense)
            {
                g.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(0.08f, 0.08f, 0.08f), 0f),
                        new GradientColorKey(new Color(0.14f, 0.14f, 0.14f), 0.45f),
                        new GradientColorKey(new Color(0.22f, 0.22f, 0.22f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0.32f, 0f),
                        new GradientAlphaKey(0.14f, 0.50f),
                        new GradientAlphaKey(0f, 1f)
                    });
            }
            else
            {
                g.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(0.12f, 0.12f, 0.12f), 0f),
                        new GradientColorKey(new Color(0.20f, 0.20f, 0.20f), 0.55f),
                        new GradientColorKey(new Color(0.28f, 0.28f, 0.28f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(0.14f, 0f),
                        new GradientAlphaKey(0.06f, 0.65f),
                        new GradientAlphaKey(0f, 1f)
                    });
            }

            col.color = new ParticleSystem.MinMaxGradient(g);
        }

        private static Material GetParticleMaterial()
        {
            // Later calls reuse the first material, whichever path built it.
            if (_particleMaterial != null)
                return _particleMaterial;

            // Borrow a particle material from Valheim's fires; Shader.Find is only the fallback.
            Material source = FindValheimSmokeMaterial();
            if (source != null)
            {
                // Copied so that changing the name and texture leaves the fire prefab's shared
                // material untouched.
                _particleMaterial = new Material(source)
                {
                    name = "HumveeSmoke"
                };
                if (_particleMaterial.HasProperty("_MainTex"))
                {
                    // Keeps the fire's own texture, and uses the generated radial puff only when
                    // the source has none.
                    _particleMaterial.mainTexture = source.mainTexture != null
                        ? source.mainTexture
                        : CreateSmokeTexture(64);
                }

                return _particleMaterial;
            }

            // Takes the first of these shader names that resolves.
            Shader sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default");

            _particleMaterial = new Material(sh)
            {
                name = "HumveeSmokeFallback"
            };
            _particleMaterial.mainTexture = CreateSmokeTexture(64);
            _particleMaterial.SetInt("_SrcBlend", 5);  // SrcAlpha
            _particleMaterial.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
            // Depth writes are off and the queue is 3000 (transparent), so overlapping puffs blend
            // instead of hiding one another.
            _particleMaterial.SetInt("_ZWrite", 0);
            _particleMaterial.renderQueue = 3000;
            return _particleMaterial;
        }

        private static Material FindValheimSmokeMaterial()
        {
            // Before ObjectDB exists this returns null. GetParticleMaterial then caches the
            // fallback material, and later calls keep it.
            if (ObjectDB.instance == null)
                return null;

            string[] prefabNames = {
                "piece_bonfire", "bonfire", "piece_campfire", "fire_pit",
                "piece_firepit", "Torch", "piece_torch", "piece_oven"
            };

            foreach (string name in prefabNames)
            {
                GameObject prefab;
                try
                {
                    prefab = ObjectDB.instance.GetItemPrefab(name);
                }
                catch
                {
                    // A name whose lookup throws is skipped, and the search moves on to the next
                    // prefab.
                    continue;
                }

                if (prefab == null)
                    continue;

                ParticleSystemRenderer[] renderers =
                    prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
                // Inactive children are included. The first shared material found, in list order,
                // wins.
                foreach (ParticleSystemRenderer r in renderers)
                {
                    if (r.sharedMaterial != null)
                        return r.sharedMaterial;
                }
            }

            return null;
        }

        internal static Texture2D CreateSmokeTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            // For size 64, center is 31.5, so distances are normalized to about 1 at the middle of
            // each edge.
            float center = (size - 1) * 0.5f;
            float inv = 1f / center;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) * inv;
                    float dy = (y - center) * inv;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls from 1 at the center to 0 at radius 1, and corners clamp to 0.
                    // Raising it to the 1.85 power gives about 0.28 at half radius and sharpens
                    // the falloff. Pixels are white, so the particle color sets the tint.
                    float a = Mathf.Clamp01(1f - dist);
                    a = Mathf.Pow(a, 1.85f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }

            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        private void Update()
        {
            // Returns early until Initialize has run, and if any of these objects has been
            // destroyed.
            if (_controller == null || _coreSmoke == null || _plumeSmoke == null)
                return;

            // These vehicles smoke whenever the engine is on. Any other vehicle also needs a
            // seated driver.
            bool activeVehicle = CougarConfig.IsCougar(_controller.VehicleId)
                || M1117Config.IsM1117(_controller.VehicleId)
                || MtvRConfig.IsMtvR(_controller.VehicleId)
                || MxtConfig.IsMxt(_controller.VehicleId)
                || LavAdConfig.IsLavAd(_controller.VehicleId)
                || TrackedVehicleSetup.IsTracked(_controller.VehicleId);
            if (!(activeVehicle
                ? _controller.EngineOn
                : _controller.IsDriverSeated() && _controller.EngineOn))
            {
                StopSmoke();
                return;
            }
            // Play is only called on stopped systems, so playing ones are not restarted every
            // frame.
            if (!_coreSmoke.isPlaying)
                _coreSmoke.Play();
            if (!_plumeSmoke.isPlaying)
                _plumeSmoke.Play();

            // Negative throttle is treated as zero, so it gives no extra smoke.
            float throttle = Mathf.Max(0f, _controller.Throttle);
            // At 60 fps the factor is 0.1, so each frame closes about 10% of the gap. Lerp clamps
            // the factor at 1 during long frames.
            _throttleSmoothed = Mathf.Lerp(_throttleSmoothed, throttle, Time.deltaTime * 6f);
            float t = _throttleSmoothed;

            // Maps IdleRPM to 0 and MaxRPM to 1, clamping values outside that range.
            float rpm01 = Mathf.Clamp01((_controller.RPM - HumveeConfig.IdleRPM) / (HumveeConfig.MaxRPM - HumveeConfig.IdleRPM));
            float forwardSpeed = Mathf.Abs(_controller.ForwardSpeed);

            // The phase rate runs from 2 at idle with no throttle up to 14 at full throttle and
            // max RPM, so the puffs quicken with load.
            _pulseTime += Time.deltaTime * (2f + t * 8f + rpm01 * 4f);
            float pulse = 0.5f + 0.5f * Mathf.Sin(_pulseTime * 3.1f);

            ParticleSystem.EmissionModule coreEmission = _coreSmoke.emission;
            ParticleSystem.EmissionModule plumeEmission = _plumeSmoke.emission;

            // Idle puffs when standing still with no throttle.
            if (t < 0.04f && forwardSpeed < 0.5f)
            {
                coreEmission.rateOverTime = 1.2f + pulse * 0.6f;
                plumeEmission.rateOverTime = 0.5f;
            }
            else
            {
                // At full throttle and max RPM, core emits 28 and plume 11.8 particles per second.
                coreEmission.rateOverTime = 2f + t * 22f + rpm01 * 4f;
                plumeEmission.rateOverTime = 0.8f + t * 9f + rpm01 * 2f;
            }

            ParticleSystem.MainModule coreMain = _coreSmoke.main;
            // A ForwardSpeed of 10 adds 2.5 to both core speed bounds but only 0.625 to the
            // plume's minimum.
            float drivingPush = forwardSpeed * 0.25f;
            coreMain.startSpeed = new ParticleSystem.MinMaxCurve(
                1.4f + t * 3.5f + drivingPush,
                2.8f + t * 5.5f + drivingPush);
            // These overwrite the ranges from ConfigureCoreSmoke. At full throttle the core start
            // size is 0.06 to 0.13.
            coreMain.startSize = new ParticleSystem.MinMaxCurve(
                0.025f + t * 0.035f,
                0.06f + t * 0.07f);

            ParticleSystem.MainModule plumeMain = _plumeSmoke.main;
            plumeMain.startSpeed = new ParticleSystem.MinMaxCurve(
                0.2f + drivingPush * 0.25f,
                0.6f + t * 1.1f + drivingPush);
            plumeMain.startSize = new ParticleSystem.MinMaxCurve(
                0.1f + t * 0.15f,
                0.22f + t * 0.25f);

            if (_exhaustAnchor != null)
            {
                ParticleSystem.VelocityOverLifetimeModule vel = _coreSmoke.velocityOverLifetime;
                // Replaces the 3 to 7 set at configuration. At rest with no throttle the range is
                // 1.5 to 3.
                vel.z = new ParticleSystem.MinMaxCurve(
                    1.5f + t * 4f + forwardSpeed * 0.35f,
                    3f + t * 6f + forwardSpeed * 0.5f);
            }
        }

        /// <summary>
        /// Needs both systems to exist; it is reached from Initialize after they are created and
        /// from Update after its null check. While the engine is off, Update calls it every frame.
        /// </summary>
        private void StopSmoke(bool clear = false)
        {
            ParticleSystem.EmissionModule coreEmission = _coreSmoke.emission;
            ParticleSystem.EmissionModule plumeEmission = _plumeSmoke.emission;
            coreEmission.rateOverTime = 0f;
            plumeEmission.rateOverTime = 0f;
            // StopEmitting lets live particles fade out naturally; clearing removes them
            // immediately.
            ParticleSystemStopBehavior stopBehavior = clear
                ? ParticleSystemStopBehavior.StopEmittingAndClear
                : ParticleSystemStopBehavior.StopEmitting;
            if (_coreSmoke.isPlaying)
                _coreSmoke.Stop(true, stopBehavior);
            if (_plumeSmoke.isPlaying)
                _plumeSmoke.Stop(true, stopBehavior);
            _throttleSmoothed = 0f;
        }
    }
}

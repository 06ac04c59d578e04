using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Turret gun effects. Per turret (found like <see cref="GunnerAudio"/>): the muzzle flash, muzzle smoke and
    /// ejected casing of each round, sized by its <see cref="GunRoundSize"/>. Shared: the smoke grenade, a canister
    /// that flies out of its tube and bursts into the white cloud.
    /// </summary>
    internal class VehicleGunFx : MonoBehaviour
    {
        // A fast gun puffs smoke at most this often; flash and casing come with every round.
        private const float SmokeGap = 0.2f;
        /// <summary>
        /// Muzzle smoke emits for this long. The rate is divided by it, so a puff holds 6 + 10k
        /// particles: 16 at k = 1.
        /// </summary>
        private const float PuffSeconds = 0.12f;
        // Launcher throw: ~30 m out, then the canister bursts in the air (or where it lands first).
        private const float CanisterSpeed = 26f;
        /// <summary>
        /// At 26 m/s, 1.15 s covers about 30 m, before gravity is counted.
        /// </summary>
        private const float CanisterFuse = 1.15f;

        /// <summary>
        /// Per component, so each turret limits its own smoke.
        /// </summary>
        private float _nextSmoke;

        /// <summary>
        /// Gets or adds the one instance on host. Returns null only for a null host.
        /// </summary>
        internal static VehicleGunFx Of(Component host)
        {
            if (host == null) return null;
            VehicleGunFx fx = host.GetComponent<VehicleGunFx>();
            if (fx == null)
            {
                fx = host.gameObject.AddComponent<VehicleGunFx>();
                Plugin.Log?.LogInfo("Gun fx on '" + host.name + "'");
            }
            return fx;
        }

        /// <summary>
        /// One round. heavy: the gun throws its spent case overboard (the Bradley's M242 and the machine guns);
        /// the LAV-AD's linkless GAU-12 keeps its cases and the M256's case burns, so they pass false.
        /// </summary>
        internal void PlayShot(Vector3 origin, Vector3 dir, Vector3 casingOrigin, GunRoundSize size, bool heavy)
        {
            float k = Scale(size);
            SpawnFlash(origin, dir, k);
            // Example: a gun firing 10 rounds a second puffs on every other round.
            if (Time.time >= _nextSmoke)
            {
                _nextSmoke = Time.time + SmokeGap;
                SpawnMuzzleSmoke(origin, dir, k);
            }
            if (heavy)
                GunRoundAssets.SpawnCasing(casingOrigin, dir, size);
        }

        /// <summary>One smoke grenade out of its tube; the cloud lasts the vehicle's SmokeCloudSeconds.</summary>
        internal static void LaunchSmokeCanister(Vector3 origin, Vector3 dir, bool abrams)
        {
            // Normalised so the canister's speed is exactly CanisterSpeed.
            dir.Normalize();
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Hits are found by the raycast in SmokeCanister, not by physics contact.
            Destroy(go.GetComponent<Collider>());
            go.name = "gun_fx_smoke_canister";
            // 66 mm grenade; the cylinder's axis along the throw.
            go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f));
            // The cylinder primitive is 1 unit wide and 2 tall, so this gives 66 mm across and
            // 0.18 m long.
            go.transform.localScale = new Vector3(0.066f, 0.09f, 0.066f);
            MaterialShaderFixer.ApplySolid(go.GetComponent<MeshRenderer>(),
                new Color(0.32f, 0.34f, 0.24f), "gun_fx_smoke_canister");

            // Thin white wisp behind it in flight.
            GameObject wisp = new GameObject("wisp");
            wisp.transform.SetParent(go.transform, false);
            // Emits for the fuse time. As a child it travels with the canister, while world-space
            // particles stay behind as a trail.
            MakeSmoke(wisp, new Color(0.95f, 0.95f, 0.93f, 0.45f), 0.9f, 0.35f, 0.4f, 40f, CanisterFuse,
                ParticleSystemShapeType.Sphere, 0.03f, 0f);

            SmokeCanister can = go.AddComponent<SmokeCanister>();
            can.Vel = dir * CanisterSpeed;
            can.Fuse = CanisterFuse;
            // M3A3Config.SmokeCloudSeconds is the LAV-AD's too.
            can.CloudSeconds = abrams ? M1A2Config.SmokeCloudSeconds : LavAdConfig.SmokeCloudSeconds;
        }

        private sealed class SmokeCanister : MonoBehaviour
        {
            internal Vector3 Vel;
            internal float Fuse;
            internal float CloudSeconds;

            private void Update()
            {
                float dt = Time.deltaTime;
                // Velocity takes gravity before the step, so this frame's motion already curves.
                Vel += Physics.gravity * dt;
                Vector3 from = transform.position;
                Vector3 step = Vel * dt;
                RaycastHit hit;
                // Casts over this frame's step, skipping triggers. On a hit, the canister bursts
                // at the impact point and doesn't move on.
                if (Physics.Raycast(from, step, out hit, step.magnitude, ~0, QueryTriggerInteraction.Ignore))
                {
                    Burst(hit.point);
                    return;
                }
                transform.position = from + step;
                transform.Rotate(0f, 0f, 420f * dt, Space.Self);
                Fuse -= dt;
                if (Fuse <= 0f)
                    Burst(from + step);
            }

            private void Burst(Vector3 point)
            {
                SpawnCloud(point, CloudSeconds);
                // The wisp is a child, so its particles go with the canister.
                Destroy(gameObject);
            }
        }

        /// <summary>The screen: a dense white bloom, then a cloud that hangs and fades out by its end.</summary>
        private static void SpawnCloud(Vector3 point, float seconds)
        {
            GameObject go = new GameObject("gun_fx_smoke_cloud");
            go.transform.position = point;
            Color white = new Color(0.94f, 0.94f, 0.92f, 0.8f);

            GameObject bloom = new GameObject("bloom");
            bloom.transform.SetParent(go.transform, false);
            MakeSmoke(bloom, white, 4f, 3.6f, 6f, 150f, 0.3f, ParticleSystemShapeType.Sphere, 1.2f, 0.02f);

            const float hangLife = 6f;
            GameObject hang = new GameObject("hang");
            hang.transform.SetParent(go.transform, false);
            // Emission stops hangLife before the end, so the last puffs have faded by the time the
            // cloud is destroyed. For 30 s, it emits for 24 s. Below 6.5 s, the 0.5 s floor holds
            // and destruction cuts the puffs short.
            MakeSmoke(hang, white, hangLife, 5f, 1.2f, 14f, Mathf.Max(0.5f, seconds - hangLife),
                ParticleSystemShapeType.Sphere, 2.6f, 0.01f);

            // Ends the whole cloud at seconds, bloom included.
            Destroy(go, seconds);
        }

        private static void SpawnFlash(Vector3 origin, Vector3 dir, float k)
        {
            GameObject go = new GameObject("gun_fx_flash");
            go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir));
            // Hot core at the muzzle, cooler tongue ahead of it.
            AbramsBurnZone.AttachBlob(go.transform, Vector3.forward * (0.12f * k), 0.9f * k, new Color(1f, 0.95f, 0.72f, 1f));
            AbramsBurnZone.AttachBlob(go.transform, Vector3.forward * (0.45f * k), 0.7f * k, new Color(1f, 0.7f, 0.22f, 0.9f));
            AbramsBurnZone.AttachBlob(go.transform, Vector3.forward * (0.85f * k), 0.42f * k, new Color(1f, 0.48f, 0.1f, 0.7f));
            // 0.07 s at k = 1 and about 0.1 s for the 120 mm.
            Destroy(go, 0.05f + 0.02f * k);
        }

        private static void SpawnMuzzleSmoke(Vector3 origin, Vector3 dir, float k)
        {
            GameObject go = new GameObject("gun_fx_smoke");
            go.transform.SetPositionAndRotation(origin + dir * (0.3f * k), Quaternion.LookRotation(dir));
            // 2.1 s at k = 1.
            float life = 1.2f + 0.9f * k;
            MakeSmoke(go, new Color(0.78f, 0.76f, 0.72f, 0.55f), life, 0.55f * k, 4f * k, (6f + 10f * k) / PuffSeconds,
                PuffSeconds, ParticleSystemShapeType.Cone, 0.04f * k, 0.04f);
            // Kept alive until the last puff of the longest life has faded.
            Destroy(go, PuffSeconds + life);
        }

        /// <summary>
        /// An alpha-blended smoke emitter that emits for duration, then lets its puffs (lifetime up to life) fade.
        /// size, speed and life are the upper ends of their ranges; rise lifts the puffs against gravity.
        /// </summary>
        private static void MakeSmoke(GameObject go, Color color, float life, float size, float speed, float rate,
            float duration, ParticleSystemShapeType shapeType, float radius, float rise)
        {
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A new system starts playing, and its duration can't be set while it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.duration = duration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.35f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.55f, size);
            main.startColor = color;
            // Enough for the puffs alive at once, plus 8 spare. The muzzle puff at k = 1 gets
            // about 24.
            main.maxParticles = Mathf.CeilToInt(rate * Mathf.Min(duration, life)) + 8;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A negative modifier makes the puffs rise.
            main.gravityModifier = -rise;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = rate;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = shapeType;
            shape.angle = 18f;
            shape.radius = radius;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Puffs grow from 0.6 to 2.4 times their start size.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.4f));
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(color.a * 0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);
            MaterialShaderFixer.ApplyParticle(ps, color, false);
            ps.Play();
        }

        /// <summary>Effect scale of a round: 1 = the 25 mm cannon.</summary>
        private static float Scale(GunRoundSize size)
        {
            // Every other size counts as the 25 mm cannon.
            switch (size)
            {
                case GunRoundSize.Mg:
                    return 0.35f;
                case GunRoundSize.Hmg:
                    return 0.55f;
                case GunRoundSize.CannonM256:
                    return 2.6f;
                default:
                    return 1f;
            }
        }
    }
}

/*
 * Loads projectile meshes from asset bundles and spawns flying shells, Stinger missiles, tracer
 * rounds and ejected casings from them. Each bundle goes through TryLoadFile, Harvest,
 * LoadRoundPrefab (pick the best-scored asset), ExtractRoundMesh (hidden persistent clone,
 * stripped and size-checked) and SlotPrefab, which fills the HE, APFSDS, Stinger and bullet slots.
 * Public spawn methods call Ensure, which reruns Initialize while any slot is still empty.
 * InstantiateFitted wraps a prefab clone under a root that faces the flight direction, scaled from
 * MeshMetrics cached per prefab. Tracers are pooled FlyingRound objects in _flights, and the
 * static _liveCasings counter caps casings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Shells, stinger missiles and tracer rounds — disk overrides plus code-built fx fallbacks.</summary>
    internal static class GunRoundAssets
    {
        /// <summary>
        /// Target lengths in world units that InstantiateFitted scales each round mesh to; the
        /// Casing values size the capsule built by MakeFallbackCasing.
        /// </summary>
        private const float ApfsdsLength = 0.9f;
        private const float He120Length = 0.56f;
        private const float StingerLength = 1.58f;
        private const float MgLength = 0.052f;
        private const float HmgLength = 0.078f;
        private const float Cannon25Length = 0.24f;
        private const float CasingMg = 0.04f;
        private const float CasingHmg = 0.058f;
        private const float Casing25 = 0.135f;
        /// <summary>
        /// Tracer speeds in units per second; SpawnFlight uses the 25 mm speed for Cannon25 and the
        /// MG speed for every other size.
        /// </summary>
        internal const float MgFlightSpeed = 145f;
        internal const float Cannon25FlightSpeed = 118f;

        /// <summary>
        /// Bundles stay loaded for the process lifetime; they are only ever added here, never
        /// unloaded.
        /// </summary>
        private static readonly List<AssetBundle> _bundles = new List<AssetBundle>();
        /// <summary>
        /// Full file paths already tried, compared case-insensitively, so each file is opened at
        /// most once across rescans, even if it failed to load.
        /// </summary>
        private static readonly HashSet<string> _loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mesh alignment and length keyed by prefab instance id, filled lazily by GetMetrics.
        /// </summary>
        private static readonly Dictionary<int, MeshMetrics> _metrics = new Dictionary<int, MeshMetrics>();
        /// <summary>
        /// Slot templates: hidden, inactive clones made by ExtractRoundMesh. A null slot means no
        /// bundle supplied that round.
        /// </summary>
        private static GameObject _apfsds;
        private static GameObject _he120;
        private static GameObject _stinger;
        private static GameObject _bullet;
        private static bool _started, _logged;
        /// <summary>
        /// Pool of every tracer object ever created, of all sizes, reused by TakeFlight.
        /// </summary>
        private static readonly List<FlyingRound> _flights = new List<FlyingRound>();
        /// <summary>
        /// Count of casings still falling; SpawnCasing increments it and CasingFly decrements it
        /// when one expires.
        /// </summary>
        private static int _liveCasings;

        /// <summary>
        /// Moves one tracer in a straight line each frame until it hits a collider or its lifetime
        /// runs out, then deactivates so the pool can reuse it.
        /// </summary>
        internal sealed class FlyingRound : MonoBehaviour
        {
            private Vector3 _dir;
            private float _speed;
            private float _life;
            private Transform _ignore;
            private LineRenderer _trail;
            private float _trailLen;
            private bool _dead;
            internal float Born;

            /// <summary>
            /// Resets all per-flight state, because a pooled object may have flown before with
            /// another size. Trail widths are set again here for the same reason: AddBulletTrail
            /// only sized them for the first size this object was built with.
            /// </summary>
            internal void Launch(Vector3 origin, Vector3 dir, float speed, float life, Transform ignore, GunRoundSize size)
            {
                _dir = dir.normalized;
                _speed = speed;
                _life = life;
                _ignore = ignore;
                _dead = false;
                Born = Time.time;
                // Tail length behind the head: 9.5 for Cannon25, 6.2 for Hmg, 3.6 otherwise.
                // Update redraws the line with it each frame.
                _trailLen = size == GunRoundSize.Cannon25 ? 9.5f : (size == GunRoundSize.Hmg ? 6.2f : 3.6f);
                _trail = GetComponentInChildren<LineRenderer>();
                if (_trail != null)
                {
                    bool cannon25 = size == GunRoundSize.Cannon25;
                    bool hmgRound = size == GunRoundSize.Hmg;
                    _trail.startWidth = cannon25 ? 0.32f : (hmgRound ? 0.2f : 0.12f);
                    _trail.endWidth = cannon25 ? 0.06f : (hmgRound ? 0.04f : 0.022f);
                }
                transform.SetPositionAndRotation(origin, Quaternion.LookRotation(_dir, Vector3.up));
            }

            /// <summary>
            /// Sweeps a 0.06-radius sphere over this frame's step plus 0.08 before moving, so fast
            /// rounds cannot skip thin colliders. At 145 units/s and 60 fps the step is about 2.42,
            /// so the cast reaches about 2.5.
            /// </summary>
            private void Update()
            {
                if (_dead)
                    return;
                float dt = Time.deltaTime;
                float step = _speed * dt;
                Vector3 a = transform.position;
                RaycastHit hit;
                // Hits on any collider under the shooter's root transform are not treated as
                // impacts, so the round flies through its own vehicle.
                if (Physics.SphereCast(a, 0.06f, _dir, out hit, step + 0.08f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.collider != null
                    && (_ignore == null || hit.collider.transform.root != _ignore))
                {
                    Recycle();
                    return;
                }
                transform.position = a + _dir * step;
                _life -= dt;
                if (_trail != null)
                {
                    _trail.SetPosition(0, transform.position);
                    _trail.SetPosition(1, transform.position - _dir * _trailLen);
                }
                // _life holds seconds, computed by SpawnFlight from travel distance, so the round
                // vanishes roughly where the first raycast found a surface.
                if (_life <= 0f)
                    Recycle();
            }

            /// <summary>
            /// Deactivates instead of destroying; TakeFlight finds inactive objects and relaunches
            /// them.
            /// </summary>
            private void Recycle()
            {
                _dead = true;
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Simple ballistic casing. It falls under 1.35x gravity while tumbling, with no collision,
        /// and destroys itself after 2.15 seconds.
        /// </summary>
        private sealed class CasingFly : MonoBehaviour
        {
            internal Vector3 Vel;
            private float _life = 2.15f;

            private void Update()
            {
                float dt = Time.deltaTime;
                Vel += Physics.gravity * 1.35f * dt;
                transform.position += Vel * dt;
                transform.Rotate(760f * dt, 150f * dt, 55f * dt, Space.World);
                _life -= dt;
                if (_life > 0f)
                    return;
                // Clamped at zero so the counter cannot go negative.
                _liveCasings = Mathf.Max(0, _liveCasings - 1);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Scans for bundles while any of the four slots is empty, and logs the chosen mesh names
        /// once per process.
        /// </summary>
        internal static void Initialize()
        {
            if (!_started)
                _started = true;
            if (_apfsds == null || _he120 == null || _stinger == null || _bullet == null)
                ScanAll();
            if (_logged)
                return;
            _logged = true;
            Plugin.Log.LogInfo("Gun rounds: APFSDS=" + NameOf(_apfsds)
                               + " HE=" + NameOf(_he120)
                               + " Stinger=" + NameOf(_stinger)
                               + " bullet=" + NameOf(_bullet));
        }

        /// <summary>
        /// Returns the slot template itself, not a copy, and may return null when no bundle
        /// supplied the shell.
        /// </summary>
        internal static GameObject Shell120(bool he)
        {
            Ensure();
            return he ? _he120 : _apfsds;
        }

        internal static GameObject StingerPrefab()
        {
            Ensure();
            return _stinger;
        }

        /// <summary>
        /// Unlike MakeStinger, there is no primitive fallback: with no shell mesh loaded this
        /// returns null, and the caller gets nothing to fly.
        /// </summary>
        internal static GameObject MakeShell(bool he, Vector3 origin, Vector3 dir)
        {
            GameObject prefab = Shell120(he);
            if (prefab == null)
                return null;
            return InstantiateFitted(prefab, origin, dir, he ? He120Length : ApfsdsLength, he ? "m1a2_shell_incendiary" : "m1a2_shell_apfsds");
        }

        /// <summary>
        /// Falls back to a capsule when no Stinger mesh was loaded. Either way it adds the line
        /// trails, ribbon trail, exhaust light and particles.
        /// </summary>
        internal static GameObject MakeStinger(Vector3 origin, Vector3 dir)
        {
            Ensure();
            GameObject go = _stinger != null
                ? InstantiateFitted(_stinger, origin, dir, StingerLength, "stinger_fly")
                : MakeStingerFallback(origin, dir);
            AddMissileTrail(go, dir);
            AddMissileExhaust(go);
            return go;
        }

        /// <summary>
        /// Launches a tracer and returns false only when no bullet mesh is loaded. trailOnly hides
        /// the mesh but keeps the line trail.
        /// </summary>
        internal static bool SpawnFlight(Vector3 origin, Vector3 dir, GunRoundSize size, float range, Transform ignoreRoot, bool trailOnly = false)
        {
            Ensure();
            if (_bullet == null)
                return false;
            // A zero direction would make LookRotation and Normalize meaningless, so it becomes
            // world forward.
            if (dir.sqrMagnitude < 0.0001f)
                dir = Vector3.forward;
            dir.Normalize();
            float length = LengthOf(size);
            float speed = size == GunRoundSize.Cannon25 ? Cannon25FlightSpeed : MgFlightSpeed;
            // Lifetime comes from the distance to the first surface along the shot. Example: a hit
            // at 72.5 with MG speed 145 gives 72.5 / 145 = 0.5 s. A hit at 1 is raised to 2.5,
            // giving about 0.017 s.
            float travelDistance = range;
            RaycastHit rh;
            if (Physics.Raycast(origin, dir, out rh, range, ~0, QueryTriggerInteraction.Ignore)
                && rh.collider != null)
            {
                // If the first hit belongs to the shooter, the ray does not look further, so the
                // round flies the full range.
                if (ignoreRoot == null || rh.collider.transform.root != ignoreRoot)
                    travelDistance = Mathf.Max(2.5f, rh.distance);
            }
            // The cap is compared against the whole pool, which holds every size. When the pool
            // holds at least 84 (cannon) or 40 (other sizes) objects and none is idle, the oldest
            // flight is stolen, even if still in the air.
            FlyingRound f = TakeFlight(size == GunRoundSize.Cannon25 ? 84 : 40);
            if (f == null)
            {
                GameObject go = InstantiateFitted(_bullet, origin, dir, length, "gun_round_fly");
                AddBulletTrail(go, dir, size);
                f = go.AddComponent<FlyingRound>();
                _flights.Add(f);
            }
            else
            {
                // A pooled object only needs moving and rescaling, because its trail child and
                // FlyingRound component already exist.
                RefitExisting(f.gameObject, origin, dir, length);
                f.gameObject.SetActive(true);
            }
            SetFlightMeshVisible(f.gameObject, !trailOnly);
            // Speed is floored at 8 when computing life, so a very slow speed cannot produce a
            // huge lifetime.
            f.Launch(origin, dir, speed, travelDistance / Mathf.Max(8f, speed), ignoreRoot, size);
            return true;
        }

        /// <summary>
        /// Hides or shows every renderer except line and trail renderers, so a trail-only round
        /// still draws its tracer.
        /// </summary>
        private static void SetFlightMeshVisible(GameObject go, bool visible)
        {
            if (go == null)
                return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || rs[i] is LineRenderer || rs[i] is TrailRenderer)
                    continue;
                rs[i].enabled = visible;
            }
        }

        /// <summary>
        /// Drops the casing silently once 56 are alive, before any other work.
        /// </summary>
        internal static void SpawnCasing(Vector3 pos, Vector3 barrelDir, GunRoundSize size)
        {
            if (_liveCasings >= 56)
                return;
            Ensure();
            if (dirBad(barrelDir))
                barrelDir = Vector3.forward;
            barrelDir.Normalize();
            float len = CasingLength(size);
            GameObject go = MakeFallbackCasing(pos, barrelDir, len);
            // Ejects sideways, perpendicular to the barrel and world up. A barrel along +Z gives
            // Cross(up, forward) = +X. A vertical barrel gives a zero cross product, so the code
            // falls back to world right.
            Vector3 ejectDir = Vector3.Cross(Vector3.up, barrelDir);
            if (ejectDir.sqrMagnitude < 0.0001f)
                ejectDir = Vector3.right;
            else
                ejectDir.Normalize();
            CasingFly cf = go.AddComponent<CasingFly>();
            // Velocity: 2.0 to 2.8 sideways (2.6 to 3.4 for 25 mm), 1.4 to 1.95 upward, and -0.2
            // to 0.3 along the barrel.
            float lift = size == GunRoundSize.Cannon25 ? 2.6f : 2.0f;
            cf.Vel = ejectDir * (lift + UnityEngine.Random.Range(0f, 0.8f))
                     + Vector3.up * (1.4f + UnityEngine.Random.Range(0f, 0.55f))
                     + barrelDir * UnityEngine.Random.Range(-0.2f, 0.3f);
            _liveCasings++;
        }

        private static bool dirBad(Vector3 v)
        {
            return v.sqrMagnitude < 0.0001f;
        }

        /// <summary>
        /// Any empty slot triggers Initialize again, so one that no bundle fills makes each call
        /// rescan the folders. Files already in _loaded are skipped, so nothing is opened twice.
        /// </summary>
        private static void Ensure()
        {
            if (!_started || _apfsds == null || _he120 == null || _stinger == null || _bullet == null)
                Initialize();
        }

        private static string NameOf(GameObject go)
        {
            return go != null ? go.name : "fallback";
        }

        private static float LengthOf(GunRoundSize size)
        {
            switch (size)
            {
                case GunRoundSize.Hmg:
                    return HmgLength;
                case GunRoundSize.Cannon25:
                    return Cannon25Length;
                default:
                    return MgLength;
            }
        }

        private static float CasingLength(GunRoundSize size)
        {
            switch (size)
            {
                case GunRoundSize.Hmg:
                    return CasingHmg;
                case GunRoundSize.Cannon25:
                    return Casing25;
                default:
                    return CasingMg;
            }
        }

        /// <summary>
        /// The vehicle subfolders are searched first. The plugin root and two fixed absolute
        /// folders are searched only if a slot is still empty afterwards, so meshes found earlier
        /// win.
        /// </summary>
        private static void ScanAll()
        {
            string pluginFolder = HumveeAssets.PluginFolderPath;
            if (!string.IsNullOrEmpty(pluginFolder))
            {
                ScanRoot(Path.Combine(pluginFolder, "projectiles"));
                ScanRoot(Path.Combine(pluginFolder, "m1a2_ambrams"));
            }
            if (_apfsds != null && _he120 != null && _stinger != null && _bullet != null)
                return;
            if (!string.IsNullOrEmpty(pluginFolder))
                ScanRoot(pluginFolder);
            ScanRoot(@"D:\Hmmwv for valheim\BuiltBundles");
            ScanRoot(@"D:\Hmmwv for valheim\BuiltBundles\bullets-25mm\7.62");
        }

        /// <summary>
        /// A folder that cannot be listed is skipped without logging. Only the top level is read,
        /// not subfolders.
        /// </summary>
        private static void ScanRoot(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;
            string[] files;
            try
            {
                files = Directory.GetFiles(dir);
            }
            catch
            {
                return;
            }
            for (int i = 0; i < files.Length; i++)
                TryLoadFile(files[i]);
        }

        /// <summary>
        /// The key is the lowercased file name and drives every later match. Load failures are
        /// logged as warnings and never thrown.
        /// </summary>
        private static void TryLoadFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !_loaded.Add(file))
                return;
            string name = Path.GetFileName(file);
            if (string.IsNullOrEmpty(name) || IsIgnored(name))
                return;
            string key = Path.GetFileName(name).ToLowerInvariant();
            if (!LooksLikeRoundFile(key))
                return;
            try
            {
                AssetBundle ab = AssetBundle.LoadFromFile(file);
                if (ab == null)
                    return;
                _bundles.Add(ab);
                Harvest(ab, key);
                Plugin.Log.LogInfo("Gun round bundle '" + name + "' loaded");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gun round bundle '" + name + "': " + e.Message);
            }
        }

        private static bool IsIgnored(string name)
        {
            return name.EndsWith(".manifest", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".meta", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts file names with round keywords outright. Otherwise a file whose id from
        /// HumveeSounds.NormalizeVehicleId is none of the listed vehicle ids is accepted on "he",
        /// "apfsds" or "sabot". A listed vehicle id without a round keyword is rejected.
        /// </summary>
        private static bool LooksLikeRoundFile(string key)
        {
            if (key.Contains("120") || key.Contains("projectile") || key.Contains("stinger")
                || key.Contains("7.62") || key.Contains("12.7") || key.Contains("25mm")
                || key.Contains("bullet") || key.Contains("shell"))
                return true;
            string id = HumveeSounds.NormalizeVehicleId(key);
            if (id != "humvee" && id != "cougar" && id != "m1117" && id != "mxt" && id != "mtvr"
                && id != "lav-ad" && id != "m1a2_ambrams" && id != "m3a3_bradley")
                return key.Contains("he") || key.Contains("apfsds") || key.Contains("sabot");
            return false;
        }

        /// <summary>
        /// A bundle contributes at most one prefab, and only if it survives extraction.
        /// </summary>
        private static void Harvest(AssetBundle bundle, string fileKey)
        {
            if (bundle == null)
                return;
            GameObject prefab = LoadRoundPrefab(bundle, fileKey);
            if (prefab == null)
                return;
            prefab = ExtractRoundMesh(prefab, fileKey);
            if (prefab == null)
                return;
            SlotPrefab(fileKey, prefab);
        }

        /// <summary>
        /// The first pass scores asset paths and loads an asset only when its score beats the best
        /// so far. Because bestScore starts at 0, only positive scores qualify. If nothing
        /// qualifies, the second pass loads every GameObject and scores it by object name instead.
        /// </summary>
        private static GameObject LoadRoundPrefab(AssetBundle bundle, string fileKey)
        {
            string[] names = null;
            try { names = bundle.GetAllAssetNames(); }
            catch { names = null; }
            if (names != null && names.Length > 0)
            {
                Plugin.Log.LogInfo("Gun round '" + fileKey + "' assets: " + string.Join(", ", names));
                GameObject best = null;
                int bestScore = 0;
                for (int i = 0; i < names.Length; i++)
                {
                    string path = names[i];
                    if (string.IsNullOrEmpty(path))
                        continue;
                    string lower = path.ToLowerInvariant();
                    if (!lower.EndsWith(".prefab") && !lower.EndsWith(".fbx"))
                        continue;
                    // Objects named Object_ are skipped both by path and by loaded name.
                    if (IsVehicleObjectName(Path.GetFileNameWithoutExtension(path)))
                        continue;
                    int score = ScoreAssetPath(lower, fileKey);
                    if (score <= bestScore)
                        continue;
                    GameObject go = bundle.LoadAsset<GameObject>(path);
                    if (go == null || IsVehicleObjectName(go.name))
                        continue;
                    bestScore = score;
                    best = go;
                }
                if (best != null)
                    return best;
            }
            GameObject[] all = null;
            try { all = bundle.LoadAllAssets<GameObject>(); }
            catch { return null; }
            if (all == null)
                return null;
            GameObject pick = null;
            int pickScore = 0;
            for (int i = 0; i < all.Length; i++)
            {
                GameObject go = all[i];
                if (go == null || IsVehicleObjectName(go.name))
                    continue;
                int score = ScoreAssetPath(go.name.ToLowerInvariant(), fileKey);
                if (score > pickScore)
                {
                    pickScore = score;
                    pick = go;
                }
            }
            return pick;
        }

        /// <summary>
        /// Example: fileKey "stinger" and path "assets/stinger/stinger.prefab" score 8 (prefab) +
        /// 40 (contains key) + 50 (both stinger) = 98. A path containing "object_" loses 80, which
        /// pushes most such assets to zero or below.
        /// </summary>
        private static int ScoreAssetPath(string lower, string fileKey)
        {
            if (string.IsNullOrEmpty(lower))
                return 0;
            int score = 0;
            if (lower.EndsWith(".prefab"))
                score += 8;
            if (!string.IsNullOrEmpty(fileKey) && lower.Contains(fileKey))
                score += 40;
            bool wantHe = IsHe120(fileKey);
            // A file key containing "120" that is not HE counts as an APFSDS request, so a plain
            // "120" bundle prefers APFSDS-looking assets.
            bool wantApfsds = IsApfsds120(fileKey) || (fileKey != null && fileKey.Contains("120"));
            if (wantHe)
            {
                if (IsHe120(lower))
                    score += 50;
                if (IsApfsds120(lower))
                    score -= 30;
            }
            else if (wantApfsds)
            {
                if (IsHe120(lower))
                    score -= 30;
                if (IsApfsds120(lower) || lower.Contains("120-proj"))
                    score += 50;
            }
            if (fileKey != null
                && fileKey.Contains("stinger")
                && lower.Contains("stinger"))
                score += 50;
            if (IsBulletName(fileKey) && IsBulletName(lower))
                score += 50;
            if (lower.Contains("object_"))
                score -= 80;
            return score;
        }

        /// <summary>
        /// Checks run in the order HE, APFSDS, Stinger, bullet, and each prefab fills at most one
        /// slot. A prefab that matches nothing, or only slots already filled, stays referenced by
        /// nothing here.
        /// </summary>
        private static void SlotPrefab(string fileKey, GameObject go)
        {
            if (go == null)
                return;
            string key = (fileKey + " " + go.name).ToLowerInvariant();
            // The first mesh found for each slot wins.
            if (_he120 == null && IsHe120(key))
            {
                _he120 = go;
                Plugin.Log.LogInfo("120 mm HE mesh '" + go.name + "'");
                return;
            }
            if (_apfsds == null)
            {
                if (IsApfsds120(key)
                    || (fileKey != null && fileKey.Contains("120")
                        && !IsHe120(key)))
                {
                    _apfsds = go;
                    Plugin.Log.LogInfo("120 mm APFSDS mesh '" + go.name + "'");
                    return;
                }
            }
            if (_stinger == null)
            {
                if (key.Contains("stinger"))
                {
                    _stinger = go;
                    Plugin.Log.LogInfo("Stinger mesh '" + go.name + "'");
                    return;
                }
            }
            if (_bullet == null)
            {
                if (IsBulletName(key) || IsBulletName(fileKey))
                {
                    _bullet = go;
                    Plugin.Log.LogInfo("Bullet mesh '" + go.name + "'");
                }
            }
        }

        /// <summary>Strip bundle leftovers (vehicle hulls, tanks, tracks) leaving only the round.</summary>
        private static GameObject ExtractRoundMesh(GameObject prefab, string fileKey)
        {
            if (prefab == null)
                return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab);
            go.name = prefab.name;
            go.SetActive(false);
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            StripVehicleLeftovers(go);
            KeepBestRenderer(go, fileKey);
            Renderer[] r = go.GetComponentsInChildren<Renderer>(true);
            if (r == null || r.Length == 0)
            {
                Plugin.Log.LogWarning("Round '" + fileKey + "' had no renderer after strip — dropping");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // Briefly activated so the renderer bounds are measured in its normal state, then
            // deactivated again.
            go.SetActive(true);
            Bounds b = Encapsulate(go);
            go.SetActive(false);
            // Anything larger than 2.8 m is taken for a hull or other wrong object.
            if (b.size.magnitude > 2.8f)
            {
                Plugin.Log.LogWarning(string.Format(
                    "Round '{0}' mesh too large ({1:0.0}m) — dropping hull leftover",
                    fileKey, b.size.magnitude));
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            Plugin.Log.LogInfo("Round '" + fileKey + "' kept '" + RendererNames(go) + "'");
            return go;
        }

        /// <summary>
        /// Walks the list backwards so descendants are visited before their ancestors. The null
        /// check skips transforms already destroyed along with a parent.
        /// </summary>
        private static void StripVehicleLeftovers(GameObject go)
        {
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            for (int i = all.Length - 1; i >= 0; i--)
            {
                Transform tr = all[i];
                if (tr == null || tr.gameObject == go)
                    continue;
                if (IsVehicleObjectName(tr.name))
                    UnityEngine.Object.DestroyImmediate(tr.gameObject);
            }
        }

        /// <summary>Keep the most round-like mesh; drop the rest.</summary>
        private static void KeepBestRenderer(GameObject go, string fileKey)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length <= 1)
                return;
            Renderer keep = null;
            int best = int.MinValue;
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null)
                    continue;
                int score = ScoreMeshName(rs[i].gameObject.name, fileKey);
                Vector3 sz = rs[i].bounds.size;
                if (sz.magnitude > 3.5f)
                    score -= 40;
                if (score > best)
                {
                    best = score;
                    keep = rs[i];
                }
            }
            if (keep == null)
                return;
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || rs[i] == keep)
                    continue;
                // A renderer on the root is disabled rather than destroyed, because destroying the
                // root's GameObject would take the kept renderer with it.
                if (rs[i].transform == go.transform)
                    rs[i].enabled = false;
                else
                    UnityEngine.Object.DestroyImmediate(rs[i].gameObject);
            }
        }

        /// <summary>
        /// Starts at 1 so any non-vehicle name beats the int.MinValue start in KeepBestRenderer.
        /// Keyword bonuses add up, so "stinger_projectile" scores 1 + 60 + 60 = 121.
        /// </summary>
        private static int ScoreMeshName(string name, string fileKey)
        {
            if (IsVehicleObjectName(name))
                return -100;
            string lower = name.ToLowerInvariant();
            int s = 1;
            if (!string.IsNullOrEmpty(fileKey) && lower.Contains(fileKey))
                s += 80;
            if (lower.Contains("120-proj") || lower.Contains("projectile"))
                s += 60;
            if (lower.Contains("stinger"))
                s += 60;
            if (lower.Contains("bullet") || lower.Contains("7.62") || lower.Contains("12.7") || lower.Contains("bullest"))
                s += 60;
            return s;
        }

        private static string RendererNames(GameObject go)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
                return "";
            string[] names = new string[rs.Length];
            for (int i = 0; i < rs.Length; i++)
                names[i] = rs[i] != null ? rs[i].gameObject.name : "?";
            return string.Join(",", names);
        }

        /// <summary>
        /// Matches names starting with "object_" in any letter case.
        /// </summary>
        private static bool IsVehicleObjectName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            if (n.StartsWith("Object_", StringComparison.OrdinalIgnoreCase))
                return true;
            if (n.StartsWith("object_", StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        /// <summary>
        /// True for names with "(he)", "he)" or incendiary markers. Names containing "120" also
        /// count if they have " he" or end in "he". Example: "m1a2_shell_incendiary" is HE.
        /// </summary>
        private static bool IsHe120(string n)
        {
            return n.Contains("(he)") || n.Contains("he)") || n.Contains("projectile (he)")
                   || n.Contains("incendiary") || n.Contains("incend") || n.Contains("зажиг")
                   || (n.Contains("120") && (n.Contains(" he") || n.EndsWith("he")));
        }

        /// <summary>
        /// HE always wins: a name that passes IsHe120 is never APFSDS, even if it also says
        /// "sabot".
        /// </summary>
        private static bool IsApfsds120(string n)
        {
            return !IsHe120(n)
                   && (n.Contains("apfsds") || n.Contains("sabot")
                       || n.Contains("оперен") || (n.Contains("120") && n.Contains("projectile")));
        }

        /// <summary>
        /// Matches calibers with or without the dot, so "127" and "12.7" both count.
        /// </summary>
        private static bool IsBulletName(string n)
        {
            return n.Contains("7.62") || n.Contains("12.7") || n.Contains("25mm")
                   || n.Contains("bullet") || n.Contains("bullest")
                   || n.Contains("762") || n.Contains("127");
        }

        /// <summary>
        /// The root carries position and facing; the child named "mesh" carries alignment and
        /// scale. Example: a mesh measured at 0.3 long with target 0.052 gets scale about 0.173.
        /// RefitExisting relies on the mesh being child 0.
        /// </summary>
        internal static GameObject InstantiateFitted(GameObject prefab, Vector3 origin, Vector3 dir, float targetLength,
            string name)
        {
            if (dir.sqrMagnitude < 0.0001f)
                dir = Vector3.forward;
            dir.Normalize();
            GameObject root = new GameObject(name);
            GameObject model = UnityEngine.Object.Instantiate(prefab);
            model.name = "mesh";
            model.SetActive(true);
            model.transform.SetParent(root.transform, false);
            // Colliders and rigidbodies are removed so the visual cannot collide with or push
            // anything. Destroy is deferred to the end of the frame, so they still exist for the
            // rest of this call.
            StripPhysics(model);
            StripVehicleLeftovers(model);
            MaterialShaderFixer.FixRecursive(model);
            MeshMetrics m = GetMetrics(prefab);
            // Turn the mesh's long axis onto the root's forward and scale it to the round length.
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = m.Align;
            float scale = m.Length > 0.0001f ? targetLength / m.Length : 1f;
            model.transform.localScale = Vector3.one * scale;
            root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir, Vector3.up));
            return root;
        }

        private struct MeshMetrics
        {
            internal Quaternion Align;
            internal float Length;
        }

        /// <summary>
        /// Measures once per prefab on a temporary clone at the origin with unit scale. Later
        /// changes to the prefab are not re-measured, because the cache is never cleared.
        /// </summary>
        private static MeshMetrics GetMetrics(GameObject prefab)
        {
            int id = prefab.GetInstanceID();
            MeshMetrics cached;
            if (_metrics.TryGetValue(id, out cached))
                return cached;
            GameObject probe = UnityEngine.Object.Instantiate(prefab);
            probe.SetActive(true);
            probe.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            probe.transform.localScale = Vector3.one;
            Quaternion align = AlignLongAxisToForward(probe);
            probe.transform.rotation = align;
            Bounds b = Encapsulate(probe);
            // Length is the bounds depth after the long axis is turned onto +Z, floored at 0.001
            // so the scale division stays finite.
            float len = Mathf.Max(0.001f, b.size.z);
            UnityEngine.Object.DestroyImmediate(probe);
            MeshMetrics m = new MeshMetrics { Align = align, Length = len };
            _metrics[id] = m;
            Plugin.Log.LogInfo(string.Format("Round mesh '{0}' length={1:0.00}m", prefab.name, len));
            return m;
        }

        /// <summary>
        /// Uses the mesh filter with the largest local bounds volume and returns the rotation that
        /// turns its longest axis onto +Z. Ties prefer Z, then X. Example: size (0.05, 0.6, 0.05)
        /// picks local up, which is then rotated onto forward.
        /// </summary>
        private static Quaternion AlignLongAxisToForward(GameObject go)
        {
            MeshFilter best = null;
            float bestVol = -1f;
            MeshFilter[] mfs = go.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < mfs.Length; i++)
            {
                MeshFilter mf = mfs[i];
                if (mf == null || mf.sharedMesh == null)
                    continue;
                Vector3 s = mf.sharedMesh.bounds.size;
                float vol = s.x * s.y * s.z;
                if (vol <= bestVol)
                    continue;
                bestVol = vol;
                best = mf;
            }
            if (best == null)
                return Quaternion.identity;
            Vector3 size = best.sharedMesh.bounds.size;
            Vector3 localAxis;
            if (size.z >= size.x && size.z >= size.y)
                localAxis = Vector3.forward;
            else if (size.x >= size.y && size.x >= size.z)
                localAxis = Vector3.right;
            else
                localAxis = Vector3.up;
            // The local axis is carried through the chosen child's transform, so child rotations
            // in the prefab are accounted for.
            Vector3 worldAxis = best.transform.TransformDirection(localAxis);
            if (worldAxis.sqrMagnitude < 0.0001f)
                return Quaternion.identity;
            return Quaternion.FromToRotation(worldAxis.normalized, Vector3.forward);
        }

        /// <summary>
        /// With no renderers this returns a 0.1 cube at the object's position instead of empty
        /// bounds.
        /// </summary>
        private static Bounds Encapsulate(GameObject go)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            if (rs == null || rs.Length == 0)
                return new Bounds(go.transform.position, Vector3.one * 0.1f);
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                if (rs[i] != null)
                    b.Encapsulate(rs[i].bounds);
            }
            return b;
        }

        private static void StripPhysics(GameObject go)
        {
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                    UnityEngine.Object.Destroy(cols[i]);
            }
            Rigidbody[] rbs = go.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] != null)
                    UnityEngine.Object.Destroy(rbs[i]);
            }
        }

        /// <summary>
        /// Scales using the bullet template's metrics, since every pooled tracer is built from
        /// _bullet.
        /// </summary>
        private static void RefitExisting(GameObject root, Vector3 origin, Vector3 dir, float targetLength)
        {
            root.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir, Vector3.up));
            Transform model = root.transform.childCount > 0 ? root.transform.GetChild(0) : null;
            if (model == null || _bullet == null)
                return;
            MeshMetrics m = GetMetrics(_bullet);
            model.localRotation = m.Align;
            float scale = m.Length > 0.0001f ? targetLength / m.Length : 1f;
            model.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Returns an idle pooled round. If none is idle and the pool is below the cap, it returns
        /// null to tell the caller to build one. Otherwise it returns the flight with the earliest
        /// Born time.
        /// </summary>
        private static FlyingRound TakeFlight(int cap)
        {
            for (int i = 0; i < _flights.Count; i++)
            {
                FlyingRound f = _flights[i];
                if (f != null && !f.gameObject.activeSelf)
                    return f;
            }
            if (_flights.Count < cap)
                return null;
            FlyingRound oldest = null;
            float t = float.MaxValue;
            for (int i = 0; i < _flights.Count; i++)
            {
                FlyingRound f = _flights[i];
                if (f == null)
                    continue;
                if (f.Born < t)
                {
                    t = f.Born;
                    oldest = f;
                }
            }
            return oldest;
        }

        /// <summary>
        /// World-space two-point line. The tail set here (3.4 / 5.5 / 8.5) only lasts until
        /// FlyingRound.Update redraws it with its own lengths.
        /// </summary>
        private static void AddBulletTrail(GameObject go, Vector3 dir, GunRoundSize size)
        {
            GameObject core = new GameObject("trail");
            core.transform.SetParent(go.transform, false);
            LineRenderer lr = core.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            bool cannon25 = size == GunRoundSize.Cannon25;
            bool hmgRound = size == GunRoundSize.Hmg;
            lr.startWidth = cannon25 ? 0.32f : (hmgRound ? 0.2f : 0.12f);
            lr.endWidth = cannon25 ? 0.06f : (hmgRound ? 0.04f : 0.022f);
            Color tint = cannon25
                ? new Color(1f, 0.78f, 0.28f, 0.95f)
                : (hmgRound
                    ? new Color(1f, 0.88f, 0.4f, 0.92f)
                    : new Color(1f, 0.9f, 0.45f, 0.9f));
            // The end color repeats the tint at zero alpha, so the tracer fades toward its tail.
            MaterialShaderFixer.ApplyLine(lr, tint, new Color(tint.r, tint.g, tint.b, 0f));
            lr.SetPosition(0, go.transform.position);
            lr.SetPosition(1, go.transform.position - dir * (cannon25 ? 8.5f : (hmgRound ? 5.5f : 3.4f)));
        }

        /// <summary>
        /// Three layers: a short bright core line, a wider 14-long smoke line, and a TrailRenderer
        /// ribbon. Both lines are placed once in world space at spawn. The ribbon records the path
        /// as the object moves and fades over 1.55 s.
        /// </summary>
        private static void AddMissileTrail(GameObject go, Vector3 dir)
        {
            GameObject core = new GameObject("stinger_trail_core");
            core.transform.SetParent(go.transform, false);
            LineRenderer lrCore = core.AddComponent<LineRenderer>();
            lrCore.useWorldSpace = true;
            lrCore.positionCount = 2;
            lrCore.startWidth = 0.42f;
            lrCore.endWidth = 0.04f;
            MaterialShaderFixer.ApplyLine(lrCore, new Color(1f, 0.98f, 0.88f, 1f),
                new Color(1f, 0.55f, 0.12f, 0f));
            lrCore.SetPosition(0, go.transform.position);
            lrCore.SetPosition(1, go.transform.position - dir * 5.5f);

            GameObject smoke = new GameObject("stinger_trail_smoke");
            smoke.transform.SetParent(go.transform, false);
            LineRenderer lrSmoke = smoke.AddComponent<LineRenderer>();
            lrSmoke.useWorldSpace = true;
            lrSmoke.positionCount = 2;
            lrSmoke.startWidth = 0.95f;
            lrSmoke.endWidth = 0.18f;
            MaterialShaderFixer.ApplyLine(lrSmoke, new Color(1f, 1f, 0.97f, 0.82f),
                new Color(0.92f, 0.92f, 0.9f, 0f));
            lrSmoke.SetPosition(0, go.transform.position);
            lrSmoke.SetPosition(1, go.transform.position - dir * 14f);

            GameObject tr = new GameObject("stinger_trail_ribbon");
            tr.transform.SetParent(go.transform, false);
            TrailRenderer trail = tr.AddComponent<TrailRenderer>();
            trail.time = 1.55f;
            trail.startWidth = 0.72f;
            trail.endWidth = 0.1f;
            trail.minVertexDistance = 0.22f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            Material mat = MaterialShaderFixer.MakeFx(new Color(1f, 0.98f, 0.92f, 0.75f), true);
            if (mat != null)
                trail.material = mat;
            trail.startColor = new Color(1f, 0.98f, 0.9f, 0.9f);
            trail.endColor = new Color(1f, 1f, 1f, 0f);
        }

        /// <summary>
        /// The light and particle emitter sit on a child 0.7584 behind the root.
        /// </summary>
        private static void AddMissileExhaust(GameObject go)
        {
            GameObject fire = new GameObject("exhaust");
            fire.transform.SetParent(go.transform, false);
            fire.transform.localPosition = new Vector3(0f, 0f, -0.7584f);
            Light l = fire.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.72f, 0.28f);
            l.range = 9f;
            l.intensity = 8.5f;

            ParticleSystem ps = fire.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = 0.55f;
            main.startSpeed = 4.2f;
            main.startSize = 0.85f;
            main.startSizeMultiplier = 1f;
            main.startColor = new Color(1f, 0.82f, 0.28f, 0.95f);
            main.maxParticles = 64;
            // World simulation space leaves emitted particles behind as the missile moves instead
            // of dragging them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 70f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 14f;
            shape.radius = 0.06f;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1.25f, 1f, 0.12f));
            // The cone emits along local +Z. Flipping 180 degrees about X points it out the back
            // of the missile.
            fire.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            MaterialShaderFixer.ApplyParticle(ps, new Color(1f, 0.75f, 0.22f, 0.9f), true);
            ps.Play();

            // Reuses a MissileFlightFx already on the object, so no second component is added.
            MissileFlightFx fx = go.GetComponent<MissileFlightFx>();
            if (fx == null)
                fx = go.AddComponent<MissileFlightFx>();
            fx.Bind(go);
        }

        /// <summary>
        /// A Unity capsule is 2 tall along Y, so the 90-degree X rotation lays it along forward. Y
        /// scale 0.38 makes it 0.76 long with a 0.09 diameter.
        /// </summary>
        private static GameObject MakeStingerFallback(Vector3 origin, Vector3 dir)
        {
            GameObject go = new GameObject("stinger_fly");
            GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
            cap.transform.SetParent(go.transform, false);
            cap.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            cap.transform.localScale = new Vector3(0.09f, 0.38f, 0.09f);
            MaterialShaderFixer.ApplySolid(cap.GetComponent<MeshRenderer>(),
                new Color(0.55f, 0.52f, 0.42f), "stinger_fallback");
            go.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(dir, Vector3.up));
            return go;
        }

        /// <summary>
        /// The capsule ends up as long as the casing length with 0.35 of it as diameter. Example:
        /// 25 mm at 0.135 gives about 0.047 across. The extra 90-degree X turn lays its Y axis
        /// along the barrel.
        /// </summary>
        private static GameObject MakeFallbackCasing(Vector3 pos, Vector3 dir, float length)
        {
            GameObject cap = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            UnityEngine.Object.Destroy(cap.GetComponent<Collider>());
            cap.name = "gun_fx_casing";
            cap.transform.position = pos;
            cap.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f);
            cap.transform.localScale = new Vector3(length * 0.35f, length * 0.5f, length * 0.35f);
            MaterialShaderFixer.ApplySolid(cap.GetComponent<MeshRenderer>(),
                new Color(0.78f, 0.62f, 0.22f), "gun_fx_brass");
            return cap;
        }
    }
}

/*
 * Loads weapon, shell-drop, turret and track sound files from a list of folders once per process,
 * sorts them into static banks by filename keywords, and plays them through 3D audio sources
 * attached under each host object. Callers get a component through Of, which runs the one-time
 * scan and then creates the child sources. The Play methods pick a clip without repeating the
 * previous one, enforce a minimum gap per weapon, and may schedule a delayed shell drop that
 * Update fires later. TickTraverse and TickTracks are meant to run every frame and ease two
 * looping volumes toward targets taken from turret motion or vehicle speed. Clip banks are shared
 * by all instances, while sources, cooldowns and last-picked indices belong to each component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace HmmwvMod
{
    /// <summary>
    /// In-game gunner weapon/turret audio (Gunnering_sounds). Loaded as local files —
    /// UnityWebRequestMultimedia → AudioClip for mp3/ogg, a plain reader for 16-bit wav.
    /// Covers the cannon, coax, Abrams 120, tank shell drop, M2 bursts, a slow-fade
    /// traverse whine and a track loop.
    /// </summary>
    internal class GunnerAudio : MonoBehaviour
    {
        /// <summary>
        /// Filled only by Scan; a clip lands in at most one bank, the first keyword rule it
        /// matches.
        /// </summary>
        private static readonly List<AudioClip> Bradley25 = new List<AudioClip>();
        private static readonly List<AudioClip> Lav25 = new List<AudioClip>();
        private static readonly List<AudioClip> LavSecond = new List<AudioClip>();
        private static readonly List<AudioClip> Abrams120 = new List<AudioClip>();
        private static readonly List<AudioClip> M2 = new List<AudioClip>();
        private static readonly List<AudioClip> Mg = new List<AudioClip>();
        private static readonly List<AudioClip> ShellDrop = new List<AudioClip>();
        /// <summary>
        /// Only the first matching file is kept; later matches are ignored.
        /// </summary>
        private static AudioClip TurnLoop;
        private static AudioClip TrackLoop;
        /// <summary>
        /// Lowercased base names without extension. Because a name is recorded only after a
        /// successful load, a failed file lets a same-named file in a later folder try, while a
        /// loaded one blocks every later duplicate.
        /// </summary>
        private static readonly HashSet<string> LoadedNames = new HashSet<string>();
        /// <summary>
        /// Set before scanning, so later calls skip the scan even if it found nothing.
        /// </summary>
        private static bool _loaded;

        private AudioSource _shot, _burst, _dropSrc, _loop, _tracks;
        private float _lastYaw, _lastPitch;
        private bool _havePose;
        private float _loopVol, _trackVol;
        /// <summary>
        /// -1 means no pick yet, so Pick's first draw never counts as a repeat.
        /// </summary>
        private int _lastBradley = -1, _lastLav = -1, _last120 = -1, _lastM2 = -1, _lastMg = -1, _lastDrop = -1;
        /// <summary>
        /// Time at which the pending shell drop should sound; values at or below 0.01 mean nothing
        /// is pending.
        /// </summary>
        private float _dropAt;
        private Vector3 _dropPos;
        /// <summary>
        /// Earliest Time.time at which each kind may sound again.
        /// </summary>
        private float _nextBradley, _nextLav, _next120, _nextM2, _nextMg, _nextDrop;

        internal static void Initialize()
        {
            if (_loaded) return;
            _loaded = true;
            foreach (string dir in CandidateDirs())
                Scan(dir);
            Plugin.Log?.LogInfo(
                $"Gunner audio: bradley25={Bradley25.Count} lav25={Lav25.Count} " +
                $"m2={M2.Count} mg={Mg.Count} drop={ShellDrop.Count} ({DropNames()}) " +
                $"turn={(TurnLoop != null ? TurnLoop.name : "none")} " +
                $"tracks={(TrackLoop != null ? TrackLoop.name : "none")}");
        }

        /// <summary>
        /// Runs the shared scan even for a null host, reuses an existing component, and calls
        /// Ensure every time, which only builds sources once.
        /// </summary>
        internal static GunnerAudio Of(Component host)
        {
            Initialize();
            if (host == null) return null;
            GunnerAudio a = host.GetComponent<GunnerAudio>();
            if (a == null)
                a = host.gameObject.AddComponent<GunnerAudio>();
            a.Ensure();
            return a;
        }

        internal void PlayTankShot(bool abrams, int weapon, Vector3 pos)
        {
            // On the Abrams path, only weapons 0 and 4 make sound; for example weapon 4 plays a
            // 120 clip and queues a drop 0.32 s later. Any other Abrams weapon returns silently
            // instead of falling through to the Bradley case.
            if (abrams)
            {
                if (weapon == 0 || weapon == 4)
                {
                    Play(GunnerShot.Abrams120, pos);
                    QueueDrop(pos, 0.32f);
                }
                return;
            }
            if (weapon == 0)
            {
                Play(GunnerShot.Bradley25, pos);
                QueueDrop(pos, 0.18f);
            }
        }

        internal void PlayLav25(Vector3 pos)
        {
            // Unlike PlayTankShot there is no weapon filter, and the drop follows after 0.10 s.
            Play(GunnerShot.Lav25, pos);
            QueueDrop(pos, 0.10f);
        }

        /// <summary>
        /// The second gun has no cooldown and queues no shell drop.
        /// </summary>
        internal void PlayLavSecond(Vector3 pos) => Play(GunnerShot.LavSecond, pos);
        internal void PlayM2(Vector3 pos) => Play(GunnerShot.M2, pos);
        internal void PlayMg(Vector3 pos) => Play(GunnerShot.Mg, pos);

        /// <summary>Traverse whine — slow, steady fade; no hard restart per set direction.</summary>
        internal void TickTraverse(float yaw, float pitch)
        {
            Ensure();
            if (_loop == null || TurnLoop == null) return;
            // The first call only records the pose so the loop does not start on a large false
            // jump from zero.
            if (!_havePose)
            {
                _lastYaw = yaw;
                _lastPitch = pitch;
                _havePose = true;
                return;
            }

            // DeltaAngle wraps yaw, so 359 to 1 counts as 2, not 358; pitch uses a plain
            // difference.
            float dy = Mathf.Abs(Mathf.DeltaAngle(_lastYaw, yaw));
            float dp = Mathf.Abs(pitch - _lastPitch);
            _lastYaw = yaw;
            _lastPitch = pitch;

            // Thresholds apply to the change since the previous call, not to a rate per second.
            bool moving = dy > 0.12f || dp > 0.08f;
            float target = moving ? 0.38f : 0f;
            // Volume moves at 4.2 per second when rising and 3.1 when falling, so 0 to 0.38 takes
            // about 0.09 s and the fade out about 0.12 s.
            _loopVol = Mathf.MoveTowards(_loopVol, target, Time.deltaTime * (moving ? 4.2f : 3.1f));
            _loop.volume = HumveeGameAudio.Scale(_loopVol);
            // Playing starts above 0.01 and stops at or below it, so the loop restarts from its
            // beginning after each full fade.
            if (_loopVol > 0.01f && !_loop.isPlaying) _loop.Play();
            if (_loopVol <= 0.01f && _loop.isPlaying) _loop.Stop();
        }

        internal void TickTracks(float linearMs)
        {
            Ensure();
            if (_tracks == null || TrackLoop == null) return;
            float speed = Mathf.Abs(linearMs);
            // The absolute value makes reverse sound like forward. InverseLerp clamps, so t is 0
            // at 0.38 and below and 1 at 9.2 and above; at 4.79 m/s t is 0.5, giving target volume
            // 0.5 and pitch 1.0.
            float t = Mathf.InverseLerp(0.38f, 9.2f, speed);
            // Below t 0.02, about 0.56 m/s, the target is silence rather than the 0.2 floor.
            float target = t > 0.02f ? Mathf.Lerp(0.2f, 0.8f, t) : 0f;
            // Fades in at 2.2 per second and out at 3.4, so stopping quiets the tracks faster than
            // starting raises them.
            _trackVol = Mathf.MoveTowards(_trackVol, target, Time.deltaTime * (target > _trackVol ? 2.2f : 3.4f));
            _tracks.volume = HumveeGameAudio.Scale(_trackVol);
            _tracks.pitch = Mathf.Lerp(0.84f, 1.16f, t);
            if (_trackVol > 0.01f && !_tracks.isPlaying) _tracks.Play();
            if (_trackVol <= 0.01f && _tracks.isPlaying) _tracks.Stop();
        }

        private void Play(GunnerShot kind, Vector3 pos)
        {
            Ensure();
            if (_shot == null) return;
            AudioClip clip;
            float gain, gap;
            switch (kind)
            {
                case GunnerShot.Bradley25:
                    clip = Pick(Bradley25, ref _lastBradley);
                    gain = 0.88f;
                    gap = 0.12f;
                    // Example: a Bradley shot at 10.00 blocks further Bradley shots until 10.12;
                    // the gap is per component.
                    if (Time.time < _nextBradley) return;
                    _nextBradley = Time.time + gap;
                    break;
                case GunnerShot.Lav25:
                    clip = Pick(Lav25, ref _lastLav);
                    gain = 0.72f;
                    gap = 0.055f;
                    if (Time.time < _nextLav) return;
                    _nextLav = Time.time + gap;
                    break;
                case GunnerShot.LavSecond:
                    clip = Pick(LavSecond, ref _lastLav);
                    gain = 0.92f;
                    break;
                case GunnerShot.Abrams120:
                    clip = Pick(Abrams120, ref _last120);
                    gain = 1f;
                    gap = 0.35f;
                    if (Time.time < _next120) return;
                    _next120 = Time.time + gap;
                    break;
                case GunnerShot.M2:
                    // If the M2 bank is empty the machine-gun bank is used, and the Mg case does
                    // the reverse.
                    clip = Pick(M2, ref _lastM2) ?? Pick(Mg, ref _lastMg);
                    gain = 0.86f;
                    gap = 0.09f;
                    if (Time.time < _nextM2) return;
                    _nextM2 = Time.time + gap;
                    break;
                case GunnerShot.Mg:
                    clip = Pick(Mg, ref _lastMg) ?? Pick(M2, ref _lastM2);
                    gain = 0.64f;
                    gap = 0.07f;
                    if (Time.time < _nextMg) return;
                    _nextMg = Time.time + gap;
                    break;
                // Reached for the shell drop queued through Update; it has no cooldown here
                // because QueueDrop throttles it.
                default:
                    clip = Pick(ShellDrop, ref _lastDrop);
                    gain = 0.86f;
                    break;
            }
            if (clip == null) return;
            bool burst = kind == GunnerShot.M2 || kind == GunnerShot.Mg;
            // Drops go to the drop source and M2 or Mg bursts to the burst source. Everything
            // else, or any case whose dedicated source is missing, uses the shot source.
            AudioSource src = kind == GunnerShot.ShellDrop && _dropSrc != null
                ? _dropSrc
                : burst && _burst != null
                    ? _burst
                    : _shot;
            // Moves the whole child source, so any sound still playing on it moves too.
            src.transform.position = pos;
            // Mg gets a higher random pitch, 1.04 to 1.12, than all other kinds, 0.96 to 1.04.
            src.pitch = UnityEngine.Random.Range(kind == GunnerShot.Mg ? 1.04f : 0.96f,
                kind == GunnerShot.Mg ? 1.12f : 1.04f);
            // Bursts replace the clip and call Play, cutting off the previous burst on that
            // source; other kinds use PlayOneShot so overlapping shots layer.
            if (burst)
            {
                src.clip = clip;
                src.volume = HumveeGameAudio.Scale(gain);
                src.Play();
                return;
            }
            src.PlayOneShot(clip, HumveeGameAudio.Scale(gain));
        }

        /// <summary>
        /// Holds a single pending drop. A request within 0.16 s of the last accepted one is
        /// ignored, and a later one overwrites any drop still pending.
        /// </summary>
        private void QueueDrop(Vector3 pos, float delay)
        {
            if (ShellDrop.Count == 0) return;
            if (Time.time < _nextDrop) return;
            _dropPos = pos;
            _dropAt = Time.time + delay;
            _nextDrop = Time.time + 0.16f;
        }

        private void Update()
        {
            // Fires the drop once its time arrives, then clears the marker so it plays only once.
            if (_dropAt <= 0.01f || Time.time < _dropAt) return;
            _dropAt = 0f;
            Play(GunnerShot.ShellDrop, _dropPos);
        }

        private void Ensure()
        {
            // The shot source acts as the built flag, and all five sources are created together.
            if (_shot != null) return;
            _shot = MakeSource("gunner_shot", false, 8f, 140f);
            _burst = MakeSource("gunner_mg", false, 6f, 110f);
            _dropSrc = MakeSource("gunner_drop", false, 4f, 90f);
            _loop = MakeSource("gunner_turn", true, 4f, 55f);
            _tracks = MakeSource("gunner_tracks", true, 6f, 72f);
            // Loop clips are attached only if the scan found them; Of runs Initialize first, so
            // the banks are already filled.
            if (_loop != null && TurnLoop != null)
            {
                _loop.clip = TurnLoop;
                _loop.volume = 0f;
            }
            if (_tracks != null && TrackLoop != null)
            {
                _tracks.clip = TrackLoop;
                _tracks.volume = 0f;
            }
        }

        /// <summary>
        /// Each source lives on its own child object so it can be placed independently. It is fully
        /// 3D with no Doppler and fades linearly between minDist and maxDist. Loops get priority
        /// 160 and one-shots 80; in Unity a lower number wins when voices run short.
        /// </summary>
        private AudioSource MakeSource(string sourceName, bool loop, float minDist, float maxDist)
        {
            GameObject go = new GameObject(sourceName);
            go.transform.SetParent(transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = loop;
            s.spatialBlend = 1f;
            s.dopplerLevel = 0f;
            s.minDistance = minDist;
            s.maxDistance = maxDist;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.priority = loop ? 160 : 80;
            return s;
        }

        private static AudioClip Pick(List<AudioClip> bank, ref int last)
        {
            if (bank == null || bank.Count == 0) return null;
            // A single clip is always returned, since there is nothing to alternate with.
            if (bank.Count == 1)
            {
                last = 0;
                return bank[0];
            }
            int i = last;
            int guard = 0;
            // Rerolls up to eight times to avoid the last clip; with two clips the chance of a
            // repeat is 1 in 256.
            while (i == last && guard++ < 8)
                i = UnityEngine.Random.Range(0, bank.Count);
            last = i;
            return bank[i];
        }

        /// <summary>
        /// Used only to list the shell-drop clip names in the startup log.
        /// </summary>
        private static string DropNames()
        {
            if (ShellDrop.Count == 0) return "none";
            string[] names = new string[ShellDrop.Count];
            for (int i = 0; i < ShellDrop.Count; i++)
                names[i] = ShellDrop[i] != null ? ShellDrop[i].name : "?";
            return string.Join(",", names);
        }

        /// <summary>
        /// Order matters because LoadedNames keeps the first file of each name: the plugin's
        /// subfolders come first, then two fixed absolute folders.
        /// </summary>
        private static IEnumerable<string> CandidateDirs()
        {
            string plugin = HumveeAssets.PluginFolderPath;
            if (!string.IsNullOrEmpty(plugin))
            {
                yield return Path.Combine(plugin, "gunnering");
                yield return Path.Combine(plugin, "Gunnering_sounds");
            }
            yield return @"D:\Hmmwv for valheim\Gunnering_sounds";
            yield return @"D:\Hmmwv for valheim\sounds_all";
        }

        private static void Scan(string dir)
        {
            // A missing or unreadable folder is skipped without logging.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch { return; }
            for (int i = 0; i < files.Length; i++)
            {
                string path = files[i];
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext != ".mp3" && ext != ".ogg" && ext != ".wav") continue;
                string name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
                if (LoadedNames.Contains(name)) continue;
                AudioClip clip = LoadClip(path);
                if (clip == null) continue;
                LoadedNames.Add(name);

                // Rules are checked top to bottom, and a file matching none of them is still
                // loaded and recorded but goes into no bank. "m240" is tested before "m2" because
                // it contains "m2", and a name with "120" goes to the Abrams bank before the M2
                // tests run.
                if (name.Contains("turn-loop") || name.Contains("turn_loop"))
                {
                    if (TurnLoop == null) TurnLoop = clip;
                }
                else if (name.Contains("caterpillar") || (name.Contains("tank") && name.Contains("track")))
                {
                    if (TrackLoop == null) TrackLoop = clip;
                }
                else if (name.Contains("shell-drop") || name.Contains("shell_drop"))
                    ShellDrop.Add(clip);
                else if (name.Contains("second-gun") || name.Contains("second_gun"))
                    LavSecond.Add(clip);
                else if (name.Contains("25-lav") || name.Contains("25_lav"))
                    Lav25.Add(clip);
                else if (name.Contains("25mm") && !name.Contains("lav"))
                    Bradley25.Add(clip);
                else if (name.Contains("120"))
                    Abrams120.Add(clip);
                else if (name.Contains("m240") || name.Contains("7.62") || name.Contains("coax")
                         || name.Contains("machinegun") || name.Contains("machine_gun"))
                    Mg.Add(clip);
                else if (name.Contains("m2") || name.Contains("browning") || name.Contains("m2hb")
                         || name.Contains("12.7") || name.Contains("50cal") || name.Contains("50_cal"))
                    M2.Add(clip);
            }
        }

        private static AudioClip LoadClip(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav") return LoadWav(path);
            if (ext != ".mp3" && ext != ".ogg") return null;
            try
            {
                // Builds a file URI from the absolute path so UnityWebRequest can read a local
                // file.
                string uri = new Uri(Path.GetFullPath(path)).AbsoluteUri;
                AudioType type = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, type))
                {
                    UnityWebRequestAsyncOperation op = req.SendWebRequest();
                    // Spins until the request completes so the clip is returned synchronously.
                    while (!op.isDone) { }
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Plugin.Log?.LogWarning($"Gunner audio failed '{path}': {req.error}");
                        return null;
                    }
                    AudioClip done = DownloadHandlerAudioClip.GetContent(req);
                    // Renames the clip to the file's base name, which the startup log and
                    // DropNames print.
                    if (done != null) done.name = Path.GetFileNameWithoutExtension(path);
                    return done;
                }
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"Gunner audio failed '{path}': {e.Message}");
                return null;
            }
        }

        private static AudioClip LoadWav(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // Anything shorter than the 44-byte canonical header, or not starting with RIFF,
                // is rejected.
                if (bytes.Length < 44) return null;
                if (bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F') return null;
                // Reads channels, sample rate and bits per sample at the fixed offsets of the
                // canonical fmt layout, and accepts only 16-bit data.
                short channels = BitConverter.ToInt16(bytes, 22);
                int sampleRate = BitConverter.ToInt32(bytes, 24);
                if (BitConverter.ToInt16(bytes, 34) != 16) return null;

                int dataAt = -1;
                // Searches byte by byte from offset 12 for the first "data" chunk id, which skips
                // extra chunks between fmt and data.
                for (int i = 12; i < bytes.Length - 8; i++)
                {
                    if (bytes[i] == 'd' && bytes[i + 1] == 'a' && bytes[i + 2] == 't' && bytes[i + 3] == 'a')
                    {
                        dataAt = i;
                        break;
                    }
                }
                if (dataAt < 0) return null;

                int dataSize = BitConverter.ToInt32(bytes, dataAt + 4);
                int start = dataAt + 8;
                // Rejects a file whose declared data size runs past its end.
                if (start + dataSize > bytes.Length) return null;
                // Each interleaved 16-bit sample is scaled by 1/32768 into -1 to just under 1.
                // Example: one second of 44100 Hz stereo has 176400 data bytes, so count is 88200
                // and the clip is 44100 frames long.
                int count = dataSize / 2;
                float[] samples = new float[count];
                int offset = start;
                for (int i = 0; i < count; i++)
                {
                    samples[i] = BitConverter.ToInt16(bytes, offset) / 32768f;
                    offset += 2;
                }

                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), count / channels, channels, sampleRate, false);
                // Looks up the SetData(float[], int) overload by reflection; if it is not found,
                // the clip is returned without sample data.
                MethodInfo setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(float[]), typeof(int) }, null);
                if (setData == null) return clip;
                setData.Invoke(clip, new object[] { samples, 0 });
                return clip;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning($"Gunner wav failed '{path}': {e.Message}");
                return null;
            }
        }
    }
}

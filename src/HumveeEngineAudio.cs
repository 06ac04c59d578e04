/*
 * Plays a vehicle's engine sound on a Unity GameObject, using two layers. The first is looping
 * clips plus start, stop and stall one-shots loaded from the vehicle's sound directory. The second
 * is a tone generated in OnAudioFilterRead, which is skipped for isolated packs. Initialize must
 * run first: it stores the controller, loads the clips and creates the AudioSources, and Update
 * does nothing before then. Each frame, Update fires one-shots on engine on/off transitions, eases
 * loop volumes and pitches from the controller's state, then sets the frequency and volume the
 * audio thread reads for the tone. Network peers without simulation authority skip transition
 * detection and get their sounds through the Play*Remote methods.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace HmmwvMod
{
    /// <summary>
    /// Per-vehicle engine audio: loops in Sounds/&lt;folder&gt;/ (HUMVEE vs MXT120 only), original synth idle/cruise.
    /// </summary>
    internal class HumveeEngineAudio : MonoBehaviour
    {
        /// <summary>
        /// Carries the synthesized tone: it plays a placeholder clip so OnAudioFilterRead has a
        /// buffer to fill. Stays null for isolated packs.
        /// </summary>
        private AudioSource _source;
        /// <summary>
        /// Loop layers, each null when no clip was resolved. The fly layer is created only for the
        /// C-130.
        /// </summary>
        private AudioSource _baseLoopSource;
        private AudioSource _driveSource;
        private AudioSource _flySource;
        /// <summary>
        /// Shared by start, stop and stall one-shots. It is created by TrySetupCustomSources when a
        /// sound directory exists, otherwise on demand by EnsureOneShotSource.
        /// </summary>
        private AudioSource _oneShotSource;
        private AudioClip _startClip;
        private AudioClip _stopClip;
        private AudioClip _stallClip;
        /// <summary>
        /// Set only after a base loop is playing. It switches Update to drive the loops and cuts
        /// the synth volume to 12%.
        /// </summary>
        private bool _usingCustomClips;
        private HumveeVehicleController _controller;
        /// <summary>
        /// EngineOn as seen last frame. Comparing it with the current value detects start and stop
        /// transitions.
        /// </summary>
        private bool _engineWasOn;
        /// <summary>
        /// When set, the next on-to-off transition plays no stop clip, because a caller has already
        /// played one.
        /// </summary>
        private bool _suppressStopOneShot;
        /// <summary>
        /// Volatile because Update writes these on the main thread while OnAudioFilterRead reads
        /// them on the audio thread.
        /// </summary>
        private volatile float _currentFreq = 80f;
        private volatile float _currentVolume;
        /// <summary>
        /// Oscillator phases measured in cycles from 0 to 1. They persist between audio buffers so
        /// the waves stay continuous across buffer edges.
        /// </summary>
        private double _phase;
        private double _phase2;
        private double _phase3;
        private double _pulsePhase;
        private string _vehicleId = "humvee";
        private bool _muteSynth;
        /// <summary>
        /// Loop volumes before the global SFX scale is applied, so easing never feeds back through
        /// that scale.
        /// </summary>
        private float _logicalBaseVol;
        private float _logicalDriveVol;
        private float _logicalFlyVol;
        /// <summary>
        /// Stop one-shots play at 40% of the normal one-shot volume wherever they are fired.
        /// </summary>
        private const float EngineStopVolumeScale = 0.4f;

        internal void Initialize(HumveeVehicleController controller, string vehicleId = "humvee")
        {
            _controller = controller;
            // A null or empty id falls back to "humvee" so directory and config lookups always get
            // an id.
            _vehicleId = string.IsNullOrEmpty(vehicleId) ? "humvee" : vehicleId;
            // Runs after _vehicleId is set because the directory and the key lists both depend on
            // it.
            TrySetupCustomSources();
            _muteSynth = HumveeSounds.IsIsolatedEnginePack(_vehicleId);
            // Isolated packs get no synth source, so _source stays null and Update returns before
            // the synth step.
            if (!_muteSynth)
            {
                _source = gameObject.AddComponent<AudioSource>();
                _source.spatialBlend = 1f;
                _source.minDistance = 3f;
                _source.maxDistance = 80f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                _source.volume = 1f;
                _source.loop = true;
                _source.playOnAwake = false;

                // 4096 mono samples at 44.1 kHz, looped. The clip has no data of its own;
                // OnAudioFilterRead writes the audible samples into the source's buffer.
                _source.clip = AudioClip.Create("EngineSilence", 4096, 1, 44100, false);
                _source.Play();
            }

            Plugin.Log.LogInfo(_muteSynth
                ? "Engine audio initialized (" + _vehicleId + ", pack loops only, synth off)."
                : "Engine audio initialized.");
        }

        /// <summary>Starter one-shot length so ignition + loop can wait (defaults to 1.25s).</summary>
        internal float GetCrankDuration()
        {
            // A start clip of 0.05 s or shorter is treated as missing and the 1.25 s default is
            // used.
            if (_startClip != null && _startClip.length > 0.05f)
                return _startClip.length;
            return 1.25f;
        }

        private void Update()
        {
            // Null until Initialize has run.
            if (_controller == null)
                return;

            // One-shots are handled before the loops and before the synth check, so isolated packs
            // (no _source) still get both.
            PlayEngineOneShots();

            if (_usingCustomClips)
                UpdateCustomLoops();

            if (_source == null)
                return;

            if (!_controller.EngineOn)
            {
                // Only the volume fades (rate 6 per second); the frequency is left as is, so the
                // tone dies out at its last pitch.
                _currentVolume = Mathf.Lerp(_currentVolume, 0f, Time.deltaTime * 6f);
                return;
            }

            // Maps RPM linearly so idle gives 0 and max gives 1, clamped outside that range.
            float rpmNorm = Mathf.Clamp01((_controller.RPM - HumveeConfig.IdleRPM) / (HumveeConfig.MaxRPM - HumveeConfig.IdleRPM));
            // For example, rpmNorm 0.5 gives 120 Hz and a target volume of 0.40, or 0.48 with
            // throttle applied.
            _currentFreq = Mathf.Lerp(60f, 180f, rpmNorm);

            float targetVol = Mathf.Lerp(0.25f, 0.55f, rpmNorm);
            if (Mathf.Abs(_controller.Throttle) > 0.1f)
                targetVol += 0.08f;

            if (_usingCustomClips)
                targetVol *= 0.12f;

            // Closes a fraction deltaTime*5 of the remaining gap each frame, about 8% per frame at
            // 60 fps, giving an exponential ease.
            _currentVolume = Mathf.Lerp(_currentVolume, targetVol, Time.deltaTime * 5f);
        }

        private void TrySetupCustomSources()
        {
            string dir = HumveeSounds.ResolveDirectory(_vehicleId);
            // With no directory, no one-shot source or loops are created and _usingCustomClips
            // stays false.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return;

            // Key order is priority order: ResolveSoundPath returns the first key that matches.
            // The C-130 accepts only its own start name; other vehicles also try aliases.
            string[] startKeys = C130Config.IsC130(_vehicleId)
                ? new[] { "engine_start" }
                : new[] { "engine_start", "enginestart", "engine starting", "start", "ignition" };
            string startPath = ResolveSoundPath(dir, startKeys);
            _startClip = startPath != null ? LoadAudioClip(startPath) : null;

            string[] stopKeys = C130Config.IsC130(_vehicleId)
                ? new[] { "engine_stoped", "engine_stopped", "engine_stop" }
                : new[] { "engine_stop", "enginestop", "mxt_stop_engine", "stop", "shutdown" };
            string stopPath = ResolveSoundPath(dir, stopKeys);
            _stopClip = stopPath != null ? LoadAudioClip(stopPath) : null;

            // The stall clip uses the same keys for every vehicle.
            string stallPath = ResolveSoundPath(dir, new[] { "stalling", "stall", "engine_stall", "engine_flood" });
            _stallClip = stallPath != null ? LoadAudioClip(stallPath) : null;

            // The C-130 one-shot is audible out to 320 m, compared with 80 m for other vehicles.
            _oneShotSource = gameObject.AddComponent<AudioSource>();
            _oneShotSource.spatialBlend = 1f;
            bool isC130 = C130Config.IsC130(_vehicleId);
            _oneShotSource.minDistance = isC130 ? 14f : 3f;
            _oneShotSource.maxDistance = isC130 ? 320f : 80f;
            _oneShotSource.rolloffMode = AudioRolloffMode.Linear;
            _oneShotSource.playOnAwake = false;
            _oneShotSource.loop = false;
            _oneShotSource.volume = 0.9f;

            if (_startClip != null)
                Plugin.Log.LogInfo("Custom engine start loaded: " + Path.GetFileName(startPath) + " (" + Path.GetFileName(dir) + ")");
            if (_stopClip != null)
                Plugin.Log.LogInfo("Custom engine stop loaded: " + Path.GetFileName(stopPath) + " (" + Path.GetFileName(dir) + ")");
            if (_stallClip != null)
                Plugin.Log.LogInfo("Flood stall loaded: " + Path.GetFileName(stallPath) + " (" + Path.GetFileName(dir) + ")");

            bool isolatedPack = HumveeSounds.IsIsolatedEnginePack(_vehicleId);
            // Only the loop lookups below pass these flags. Start, stop and stall files are never
            // filtered by ShouldSkipEngineLoop.
            bool packHasOwnLoops = isolatedPack && HumveeSounds.PackHasOwnEngineLoops(dir, _vehicleId);

            string[] baseKeys;
            string[] driveKeys;
            if (C130Config.IsC130(_vehicleId))
            {
                // just_stop is ground exhaust only — never use as cockpit Base.
                baseKeys = new[] { "herc_enginecontext", "enginecontext", "engine_idle", "after start when stopped", "when stopped", "c-130 sound after start" };
                driveKeys = new[] { "herc_enginecontext", "enginecontext", "speeding in earth", "speeding", "flying" };
            }
            else if (M1117Config.IsM1117(_vehicleId) || TrackedVehicleSetup.IsTracked(_vehicleId))
            {
                // Idle = m1117_offroad_idle (keys listed first). Drive = m1117_high.
                baseKeys = new[] { "m1117_offroad_idle", "m1117_offroad_neutral", "engine_idle", "idle", "just_stop", "juststop" };
                driveKeys = new[]
                {
                    "m1117_high",
                    "m1117_high2",
                    "m1117_offroad_low",
                    "engine_drive", "engine_driving", "driving", "drive"
                };
            }
            else if (MtvRConfig.IsMtvR(_vehicleId))
            {
                baseKeys = new[] { "mtvr_offroad_idle", "engine_idle", "idle", "just_stop", "juststop" };
                driveKeys = new[]
                {
                    "mtvr_offroad_high",
                    "mtvr_high",
                    "engine_drive", "engine_driving", "driving", "drive"
                };
            }
            else
            {
                baseKeys = new[] { "engine_idle", "idle", "just_stop", "juststop" };
                driveKeys = new[] { "engine_drive", "engine_driving", "driving", "drive" };
            }

            string basePath = ResolveSoundPath(dir, baseKeys, isolatedPack, packHasOwnLoops);
            string drivePath = ResolveSoundPath(dir, driveKeys, isolatedPack, packHasOwnLoops);

            // If only a drive file matches, such as engine_drive.wav, it becomes the base loop and
            // no drive source is made.
            if (basePath == null)
                basePath = drivePath;
            if (basePath == null)
                return;

            AudioClip baseClip = LoadAudioClip(basePath);
            // When drive and base resolve to the same path (case-insensitive), the file is not
            // loaded twice and there is no drive layer.
            AudioClip driveClip = drivePath != null && !string.Equals(drivePath, basePath, StringComparison.OrdinalIgnoreCase) ? LoadAudioClip(drivePath) : null;
            if (baseClip == null)
            {
                Plugin.Log.LogWarning("Custom sounds found, but failed to load base loop clip.");
                return;
            }

            _baseLoopSource = CreateLoopSource("EngineBase", baseClip);
            // Loops start silent and keep playing even with the engine off; the update methods
            // fade them in and out by volume.
            _baseLoopSource.volume = 0f;
            _baseLoopSource.Play();

            if (driveClip != null)
            {
                _driveSource = CreateLoopSource("EngineDrive", driveClip);
                _driveSource.volume = 0f;
                _driveSource.Play();
            }

            if (C130Config.IsC130(_vehicleId))
            {
                // The fly clip falls back to the drive clip and then the base clip, so the fly
                // source may share a clip object with another source.
                string[] flyKeys = { "herc_enginecontext", "enginecontext", "flying", "fly", "speeding in earth and flying" };
                string flyPath = ResolveSoundPath(dir, flyKeys, isolatedPack, packHasOwnLoops);
                AudioClip flyClip = null;
                if (flyPath != null)
                    flyClip = LoadAudioClip(flyPath);
                if (flyClip == null && driveClip != null)
                    flyClip = driveClip;
                if (flyClip == null && baseClip != null)
                    flyClip = baseClip;

                if (flyClip != null)
                {
                    _flySource = CreateLoopSource("EngineFly", flyClip);
                    _flySource.volume = 0f;
                    _flySource.Play();
                    Plugin.Log.LogInfo("C-130 fly loop loaded: " + flyClip.name);
                }
            }

            // Set only here, after a base loop exists; every earlier return leaves the synth-only
            // path.
            _usingCustomClips = true;
            if (driveClip != null)
            {
                Plugin.Log.LogInfo("Custom engine sounds loaded: " + Path.GetFileName(basePath) + ", " + Path.GetFileName(drivePath));
            }

            if (isolatedPack)
            {
                Plugin.Log.LogInfo("Custom engine base loop loaded: " + Path.GetFileName(basePath) + " (no separate drive clip)");
                return;
            }

            Plugin.Log.LogInfo("Custom engine base loop loaded: " + Path.GetFileName(basePath) + " (drive clip not found, using original ride synth)");
        }

        private void PlayEngineOneShots()
        {
            // Observers track EngineOn without playing anything, so the authority's RPCs, through
            // the Play*Remote methods, are the only source of their start and stop sounds. Any
            // pending suppression is dropped.
            if (IsOnlineObserver())
            {
                _engineWasOn = _controller.EngineOn;
                _suppressStopOneShot = false;
                return;
            }

            // Rising edge: the engine turned on since the last frame.
            if (_controller.EngineOn && !_engineWasOn && _oneShotSource != null && _startClip != null)
                _oneShotSource.PlayOneShot(_startClip, HumveeGameAudio.Scale());

            // Skip next stop ding while RPM coasts down after starter one-shot.
            if (!_controller.EngineOn && _engineWasOn)
            {
                // Falling edge. The suppression flag is consumed here whether or not a stop clip
                // exists.
                if (!_suppressStopOneShot && _oneShotSource != null && _stopClip != null)
                    _oneShotSource.PlayOneShot(_stopClip, HumveeGameAudio.Scale(EngineStopVolumeScale));
                _suppressStopOneShot = false;
            }

            // Stored last, so each transition fires exactly once.
            _engineWasOn = _controller.EngineOn;
        }

        private bool IsOnlineObserver()
        {
            if (!HumveeNet.IsOnlineSession())
                return false;
            var sync = GetComponent<HumveeNetworkSync>();
            // Without a HumveeNetworkSync component, the vehicle counts as locally simulated even
            // in an online session.
            return sync != null && !sync.IsSimAuthority();
        }

        internal void PlayFloodedStall()
        {
            _suppressStopOneShot = true;
            // Clearing _engineWasOn means the controller's own switch-off is not seen as a
            // transition, so the stop clip inside PlayStallClip is not repeated.
            _engineWasOn = false;
            PlayStallClip();
        }

        /// <summary>Peer received engine-start RPC — link drives simulation; play ignition locally.</summary>
        internal void PlayStartRemote()
        {
            // The start clip is played here directly, bypassing transition detection in
            // PlayEngineOneShots.
            GetComponent<HumveeNetworkSync>()?.ForceRemoteEngine(true);
            _engineWasOn = true;
            _suppressStopOneShot = false;
            EnsureOneShotSource();
            if (_oneShotSource != null && _startClip != null)
                _oneShotSource.PlayOneShot(_startClip, HumveeGameAudio.Scale());
        }

        /// <summary>Peer received engine-off / flood RPC — rads fade briefly then loop stops.</summary>
        internal void PlayStopRemote()
        {
            GetComponent<HumveeNetworkSync>()?.ForceRemoteEngine(false, 0.45f);
            // Suppression and the cleared _engineWasOn keep the stop clip played below from
            // sounding a second time through PlayEngineOneShots.
            _suppressStopOneShot = true;
            _engineWasOn = false;
            EnsureOneShotSource();
            if (_oneShotSource != null && _stopClip != null)
                _oneShotSource.PlayOneShot(_stopClip, HumveeGameAudio.Scale(EngineStopVolumeScale));
        }

        /// <summary>Peer received flood one-shot — stall clip for audio only; engine-start RPC supplies link ON.</summary>
        internal void PlayFloodedStallRemote()
        {
            GetComponent<HumveeNetworkSync>()?.ForceRemoteEngine(false, 0.45f);
            _suppressStopOneShot = true;
            _engineWasOn = false;
            PlayStallClip();
        }

        private void PlayStallClip()
        {
            // Remote calls can arrive on a vehicle with no sound directory, so a source with
            // default ground-vehicle distances is made on demand.
            EnsureOneShotSource();
            if (_oneShotSource == null)
                return;
            // Stall and stop clips start together and overlap, since PlayOneShot mixes concurrent
            // clips on one source.
            if (_stallClip != null)
                _oneShotSource.PlayOneShot(_stallClip, HumveeGameAudio.Scale());
            if (_stopClip != null)
                _oneShotSource.PlayOneShot(_stopClip, HumveeGameAudio.Scale(EngineStopVolumeScale));
        }

        private void EnsureOneShotSource()
        {
            if (_oneShotSource != null)
                return;
            _oneShotSource = gameObject.AddComponent<AudioSource>();
            _oneShotSource.spatialBlend = 1f;
            // Uses the same settings as the non-C-130 one-shot source in TrySetupCustomSources.
            _oneShotSource.minDistance = 3f;
            _oneShotSource.maxDistance = 80f;
            _oneShotSource.rolloffMode = AudioRolloffMode.Linear;
            _oneShotSource.playOnAwake = false;
            _oneShotSource.loop = false;
            _oneShotSource.volume = 0.9f;
        }

        private void UpdateCustomLoops()
        {
            // The C-130 uses its own throttle- and airborne-based mix and never reaches the
            // ground-vehicle curves below.
            if (C130Config.IsC130(_vehicleId))
            {
                UpdateC130Loops();
                return;
            }

            float rpmNorm = Mathf.Clamp01((_controller.RPM - HumveeConfig.IdleRPM) / (HumveeConfig.MaxRPM - HumveeConfig.IdleRPM));
            // 90 km/h or more gives speedNorm 1; 45 km/h gives 0.5.
            float speedNorm = Mathf.Clamp01(_controller.SpeedKmh / 90f);

            float targetBase = 0f;
            float targetDrive = 0f;
            if (_controller.EngineOn)
            {
                // Stable idle: Base (idle_out) + subtle rev laser — no dual-loop wobble at stop.
                targetBase = Mathf.Lerp(0.38f, 0.30f, rpmNorm);
                // The drive layer follows whichever is higher, RPM or speed. Example: rpmNorm 0.2
                // at 45 km/h gives base 0.364 and drive 0.23.
                targetDrive = Mathf.Lerp(0.08f, 0.38f, Mathf.Max(rpmNorm, speedNorm));
            }

            // Logical volumes are eased first and then scaled in ApplyCustomLoopVolumes, so a
            // change to SfxScale takes effect on the next frame.
            _logicalBaseVol = Mathf.Lerp(_logicalBaseVol, targetBase, Time.deltaTime * 5f);
            _logicalDriveVol = Mathf.Lerp(_logicalDriveVol, targetDrive, Time.deltaTime * 5f);
            ApplyCustomLoopVolumes();

            if (_baseLoopSource != null)
                _baseLoopSource.pitch = Mathf.Lerp(0.95f, 1.08f, rpmNorm);
            if (_driveSource != null)
                _driveSource.pitch = Mathf.Lerp(0.75f, 1.35f, Mathf.Max(rpmNorm, speedNorm));
        }

        private void UpdateC130Loops()
        {
            float throttle = Mathf.Clamp01(_controller.C130Throttle01);
            bool airborne = _controller.C130Airborne;
            // Ground speed saturates at 55 km/h.
            float speedNorm = Mathf.Clamp01(_controller.SpeedKmh / 55f);

            float targetBase = 0f;
            float targetDrive = 0f;
            float targetFly = 0f;
            bool hasFlyLoop = _flySource != null && _flySource.clip != null;

            if (_controller.EngineOn)
            {
                if (airborne)
                {
                    // Example: throttle 0.5 in flight with a fly loop gives fly 0.55, base 0.16
                    // and drive 0.12.
                    float flyVol = Mathf.Lerp(0.38f, 0.72f, throttle);
                    if (hasFlyLoop)
                    {
                        // In-flight: dedicated fly loop only — drive/idle layers make flight loud & chaotic.
                        targetBase = Mathf.Lerp(0.22f, 0.10f, throttle);
                        targetDrive = Mathf.Lerp(0.16f, 0.08f, throttle);
                        targetFly = flyVol;
                    }
                    else
                    {
                        // Without a fly loop, the drive layer carries the flight volume instead.
                        targetBase = Mathf.Lerp(0.28f, 0.14f, throttle);
                        targetDrive = flyVol;
                        targetFly = 0f;
                    }
                }
                else
                {
                    // Stationary at zero throttle gives base 0.46 and drive 0.04; the mix shifts
                    // toward drive as throttle or speed rises.
                    float groundAmt = Mathf.Max(throttle, speedNorm);
                    // Stopped ground: idle only — drive loop bumps RPM and sounds like constant movement.
                    targetBase = Mathf.Lerp(0.46f, 0.16f, groundAmt);
                    targetDrive = Mathf.Lerp(0.04f, 0.52f, groundAmt);
                    // On the ground, the fly layer adds 0.12 only above 82% of throttle or speed.
                    targetFly = hasFlyLoop && groundAmt > 0.82f ? 0.12f : 0f;
                }
            }

            _logicalBaseVol = Mathf.Lerp(_logicalBaseVol, targetBase, Time.deltaTime * 4f);
            _logicalDriveVol = Mathf.Lerp(_logicalDriveVol, targetDrive, Time.deltaTime * 4f);
            // The fly layer eases more slowly (3.2 per second) than the other layers (4),
            // softening takeoff and landing changes.
            _logicalFlyVol = Mathf.Lerp(_logicalFlyVol, targetFly, Time.deltaTime * 3.2f);
            ApplyCustomLoopVolumes();

            // Only the C-130 path restarts loop sources that have stopped playing.
            EnsureLoopPlaying(_baseLoopSource);
            EnsureLoopPlaying(_driveSource);
            EnsureLoopPlaying(_flySource);

            if (_baseLoopSource != null)
                _baseLoopSource.pitch = Mathf.Lerp(0.96f, 1.06f, throttle);
            if (_driveSource != null)
                _driveSource.pitch = Mathf.Lerp(0.92f, 1.18f, Mathf.Max(throttle, speedNorm));
            if (_flySource != null)
                _flySource.pitch = Mathf.Lerp(0.94f, 1.12f, throttle);
        }

        private static void EnsureLoopPlaying(AudioSource src)
        {
            // Does nothing when the source or its clip is missing.
            if (src == null || src.clip == null)
                return;
            if (!src.isPlaying)
                src.Play();
        }

        private void ApplyCustomLoopVolumes()
        {
            // The global scale is applied fresh every frame, on top of the unscaled logical
            // volumes.
            float scale = HumveeGameAudio.SfxScale;
            if (_baseLoopSource != null)
                _baseLoopSource.volume = _logicalBaseVol * scale;
            if (_driveSource != null)
                _driveSource.volume = _logicalDriveVol * scale;
            if (_flySource != null)
                _flySource.volume = _logicalFlyVol * scale;
        }

        private AudioSource CreateLoopSource(string name, AudioClip clip)
        {
            // Each loop gets its own AudioSource on this GameObject. The C-130 gets a wider
            // audible range and more Doppler shift.
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.name = name;
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            bool isC130 = C130Config.IsC130(_vehicleId);
            src.minDistance = isC130 ? 14f : 3f;
            src.maxDistance = isC130 ? 340f : 90f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.dopplerLevel = isC130 ? 0.3f : 0.15f;
            return src;
        }

        /// <summary>Load one file from the active vehicle pack folder (HUMVEE vs MXT120).</summary>
        internal static AudioClip TryLoadPackClip(string vehicleId, params string[] keys)
        {
            // A static helper that searches the same way but without isolated-pack filtering. The
            // caller owns the returned clip.
            if (keys == null || keys.Length == 0)
                return null;
            string dir = HumveeSounds.ResolveDirectory(vehicleId);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                return null;
            string path = ResolveSoundPath(dir, keys);
            return path != null ? LoadAudioClip(path) : null;
        }

        /// <summary>
        /// Works in two passes and returns the first hit, or null. Pass one checks exact names in
        /// key order; pass two does substring matching over the folder's files.
        /// </summary>
        private static string ResolveSoundPath(
            string dir,
            System.Collections.Generic.IEnumerable<string> keys,
            bool isolatedPack = false,
            bool skipCanonicalLoops = false)
        {
            foreach (string key in keys)
            {
                // For each key, extensions are tried in the order .wav, .ogg, .mp3.
                foreach (string ext in new[] { ".wav", ".ogg", ".mp3" })
                {
                    string p = Path.Combine(dir, key + ext);
                    if (File.Exists(p) && !ShouldSkipEngineLoop(p, isolatedPack, skipCanonicalLoops))
                        return p;
                }
            }

            // In the fallback pass, file order comes from the extension pattern and then
            // Directory.GetFiles, so which file wins among several matches depends on that order.
            foreach (string pattern in new[] { "*.wav", "*.ogg", "*.mp3" })
            {
                foreach (string p in Directory.GetFiles(dir, pattern))
                {
                    if (ShouldSkipEngineLoop(p, isolatedPack, skipCanonicalLoops))
                        continue;
                    string name = Path.GetFileNameWithoutExtension(p).ToLowerInvariant();
                    foreach (string key in keys)
                    {
                        // Keys are compared both with spaces removed and as written. For example,
                        // "engine starting" matches a file named EngineStarting_01.
                        if (name.Contains(key.Replace(" ", "").ToLowerInvariant()) ||
                            name.Contains(key.ToLowerInvariant()))
                            return p;
                    }
                }
            }

            return null;
        }

        private static bool ShouldSkipEngineLoop(string path, bool isolatedPack, bool skipCanonicalLoops)
        {
            // Filtering applies only to isolated packs; shared folders accept every file.
            if (!isolatedPack)
                return false;
            if (HumveeSounds.IsHumveeEngineLoopFile(path))
                return true;
            return skipCanonicalLoops && HumveeSounds.IsCanonicalEngineLoopName(path);
        }

        private static AudioClip LoadAudioClip(string path)
        {
            // Only .wav, .ogg and .mp3 load; any other extension returns null.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav")
                return LoadWav(path);

            if (ext == ".mp3" || ext == ".ogg")
            {
                try
                {
                    // Builds a file URL with forward slashes for UnityWebRequest.
                    string url = "file:///" + path.Replace("\\", "/");
                    var audioType = ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                    using (var req = UnityWebRequestMultimedia.GetAudioClip(url, audioType))
                    {
                        var op = req.SendWebRequest();
                        // Spins until the request completes, so the method returns only after the
                        // clip is loaded.
                        while (!op.isDone)
                        {
                        }

                        if (req.result != UnityWebRequest.Result.Success)
                        {
                            Plugin.Log.LogWarning("Audio load failed '" + path + "': " + req.error);
                            return null;
                        }

                        AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                        if (clip != null)
                            clip.name = System.IO.Path.GetFileNameWithoutExtension(path);
                        return clip;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Audio load failed '" + path + "': " + ex.Message);
                    return null;
                }
            }

            return null;
        }

        private static AudioClip LoadWav(string path)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                // 44 bytes is the size of a canonical RIFF/WAVE header.
                if (bytes.Length < 44)
                    return null;
                if (bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F')
                    return null;

                // Reads channel count, sample rate and bit depth at their standard RIFF header
                // offsets (22, 24, 34).
                short channels = BitConverter.ToInt16(bytes, 22);
                int sampleRate = BitConverter.ToInt32(bytes, 24);
                short bits = BitConverter.ToInt16(bytes, 34);
                // Only 16-bit PCM is decoded; other depths return null.
                if (bits != 16)
                    return null;

                int dataOffset = FindDataChunk(bytes);
                if (dataOffset < 0)
                    return null;

                // The chunk size follows the "data" id, and samples begin 8 bytes after the id.
                int dataSize = BitConverter.ToInt32(bytes, dataOffset + 4);
                int dataStart = dataOffset + 8;
                // A data size larger than the file rejects the file instead of reading past the
                // array.
                if (dataStart + dataSize > bytes.Length)
                    return null;

                // Two bytes per sample; channels stay interleaved in the float array.
                int sampleCount = dataSize / 2;
                float[] floats = new float[sampleCount];
                int o = dataStart;
                for (int i = 0; i < sampleCount; i++)
                {
                    short s = BitConverter.ToInt16(bytes, o);
                    // Maps signed 16-bit to [-1, 1): -32768 becomes -1.0 and 16384 becomes 0.5.
                    floats[i] = s / 32768f;
                    o += 2;
                }

                // Counts frames, not samples: for example, 88200 stereo samples make 44100 frames.
                int frames = sampleCount / channels;
                AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), frames, channels, sampleRate, false);
                // A clip that could not be filled is destroyed, so callers never receive an empty
                // clip.
                if (!SetClipData(clip, floats))
                {
                    UnityEngine.Object.Destroy(clip);
                    return null;
                }

                return clip;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("WAV load failed '" + path + "': " + ex.Message);
                return null;
            }
        }

        private static int FindDataChunk(byte[] bytes)
        {
            // Starts at byte 12, after the RIFF id, size and WAVE tag, and returns the offset of
            // the first "data" id.
            for (int i = 12; i < bytes.Length - 8; i++)
            {
                if (bytes[i] == 'd' && bytes[i + 1] == 'a' && bytes[i + 2] == 't' && bytes[i + 3] == 'a')
                    return i;
            }
            return -1;
        }

        private static bool SetClipData(AudioClip clip, float[] data)
        {
            try
            {
                // Looks up the public SetData(float[], int) overload by reflection and writes from
                // offset 0.
                var method = typeof(AudioClip).GetMethod(
                    "SetData",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                    null,
                    new[] { typeof(float[]), typeof(int) },
                    null);
                if (method == null)
                    return false;
                object result = method.Invoke(clip, new object[] { data, 0 });
                // A void return comes back as null and counts as success; only an explicit false
                // fails.
                return result is bool ok ? ok : true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the audio thread for every buffer, replacing its contents with the generated
        /// tone.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (_muteSynth)
                return;

            // Each field is read once per buffer so every sample in the buffer uses consistent
            // values.
            float freq = _currentFreq;
            float vol = _currentVolume;

            if (vol < 0.001f)
                return;

            double sampleRate = AudioSettings.outputSampleRate;
            // Falls back to 44.1 kHz if the reported rate is unusable.
            if (sampleRate < 1.0) sampleRate = 44100.0;

            // Phase step in cycles per sample. For example, 120 Hz at 48 kHz advances 0.0025 per
            // frame.
            double phaseInc1 = freq / sampleRate;
            double phaseInc2 = (freq * 2.0) / sampleRate;
            double phaseInc3 = (freq * 3.0) / sampleRate;
            double pulseInc = (freq * 0.5) / sampleRate;

            // Advances once per frame and writes the same sample to every channel.
            for (int i = 0; i < data.Length; i += channels)
            {
                _phase += phaseInc1;
                if (_phase > 1.0) _phase -= 1.0;

                _phase2 += phaseInc2;
                if (_phase2 > 1.0) _phase2 -= 1.0;

                _phase3 += phaseInc3;
                if (_phase3 > 1.0) _phase3 -= 1.0;

                _pulsePhase += pulseInc;
                if (_pulsePhase > 1.0) _pulsePhase -= 1.0;

                // Fundamental, 2nd and 3rd harmonics at falling amplitudes.
                float wave1 = (float)Math.Sin(_phase * 2.0 * Math.PI) * 0.35f;
                float wave2 = (float)Math.Sin(_phase2 * 2.0 * Math.PI) * 0.18f;
                float wave3 = (float)Math.Sin(_phase3 * 2.0 * Math.PI) * 0.08f;

                // A squared absolute sine at half the frequency adds a throb that pulses at the
                // fundamental rate.
                float pulse = ((float)Math.Abs(Math.Sin(_pulsePhase * 2.0 * Math.PI)));
                pulse = pulse * pulse * 0.12f;

                // The peak sum is 0.73, so at the highest volume of 0.63 it stays under 0.46
                // before SfxScale. The clamp guards against larger scales.
                float sample = (wave1 + wave2 + wave3 + pulse) * vol * HumveeGameAudio.SfxScale;
                sample = Mathf.Clamp(sample, -1f, 1f);

                for (int ch = 0; ch < channels; ch++)
                    data[i + ch] = sample;
            }
        }

        private void OnDestroy()
        {
            // Clips created or loaded here are destroyed with the component.
            if (_source != null && _source.clip != null)
                Destroy(_source.clip);
            if (_baseLoopSource != null && _baseLoopSource.clip != null)
                Destroy(_baseLoopSource.clip);
            if (_driveSource != null && _driveSource.clip != null)
                Destroy(_driveSource.clip);
            if (_startClip != null)
                Destroy(_startClip);
            if (_stopClip != null)
                Destroy(_stopClip);
            if (_stallClip != null)
                Destroy(_stallClip);
        }
    }
}

/*
 * Plays cockpit audio for the local pilot: gear sounds, touchdown thumps, autopilot callouts,
 * ground-proximity style voice alerts and a looping alarm bell. Initialize adds three AudioSources
 * to the aircraft, one for one-shot effects, one for voice and one for a looping bell, and loads
 * clips by key from the vehicle's sound pack. Each Update, when the local player is the driver or
 * the commander, the Tick methods compare flight, gear and ramp state against the previous frame's
 * values kept in the _was fields. They fire sounds on changes or when thresholds are crossed.
 * Voice lines pass through Speak, which uses a cooldown and a priority number so that urgent
 * alerts cut in and lesser ones wait.
 */
using System.Collections;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Local pilot only: gear SFX, GPWS, autopilot callouts, alarm bell.</summary>
    internal class C130CockpitAudio : MonoBehaviour
    {
        private HumveeVehicleController _controller;
        private C130Flight _flight;
        private C130Gear _gear;
        private C130Ramp _ramp;

        private AudioSource _sfx;
        private AudioSource _voice;
        private AudioSource _bell;

        // SFX
        private AudioClip _gearRetract;
        private AudioClip _gearExtend;
        private AudioClip _gearNoseTouch;
        private AudioClip _gearMainTouch;
        private AudioClip _gearWind;

        // GPWS / callouts
        private AudioClip _alertStall;
        private AudioClip _alertOverspeed;
        private AudioClip _alertBank;
        private AudioClip _alertSink;
        private AudioClip _alertPullUp;
        private AudioClip _alertTerrain;
        private AudioClip _alertAltitude;
        private AudioClip _alertCheckAlt;
        private AudioClip _alertMinimums;
        private AudioClip _alertGear;
        private AudioClip _alertFlaps;
        private AudioClip _alertTooLowFlaps;
        private AudioClip _alertCaution;
        private AudioClip _alertAdvisory;
        private AudioClip _alertAp;
        private AudioClip _alertAt;
        private AudioClip _bellClip;

        // RWR
        private AudioClip _rwrNew;
        private AudioClip _rwrWarn;
        private AudioClip _rwrLock;

        /// <summary>
        /// Previous-frame states for edge detection. Initialize seeds them from the live
        /// components, so loading mid-flight does not play a false gear or autopilot callout.
        /// </summary>
        private bool _wasAirborne;
        private bool _wasGearUp;
        private bool _wasAp;
        /// <summary>
        /// Latches that make the altitude and minimums callouts play once per descent; TickGpws
        /// re-arms them above 160.
        /// </summary>
        private bool _altCalled;
        private bool _minsCalled;
        /// <summary>
        /// Seconds left before a lower-priority voice line may play; Update counts it down to zero
        /// and PlayVoice resets it to AlertVoiceCooldown.
        /// </summary>
        private float _voiceCd;
        private bool _pendingMainTouch;
        /// <summary>
        /// Countdown for the main-gear touch sound after the nose touch; it only matters while
        /// _pendingMainTouch is set.
        /// </summary>
        private float _touchDelay = -1f;
        /// <summary>
        /// Priority of the last voice line played; it stays set after the clip finishes and Speak
        /// compares new requests against it.
        /// </summary>
        private int _lastPriority;

        internal void Initialize(HumveeVehicleController controller)
        {
            _controller = controller;
            _flight = GetComponent<C130Flight>();
            _gear = GetComponent<C130Gear>();
            _ramp = GetComponent<C130Ramp>();
            _sfx = MakeSrc(false);
            _voice = MakeSrc(false);
            _bell = MakeSrc(true);
            const string id = "c-130";
            // Each clip is looked up under one or more candidate key names in the "c-130" pack. A
            // missing clip stays null, and every play path returns early on null.
            _gearRetract = Load(id, "herc_gearretract", "gearretract");
            _gearExtend = Load(id, "herc_gearextend", "gearextend");
            _gearNoseTouch = Load(id, "herc_gearnosetouch", "gearnosetouch");
            _gearMainTouch = Load(id, "herc_gearmaintouch", "gearmaintouch");
            _gearWind = Load(id, "herc_gearwindfadeout", "gearwindfadeout");
            _alertStall = Load(id, "herc_alertstall", "alertstall");
            _alertOverspeed = Load(id, "herc_alertoverspeed", "alertoverspeed");
            _alertBank = Load(id, "herc_alertbankangle", "alertbankangle", "alertbank");
            _alertSink = Load(id, "herc_alertsinkrate", "alertsinkrate");
            _alertPullUp = Load(id, "herc_alertpullup", "alertpullup");
            _alertTerrain = Load(id, "herc_alertterrain", "alertterrain");
            _alertAltitude = Load(id, "herc_alertaltitude", "alertaltitude");
            _alertCheckAlt = Load(id, "herc_alertcheckaltitude", "alertcheckaltitude");
            _alertMinimums = Load(id, "herc_alertminimums", "alertminimums");
            _alertGear = Load(id, "herc_alertgear", "alertgear");
            _alertFlaps = Load(id, "herc_alertflaps", "alertflaps");
            _alertTooLowFlaps = Load(id, "herc_alerttoolowflaps", "alerttoolowflaps");
            _alertCaution = Load(id, "herc_alertcaution", "alertcaution");
            _alertAdvisory = Load(id, "herc_alertadvisory", "alertadvisory");
            _alertAp = Load(id, "herc_alertautopilot", "alertautopilot");
            _alertAt = Load(id, "herc_alertautothrottle", "alertautothrottle");
            _bellClip = Load(id, "herc_bell_alarm", "bell_alarm", "herc_bell");
            _rwrNew = Load(id, "rwr_new_contact", "rwr_new");
            _rwrWarn = Load(id, "rwr_warn");
            _rwrLock = Load(id, "rwr_lock");
            // The bell source gets its clip once here and loops; StartBell and StopBell only
            // toggle playback.
            if (_bell != null && _bellClip != null)
            {
                _bell.clip = _bellClip;
                _bell.loop = true;
                _bell.volume = 0.55f;
            }
            _wasAirborne = _flight != null && _flight.Airborne;
            _wasGearUp = _gear != null && _gear.CommandUp;
            _wasAp = _flight != null && _flight.Autopilot;
            Plugin.Log.LogInfo("C-130 cockpit audio loaded");
        }

        private AudioSource MakeSrc(bool loop)
        {
            AudioSource src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = loop;
            // The source is partly 3D at a 0.35 blend, falls off linearly from 4 to 60 units and
            // has Doppler turned off, so the pitch stays steady while the aircraft moves.
            src.spatialBlend = 0.35f;
            src.minDistance = 4f;
            src.maxDistance = 60f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.dopplerLevel = 0f;
            return src;
        }

        private static AudioClip Load(string vehicleId, params string[] keys) =>
            HumveeEngineAudio.TryLoadPackClip(vehicleId, keys);

        private void Update()
        {
            // Components are fetched again each frame while missing, so the audio starts working
            // once C130Flight is present.
            if (_flight == null) _flight = GetComponent<C130Flight>();
            if (_gear == null) _gear = GetComponent<C130Gear>();
            if (_ramp == null) _ramp = GetComponent<C130Ramp>();
            if (_flight == null)
                return;
            // Only the driver seat or the local commander counts as pilot; anyone else gets no
            // cockpit audio, and the bell is silenced.
            bool pilot = _controller != null && (_controller.IsDriverSeated()
                || (_controller.Seating != null && _controller.Seating.IsLocalPlayerCommander()));
            if (!pilot)
            {
                StopBell();
                return;
            }
            _voiceCd = Mathf.Max(0f, _voiceCd - Time.deltaTime);
            // A looping bell keeps the volume it started with, so it is rescaled every frame to
            // follow the game audio setting.
            if (_bell != null && _bell.isPlaying)
                _bell.volume = HumveeGameAudio.Scale(0.55f);
            TickGearSfx();
            TickTouchdown();
            TickAutopilotCallouts();
            TickGpws();
        }

        private void TickGearSfx()
        {
            if (_gear == null) return;
            bool up = _gear.CommandUp;
            if (up == _wasGearUp) return;
            // Sounds fire only when the commanded gear position changes, not when the animation
            // finishes; a change from true to false plays the extend clip.
            bool retract = up && !_wasGearUp;
            _wasGearUp = up;
            PlaySfx(retract ? _gearRetract : _gearExtend, 0.95f);
            // Wind fade when retracting in flight.
            if (retract && _flight != null && _flight.Airborne)
                PlaySfx(_gearWind, 0.55f);
        }

        private void TickTouchdown()
        {
            bool air = _flight.Airborne;
            // On the airborne-to-grounded edge, the nose clip plays at once and the main-gear clip
            // plays 0.28 s later through the countdown below.
            if (_wasAirborne && !air)
            {
                // Touchdown — nose first then mains (game SFX pair).
                PlaySfx(_gearNoseTouch, 0.9f);
                _pendingMainTouch = true;
                _touchDelay = 0.28f;
            }
            _wasAirborne = air;
            if (_pendingMainTouch)
            {
                // The countdown advances only while Update reaches this method, that is, while the
                // local player is pilot.
                _touchDelay -= Time.deltaTime;
                if (_touchDelay <= 0f)
                {
                    _pendingMainTouch = false;
                    PlaySfx(_gearMainTouch, 0.92f);
                }
            }
        }

        private void TickAutopilotCallouts()
        {
            bool ap = _flight.Autopilot;
            if (ap == _wasAp) return;
            _wasAp = ap;
            if (ap)
            {
                // Master autopilot on, then autothrottle hold (game audio order).
                Speak(_alertAp, 6);
                // After 0.85 s the autothrottle line goes straight to PlayVoice. It skips Speak's
                // gating and replaces any voice line playing at that moment.
                StartCoroutine(SpeakDelayed(0.85f, () => PlayVoice(_alertAt, 5)));
            }
            else
                Speak(_alertAdvisory, 2);
        }

        private void TickGpws()
        {
            float agl = _flight.AltitudeM;
            float vs = _flight.VerticalSpeedMs;
            float spd = _flight.AirspeedMs;
            float bankAbs = Mathf.Abs(_flight.RollDeg);
            bool air = _flight.Airborne;
            bool stall = _flight.StallWarn;
            // 158.65 m/s is about 571 km/h, which is 95% of MaxSpeedMs (167).
            bool overspd = spd > 158.65f;
            // Gear warnings use the actual Retracted state, while the gear sounds above use
            // CommandUp.
            bool gearUp = _gear != null && _gear.Retracted;
            bool ramp = _ramp != null && _ramp.IsOpen;

            bool pullUp = air && agl < C130Config.AlertPullUpAgl && vs < C130Config.AlertPullUpSinkMs;
            bool terrain = air && agl < C130Config.AlertTerrainAgl && vs < -3f;
            bool sink = air && vs < C130Config.AlertSinkMs;
            bool bank = air && bankAbs > C130Config.AlertBankDeg;
            bool gearWarn = air && gearUp && agl < C130Config.AlertGearUnsafeAgl && vs < -1.5f;
            // Both flap-style warnings depend on an open ramp in flight, not on any flap state.
            // Below 35 both are true, and the chain below picks the too-low line.
            bool flapTooLow = air && ramp && agl < 90f;
            bool flapWarn = air && ramp && agl < 35f;

            // The bell covers the four most severe conditions and stops on the first frame in
            // which none of them holds.
            if (stall || pullUp || terrain || overspd)
                StartBell();
            else
                StopBell();

            // Each frame only the highest-priority active condition is requested, and it is
            // requested again every frame while it holds; Speak decides whether it plays. For
            // example, pull-up at 10 interrupts a bank-angle line at 5, and a following sink-rate
            // line at 6 then waits until the cooldown runs out and the pull-up clip has ended.
            if (pullUp) Speak(_alertPullUp, 10);
            else if (stall) Speak(_alertStall, 9);
            else if (terrain) Speak(_alertTerrain, 8);
            else if (overspd) Speak(_alertOverspeed, 7);
            else if (sink) Speak(_alertSink, 6);
            else if (bank) Speak(_alertBank, 5);
            else if (gearWarn) Speak(_alertGear, 5);
            else if (flapWarn) Speak(_alertTooLowFlaps, 4);
            else if (flapTooLow) Speak(_alertFlaps, 3);

            // These callouts need a descent faster than 1 m/s. The altitude line plays once inside
            // the band from AlertMinimumsAgl (45) to AlertAltCallAgl (120), and the minimums line
            // plays once below 45. The flags re-arm only when not descending and above 160, so
            // levelling off at 130 does not repeat them.
            if (air && vs < -1f)
            {
                if (!_altCalled && agl < C130Config.AlertAltCallAgl && agl > C130Config.AlertMinimumsAgl)
                {
                    _altCalled = true;
                    // Falls back to the check-altitude clip when the altitude clip did not load.
                    Speak(_alertAltitude != null ? _alertAltitude : _alertCheckAlt, 4);
                }
                if (!_minsCalled && agl < C130Config.AlertMinimumsAgl)
                {
                    _minsCalled = true;
                    Speak(_alertMinimums, 5);
                }
            }
            else if (agl > 160f)
            {
                _altCalled = false;
                _minsCalled = false;
            }

            _ = _rwrNew;
            _ = _rwrWarn;
            _ = _rwrLock;
            _ = _alertCaution;
        }

        private void Speak(AudioClip clip, int priority, float delay = 0f)
        {
            if (clip == null || _voice == null)
                return;
            // A lower priority is refused during the cooldown or while a voice is playing. An
            // equal priority is refused only while the cooldown is active and the voice is still
            // playing. A higher priority always passes. So a condition that persists repeats its
            // line as soon as the clip ends.
            if (_voiceCd > 0f && priority < _lastPriority)
                return;
            if (_voice.isPlaying && priority < _lastPriority)
                return;
            if (_voiceCd > 0f && priority == _lastPriority && _voice.isPlaying)
                return;
            // A delayed line is checked now, and the coroutine plays it later without checking
            // again.
            if (delay > 0.01f)
            {
                StartCoroutine(SpeakDelayed(delay, () => PlayVoice(clip, priority)));
                return;
            }
            PlayVoice(clip, priority);
        }

        private void PlayVoice(AudioClip clip, int priority)
        {
            if (_voice == null || clip == null)
                return;
            // Stopping first makes a new line replace the current one instead of overlapping it.
            _voice.Stop();
            _voice.PlayOneShot(clip, HumveeGameAudio.Scale(0.88f));
            _voiceCd = C130Config.AlertVoiceCooldown;
            _lastPriority = priority;
        }

        private IEnumerator SpeakDelayed(float delay, System.Action play)
        {
            // Runs as a coroutine on this component, so it is cut off if the component is
            // destroyed or its object is deactivated before the delay ends.
            yield return new WaitForSeconds(delay);
            play?.Invoke();
        }

        private void PlaySfx(AudioClip clip, float vol)
        {
            if (clip == null || _sfx == null) return;
            _sfx.PlayOneShot(clip, HumveeGameAudio.Scale(vol));
        }

        private void StartBell()
        {
            if (_bell == null || _bellClip == null) return;
            if (!_bell.isPlaying) _bell.Play();
        }

        private void StopBell()
        {
            if (_bell != null && _bell.isPlaying)
                _bell.Stop();
        }

        /// <summary>Hook for overhead RWR events.</summary>
        internal void PlayRwrNew() => PlaySfx(_rwrNew, 0.7f);
        /// <summary>
        /// Radar warnings are voice lines gated by Speak (warn at 7, lock at 9), while a new
        /// contact plays as an ungated effect.
        /// </summary>
        internal void PlayRwrWarn() => Speak(_rwrWarn, 7);
        internal void PlayRwrLock() => Speak(_rwrLock, 9);
    }
}

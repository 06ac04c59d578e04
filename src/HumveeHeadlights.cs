/*
 * Builds Unity lights for a vehicle's lamps and drives them each frame. PlaceAllLamps measures the
 * body in vehicle-local space, estimates headlight, tail, brake and amber positions per vehicle
 * type, and spawns child Light objects that start disabled. It works from renderer bounds, sampled
 * mesh vertices, wheel colliders and exact-named transforms. Placement runs from Initialize, and
 * again from Start only if it has not yet succeeded; each pass first destroys the previous pass's
 * lights. Update reads LightsOn, IsBraking and IsReversing from the controller, eases fade values
 * toward targets, re-aims spot lights, and scales light intensity and lamp-material emission by
 * those fades.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HmmwvMod
{
    /// <summary>
    /// Component is expected to sit on the vehicle. Initialize must hand it the controller and
    /// visual root before lamps can be placed, because PlaceAllLamps returns at once while _vehicle
    /// or _visualRoot is null.
    /// </summary>
    internal class HumveeHeadlights : MonoBehaviour
    {
        /// <summary>
        /// Wraps one spawned Light together with the intensity it was created at, so Apply can
        /// scale from that value. Spot lights also keep a pitch and a toe so UpdateDirection can
        /// rebuild their aim every frame as the hull turns.
        /// </summary>
        private sealed class SceneLight
        {
            private readonly Transform _transform;
            private readonly Light _light;
            /// <summary>
            /// Intensity given to CreateLight; Apply multiplies it by the fade unless a positive
            /// override is passed in.
            /// </summary>
            private readonly float _maxIntensity;
            private readonly bool _isSpot;
            /// <summary>
            /// Not an angle: the amount of the parent's up vector subtracted from the unit aim
            /// before renormalising (see UpdateDirection).
            /// </summary>
            private readonly float _pitchDown;
            /// <summary>
            /// Yaw in degrees about the parent's up. A positive value turns the beam toward the
            /// vehicle's right, so the left head lamp is created with the negated value and the
            /// pair splays symmetrically.
            /// </summary>
            private readonly float _toeYawDeg;

            internal SceneLight(Transform transform, Light light, float maxIntensity, bool isSpot, float pitchDown = 0f, float toeYawDeg = 0f)
            {
                _transform = transform;
                _light = light;
                _maxIntensity = maxIntensity;
                _isSpot = isSpot;
                _pitchDown = pitchDown;
                _toeYawDeg = toeYawDeg;
            }

            /// <summary>
            /// Recomputes the world rotation from a direction, normally the vehicle's forward or
            /// backward, so the spot keeps its toe and downward tilt relative to the hull. Point
            /// lights and destroyed transforms are left alone.
            /// </summary>
            internal void UpdateDirection(Vector3 dir)
            {
                if (_transform == null || !_isSpot)
                {
                    return;
                }

                // A near-zero vector cannot be normalised or handed to LookRotation, so the
                // previous rotation is kept for this frame.
                if (dir.sqrMagnitude < 0.001f)
                {
                    return;
                }

                // CreateLight parents every light to the vehicle, so this up follows body roll and
                // pitch; world up is only the fallback for an unparented transform.
                Vector3 up = _transform.parent != null ? _transform.parent.up : Vector3.up;
                Vector3 aim = dir.normalized;
                if (Mathf.Abs(_toeYawDeg) > 0.01f)
                {
                    aim = (Quaternion.AngleAxis(_toeYawDeg, up) * aim).normalized;
                }

                // Worked example: aim (0,0,1), up (0,1,0) and pitch 0.264 give (0,-0.264,1), about
                // 14.8° below horizontal after normalising; 0.55 gives about 28.8°.
                if (_pitchDown > 0.001f)
                {
                    aim = (aim - up * _pitchDown).normalized;
                }

                // Passing up keeps the spot from rolling about its own beam axis.
                _transform.rotation = Quaternion.LookRotation(aim, up);
            }

            /// <summary>
            /// Sets intensity to the stored or overridden maximum times fade. A fade of 0.03 or
            /// less switches the component off instead of leaving a near-zero light in the scene.
            /// </summary>
            internal void Apply(float fade, float maxIntensityOverride = -1f)
            {
                if (_light == null)
                {
                    return;
                }

                _light.enabled = fade > 0.03f;
                // Only a positive override wins, so SetGroup's -1 means the creation intensity.
                // Example: override 3.2 at fade 0.5 gives 1.6; no override with a stored 4.4 at
                // fade 0.5 gives 2.2.
                float maxI = maxIntensityOverride > 0f ? maxIntensityOverride : _maxIntensity;
                _light.intensity = maxI * fade;
            }

            /// <summary>
            /// Removes the whole child GameObject, taking the Light with it; Unity carries the
            /// destroy out at the end of the frame.
            /// </summary>
            internal void Destroy()
            {
                if (_transform != null)
                {
                    UnityEngine.Object.Destroy(_transform.gameObject);
                }
            }
        }

        /// <summary>
        /// Colour pair and renderer for one lens disc. Update lerps Mat.color from Off to On by the
        /// head fade, or by the tail/brake level when Tail is set, and hides the renderer at a fade
        /// of 0.02 or below.
        /// </summary>
        private sealed class LensDisc
        {
            internal Material Mat;
            internal Color Off;
            internal Color On;
            internal bool Tail;
            internal Renderer Renderer;
        }

        /// <summary>
        /// Drives one material's emission colour from a fade and keeps the _EMISSION keyword in
        /// step, so the emission shader variant is switched off entirely while the lamp is dark.
        /// </summary>
        private sealed class LampEmission
        {
            private readonly Material _mat;
            private readonly Color _onColor;

            internal LampEmission(Material mat, Color onColor)
            {
                _mat = mat;
                _onColor = onColor;
            }

            internal void Apply(float fade)
            {
                // Materials without an emission colour property are ignored; Apply is then a
                // no-op.
                if (_mat == null || !_mat.HasProperty("_EmissionColor"))
                {
                    return;
                }

                // Fade at or below 0.02 snaps to black; above it the on-colour scales linearly.
                // Example: (0.55, 0.28, 0.06) at fade 0.5 gives (0.275, 0.14, 0.03).
                Color c = fade <= 0.02f ? Color.black : _onColor * fade;
                _mat.SetColor("_EmissionColor", c);
                if (fade > 0.02f)
                {
                    _mat.EnableKeyword("_EMISSION");
                }
                else
                {
                    _mat.DisableKeyword("_EMISSION");
                }
            }
        }

        /// <summary>
        /// Source of VehicleId, LightsOn, IsBraking and IsReversing; a null controller makes Update
        /// return before doing anything.
        /// </summary>
        private HumveeVehicleController _controller;
        /// <summary>
        /// Controller's transform: parent of every spawned light and the frame in which all local
        /// measurements are taken.
        /// </summary>
        private Transform _vehicle;
        /// <summary>
        /// Root searched for renderers, named lamp transforms and lamp materials.
        /// </summary>
        private Transform _visualRoot;
        /// <summary>
        /// Headlight spot beams, re-aimed along forward every frame and faded by _headFade.
        /// </summary>
        private readonly List<SceneLight> _headDipped = new List<SceneLight>();
        /// <summary>
        /// Point-light glows at the lens faces, run at 85% of the head fade and never re-aimed.
        /// </summary>
        private readonly List<SceneLight> _headNear = new List<SceneLight>();
        /// <summary>
        /// Running tail lights; spot entries are re-aimed backward each frame, and the group is
        /// held at 0.75 while reversing.
        /// </summary>
        private readonly List<SceneLight> _tailLights = new List<SceneLight>();
        /// <summary>
        /// Brake lights, faded by _brakeFade with an intensity override from BrakeFootNow or
        /// BrakeRunNow.
        /// </summary>
        private readonly List<SceneLight> _brakeLights = new List<SceneLight>();
        /// <summary>
        /// Amber marker point lights; their fade follows LightsOn only.
        /// </summary>
        private readonly List<SceneLight> _amberLights = new List<SceneLight>();
        /// <summary>
        /// Each entry's material colour and renderer visibility are set in Update from the head or
        /// tail level.
        /// </summary>
        private readonly List<LensDisc> _lensDiscs = new List<LensDisc>();
        /// <summary>
        /// Emissive lamp materials faded by _emissionFade. CollectLampEmissions rebuilds this list
        /// from scratch and PromoteSmallLampLenses appends to it afterwards.
        /// </summary>
        private readonly List<LampEmission> _lampEmissions = new List<LampEmission>();
        /// <summary>
        /// M3A3 head-glass materials that already support emission; Update drives them from
        /// _headFade.
        /// </summary>
        private readonly List<LampEmission> _bradleyHeadGlass = new List<LampEmission>();
        /// <summary>
        /// Overlay materials index-aligned with _bradleyGlassGlowRenderers; Update writes the alpha
        /// for renderer i into entry i.
        /// </summary>
        private readonly List<Material> _bradleyGlassGlow = new List<Material>();
        private readonly List<Renderer> _bradleyGlassGlowRenderers = new List<Renderer>();
        /// <summary>
        /// Fade levels in 0..1 eased with Mathf.MoveTowards each frame; _brakeFade and
        /// _emissionFade can settle at partial targets.
        /// </summary>
        private float _headFade;
        private float _tailFade;
        private float _brakeFade;
        private float _amberFade;
        private float _emissionFade;
        /// <summary>
        /// Set only at the end of a full placement pass, so Start retries when the pass from
        /// Initialize returned early.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// False until CollectLampEmissions completes a scan; Update calls it again while this is
        /// false.
        /// </summary>
        private bool _emissionsCollected;

        /// <summary>
        /// Default intensities and ranges for vehicles without their own config values; the
        /// selection chains in PlaceAllLamps fall through to these last.
        /// </summary>
        private const float TailRunningIntensity = 1.6f;
        private const float BrakeRunningIntensity = 1f;
        private const float BrakeFootIntensity = 2f;
        private const float AmberIntensity = 1.15f;
        private const float TailLightRange = 2.4f;
        private const float BrakeSpotRange = 4.5f;
        private const float CougarTailRunningIntensity = 2.8f;
        private const float CougarBrakeRunningIntensity = 1.6f;
        private const float CougarBrakeFootIntensity = 3.2f;
        private const float CougarTailLightRange = 5.5f;
        /// <summary>
        /// Default head geometry in vehicle-local units: bumper 0.72 ahead of the front axle
        /// average, lamps 0.85 above hub height, spread at 60% of half track, beams starting 0.08
        /// ahead of the bumper.
        /// </summary>
        private const float HumveeHeadPitchDown = 0.55f;
        private const float HumveeBeamStartForward = 0.08f;
        private const float HumveeBumperPastFrontAxle = 0.72f;
        private const float HumveeHeadHeightAboveHub = 0.85f;
        private const float HumveeTrackFraction = 0.6f;
        private const float HumveeToeYawDeg = 0.0f;
        private const float HumveeDippedIntensity = 4.4f;
        private const float HumveeDippedRange = 140f;
        private const float HumveeDippedSpotAngle = 36f;

        /// <summary>
        /// Stores the controller, its transform and the visual root, then places lamps at once. If
        /// placement cannot finish, _placed stays false and Start tries again.
        /// </summary>
        internal void Initialize(HumveeVehicleController controller, Transform visualRoot, Bounds a)
        {
            _controller = controller;
            _vehicle = controller.transform;
            _visualRoot = visualRoot;
            PlaceAllLamps();
        }

        /// <summary>
        /// Second chance for placement. Unity calls Start before the first Update, so a pass that
        /// stopped early in Initialize is retried here once.
        /// </summary>
        private void Start()
        {
            if (!_placed)
            {
                PlaceAllLamps();
            }
        }

        /// <summary>
        /// Rebuilds every lamp group for the current vehicle type. A generic guess from the body
        /// box is refined per type, then lights are created, set dark, and lamp materials
        /// collected. The if-chains test type flags in a fixed order and the first match decides.
        /// </summary>
        private void PlaceAllLamps()
        {
            // Without both transforms nothing can be measured; returning here leaves _placed
            // false.
            if (_vehicle == null || _visualRoot == null)
            {
                return;
            }

            // Old lights are destroyed and old emissive materials darkened before anything new is
            // built, so a repeat pass never doubles the lamps. This happens even when the bounds
            // check below fails.
            ClearLights();

            // The body box skips racks, antennas, wheels and similar parts, so min/max approximate
            // the hull shell in vehicle-local space.
            if (!TryGetVehicleLocalBodyBounds(_vehicle, _visualRoot, out Vector3 min, out Vector3 max))
            {
                return;
            }

            Vector3 vehForward = _vehicle.forward;

            // Generic guess, then pulled toward named lamps. Later branches overwrite some of
            // these points: snapped tails remain for Cougar, the default path, and Mxt when no
            // rear pair is found. Snapped heads only feed PlaceFrontHeadBeamOrigins' no-axle
            // fallback, which reuses their height and spread.
            PlaceLampsOnLocalBounds(min, max, out Vector3 headL, out Vector3 headR, out Vector3 tailL, out Vector3 tailR);
            // Weight 0.85 moves a head most of the way onto the named lamp; the tails below use
            // 0.35. Example: guess z 2.00, named lamp z 2.40 → 2.00 + 0.40 × 0.85 = 2.34.
            TrySnapToNamedLamp(_vehicle, _visualRoot, true, new[] { "headlight_l", "headlamp_l", "lamp_fl", "left front light", "lens1" }, ref headL, 0.85f);
            TrySnapToNamedLamp(_vehicle, _visualRoot, true, new[] { "headlight_r", "headlamp_r", "lamp_fr", "right front light", "lens2" }, ref headR, 0.85f);
            TrySnapToNamedLamp(_vehicle, _visualRoot, false, new[] { "taillight_l", "tail_l", "rear_light_l", "left rear light" }, ref tailL, 0.35f);
            TrySnapToNamedLamp(_vehicle, _visualRoot, false, new[] { "taillight_r", "tail_r", "rear_light_r", "right rear light" }, ref tailR, 0.35f);

            // Type flags are read once. The chain below tests M1117, MtvR, Mxt, M3A3,
            // LavAd/tracked, then Cougar, so an M3A3 id is placed by its own branch before the
            // LavAd/tracked branch is considered.
            bool isLavAd = LavAdConfig.IsLavAd(_controller.VehicleId);
            bool isTracked = TrackedVehicleSetup.IsTracked(_controller.VehicleId);
            bool isCougar = CougarConfig.IsCougar(_controller.VehicleId);
            bool isM1117 = M1117Config.IsM1117(_controller.VehicleId);
            bool isMtvR = MtvRConfig.IsMtvR(_controller.VehicleId);
            bool isMxt = MxtConfig.IsMxt(_controller.VehicleId);

            float headPitchDown;
            float headToeYawDeg;
            float headSpotAngle;
            // Extra anchor points used only by some branches; where a branch does not set them
            // they stay at the world origin.
            Vector3 tailLensL = Vector3.zero;
            Vector3 tailLensR = Vector3.zero;
            Vector3 markL = Vector3.zero;
            Vector3 markR = Vector3.zero;
            Vector3 stripL = Vector3.zero;
            Vector3 stripC = Vector3.zero;
            Vector3 stripR = Vector3.zero;
            Vector3 stripL2 = Vector3.zero;
            Vector3 stripR2 = Vector3.zero;
            Vector3 housingL = Vector3.zero;
            Vector3 housingR = Vector3.zero;

            // Each branch sets the head origins and the beam's pitch, toe and spot angle; some
            // also set housings, lens points or bumper anchors for later steps.
            if (isM1117)
            {
                // Hull-based placement also returns the lens positions, which the rear amber
                // markers use further down.
                PlaceM1117LampOrigins(min, max, out headL, out headR, out tailL, out tailR, out tailLensL, out tailLensR);
                // Replaces hull-details shared materials before CollectLampEmissions, at the end
                // of this method, instantiates per-renderer copies.
                EnsureM1117DetailsReceiveLights();
                headPitchDown = M1117Config.HeadlightPitchDown;
                headToeYawDeg = M1117Config.HeadlightToeYawDeg;
                headSpotAngle = M1117Config.HeadlightDippedSpotAngle;
            }
            else if (isMtvR)
            {
                // Must run before CollectLampEmissions: the converted 'mtvr-rear' materials keep
                // their names, so the collection loop still recognises them and picks up the new
                // Standard versions.
                EnsureMtvRRearReceivesLights();
                // MtvR heads are rebuilt from the cab box and lens renderers; the incoming guesses
                // are not used for position.
                PlaceMtvRHeadOrigins(min, max, ref headL, ref headR);
                // Fills the nine anchor points that AddMtvRBumperTails turns into lights.
                PlaceMtvRTailOrigins(min, max, out tailL, out tailR, out markL, out markR, out stripL, out stripL2, out stripC, out stripR2, out stripR);
                headPitchDown = MtvRConfig.HeadlightPitchDown;
                headToeYawDeg = MtvRConfig.HeadlightToeYawDeg;
                headSpotAngle = MtvRConfig.HeadlightDippedSpotAngle;
            }
            else if (isMxt)
            {
                // Small lamp-like renderers in the front 38% of the body, at most 0.5 in their
                // largest dimension and more than 0.3 apart across, become the heads. Otherwise
                // the axle-based default geometry is used.
                if (TryFindSmallRendererPair(true, 0.5f, 0.3f, out Vector3 frontL, out Vector3 frontR))
                {
                    headL = frontL + vehForward * HumveeBeamStartForward;
                    headR = frontR + vehForward * HumveeBeamStartForward;
                }
                else
                {
                    PlaceFrontHeadBeamOrigins(ref headL, ref headR, HumveeBumperPastFrontAxle, HumveeHeadHeightAboveHub, HumveeBeamStartForward, HumveeTrackFraction, max.z);
                }

                // Rear pair search uses the rearmost 38% and a 0.55 size limit; found centres move
                // 0.05 backward along the vehicle axis.
                if (TryFindSmallRendererPair(false, 0.55f, 0.3f, out Vector3 rearL, out Vector3 rearR))
                {
                    tailL = rearL - vehForward * 0.05f;
                    tailR = rearR - vehForward * 0.05f;
                }

                headPitchDown = 0.264f;
                headToeYawDeg = MxtConfig.HeadlightToeYawDeg;
                headSpotAngle = HumveeDippedSpotAngle;
            }
            else if (M3A3Config.IsM3A3(_controller.VehicleId))
            {
                // Lamp-bar and hull-collider placement; this branch also adds lens discs at the
                // housings.
                PlaceBradleyHeadOrigins(max, out headL, out headR, out housingL, out housingR);
                PlaceBradleyTailOrigins(min, max, out tailL, out tailR);
                headPitchDown = M3A3Config.HeadlightPitchDown;
                headToeYawDeg = M3A3Config.HeadlightToeYawDeg;
                headSpotAngle = M3A3Config.HeadlightDippedSpotAngle;
            }
            else if (isLavAd || isTracked)
            {
                // Object_11/Object_28 placement shared by LavAd and tracked ids, with beam shape
                // chosen per type below.
                PlaceLavAdHeadOrigins(out headL, out headR, out housingL, out housingR);
                PlaceLavAdTailOrigins(min, max, ref tailL, ref tailR);
                if (M1A2Config.IsM1A2(_controller.VehicleId))
                {
                    headPitchDown = M1A2Config.HeadlightPitchDown;
                    headToeYawDeg = M1A2Config.HeadlightToeYawDeg;
                    headSpotAngle = M1A2Config.HeadlightDippedSpotAngle;
                }
                else if (M3A3Config.IsM3A3(_controller.VehicleId))
                {
                    headPitchDown = M3A3Config.HeadlightPitchDown;
                    headToeYawDeg = M3A3Config.HeadlightToeYawDeg;
                    headSpotAngle = M3A3Config.HeadlightDippedSpotAngle;
                }
                else
                {
                    headPitchDown = LavAdConfig.HeadlightPitchDown;
                    headToeYawDeg = LavAdConfig.HeadlightToeYawDeg;
                    headSpotAngle = LavAdConfig.HeadlightDippedSpotAngle;
                }
            }
            else if (isCougar)
            {
                // Cougar sets heads and housings only; its tails keep the snapped generic guess.
                PlaceCougarHeadOrigins(min, max, out headL, out headR, out housingL, out housingR);
                headPitchDown = CougarConfig.HeadlightPitchDown;
                headToeYawDeg = CougarConfig.HeadlightToeYawDeg;
                headSpotAngle = CougarConfig.HeadlightDippedSpotAngle;
            }
            else
            {
                // Default path: axle-based heads; tails stay as guessed and snapped.
                PlaceFrontHeadBeamOrigins(ref headL, ref headR, HumveeBumperPastFrontAxle, HumveeHeadHeightAboveHub, HumveeBeamStartForward, HumveeTrackFraction, max.z);
                headPitchDown = 0.264f;
                headToeYawDeg = HumveeToeYawDeg;
                headSpotAngle = HumveeDippedSpotAngle;
            }

            // First match wins: M1117, MtvR and Mxt use the default intensity, then LavAd, M1A2
            // (default value again), M3A3 and Cougar follow in turn.
            float headDippedIntensity = isM1117 || isMtvR || isMxt ? HumveeDippedIntensity
                : isLavAd ? LavAdConfig.HeadlightDippedIntensity
                : M1A2Config.IsM1A2(_controller.VehicleId) ? HumveeDippedIntensity
                : M3A3Config.IsM3A3(_controller.VehicleId) ? M3A3Config.HeadlightDippedIntensity
                : isCougar ? CougarConfig.HeadlightDippedIntensity : HumveeDippedIntensity;
            // Same order for range, but with no Cougar case, so Cougar and default vehicles both
            // get HumveeDippedRange.
            float headDippedRange = isM1117 || isMtvR || isMxt ? HumveeDippedRange
                : isLavAd ? LavAdConfig.HeadlightDippedRange
                : M1A2Config.IsM1A2(_controller.VehicleId) ? M1A2Config.HeadlightDippedRange
                : M3A3Config.IsM3A3(_controller.VehicleId) ? M3A3Config.HeadlightDippedRange : HumveeDippedRange;

            // Left beam turns by the negated toe and right by the toe, so a positive value splays
            // the beams outward. The same signed values are stored in each SceneLight so Update
            // reproduces them.
            Vector3 aimL = AimWithToe(vehForward, -headToeYawDeg);
            Vector3 aimR = AimWithToe(vehForward, headToeYawDeg);

            // This initial rotation is only a starting point: the first Update calls
            // UpdateDirection and rebuilds it from forward, pitch and toe.
            _headDipped.Add(
                CreateLight("HeadL", headL, LightType.Spot, new Color(1f, 0.95f, 0.8f),
                    headDippedIntensity, aimL, headSpotAngle, headDippedRange, headPitchDown, -headToeYawDeg));
            _headDipped.Add(
                CreateLight("HeadR", headR, LightType.Spot, new Color(1f, 0.95f, 0.8f),
                    headDippedIntensity, aimR, headSpotAngle, headDippedRange, headPitchDown, headToeYawDeg));

            // Point lights at the lens faces; each type picks anchor, colour, strength and range.
            // Vehicles matching none of these branches, including the default path, get no near
            // glow.
            if (isMtvR)
            {
                var lensNear = new Color(1f, 0.92f, 0.72f);
                _headNear.Add(CreateLight("HeadGlowL", headL, LightType.Point, lensNear, MtvRConfig.LensGlowIntensity,
                    vehForward, 0f, MtvRConfig.LensGlowRange));
                _headNear.Add(CreateLight("HeadGlowR", headR, LightType.Point, lensNear, MtvRConfig.LensGlowIntensity,
                    vehForward, 0f, MtvRConfig.LensGlowRange));
            }
            else if (isM1117)
            {
                var lensNear = new Color(1f, 0.94f, 0.78f);
                float nearIntensity = M1117Config.HeadGlowIntensity;
                float nearRange = M1117Config.HeadGlowRange;
                _headNear.Add(CreateLight("HeadGlowL", headL, LightType.Point, lensNear,
                    nearIntensity, vehForward, 0f, nearRange, 0f));
                _headNear.Add(CreateLight("HeadGlowR", headR, LightType.Point, lensNear,
                    nearIntensity, vehForward, 0f, nearRange, 0f));
            }
            else if (isMxt)
            {
                var lensNear = new Color(1f, 0.94f, 0.78f);
                _headNear.Add(CreateLight("HeadGlowL", headL, LightType.Point, lensNear,
                    MxtConfig.HeadGlowIntensity, vehForward, 0f, MxtConfig.HeadGlowRange));
                _headNear.Add(CreateLight("HeadGlowR", headR, LightType.Point, lensNear,
                    MxtConfig.HeadGlowIntensity, vehForward, 0f, MxtConfig.HeadGlowRange));
            }
            else if (isLavAd || M3A3Config.IsM3A3(_controller.VehicleId))
            {
                Color lensHead = new Color(1f, 0.95f, 0.8f);
                float nearI = isLavAd ? LavAdConfig.HeadGlowIntensity : M3A3Config.HeadGlowIntensity;
                float nearR = isLavAd ? LavAdConfig.HeadGlowRange : M3A3Config.HeadGlowRange;
                // LavAd and M3A3 glows sit 0.18 ahead of the housings rather than at the beam
                // origins.
                _headNear.Add(CreateLight("HeadGlowL", housingL + vehForward * 0.18f, LightType.Point, lensHead,
                    nearI, vehForward, 0f, nearR));
                _headNear.Add(CreateLight("HeadGlowR", housingR + vehForward * 0.18f, LightType.Point, lensHead,
                    nearI, vehForward, 0f, nearR));
            }
            else if (isCougar)
            {
                var lensCougar = new Color(1f, 0.96f, 0.82f);
                _headNear.Add(CreateLight("HeadGlowL", housingL, LightType.Point, lensCougar,
                    CougarConfig.HeadGlowIntensity, vehForward, 0f, CougarConfig.HeadGlowRange));
                _headNear.Add(CreateLight("HeadGlowR", housingR, LightType.Point, lensCougar,
                    CougarConfig.HeadGlowIntensity, vehForward, 0f, CougarConfig.HeadGlowRange));
            }

            // Tail and brake parameters per type; each chain is first-match, and the last
            // fallbacks are this class's constants.
            bool isBradleyTail = M3A3Config.IsM3A3(_controller.VehicleId);
            float tailRunningIntensity = isBradleyTail ? M3A3Config.TailRunningIntensity
                : isM1117 ? M1117Config.TailRunningIntensity
                : isMtvR ? MtvRConfig.TailRunningIntensity
                : isMxt ? MxtConfig.TailRunningIntensity
                : isCougar ? CougarTailRunningIntensity
                : TailRunningIntensity;
            // Mxt takes the default tail range even though its tail intensity comes from
            // MxtConfig.
            float brakeTailRange = isBradleyTail ? M3A3Config.TailLightRange
                : isM1117 ? M1117Config.TailLightRange
                : isMtvR ? MtvRConfig.TailLightRange
                : isMxt ? TailLightRange
                : isCougar ? CougarTailLightRange
                : TailLightRange;
            float brakeIntensity = isM1117 ? M1117Config.BrakeSpotIntensity
                : isMtvR ? MtvRConfig.BrakeSpotIntensity
                : isMxt ? MxtConfig.BrakeSpotIntensity
                : isCougar ? CougarBrakeFootIntensity
                : BrakeFootIntensity;
            // Cougar uses a wider, longer brake spot (75°, range 20) than the default (55°,
            // BrakeSpotRange).
            float brakeAngle = isM1117 ? M1117Config.BrakeSpotAngle
                : isMtvR ? MtvRConfig.BrakeSpotAngle
                : isMxt ? MxtConfig.BrakeSpotAngle
                : isCougar ? 75f
                : 55f;
            float brakeRange = isM1117 ? M1117Config.BrakeSpotRange
                : isMtvR ? MtvRConfig.BrakeSpotRange
                : isMxt ? BrakeSpotRange
                : isCougar ? 20f
                : BrakeSpotRange;

            // Running points, brake points and brake spots all share the tail origins, and each
            // forces per-pixel rendering.
            if (isM1117)
            {
                Color tailColor = new Color(1f, 0.08f, 0.02f);
                float brakePointIntensity = M1117Config.BrakePointIntensity;
                float brakePointRange = M1117Config.BrakePointRange;
                _tailLights.Add(CreateLight("TailL", tailL, LightType.Point, tailColor,
                    tailRunningIntensity, -vehForward, 0f, brakeTailRange, 0f, 0f, true));
                _tailLights.Add(CreateLight("TailR", tailR, LightType.Point, tailColor,
                    tailRunningIntensity, -vehForward, 0f, brakeTailRange, 0f, 0f, true));
                _brakeLights.Add(CreateLight("BrakePointL", tailL, LightType.Point, tailColor,
                    brakePointIntensity, -vehForward, 0f, brakePointRange, 0f, 0f, true));
                _brakeLights.Add(CreateLight("BrakePointR", tailR, LightType.Point, tailColor,
                    brakePointIntensity, -vehForward, 0f, brakePointRange, 0f, 0f, true));
                _brakeLights.Add(
                    CreateLight("BrakeL", tailL, LightType.Spot, new Color(1f, 0.05f, 0.02f),
                        brakeIntensity, -vehForward, brakeAngle, brakeRange, 0f, 0f, true));
                _brakeLights.Add(
                    CreateLight("BrakeR", tailR, LightType.Spot, new Color(1f, 0.05f, 0.02f),
                        brakeIntensity, -vehForward, brakeAngle, brakeRange, 0f, 0f, true));
            }
            else if (isMtvR)
            {
                // MtvR builds its lights from the bumper anchors instead of a single pair.
                AddMtvRBumperTails(-vehForward, tailL, tailR, markL, markR, stripL, stripL2, stripC, stripR2, stripR);
            }
            else
            {
                // Two running tail points plus two brake spots, the shared pattern for every
                // remaining type.
                _tailLights.Add(CreateLight("TailL", tailL, LightType.Point, new Color(1f, 0.12f, 0.03f),
                    tailRunningIntensity, -vehForward, 0f, brakeTailRange));
                _tailLights.Add(CreateLight("TailR", tailR, LightType.Point, new Color(1f, 0.12f, 0.03f),
                    tailRunningIntensity, -vehForward, 0f, brakeTailRange));

                // Brake spots move 12% of the way toward the centre: tails at x ±0.6 put each spot
                // at ±0.528, 0.072 inboard.
                Vector3 mid = (tailL + tailR) * 0.5f;
                Vector3 brakeL = Vector3.Lerp(tailL, mid, 0.12f);
                Vector3 brakeR = Vector3.Lerp(tailR, mid, 0.12f);

                _brakeLights.Add(
                    CreateLight("BrakeL", brakeL, LightType.Spot, new Color(1f, 0.05f, 0.02f),
                        brakeIntensity, -vehForward, brakeAngle, brakeRange));
                _brakeLights.Add(
                    CreateLight("BrakeR", brakeR, LightType.Spot, new Color(1f, 0.05f, 0.02f),
                        brakeIntensity, -vehForward, brakeAngle, brakeRange));
            }

            // Amber markers. Offsets use the vehicle's current right and up; named transforms
            // override positions only where forceWorld is false.
            Vector3 right = _vehicle.right;
            Vector3 up = _vehicle.up;
            // LavAd and tracked ids get rear markers only, beside the tails.
            if (isLavAd || isTracked)
            {
                // The fallback sits 0.12 outboard and 0.04 above the tail; a transform named
                // exactly 'turn_l_back' wins over it.
                TryAddAmber("turn_l_back", tailL - right * 0.12f + up * 0.04f, false, LavAdConfig.TurnSignalIntensity, LavAdConfig.TurnSignalRange, true);
                TryAddAmber("turn_r_back", tailR + right * 0.12f + up * 0.04f, false, LavAdConfig.TurnSignalIntensity, LavAdConfig.TurnSignalRange, true);
            }
            else if (isCougar)
            {
                // Four front markers from the head housings: amberL/R moved inboard, the extra
                // pair outboard, all raised and moved forward by config offsets.
                Vector3 amberL = housingL + right * CougarConfig.TurnSignalInboard + up * CougarConfig.TurnSignalUp + vehForward * CougarConfig.TurnSignalForward;
                Vector3 amberR = housingR - right * CougarConfig.TurnSignalInboard + up * CougarConfig.TurnSignalUp + vehForward * CougarConfig.TurnSignalForward;
                Vector3 extraAmberL = housingL - right * CougarConfig.TurnSignalOutboard + up * CougarConfig.TurnSignalUp + vehForward * CougarConfig.TurnSignalForward;
                Vector3 extraAmberR = housingR + right * CougarConfig.TurnSignalOutboard + up * CougarConfig.TurnSignalUp + vehForward * CougarConfig.TurnSignalForward;
                // A colour-sampled amber region on the headlamp texture, when found, replaces only
                // the inboard pair.
                if (TryFindCougarFaryAmberFrontPair(out Vector3 amberLeft, out Vector3 amberRight))
                {
                    amberL = amberLeft + vehForward * CougarConfig.TurnSignalForward;
                    amberR = amberRight + vehForward * CougarConfig.TurnSignalForward;
                }

                TryAddAmber("turn_front_left", amberL, false, CougarConfig.TurnSignalIntensity, CougarConfig.TurnSignalRange, false);
                TryAddAmber("turn_front_right", amberR, false, CougarConfig.TurnSignalIntensity, CougarConfig.TurnSignalRange, false);
                TryAddAmber("turn_l_forward", extraAmberL, false, CougarConfig.TurnSignalIntensity, CougarConfig.TurnSignalRange, false);
                TryAddAmber("turn_r_forward", extraAmberR, false, CougarConfig.TurnSignalIntensity, CougarConfig.TurnSignalRange, false);
                TryAddAmber("turn_l_back", tailL - right * 0.45f + up * 0.08f, false, CougarConfig.TurnSignalIntensity, CougarConfig.TurnSignalRange, true);
                TryAddAmber("turn_r_back", tailR + right * 0.45f + up * 0.08f, false, CougarConfig.TurnSignalIntensity, CougarConfig.TurnSignalRange, true);
            }
            else if (isM1117)
            {
                // M1117 positions are all forced: named transforms are not searched for any
                // marker.
                Vector3 amberL;
                Vector3 amberR;
                float markerUpFrac = M1117Config.TurnSignalHeightFrac;
                float markerTrackFrac = M1117Config.TurnSignalTrackFrac;
                float markerForward = M1117Config.TurnSignalPastNose;
                float markerIntensity = M1117Config.TurnSignalIntensity;
                float markerRange = M1117Config.TurnSignalRange;
                float tailSide = 0.38f;
                float tailDown = 0.22f;
                float tailForward = M1117Config.RearAmberForward;
                float tailIntensity = M1117Config.RearAmberIntensity;
                float tailRange = M1117Config.RearAmberRange;
                // With a hull box, front markers sit at config fractions of hull height and half
                // width, just past the nose; the head-based offsets are the fallback.
                if (TryGetM1117HullLocal(out Vector3 hullMin, out Vector3 hullMax))
                {
                    float hullHeight = Mathf.Max(0.8f, hullMax.y - hullMin.y);
                    float hullHalfW = Mathf.Max(0.6f, (hullMax.x - hullMin.x) * 0.5f);
                    float centerX = (hullMin.x + hullMax.x) * 0.5f;
                    float markerY = hullMin.y + hullHeight * markerUpFrac;
                    float markerX = hullHalfW * markerTrackFrac;
                    float markerZ = hullMax.z + markerForward;
                    amberL = _vehicle.TransformPoint(new Vector3(centerX - markerX, markerY, markerZ));
                    amberR = _vehicle.TransformPoint(new Vector3(centerX + markerX, markerY, markerZ));
                }
                else
                {
                    amberL = headL - right * 0.26f + up * 0.04f + vehForward * 0.06f;
                    amberR = headR + right * 0.26f + up * 0.04f + vehForward * 0.06f;
                }

                TryAddAmber("turn_front_left", amberL, true, markerIntensity, markerRange, false);
                TryAddAmber("turn_front_right", amberR, true, markerIntensity, markerRange, false);
                // Rear markers are offset from the lens points, not the light points: 0.38
                // inboard, 0.22 down, then along forward by RearAmberForward.
                TryAddAmber("turn_l_back", tailLensL + right * tailSide - up * tailDown + vehForward * tailForward, true, tailIntensity, tailRange, false);
                TryAddAmber("turn_r_back", tailLensR - right * tailSide - up * tailDown + vehForward * tailForward, true, tailIntensity, tailRange, false);
            }
            else if (isMtvR)
            {
                // Front markers outboard of the heads, rear markers outboard of the tails, all at
                // config offsets.
                Vector3 amberL = headL - right * MtvRConfig.TurnSignalOutboard + up * MtvRConfig.TurnSignalUp + vehForward * MtvRConfig.TurnSignalForward;
                Vector3 amberR = headR + right * MtvRConfig.TurnSignalOutboard + up * MtvRConfig.TurnSignalUp + vehForward * MtvRConfig.TurnSignalForward;
                TryAddAmber("turn_front_left", amberL, true, MtvRConfig.TurnSignalIntensity, MtvRConfig.TurnSignalRange, false);
                TryAddAmber("turn_front_right", amberR, true, MtvRConfig.TurnSignalIntensity, MtvRConfig.TurnSignalRange, false);
                TryAddAmber("turn_l_back", tailL - right * MtvRConfig.RearAmberOutboard + up * MtvRConfig.RearAmberUp, true, MtvRConfig.RearAmberIntensity, MtvRConfig.RearAmberRange, false);
                TryAddAmber("turn_r_back", tailR + right * MtvRConfig.RearAmberOutboard + up * MtvRConfig.RearAmberUp, true, MtvRConfig.RearAmberIntensity, MtvRConfig.RearAmberRange, false);
            }
            else if (isMxt)
            {
                // Front markers inboard of the heads at config offsets.
                Vector3 amberWorld = headL + right * MxtConfig.TurnSignalInboard + up * MxtConfig.TurnSignalUp + vehForward * MxtConfig.TurnSignalForward;
                Vector3 amberWorld2 = headR - right * MxtConfig.TurnSignalInboard + up * MxtConfig.TurnSignalUp + vehForward * MxtConfig.TurnSignalForward;
                TryAddAmber("turn_front_left", amberWorld, true, MxtConfig.TurnSignalIntensity, MxtConfig.TurnSignalRange, false);
                TryAddAmber("turn_front_right", amberWorld2, true, MxtConfig.TurnSignalIntensity, MxtConfig.TurnSignalRange, false);
                // Rear markers 0.18 outboard and 0.06 up, with a fixed intensity of 1.05 and range
                // of 1.5.
                TryAddAmber("turn_l_back", tailL - right * 0.18f + up * 0.06f, true, 1.05f, 1.5f, false);
                TryAddAmber("turn_r_back", tailR + right * 0.18f + up * 0.06f, true, 1.05f, 1.5f, false);
            }
            else
            {
                // Six exact names looked up with offset fallbacks; -1 selects AmberIntensity and
                // range 3, and each gets the hull nudge.
                TryAddAmber("turn_front_left", headL - right * 0.05f - vehForward * 0.05f, false, -1f, -1f, true);
                TryAddAmber("turn_front_right", headR + right * 0.05f - vehForward * 0.05f, false, -1f, -1f, true);
                TryAddAmber("turn_l_forward", headL - right * 0.55f - vehForward * 0.05f + up * 0.05f, false, -1f, -1f, true);
                TryAddAmber("turn_r_forward", headR + right * 0.55f - vehForward * 0.05f + up * 0.05f, false, -1f, -1f, true);
                TryAddAmber("turn_l_back", tailL - right * 0.45f + up * 0.08f, false, -1f, -1f, true);
                TryAddAmber("turn_r_back", tailR + right * 0.45f + up * 0.08f, false, -1f, -1f, true);
            }

            // Start dark until Update drives fade.
            SetGroup(_headDipped, 0f);
            SetGroup(_headNear, 0f);
            SetGroup(_tailLights, 0f);
            SetGroup(_brakeLights, 0f);
            SetGroup(_amberLights, 0f);

            // Debug values used only by the log line below.
            float bodyCenterZ = (min.z + max.z) * 0.5f;
            Vector3 headLocalDbg = _vehicle.InverseTransformPoint(headL);
            Vector3 tailLocalDbg = _vehicle.InverseTransformPoint(tailL);
            // Must precede PromoteSmallLampLenses, because collection clears _lampEmissions; the
            // promoted lens materials are appended after it.
            CollectLampEmissions();

            if (isMtvR)
            {
                // MtvR lens renderers are enumerated again here; each material is replaced by an
                // emissive copy with a warm white on-colour.
                PromoteSmallLampLenses(EnumerateMtvRLensRenderers(), new Color(1.15f, 1.05f, 0.88f));
            }

            Plugin.Log.LogInfo(
                $"Lights placed: id={_controller.VehicleId} isMtvR={isMtvR} head localZ={headLocalDbg.z:F2} tail localZ={tailLocalDbg.z:F2} tails={_tailLights.Count} amber={_amberLights.Count} emissionMats={_lampEmissions.Count} body centerZ={bodyCenterZ:F2}");
            // Reached only after every group was built, so Start will not rebuild.
            _placed = true;
        }

        /// <summary>
        /// Finds lamp materials under the visual root, including inactive renderers, prepares each
        /// with black emission and records its on-colour. Renderer.materials hands out per-renderer
        /// instances, so emission changes affect only this vehicle.
        /// </summary>
        private void CollectLampEmissions()
        {
            CollectBradleyHeadGlass();
            // Cleared after the M3A3 glass pass, which keeps its own list.
            _lampEmissions.Clear();
            _emissionsCollected = false;
            if (_visualRoot == null)
            {
                return;
            }

            // Instance ids stop a material that appears in several slots from being registered
            // twice.
            var seen = new HashSet<int>();
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                Material[] mats = r.materials;
                if (mats == null)
                {
                    continue;
                }

                foreach (Material mat in mats)
                {
                    if (mat == null)
                    {
                        continue;
                    }

                    int id = mat.GetInstanceID();
                    if (!seen.Add(id))
                    {
                        continue;
                    }

                    Color lensOn;
                    // A colour supplied by MaterialShaderFixer wins; name matching is the
                    // fallback.
                    if (!MaterialShaderFixer.TryGetLampOnColor(mat, out lensOn))
                    {
                        string n = mat.name.ToLowerInvariant();
                        // Instanced materials carry an ' (instance)' suffix, removed so name tests
                        // see the asset name: 'Tail_Lens (Instance)' becomes 'tail_lens'.
                        int paren = n.IndexOf(" (instance)", StringComparison.Ordinal);
                        if (paren >= 0)
                        {
                            n = n.Substring(0, paren);
                        }

                        // 'mtvr-rear' counts only on MtvR ids and gets a red on-colour; other
                        // recognised lamp names get an amber-orange one.
                        bool isMtvrRear = _controller != null && MtvRConfig.IsMtvR(_controller.VehicleId)
                            && n.Contains("mtvr-rear");
                        if (!MaterialShaderFixer.IsLampMaterialName(n) && !isMtvrRear)
                        {
                            continue;
                        }

                        lensOn = isMtvrRear
                            ? new Color(0.72f, 0.06f, 0.02f)
                            : new Color(0.55f, 0.28f, 0.06f);
                    }

                    // Without an emission colour the material cannot be faded and is skipped, even
                    // when its name matched.
                    if (!mat.HasProperty("_EmissionColor"))
                    {
                        continue;
                    }

                    // Emission map preferred, main texture as fallback, so the glow follows the
                    // lens artwork.
                    Texture tex = mat.HasProperty("_EmissionMap") ? mat.GetTexture("_EmissionMap") : null;
                    if (tex == null && mat.HasProperty("_MainTex"))
                    {
                        tex = mat.GetTexture("_MainTex");
                    }

                    // Black start colour keeps the lamp dark until Update's first Apply.
                    MaterialShaderFixer.SetupEmission(mat, tex, Color.black);
                    _lampEmissions.Add(new LampEmission(mat, lensOn));
                }
            }

            // Set only after a full scan; Update retries while this is false and the visual root
            // exists.
            _emissionsCollected = true;
        }

        /// <summary>
        /// Adds one amber point light. Unless forceWorld is set, a transform named exactly
        /// exactName, searched under the visual root and then the vehicle, replaces the given
        /// position.
        /// </summary>
        private void TryAddAmber(string exactName, Vector3 fallbackWorld, bool forceWorld = false, float intensity = -1f, float range = -1f, bool hullNudge = true)
        {
            Vector3 worldPos;
            if (forceWorld)
            {
                worldPos = fallbackWorld;
            }
            else
            {
                Transform t = FindExactTransform(_visualRoot, exactName);
                if (t == null)
                {
                    t = FindExactTransform(_vehicle, exactName);
                }

                worldPos = t != null ? t.position : fallbackWorld;
            }

            // Side and end are judged in vehicle space: positive x is the right side, positive z
            // the front half.
            Vector3 localPos = _vehicle.InverseTransformPoint(worldPos);
            Vector3 outward = localPos.x >= 0f ? _vehicle.right : -_vehicle.right;
            // Aim is sideways with a 0.35 lean forward or backward, about 19° off the side axis.
            // For local (0.8, 1, 2) it is right plus 0.35 × forward.
            Vector3 aim = (outward + _vehicle.forward * (localPos.z >= 0f ? 0.35f : -0.35f)).normalized;

            if (hullNudge)
            {
                // Offsets 0.08 outward and 0.04 up from wherever the position came from, named
                // transform or fallback.
                worldPos += outward * 0.08f + _vehicle.up * 0.04f;
            }

            // Non-positive arguments select the defaults: AmberIntensity and a range of 3.
            float amberI = intensity > 0f ? intensity : AmberIntensity;
            float amberR = range > 0f ? range : 3f;
            _amberLights.Add(CreateLight("Amber_" + exactName, worldPos, LightType.Point,
                new Color(1f, 0.5f, 0.08f), amberI, aim, 0f, amberR));
        }

        /// <summary>
        /// Searches the root and all descendants, inactive ones included, in
        /// GetComponentsInChildren order and returns the first match. Names are trimmed and
        /// compared case-insensitively, so ' Object_11 ' matches 'object_11'. Null root or empty
        /// name gives null.
        /// </summary>
        private static Transform FindExactTransform(Transform root, string exactName)
        {
            if (root == null || string.IsNullOrEmpty(exactName))
            {
                return null;
            }

            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == null)
                {
                    continue;
                }

                string n = t.name.Trim();
                if (string.Equals(n, exactName, StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }

            return null;
        }

        /// <summary>
        /// Destroys every spawned light and empties all five groups, then darkens each tracked
        /// emissive material before dropping the list, so no lamp stays lit between passes. The
        /// M3A3 glass lists are not touched here.
        /// </summary>
        private void ClearLights()
        {
            foreach (SceneLight sl in _headDipped)
            {
                sl.Destroy();
            }

            foreach (SceneLight sl in _headNear)
            {
                sl.Destroy();
            }

            foreach (SceneLight sl in _tailLights)
            {
                sl.Destroy();
            }

            foreach (SceneLight sl in _brakeLights)
            {
                sl.Destroy();
            }

            foreach (SceneLight sl in _amberLights)
            {
                sl.Destroy();
            }

            _headDipped.Clear();
            _headNear.Clear();
            _tailLights.Clear();
            _brakeLights.Clear();
            _amberLights.Clear();

            // Apply(0) writes black and disables the emission keyword on each material.
            foreach (LampEmission le in _lampEmissions)
            {
                le.Apply(0f);
            }

            _lampEmissions.Clear();
            _emissionsCollected = false;
        }

        /// <summary>
        /// Builds a vehicle-local box from each renderer's world bounds, skipping parts whose names
        /// contain rack, antenna, rope, net, mount, wheel, mirror or spare. Several placement and
        /// lens-search methods call it again for their own cut-offs.
        /// </summary>
        private static bool TryGetVehicleLocalBodyBounds(Transform vehicle, Transform visualRoot, out Vector3 localMin, out Vector3 localMax)
        {
            localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            bool any = false;

            foreach (Renderer r in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string n = r.name.ToLowerInvariant();
                // Substring tests on the lowercased renderer name.
                if (n.Contains("rack") || n.Contains("antenna") || n.Contains("rope") || n.Contains("net")
                    || n.Contains("mount") || n.Contains("wheel") || n.Contains("mirror") || n.Contains("spare"))
                {
                    continue;
                }

                Bounds b = r.bounds;
                // All eight corners are transformed, because when the vehicle is rotated any
                // corner of a world box can be the extreme in vehicle space.
                Vector3[] corners =
                {
                    new Vector3(b.min.x, b.min.y, b.min.z),
                    new Vector3(b.min.x, b.min.y, b.max.z),
                    new Vector3(b.min.x, b.max.y, b.min.z),
                    new Vector3(b.min.x, b.max.y, b.max.z),
                    new Vector3(b.max.x, b.min.y, b.min.z),
                    new Vector3(b.max.x, b.min.y, b.max.z),
                    new Vector3(b.max.x, b.max.y, b.min.z),
                    new Vector3(b.max.x, b.max.y, b.max.z),
                };

                foreach (Vector3 corner in corners)
                {
                    Vector3 lp = vehicle.InverseTransformPoint(corner);
                    localMin = Vector3.Min(localMin, lp);
                    localMax = Vector3.Max(localMax, lp);
                    any = true;
                }
            }

            // Needs at least one renderer and more than 0.2 of length along local z; an empty
            // hierarchy fails instead of returning the MaxValue/MinValue sentinels.
            return any && (localMax.z - localMin.z) > 0.2f;
        }

        /// <summary>
        /// M1117: headlights on the hull nose; tail lenses high on the outer rear corners of the hull,
        /// with the tail lights set slightly behind and outboard of the lenses.
        /// </summary>
        private void PlaceM1117LampOrigins(
            Vector3 fallbackMin,
            Vector3 fallbackMax,
            out Vector3 headL,
            out Vector3 headR,
            out Vector3 tailL,
            out Vector3 tailR,
            out Vector3 tailLensL,
            out Vector3 tailLensR)
        {
            // Hull renderer bounds are preferred; the whole-body box is the fallback.
            if (!TryGetM1117HullLocal(out Vector3 hullMin, out Vector3 hullMax))
            {
                hullMin = fallbackMin;
                hullMax = fallbackMax;
            }

            // Minimums keep small or degenerate hulls from collapsing the layout: height at least
            // 0.8, half width 0.6, length 1.
            float h = Mathf.Max(0.8f, hullMax.y - hullMin.y);
            float halfW = Mathf.Max(0.6f, (hullMax.x - hullMin.x) * 0.5f);
            float len = Mathf.Max(1f, hullMax.z - hullMin.z);
            float cx = (hullMin.x + hullMax.x) * 0.5f;
            // Height and spread are fractions of the hull box. Example: hull x -1.2..1.2 gives
            // halfW 1.2, and a track fraction of 0.5 would put the heads at cx ± 0.6.
            float headY = hullMin.y + h * M1117Config.HeadlightHeightFrac;
            float tailY = hullMin.y + h * M1117Config.TailHeightFrac;
            float headX = halfW * M1117Config.HeadlightTrackFrac;
            float tailX = halfW * M1117Config.TailTrackFrac;
            // Tail lenses are inset from the stern by a fraction of hull length rather than placed
            // on the stern face.
            float tailZ = hullMin.z + len * M1117Config.TailInsetFromSternFrac;
            float headNudge = M1117Config.HeadlightPastNose;
            headL = _vehicle.TransformPoint(new Vector3(cx - headX, headY, hullMax.z + headNudge));
            headR = _vehicle.TransformPoint(new Vector3(cx + headX, headY, hullMax.z + headNudge));
            tailLensL = _vehicle.TransformPoint(new Vector3(cx - tailX, tailY, tailZ));
            tailLensR = _vehicle.TransformPoint(new Vector3(cx + tailX, tailY, tailZ));

            Vector3 back = -_vehicle.forward;
            Vector3 right = _vehicle.right;
            float tailBack = M1117Config.TailOutsideBack;
            float tailInset = M1117Config.TailOutsideOutboard;
            // Lights sit behind and outboard of the lens points by TailOutsideBack and
            // TailOutsideOutboard; the lens points themselves are returned for the rear amber
            // markers.
            tailL = tailLensL + back * tailBack - right * tailInset;
            tailR = tailLensR + back * tailBack + right * tailInset;

            Vector3 lensLocal = _vehicle.InverseTransformPoint(tailLensL);
            Plugin.Log.LogInfo(
                $"M1117 tails: hull size={hullMax - hullMin} lensLocal={lensLocal} lightZ={_vehicle.InverseTransformPoint(tailL).z:F2}");
        }

        /// <summary>
        /// Union of renderers recognised as the hull. Fails without a visual root or when the union
        /// is too short or too low (see TryEncapsulateM1117Hull).
        /// </summary>
        private bool TryGetM1117HullLocal(out Vector3 localMin, out Vector3 localMax)
        {
            localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (_visualRoot == null)
            {
                return false;
            }

            return TryEncapsulateM1117Hull(IsExactM1117HullRenderer, ref localMin, ref localMax);
        }

        /// <summary>
        /// Lowercases and cuts at the first ' (' so clone and instance suffixes drop away: 'Hull
        /// (Clone)' and 'hull (1)' both become 'hull'. Null or empty gives an empty string.
        /// </summary>
        private static string StripCloneSuffix(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            string n = name.ToLowerInvariant();
            int paren = n.IndexOf(" (", StringComparison.Ordinal);
            if (paren >= 0)
            {
                n = n.Substring(0, paren);
            }

            return n.Trim();
        }

        /// <summary>
        /// Exclusion words are checked first; then the renderer's own name or, failing that, its
        /// mesh name must equal 'hull' exactly after suffix stripping.
        /// </summary>
        private static bool IsExactM1117HullRenderer(Renderer r)
        {
            if (r == null)
            {
                return false;
            }

            string n = StripCloneSuffix(r.name);
            if (n.Contains("detail") || n.Contains("hatch") || n.Contains("wheel") || n.Contains("tire")
                || n.Contains("interior") || n.Contains("turret") || n.Contains("whip") || n.Contains("antenna")
                || n.Contains("glass"))
            {
                return false;
            }

            if (n == "hull")
            {
                return true;
            }

            MeshFilter mf = r.GetComponent<MeshFilter>();
            string meshName = mf != null && mf.sharedMesh != null ? StripCloneSuffix(mf.sharedMesh.name) : string.Empty;
            return meshName == "hull";
        }

        /// <summary>
        /// Vehicle-local union of every renderer accepted by match. Requires more than 1.5 along z
        /// and 0.6 along y, so a single small part cannot pass as the hull.
        /// </summary>
        private bool TryEncapsulateM1117Hull(Predicate<Renderer> match, ref Vector3 localMin, ref Vector3 localMax)
        {
            bool any = false;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !match(r))
                {
                    continue;
                }

                EncapsulateRendererMeshLocal(_vehicle, r, ref localMin, ref localMax, ref any);
            }

            return any && localMax.z - localMin.z > 1.5f && localMax.y - localMin.y > 0.6f;
        }

        /// <summary>
        /// Uses the mesh's own bounds (the renderer's localBounds when there is no mesh filter) and
        /// moves each corner through the renderer's transform, so the box follows the mesh
        /// orientation. Grows localMin/localMax and sets any; the caller owns the accumulators.
        /// </summary>
        private static void EncapsulateRendererMeshLocal(Transform vehicle, Renderer r, ref Vector3 localMin, ref Vector3 localMax, ref bool any)
        {
            Bounds b;
            MeshFilter mf = r.GetComponent<MeshFilter>();
            if (mf != null && mf.sharedMesh != null)
            {
                b = mf.sharedMesh.bounds;
            }
            else
            {
                b = r.localBounds;
            }

            Transform t = r.transform;
            Vector3 bMin = b.min;
            Vector3 bMax = b.max;
            // Bits 0, 1 and 2 of i pick min or max on x, y and z: i = 5 (binary 101) gives (max.x,
            // min.y, max.z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? bMin.x : bMax.x,
                    (i & 2) == 0 ? bMin.y : bMax.y,
                    (i & 4) == 0 ? bMin.z : bMax.z);
                Vector3 lc = vehicle.InverseTransformPoint(t.TransformPoint(corner));
                localMin = Vector3.Min(localMin, lc);
                localMax = Vector3.Max(localMax, lc);
                any = true;
            }
        }

        /// <summary>
        /// Same accumulation for a world-space Bounds: its eight corners are taken into vehicle
        /// space.
        /// </summary>
        private static void EncapsulateWorldBoundsLocal(Transform vehicle, Bounds b, ref Vector3 localMin, ref Vector3 localMax, ref bool any)
        {
            Vector3[] corners =
            {
                new Vector3(b.min.x, b.min.y, b.min.z),
                new Vector3(b.min.x, b.min.y, b.max.z),
                new Vector3(b.min.x, b.max.y, b.min.z),
                new Vector3(b.min.x, b.max.y, b.max.z),
                new Vector3(b.max.x, b.min.y, b.min.z),
                new Vector3(b.max.x, b.min.y, b.max.z),
                new Vector3(b.max.x, b.max.y, b.min.z),
                new Vector3(b.max.x, b.max.y, b.max.z),
            };

            foreach (Vector3 corner in corners)
            {
                Vector3 lp = vehicle.InverseTransformPoint(corner);
                localMin = Vector3.Min(localMin, lp);
                localMax = Vector3.Max(localMax, lp);
                any = true;
            }
        }

        /// <summary>
        /// Clone shared materials on hull-details so point lights light the taillight lenses.
        /// </summary>
        private void EnsureM1117DetailsReceiveLights()
        {
            if (_visualRoot == null)
            {
                return;
            }

            // Without the built-in Standard shader nothing is changed.
            Shader std = Shader.Find("Standard");
            if (std == null)
            {
                return;
            }

            int patched = 0;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers whose stripped name is exactly 'hull-details'.
                if (r == null || StripCloneSuffix(r.name) != "hull-details")
                {
                    continue;
                }

                // A new array is built and assigned back, since the property returns a copy and
                // editing it alone would not change the renderer.
                Material[] shared = r.sharedMaterials;
                if (shared == null || shared.Length == 0)
                {
                    continue;
                }

                var clones = new Material[shared.Length];
                for (int i = 0; i < shared.Length; i++)
                {
                    Material src = shared[i];
                    if (src == null)
                    {
                        clones[i] = null;
                        continue;
                    }

                    // Materials already on Standard are reused unchanged and not counted.
                    if (src.shader == std)
                    {
                        clones[i] = src;
                        continue;
                    }

                    // The new Standard material keeps the name and main texture; the copied tint
                    // is then set to white, so only the texture's colours remain.
                    var mat = new Material(std) { name = src.name };
                    if (src.HasProperty("_MainTex") && mat.HasProperty("_MainTex"))
                    {
                        mat.SetTexture("_MainTex", src.GetTexture("_MainTex"));
                    }

                    if (src.HasProperty("_Color") && mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", src.GetColor("_Color"));
                    }

                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", Color.white);
                    }

                    clones[i] = mat;
                    patched++;
                }

                // The renderer now references the new materials; other renderers that shared the
                // old ones keep them.
                r.sharedMaterials = clones;
                r.receiveShadows = true;
            }

            if (patched > 0)
            {
                Plugin.Log.LogInfo($"M1117 hull-details Standard for rear lamps ({patched} mats)");
            }
        }

        /// <summary>
        /// MTVR only tints emission on "mtvr-rear" - same treatment so taillights catch the point lights.
        /// </summary>
        private void EnsureMtvRRearReceivesLights()
        {
            if (_visualRoot == null)
            {
                return;
            }

            Shader std = Shader.Find("Standard");
            if (std == null)
            {
                return;
            }

            int patched = 0;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                Material[] shared = r.sharedMaterials;
                if (shared == null || shared.Length == 0)
                {
                    continue;
                }

                var clones = new Material[shared.Length];
                bool any = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material src = shared[i];
                    if (src == null)
                    {
                        clones[i] = null;
                        continue;
                    }

                    string n = src.name.ToLowerInvariant();
                    // Only slots whose lowercased material name contains 'mtvr-rear' are
                    // converted; other slots keep their original material.
                    if (n.IndexOf("mtvr-rear", StringComparison.Ordinal) < 0)
                    {
                        clones[i] = src;
                        continue;
                    }

                    if (src.shader == std)
                    {
                        clones[i] = src;
                        continue;
                    }

                    var mat = new Material(std) { name = src.name };
                    if (src.HasProperty("_MainTex") && mat.HasProperty("_MainTex"))
                    {
                        mat.SetTexture("_MainTex", src.GetTexture("_MainTex"));
                    }

                    if (src.HasProperty("_Color") && mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", src.GetColor("_Color"));
                    }

                    if (mat.HasProperty("_Color"))
                    {
                        mat.SetColor("_Color", Color.white);
                    }

                    Texture mainTex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                    // Emission is prepared black so the later lamp collection can fade it in.
                    MaterialShaderFixer.SetupEmission(mat, mainTex, Color.black);
                    clones[i] = mat;
                    any = true;
                    patched++;
                }

                // Renderers with no converted slot keep their original array.
                if (any)
                {
                    r.sharedMaterials = clones;
                    r.receiveShadows = true;
                }
            }

            if (patched > 0)
            {
                Plugin.Log.LogInfo($"MTVR mtvr-rear Standard for tail lamps ({patched} mats)");
            }
        }

        /// <summary>
        /// Removes mesh rendering from objects that look like helper spheres: sphere meshes, a set
        /// of debug names, any object holding a Light, and small objects with a missing shader.
        /// Objects with a Light keep their GameObject.
        /// </summary>
        private static void StripDebugMeshSpheres(Transform root)
        {
            if (root == null)
            {
                return;
            }

            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr == null)
                {
                    continue;
                }

                GameObject go = mr.gameObject;
                if (go == null)
                {
                    continue;
                }

                MeshFilter mf = go.GetComponent<MeshFilter>();
                string meshName = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "";
                string goName = go.name;
                bool isPrimSphere = meshName == "Sphere" || meshName.StartsWith("Sphere");
                bool isDebugName = goName.IndexOf("TailLens", StringComparison.OrdinalIgnoreCase) >= 0
                    || goName.IndexOf("DebugSphere", StringComparison.OrdinalIgnoreCase) >= 0
                    || goName.IndexOf("DummyLamp", StringComparison.OrdinalIgnoreCase) >= 0
                    || goName.IndexOf("M1117TailLens", StringComparison.OrdinalIgnoreCase) >= 0
                    || goName.Equals("Sphere", StringComparison.OrdinalIgnoreCase);
                bool hasLamp = go.GetComponent<Light>() != null;
                bool missingShader = IsMissingShaderMagenta(mr);
                if (!isPrimSphere && !isDebugName && !hasLamp && !missingShader)
                {
                    continue;
                }

                // Objects flagged only for a missing shader are stripped just when small: largest
                // world-bounds side 0.55 or less.
                if (missingShader && !isPrimSphere && !isDebugName && !hasLamp)
                {
                    Vector3 sz = mr.bounds.size;
                    float biggest = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                    if (biggest > 0.55f)
                    {
                        continue;
                    }
                }

                StripMeshFromLamp(go);
            }
        }

        /// <summary>
        /// True when any slot is null, has no shader, or uses a shader whose name contains
        /// 'InternalError'; a renderer with an empty array returns false.
        /// </summary>
        private static bool IsMissingShaderMagenta(Renderer r)
        {
            if (r == null)
            {
                return false;
            }

            Material[] mats = r.sharedMaterials;
            if (mats == null)
            {
                return false;
            }

            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null)
                {
                    return true;
                }

                Shader sh = m.shader;
                if (sh == null)
                {
                    return true;
                }

                string sn = sh.name ?? "";
                if (sn.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                if (sn.IndexOf("Hidden/InternalErrorShader", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Destroys collider, mesh renderer and mesh filter; the GameObject itself goes only when
        /// it carries no Light. Unity performs each Destroy at the end of the frame.
        /// </summary>
        private static void StripMeshFromLamp(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            Collider col = go.GetComponent<Collider>();
            if (col != null)
            {
                Destroy(col);
            }

            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                Destroy(mr);
            }

            MeshFilter mf = go.GetComponent<MeshFilter>();
            if (mf != null)
            {
                Destroy(mf);
            }

            if (go.GetComponent<Light>() == null)
            {
                Destroy(go);
            }
        }

        private void AddMtvRBumperTails(
            Vector3 back,
            Vector3 ovalL,
            Vector3 ovalR,
            Vector3 markL,
            Vector3 markR,
            Vector3 stripL,
            Vector3 stripL2,
            Vector3 stripC,
            Vector3 stripR2,
            Vector3 stripR)
        {
            // Point and spot colours differ slightly in green.
            Color tailPoint = new Color(1f, 0.08f, 0.02f);
            Color tailSpot = new Color(1f, 0.06f, 0.02f);

            // Nine running lights (two oval points, two oval spots, three strip points, two
            // markers) and four brake lights follow, all forcing per-pixel rendering. The oval and
            // brake spots carry TailSpotPitchDown, so Update tilts them down.
            _tailLights.Add(CreateLight("TailOvalL", ovalL, LightType.Point, tailPoint, MtvRConfig.TailOvalIntensity, back, 0f, MtvRConfig.TailOvalRange, 0f, 0f, true));
            _tailLights.Add(CreateLight("TailOvalR", ovalR, LightType.Point, tailPoint, MtvRConfig.TailOvalIntensity, back, 0f, MtvRConfig.TailOvalRange, 0f, 0f, true));
            _tailLights.Add(CreateLight("TailSpotL", ovalL, LightType.Spot, tailSpot, 1.7f, back, MtvRConfig.TailOvalSpotAngle, MtvRConfig.TailOvalSpotRange, MtvRConfig.TailSpotPitchDown, 0f, true));
            _tailLights.Add(CreateLight("TailSpotR", ovalR, LightType.Spot, tailSpot, 1.7f, back, MtvRConfig.TailOvalSpotAngle, MtvRConfig.TailOvalSpotRange, MtvRConfig.TailSpotPitchDown, 0f, true));
            _tailLights.Add(CreateLight("TailStripL", stripL, LightType.Point, tailPoint, MtvRConfig.TailStripIntensity, back, 0f, MtvRConfig.TailStripRange, 0f, 0f, true));
            _tailLights.Add(CreateLight("TailStripC", stripC, LightType.Point, tailPoint, MtvRConfig.TailStripIntensity, back, 0f, MtvRConfig.TailStripRange, 0f, 0f, true));
            _tailLights.Add(CreateLight("TailStripR", stripR, LightType.Point, tailPoint, MtvRConfig.TailStripIntensity, back, 0f, MtvRConfig.TailStripRange, 0f, 0f, true));
            _tailLights.Add(CreateLight("TailMarkL", markL, LightType.Point, tailPoint, MtvRConfig.TailMarkerIntensity, back, 0f, MtvRConfig.TailMarkerRange, 0f, 0f, true));
            _tailLights.Add(CreateLight("TailMarkR", markR, LightType.Point, tailPoint, MtvRConfig.TailMarkerIntensity, back, 0f, MtvRConfig.TailMarkerRange, 0f, 0f, true));
            // Brake points and spots share the oval positions, so braking brightens the same spots
            // as the running ovals.
            _brakeLights.Add(CreateLight("BrakePointL", ovalL, LightType.Point, tailPoint, MtvRConfig.TailBrakePointIntensity, back, 0f, MtvRConfig.TailBrakePointRange, 0f, 0f, true));
            _brakeLights.Add(CreateLight("BrakePointR", ovalR, LightType.Point, tailPoint, MtvRConfig.TailBrakePointIntensity, back, 0f, MtvRConfig.TailBrakePointRange, 0f, 0f, true));
            _brakeLights.Add(CreateLight("BrakeL", ovalL, LightType.Spot, tailSpot, MtvRConfig.BrakeSpotIntensity, back, MtvRConfig.BrakeSpotAngle, MtvRConfig.BrakeSpotRange, MtvRConfig.TailSpotPitchDown, 0f, true));
            _brakeLights.Add(CreateLight("BrakeR", ovalR, LightType.Spot, tailSpot, MtvRConfig.BrakeSpotIntensity, back, MtvRConfig.BrakeSpotAngle, MtvRConfig.BrakeSpotRange, MtvRConfig.TailSpotPitchDown, 0f, true));
        }

        /// <summary>
        /// MTVR rear is a long bumper; tail lamps sit low on the rear bumper lip.
        /// </summary>
        private void PlaceMtvRTailOrigins(
            Vector3 fallbackMin,
            Vector3 fallbackMax,
            out Vector3 ovalL,
            out Vector3 ovalR,
            out Vector3 markL,
            out Vector3 markR,
            out Vector3 stripL,
            out Vector3 stripL2,
            out Vector3 stripC,
            out Vector3 stripR2,
            out Vector3 stripR)
        {
            // Box priority: body box, replaced by the rear-panel box if found, then replaced again
            // by the sampled bumper box if found.
            Vector3 min = fallbackMin;
            Vector3 max = fallbackMax;

            bool haveRear = TryGetMtvRRearLocal(out Vector3 rearMin, out Vector3 rearMax);
            if (haveRear)
            {
                min = rearMin;
                max = rearMax;
            }

            bool haveBumper = TrySampleMtvRBumperLocal(out Vector3 bumperMin, out Vector3 bumperMax);
            if (haveBumper)
            {
                min = bumperMin;
                max = bumperMax;
            }

            // Height fractions use the whole-body box even when a narrower box is chosen for x and
            // z. Example: body y 0..3 gives h 3, so the clamp floor below is 0.12 above the
            // bottom.
            float h = Mathf.Max(0.8f, fallbackMax.y - fallbackMin.y);
            float yFloor = fallbackMin.y + h * MtvRConfig.TailBumperHeightFrac;
            float yCap = fallbackMin.y + h * MtvRConfig.TailYMaxHullFrac;
            // Starts at the bumper fraction of body height; a found front axle replaces it with
            // hub height plus TailHeightAboveHub.
            float lampY = yFloor;
            if (TryGetFrontAxleLocal(
                    out float axleZ,
                    out float hubY,
                    out float halfTrack))
            {
                lampY = hubY + MtvRConfig.TailHeightAboveHub;
            }

            // A bumper-band height, when found, wins as long as it is not above yCap.
            if (haveBumper)
            {
                float bumperHeight = Mathf.Max(0.05f, bumperMax.y - bumperMin.y);
                float bumperBadgeY = bumperMin.y + bumperHeight * MtvRConfig.TailBumperHeightFrac;
                if (bumperBadgeY <= yCap)
                {
                    lampY = bumperBadgeY;
                }
            }

            // Final clamp: at least 4% of body height above the bottom and at most yCap.
            lampY = Mathf.Clamp(lampY, fallbackMin.y + h * 0.04f, yCap);

            float halfW = Mathf.Max(0.45f, (max.x - min.x) * 0.5f);
            float cx = (min.x + max.x) * 0.5f;
            float nudge = MtvRConfig.TailPastStern;
            // TailPastStern moves the lights behind the rearmost z of the chosen box.
            float tailZ = min.z - nudge;
            ovalL = AtLocal(cx - halfW * MtvRConfig.TailOvalTrackFrac, lampY, tailZ);
            ovalR = AtLocal(cx + halfW * MtvRConfig.TailOvalTrackFrac, lampY, tailZ);
            // Markers sit TailMarkerDrop lower than the ovals, at their own track fraction.
            float badgeY = lampY - MtvRConfig.TailMarkerDrop;
            markL = AtLocal(cx - halfW * MtvRConfig.TailMarkerTrackFrac, badgeY, tailZ);
            markR = AtLocal(cx + halfW * MtvRConfig.TailMarkerTrackFrac, badgeY, tailZ);
            float slotY = lampY;
            // Strip points at -1, -0.5, 0, 0.5 and 1 times slotHalf. With halfW 1.2 and a 0.5
            // fraction that is -0.6, -0.3, 0, 0.3 and 0.6 from the centre.
            float slotHalf = halfW * MtvRConfig.TailStripTrackFrac;
            stripL = AtLocal(cx - slotHalf, slotY, tailZ);
            stripL2 = AtLocal(cx - slotHalf * 0.5f, slotY, tailZ);
            stripC = AtLocal(cx, slotY, tailZ);
            stripR2 = AtLocal(cx + slotHalf * 0.5f, slotY, tailZ);
            stripR = AtLocal(cx + slotHalf, slotY, tailZ);

            Vector3 back = -_vehicle.forward;
            // A named tail transform behind the origin replaces the oval x and z, but its height
            // is forced back to lampY and it is moved past the stern.
            if (TrySnapMtvRNamedTail("taillight_l", "tail_l", "rear_light_l", ref ovalL))
            {
                ovalL = KeepMtvRBumperY(ovalL, lampY, back);
            }

            if (TrySnapMtvRNamedTail("taillight_r", "tail_r", "rear_light_r", ref ovalR))
            {
                ovalR = KeepMtvRBumperY(ovalR, lampY, back);
            }

            Vector3 ovalLocalDbg = _vehicle.InverseTransformPoint(ovalL);
            Plugin.Log.LogInfo(
                $"MTVR tails: id={_controller.VehicleId} rearMesh={haveRear} bumperVerts={haveBumper} " +
                $"size={max - min} ovalLocal={ovalLocalDbg} y={lampY:F2} yCap={yCap:F2} z={tailZ:F2} halfW={halfW:F2} " +
                $"nudge={nudge:F2} I={2f:F1} R={0.9f:F1}");
        }

        /// <summary>
        /// Replaces the local height with bumperY and adds TailPastStern along the given backward
        /// vector; the named point's x and z are kept.
        /// </summary>
        private Vector3 KeepMtvRBumperY(Vector3 world, float bumperY, Vector3 back)
        {
            Vector3 lp = _vehicle.InverseTransformPoint(world);
            lp.y = bumperY;
            return _vehicle.TransformPoint(lp) + back * MtvRConfig.TailPastStern;
        }

        /// <summary>
        /// Vehicle-local coordinates to a world position.
        /// </summary>
        private Vector3 AtLocal(float x, float y, float z)
        {
            return _vehicle.TransformPoint(new Vector3(x, y, z));
        }

        /// <summary>Rear panel bounds from hull/bumper/cargo renderers only (skips cab, glass, canvas).</summary>
        private bool TryGetMtvRRearLocal(out Vector3 localMin, out Vector3 localMax)
        {
            localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (_visualRoot == null)
            {
                return false;
            }

            // The body box gives the length used to decide which chassis parts count as rear.
            if (!TryGetVehicleLocalBodyBounds(_vehicle, _visualRoot, out Vector3 bMin, out Vector3 bMax))
            {
                return false;
            }

            // Chassis parts count as rear only when their centre lies in the rearmost 42% of the
            // body: body z -4..4 gives frontLo -0.64.
            float frontLo = bMin.z + (bMax.z - bMin.z) * 0.42f;
            bool any = false;

            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string rn = r.name.ToLowerInvariant();
                // Name exclusions remove wheels, glass, soft covers, the cab and armour before any
                // rear test.
                if (rn.Contains("wheel") || rn.Contains("tire") || rn.Contains("window") || rn.Contains("glass")
                    || rn.Contains("tent") || rn.Contains("canvas") || rn.Contains("tarp") || rn.Contains("cover")
                    || rn.Contains("cab") || rn.Contains("armor"))
                {
                    continue;
                }

                bool isRear = IsMtvRRearRenderer(r);
                if (!isRear && RendererHasMat(r, "mtvr-chassis", "chassis"))
                {
                    float rearZ = _vehicle.InverseTransformPoint(r.bounds.center).z;
                    if (rearZ > frontLo)
                    {
                        continue;
                    }

                    isRear = true;
                }

                if (!isRear)
                {
                    continue;
                }

                Vector3 rMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 rMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                bool rAny = false;
                EncapsulateRendererMeshLocal(_vehicle, r, ref rMin, ref rMax, ref rAny);
                if (rAny)
                {
                    // Parts taller than 1.55 are left out of the box.
                    float rh = rMax.y - rMin.y;
                    if (rh > 1.55f)
                    {
                        continue;
                    }

                    localMin = Vector3.Min(localMin, rMin);
                    localMax = Vector3.Max(localMax, rMax);
                    any = true;
                }
            }

            // Needs more than 0.6 of width across.
            return any && (localMax.x - localMin.x) > 0.6f;
        }

        /// <summary>
        /// Substring match on lowercased material names first, then on the renderer's own name;
        /// null slots are skipped. Needles must be lowercase to match.
        /// </summary>
        private static bool RendererHasMat(Renderer r, params string[] needles)
        {
            if (r == null || needles == null)
            {
                return false;
            }

            Material[] mats = r.sharedMaterials;
            if (mats != null)
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }

                    string mn = mats[i].name.ToLowerInvariant();
                    for (int j = 0; j < needles.Length; j++)
                    {
                        if (mn.Contains(needles[j]))
                        {
                            return true;
                        }
                    }
                }
            }

            string rn = r.name.ToLowerInvariant();
            for (int j = 0; j < needles.Length; j++)
            {
                if (rn.Contains(needles[j]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rear by renderer name (rear, bumper, tailgate, taillight) or by any material whose name
        /// contains 'mtvr-rear'. Null gives false.
        /// </summary>
        private static bool IsMtvRRearRenderer(Renderer r)
        {
            if (r == null)
            {
                return false;
            }

            string rn = r.name.ToLowerInvariant();
            if (rn.Contains("rear") || rn.Contains("bumper") || rn.Contains("tailgate") || rn.Contains("taillight"))
            {
                return true;
            }

            return RendererHasMat(r, "mtvr-rear");
        }

        /// <summary>Bumper bounds from the lowest band of rear mesh verts near the rear face.</summary>
        private bool TrySampleMtvRBumperLocal(out Vector3 localMin, out Vector3 localMax)
        {
            localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (_visualRoot == null)
            {
                return false;
            }

            // Rearmost local z across all sampled vertices; stays MaxValue when nothing could be
            // read.
            float rearZ = float.MaxValue;
            var samples = new List<Vector3>(256);
            bool anyBounds = false;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                // Short-circuit: rear renderers are sampled vertex by vertex, and only those whose
                // mesh cannot be read add their bounds box instead.
                if (IsMtvRRearRenderer(r) && !TryCollectMeshLocals(r, samples, ref rearZ))
                {
                    EncapsulateRendererMeshLocal(_vehicle, r, ref localMin, ref localMax, ref anyBounds);
                }
            }

            // With at least eight vertex samples, the bounds boxes are discarded and the result
            // comes only from the vertex band.
            if (samples.Count >= 8)
            {
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                for (int i = 0; i < samples.Count; i++)
                {
                    // Only vertices within 0.16 of the rearmost z count as the rear face.
                    if (samples[i].z > rearZ + 0.16f)
                    {
                        continue;
                    }

                    minY = Mathf.Min(minY, samples[i].y);
                    maxY = Mathf.Max(maxY, samples[i].y);
                }

                if (maxY <= minY)
                {
                    return false;
                }

                // Band height is the larger of 0.18 and 8% of the face height. Example: face y
                // 0.3..1.5 → 8% is 0.096, so the band is 0.3..0.48.
                float yCut = minY + Mathf.Max(0.18f, (maxY - minY) * 0.08f);
                bool any = false;
                localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                for (int i = 0; i < samples.Count; i++)
                {
                    Vector3 lp = samples[i];
                    if (lp.z > rearZ + 0.16f || lp.y > yCut)
                    {
                        continue;
                    }

                    localMin = Vector3.Min(localMin, lp);
                    localMax = Vector3.Max(localMax, lp);
                    any = true;
                }

                // The band must span more than 0.5 across.
                return any && localMax.x - localMin.x > 0.5f;
            }

            if (!anyBounds || localMax.x - localMin.x <= 0.5f)
            {
                return false;
            }

            // Bounds fallback: a box taller than 0.55 is cut to its bottom 0.32.
            if (localMax.y - localMin.y > 0.55f)
            {
                localMax.y = localMin.y + 0.32f;
            }

            return true;
        }

        /// <summary>Samples a renderer's mesh verts (skinned or static) in vehicle space and tracks the rearmost Z.</summary>
        private bool TryCollectMeshLocals(
            Renderer r,
            List<Vector3> samples,
            ref float rearZ)
        {
            Mesh mesh = null;
            Transform meshIn = r.transform;
            // For skinned renderers the shared mesh gives the unskinned, bind-pose vertices.
            if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null)
            {
                mesh = skin.sharedMesh;
                meshIn = skin.transform;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    mesh = mf.sharedMesh;
                    meshIn = mf.transform;
                }
            }

            // Meshes without CPU read access cannot be sampled; the caller then uses bounds
            // instead.
            if (mesh == null || !mesh.isReadable)
            {
                return false;
            }

            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length == 0)
            {
                return false;
            }

            // Large meshes are thinned to roughly 1200 samples: 6000 vertices gives stride 5,
            // while up to 2500 every vertex is used.
            int stride = verts.Length > 2500 ? verts.Length / 1200 : 1;
            for (int i = 0; i < verts.Length; i += stride)
            {
                // Vertex → mesh transform → world → vehicle-local.
                Vector3 lp = _vehicle.InverseTransformPoint(meshIn.TransformPoint(verts[i]));
                samples.Add(lp);
                if (lp.z < rearZ)
                {
                    rearZ = lp.z;
                }
            }

            return true;
        }

        /// <summary>
        /// Tries the three names under the visual root before the vehicle. A match is accepted only
        /// behind the vehicle origin (local z &lt; 0); otherwise worldPos is left untouched.
        /// </summary>
        private bool TrySnapMtvRNamedTail(string exactA, string exactB, string exactC, ref Vector3 worldPos)
        {
            Transform t =
                FindExactTransform(_visualRoot, exactA) ??
                FindExactTransform(_visualRoot, exactB) ??
                FindExactTransform(_visualRoot, exactC) ??
                FindExactTransform(_vehicle, exactA) ??
                FindExactTransform(_vehicle, exactB) ??
                FindExactTransform(_vehicle, exactC);
            if (t == null)
            {
                return false;
            }

            Vector3 lp = _vehicle.InverseTransformPoint(t.position);
            if (lp.z >= 0f)
            {
                return false;
            }

            worldPos = t.position;
            return true;
        }

        /// <summary>
        /// The incoming head positions are not read. Lateral spread comes from the cab box, or from
        /// the body box narrowed by HeadlightCabWidthFrac, while height and depth come from the
        /// same box unless a lens pair is found.
        /// </summary>
        private void PlaceMtvRHeadOrigins(
            Vector3 fallbackMin,
            Vector3 fallbackMax,
            ref Vector3 headL,
            ref Vector3 headR)
        {
            Vector3 min = fallbackMin;
            Vector3 max = fallbackMax;
            bool haveCab = TryGetMtvRCabLocal(out Vector3 cabMin, out Vector3 cabMax);
            if (haveCab)
            {
                min = cabMin;
                max = cabMax;
            }

            float h = Mathf.Max(0.6f, max.y - min.y);
            float trackHalf = Mathf.Max(0.45f, (max.x - min.x) * 0.5f);
            if (!haveCab)
            {
                trackHalf *= MtvRConfig.HeadlightCabWidthFrac;
            }

            float cx = (min.x + max.x) * 0.5f;
            float y = min.y + h * MtvRConfig.HeadlightHeightFrac;
            float spread = trackHalf * MtvRConfig.HeadlightTrackFrac;
            float nudge = MtvRConfig.HeadlightPastNose;
            float foreZ = max.z + nudge;

            // A lens pair moves the centre, height and front plane onto the lenses but keeps the
            // box-based spread.
            if (TryFindMtvRLensPair(out Vector3 left, out Vector3 right))
            {
                Vector3 ll = _vehicle.InverseTransformPoint(left);
                Vector3 lr = _vehicle.InverseTransformPoint(right);
                cx = (ll.x + lr.x) * 0.5f;
                y = (ll.y + lr.y) * 0.5f;
                foreZ = Mathf.Max(ll.z, lr.z) + nudge;
                Plugin.Log.LogInfo("MTVR heads: lens YZ, cab track");
            }

            headL = _vehicle.TransformPoint(new Vector3(cx - spread, y, foreZ));
            headR = _vehicle.TransformPoint(new Vector3(cx + spread, y, foreZ));
        }

        /// <summary>Cab bounds in vehicle space (skips wheels and glass).</summary>
        private bool TryGetMtvRCabLocal(out Vector3 localMin, out Vector3 localMax)
        {
            localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            localMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (_visualRoot == null)
            {
                return false;
            }

            bool any = false;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string rn = r.name.ToLowerInvariant();
                // Only the first shared material is checked.
                string mn = r.sharedMaterial != null ? r.sharedMaterial.name.ToLowerInvariant() : "";
                if (!(rn.Contains("cab") || mn.Contains("mtvr-cab") || mn.Contains("cab")))
                {
                    continue;
                }

                if (rn.Contains("wheel") || rn.Contains("tire") || rn.Contains("window") || rn.Contains("glass"))
                {
                    continue;
                }

                EncapsulateWorldBoundsLocal(_vehicle, r.bounds, ref localMin, ref localMax, ref any);
            }

            // Must be longer than 0.8 along z.
            return any && (localMax.z - localMin.z) > 0.8f;
        }

        /// <summary>
        /// Takes the leftmost and rightmost lens centres by vehicle x; needs at least two
        /// candidates and more than 0.35 between them. Candidates in between are ignored.
        /// </summary>
        private bool TryFindMtvRLensPair(out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            var candidates = new List<Vector3>();
            foreach (Renderer r in EnumerateMtvRLensRenderers())
            {
                candidates.Add(r.bounds.center);
            }

            if (candidates.Count < 2)
            {
                return false;
            }

            candidates.Sort((a, b) =>
            {
                Vector3 la = _vehicle.InverseTransformPoint(a);
                Vector3 lb = _vehicle.InverseTransformPoint(b);
                return la.x.CompareTo(lb.x);
            });

            left = candidates[0];
            right = candidates[candidates.Count - 1];
            float dx = Mathf.Abs(_vehicle.InverseTransformPoint(right).x - _vehicle.InverseTransformPoint(left).x);
            return dx > 0.35f;
        }

        /// <summary>
        /// Lazy iterator: the body box and renderer scan run again each time it is enumerated.
        /// Yields small front renderers (largest side ≤ 0.55) with lamp-like renderer or
        /// first-material names, excluding named windshields.
        /// </summary>
        private IEnumerable<Renderer> EnumerateMtvRLensRenderers()
        {
            if (_visualRoot == null || !TryGetVehicleLocalBodyBounds(_vehicle, _visualRoot, out Vector3 bMin, out Vector3 bMax))
            {
                yield break;
            }

            // Front cut at 62% of body length from the rear: body z -3..5 gives 1.96, so only
            // centres at or ahead of that pass.
            float frontCut = bMin.z + (bMax.z - bMin.z) * 0.62f;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string n = r.name.ToLowerInvariant();
                if (n.Contains("windshield") || n.Contains("windscreen") || n.Contains("steklo"))
                {
                    continue;
                }

                Vector3 size = r.bounds.size;
                float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (biggest > 0.55f)
                {
                    continue;
                }

                Vector3 lp = _vehicle.InverseTransformPoint(r.bounds.center);
                if (lp.z < frontCut)
                {
                    continue;
                }

                string mn = r.sharedMaterial != null ? r.sharedMaterial.name.ToLowerInvariant() : "";
                bool nameHint = n.Contains("light") || n.Contains("lamp") || n.Contains("lens")
                    || n.Contains("fary") || n.Contains("glass");
                bool matHint = mn.Contains("window") || mn.Contains("glass") || mn.Contains("lamp") || mn.Contains("light");
                if (nameHint || matHint)
                {
                    yield return r;
                }
            }
        }

        /// <summary>
        /// Same outer-pair pick as the MtvR lens search, with caller limits: maxBiggest caps
        /// renderer size and minTrack sets the required x separation.
        /// </summary>
        private bool TryFindSmallRendererPair(
            bool front,
            float maxBiggest,
            float minTrack,
            out Vector3 left,
            out Vector3 right)
        {
            left = right = Vector3.zero;
            var candidates = new List<Vector3>();
            foreach (Renderer r in EnumerateSmallLampRenderers(front, maxBiggest))
            {
                candidates.Add(r.bounds.center);
            }

            if (candidates.Count < 2)
            {
                return false;
            }

            candidates.Sort((a, b) =>
            {
                Vector3 la = _vehicle.InverseTransformPoint(a);
                Vector3 lb = _vehicle.InverseTransformPoint(b);
                return la.x.CompareTo(lb.x);
            });

            left = candidates[0];
            right = candidates[candidates.Count - 1];
            float dx = Mathf.Abs(_vehicle.InverseTransformPoint(right).x - _vehicle.InverseTransformPoint(left).x);
            return dx > minTrack;
        }

        /// <summary>
        /// front selects centres in the forward 38% of the body (z ≥ the 62% point), otherwise the
        /// rearmost 38% (z ≤ the 38% point). Renderers under 0.04 or above maxBiggest are rejected.
        /// </summary>
        private IEnumerable<Renderer> EnumerateSmallLampRenderers(bool front, float maxBiggest)
        {
            if (_visualRoot == null || !TryGetVehicleLocalBodyBounds(_vehicle, _visualRoot, out Vector3 bMin, out Vector3 bMax))
            {
                yield break;
            }

            float len = bMax.z - bMin.z;
            float zCut = bMin.z + len * (front ? 0.62f : 0.38f);
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                string n = r.name.ToLowerInvariant();
                if (n.Contains("windshield") || n.Contains("windscreen") || n.Contains("steklo")
                    || n.Contains("window glass") || n.Contains("interior"))
                {
                    continue;
                }

                Vector3 size = r.bounds.size;
                float biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                if (biggest > maxBiggest || biggest < 0.04f)
                {
                    continue;
                }

                Vector3 lp = _vehicle.InverseTransformPoint(r.bounds.center);
                if (front && lp.z < zCut)
                {
                    continue;
                }

                if (!front && lp.z > zCut)
                {
                    continue;
                }

                string mn = r.sharedMaterial != null ? r.sharedMaterial.name.ToLowerInvariant() : "";
                bool nameHint = n.Contains("light") || n.Contains("lamp") || n.Contains("lens")
                    || n.Contains("fary") || n.Contains("glass") || n.Contains("signal") || n.Contains("marker");
                bool matHint = mn.Contains("window") || mn.Contains("glass") || mn.Contains("lamp") || mn.Contains("light");
                if (nameHint || matHint)
                {
                    yield return r;
                }
            }
        }

        /// <summary>
        /// Replaces each material on the given renderers with an emissive Standard copy, or one on
        /// the original shader when Standard is not found, and registers it with the on colour.
        /// Must run after CollectLampEmissions, which would otherwise clear these entries.
        /// </summary>
        private void PromoteSmallLampLenses(IEnumerable<Renderer> renderers, Color on)
        {
            int n = 0;
            var seen = new HashSet<int>();
            foreach (Renderer r in renderers)
            {
                if (r == null)
                {
                    continue;
                }

                // materials returns instanced copies; the edited array is assigned back at the end
                // of each renderer.
                Material[] mats = r.materials;
                if (mats == null)
                {
                    continue;
                }

                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null)
                    {
                        continue;
                    }

                    // A repeated instance id is skipped, leaving that slot with its existing
                    // material.
                    int id = m.GetInstanceID();
                    if (!seen.Add(id))
                    {
                        continue;
                    }

                    var clone = new Material(Shader.Find("Standard") ?? m.shader)
                    {
                        name = m.name + "_lens",
                    };
                    if (m.HasProperty("_MainTex") && clone.HasProperty("_MainTex"))
                    {
                        clone.SetTexture("_MainTex", m.GetTexture("_MainTex"));
                    }

                    if (m.HasProperty("_Color") && clone.HasProperty("_Color"))
                    {
                        clone.SetColor("_Color", m.GetColor("_Color"));
                    }

                    clone.EnableKeyword("_EMISSION");
                    MaterialShaderFixer.SetupEmission(
                        clone,
                        clone.HasProperty("_MainTex") ? clone.GetTexture("_MainTex") : null,
                        Color.black);

                    mats[i] = clone;
                    _lampEmissions.Add(new LampEmission(clone, on));
                    n++;
                }

                // Writes the replaced slots back to the renderer.
                r.materials = mats;
            }

            if (n > 0)
            {
                Plugin.Log.LogInfo($"Lens emission on {n} materials");
            }
        }

        /// <summary>
        /// Generic placement from the body box: heads 4% of half length inside the front, tails 6%
        /// of half length behind the rear, at ±30% of half width about x = 0. Example: box x -1..1,
        /// y 0..2, z -2..2 gives heads (±0.3, 0.76, 1.92) and tails (±0.3, 0.70, -2.12).
        /// </summary>
        private void PlaceLampsOnLocalBounds(
            Vector3 localMin,
            Vector3 localMax,
            out Vector3 headL,
            out Vector3 headR,
            out Vector3 tailL,
            out Vector3 tailR)
        {
            float halfLen = (localMax.z - localMin.z) * 0.5f;
            float halfW = (localMax.x - localMin.x) * 0.5f;
            float inset = halfLen * 0.04f;
            float frontZ = localMax.z - inset;
            float rearZ = localMin.z - halfLen * 0.06f;
            float lateral = halfW * 0.30f;
            float lampY = localMin.y + (localMax.y - localMin.y) * 0.38f;
            float tailY = lampY - (localMax.y - localMin.y) * 0.03f;

            headL = _vehicle.TransformPoint(new Vector3(-lateral, lampY, frontZ));
            headR = _vehicle.TransformPoint(new Vector3(lateral, lampY, frontZ));
            tailL = _vehicle.TransformPoint(new Vector3(-lateral, tailY, rearZ));
            tailR = _vehicle.TransformPoint(new Vector3(lateral, tailY, rearZ));
        }

        /// <summary>
        /// Housings are the lens faces and heads the beam origins ahead of them. Object_11's mesh
        /// box sets them when present; otherwise the front-axle geometry does.
        /// </summary>
        private void PlaceLavAdHeadOrigins(
            out Vector3 headL,
            out Vector3 headR,
            out Vector3 housingL,
            out Vector3 housingR)
        {
            // Placeholder for all four outputs until one of the paths below assigns measured
            // positions.
            headL = headR = housingL = housingR = _vehicle.position + _vehicle.forward * 2f + _vehicle.up;
            float axleZ = 1.6f;
            float hubY = 0.45f;
            float halfTrack = 0.95f;
            TryGetFrontAxleLocal(out axleZ, out hubY, out halfTrack);

            Transform bowlT = FindExactTransform(_visualRoot, "Object_11")
                ?? FindExactTransform(_vehicle, "Object_11");
            MeshFilter bowlMf = bowlT != null
                ? bowlT.GetComponentInChildren<MeshFilter>()
                : null;
            if (bowlMf != null && bowlMf.sharedMesh != null
                && TryMeshLocalExtents(bowlMf, _vehicle, out Vector3 bowlMin, out Vector3 bowlMax))
            {
                float housingY = (bowlMin.y + bowlMax.y) * 0.5f;
                float housingZ = (bowlMin.z + bowlMax.z) * 0.5f;
                // Half of Object_11's width times HeadlightTrackFraction: width 1.8 with a
                // fraction of 0.8 gives ±0.72 about its centre.
                float halfSpan = (bowlMax.x - bowlMin.x) * 0.5f * LavAdConfig.HeadlightTrackFraction;
                float cx = (bowlMin.x + bowlMax.x) * 0.5f;
                // Housings sit 0.02 behind the measured point; heads move forward from them by
                // HeadlightBeamStartForward.
                housingL = _vehicle.TransformPoint(new Vector3(cx - halfSpan, housingY, housingZ)) - _vehicle.forward * 0.02f;
                housingR = _vehicle.TransformPoint(new Vector3(cx + halfSpan, housingY, housingZ)) - _vehicle.forward * 0.02f;
                headL = housingL + _vehicle.forward * LavAdConfig.HeadlightBeamStartForward;
                headR = housingR + _vehicle.forward * LavAdConfig.HeadlightBeamStartForward;
                AttachLavAdMirrors(housingL, housingR);
                Plugin.Log.LogInfo($"LAV-AD heads in Object_11 bowls x=±{halfSpan:F2} y={housingY:F2} z={housingZ:F2}");
                return;
            }

            float housingYFb = hubY + LavAdConfig.HeadlightHeightAboveHub;
            float housingZFb = axleZ + LavAdConfig.HeadlightBumperPastFrontAxle;
            // Fallback puts housings at 72% of the front half track.
            float housingX = halfTrack * 0.72f;
            housingL = _vehicle.TransformPoint(new Vector3(-housingX, housingYFb, housingZFb)) - _vehicle.forward * 0.02f;
            housingR = _vehicle.TransformPoint(new Vector3(housingX, housingYFb, housingZFb)) - _vehicle.forward * 0.02f;
            headL = housingL + _vehicle.forward * LavAdConfig.HeadlightBeamStartForward;
            headR = housingR + _vehicle.forward * LavAdConfig.HeadlightBeamStartForward;
            AttachLavAdMirrors(housingL, housingR);
            Plugin.Log.LogWarning("LAV-AD: Object_11 missing — heads from axle + mirrors.");
        }

        /// <summary>
        /// Returns without adding discs for LavAd ids; the other callers (the M1A2/tracked and M3A3
        /// placements) get one disc at each housing.
        /// </summary>
        private void AttachLavAdMirrors(Vector3 housingL, Vector3 housingR)
        {
            if (LavAdConfig.IsLavAd(_controller.VehicleId))
            {
                return;
            }

            Vector3 fwd = _vehicle.forward;
            MakeLavAdMirror("HeadMirrorL", housingL, fwd);
            MakeLavAdMirror("HeadMirrorR", housingR, fwd);
        }

        /// <summary>
        /// Diameter from M3A3Config for M3A3 ids and 0.15 otherwise; the disc sits 0.012 behind the
        /// housing.
        /// </summary>
        private void MakeLavAdMirror(string name, Vector3 housing, Vector3 fwd)
        {
            float diameter = M3A3Config.IsM3A3(_controller.VehicleId) ? M3A3Config.HeadLensSize : 0.15f;
            MakeArmorLens(name, housing - fwd * 0.012f, fwd, diameter, false);
        }

        /// <summary>
        /// Creates a thin cylinder child of the vehicle, keeping its world pose, with its axis
        /// along facing. It gets a Sprites/Default material at alpha 0 and its renderer starts off.
        /// </summary>
        private void MakeArmorLens(string name, Vector3 pos, Vector3 facing, float diameter, bool tail)
        {
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(disc.GetComponent<Collider>());
            disc.name = name;
            disc.transform.SetParent(_vehicle, true);
            disc.transform.position = pos;
            // LookRotation points local z along facing; the 90° turn about x then brings the
            // cylinder's local y axis onto it.
            disc.transform.rotation = Quaternion.LookRotation(facing, _vehicle.up) * Quaternion.Euler(90f, 0f, 0f);
            // Unity's cylinder primitive is 2 tall and 1 wide, so this gives the given diameter
            // and a thickness of 0.012.
            disc.transform.localScale = new Vector3(diameter, 0.006f, diameter);

            Renderer rend = disc.GetComponent<Renderer>();
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            Color lit = tail ? new Color(1f, 0.1f, 0.05f, 0.55f) : new Color(1f, 0.97f, 0.86f, 0.55f);
            Color dark = new Color(lit.r, lit.g, lit.b, 0f);
            Shader shader = Shader.Find("Sprites/Default");
            // Without the shader the disc is destroyed rather than kept with the default material.
            if (shader == null)
            {
                Destroy(disc);
                return;
            }

            // Queue 3050 places it in the transparent range, after ordinary transparent geometry
            // at 3000.
            var mat = new Material(shader)
            {
                name = tail ? "armor_tail_lens" : "armor_head_lens",
                color = dark,
                renderQueue = 3050,
            };
            rend.sharedMaterial = mat;
            rend.enabled = false;
        }

        /// <summary>
        /// Union of enabled renderers under the visual root (or the vehicle when there is none),
        /// skipping names starting with 'lavad_wheel'. Succeeds when the box has positive length.
        /// </summary>
        private bool TryVisualLocalExtents(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Transform root = _visualRoot != null ? _visualRoot : _vehicle;
            if (root == null)
            {
                return false;
            }

            bool any = false;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || r.name.StartsWith("lavad_wheel", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!TryLocalExtents(r, _vehicle, out Vector3 rMin, out Vector3 rMax))
                {
                    continue;
                }

                // The first box seeds the result, so the sentinels never mix with real values.
                if (!any)
                {
                    min = rMin;
                    max = rMax;
                    any = true;
                }
                else
                {
                    min = Vector3.Min(min, rMin);
                    max = Vector3.Max(max, rMax);
                }
            }

            return any && max.z > min.z;
        }

        /// <summary>
        /// Uses the first entry of M3A3Config.FrontLampObjects that has a renderer. Its box must be
        /// wider than 0.8 to be used; otherwise the front axle and hull front set the heads.
        /// </summary>
        private void PlaceBradleyHeadOrigins(
            Vector3 localMax,
            out Vector3 headL,
            out Vector3 headR,
            out Vector3 housingL,
            out Vector3 housingR)
        {
            Vector3 fwd = _vehicle.forward;
            Vector3 lampMin = Vector3.zero;
            Vector3 lampMax = Vector3.zero;
            bool haveLamps = false;
            foreach (string lampName in M3A3Config.FrontLampObjects)
            {
                Transform lamp = FindExactTransform(_visualRoot, lampName) ?? FindExactTransform(_vehicle, lampName);
                Renderer rd = lamp != null ? lamp.GetComponentInChildren<Renderer>(true) : null;
                if (rd != null && TryLocalExtents(rd, _vehicle, out lampMin, out lampMax))
                {
                    haveLamps = true;
                    break;
                }
            }

            float centerX;
            float headY;
            float headZ;
            float spread;
            if (haveLamps && lampMax.x - lampMin.x > 0.8f)
            {
                centerX = (lampMin.x + lampMax.x) * 0.5f;
                spread = (lampMax.x - lampMin.x) * 0.5f * M3A3Config.HeadlightTrackFraction;
                headY = (lampMin.y + lampMax.y) * 0.5f;
                headZ = lampMax.z;
                Plugin.Log.LogInfo($"M3A3 heads in lamp bar x=+-{spread:F2} y={headY:F2} z={headZ:F2}");
            }
            else
            {
                TryGetFrontAxleLocal(out float axleZ, out float hubY, out float halfTrack);
                centerX = 0f;
                // Fallback spread is 82% of half track, at least 0.6, about x = 0; heads sit 0.25
                // behind the hull front.
                spread = Mathf.Max(0.6f, halfTrack * 0.82f);
                headY = hubY + M3A3Config.HeadlightHeightAboveHub;
                headZ = localMax.z - 0.25f;
                Plugin.Log.LogWarning("M3A3: lamp bar mesh missing - heads from hull front.");
            }

            housingL = _vehicle.TransformPoint(new Vector3(centerX - spread, headY, headZ));
            housingR = _vehicle.TransformPoint(new Vector3(centerX + spread, headY, headZ));
            headL = housingL + fwd * M3A3Config.HeadlightBeamStartForward;
            headR = housingR + fwd * M3A3Config.HeadlightBeamStartForward;
            // Discs sit 0.02 ahead of the housings.
            AttachLavAdMirrors(housingL + fwd * 0.02f, housingR + fwd * 0.02f);
        }

        /// <summary>
        /// Prefers the union of the hull collider objects from ArmorHullColliders.TryUnion over the
        /// body box. Tails go 0.05 behind the rear face at TailSideFrac of half width and
        /// TailHeightFrac of height.
        /// </summary>
        private void PlaceBradleyTailOrigins(
            Vector3 localMin,
            Vector3 localMax,
            out Vector3 tailL,
            out Vector3 tailR)
        {
            Vector3 armMin = localMin;
            Vector3 armMax = localMax;
            if (ArmorHullColliders.TryUnion(_vehicle, _visualRoot, M3A3Config.HullColliderObjects, out Vector3 hullMin, out Vector3 hullMax))
            {
                armMin = hullMin;
                armMax = hullMax;
            }

            float cx = (armMin.x + armMax.x) * 0.5f;
            float halfTrack = (armMax.x - armMin.x) * 0.5f;
            float outerX = halfTrack * M3A3Config.TailSideFrac;
            float tailY = Mathf.Lerp(armMin.y, armMax.y, M3A3Config.TailHeightFrac);
            float tailZ = armMin.z - 0.05f;
            tailL = _vehicle.TransformPoint(new Vector3(cx - outerX, tailY, tailZ));
            tailR = _vehicle.TransformPoint(new Vector3(cx + outerX, tailY, tailZ));
            Plugin.Log.LogInfo($"M3A3 tails x=+-{outerX:F2} y={tailY:F2} z={tailZ:F2}");
        }

        /// <summary>
        /// Object_28's box sets tail height (its centre plus 0.18), depth (0.06 behind its rear)
        /// and spread. The fallback uses 42% of body height and 28% of body width, at least 0.55.
        /// </summary>
        private void PlaceLavAdTailOrigins(
            Vector3 localMin,
            Vector3 localMax,
            ref Vector3 tailL,
            ref Vector3 tailR)
        {
            Transform tailT = FindExactTransform(_visualRoot, "Object_28")
                ?? FindExactTransform(_vehicle, "Object_28");
            Renderer rend = tailT != null ? tailT.GetComponentInChildren<Renderer>() : null;
            if (rend != null && TryLocalExtents(rend, _vehicle, out Vector3 tMin, out Vector3 tMax))
            {
                float centerY = (tMin.y + tMax.y) * 0.5f + 0.18f;
                float tailZ = tMin.z - 0.06f;
                // 55% of the width as a half spread: a 2.0-wide object puts each tail 0.1 outside
                // its sides.
                float halfTrack = Mathf.Max(0.45f, (tMax.x - tMin.x) * 0.55f);
                float cx = (tMin.x + tMax.x) * 0.5f;
                tailL = _vehicle.TransformPoint(new Vector3(cx - halfTrack, centerY, tailZ));
                tailR = _vehicle.TransformPoint(new Vector3(cx + halfTrack, centerY, tailZ));
                return;
            }

            float fallbackY = localMin.y + (localMax.y - localMin.y) * 0.42f;
            float fbHalf = Mathf.Max(0.55f, (localMax.x - localMin.x) * 0.28f);
            float fbCx = (localMin.x + localMax.x) * 0.5f;
            tailL = _vehicle.TransformPoint(new Vector3(fbCx - fbHalf, fallbackY, localMin.z - 0.05f));
            tailR = _vehicle.TransformPoint(new Vector3(fbCx + fbHalf, fallbackY, localMin.z - 0.05f));
        }

        /// <summary>
        /// World bounds of the renderer taken into vehicle space through all eight corners. False
        /// for a null renderer or zero width.
        /// </summary>
        private static bool TryLocalExtents(Renderer rend, Transform vehicle, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (rend == null)
            {
                return false;
            }

            Bounds b = rend.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
                Vector3 lc = vehicle.InverseTransformPoint(corner);
                min = Vector3.Min(min, lc);
                max = Vector3.Max(max, lc);
            }

            return max.x > min.x;
        }

        /// <summary>
        /// Mesh bounds through the filter's transform into vehicle space, which follows the mesh
        /// orientation instead of a world-aligned box.
        /// </summary>
        private static bool TryMeshLocalExtents(MeshFilter mf, Transform vehicle, out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            if (mf == null || mf.sharedMesh == null)
            {
                return false;
            }

            Bounds b = mf.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
                Vector3 lc = vehicle.InverseTransformPoint(mf.transform.TransformPoint(corner));
                min = Vector3.Min(min, lc);
                max = Vector3.Max(max, lc);
            }

            return max.x > min.x;
        }

        /// <summary>
        /// Body box estimated from the wheels, then overridden by a found lamp pair. Housings sit
        /// 0.042 behind the beam origins at their own spread and anchor the glows and front
        /// markers.
        /// </summary>
        private void PlaceCougarHeadOrigins(
            Vector3 fallbackMin,
            Vector3 fallbackMax,
            out Vector3 headL,
            out Vector3 headR,
            out Vector3 housingL,
            out Vector3 housingR)
        {
            GetCougarHullLocal(fallbackMin, fallbackMax, out Vector3 hullMin, out Vector3 hullMax);
            float h = Mathf.Max(0.8f, hullMax.y - hullMin.y);
            // Half width is at least 0.55, then scaled by HeadlightNoseWidthFrac.
            float halfTrack = Mathf.Max(0.55f, (hullMax.x - hullMin.x) * 0.5f) * CougarConfig.HeadlightNoseWidthFrac;
            float cx = (hullMin.x + hullMax.x) * 0.5f;
            float y = hullMin.y + h * CougarConfig.HeadlightHeightFrac;
            float z = hullMax.z + CougarConfig.HeadlightPastNose;

            float spread = halfTrack * CougarConfig.HeadlightTrackFrac;
            float housingSpread = halfTrack * CougarConfig.HeadlightHousingTrackFrac;
            string source = "hull";
            if (TryFindCougarHeadPair(out Vector3 left, out Vector3 right))
            {
                Vector3 ll = _vehicle.InverseTransformPoint(left);
                Vector3 lr = _vehicle.InverseTransformPoint(right);
                cx = (ll.x + lr.x) * 0.5f;
                y = (ll.y + lr.y) * 0.5f;
                z = Mathf.Max(ll.z, lr.z) + CougarConfig.HeadlightPastNose;
                float beamBase = Mathf.Abs(ll.x - cx);
                // A lamp pair can only widen the spread, to at least 92% of the lamp
                // half-distance: lamps at x ±0.7 give at least ±0.644.
                spread = Mathf.Max(spread, beamBase * 0.92f);
                housingSpread = Mathf.Max(housingSpread, beamBase * 0.92f);
                source = "lens";
            }

            headL = _vehicle.TransformPoint(new Vector3(cx - spread, y, z));
            headR = _vehicle.TransformPoint(new Vector3(cx + spread, y, z));
            housingL = _vehicle.TransformPoint(new Vector3(cx - housingSpread, y, z - 0.042f));
            housingR = _vehicle.TransformPoint(new Vector3(cx + housingSpread, y, z - 0.042f));
            Vector3 headLocalDbg = _vehicle.InverseTransformPoint(headL);
            Plugin.Log.LogInfo(
                $"Cougar heads: source={source} hull={hullMax - hullMin} beamX={spread:F2} localL={headLocalDbg}");
        }

        /// <summary>
        /// Starts from the body box. With a front axle it rebuilds width from track, height from
        /// hub level and the front face from wheel spread; without one the body box is returned
        /// unchanged.
        /// </summary>
        private void GetCougarHullLocal(Vector3 fallbackMin, Vector3 fallbackMax, out Vector3 min, out Vector3 max)
        {
            min = fallbackMin;
            max = fallbackMax;
            if (!TryGetFrontAxleLocal(out float axleZ, out float hubY, out float halfTrack))
            {
                return;
            }

            float wideHalf = halfTrack * CougarConfig.BodyWidthFromTrack;
            float cx = (min.x + max.x) * 0.5f;
            min.x = cx - wideHalf;
            max.x = cx + wideHalf;
            // The vertical span starts 0.25 below hub height and is CabinColliderHeight tall.
            min.y = hubY - 0.25f;
            max.y = hubY - 0.25f + CougarConfig.CabinColliderHeight;

            float minWz = float.MaxValue;
            float maxWz = float.MinValue;
            WheelCollider[] wheels = _vehicle.GetComponentsInChildren<WheelCollider>(true);
            if (wheels != null)
            {
                for (int i = 0; i < wheels.Length; i++)
                {
                    WheelCollider wc = wheels[i];
                    if (wc == null)
                    {
                        continue;
                    }

                    Vector3 local = _vehicle.InverseTransformPoint(wc.transform.position);
                    minWz = Mathf.Min(minWz, local.z);
                    maxWz = Mathf.Max(maxWz, local.z);
                }
            }

            // Needs wheels at distinct z; otherwise the body box's front is kept.
            if (maxWz > minWz)
            {
                float wheelbase = maxWz - minWz;
                float hubCenter = (minWz + maxWz) * 0.5f;
                // Example: wheels at z -1.9 and 1.9 give wheelbase 3.8, centre 0 and noseHalf
                // 5.13; estFront adds half of noseHalf times each end-cap factor.
                float noseHalf = wheelbase * 1.35f;
                float estFront = hubCenter + noseHalf * CougarConfig.EndCapOffsetScale * 0.5f + noseHalf * CougarConfig.EndCapLengthScale * 0.5f;
                // The body front is kept when it lies past the estimate and less than 2.4 ahead of
                // the axle; otherwise the estimate is used, at least 0.85 ahead of the axle.
                if (fallbackMax.z > estFront && fallbackMax.z < axleZ + 2.4f)
                {
                    max.z = fallbackMax.z;
                }
                else
                {
                    max.z = Mathf.Max(estFront, axleZ + 0.85f);
                }
            }
        }

        /// <summary>
        /// Three sources in order. First, exact 'headlight_l'/'headlight_r' transforms when both
        /// pass the plausibility check. Next, the textured lamp-material pair. Last, small front
        /// renderers (largest side ≤ 0.42, more than 0.22 apart) that also pass the check.
        /// </summary>
        private bool TryFindCougarHeadPair(out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            Transform namedL = FindExactTransform(_visualRoot, "headlight_l") ?? FindExactTransform(_vehicle, "headlight_l");
            Transform namedR = FindExactTransform(_visualRoot, "headlight_r") ?? FindExactTransform(_vehicle, "headlight_r");
            if (namedL != null && namedR != null
                && IsPlausibleCougarHead(namedL.position) && IsPlausibleCougarHead(namedR.position))
            {
                AssignLeftRight(namedL.position, namedR.position, out left, out right);
                return true;
            }

            if (TryFindCougarFaryFrontPair(out left, out right))
            {
                return true;
            }

            return TryFindSmallRendererPair(true, 0.42f, 0.22f, out left, out right) && IsPlausibleCougarHead(left) && IsPlausibleCougarHead(right);
        }

        /// <summary>
        /// At least 0.15 ahead of the origin and, when an axle is found, no lower than 0.15 below
        /// hub height and no higher than 2.35 above it.
        /// </summary>
        private bool IsPlausibleCougarHead(Vector3 world)
        {
            Vector3 local = _vehicle.InverseTransformPoint(world);
            if (local.z < 0.15f)
            {
                return false;
            }

            if (TryGetFrontAxleLocal(out float axleZ, out float hubY, out _))
            {
                if (local.y < hubY - 0.15f)
                {
                    return false;
                }

                if (local.y > hubY + 2.35f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Orders two world points by vehicle x; equal x keeps the input order.
        /// </summary>
        private void AssignLeftRight(Vector3 a, Vector3 b, out Vector3 left, out Vector3 right)
        {
            Vector3 la = _vehicle.InverseTransformPoint(a);
            Vector3 lb = _vehicle.InverseTransformPoint(b);
            if (la.x <= lb.x)
            {
                left = a;
                right = b;
            }
            else
            {
                left = b;
                right = a;
            }
        }

        /// <summary>
        /// Headlamp variant: samples light, low-saturation texels.
        /// </summary>
        private bool TryFindCougarFaryFrontPair(out Vector3 left, out Vector3 right)
        {
            return TryFindCougarFaryFrontPair(false, out left, out right);
        }

        /// <summary>
        /// Amber variant, used for the Cougar front markers.
        /// </summary>
        private bool TryFindCougarFaryAmberFrontPair(out Vector3 left, out Vector3 right)
        {
            return TryFindCougarFaryFrontPair(true, out left, out right);
        }

        /// <summary>
        /// Averages sampled front vertices of lamp-material renderers into a left cloud (local x
        /// &lt; 0) and a right cloud. Needs three samples per side (two in amber mode), more than
        /// 0.18 between the averages, and both averages plausible.
        /// </summary>
        private bool TryFindCougarFaryFrontPair(bool amber, out Vector3 left, out Vector3 right)
        {
            left = right = Vector3.zero;
            if (_visualRoot == null)
            {
                return false;
            }

            if (!TryGetVehicleLocalBodyBounds(_vehicle, _visualRoot, out Vector3 bMin, out Vector3 bMax))
            {
                return false;
            }

            // Same 62% front cut as the other lens searches.
            float frontCut = bMin.z + (bMax.z - bMin.z) * 0.62f;
            Vector3 leftSum = Vector3.zero;
            Vector3 rightSum = Vector3.zero;
            int leftCount = 0;
            int rightCount = 0;
            foreach (Renderer r in _visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !RendererHasFary(r))
                {
                    continue;
                }

                if (!TryCollectCougarFaryFrontSamples(r, frontCut, amber, out List<Vector3> samples))
                {
                    continue;
                }

                for (int i = 0; i < samples.Count; i++)
                {
                    Vector3 lp = samples[i];
                    if (lp.x < 0f)
                    {
                        leftSum += lp;
                        leftCount++;
                    }
                    else
                    {
                        rightSum += lp;
                        rightCount++;
                    }
                }
            }

            int minLeft = amber ? 2 : 3;
            int minRight = amber ? 2 : 3;
            if (leftCount < minLeft || rightCount < minRight)
            {
                return false;
            }

            left = _vehicle.TransformPoint(leftSum / leftCount);
            right = _vehicle.TransformPoint(rightSum / rightCount);
            float dx = Mathf.Abs(_vehicle.InverseTransformPoint(right).x - _vehicle.InverseTransformPoint(left).x);
            return dx > 0.18f && IsPlausibleCougarHead(left) && IsPlausibleCougarHead(right);
        }

        /// <summary>
        /// True when any material name contains 'fary', 'headlight' or 'headlamp'.
        /// </summary>
        private static bool RendererHasFary(Renderer r)
        {
            Material[] mats = r.sharedMaterials;
            if (mats == null)
            {
                return false;
            }

            foreach (Material m in mats)
            {
                if (m == null)
                {
                    continue;
                }

                string n = m.name.ToLowerInvariant();
                if (n.Contains("fary") || n.Contains("headlight") || n.Contains("headlamp"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects vehicle-local vertices in the front section. When the main texture is readable,
        /// it filters them by the colour at each vertex's UV.
        /// </summary>
        private bool TryCollectCougarFaryFrontSamples(Renderer r, float frontCut, bool amber, out List<Vector3> samples)
        {
            samples = new List<Vector3>();
            Mesh mesh = null;
            Transform meshIn = r.transform;
            if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null)
            {
                mesh = skin.sharedMesh;
                meshIn = skin.transform;
            }
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null)
                {
                    mesh = mf.sharedMesh;
                    meshIn = mf.transform;
                }
            }

            if (mesh == null || !mesh.isReadable)
            {
                return false;
            }

            Vector3[] verts = mesh.vertices;
            if (verts == null || verts.Length == 0)
            {
                return false;
            }

            Vector2[] uvs = mesh.uv;
            Texture2D tex = null;
            Material mat = r.sharedMaterial;
            if (mat != null)
            {
                // Unreadable textures cannot be sampled on the CPU, so they are dropped and colour
                // filtering is skipped.
                tex = (mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : mat.mainTexture) as Texture2D;
                if (tex != null && !tex.isReadable)
                {
                    tex = null;
                }
            }

            bool hasLamp = false;
            // Stride thins meshes above 2500 vertices to about 1400 samples.
            int stride = verts.Length > 2500 ? verts.Length / 1400 : 1;
            for (int i = 0; i < verts.Length; i += stride)
            {
                Vector3 lp = _vehicle.InverseTransformPoint(meshIn.TransformPoint(verts[i]));
                if (lp.z < frontCut)
                {
                    continue;
                }

                // UVs are paired with vertices by index; a vertex without a UV takes the
                // no-texture path.
                if (tex != null && uvs != null && i < uvs.Length)
                {
                    try
                    {
                        Color c = tex.GetPixelBilinear(uvs[i].x, uvs[i].y);
                        // Amber mode keeps only amber-looking pixels.
                        if (amber && !IsCougarFaryAmberPixel(c))
                        {
                            continue;
                        }

                        float mx = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                        float mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                        // Headlamp mode rejects dark or strongly tinted pixels: the brightest
                        // channel must reach 0.42 and the dimmest 0.28, so (0.9, 0.8, 0.2) fails
                        // on blue.
                        if (!amber && (mx < 0.42f || mn < 0.28f))
                        {
                            continue;
                        }

                        // Also rejects reddish pixels: red above 0.55 with green below 0.38 and
                        // blue below 0.32, e.g. (0.8, 0.2, 0.1).
                        if (!amber && c.r > 0.55f && c.g < 0.38f && c.b < 0.32f)
                        {
                            continue;
                        }

                        hasLamp = true;
                    }
                    catch
                    {
                        // If sampling throws, texture filtering stops for the rest of this mesh,
                        // and the current vertex is still kept.
                        tex = null;
                    }
                }
                else if (amber)
                {
                    // Without a usable texture, amber mode keeps no vertices.
                    continue;
                }

                samples.Add(lp);
            }

            if (amber)
            {
                // Amber needs at least one passing pixel and four samples.
                return hasLamp && samples.Count >= 4;
            }

            // When no pixel test passed, only the lower part of the cloud is kept, provided six or
            // more samples remain.
            if (!hasLamp && samples.Count > 8)
            {
                float minY = float.MaxValue;
                float maxY = float.MinValue;
                for (int i = 0; i < samples.Count; i++)
                {
                    minY = Mathf.Min(minY, samples[i].y);
                    maxY = Mathf.Max(maxY, samples[i].y);
                }

                // Cut at 55% of the cloud height (at least 0.12) above the lowest sample: y
                // 0.9..1.5 gives 1.23.
                float yCut = minY + Mathf.Max(0.12f, (maxY - minY) * 0.55f);
                var filtered = new List<Vector3>(samples.Count);
                for (int i = 0; i < samples.Count; i++)
                {
                    if (samples[i].y <= yCut)
                    {
                        filtered.Add(samples[i]);
                    }
                }

                if (filtered.Count >= 6)
                {
                    samples = filtered;
                }
            }

            // Headlamp mode needs six samples.
            return samples.Count >= 6;
        }

        /// <summary>
        /// Red at least 0.4, blue at most 0.32, green 0.16..0.62, red at least 1.1× green and 1.45×
        /// blue, and red more than 0.16 above blue. Example: (0.9, 0.5, 0.1) passes; (1, 0.05, 0)
        /// fails on green.
        /// </summary>
        private static bool IsCougarFaryAmberPixel(Color c)
        {
            if (c.r < 0.4f || c.b > 0.32f)
            {
                return false;
            }

            if (c.g < 0.16f || c.g > 0.62f)
            {
                return false;
            }

            if (c.r < c.g * 1.1f || c.r < c.b * 1.45f)
            {
                return false;
            }

            return c.r - c.b > 0.16f;
        }

        /// <summary>
        /// With a front axle, the bumper sits bumperPastAxle ahead of the axle and the lamps
        /// heightAboveHub over the hubs. Spread is halfTrack × trackFraction, clamped to 42–78% of
        /// half track. The default constants with axle z 1.6, hub 0.45 and half track 0.95 give
        /// heads at (±0.57, 1.30, 2.40).
        /// </summary>
        private void PlaceFrontHeadBeamOrigins(
            ref Vector3 headL,
            ref Vector3 headR,
            float bumperPastAxle,
            float heightAboveHub,
            float beamStartForward,
            float trackFraction,
            float fallbackBumperZ)
        {
            float bumperZ = fallbackBumperZ;
            float y = _vehicle.InverseTransformPoint(headL).y;
            float leftLat = _vehicle.InverseTransformPoint(headL).x;
            float rightLat = _vehicle.InverseTransformPoint(headR).x;

            if (TryGetFrontAxleLocal(out float axleZ, out float hubY, out float halfTrack))
            {
                bumperZ = axleZ + bumperPastAxle;
                y = hubY + heightAboveHub;
                float lateral = Mathf.Clamp(halfTrack * trackFraction, halfTrack * 0.42f, halfTrack * 0.78f);
                leftLat = -lateral;
                rightLat = lateral;
            }
            else
            {
                // Without an axle, the existing heads' mean |x| (at least 0.55) is widened by
                // Lerp(1, 1.35, trackFraction), ×1.21 for 0.6. Height keeps the left head's y and
                // depth uses the fallback bumper z.
                float lateral = Mathf.Max((Mathf.Abs(leftLat) + Mathf.Abs(rightLat)) * 0.5f, 0.55f)
                    * Mathf.Lerp(1f, 1.35f, trackFraction);
                leftLat = -lateral;
                rightLat = lateral;
            }

            float headZ = bumperZ + beamStartForward;
            headL = _vehicle.TransformPoint(new Vector3(leftLat, y, headZ));
            headR = _vehicle.TransformPoint(new Vector3(rightLat, y, headZ));
        }

        /// <summary>
        /// Toe below 0.01° returns the plain normalised direction; otherwise the direction rotates
        /// about the vehicle's up, positive toward the right.
        /// </summary>
        private Vector3 AimWithToe(Vector3 forward, float toeYawDeg)
        {
            if (Mathf.Abs(toeYawDeg) < 0.01f)
            {
                return forward.normalized;
            }

            return (Quaternion.AngleAxis(toeYawDeg, _vehicle.up) * forward).normalized;
        }

        /// <summary>
        /// Needs at least two WheelColliders under the vehicle. Wheels at or ahead of the midpoint
        /// of their z range form the front axle, giving mean y and z and half their x spread (at
        /// least 0.4). Example: four wheels at z ±1.6, x ±0.95, y 0.45 → axleZ 1.6, hubY 0.45,
        /// halfTrack 0.95. Outputs are zero on failure.
        /// </summary>
        private bool TryGetFrontAxleLocal(out float axleZ, out float hubY, out float halfTrack)
        {
            axleZ = hubY = halfTrack = 0f;
            WheelCollider[] wheels = _vehicle.GetComponentsInChildren<WheelCollider>(true);
            if (wheels == null || wheels.Length < 2)
            {
                return false;
            }

            float minWz = float.MaxValue;
            float maxWz = float.MinValue;
            foreach (WheelCollider wc in wheels)
            {
                if (wc == null)
                {
                    continue;
                }

                Vector3 local = _vehicle.InverseTransformPoint(wc.transform.position);
                minWz = Mathf.Min(minWz, local.z);
                maxWz = Mathf.Max(maxWz, local.z);
            }

            // If every wheel has the same z, all of them pass as front wheels.
            float threshold = (minWz + maxWz) * 0.5f;
            float sumY = 0f;
            float sumZ = 0f;
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            int count = 0;

            foreach (WheelCollider wc in wheels)
            {
                if (wc == null)
                {
                    continue;
                }

                Vector3 local = _vehicle.InverseTransformPoint(wc.transform.position);
                if (local.z < threshold)
                {
                    continue;
                }

                sumY += local.y;
                sumZ += local.z;
                minX = Mathf.Min(minX, local.x);
                maxX = Mathf.Max(maxX, local.x);
                count++;
            }

            if (count < 1)
            {
                return false;
            }

            axleZ = sumZ / count;
            hubY = sumY / count;
            halfTrack = Mathf.Max(0.4f, (maxX - minX) * 0.5f);
            return true;
        }

        /// <summary>
        /// Blends worldPos toward the transform HumveeVisualUtil.FindTransform returns for the
        /// hints, by weight. A front lamp must lie ahead of the vehicle origin (local z &gt; 0) and
        /// a rear lamp behind it (z &lt; 0); otherwise nothing changes.
        /// </summary>
        private static void TrySnapToNamedLamp(
            Transform vehicle,
            Transform visualRoot,
            bool front,
            string[] hints,
            ref Vector3 worldPos,
            float weight)
        {
            Transform lamp = HumveeVisualUtil.FindTransform(visualRoot, hints);
            if (lamp == null)
            {
                return;
            }

            Vector3 lampLocal = vehicle.InverseTransformPoint(lamp.position);
            float axisZ = 0f;
            if (front && lampLocal.z <= axisZ)
            {
                return;
            }

            if (!front && lampLocal.z >= axisZ)
            {
                return;
            }

            worldPos = Vector3.Lerp(worldPos, lamp.position, weight);
        }

        /// <summary>
        /// Creates a child of the vehicle at worldPos with a Light along dir, shadows off and
        /// disabled. The returned SceneLight stores the creation intensity as its maximum, plus
        /// pitch and toe for spot re-aiming.
        /// </summary>
        private SceneLight CreateLight(
            string name,
            Vector3 worldPos,
            LightType type,
            Color color,
            float intensity,
            Vector3 dir,
            float spotAngle = 0f,
            float range = 20f,
            float pitchDown = 0f,
            float toeYawDeg = 0f,
            bool forcePixel = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_vehicle, false);
            // Parented without keeping the world pose, then placed at worldPos exactly through the
            // vehicle-local position.
            go.transform.localPosition = _vehicle.InverseTransformPoint(worldPos);
            go.transform.rotation = Quaternion.LookRotation(dir.normalized, _vehicle.up);

            var l = go.AddComponent<Light>();
            l.type = type;
            l.color = color;
            l.intensity = intensity;
            l.range = range;
            if (type == LightType.Spot)
            {
                // A non-positive spot angle falls back to 38°.
                l.spotAngle = spotAngle > 0f ? spotAngle : 38f;
                float innerSpotFrac = 0.55f;
                // Spots whose name starts with 'Head' use per-type inner-cone fractions; every
                // other spot keeps 0.55.
                if (_controller != null && name != null && name.StartsWith("Head", StringComparison.Ordinal))
                {
                    if (M1117Config.IsM1117(_controller.VehicleId))
                    {
                        innerSpotFrac = 0.78f;
                    }

                    if (CougarConfig.IsCougar(_controller.VehicleId)
                        || LavAdConfig.IsLavAd(_controller.VehicleId)
                        || TrackedVehicleSetup.IsTracked(_controller.VehicleId))
                    {
                        // First match wins within this group; tracked ids that are not LavAd, M1A2
                        // or M3A3 take the Cougar fraction.
                        innerSpotFrac = LavAdConfig.IsLavAd(_controller.VehicleId) ? LavAdConfig.HeadlightInnerSpotFrac
                            : M1A2Config.IsM1A2(_controller.VehicleId) ? M1A2Config.HeadlightInnerSpotFrac
                            : M3A3Config.IsM3A3(_controller.VehicleId) ? M3A3Config.HeadlightInnerSpotFrac
                            : CougarConfig.HeadlightInnerSpotFrac;
                    }
                }

                // The inner cone is at least 10°: 36° × 0.55 = 19.8°.
                l.innerSpotAngle = Mathf.Max(10f, l.spotAngle * innerSpotFrac);
            }

            l.shadows = LightShadows.None;
            if (forcePixel)
            {
                // ForcePixel keeps the light rendered per pixel regardless of the pixel-light
                // count limit.
                l.renderMode = LightRenderMode.ForcePixel;
            }

            // Lights start off; Apply enables them once their fade exceeds 0.03.
            l.enabled = false;

            return new SceneLight(go.transform, l, intensity, type == LightType.Spot, pitchDown, toeYawDeg);
        }

        /// <summary>
        /// Per frame: re-aim spots, ease the fade levels toward targets from the controller state,
        /// then push fades into lights, lens discs and emissive materials.
        /// </summary>
        private void Update()
        {
            if (_controller == null)
            {
                return;
            }

            Vector3 forward = _vehicle.forward;
            // Directions are refreshed every frame so spot beams follow the hull; SceneLight skips
            // point lights.
            foreach (SceneLight sl in _headDipped)
            {
                sl.UpdateDirection(forward);
            }

            foreach (SceneLight sl in _tailLights)
            {
                sl.UpdateDirection(-forward);
            }

            foreach (SceneLight sl in _brakeLights)
            {
                sl.UpdateDirection(-forward);
            }

            bool lightsOn = _controller.LightsOn;
            bool braking = _controller.IsBraking;
            bool reversing = _controller.IsReversing;
            // Rate 8 per second, so a full fade takes 0.125 s at any frame rate. Tail lights
            // target 0 while reversing; amber follows LightsOn only.
            _headFade = Mathf.MoveTowards(_headFade, lightsOn ? 1f : 0f, Time.deltaTime * 8f);
            _tailFade = Mathf.MoveTowards(_tailFade, lightsOn && !reversing ? 1f : 0f, Time.deltaTime * 8f);
            _amberFade = Mathf.MoveTowards(_amberFade, lightsOn ? 1f : 0f, Time.deltaTime * 8f);

            // Braking alone pulses the target between 0.75 and 1 (values above 1 are clamped)
            // about 1.6 times a second. With LightsOn the target is 0.62 whether braking or not,
            // and the intensity override below tells braking apart.
            float brakeFadeTarget = 0f;
            if (braking)
            {
                brakeFadeTarget = Mathf.Clamp01(1f + 0.25f * Mathf.Sin(Time.time * 10f));
            }

            if (lightsOn)
            {
                brakeFadeTarget = 0.62f;
            }

            _brakeFade = Mathf.MoveTowards(_brakeFade, brakeFadeTarget, Time.deltaTime * 12f);

            // Emission targets: lights only 0.42, braking only 0.25, both 0.55; M1117 and MtvR use
            // their config values instead.
            float emissionTarget = lightsOn ? 0.42f : (braking ? 0.25f : 0f);
            if (braking && lightsOn)
            {
                emissionTarget = 0.55f;
            }

            if (M1117Config.IsM1117(_controller.VehicleId))
            {
                emissionTarget = lightsOn ? M1117Config.TailEmissionOn : (braking ? M1117Config.TailEmissionBrake : 0f);
                if (braking && lightsOn)
                {
                    emissionTarget = M1117Config.TailEmissionOnBrake;
                }
            }
            else if (MtvRConfig.IsMtvR(_controller.VehicleId))
            {
                emissionTarget = lightsOn ? MtvRConfig.TailEmissionOn : (braking ? MtvRConfig.TailEmissionBrake : 0f);
                if (braking && lightsOn)
                {
                    emissionTarget = MtvRConfig.TailEmissionOnBrake;
                }
            }

            _emissionFade = Mathf.MoveTowards(_emissionFade, emissionTarget, Time.deltaTime * 10f);

            SetGroup(_headDipped, _headFade);
            SetGroup(_headNear, _headFade * 0.85f);
            // While reversing, tail lights are held at 0.75 directly, bypassing _tailFade.
            SetGroup(_tailLights, reversing ? 0.75f : _tailFade);
            SetGroup(_amberLights, _amberFade);
            // Brake intensity while braking, running intensity with only lights on, otherwise 0,
            // which falls back to each light's creation intensity. Example: a default vehicle
            // braking with lights on settles at 2 × 0.62 = 1.24.
            float brakeOverride = braking ? BrakeFootNow() : (lightsOn ? BrakeRunNow() : 0f);
            SetGroupScaled(_brakeLights, _brakeFade, brakeOverride);

            foreach (LensDisc d in _lensDiscs)
            {
                if (d.Mat == null)
                {
                    continue;
                }

                // Tail discs take the brighter of the tail level and full brightness while
                // braking.
                float fade = d.Tail
                    ? Mathf.Max(reversing ? 0.75f : _tailFade, braking ? 1f : 0f)
                    : _headFade;
                d.Mat.color = Color.Lerp(d.Off, d.On, fade);
                if (d.Renderer != null)
                {
                    d.Renderer.enabled = fade > 0.02f;
                }
            }

            // Recovers emissive materials if placement did not collect them; skipped once a
            // collection has completed.
            if (!_emissionsCollected && _visualRoot != null)
            {
                CollectLampEmissions();
            }

            foreach (LampEmission le in _lampEmissions)
            {
                le.Apply(_emissionFade);
            }

            // M3A3 glass follows the headlights, not the tail emission fade.
            foreach (LampEmission le in _bradleyHeadGlass)
            {
                le.Apply(_headFade);
            }

            for (int i = 0; i < _bradleyGlassGlowRenderers.Count; i++)
            {
                Renderer gr = _bradleyGlassGlowRenderers[i];
                if (gr == null)
                {
                    continue;
                }

                // Overlay alpha scales with the head fade; the renderer is hidden at 0.02 or
                // below.
                gr.enabled = _headFade > 0.02f;
                Color c = M3A3Config.HeadGlassOverlay;
                c.a *= _headFade;
                _bradleyGlassGlow[i].color = c;
            }
        }

        /// <summary>
        /// Brake intensity while braking: per-type config for M1117, MtvR and Mxt, the Cougar
        /// constant for Cougar, LavAd and tracked ids, the default constant otherwise.
        /// </summary>
        private float BrakeFootNow()
        {
            if (M1117Config.IsM1117(_controller.VehicleId))
            {
                return M1117Config.BrakeSpotIntensity;
            }

            if (MtvRConfig.IsMtvR(_controller.VehicleId))
            {
                return MtvRConfig.BrakeSpotIntensity;
            }

            if (MxtConfig.IsMxt(_controller.VehicleId))
            {
                return MxtConfig.BrakeSpotIntensity;
            }

            return CougarConfig.IsCougar(_controller.VehicleId)
                || LavAdConfig.IsLavAd(_controller.VehicleId)
                || TrackedVehicleSetup.IsTracked(_controller.VehicleId)
                    ? CougarBrakeFootIntensity
                    : BrakeFootIntensity;
        }

        /// <summary>
        /// Brake intensity with only the lights on: fixed values for M1117, MtvR and Mxt, then the
        /// same grouping as BrakeFootNow.
        /// </summary>
        private float BrakeRunNow()
        {
            if (M1117Config.IsM1117(_controller.VehicleId))
            {
                return 0.8325f;
            }

            if (MtvRConfig.IsMtvR(_controller.VehicleId))
            {
                return 0.67499995f;
            }

            if (MxtConfig.IsMxt(_controller.VehicleId))
            {
                return 0.9f;
            }

            return CougarConfig.IsCougar(_controller.VehicleId)
                || LavAdConfig.IsLavAd(_controller.VehicleId)
                || TrackedVehicleSetup.IsTracked(_controller.VehicleId)
                    ? CougarBrakeRunningIntensity
                    : BrakeRunningIntensity;
        }

        /// <summary>
        /// Passes -1 so each light uses its creation intensity.
        /// </summary>
        private static void SetGroup(List<SceneLight> group, float fade)
        {
            SetGroupScaled(group, fade, -1f);
        }

        /// <summary>
        /// Applies one fade and override to every light in the group.
        /// </summary>
        private static void SetGroupScaled(List<SceneLight> group, float fade, float maxIntensityOverride)
        {
            foreach (SceneLight sl in group)
            {
                sl.Apply(fade, maxIntensityOverride);
            }
        }

        /// <summary>
        /// M3A3 only. Glass materials that support emission are faded directly; glass meshes
        /// without one get a Sprites/Default overlay child that shares the mesh.
        /// </summary>
        private void CollectBradleyHeadGlass()
        {
            _bradleyHeadGlass.Clear();
            if (_controller == null || _visualRoot == null || !M3A3Config.IsM3A3(_controller.VehicleId))
            {
                return;
            }

            // Overlays are built once; later calls return here instead of adding a second set.
            if (_bradleyGlassGlowRenderers.Count > 0)
            {
                return;
            }

            Shader shader = Shader.Find("Sprites/Default");
            foreach (string partName in M3A3Config.HeadGlassObjects)
            {
                Transform part = FindExactTransform(_visualRoot, partName);
                if (part == null)
                {
                    continue;
                }

                foreach (MeshFilter mf in part.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.sharedMesh == null)
                    {
                        continue;
                    }

                    Renderer src = mf.GetComponent<Renderer>();
                    bool hasEmission = false;
                    if (src != null)
                    {
                        // materials gives per-renderer instances, so only this vehicle's glass is
                        // changed.
                        foreach (Material mat in src.materials)
                        {
                            if (mat == null || !mat.HasProperty("_EmissionColor"))
                            {
                                continue;
                            }

                            Texture tex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                            MaterialShaderFixer.SetupEmission(mat, tex, Color.black);
                            _bradleyHeadGlass.Add(new LampEmission(mat, M3A3Config.HeadGlassGlow));
                            hasEmission = true;
                        }
                    }

                    // An overlay is added only where no emissive material was found and the shader
                    // exists.
                    if (!hasEmission && shader != null)
                    {
                        var overlayGo = new GameObject(partName + "_Glow");
                        // Parented with an identity local pose so the shared mesh lines up exactly
                        // with the source.
                        overlayGo.transform.SetParent(mf.transform, false);
                        var overlayMf = overlayGo.AddComponent<MeshFilter>();
                        overlayMf.sharedMesh = mf.sharedMesh;
                        var mr = overlayGo.AddComponent<MeshRenderer>();
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        // Queue 3100 draws it late in the transparent range; Update rewrites the
                        // colour's alpha every frame.
                        var glowMat = new Material(shader)
                        {
                            name = "m3a3_head_glass_glow",
                            renderQueue = 3100,
                            color = M3A3Config.HeadGlassOverlay,
                        };
                        mr.sharedMaterial = glowMat;
                        mr.enabled = false;
                        // Both lists are appended together to keep them index-aligned.
                        _bradleyGlassGlow.Add(glowMat);
                        _bradleyGlassGlowRenderers.Add(mr);
                    }
                }
            }

            Plugin.Log.LogInfo(
                $"M3A3 head glass: emissive={_bradleyHeadGlass.Count} glow overlays={_bradleyGlassGlowRenderers.Count}");
        }
    }
}

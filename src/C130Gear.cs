using System.Collections.Generic;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// C-130 landing gear: KeyCode.Y toggles a smooth hydraulic sequence.
    ///
    /// Gear legs (nose and split mains, or model_11 as one unit when the split parts
    /// are missing) lift and tilt into their wells. Once the cycle passes its midpoint
    /// the legs are scaled to zero and their renderers are hidden.
    ///
    /// Main and nose doors swing open on a hinge GameObject inserted between each door
    /// and its VisualBase parent, then close again once the leg is stowed or locked down.
    ///
    /// WheelColliders are enabled only while the gear is in the lower half of its cycle.
    /// </summary>
    internal class C130Gear : MonoBehaviour
    {
        /// <summary>
        /// Only SetRetracted, the Y key and MoveTowards change _up and _t; everything else reads
        /// them.
        /// </summary>
        private HumveeVehicleController _controller;
        private Transform _visual;

        /// <summary>Gear piece transforms in bind order.</summary>
        private Transform[] _parts;
        /// <summary>Kind of each part.</summary>
        private Kind[] _kind;
        /// <summary>Local position of each part at bind.</summary>
        private Vector3[] _restPos;
        /// <summary>Local rotation of each part at bind.</summary>
        private Quaternion[] _restRot;
        /// <summary>Local scale of each part at bind.</summary>
        private Vector3[] _restScale;

        /// <summary>For Door kinds: the hinge-pivot GameObject inserted between the door
        ///  and its VisualBase parent. Rotating the hinge swings the door around it
        ///  while the door piece itself stays rigid.</summary>
        private Transform[] _hinges;
        private Quaternion[] _hingeRest;             // hinge local rotation at bind

        private bool _up;                            // true = retracted ("GEAR UP")
        private float _t;                            // smoothed 0 = extended .. 1 = retracted

        /// <summary>
        /// Retracted and Down leave a band from 0.45 to 0.55 where both are false, so callers treat
        /// mid-cycle as neither state.
        /// </summary>
        internal bool Retracted => _t > 0.55f;
        internal bool Down      => _t < 0.45f;
        internal bool CommandUp => _up;
        /// <summary>
        /// True as soon as the gear has moved 2% away from fully down.
        /// </summary>
        internal bool VisualOwnsWheels => _t > 0.02f;

        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            _visual = visual;

            Bind(visual);

            // The pose arrays are sized after Bind because their length follows the parts found.
            // They must exist before BuildDoorHinges writes _hinges and _hingeRest.
            int n = _parts != null ? _parts.Length : 0;
            _restPos    = new Vector3[n];
            _restRot    = new Quaternion[n];
            _restScale  = new Vector3[n];
            _hinges     = new Transform[n];
            _hingeRest  = new Quaternion[n];

            BuildDoorHinges(visual);
            // This runs after the hinges are built, so door rest poses are local to their hinge
            // rather than to VisualBase.
            CaptureRest();
            // When model_11 is not a bound part, its renderers stay off from here on.
            HideOrphanGearMesh();

            var names = new System.Text.StringBuilder();
            for (int i = 0; i < n; i++)
            {
                if (_parts[i] == null) continue;
                if (names.Length > 0) names.Append(',');
                names.Append(_parts[i].name);
            }
            Plugin.Log.LogInfo($"C-130 gear bound n={n} [{names}]");
        }

        private struct BindState { public Transform visual; public List<Transform> list; public List<Kind> kinds; }

        private enum Kind : byte { Nose, MainL, MainR, DoorL, DoorR, NoseDoorL, NoseDoorR, Combined }

        private void Bind(Transform visual)
        {
            BindState state; state.visual = visual; state.list = new List<Transform>(8); state.kinds = new List<Kind>(8);

            AddPart("c130_gear_nose", Kind.Nose, ref state);
            AddPart("c130_gear_main_l", Kind.MainL, ref state);
            AddPart("c130_gear_main_r", Kind.MainR, ref state);
            AddPart("c130_gear_door_l", Kind.DoorL, ref state);
            AddPart("c130_gear_door_r", Kind.DoorR, ref state);
            AddPart("c130_gear_nose_door_l", Kind.NoseDoorL, ref state);
            AddPart("c130_gear_nose_door_r", Kind.NoseDoorR, ref state);
            // Fall back to model_11 as one unit only when none of the split parts exist.
            if (state.list.Count == 0)
            {
                // The Combined kind is only ever bound alone, so _parts then has exactly one
                // entry.
                var g11 = C130VehicleSetup.FindNamedModel(state.visual, "model_11");
                if (g11 != null)
                {
                    state.list.Add(g11);
                    state.kinds.Add(Kind.Combined);
                    Plugin.Log.LogWarning("C-130 gear: split parts missing — binding model_11 as one unit");
                }
            }

            _parts = state.list.ToArray();
            _kind = state.kinds.ToArray();
        }

        private void HideOrphanGearMesh()
        {
            if (_visual == null) return;
            Transform m = C130VehicleSetup.FindNamedModel(_visual, "model_11");
            if (m == null) return;
            SetRenderers(m, false);
        }

        /// <summary>Insert a hinge GameObject between each door piece and its VisualBase
        ///  parent. The door keeps its world position on reparent and swings with the
        ///  hinge, instead of rotating in place about its own local axes.</summary>
        private void BuildDoorHinges(Transform visual)
        {
            if (_parts == null || visual == null) return;

            for (int i = 0; i < _parts.Length; i++)
            {
                Transform p = _parts[i];
                if (p == null || !IsDoor(_kind[i])) continue;

                // Main doors hinge on the top edge of their renderer bounds;
                // nose doors hinge at the door piece's own pivot.
                var hinge = new GameObject(p.name + "_hinge").transform;
                hinge.SetParent(visual, false);
                Bounds b = C130VehicleSetup.RendererBounds(p);
                bool mains = _kind[i] == Kind.DoorL || _kind[i] == Kind.DoorR;
                if (mains)
                    hinge.position = new Vector3(b.center.x, b.max.y, b.center.z); // top edge of the door
                else
                    hinge.position = p.position; // hinge at door pivot
                // With the hinge aligned to the aircraft, its local forward axis is the fore-aft
                // axis the doors swing about.
                hinge.rotation = transform.rotation; // aircraft-aligned frame
                p.SetParent(hinge, true);            // keep world position on reparent
                _hinges[i] = hinge;
                _hingeRest[i] = hinge.localRotation;

                if (mains)
                {
                    // pre-rotate the main door hinges a quarter turn about local forward,
                    // mirrored between left and right
                    float dir = _kind[i] == Kind.DoorL ? 1f : -1f;
                    // Same-axis rotations add, so the rest is +90° (left) or -90° (right).
                    // ApplyPose turns the main doors the opposite way, so with GearDoorOpenDeg at
                    // 90 a fully open main door is back at its bind orientation.
                    _hingeRest[i] = _hingeRest[i] * Quaternion.AngleAxis(dir * 90f, Vector3.forward);
                    hinge.localRotation = _hingeRest[i];
                }
            }
        }

        internal void SetRetracted(bool on) => _up = on;

        private void CaptureRest()
        {
            if (_parts == null) return;
            for (int i = 0; i < _parts.Length; i++)
            {
                Transform p = _parts[i];
                if (p == null) continue;
                _restPos[i] = p.localPosition;
                _restRot[i] = p.localRotation;
                // A scale near zero at bind would keep the piece invisible after it is unstowed,
                // so unit scale is used instead.
                _restScale[i] = p.localScale.sqrMagnitude > 0.0001f ? p.localScale : Vector3.one;
            }
        }

        private void Update()
        {
            // Only the seated driver or the local commander can toggle the gear.
            bool pilot = _controller != null &&
                (_controller.IsDriverSeated() || (_controller.Seating != null && _controller.Seating.IsLocalPlayerCommander()));
            bool key = Input.GetKeyDown(KeyCode.Y) || ZInput.GetKeyDown(KeyCode.Y, true);
            if (pilot && !HumveeTrunk.IsLocalGuiOpen && key)
            {
                _up = !_up;
                HumveeHud.Center(_up ? "GEAR UP" : "GEAR DOWN");
                // In an online session the toggle is broadcast to other peers below. The pose
                // itself still eases locally from _t.
                Plugin.Log.LogInfo($"C-130 gear toggle → {(_up ? "UP" : "DOWN")} parts={(_parts != null ? _parts.Length : 0)}");

                if (HumveeNet.IsOnlineSession() && _controller != null)
                {
                    HumveeMultiplayer.Instance?.BroadcastEvent(_controller.OwnerId,
                        _up ? HumveeNetEvent.ExtraWheelsOn : HumveeNetEvent.ExtraWheelsOff);
                }
            }

            // The full hydraulic sequence takes 1.85 seconds.
            float seconds = Mathf.Max(0.2f, C130Config.GearRetractTime);
            // The step is a fraction of the full travel per frame. For example, with seconds = 2
            // and deltaTime = 0.02 it is 0.01, so about 100 frames. The 0.2 floor keeps the
            // divisor positive and limits a full cycle to no less than 0.2 s.
            _t = Mathf.MoveTowards(_t, _up ? 1f : 0f, Time.deltaTime / seconds);

            // Wheel colliders are on only while the gear is in the lower half of its cycle.
            SetWheelCollidersEnabled(_t < 0.5f);
        }

        private void LateUpdate()
        {
            // This runs in LateUpdate so the gear pose is written after Update has advanced _t.
            ApplyPose();
        }

        private void ApplyPose()
        {
            if (_parts == null || _parts.Length == 0) return;
            // This hides model_11 every frame. In Combined mode model_11 is the bound part, and
            // the loop below turns its renderers back on.
            HideOrphanGearMesh();

            float k = _t;

            // Smoothstep easing so gear swings start and finish slowly.
            float swing = k * k * (3f - 2f * k);

            // Doors open with the early leg swing and close near the end of the cycle.
            float door = DoorCycle(swing);

            // Doors stay shut when the gear is fully locked either way.
            if (k >= 0.90f || k <= 0.04f) door = 0f;

            // Leg motion starts once the swing passes 0.12 and completes at 0.62.
            float leg = Mathf.Clamp01((swing - 0.12f) / 0.50f);
            // For example, swing 0.37 gives raw 0.5 and eased 0.5. At k = 0.55, swing ≈ 0.575 and
            // leg ≈ 0.98, so the legs vanish just short of full fold.
            leg = leg * leg * (3f - 2f * leg);

            // Past this point the legs are stowed and hidden.
            bool legsStowed = (k >= 0.55f) || (leg >= 0.85f);

            // Nose steering follows the controller only on the ground with the gear down.
            bool airborne = _controller != null && _controller.C130Airborne;
            // Steering applies only while the gear is almost fully down, so a retracting nose leg
            // never carries a steer angle.
            float steer = (_controller != null && !airborne && swing < 0.02f) ? _controller.CurrentSteerAngle : 0f;

            Vector3 wUp = transform.up;
            Vector3 wFwd = transform.forward;
            Vector3 wRight = transform.right;

            for (int i = 0; i < _parts.Length; i++)
            {
                Transform p = _parts[i];
                if (p == null) continue;

                // _kind always has _parts' length after Bind. The MainL default only covers a null
                // array.
                Kind kind = _kind != null && i < _kind.Length ? _kind[i] : Kind.MainL;

                // Doors: rotate the hinge GameObject about its local forward axis.
                // The door is a child of the hinge, so it swings as a rigid piece.
                if (IsDoor(kind))
                {
                    var hinge = _hinges != null ? _hinges[i] : null;
                    float hingeAngle = (kind == Kind.NoseDoorL || kind == Kind.NoseDoorR)
                        ? C130Config.GearNoseDoorOpenDeg
                        : C130Config.GearDoorOpenDeg;
                    float dir = (kind == Kind.DoorL || kind == Kind.DoorR)
                        ? (kind == Kind.DoorL ? -1f : 1f)   // mains: mirrored left/right
                        : (kind == Kind.NoseDoorL ? 1f : -1f); // nose doors: mirrored left/right
                    if (hinge != null)
                    {
                        // The open angle is applied relative to the hinge rest, so door = 0
                        // restores the rest exactly.
                        hinge.localRotation = _hingeRest[i] * Quaternion.AngleAxis(dir * door * hingeAngle, Vector3.forward);
                    }
                    else
                    {
                        // Fallback if no hinge exists: rotate the door in place.
                        p.localPosition = _restPos[i];
                        p.localRotation = (door < 0.02f) ? _restRot[i] :
                            _restRot[i] * Quaternion.AngleAxis(dir * door * hingeAngle, Vector3.forward);
                    }
                    SetRenderers(p, true);
                    continue;
                }

                // Stowed legs are scaled to zero and have their renderers turned off. The pose
                // below is skipped until the legs unstow.
                if (legsStowed)
                {
                    p.localScale = Vector3.zero;
                    SetRenderers(p, false);
                    continue;
                }

                p.localScale = _restScale[i];

                Transform parent = p.parent;
                Vector3 worldOffset;
                Quaternion worldTilt;

                if (kind == Kind.Combined || kind == Kind.Nose)
                {
                    // Nose gear lifts up and back and tilts about the aircraft's right axis.
                    worldOffset = wUp * (C130Config.GearRetractUp * leg)
                                - wFwd * (C130Config.GearNoseAft * leg);
                    worldTilt = Quaternion.AngleAxis(leg * C130Config.GearNoseFoldDeg, wRight);
                    if (kind == Kind.Nose && Mathf.Abs(steer) > 0.01f && leg < 0.02f)
                        worldTilt = Quaternion.AngleAxis(steer, wUp) * worldTilt;
                }
                else
                {
                    float sign = kind == Kind.MainL ? 1f : -1f;
                    worldOffset = wUp * (C130Config.GearRetractUp * leg)
                                + wRight * (C130Config.GearMainInboard * sign * leg);
                    worldTilt = Quaternion.AngleAxis(leg * C130Config.GearMainFoldDeg * sign, wFwd);
                }

                // Translate/tilt are world-space motions on a parented piece, so convert
                // them into the piece's parent-local basis before applying.
                Vector3 localOffset = parent != null ? parent.InverseTransformVector(worldOffset) : worldOffset;
                p.localPosition = _restPos[i] + localOffset;

                Quaternion parentWorld = parent != null ? parent.rotation : Quaternion.identity;
                // The rest world rotation is rebuilt from the current parent first, then tilted in
                // world space, so the fold axis stays aircraft-aligned.
                p.rotation = worldTilt * (parentWorld * _restRot[i]);
                SetRenderers(p, true);
            }
        }

        private static bool IsDoor(Kind k)
        {
            return k == Kind.DoorL || k == Kind.DoorR || k == Kind.NoseDoorL || k == Kind.NoseDoorR;
        }

        /// <summary>Door timing matched to the gear legs: open with the early leg swing,
        ///  close near the end of the cycle.</summary>
        private static float DoorCycle(float k)
        {
            // openPart has a floor of 0.08, which avoids a zero or tiny divisor below. Between
            // openPart and 0.55 the door stays fully open.
            float openPart = Mathf.Max(0.08f, C130Config.GearDoorLead);
            if (k <= 0.001f) return 0f;
            if (k < openPart) return Smooth01(k / openPart);
            // For example, k = 0.775 gives (0.225 / 0.45) = 0.5, which eases to 0.5. At k = 1 the
            // door is shut.
            if (k > 0.55f) return Smooth01((1f - k) / 0.45f);
            return 1f;
        }

        private static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>Toggle rendering on a gear piece and its children. The GameObject
        ///  itself stays active.</summary>
        private static void SetRenderers(Transform p, bool on)
        {
            if (p == null) return;
            // Passing true includes renderers on inactive children.
            Renderer[] rs = p.GetComponentsInChildren<Renderer>(true);
            for (int j = 0; j < rs.Length; j++)
                if (rs[j] != null) rs[j].enabled = on;
        }

        private void SetWheelCollidersEnabled(bool on)
        {
            // This sets every wheel collider on the controller, not only gear pieces, and it runs
            // every frame.
            if (_controller == null || _controller.WheelColliders == null) return;
            var wheels = _controller.WheelColliders;
            for (int i = 0; i < wheels.Length; i++)
                if (wheels[i] != null) wheels[i].enabled = on;
        }

        private static void AddPart(string name, Kind k, ref BindState state)
        {
            Transform t = C130VehicleSetup.FindNamedModel(state.visual, name);
            if (t == null) return;
            state.list.Add(t);
            state.kinds.Add(k);
        }
    }
}

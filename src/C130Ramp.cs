using System;
using HarmonyLib;
using HmmwvMod;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Single-body rear gate: one rigid monolith rotates on one hinge.
    /// Fixtures ride along as children.
    /// No sub-body wings, no hatch-specific movers — K key closed ↔ open.
    /// </summary>
    internal class C130Ramp : MonoBehaviour
    {
        /// <summary>
        /// These are compile-time copies of the config values, so changing C130Config needs a
        /// rebuild of this class too.
        /// </summary>
        private const float RampFloorAngleDeg = C130Config.RampOpenAngle;
        private const float RampPetalAngleDeg = C130Config.RampUpperOpenAngle;
        private const float RampAnimSec = C130Config.RampAnimTime;

        private HumveeVehicleController _controller;
        private Transform _rampBody;
        private Transform[] _skins;
        private Vector3[] _skinRestLocalPos;
        private Quaternion[] _skinRestLocalRot;

        /// <summary>Fixed hull pivot — set once at preflight; never re-parented or streamed.</summary>
        private Transform _hinge;
        private Quaternion _hingeRest;
        /// <summary>
        /// The world rest rotation is kept next to the local one so RestoreClosed can set both.
        /// </summary>
        private Quaternion _hingeRestWorld;

        private Vector3 _bodyRestLocalPos;
        private Quaternion _bodyRestLocalRot;

        /// <summary>Inner petal (raider crate / ground_02) — second drive on its own hinge.</summary>
        private Transform _upper;
        private Transform _upperHinge;
        private Quaternion _upperHingeRest;
        private Quaternion _upperHingeRestWorld;
        private Vector3 _upperRestLocalPos;
        private Quaternion _upperRestLocalRot;

        private bool _open;
        private bool _wasOpen;   // last open state we played sfx for — edge detect
        private float _t;
        /// <summary>Rear cargo-bay door behind this ramp (native name c130_aft_door).</summary>
        private Collider _aftDoor;

        private BoxCollider _walk;
        private Transform _walkT;
        private AudioSource _sfx;
        // Ramp deploy/retract. Loaded in Initialize like every other pack clip.
        private AudioClip _openClip;
        private AudioClip _closeClip;

        internal bool IsOpen => _open;
        internal float Open01 => _t;

        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            if (visual == null) return;
            if (!C130VehicleSetup.TryFindRampAssembly(visual, out _rampBody, out _skins, out _upper)
                || _rampBody == null)
            {
                Plugin.Log.LogWarning("C-130 ramp: model_16 / skins not found");
                return;
            }

            // A null skin list becomes an empty array, so the rest-pose arrays and all loops below
            // can rely on a non-null array of matching length.
            if (_skins == null) _skins = Array.Empty<Transform>();
            _skinRestLocalPos = new Vector3[_skins.Length];
            _skinRestLocalRot = new Quaternion[_skins.Length];
            // This must run after the rest arrays above are allocated, because it writes into
            // them.
            GlueSkinsToBody();   // floor rides with model_16

            // The hinge must exist before BindWalk, which parents the walk volume under it and
            // does nothing without it.
            BindSharedHinge(visual);
            BindUpperPetal(visual);
            BindWalk();
            BindAftDoor();

            _sfx = gameObject.AddComponent<AudioSource>();
            // Linear rolloff means the gate sound fades to silence at maxDistance.
            _sfx.spatialBlend = 1f;        // full 3D — heard outside the bay too
            _sfx.minDistance = 8f;
            _sfx.maxDistance = 90f;
            _sfx.rolloffMode = AudioRolloffMode.Linear;
            _sfx.playOnAwake = false;
            _openClip = HumveeEngineAudio.TryLoadPackClip("c-130", "opened_back_gate", "opened back gate");
            _closeClip = HumveeEngineAudio.TryLoadPackClip("c-130", "closed_back_gate", "closed back gate");

            // This snaps hinge, body, skins and petal to the rest poses just captured, so the
            // first frame starts exactly closed.
            RestoreClosed();
            string skinsName = _skins.Length == 0 ? "none" : string.Join("+", Array.ConvertAll(_skins, t => t.name));
            string petalName = _upper != null ? _upper.name : "none";
            Plugin.Log.LogInfo(
                $"C-130 ramp body={_rampBody.name} floor={skinsName} upper={petalName} angle={RampFloorAngleDeg:F0}°");
        }

        /// <summary>
        /// body_03 must STAY a child of model_16 forever. A [model_16, body_03(floor), body_02(skin)]
        /// sibling cluster should NOT exist in a healthy import.
        /// </summary>
        private void GlueSkinsToBody()
        {
            if (_rampBody == null || _skins == null) return;
            for (int i = 0; i < _skins.Length; i++)
            {
                Transform skin = _skins[i];
                if (skin == null) continue;
                // Reparenting keeps the world pose, so gluing never moves the floor visually.
                if (skin.parent != _rampBody)
                    skin.SetParent(_rampBody, true);
                // The rest pose is read after reparenting, so it is relative to the ramp body.
                _skinRestLocalPos[i] = skin.localPosition;
                _skinRestLocalRot[i] = skin.localRotation;
                Plugin.Log.LogInfo($"C-130 ramp: floor skin {skin.name} → {_rampBody.name}");
            }
        }

        /// <summary>Heal streaming/desync: skins must follow model_16 forever (same visual object).</summary>
        private void KeepSkinsGlued()
        {
            if (_rampBody == null || _skins == null) return;
            for (int i = 0; i < _skins.Length; i++)
            {
                Transform skin = _skins[i];
                if (skin == null) continue;
                // Capture the glued local pose once at bind; only heal a wrong parent
                // here (snapping localPosition each frame fights the petal partner).
                if (skin.parent != _rampBody) skin.SetParent(_rampBody, true);
            }
        }

        private Bounds FloorBounds()
        {
            // This is the world-space union of the ramp body and floor-skin renderers. Hinge
            // placement and the walk volume both use it.
            Bounds bb = C130VehicleSetup.RendererBounds(_rampBody);
            if (_skins == null) return bb;
            for (int i = 0; i < _skins.Length; i++)
            {
                if (_skins[i] == null) continue;
                bb.Encapsulate(C130VehicleSetup.RendererBounds(_skins[i]));
            }
            return bb;
        }

        // ---------- public API ----------

        internal void SetOpen(bool on) => _open = on;

        /// <summary>Server / multiplayer helper.</summary>
        internal bool IsPlayerAtAperture(Vector3 worldPos)
        {
            // Encapsulate returns a world-axis AABB, so size.z is the extent along world Z.
            // Example: 40 gives an aperture point 16.8 behind the transform.
            Bounds c = C130VehicleSetup.Encapsulate(transform);
            Vector3 ap = transform.position - transform.forward * (c.size.z * 0.42f);
            ap.y = worldPos.y;
            return Vector3.Distance(worldPos, ap) < C130Config.CargoEnterDistance
                && worldPos.y > ap.y - 2.5f && worldPos.y < ap.y + 6f;
        }

        private void BindAftDoor()
        {
            Transform t = transform.Find("c130_aft_door");
            if (t != null) _aftDoor = t.GetComponent<Collider>();
            // The door box starts enabled because the ramp starts closed.
            SetAftDoorOpen(false);
        }

        private void SetAftDoorOpen(bool open)
        {
            // The collider is enabled exactly while the door is closed. Opening disables it so
            // players can pass.
            if (_aftDoor != null) _aftDoor.enabled = !open;
        }

        /// <summary>
        /// One hinge, one body: model_16 + floor planks + fixtures.
        /// No sub-body, no MatchLiveRenderersToBody, no hatch wings.
        /// </summary>
        private void BindSharedHinge(Transform hull)
        {
            if (_rampBody == null) return;

            Bounds bb = FloorBounds();
            _hinge = new GameObject("c130_ramp_hinge").transform;
            // Parented with local pose first and then placed in world space, so only the world
            // position and rotation set below matter.
            _hinge.SetParent(hull, false);
            // This puts the hinge near the top of the forward edge of the floor bounds, at 92% of
            // that edge's height.
            _hinge.position = HingeForwardHigh(bb, yFrac: 0.92f);
            _hinge.rotation = transform.rotation;
            _hingeRest = _hinge.localRotation;
            _hingeRestWorld = _hinge.rotation;

            // The body hangs from the hinge with its world pose kept. The closed pose matches the
            // import, and opening only rotates the hinge.
            _rampBody.SetParent(_hinge, true);
            _bodyRestLocalPos = _rampBody.localPosition;
            _bodyRestLocalRot = _rampBody.localRotation;
            // The skins are glued again so their rest poses are re-read after the body has moved
            // under the hinge.
            GlueSkinsToBody();
        }

        /// <summary>Raider crate — swings on its own hinge by RampPetalAngleDeg.</summary>
        private void BindUpperPetal(Transform hull)
        {
            if (_upper == null) return;
            Bounds upb = C130VehicleSetup.RendererBounds(_upper);
            _upperHinge = new GameObject("c130_ramp_upper_hinge").transform;
            _upperHinge.SetParent(hull, false);
            // Highest visual point on +forward of the petal's own bounds.
            _upperHinge.position = HingeForwardHigh(upb, yFrac: 0.95f);
            _upperHinge.rotation = transform.rotation;
            _upperHingeRest = _upperHinge.localRotation;
            _upperHingeRestWorld = _upperHinge.rotation;
            _upper.SetParent(_upperHinge, true);
            _upperRestLocalPos = _upper.localPosition;
            _upperRestLocalRot = _upper.localRotation;
            Plugin.Log.LogInfo(
                $"C-130 ramp upper petal={_upper.name} angle={RampPetalAngleDeg:F0}°");
        }

        private void BindWalk()
        {
            if (_hinge == null || _rampBody == null) return;
            GameObject go = new GameObject("c130_ramp_walk");
            _walkT = go.transform;
            // The walk volume lives under the hinge, so it swings with the ramp without per-frame
            // fitting.
            _walkT.SetParent(_hinge, false);
            _walk = go.AddComponent<BoxCollider>();
            FitWalkToRamp();
            _walk.isTrigger = true;
            // It stays off until Update sees the ramp far enough open.
            _walk.enabled = false;
            // Upper petal does not move the walk; no per-frame remap — ignore stays valid forever.
            WheelCollider[] wc = _controller != null ? _controller.WheelColliders : null;
            C130VehicleSetup.IgnoreAgainstWheels(_walk, wc);
            IgnoreAgainstHull(_walk);
        }

        /// <summary>
        /// Walk volume follows model_16 floor + skins (not ground_02 crate).
        /// </summary>
        private void FitWalkToRamp()
        {
            if (_walk == null || _walkT == null || _hinge == null || _rampBody == null) return;
            // The corners of the world AABB are re-boxed in hinge space, so the box stays aligned
            // with the closed ramp and rotates with the hinge.
            Vector3[] wc = C130VehicleSetup.BoundsCorners(FloorBounds());
            Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < wc.Length; i++)
            {
                Vector3 lp = _hinge.InverseTransformPoint(wc[i]);
                mn = Vector3.Min(mn, lp);
                mx = Vector3.Max(mx, lp);
            }
            Vector3 size = mx - mn;
            // A degenerate floor falls back to a fixed footprint, so the trigger never collapses
            // to a sliver.
            if (size.x < 0.4f) size.x = 2.2f;
            if (size.z < 0.4f) size.z = 2.8f;
            size.y = 0.14f;
            Vector3 center = (mn + mx) * 0.5f;
            // This is a thin slab resting on the bottom of the floor bounds. Its centre sits half
            // the 0.14 thickness above mn.y.
            center.y = mn.y + size.y * 0.5f;
            _walkT.localPosition = center;
            _walkT.localRotation = Quaternion.identity;
            _walk.center = Vector3.zero;
            _walk.size = size;
        }

        /// <summary>Highest verts on +aircraft-forward — where the ramp rides against the airframe when closed.</summary>
        private Vector3 HingeForwardHigh(Bounds bb, float yFrac)
        {
            Vector3 p = transform.forward;
            Vector3[] wc = C130VehicleSetup.BoundsCorners(bb);
            float maxFwd = float.MinValue;
            for (int i = 0; i < wc.Length; i++)
                maxFwd = Mathf.Max(maxFwd, Vector3.Dot(wc[i], p));
            // The band is 12% of the bounds depth, with a floor of 0.04. Example: depth 5 gives
            // 0.6. Corners within the band of the forward-most one are averaged.
            float band = Mathf.Max(0.04f, bb.size.z * 0.12f);
            Vector3 sum = Vector3.zero;
            int n = 0;
            float yMin = float.MaxValue, yMax = float.MinValue;
            for (int i = 0; i < wc.Length; i++)
            {
                if (maxFwd - Vector3.Dot(wc[i], p) > band) continue;
                sum += wc[i];
                n++;
                yMin = Mathf.Min(yMin, wc[i].y);
                yMax = Mathf.Max(yMax, wc[i].y);
            }
            Vector3 hinge = n > 0 ? sum / n : bb.center + p * (bb.extents.z * 0.92f);
            // Height is set by yFrac between the lowest and highest qualifying corners, so 0.92
            // sits near the top of the forward edge.
            hinge.y = Mathf.Lerp(yMin, yMax, Mathf.Clamp01(yFrac));
            return hinge;
        }

        // ---------- runtime open/close ----------

        private void Update()
        {
            // model_16 (body_03 floor) must never sit as sibling of body_02 — re-glue every frame.
            KeepSkinsGlued();

            // K key — driver or commander (anyone inside). Trunk GUI eats K while open.
            if (_controller != null && (_controller.IsDriverSeated()
                || (_controller.Seating != null && _controller.Seating.IsLocalPlayerCommander()))
                && !HumveeTrunk.IsLocalGuiOpen
                && (Input.GetKeyDown(KeyCode.K) || ZInput.GetKeyDown(KeyCode.K, true)))
            {
                // The key toggles only the target state. Animation and sound follow from _open
                // below, so remote state changes take the same path.
                _open = !_open;
                HumveeHud.Center(_open ? "Ramp OPEN — cargo bay" : "Ramp CLOSED");
                // Same RPC as top hatches.
                if (HumveeNet.IsOnlineSession() && _controller != null)
                    HumveeMultiplayer.Instance?.BroadcastEvent(
                        _controller.OwnerId,
                        _open ? HumveeNetEvent.HatchesOpen : HumveeNetEvent.HatchesClose);
                // Sound plays in the edge-detect block below — works for remote peers too.
            }

            // Play ramp SFX on open/close edge — runs for SetOpen (state sync/RPC) too, not just the
            // local key, so remote players hear it. _wasOpen prevents double-firing.
            if (_open != _wasOpen)
            {
                PlayRampSfx(_open);
                _wasOpen = _open;
            }

            // The 0.2 s floor keeps the step rate finite if the configured time is zero or
            // negative.
            float dur = Mathf.Max(0.2f, RampAnimSec);
            _t = Mathf.MoveTowards(_t, _open ? 1f : 0f, Time.deltaTime / dur);
            // Smoothstep eases both ends of the swing. Example: _t 0.25 gives 0.156, and _t 0.5
            // gives 0.5.
            float k = _t * _t * (3f - 2f * _t);
            // Near closed, the exact rest pose is written every frame rather than a tiny rotation,
            // so the closed ramp sits where it was imported.
            if (k < 0.012f)
            {
                RestoreClosed();
            }
            else
            {
                DriveMonolith(k);
            }

            if (_walk != null)
            {
                _walk.isTrigger = true;
                // The walk trigger comes on only once the ramp is 18% through its eased swing.
                _walk.enabled = k > 0.18f;
            }
            // The aft door follows linear progress, not the eased value, and opens just past the
            // halfway point.
            SetAftDoorOpen(_t > 0.55f);
        }

        private void IgnoreAgainstHull(Collider col)
        {
            if (col == null) return;
            // This includes inactive children, so hull colliders enabled later are also ignored.
            // The walk collider itself is skipped.
            Collider[] cols = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] == null || cols[i] == col) continue;
                Physics.IgnoreCollision(col, cols[i], true);
            }
        }

        private void RestoreClosed()
        {
            if (_hinge != null)
            {
                _hinge.rotation = _hingeRestWorld;
                _hinge.localRotation = _hingeRest;
            }
            if (_rampBody != null)
            {
                _rampBody.localPosition = _bodyRestLocalPos;
                _rampBody.localRotation = _bodyRestLocalRot;
            }
            if (_skins != null)
            {
                for (int i = 0; i < _skins.Length; i++)
                {
                    Transform skin = _skins[i];
                    if (skin == null) continue;
                    if (skin.parent != _rampBody && _rampBody != null)
                        skin.SetParent(_rampBody, true);
                    // The rest-pose arrays were sized from _skins in Initialize, so index i is
                    // always in range here.
                    skin.localPosition = _skinRestLocalPos[i];
                    skin.localRotation = _skinRestLocalRot[i];
                }
            }
            if (_upperHinge != null)
            {
                _upperHinge.rotation = _upperHingeRestWorld;
                _upperHinge.localRotation = _upperHingeRest;
            }
            if (_upper != null)
            {
                _upper.localPosition = _upperRestLocalPos;
                _upper.localRotation = _upperRestLocalRot;
            }
        }

        /// <summary>
        /// Both hinges from closed pose: body by RampFloorAngleDeg, petal by RampPetalAngleDeg.
        /// </summary>
        private void DriveMonolith(float k)
        {
            if (_hinge != null)
                _hinge.rotation = Quaternion.AngleAxis(k * RampFloorAngleDeg, transform.right) * (_hinge.parent.rotation * _hingeRest);
            if (_upperHinge != null)
                _upperHinge.rotation = Quaternion.AngleAxis(k * RampPetalAngleDeg, transform.right) * (_upperHinge.parent.rotation * _upperHingeRest);
        }

        private void PlayRampSfx(bool opening)
        {
            if (_sfx == null) return;
            AudioClip clip = opening ? _openClip : _closeClip;
            if (clip == null) return;
            // PlayOneShot lets an open and a close clip overlap if the state flips quickly.
            _sfx.PlayOneShot(clip, HumveeGameAudio.Scale(0.92f));
        }
    }
}

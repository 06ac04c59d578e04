using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Syncs one Humvee instance. The peer with simulation authority broadcasts its state;
    /// non-authority bodies stay kinematic (collidable) and follow the received snapshots.
    /// </summary>
    internal class HumveeNetworkSync : MonoBehaviour
    {
        /// <summary>
        /// Compared against the local player through HumveeMultiplayer.IsLocalOwner, and passed as
        /// the first argument to every BroadcastState call.
        /// </summary>
        private long _ownerId;
        private HumveeVehicleController _controller;
        private Rigidbody _rb;

        /// <summary>
        /// Time.time at which the next snapshot may be sent; it throttles the broadcast in Update.
        /// </summary>
        private float _nextSendAt;
        private float _nextVisualRefreshAt;
        /// <summary>
        /// Stays false until the first ApplyRemoteState. Until then FixedUpdate makes a
        /// non-authority body kinematic but does not move it.
        /// </summary>
        private bool _hasRemoteState;
        private Vector3 _remotePos;
        private Quaternion _remoteRot;
        private bool _remoteEngineOn;
        /// <summary>
        /// Until this Time.time, any incoming engineOn=true is turned into false. Only
        /// ForceRemoteEngine sets it.
        /// </summary>
        private float _ignoreRemoteEngineOnUntil;

        internal long OwnerId => _ownerId;

        /// <summary>
        /// Must run before any syncing happens. Update and FixedUpdate return before their sync
        /// steps while _controller or _rb is null.
        /// </summary>
        internal void Initialize(long ownerId, HumveeVehicleController controller)
        {
            _ownerId = ownerId;
            _controller = controller;
            _rb = GetComponent<Rigidbody>();
        }

        internal bool IsLocallyOwned()
        {
            return HumveeMultiplayer.IsLocalOwner(_ownerId);
        }

        internal bool HasLocalDriverAuthority()
        {
            return _controller != null
                && _controller.Seating != null
                && _controller.Seating.IsLocalPlayerInDriverSeat();
        }

        /// <summary>True when this peer runs steering/motor for this Humvee instance.</summary>
        internal bool IsSimAuthority()
        {
            // Checks run in order. A local driver always wins. A different driver in the seat
            // means that peer simulates. An empty driver seat (0) falls back to ownership.
            // Example: owner A with B driving gives false on A (driver B ≠ A) and true on B. With
            // no local player, localId is 0, so any seated driver gives false.
            if (HasLocalDriverAuthority())
            {
                return true;
            }

            long driver = _controller != null && _controller.Seating != null
                ? _controller.Seating.GetDriverOccupant()
                : 0L;
            long localId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (driver != 0L && driver != localId)
            {
                return false;
            }

            return IsLocallyOwned();
        }

        private void Update()
        {
            // Every 2 s, independent of the sync checks below, renderers under the "HumveeVisual"
            // child are made visible again.
            if (Time.time >= _nextVisualRefreshAt)
            {
                _nextVisualRefreshAt = Time.time + 2f;
                Transform visual = transform.Find("HumveeVisual");
                if (visual != null)
                {
                    HumveeVisualUtil.EnsureRenderersVisible(visual.gameObject);
                }
            }

            if (_controller == null
                || _rb == null
                || HumveeMultiplayer.Instance == null)
            {
                return;
            }

            if (!HumveeMultiplayer.IsOnlineSession() || !IsSimAuthority())
            {
                return;
            }

            if (Time.time < _nextSendAt)
            {
                return;
            }

            // A 0.05 s interval caps sending at about 20 snapshots per second. At lower frame
            // rates it is one per frame.
            _nextSendAt = Time.time + 0.05f;
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            // 0.25 is 0.5 squared. If the body has drifted more than 0.5 m from the transform, it
            // snaps to the transform before the broadcast.
            if ((_rb.position - pos).sqrMagnitude > 0.25f)
            {
                _rb.position = pos;
                _rb.rotation = rot;
            }

            HumveeMultiplayer.Instance.BroadcastState(
                _ownerId,
                pos,
                rot,
                _rb.linearVelocity,
                _rb.angularVelocity,
                _controller.EngineOn,
                _controller.ParkingBrake,
                _controller.LightsOn,
                _controller.CurrentSteerAngle,
                _controller.IsBraking);
        }

        private void FixedUpdate()
        {
            if (_controller == null || _rb == null)
            {
                return;
            }

            // Offline: a park-anchored body keeps its current kinematic state, and any other body
            // is switched to dynamic.
            if (!HumveeMultiplayer.IsOnlineSession())
            {
                if (_controller.IsParkAnchored)
                {
                    return;
                }

                if (_rb.isKinematic)
                {
                    SetDynamic();
                }

                return;
            }

            if (IsSimAuthority())
            {
                // Authority stays kinematic while park-anchored or held as online-empty, and
                // otherwise switches to dynamic to run the physics.
                if (!_controller.IsParkAnchored
                    && !_controller.IsOnlineEmptyHeld
                    && _rb.isKinematic)
                {
                    SetDynamic();
                }

                return;
            }

            // A non-authority peer drops its local park anchor, so the received pose controls the
            // body.
            if (_controller.IsParkAnchored)
            {
                _controller.ClearParkAnchorFromNetwork();
            }

            if (!_rb.isKinematic)
            {
                SetKinematicCollidable();
            }

            if (!_hasRemoteState)
            {
                return;
            }

            // 9 is 3 squared. Beyond 3 m the body snaps to the pose. Closer, it blends, e.g.
            // fixedDeltaTime 0.02 × 14 = 0.28 of the remaining gap per step.
            if ((_rb.position - _remotePos).sqrMagnitude > 9f)
            {
                _rb.position = _remotePos;
                _rb.rotation = _remoteRot;
            }
            else
            {
                float lerp = Mathf.Clamp01(Time.fixedDeltaTime * 14f);
                _rb.MovePosition(Vector3.Lerp(_rb.position, _remotePos, lerp));
                _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, _remoteRot, lerp));
            }

            // Re-applied every physics step from the last snapshot, or from ForceRemoteEngine's
            // value if that ran later.
            _controller.SetEngineStateSilently(_remoteEngineOn);
        }

        private void SetKinematicCollidable()
        {
            // A kinematic body still collides. ContinuousSpeculative is the continuous mode Unity
            // allows on kinematic bodies.
            _rb.isKinematic = true;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        }

        private void SetDynamic()
        {
            _rb.isKinematic = false;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }

        /// <summary>
        /// Stores the latest snapshot. On non-authority peers it also copies drive inputs into the
        /// controller and places the body directly at the snapshot pose, so FixedUpdate's blend
        /// starts from there.
        /// </summary>
        internal void ApplyRemoteState(Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel, bool engineOn,
            bool parking = false, bool lights = false, float steer = 0f, bool braking = false)
        {
            _hasRemoteState = true;
            _remotePos = pos;
            _remoteRot = rot;
            // Engine-on snapshots inside the suppression window count as engine off. Engine-off
            // snapshots always pass.
            if (engineOn && Time.time < _ignoreRemoteEngineOnUntil)
            {
                engineOn = false;
            }

            _remoteEngineOn = engineOn;

            if (_controller != null && !IsSimAuthority())
            {
                _controller.ParkingBrake = parking;
                _controller.LightsOn = lights;
                _controller.RemoteSteerAngle = steer;
                _controller.RemoteBraking = braking;
                // Forward speed is the velocity projected onto the snapshot's forward axis.
                // Example: velocity (0,0,10) with identity rotation gives 10, and reversing at
                // that speed gives -10.
                _controller.RemoteForwardSpeed = Vector3.Dot(vel, rot * Vector3.forward);
                _controller.ApplyRemoteDriveStats(vel, rot, braking);
                _controller.SyncParkedSteerFromNetwork(steer);
            }

            if (_rb != null && !IsSimAuthority())
            {
                _rb.position = pos;
                _rb.rotation = rot;
            }
        }

        /// <param name="ignoreStaleOnSeconds">When turning the engine OFF, ignore later IsOn=1
        /// snapshots (racing pre-off packets) for this long so the remote stop is not undone.</param>
        internal void ForceRemoteEngine(bool on, float ignoreStaleOnSeconds = 0f)
        {
            // Turning the engine on clears the window. Turning it off at Time.time 100 with 1.5
            // ignores engine-on until 101.5. Negative values are clamped to 0.
            _ignoreRemoteEngineOnUntil = on
                ? 0f
                : Time.time + Mathf.Max(0f, ignoreStaleOnSeconds);
            _remoteEngineOn = on;
            if (_controller != null)
            {
                _controller.SetEngineStateSilently(on);
            }
        }
    }
}

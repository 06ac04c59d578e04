/*
 * Lets the local player walk around inside the aircraft's cargo hold while the rear ramp is open.
 * Update runs a small state machine: from outside, pressing use near the ramp aperture calls
 * StartWalk, which parents the player to the "c130_cargo_hold" child and turns off their physics
 * and colliders. While walking, TickWalk moves the player each frame inside a clamped box in hold
 * space. StopWalk undoes all of this, either in place or by setting the player down behind the
 * hull. Taking a seat, ReleaseLocal and OnDestroy all end the walk in place.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>Walk inside cargo bay when ramp is open. E enters; E at ramp exits.</summary>
    internal class C130CargoWalk : MonoBehaviour
    {
        private HumveeVehicleController _controller;
        private C130Ramp _ramp;
        /// <summary>
        /// Cargo hold child that serves as the movement frame; it may be absent at Initialize, so
        /// Update keeps looking it up by name while it is null.
        /// </summary>
        private Transform _hold;
        private bool _walking;
        /// <summary>
        /// Player captured at StartWalk, so StopWalk releases that same player even if the local
        /// player reference has changed; cleared at the end of StopWalk.
        /// </summary>
        private Player _player;

        /// <summary>
        /// True only while a walk is active and the captured player is the current local player.
        /// </summary>
        internal bool IsLocalWalking =>
            _walking && _player == Player.m_localPlayer;

        internal void Initialize(HumveeVehicleController controller)
        {
            _controller = controller;
            _ramp = GetComponent<C130Ramp>();
            _hold = transform.Find("c130_cargo_hold");
        }

        private void Update()
        {
            if (_hold == null)
                _hold = transform.Find("c130_cargo_hold");
            Player player = Player.m_localPlayer;
            if (player == null)
                return;
            // A seat wins over walking: the walk ends in place, and neither the entry prompt nor
            // the exit check runs that frame.
            if (HumveeSeating.IsLocalPlayerSeatedNow())
            {
                if (_walking) StopWalk(false);
                return;
            }
            if (_walking)
            {
                TickWalk(player);
                // Exit needs the ramp to still be open and the player to be at the aperture;
                // TickWalk has already applied this frame's movement before the check.
                if (HumveeInput.WasUsePressed() && _ramp != null && _ramp.IsOpen &&
                    NearAperture(player.transform.position))
                    StopWalk(true);
                return;
            }
            if (_ramp == null || !_ramp.IsOpen)
                return;
            if (HumveeTrunk.IsLocalGuiOpen)
                return;
            if (!NearAperture(player.transform.position))
                return;
            if (HumveeInput.WasUsePressed())
                StartWalk(player);
        }

        private void OnGUI()
        {
            if (_walking || _ramp == null || !_ramp.IsOpen)
                return;
            Player player = Player.m_localPlayer;
            if (player == null || HumveeSeating.IsLocalPlayerSeatedNow())
                return;
            if (!NearAperture(player.transform.position))
                return;
            HumveeInteractPrompt.Draw("[E] Cargo bay");
        }

        internal void ReleaseLocal()
        {
            if (_walking)
                StopWalk(false);
        }

        private void StartWalk(Player player)
        {
            // Without the hold there is no frame to walk in, so entry is refused silently and
            // _walking stays false.
            if (player == null || _hold == null)
                return;
            _player = player;
            _walking = true;
            // Detach is blocked for the whole walk so seating code does not pull the player away;
            // StopWalk sets it back to false.
            HumveeSeating.BlockDetach = true;
            HumveePlayerUtil.SetPlayerPhysicsLocked(player, true);
            HumveePlayerUtil.SetCollidersEnabled(player, false);
            HumveePlayerUtil.SetSeatedPose(player, false);
            // Keep character visibly standing — marines walk in the Herc bay.
            HumveePlayerUtil.SetPlayerBodyVisible(player, true);
            // The start point is 0.95 above the hold origin and 1.8 behind it along the hold's own
            // axes; with an unrotated hold at the world origin this gives (0, 0.95, -1.8).
            // TickWalk pins the same 0.95 height in hold-local space.
            Vector3 cabinStart = _hold.position + _hold.up * 0.95f - _hold.forward * 1.8f;
            // Parenting with worldPositionStays true keeps the player riding along with the
            // aircraft while walking.
            player.transform.SetParent(_hold, true);
            HumveePlayerUtil.SetTransformDirect(
                player,
                cabinStart,
                Quaternion.LookRotation(_hold.forward, _hold.up));
            HumveeHud.Center("Cargo — WASD walk, Shift run, [E] at ramp to exit");
        }

        private void StopWalk(bool toRamp)
        {
            Player player = _player != null ? _player : Player.m_localPlayer;
            _walking = false;
            HumveeSeating.BlockDetach = false;
            if (player != null)
            {
                // The player is unparented before physics and colliders come back, so the hold no
                // longer carries them once physics resumes.
                player.transform.SetParent(null, true);
                HumveePlayerUtil.SetPlayerPhysicsLocked(player, false);
                HumveePlayerUtil.SetCollidersEnabled(player, true);
                // With toRamp the player is placed 8 units behind the aircraft root and 0.4 up,
                // facing aft; without it they stay at their current world position.
                if (toRamp)
                {
                    // Step back outside the aperture toward tarmac outside the hull.
                    Vector3 outside = transform.position
                        - transform.forward * 8.0f
                        + transform.up * 0.4f;
                    HumveePlayerUtil.SetTransformDirect(
                        player,
                        outside,
                        Quaternion.LookRotation(-transform.forward, Vector3.up));
                }
            }
            _player = null;
        }

        private void TickWalk(Player player)
        {
            if (player == null || _hold == null)
                return;
            // Either Shift key selects CargoRunSpeed (7.2) instead of CargoWalkSpeed (4.6).
            bool sprint = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            float speed = sprint ? C130Config.CargoRunSpeed : C130Config.CargoWalkSpeed;
            Vector3 input = Vector3.zero;
            // Each key is read from both Unity Input and ZInput. Opposite keys cancel, so W held
            // with S gives zero input and falls through to the idle branch.
            if (Input.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.W)) input += Vector3.forward;
            if (Input.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.S)) input += Vector3.back;
            if (Input.GetKey(KeyCode.A) || ZInput.GetKey(KeyCode.A)) input += Vector3.left;
            if (Input.GetKey(KeyCode.D) || ZInput.GetKey(KeyCode.D)) input += Vector3.right;

            if (input.sqrMagnitude > 0.001f)
            {
                // Normalising keeps diagonals at the same speed: W plus D gives (1, 0, 1), which
                // becomes about (0.71, 0, 0.71).
                input.Normalize();
                // The key vector is in hold space, so rotating it by the hold rotation makes W
                // always move toward the hold's forward, whatever the aircraft's heading.
                Vector3 step = _hold.rotation * input * (speed * Time.deltaTime);
                Vector3 nextWorld = player.transform.position + step;
                Vector3 local = _hold.InverseTransformPoint(nextWorld);
                // Clamped in hold-local space: x stays within ±CargoHalfWidth (±1.55), z stays
                // within -8.5 to 6.5, and y is forced to 0.95. A step that would reach z 6.7 stops
                // at 6.5.
                local.x = Mathf.Clamp(local.x, -C130Config.CargoHalfWidth, C130Config.CargoHalfWidth);
                local.y = 0.95f;
                local.z = Mathf.Clamp(local.z, -8.5f, 6.5f);
                Vector3 pos = _hold.TransformPoint(local);
                // Facing follows the move direction flattened onto the hold floor, so pressing
                // only S turns the player to face aft. If the flattened vector is near zero, the
                // current rotation is kept.
                Vector3 flatFwd = Vector3.ProjectOnPlane(_hold.rotation * input, _hold.up);
                Quaternion look = flatFwd.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(flatFwd, _hold.up)
                    : player.transform.rotation;
                HumveePlayerUtil.SetTransformDirect(player, pos, look);
            }
            else
            {
                // With no input only the height is re-pinned to 0.95 in hold space; x and z stay
                // as they are.
                Vector3 local = _hold.InverseTransformPoint(player.transform.position);
                local.y = 0.95f;
                HumveePlayerUtil.SyncPositionOnly(player, _hold.TransformPoint(local));
            }
        }

        private bool NearAperture(Vector3 pos)
        {
            // When a ramp is present, its own aperture test decides. Otherwise the player must be
            // within CargoEnterDistance (5.4) of a point 10 units behind the aircraft root.
            if (_ramp != null)
                return _ramp.IsPlayerAtAperture(pos);
            Vector3 outside = transform.position - transform.forward * 10f;
            return Vector3.Distance(pos, outside) < C130Config.CargoEnterDistance;
        }

        private void OnDestroy()
        {
            // Ends an active walk if this component is destroyed, so the player is unparented and
            // gets physics and colliders back.
            if (_walking)
                StopWalk(false);
        }
    }
}

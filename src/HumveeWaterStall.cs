/*
 * Watches whether a point at roof height on the vehicle sits below calm water and, once it has
 * stayed there for FloodSeconds, switches the engine off and tells the player once. Update samples
 * the water every CheckCooldown seconds, while BlocksEngineStart samples at once so an
 * engine-start check sees a current result. Initialize must run first: it stores the controller
 * and measures a hull grid whose roof height places the sample point, with a point 2.4 m above the
 * root as the fallback. In online sessions only the simulation authority samples; other peers keep
 * their last RoofUnderWater value.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Deep-water engine flood: roof interior point under calm sea / river for ~2s → stall.
    /// </summary>
    internal class HumveeWaterStall : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unbroken submersion before the engine floods, timed from _submergeStarted.
        /// </summary>
        internal const float FloodSeconds = 2f;
        internal const float CheckCooldown = 0.25f;
        /// <summary>
        /// Water must stand this far above the roof point to count, so a surface level with the
        /// roof does not start the flood timer.
        /// </summary>
        internal const float RoofHysteresis = 0.08f;

        private HumveeVehicleController _controller;
        private Transform _root;
        private HumveeHullMeasure.Grid _grid;
        private bool _haveGrid;
        /// <summary>
        /// Negative means the roof is not under water; it is reset to -1 whenever a sample finds
        /// the roof clear.
        /// </summary>
        private float _submergeStarted = -1f;
        private float _nextCheck;
        /// <summary>
        /// Limits the HUD message and log to once per submersion, while the engine shutdown in
        /// FloodEngine can repeat on every tick.
        /// </summary>
        private bool _notifiedFlood;

        internal bool RoofUnderWater { get; private set; }

        internal void Initialize(HumveeVehicleController controller, Transform visual)
        {
            _controller = controller;
            _root = transform;
            string id = controller != null ? controller.VehicleId : "humvee";
            // On failure _haveGrid stays false and GetRoofWorldPoint uses the fixed 2.4 m offset
            // instead of the measured roof height.
            _haveGrid = HumveeHullMeasure.TryMeasure(_root, visual, id, out _grid);
            if (_haveGrid)
                HumveeHullMeasure.LogGrid(_grid);
            else
                Plugin.Log.LogWarning($"Hull grid failed for '{id}' — using 2.4 m roof fallback.");
        }

        internal bool BlocksEngineStart()
        {
            TickWater();
            return RoofUnderWater;
        }

        private void Update()
        {
            // Throttle based on Time.time: a check at t=10.0 means the next one runs no earlier
            // than t=10.25.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckCooldown;
            TickWater();
        }

        private void TickWater()
        {
            if (_controller == null || _root == null) return;

            if (HumveeNet.IsOnlineSession())
            {
                HumveeNetworkSync net = GetComponent<HumveeNetworkSync>();
                // A peer without simulation authority returns here, so RoofUnderWater keeps
                // whatever value it last had.
                if (net != null && !net.IsSimAuthority()) return;
            }

            RoofUnderWater = RoofIsUnderWater();

            // Vehicle-specific overrides run after sampling and clear the result: a floating or
            // swim-armed vehicle is exempt only while upright, meaning its up axis has a dot
            // product above 0.35 with world up.
            if (LavAdConfig.IsLavAd(_controller.VehicleId))
            {
                LavAdBuoyancy buoy = GetComponent<LavAdBuoyancy>();
                bool upright = Vector3.Dot(transform.up, Vector3.up) > 0.35f;
                if (buoy != null && buoy.IsFloating && upright)
                    RoofUnderWater = false;
                if (buoy != null && buoy.SwimArmed && upright)
                    RoofUnderWater = false;
            }

            if (C130Config.IsC130(_controller.VehicleId))
            {
                C130Flight c130 = GetComponent<C130Flight>();
                if (c130 != null && c130.Airborne)
                    RoofUnderWater = false;
            }

            if (RoofUnderWater)
            {
                if (_submergeStarted < 0f)
                    _submergeStarted = Time.time;
                // Example: the roof goes under at t=5.0 and ticks come every 0.25 s, so the first
                // tick at or after t=7.0 floods the engine.
                if (Time.time - _submergeStarted >= FloodSeconds)
                    FloodEngine();
            }
            else
            {
                _submergeStarted = -1f;
                _notifiedFlood = false;
            }
        }

        private bool RoofIsUnderWater()
        {
            Vector3 roof = GetRoofWorldPoint();
            if (!HumveeWheelEffects.TryGetCalmSurface(roof, out float waterY, out _))
                return false;
            // Example: roof at y=1.00 and water at y=1.05 is not submerged, because the water must
            // be above 1.08.
            return waterY > roof.y + RoofHysteresis;
        }

        private Vector3 GetRoofWorldPoint()
        {
            if (_haveGrid)
                return _root.TransformPoint(new Vector3(0f, _grid.RoofLocalY, 0f));
            return _root.position + Vector3.up * 2.4f;
        }

        private void FloodEngine()
        {
            // With the engine already off, the stall sound and network event are skipped, but the
            // one-time notice below still runs.
            if (_controller.EngineOn)
            {
                _controller.SetEngineStateSilently(false);
                GetComponent<HumveeEngineAudio>()?.PlayFloodedStall();
                if (HumveeNet.IsOnlineSession())
                    HumveeMultiplayer.Instance?.BroadcastEvent(_controller.OwnerId, HumveeNetEvent.EngineStall);
            }

            if (_notifiedFlood) return;
            _notifiedFlood = true;

            HumveeHud.Center("Engine flooded — roof under water. Clear the roof, then [J]");
            Plugin.Log.LogInfo($"Engine flooded ({_grid.Display}): roof under water ≥ {FloodSeconds:F0}s  H={_grid.Height:F2}m");
        }
    }
}

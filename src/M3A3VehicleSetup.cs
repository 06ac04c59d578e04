/*
 * Forwards each tracked-vehicle setup step to the matching TrackedVehicleSetup method, adding
 * M3A3Config.VehicleId as the vehicle argument, and returns that method's result unchanged. It
 * keeps no state of its own. Call order, shared state and every per-vehicle number are those of
 * TrackedVehicleSetup for this id.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// M3A3 Bradley setup — same tracked architecture as the M1A2; every step
    /// goes through <see cref="TrackedVehicleSetup"/> with the Bradley's id.
    /// </summary>
    internal static class M3A3VehicleSetup
    {
        internal static void ApplySpawnScale(GameObject visual)
        {
            TrackedVehicleSetup.ApplySpawnScale(visual, M3A3Config.VehicleId);
        }

        /// <summary>
        /// The wheel step maps onto SetupTrackColliders. The tuple of colliders, hub transforms,
        /// steer flags and average radius comes back exactly as built there.
        /// </summary>
        internal static (WheelCollider[] wheels, Transform[] hubs, bool[] steer, float avgRadius) SetupWheelColliders(
            Transform root,
            Transform visualRoot)
        {
            return TrackedVehicleSetup.SetupTrackColliders(root, visualRoot, M3A3Config.VehicleId);
        }

        /// <summary>
        /// The three boxes and the wheel array are handed over untouched; any sizing happens in
        /// TrackedVehicleSetup.
        /// </summary>
        internal static void ApplyBodyColliders(
            Transform root,
            BoxCollider body,
            BoxCollider hood,
            BoxCollider trunk,
            WheelCollider[] wheels,
            Transform visualRoot)
        {
            TrackedVehicleSetup.ApplyBodyColliders(root, body, hood, trunk, wheels, visualRoot, M3A3Config.VehicleId);
        }

        /// <summary>
        /// Returns world-space bounds, unlike the local seat positions from TryGetSeatLocals.
        /// </summary>
        internal static Bounds GetCabinWorldBounds(Transform root, WheelCollider[] wheels, Transform visualRoot)
        {
            return TrackedVehicleSetup.GetCabinWorldBounds(root, wheels, visualRoot, M3A3Config.VehicleId);
        }

        internal static Vector3 ComputeCenterOfMass(Transform root, WheelCollider[] wheels)
        {
            return TrackedVehicleSetup.ComputeCenterOfMass(root, wheels, M3A3Config.VehicleId);
        }

        internal static void ApplyAntiRoll(Rigidbody rb, WheelCollider[] wheels)
        {
            TrackedVehicleSetup.ApplyAntiRoll(rb, wheels, M3A3Config.VehicleId);
        }

        internal static void SnapToGround(
            Transform root,
            WheelCollider[] wheels,
            Transform visualRoot,
            Transform[] hubs)
        {
            TrackedVehicleSetup.SnapToGround(root, wheels, visualRoot, hubs, M3A3Config.VehicleId);
        }

        /// <summary>
        /// The id goes before the out argument here, matching TrackedVehicleSetup's signature. The
        /// bool and the locals array come straight from that call.
        /// </summary>
        internal static bool TryGetSeatLocals(Transform vehicleRoot, Transform visual, out Vector3[] locals)
        {
            return TrackedVehicleSetup.TryGetSeatLocals(vehicleRoot, visual, M3A3Config.VehicleId, out locals);
        }
    }
}

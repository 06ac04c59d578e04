/*
 * Lets a hammer hit dismantle a vehicle. Initialize must hand in the vehicle controller so the
 * owner id is known; without it the id is 0. Damage ignores every hit except one from a player
 * holding a hammer, then calls DestroyFromHammer. Online with an owner id, it only asks the
 * multiplayer component to remove the vehicle. Offline or with no owner, it drops the trunk
 * contents, clears the spawner's reference and destroys the object. IsPlayerLookingAt is a
 * separate distance and raycast test.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HmmwvMod
{
    internal class HumveeDestructible : MonoBehaviour, IDestructible
    {
        /// <summary>
        /// Reflected private right-hand item; if the field is missing, IsHammerEquipped always
        /// returns false.
        /// </summary>
        private static readonly FieldInfo RightItemField =
            typeof(Humanoid).GetField("m_rightItem",
                BindingFlags.Instance | BindingFlags.NonPublic);

        private HumveeVehicleController _controller;

        internal void Initialize(HumveeVehicleController controller) =>
            _controller = controller;

        public DestructibleType GetDestructibleType() => DestructibleType.Default;

        public void Damage(HitData hit)
        {
            if (hit == null)
                return;

            var attacker = hit.GetAttacker() as Player;
            if (attacker == null || !IsHammerEquipped(attacker))
                return;

            DestroyFromHammer();
        }

        internal void DestroyFromHammer()
        {
            Plugin.Log.LogInfo("Vehicle dismantled with hammer.");
            long ownerId = _controller != null ? _controller.OwnerId : 0;

            // Online removal goes through the multiplayer request and skips the local trunk drop
            // and destroy.
            if (HumveeNet.IsOnlineSession() && ownerId != 0)
            {
                HumveeMultiplayer.Instance?.RequestRemove(ownerId);
                return;
            }

            var trunk = GetComponent<HumveeTrunk>();
            trunk?.DropContents();
            HumveeSpawner.Instance?.ClearSpawnedReference(gameObject);
            UnityEngine.Object.Destroy(gameObject);
        }

        internal static bool IsHammerEquipped(Player player)
        {
            if (player == null)
                return false;

            var item = RightItemField?.GetValue(player) as ItemDrop.ItemData;
            if (item?.m_shared == null)
                return false;

            string name = (item.m_shared.m_name ?? "").ToLowerInvariant();
            // Matches by substring of the lowercased shared item name, so any item whose name
            // contains one of these strings counts as a hammer.
            return name.Contains("hammer") || name.Contains("$item_hammer") || name.Contains("молот");
        }

        internal static bool IsPlayerLookingAt(Transform vehicle, Player player, float maxDistance = 8f)
        {
            if (vehicle == null || player == null)
                return false;

            if (Vector3.Distance(player.transform.position, vehicle.position) > maxDistance)
                return false;

            Vector3 origin = player.GetEyePoint();
            Vector3 dir = player.GetLookDir();
            // The ray hits all layers but ignores triggers, and counts only if the first collider
            // hit is part of the vehicle's hierarchy. Anything in front blocks it.
            if (Physics.Raycast(origin, dir, out RaycastHit hit, maxDistance, ~0,
                    QueryTriggerInteraction.Ignore))
            {
                return hit.collider != null && hit.collider.transform.IsChildOf(vehicle);
            }

            // Used only when the ray hits nothing. Example: with maxDistance 8, the eye must be
            // within 5.2 units of the vehicle's pivot.
            return Vector3.Distance(origin, vehicle.position) < maxDistance * 0.65f;
        }
    }
}

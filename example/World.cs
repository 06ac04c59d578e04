/*
 * Builds the Valheim side the plug-in runs against: session managers, a camera, HUDs, a set of
 * item prefabs, flat ground and the local player. Each command method then acts on that player and
 * runs one frame. Item prefabs are registered with both ObjectDB and ZNetScene. ItemData hands out
 * a clone, so equipping or dropping leaves the prefab's data as it was. At most one water volume
 * exists, kept in a field and replaced on each water command.
 */
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CarVehicleMod.Example
{
    /// <summary>Valheim's part: the session, the HUDs, the camera, the items, the ground and the local player.</summary>
    public sealed partial class Host
    {
        /// <summary>
        /// Given to ZNet as the world's name.
        /// </summary>
        public const string WorldName = "Midgard";

        /// <summary>
        /// Reads the static that BuildWorld sets, so it holds the player built most recently.
        /// </summary>
        public Player Player => Player.m_localPlayer;

        /// <summary>
        /// Null when water is off.
        /// </summary>
        private GameObject _water;

        private static void BuildWorld(bool online)
        {
            var main = new GameObject("_GameMain");
            var znet = main.AddComponent<ZNet>();
            znet.m_worldName = WorldName;
            // Online adds one peer with id 2. Offline, the peer list stays empty.
            if (online) znet.m_peers.Add(new ZNetPeer(2L, "Peer"));
            // Item registers prefabs through ObjectDB.instance and ZNetScene.instance, so both
            // components are added before any item is built.
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();
            main.AddComponent<AudioMan>();
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            var hud = new GameObject("_Hud");
            hud.AddComponent<MessageHud>();
            hud.AddComponent<InventoryGui>();
            hud.AddComponent<EnemyHud>();

            // item prefabs live under an inactive holder, so they never wake
            var prefabs = new GameObject("_Prefabs");
            // The holder is made inactive before any item is parented to it.
            prefabs.SetActive(false);
            Item(prefabs.transform, "Wood", "$item_wood", 50, ItemDrop.ItemData.ItemType.Material);
            Item(prefabs.transform, "Stone", "$item_stone", 50, ItemDrop.ItemData.ItemType.Material);
            Item(prefabs.transform, "Flint", "$item_flint", 50, ItemDrop.ItemData.ItemType.Material);
            Item(prefabs.transform, "Raspberry", "$item_raspberries", 50, ItemDrop.ItemData.ItemType.Consumable);
            Item(prefabs.transform, "Coins", "$item_coins", 999, ItemDrop.ItemData.ItemType.Material);
            Item(prefabs.transform, "SwordIron", "$item_sword_iron", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            Item(prefabs.transform, "Hammer", "$item_hammer", 1, ItemDrop.ItemData.ItemType.Tool);

            // A 1000 by 1 by 1000 box centred half a unit down, so its top face is at y = 0 and
            // spans -500 to 500 in x and z.
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(1000f, 1f, 1000f);
            box.center = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<Heightmap>();

            var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            player.AddComponent<Rigidbody>();
            var capsule = player.AddComponent<CapsuleCollider>();
            // Centre 0.9 with height 1.8 puts the capsule from y 0 to 1.8 above the transform,
            // with the feet at the player's position.
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            player.AddComponent<ZNetView>();
            player.AddComponent<ZSyncAnimation>();
            // The local player is set as soon as the Player component exists, before FootStep and
            // CharacterAnimEvent are added.
            Player.m_localPlayer = player.AddComponent<Player>();
            player.AddComponent<FootStep>();
            player.AddComponent<CharacterAnimEvent>();
        }

        private static void Item(Transform holder, string name, string sharedName, int maxStack, ItemDrop.ItemData.ItemType type)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder, false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = sharedName;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            drop.m_itemData.m_shared.m_itemType = type;
            go.AddComponent<BoxCollider>();
            go.AddComponent<ZNetView>();
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
        }

        public void At(Vector3 position, float? yaw)
        {
            Player.transform.position = position;
            if (yaw.HasValue) Player.transform.rotation = Quaternion.Euler(0f, yaw.Value, 0f);
            Frames(1);
        }

        private static ItemDrop.ItemData ItemData(string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            // Cloned so that changes to the handed-out item do not reach the prefab. m_dropPrefab
            // points back at the prefab the item came from.
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            return data;
        }

        public void Equip(string item)
        {
            Player.EquipItem(ItemData(item));
            Frames(1);
        }

        public void Drop(string item, int count)
        {
            Transform p = Player.transform;
            // Drops 1.5 units ahead and 0.5 up: a player at the origin facing +z drops at (0, 0.5,
            // 1.5).
            ItemDrop.DropItem(ItemData(item), count, p.position + p.forward * 1.5f + Vector3.up * 0.5f, Quaternion.identity);
            Frames(1);
        }

        public bool Put(string item, int count)
        {
            Container shown = InventoryGui.instance.GetCurrentContainer();
            // Counts as added only when a container is shown and AddItem returns a non-null item.
            bool added = shown != null && shown.GetInventory().AddItem(item, count, 1, 0, 0L, "") != null;
            if (!added) System.Console.WriteLine(shown == null ? "no container is shown" : $"{item} x{count} does not fit");
            Frames(1);
            return added;
        }

        /// <summary>A creature's hit on the local player: <paramref name="damage"/> blunt damage.</summary>
        public void Hit(float damage)
        {
            var hit = new HitData { m_hitType = HitData.HitType.EnemyHit, m_point = Player.transform.position };
            hit.m_damage.m_blunt = damage;
            Player.Damage(hit);
            Frames(1);
        }

        public void Water(string level)
        {
            // The old volume is destroyed first, so "off" only removes it.
            if (_water != null) Object.Destroy(_water);
            _water = null;
            if (level != "off")
            {
                _water = new GameObject("WaterVolume");
                // "water 1.5" puts the volume at y = 1.5, above the ground's top at 0.
                _water.transform.position = new Vector3(0f, float.Parse(level, System.Globalization.CultureInfo.InvariantCulture), 0f);
                _water.AddComponent<WaterVolume>();
            }
            Frames(1);
        }
    }
}

// Stand-in for Valheim's items (not the real game): ObjectDB, ItemDrop, Inventory (a width x height grid that
// stacks), Container, InventoryGui and InventoryGrid. Nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Harmony patch targets are marked NoInlining so that an inlined copy never bypasses a patch.

/// <summary>The item prefabs (the host fills m_items).</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }

    public List<GameObject> m_items = new List<GameObject>(); // host: one ItemDrop prefab per item

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p && p.name == name);
}

/// <summary>An item lying in the world; every live one is in s_instances.</summary>
public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ZNetView.GetPrefabName(gameObject.name));
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Puts amount of the item on the ground as a new instance of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    [System.Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, Tool, Misc }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        [System.NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy that shares m_shared, as the game's does.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
        }
    }
}

/// <summary>A grid of m_width x m_height slots; items of one name and quality stack up to their max stack size.</summary>
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public System.Action m_onChanged;

    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;


    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) n += item.m_stack;
        return n;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack < 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (Stacks(other, item)) room += other.m_shared.m_maxStackSize - other.m_stack;
        return room >= stack;
    }

    /// <summary>Adds the whole stack (onto stacks of the same item first, then into free slots), or nothing.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_stack <= 0 || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (left == 0) break;
            if (!Stacks(other, item)) continue;
            int n = Mathf.Min(left, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += n;
            left -= n;
        }
        for (bool first = true; left > 0; first = false)
        {
            ItemDrop.ItemData slotItem = first ? item : item.Clone();
            slotItem.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            slotItem.m_gridPos = FindEmptySlot();
            m_inventory.Add(slotItem);
            left -= slotItem.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Adds stack of the ObjectDB item called name; the added item, or null when it does not fit.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_dropPrefab = prefab;
        return AddItem(item) ? item : null;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() => m_onChanged?.Invoke();

    /// <summary>Writes each item as prefab name, stack, quality, variant and slot.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    /// <summary>Replaces the contents with what Save wrote (items ObjectDB does not know are left out).</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_gridPos = pos;
            item.m_dropPrefab = prefab;
            m_inventory.Add(item);
        }
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_stack < a.m_shared.m_maxStackSize;

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y))
                    return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

/// <summary>A chest: one inventory, kept in its ZDO (saved on every change, loaded on Awake).</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Every item falls out onto the ground by the container.</summary>
    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_dropPrefab != null)
                ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    /// <summary>Opens the inventory GUI on this container.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        long playerID = character is Player p ? p.GetPlayerID() : 0L;
        if (!CheckAccess(playerID)) return true;
        InventoryGui.instance.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n[E] Open";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID) => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse) { }

    private void OnContainerChanged() => Save();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void Save()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set("items", pkg.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray("items") : null;
        if (data != null) m_inventory.Load(new ZPackage(data));
    }
}

/// <summary>The inventory screen: shows one container at a time; Escape hides it.</summary>
public class InventoryGui : MonoBehaviour
{
    /// <summary>A text element (the game's is a UI text).</summary>
    public class Text
    {
        public string text { get; set; } = "";
    }

    public static InventoryGui instance { get; private set; }

    public GameObject m_container;      // the container panel
    public InventoryGrid m_containerGrid;
    public Text m_containerName = new Text();

    private Container m_currentContainer;
    private bool m_visible;
#pragma warning disable CS0169 // held for the mod's reflection
    private bool m_waitForContainerStack;
#pragma warning restore CS0169
    private int m_hiddenFrames;

    private void Awake()
    {
        instance = this;
        m_container = new GameObject("Container");
        m_container.transform.SetParent(transform, false);
        m_containerGrid = new GameObject("ContainerGrid").AddComponent<InventoryGrid>();
        m_containerGrid.transform.SetParent(m_container.transform, false);
        m_container.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (!m_visible)
        {
            m_hiddenFrames++;
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape)) Hide();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_hiddenFrames = 0;
        m_currentContainer = container;
        m_container.SetActive(container != null);
        if (container != null)
        {
            container.SetInUse(true);
            m_containerName.text = container.m_name;
            m_containerGrid.UpdateInventory(container.GetInventory(), Player.m_localPlayer, null);
        }
        SetActiveGroup(activeGroup, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.SetActive(false);
    }

    /// <summary>host: the container shown (the game keeps it private).</summary>
    public Container GetCurrentContainer() => m_currentContainer;

    private void SetActiveGroup(int index, bool playSound) { }
}

/// <summary>A grid view of an inventory.</summary>
public class InventoryGrid : MonoBehaviour
{
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem) => UpdateGui(player, dragItem);

    /// <summary>Redraws the slots (nothing is drawn here).</summary>
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
    }
}

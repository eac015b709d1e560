// Stand-in for the game's assembly_valheim: items on the ground and in bags, the item database, and effect lists.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_tamedOnly;
            public float m_aiAttackRange = 2f;
            public PieceTable m_buildPieces;
        }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;

        // A copy for another bag or stack; the item's kind (shared data) stays the same object.
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        // The stack lives on the ZDO.
        var zdo = m_nview.GetZDO();
        if (zdo.GetInt(ZDOVars.s_stack) > 0) m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack);
        else if (m_nview.IsOwner()) zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }
}

// A bag of item stacks, m_width x m_height slots.
public class Inventory
{
    public int m_width, m_height;
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int w, int h) { m_width = w; m_height = h; }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    // An item by its prefab name, made from the item database.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool dropped = false)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = NewStack(drop, stack);
        item.m_quality = quality;
        if (!HaveEmptySlot()) return null;
        m_inventory.Add(item);
        return item;
    }

    // So many of a prefab's item, in as many stacks as it takes; the stack it ended in.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData last = null;
        while (amount > 0)
        {
            var item = NewStack(drop, amount);
            amount -= item.m_stack;
            if (!AddItem(item)) break;
            last = m_inventory.Contains(item) ? item : m_inventory.LastOrDefault(s => s.m_shared.m_name == item.m_shared.m_name);
        }
        return last;
    }

    // A new stack of the item, no larger than the item allows.
    static ItemDrop.ItemData NewStack(ItemDrop drop, int amount)
    {
        var item = drop.m_itemData.Clone();
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return item;
    }

    // Fills the stacks of the same item first, then a free slot.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize), left = item.m_stack;
        foreach (var s in m_inventory)
        {
            if (left <= 0) break;
            if (s == item || s.m_shared.m_name != item.m_shared.m_name || s.m_quality != item.m_quality) continue;
            int add = Mathf.Min(left, max - s.m_stack);
            if (add > 0) { s.m_stack += add; left -= add; }
        }
        if (left <= 0) return true;
        if (!HaveEmptySlot()) { item.m_stack = left; return false; }
        item.m_stack = left;
        m_inventory.Add(item);
        return true;
    }

    bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public ItemDrop.ItemData GetItem(string name, int quality = -1) => m_inventory.FirstOrDefault(i => Is(i, name, quality));

    public int CountItems(string name) => m_inventory.Where(i => Is(i, name)).Sum(i => i.m_stack);

    // An item is named by its token (m_shared.m_name); quality -1 is any quality.
    static bool Is(ItemDrop.ItemData i, string name, int quality = -1) => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality);

    public void RemoveItem(string name, int amount)
    {
        foreach (var i in m_inventory.Where(x => Is(x, name)).OrderBy(x => x.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

// The item prefabs of the game, by name.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);
}

// The effects (sounds, particles, lights) something plays at a place.
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Where(e => e != null && e.m_prefab != null).Select(e => Object.Instantiate(e.m_prefab, basePos, baseRot)).ToArray();
}

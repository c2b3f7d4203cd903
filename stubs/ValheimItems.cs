// Stand-in for Valheim's items and chests (ObjectDB, ItemDrop, Inventory, Container). Not the game's
// code: an inventory is a grid of width x height cells, one stack to a cell.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public sealed class ObjectDB
{
    public static ObjectDB instance;

    public ObjectDB() => instance = this;

    /// <summary>The item prefabs; the game content adds them.</summary>
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string prefabName) => m_items.FirstOrDefault(item => item.name == prefabName);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public bool m_cheated;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public sealed class SharedData
        {
            public string m_name;
            public int m_maxStackSize = 1;
        }
    }

    /// <summary>Puts that many of the item on the ground in the scene.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int width;
    private readonly int height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        width = w;
        height = h;
    }

    /// <summary>Called after every change; a Container saves itself to its ZDO here.</summary>
    public Action m_onChanged;

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public ItemDrop.ItemData GetItem(string name) => items.FirstOrDefault(item => item.m_shared.m_name == name);

    public bool HaveItem(string name, bool ignored) => GetItem(name) != null;

    // Room in the stacks of the same item, then in the free cells.
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = items.Where(stack => stack.m_shared.m_name == item.m_shared.m_name).Sum(stack => item.m_shared.m_maxStackSize - stack.m_stack);
        return room + (width * height - items.Count) * item.m_shared.m_maxStackSize >= item.m_stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item))
        {
            return false;
        }

        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in items.Where(stack => stack.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Math.Min(left, item.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        for (; left > 0; left -= item.m_shared.m_maxStackSize)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            items.Add(stack);
        }
        m_onChanged?.Invoke();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0)
        {
            items.Remove(item);
        }
        m_onChanged?.Invoke();
        return true;
    }

    // Items by prefab name and stack, restored through ObjectDB.
    public void Save(ZPackage package)
    {
        package.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            package.Write(item.m_dropPrefab.name);
            package.Write(item.m_stack);
        }
    }

    public void Load(ZPackage package)
    {
        items.Clear();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(package.ReadString()).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = package.ReadInt();
            items.Add(item);
        }
    }
}

public sealed class Container : MonoBehaviour
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    private Inventory m_inventory;
    private ZDO m_zdo;
    private byte[] m_loaded;

    // Every change is saved to the ZDO, so the chest keeps its items when its area unloads.
    private void Awake()
    {
        m_zdo = GetComponent<ZNetView>().GetZDO();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = () =>
        {
            ZPackage package = new ZPackage();
            m_inventory.Save(package);
            m_loaded = package.GetArray();
            m_zdo.Set(ZDOVars.s_items, m_loaded);
        };
    }

    // The items are loaded again when the ZDO was written elsewhere, as the plugin does for unloaded ovens.
    public Inventory GetInventory()
    {
        byte[] saved = m_zdo.GetByteArray(ZDOVars.s_items, null);
        if (saved != m_loaded)
        {
            m_loaded = saved;
            m_inventory.Load(new ZPackage(saved));
        }
        return m_inventory;
    }
}

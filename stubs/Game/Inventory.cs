// Stand-in for the game's Inventory (not the real game code): a grid of width x height slots, one stack per slot.
// Adding fills matching stacks first, then the first empty slot, and refuses what does not fit as a whole;
// removing by name takes from the stacks in order; Save/Load write the items to a ZPackage (by prefab name,
// rebuilt from ObjectDB).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Inventory
{
    const int SaveVersion = 1;

    public int m_width;
    public int m_height;
    List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name and background sprite are ignored in this stub, unlike the game's Inventory, which
    /// keeps the name and the background.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    void Changed() => m_onChanged?.Invoke();

    ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    // How many of this item fit, in matching stacks and empty slots.
    int Room(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1)
            foreach (ItemDrop.ItemData have in m_inventory)
                if (SameKind(have, item)) room += Math.Max(0, max - have.m_stack);
        return room;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        if (max > 1)
            foreach (ItemDrop.ItemData have in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (!SameKind(have, item) || have.m_stack >= max) continue;
                int move = Math.Min(max - have.m_stack, item.m_stack);
                have.m_stack += move;
                item.m_stack -= move;
            }
        while (item.m_stack > max)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            item.m_stack -= max;
            part.m_gridPos = FindEmptySlot();
            m_inventory.Add(part);
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData have = GetItemAt(pos.x, pos.y);
        if (have == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        else
        {
            if (!SameKind(have, item) || have.m_stack + item.m_stack > have.m_shared.m_maxStackSize) return false;
            have.m_stack += item.m_stack;
        }
        Changed();
        return true;
    }

    // Adds amount of a prefab's item, in as many stacks as it takes.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        if (Room(drop.m_itemData) < amount) return false;
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(amount, max);
            amount -= item.m_stack;
            AddItem(item);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevelBased) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)
        && (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (Matches(item, name, quality, matchWorldLevel)) n += item.m_stack;
        return n;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }

    /// <summary>
    /// This stub writes fewer fields per item than the game's Inventory.Save, which also stores
    /// durability, equipped state, variant and crafter; Load here reads back only this layout, in
    /// this order, so the two must change together.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    // Items whose prefab this world lacks are left out.
    public void Load(ZPackage pkg)
    {
        // The version number is read and discarded: the layout is not chosen by version in this
        // stub.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            Vector2i pos = pkg.ReadVector2i();
            int quality = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) custom[pkg.ReadString()] = pkg.ReadString();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_worldLevel = worldLevel;
            item.m_customData = custom;
            if (!AddItem(item, pos)) AddItem(item);
        }
        Changed();
    }
}

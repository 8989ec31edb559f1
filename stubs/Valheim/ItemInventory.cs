// Stand-in for Valheim's Inventory (game not available here): a width x height grid of items stacking by shared name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public Action m_onChanged;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    /// <summary>
    /// The stub keeps only the grid size and drops the name and background. Valheim's Inventory
    /// keeps both and returns them through GetName and GetBkg.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => Math.Max(0, m_width * m_height - m_inventory.Count);
    public void Changed() => m_onChanged?.Invoke();

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    // Room for this item: the free part of matching stacks plus whole empty slots.
    private int FreeSpaceFor(ItemDrop.ItemData item)
    {
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int free = GetEmptySlots() * max;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (other != item && SameKind(other, item)) free += Math.Max(0, max - other.m_stack);
        return free;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => FreeSpaceFor(item) >= (stack <= 0 ? item.m_stack : stack);

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // Tops up matching stacks first; the rest (this same item object) takes an empty slot. False when some did not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!SameKind(other, item) || other.m_stack >= max) continue;
            int moved = Math.Min(item.m_stack, max - other.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        bool added = true;
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot();
            if (slot.x >= 0) { item.m_gridPos = slot; m_inventory.Add(item); }
            else added = false;
        }
        Changed();
        return added;
    }

    // Adds `amount` of the prefab's item in stacks; nothing is added unless all of it fits.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData template = drop.m_itemData.Clone();
        template.m_dropPrefab = prefab;
        if (!CanAddItem(template, amount)) return false;
        for (int left = amount; left > 0;)
        {
            ItemDrop.ItemData part = template.Clone();
            part.m_stack = Math.Min(left, Math.Max(1, template.m_shared.m_maxStackSize));
            left -= part.m_stack;
            AddItem(part);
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

    // Removes up to `amount` of the items with this shared name.
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // The stub ignores worldLevelBased, so it takes from stacks of every world level.
        // Valheim's version uses the flag to match world level.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        // The stub ignores matchWorldLevel, so stacks of every world level are counted. Valheim
        // uses the flag to filter by world level.
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);

    // Moves every stackable item of `from` whose kind this inventory already holds, as far as it fits; returns how many moved.
    public int StackAll(Inventory fromInventory, bool stackAlsoEquipped = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (item.m_shared.m_maxStackSize <= 1 || (item.m_equipped && !stackAlsoEquipped) || !ContainsItemByName(item.m_shared.m_name)) continue;
            int fit = Math.Min(item.m_stack, FreeSpaceFor(item));
            if (fit <= 0) continue;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = fit;
            AddItem(part);
            item.m_stack -= fit;
            if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
            moved += fit;
        }
        if (moved > 0) fromInventory.Changed();
        return moved;
    }
}

// Stand-in for the game's Inventory: the items a humanoid carries, counted and removed by name.
using System.Collections.Generic;

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    internal Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> equipped = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped)
            {
                equipped.Add(item);
            }
        }
        return equipped;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality))
            {
                continue;
            }
            int take = System.Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The game's inventory places items on a width-by-height grid and caps stacks at each item's
    /// maximum stack size. This stub keeps a flat list instead: it ignores the grid size and merges
    /// material and consumable stacks with no limit.
    /// </summary>
    internal void AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            foreach (ItemDrop.ItemData existing in m_inventory)
            {
                if (existing.m_shared.m_name == item.m_shared.m_name && existing.m_quality == item.m_quality)
                {
                    existing.m_stack += item.m_stack;
                    return;
                }
            }
        }
        m_inventory.Add(item);
    }

    internal bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    internal float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            weight += item.m_shared.m_weight * item.m_stack;
        }
        return weight;
    }
}

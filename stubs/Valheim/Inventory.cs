// Stand-in for Valheim's Inventory (assembly_valheim): the items a character carries, their count and weight.
#nullable disable
using System.Collections.Generic;

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(i => i.m_equipped);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        m_inventory.Add(item);
        return true;
    }

    public ItemDrop.ItemData AddItem(UnityEngine.GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // The whole amount goes onto one non-full stack, so a stack can pass m_maxStackSize, and
        // no item is ever refused. Valheim's grid inventory fills stacks only up to their maximum
        // and can be full.
        ItemDrop.ItemData stack = m_inventory.Find(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);
        if (stack != null)
        {
            stack.m_stack += amount;
            return stack;
        }
        item.m_stack = amount;
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public float GetTotalWeight()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory) weight += item.GetWeight();
        return weight;
    }
}

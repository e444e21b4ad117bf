// Stand-in for the game's items and inventories (ItemDrop, Inventory, Vector2i, ObjectDB, Localization):
// the plain work of counting, finding, adding, removing and moving stacks in a grid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates item data and a grid inventory kept as a flat list of stacks, each placed by m_gridPos.
/// Counting, checking and removal by name go through Match, which, with the world-level flag set,
/// accepts only items whose m_worldLevel is at least Game.m_worldLevel; GetItem ignores world
/// level. AddItem without a position first tops up stacks of the same name and quality to
/// m_maxStackSize, then fills empty cells row by row. It keeps whatever fit and returns whether all
/// of it did, so 5 items with a maximum of 3 in an empty grid become 3 at (0, 0) and 2 at (1, 0).
/// Clone copies m_customData, so copies do not share it.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
    }

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new();
    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string key, string value) => m_words[key] = value;

    // $tokens with a translation are replaced; unknown ones stay as they are.
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Inventory
{
    private readonly int m_width, m_height;
    public string m_name;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private static bool Match(ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
        => (name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)
           && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(i => Match(i, name, quality, matchWorldLevel)).Sum(i => i.m_stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Match(i, name, -1, matchWorldLevel));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
        => m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab && i.m_dropPrefab.name == name : i.m_shared.m_name == name)
                                           && (quality < 0 || i.m_quality == quality));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Match(i, name, itemQuality, worldLevelBased)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Contains(item) && RemoveItem(item, item.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0) return false;
        if (item.m_stack <= amount) m_inventory.Remove(item);
        else item.m_stack -= amount;
        Changed();
        return true;
    }

    // Fills stacks of the same item first, then empty cells from the top left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.IsSameType(item) && i.m_quality == item.m_quality))
        {
            int put = Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += put;
            left -= put;
        }
        for (int y = 0; y < m_height && left > 0; y++)
            for (int x = 0; x < m_width && left > 0; x++)
            {
                if (GetItemAt(x, y) != null) continue;
                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
                copy.m_gridPos = new Vector2i(x, y);
                m_inventory.Add(copy);
                left -= copy.m_stack;
            }
        Changed();
        return left == 0;
    }

    // Puts amount of the item into one cell: an empty one, or a stack of the same item with room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool merge = true)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == null)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        else if (merge && there.IsSameType(item) && there.m_quality == item.m_quality && there.m_stack + amount <= there.m_shared.m_maxStackSize)
            there.m_stack += amount;
        else return false;
        Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (amount <= 0 || amount > item.m_stack || !fromInventory.ContainsItem(item) || !AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed() => m_onChanged?.Invoke();
}

/*
 * Stand-in for the game's items: the item database, item drops with their shared data, a player's
 * inventory of a fixed number of slots, and the text table that turns $tokens into names. The game
 * can't be had here.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public ObjectDB()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class SharedData
    {
        public string m_name = string.Empty;
        public int m_maxStackSize = 1;
        public int m_maxQuality = 1;
        public float m_maxDurability = 100f;
        public float m_durabilityPerLevel = 50f;
    }

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public int m_worldLevel;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + (quality - 1) * m_shared.m_durabilityPerLevel;
    }

    /// <summary>Puts amount of the item on the ground at position, as a new object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var dropped = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : "item");
        dropped.transform.position = position;
        var drop = dropped.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public sealed class Inventory
{
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_slots = width * height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Tops up stacks of the same item and quality first, then fills free slots. What does not fit
    /// stays in item.m_stack and the call returns false.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var held in m_inventory)
        {
            if (item.m_stack == 0)
                break;
            if (held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality)
            {
                int moved = System.Math.Min(item.m_stack, held.m_shared.m_maxStackSize - held.m_stack);
                if (moved > 0)
                {
                    held.m_stack += moved;
                    item.m_stack -= moved;
                }
            }
        }
        while (item.m_stack > 0 && m_inventory.Count < m_slots)
        {
            var stack = item.Clone();
            stack.m_stack = System.Math.Min(item.m_stack, System.Math.Max(1, item.m_shared.m_maxStackSize));
            item.m_stack -= stack.m_stack;
            m_inventory.Add(stack);
        }
        return item.m_stack == 0;
    }
}

public sealed class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public Localization()
    {
        instance = this;
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $token it knows by its text; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? string.Empty, @"\$([\w]+)", match => m_translations.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

// Stand-in of the host game's world objects (assembly_valheim): containers and their default
// loot, traders' stock, creatures' drops, archery targets, area effects and projectiles.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public class DropData
    {
        public GameObject m_item = null!;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>Rolls the table: a number of picks between min and max, each stack in its range.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return items;
        int picks = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < picks; i++)
        {
            DropData drop = m_drops[UnityEngine.Random.Range(0, m_drops.Count)];
            ItemDrop.ItemData item = drop.m_item.GetComponent<ItemDrop>()!.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = UnityEngine.Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            items.Add(item);
        }
        return items;
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public DropTable m_defaultItems = new();

    public Inventory m_inventory = null!;
    public ZNetView m_nview = null!;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>()!;
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);

    public bool IsOwner() => m_nview == null || m_nview.IsOwner();

    /// <summary>Fills the container with a roll of its default items.</summary>
    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems()) GetInventory().AddItem(item);
    }
}

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab = null!;
    }

    public List<TradeItem> m_items = new();

    /// <summary>A new list of the stock on sale now.</summary>
    public List<TradeItem> GetAvailableItems() => m_items.Where(i => i.m_prefab != null).ToList();
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab = null!;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();

    /// <summary>A new list of what the creature drops this time: each drop on its chance, in its amount range.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
            if (drop.m_prefab != null && UnityEngine.Random.value <= drop.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        return list;
    }
}

public class ArcheryTarget : MonoBehaviour
{
    public List<ItemDrop> m_returnAmmo = new();

    public void Start() { }

    /// <summary>The ammo a hit gives back: the listed item whose projectile the hit came from.</summary>
    public ItemDrop? GetReturnAmmo(string projectileName) =>
        m_returnAmmo.FirstOrDefault(a => a.m_itemData.m_shared.m_attack.m_attackProjectile != null
                                         && a.m_itemData.m_shared.m_attack.m_attackProjectile.name == Utils.GetPrefabName(projectileName));
}

public class Aoe : MonoBehaviour
{
    public Character? m_owner;

    public void Awake() { }
}

public class Projectile : MonoBehaviour
{
    public Character? m_owner;
    public HitData.DamageTypes m_damage;

    public void Awake() { }

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData? ammo)
    {
        m_owner = owner;
        m_damage = hitData.m_damage;
    }
}

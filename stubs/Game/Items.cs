// Stand-in of the host game's items (assembly_valheim): item drops with their item data and
// shared data, the static item tooltip, and inventories.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Item prefabs carry an ItemData, and on Awake an ItemDrop without a drop prefab looks one up in
/// ObjectDB by its own prefab name. Clone is a shallow MemberwiseClone, so clones share the same
/// SharedData and get only a fresh copy of the custom-data dictionary. Durability, armor and damage
/// grow linearly with quality above 1; for example, default durability at quality 3 is 100 + 2 * 50
/// = 200. GetTooltip builds text with raw $keys from those shared stats. Inventory keeps a flat
/// list capped at width times height. Adding merges into a stack with the same name and quality
/// only if the whole amount fits, and otherwise takes a new slot. Each successful change fires
/// m_onChanged.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        public enum AnimationState
        {
            Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod,
            Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public SharedData m_shared = new();
        public Dictionary<string, string> m_customData = new();
        [NonSerialized] public GameObject? m_dropPrefab;

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;

        public bool HaveSecondaryAttack() => !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public float GetWeight() => m_shared.m_weight * m_stack;

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages.Clone();
            if (quality > 1) damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public string GetStatusEffectTooltip(int quality, float skillLevel)
        {
            StatusEffect? se = m_shared.m_attackStatusEffect;
            if (se == null) return "";
            se.SetLevel(quality, skillLevel);
            return "\n\n$inventory_onhitse: " + se.m_name + "\n" + se.GetTooltipString();
        }

        public string GetChainTooltip(int quality, float skillLevel) =>
            m_shared.m_attack.m_spawnOnHitChance > 0f ? "\n\n$item_chainlightning: " + (m_shared.m_attack.m_spawnOnHitChance * 100f).ToString("0", CultureInfo.InvariantCulture) + "%" : "";

        public string GetSetStatusEffectTooltip(int quality, float skillLevel)
        {
            StatusEffect? se = m_shared.m_setStatusEffect;
            if (se == null) return "";
            se.SetLevel(quality, skillLevel);
            return "\n\n$item_seteffect (" + m_shared.m_setSize + " $item_parts):" + se.GetTooltipString();
        }

        /// <summary>
        /// One "$token: value" line per stat the item has, with raw $keys (the game localizes the
        /// tooltip after building it), then its on-hit, chain and set effect sections.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
        {
            var text = new StringBuilder();
            SharedData s = item.m_shared;
            float skillLevel = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillLevel(s.m_skillType) : 0f;
            text.Append(s.m_description);
            text.Append("\n");
            text.Append("\n$item_weight: " + F(item.GetWeight()));
            if (s.m_maxQuality > 1) text.Append("\n$item_quality: " + qualityLevel);
            if (s.m_useDurability)
            {
                text.Append("\n$item_durability: " + F(item.GetMaxDurability(qualityLevel)));
                text.Append("\n$item_repairlevel: " + s.m_toolTier);
            }
            if (s.m_value > 0) text.Append("\n$item_value: " + s.m_value);
            switch (s.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                case ItemType.Ammo:
                    text.Append(item.GetDamage(qualityLevel, worldLevel).GetTooltipString());
                    if (s.m_attackForce > 0f) text.Append("\n$item_knockback: " + F(s.m_attackForce));
                    if (s.m_backstabBonus > 1f) text.Append("\n$item_backstab: " + F(s.m_backstabBonus) + "x");
                    break;
                case ItemType.Shield:
                    text.Append("\n$item_blockarmor: " + F(s.m_blockPower));
                    text.Append("\n$item_blockforce: " + F(s.m_deflectionForce));
                    if (s.m_timedBlockBonus > 1f) text.Append("\n$item_parrybonus: " + F(s.m_timedBlockBonus) + "x");
                    break;
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Shoulder:
                case ItemType.Hands:
                case ItemType.Utility:
                case ItemType.Trinket:
                    if (item.GetArmor(qualityLevel, worldLevel) > 0f || s.m_armor > 0f)
                        text.Append("\n$item_armor: " + F(item.GetArmor(qualityLevel, worldLevel)));
                    break;
            }
            if (s.m_eitrRegenModifier != 0f) text.Append("\n$item_eitrregen_modifier: " + F(s.m_eitrRegenModifier * 100f) + "%");
            if (s.m_equipStatusEffect != null) text.Append("\n\n$inventory_equipse: " + s.m_equipStatusEffect.GetTooltipString());
            text.Append(item.GetStatusEffectTooltip(qualityLevel, skillLevel));
            text.Append(item.GetChainTooltip(qualityLevel, skillLevel));
            text.Append(item.GetSetStatusEffectTooltip(qualityLevel, skillLevel));
            if (s.m_fullAdrenalineSE != null) text.Append("\n$item_fulladrenaline: " + s.m_fullAdrenalineSE.m_name);
            return text.ToString();
        }

        private static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public PieceTable? m_buildPieces;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect? m_setStatusEffect;
            public StatusEffect? m_equipStatusEffect;
            public float m_eitrRegenModifier;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public float m_blockPower = 10f;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public string m_ammoType = "";
            public StatusEffect? m_attackStatusEffect;
            public StatusEffect? m_fullAdrenalineSE;
            public EffectList m_equipEffect = new();
            public EffectList m_unequipEffect = new();
        }
    }
}

/// <summary>An item container: a grid of item data, with the callbacks the game hangs on changes.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width, m_height;
    public Action? m_onChanged;

    public Inventory(string name, Sprite? bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData? GetAmmoItem(string ammoName, string? matchPrefabName = null) =>
        m_inventory.FirstOrDefault(i => (i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.Consumable
                                         or ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                                        && i.m_shared.m_ammoType == ammoName
                                        && (matchPrefabName == null || i.m_dropPrefab?.name == matchPrefabName));

    public bool AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData? stack = m_inventory.FirstOrDefault(i => i != item && i.m_shared.m_name == item.m_shared.m_name
                                                                   && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize);
        if (stack != null && stack.m_stack + item.m_stack <= stack.m_shared.m_maxStackSize)
            stack.m_stack += item.m_stack;
        else if (m_inventory.Count < m_width * m_height)
        {
            m_inventory.Add(item);
        }
        else return false;
        Changed();
        return true;
    }

    /// <summary>Adds a stack of the prefab's item; returns the item added, or null when the prefab has none.</summary>
    public ItemDrop.ItemData? AddItem(GameObject prefab, int amount)
    {
        ItemDrop? drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(amount, Mathf.Max(1, item.m_shared.m_maxStackSize));
        return AddItem(item) ? item : null;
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
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>Moves every item into the grave's inventory.</summary>
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        foreach (ItemDrop.ItemData item in original.m_inventory) m_inventory.Add(item);
        original.m_inventory.Clear();
        Changed();
        original.Changed();
    }

    public void Changed() => m_onChanged?.Invoke();
}

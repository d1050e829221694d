// Stand-in of the host game's characters (assembly_valheim): Character, Humanoid and Player,
// with their equipment slots, attacks, bow draw, weapon loading, controls, food totals, death and
// save data. Bodies are the plainest that keep the game's contract; the engine's frames (Update,
// FixedUpdate) and animation events are raised by the caller.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Player.FixedUpdate turns the flags stored by SetControls into weapon loading, bow draw or
/// attacks, and then CustomFixedUpdate advances status effects and the running attack. Every
/// equipment change goes through EquipItem or UnequipItem, and each one refreshes the visuals, the
/// equipment status effects and the animation state through SetupEquipment. Load sets m_isLoading
/// so that OnInventoryChanged does not unequip items while the inventory is rebuilt.
/// </summary>
public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public EffectList m_deathEffects = new();

    public Rigidbody m_body = null!;
    public ZSyncAnimation m_zanim = null!;
    public CharacterAnimEvent m_animEvent = null!;
    public Animator m_animator = null!;
    public ZNetView m_nview = null!;
    public SEMan m_seman = null!;
    public bool m_dead;

    private static readonly int s_animatorTagAttack = Animator.StringToHash("attack");

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>()!;
        m_body = GetComponent<Rigidbody>()!;
        m_zanim = GetComponent<ZSyncAnimation>()!;
        m_animator = GetComponentInChildren<Animator>(true)!;
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>(true)!;
        m_seman = new SEMan(this, m_nview);
    }

    public virtual void OnDestroy() { }

    public virtual void CustomFixedUpdate(float fixedDeltaTime) => m_seman.Update(fixedDeltaTime);

    public SEMan GetSEMan() => m_seman;
    public virtual Skills? GetSkills() => null;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public virtual float GetMaxHealth() => 100f;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public virtual bool InAttack() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsStaggering() => false;
    public virtual bool IsKnockedBack() => false;
    public virtual bool CanMove() => !m_dead;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool HaveStamina(float stamina = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public bool HaveHealth(float health) => m_health >= health;
    public void UseHealth(float health) => m_health = Mathf.Max(0f, m_health - health);
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null) { }

    /// <summary>Applies a hit: health falls by the total damage; the character dies at zero.</summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        // In this stub the total damage comes straight off health. Valheim instead sends the hit
        // to the owner and applies resistances and armor before health falls.
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    public void RPC_Stagger(long sender, Vector3 forceDirection) => m_zanim?.SetTrigger("stagger");

    public virtual void OnDeath() => m_deathEffects.Create(transform.position, transform.rotation);

    /// <summary>Holds the animation a moment on a hit.</summary>
    public void FreezeFrame(float duration) => m_animEvent?.FreezeFrame(duration);

    public bool IsAnimatorInAttack()
    {
        if (m_animator == null || m_animator.layerCount <= 0) return false;
        if (m_animator.IsInTransition(0)) return m_animator.GetNextAnimatorStateInfo(0).tagHash == s_animatorTagAttack;
        return m_animator.GetCurrentAnimatorStateInfo(0).tagHash == s_animatorTagAttack;
    }
}

public class Humanoid : Character
{
    public ItemDrop? m_unarmedWeapon;

    public VisEquipment m_visEquipment = null!;
    public Inventory m_inventory = new("Inventory", null, 8, 4);
    public Attack? m_currentAttack;
    public Attack? m_previousAttack;
    public bool m_currentAttackIsSecondary;
    public float m_attackDrawTime;
    public float m_timeSinceLastAttack = 999f;

    public ItemDrop.ItemData? m_rightItem;
    public ItemDrop.ItemData? m_leftItem;
    public ItemDrop.ItemData? m_chestItem;
    public ItemDrop.ItemData? m_legItem;
    public ItemDrop.ItemData? m_ammoItem;
    public ItemDrop.ItemData? m_helmetItem;
    public ItemDrop.ItemData? m_shoulderItem;
    public ItemDrop.ItemData? m_utilityItem;
    public ItemDrop.ItemData? m_trinketItem;
    public readonly HashSet<StatusEffect> m_eqipmentStatusEffects = new();
    public ItemDrop.ItemData.AnimationState m_animationState;

    public ItemDrop.ItemData? LeftItem => m_leftItem;
    public ItemDrop.ItemData? RightItem => m_rightItem;

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>()!;
    }

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        UpdateAttack(fixedDeltaTime);
    }

    public Inventory GetInventory() => m_inventory;

    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;

    /// <summary>Advances the running attack; once it is done it becomes the previous attack.</summary>
    public void UpdateAttack(float dt)
    {
        m_timeSinceLastAttack += dt;
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack.IsDone())
        {
            m_previousAttack = m_currentAttack;
            m_currentAttack = null;
        }
    }

    public override bool InAttack() => m_currentAttack != null || IsAnimatorInAttack();

    public ItemDrop.ItemData? GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    public ItemDrop.ItemData? GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public ItemDrop.ItemData? GetAmmoItem() => m_ammoItem;

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData? weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        float duration = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * 0.2f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    /// <summary>Clones the weapon's attack (the secondary one when asked) and starts it.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead()) return false;
        ItemDrop.ItemData? weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage()))
            return false;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    public void OnAttackTrigger() => m_currentAttack?.OnAttackTrigger();

    public void OnWeaponTrailStart() => m_currentAttack?.OnTrailStart();

    /// <summary>Puts the item in the slot of its type (both hands for two-handed weapons and bows).</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
                Swap(ref m_rightItem, item, triggerEquipEffects);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) Unequip(ref m_leftItem, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                Unequip(ref m_leftItem, triggerEquipEffects);
                Swap(ref m_rightItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                Unequip(ref m_rightItem, triggerEquipEffects);
                Swap(ref m_leftItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) Unequip(ref m_rightItem, triggerEquipEffects);
                Swap(ref m_leftItem, item, triggerEquipEffects);
                break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item, triggerEquipEffects); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item, triggerEquipEffects); break;
            case ItemDrop.ItemData.ItemType.Ammo: Swap(ref m_ammoItem, item, triggerEquipEffects); break;
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item, triggerEquipEffects); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item, triggerEquipEffects); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item, triggerEquipEffects); break;
            case ItemDrop.ItemData.ItemType.Trinket: Swap(ref m_trinketItem, item, triggerEquipEffects); break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupEquipment();
        if (triggerEquipEffects) TriggerEquipEffect(item);
        return true;
    }

    /// <summary>The item that a slot held is unequipped through UnequipItem, as the game does.</summary>
    private void Swap(ref ItemDrop.ItemData? slot, ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        Unequip(ref slot, triggerEquipEffects);
        slot = item;
    }

    private void Unequip(ref ItemDrop.ItemData? slot, bool triggerEquipEffects)
    {
        if (slot != null) UnequipItem(slot, triggerEquipEffects);
        slot = null;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if ((m_rightItem == item || m_leftItem == item) && this is Player player) player.ResetLoadedWeapon();
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
        if (triggerEquipEffects) item.m_shared.m_unequipEffect.Create(transform.position, Quaternion.identity);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (m_ammoItem == item || EquippedSlots().Contains(item));

    public void TriggerEquipEffect(ItemDrop.ItemData item) => item.m_shared.m_equipEffect.Create(transform.position, Quaternion.identity);

    public void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
        UpdateEquipmentStatusEffects();
        SetupAnimationState();
    }

    /// <summary>Tells the visuals which item prefab each slot shows.</summary>
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem?.m_variant ?? 0);
            visEq.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        }
        visEq.SetChestItem(m_chestItem?.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
        visEq.SetLegItem(m_legItem?.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
        visEq.SetHelmetItem(m_helmetItem?.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
        visEq.SetShoulderItem(m_shoulderItem?.m_dropPrefab != null ? m_shoulderItem.m_dropPrefab.name : "", m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(m_utilityItem?.m_dropPrefab != null ? m_utilityItem.m_dropPrefab.name : "");
        visEq.SetTrinketItem(m_trinketItem?.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : "");
    }

    private ItemDrop.ItemData?[] EquippedSlots() => new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem };

    /// <summary>
    /// Keeps one status effect per equipped item's equip effect, and a set's effect while all its
    /// pieces are worn, and removes the rest.
    /// </summary>
    public void UpdateEquipmentStatusEffects()
    {
        var wanted = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData? item in EquippedSlots())
        {
            if (item?.m_shared.m_equipStatusEffect != null) wanted.Add(item.m_shared.m_equipStatusEffect);
            if (item?.m_shared.m_setStatusEffect != null && item.m_shared.m_setName.Length > 0 && GetSetCount(item.m_shared.m_setName) >= item.m_shared.m_setSize)
                wanted.Add(item.m_shared.m_setStatusEffect);
        }
        foreach (StatusEffect se in m_eqipmentStatusEffects.Where(se => !wanted.Contains(se)).ToList())
            m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in wanted.Where(se => !m_eqipmentStatusEffects.Contains(se)))
            m_seman.AddStatusEffect(se);
        m_eqipmentStatusEffects.Clear();
        m_eqipmentStatusEffects.UnionWith(wanted);
    }

    public int GetSetCount(string setName) => EquippedSlots().Count(item => item != null && item.m_shared.m_setName == setName);

    public void SetupAnimationState()
    {
        if (m_leftItem != null)
            SetAnimationState(m_leftItem.m_shared.m_animationState);
        else if (m_rightItem != null)
            SetAnimationState(m_rightItem.m_shared.m_animationState);
        else
            SetAnimationState(ItemDrop.ItemData.AnimationState.Unarmed);
    }

    public void SetAnimationState(ItemDrop.ItemData.AnimationState state)
    {
        m_animationState = state;
        m_zanim?.SetFloat("statef", (float)state);
        m_zanim?.SetInt("statei", (int)state);
    }
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_stamina = 50f;
    public float m_eitr;

    public Skills m_skills = null!;
    public bool m_isLoading;
    public bool m_attack;
    public bool m_attackHold;
    public bool m_secondaryAttack;
    public bool m_secondaryAttackHold;
    public bool m_blocking;
    public ItemDrop.ItemData? m_weaponLoaded;
    public float m_reloadTimer;
    public string m_playerName = "Player";
    public Dictionary<string, string> m_customData = new();
    public readonly List<Food> m_foods = new();

    public class Food
    {
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>()!;
        m_inventory.m_onChanged = OnInventoryChanged;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    public string GetPlayerName() => m_playerName;

    public override Skills? GetSkills() => m_skills;

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);

    public override bool HaveStamina(float stamina = 0f) => m_stamina >= stamina;

    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);

    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount;

    public override void UseEitr(float eitr) => m_eitr = Mathf.Max(0f, m_eitr - eitr);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null) => MessageHud.instance?.ShowMessage(type, msg, amount, icon);

    /// <summary>
    /// The silent flag is ignored in this stub, so the message is always shown.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite? icon, bool silent) => Message(type, msg, amount, icon);

    /// <summary>
    /// In this stub, spawning only sets the local player and refreshes the equipment, and
    /// spawnValkyrie is ignored. Valheim does much more setup when a player spawns.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        SetupEquipment();
    }

    /// <summary>The frame update, which mods hook; the stand-in has nothing of its own to do in it (inputs come through SetControls).</summary>
    public void Update()
    {
    }

    public void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (m_nview == null || m_nview.IsOwner()) PlayerAttackInput(dt);
        CustomFixedUpdate(dt);
    }

    /// <summary>Whether the local player's input reaches the character (no menu or console is open).</summary>
    public bool TakeInput() => m_localPlayer == this && !Console.IsVisible() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !Hud.InRadial();

    /// <summary>
    /// In this stub this is always false. In Valheim it is true while the player is in build
    /// placement mode.
    /// </summary>
    public bool InPlaceMode() => false;

    /// <summary>
    /// In this stub only the attack flags and the block hold are stored. Movement, jump, crouch,
    /// run, auto-run, dodge and the block press are ignored, whereas Valheim uses all of them to
    /// drive the character.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
    }

    /// <summary>Turns the held and pressed attack inputs into weapon loading, bow draw and attacks.</summary>
    public void PlayerAttackInput(float dt)
    {
        ItemDrop.ItemData? weapon = GetCurrentWeapon();
        UpdateWeaponLoading(weapon, dt);
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            UpdateAttackBowDraw(weapon, dt);
        }
        else
        {
            if (m_attack) StartAttack(null!, false);
            if (m_secondaryAttack) StartAttack(null!, true);
        }
        m_attack = false;
        m_secondaryAttack = false;
    }

    /// <summary>
    /// Holding the attack draws the bow (m_attackDrawTime grows, without limit, while held);
    /// releasing a draw fires the attack; m_attackDrawTime is 0 or less when not drawing.
    /// </summary>
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (m_blocking || InMinorAction())
        {
            m_attackDrawTime = -1f;
            return;
        }
        if (m_attackDrawTime < 0f)
        {
            if (!m_attackHold) m_attackDrawTime = 0f;
            return;
        }
        if (m_attackHold && !InAttack() && Attack.HaveAmmo(this, weapon))
        {
            m_attackDrawTime += dt;
            UseStamina(weapon.m_shared.m_attack.m_drawStaminaDrain * dt);
        }
        else if (m_attackDrawTime > 0f)
        {
            StartAttack(null!, false);
            m_attackDrawTime = 0f;
        }
    }

    /// <summary>A weapon that needs reloading loads over its reload time while it is in hand.</summary>
    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || IsWeaponLoaded() || InAttack())
        {
            m_reloadTimer = 0f;
            return;
        }
        m_reloadTimer += dt;
        if (m_reloadTimer >= weapon.m_shared.m_attack.m_reloadTime)
        {
            m_reloadTimer = 0f;
            SetWeaponLoaded(GetCurrentWeapon());
        }
    }

    public void CancelReloadAction()
    {
        m_reloadTimer = 0f;
    }

    public void SetWeaponLoaded(ItemDrop.ItemData? weapon) => m_weaponLoaded = weapon;

    public void ResetLoadedWeapon() => SetWeaponLoaded(null);

    /// <summary>The one loaded state the player has (the game keeps it as a single flag), whichever weapon loaded it.</summary>
    public bool IsWeaponLoaded() => m_weaponLoaded != null;

    /// <summary>Sums the base values and the eaten foods.</summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            hp += food.m_health;
            stamina += food.m_stamina;
            eitr += food.m_eitr;
        }
    }

    public override float GetMaxHealth()
    {
        GetTotalFoodValue(out float hp, out _, out _);
        return hp;
    }

    /// <summary>
    /// In this stub this returns the field unchanged. Valheim also lets status effects, such as the
    /// carry-weight belt, modify the value.
    /// </summary>
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    /// <summary>Keeps the equipment in step with the inventory: an item that left it is unequipped.</summary>
    public void OnInventoryChanged()
    {
        if (m_isLoading) return;
        foreach (ItemDrop.ItemData? item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null && !m_inventory.ContainsItem(item)) UnequipItem(item, false);
    }

    public void UnequipDeathDropItems()
    {
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        if (m_leftItem != null) UnequipItem(m_leftItem, false);
        if (m_ammoItem != null) UnequipItem(m_ammoItem, false);
        if (m_utilityItem != null) UnequipItem(m_utilityItem, false);
    }

    public override void OnDeath()
    {
        base.OnDeath();
        UnequipDeathDropItems();
        CreateTombStone();
    }

    /// <summary>The grave: a container that takes the whole inventory.</summary>
    public Container? m_tombstone;

    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        // In this stub the grave is a bare object that only gets a Container. Valheim instantiates
        // a tombstone prefab instead.
        var grave = new GameObject("Player_tombstone");
        grave.transform.position = transform.position;
        m_tombstone = grave.AddComponent<Container>();
        m_tombstone.GetInventory().MoveInventoryToGrave(m_inventory);
    }

    /// <summary>Writes the inventory (prefab name, stack, quality, equipped) and the custom data.</summary>
    public void Save(ZPackage pkg)
    {
        // This format covers only the inventory and the custom data. Valheim's player save holds
        // much more, such as foods, skills and stats, so data written here cannot be read as a
        // game save.
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    /// <summary>Reads what Save wrote, then equips the items that were equipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        UnequipAllItems();
        m_inventory.RemoveAll();
        var equipped = new List<ItemDrop.ItemData>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt();
            bool isEquipped = pkg.ReadBool();
            var customData = new Dictionary<string, string>();
            int customCount = pkg.ReadInt();
            for (int c = 0; c < customCount; c++) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject? prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) continue;
            ItemDrop.ItemData? item = m_inventory.AddItem(prefab, stack);
            if (item == null) continue;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_customData = customData;
            if (isEquipped) equipped.Add(item);
        }
        m_customData.Clear();
        int dataCount = pkg.ReadInt();
        for (int i = 0; i < dataCount; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        foreach (ItemDrop.ItemData item in equipped) EquipItem(item, false);
        m_isLoading = false;
    }
}

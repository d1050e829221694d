// Stand-in of the host game's attacks (assembly_valheim): an Attack is the weapon's attack data,
// cloned and started per swing or shot. Start checks ammo, reload and costs and starts the
// animation; the animation's trigger event (raised by the caller, as the engine would) fires the
// projectiles; the attack is done when stopped, when its time has run out or when the animator has
// left its attack state.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public bool m_loopingAttack;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_damageMultiplier = 1f;
    public float m_attackCooldown;
    public float m_attackLength = 1f;

    public GameObject? m_attackProjectile;
    public float m_projectileVel = 10f;
    public int m_projectiles = 1;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public string m_drawAnimationState = "";
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_spawnOnHitChance;
    public EffectList m_triggerEffect = new();
    public EffectList m_trailStartEffect = new();
    public EffectList m_startEffect = new();

    [NonSerialized] public Humanoid m_character = null!;
    [NonSerialized] public Rigidbody? m_body;
    [NonSerialized] public ZSyncAnimation? m_zanim;
    [NonSerialized] public CharacterAnimEvent? m_animEvent;
    [NonSerialized] public VisEquipment? m_visEquipment;
    [NonSerialized] public ItemDrop.ItemData m_weapon = null!;
    [NonSerialized] public ItemDrop.ItemData? m_ammoItem;
    [NonSerialized] public ItemDrop.ItemData? m_lastUsedAmmo;
    [NonSerialized] public float m_attackDrawPercentage;
    [NonSerialized] public float m_time;
    [NonSerialized] public bool m_attackDone;
    [NonSerialized] public bool m_wasInAttack;
    [NonSerialized] public List<GameObject> m_firedProjectiles = new();

    public Attack Clone()
    {
        var clone = (Attack)MemberwiseClone();
        clone.m_firedProjectiles = new List<GameObject>();
        return clone;
    }

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        if (m_attackType == AttackType.Projectile || !string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            if (!HaveAmmo(character, weapon)) return false;
            EquipAmmoItem(character, weapon);
        }
        if (m_requiresReload && character is Player player && !player.IsWeaponLoaded()) return false;
        float stamina = GetAttackStamina(), eitr = GetAttackEitr(), health = GetAttackHealth();
        if (stamina > 0f && !character.HaveStamina(stamina + 0.1f)) return false;
        if (eitr > 0f && !character.HaveEitr(eitr + 0.1f)) return false;
        if (health > 0f && !character.HaveHealth(health + 0.1f)) return false;
        character.UseStamina(stamina);
        character.UseEitr(eitr);
        character.UseHealth(health);
        m_startEffect.Create(character.transform.position, character.transform.rotation);
        if (!string.IsNullOrEmpty(m_attackAnimation)) m_zanim?.SetTrigger(m_attackAnimation);
        if (m_requiresReload && character is Player loaded) loaded.ResetLoadedWeapon();
        m_time = 0f;
        return true;
    }

    /// <summary>Starts the attack with no animation: the trigger fires at once.</summary>
    public bool StartWithoutAnimation(Humanoid character, Rigidbody body, VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        OnAttackTrigger();
        m_attackDone = true;
        return true;
    }

    public float GetAttackStamina() => m_attackStamina;

    public float GetAttackEitr() => m_attackEitr;

    public float GetAttackHealth() => m_attackHealth + m_character.GetMaxHealth() * m_attackHealthPercentage / 100f;

    /// <summary>The attack is done when its time has run out, or when the animator has left the attack state it was in.</summary>
    public void Update(float dt)
    {
        m_time += dt;
        bool inAttack = m_character.IsAnimatorInAttack();
        if (m_time >= m_attackLength || (m_wasInAttack && !inAttack)) Stop();
        m_wasInAttack |= inAttack;
    }

    public bool IsDone() => m_attackDone;

    public void Stop() => m_attackDone = true;

    public void Abort()
    {
        Stop();
    }

    public void OnTrailStart() => m_trailStartEffect.Create(m_character.transform.position, m_character.transform.rotation);

    /// <summary>The animation's hit point: projectile attacks fire their burst.</summary>
    public void OnAttackTrigger()
    {
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
        if (m_attackType == AttackType.Projectile) FireProjectileBurst();
    }

    /// <summary>Whether the character holds the ammo this weapon fires (none needed without an ammo type).</summary>
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) =>
        string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || FindAmmo(character, weapon) != null;

    /// <summary>Equips the ammo that the weapon fires unless it is equipped already.</summary>
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData? ammo = FindAmmo(character, weapon);
        if (ammo == null) return false;
        if (ammo == character.GetAmmoItem() || ammo.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo) return true;
        return character.EquipItem(ammo);
    }

    private static ItemDrop.ItemData? FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData? equipped = character.GetAmmoItem();
        if (equipped != null && equipped.m_shared.m_ammoType == weapon.m_shared.m_ammoType && character.GetInventory().ContainsItem(equipped))
            return equipped;
        return character.GetInventory().GetAmmoItem(weapon.m_shared.m_ammoType);
    }

    /// <summary>Takes one of the weapon's ammo from the inventory; true with no item when it fires none.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null!;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData? ammo = FindAmmo(m_character, m_weapon);
        if (ammo == null) return false;
        m_character.GetInventory().RemoveItem(ammo, 1);
        ammoItem = ammo;
        m_ammoItem = ammo;
        m_lastUsedAmmo = ammo;
        return true;
    }

    /// <summary>
    /// Fires one burst: uses the ammo, builds the hit from the weapon's and ammo's damage, lets the
    /// attacker's status effects modify it, and spawns m_projectiles projectiles carrying it.
    /// </summary>
    public void FireProjectileBurst()
    {
        if (!UseAmmo(out ItemDrop.ItemData ammoItem)) return;
        GameObject? prefab = ammoItem?.m_shared.m_attack.m_attackProjectile ?? m_attackProjectile;
        if (prefab == null) return;
        var hitData = new HitData { m_skill = m_weapon.m_shared.m_skillType };
        hitData.m_damage.Add(m_weapon.GetDamage());
        if (ammoItem != null) hitData.m_damage.Add(ammoItem.GetDamage());
        hitData.m_damage.Modify(m_damageMultiplier);
        hitData.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hitData);
        Transform origin = m_character.transform;
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject shot = UnityEngine.Object.Instantiate(prefab, origin.position + Vector3.up, origin.rotation);
            m_firedProjectiles.Add(shot);
            shot.GetComponent<Projectile>()?.Setup(m_character, origin.forward * m_projectileVel, 0f, hitData.Clone(), m_weapon, ammoItem);
        }
    }
}

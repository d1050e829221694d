// Stand-in of the host game's status effects and hits (assembly_valheim): SEMan adds, holds,
// updates and removes a character's status effects and lets them modify the character's values;
// StatusEffect and SE_Stats carry the effect data and tooltips; HitData carries a hit's damage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public float m_ttl;
    public EffectList m_startEffects = new();
    public EffectList m_stopEffects = new();

    [NonSerialized] public Character m_character = null!;
    [NonSerialized] public float m_time;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public virtual void Setup(Character character)
    {
        m_character = character;
        // No parent is passed and the spawned objects are not kept, so start effects flagged to
        // attach stay unparented and outlive the effect in this stub, whereas the game attaches
        // them to the character and removes them when the effect stops.
        m_startEffects.Create(character.transform.position, character.transform.rotation);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop() => m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);

    public void ResetTime() => m_time = 0f;

    public virtual string GetTooltipString() => m_tooltip;

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyAdrenaline(float baseValue, ref float use) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

/// <summary>
/// Its fields feed only the tooltip and the four overridden modifiers here: nothing applies health
/// over time, the regeneration multipliers or the added carry weight while the effect runs, all of
/// which the game's SE_Stats does.
/// </summary>
public class SE_Stats : StatusEffect
{
    public float m_healthOverTime;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public float m_maxMaxFallSpeed;
    public float m_fallDamageModifier;
    public float m_speedModifier;
    public float m_adrenalineModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;

    /// <summary>The tooltip text, then one "$key: value" line per stat the effect changes.</summary>
    public override string GetTooltipString()
    {
        var text = new StringBuilder();
        if (m_tooltip.Length > 0) text.Append(m_tooltip + "\n");
        if (m_healthOverTime != 0f) text.AppendFormat(CultureInfo.InvariantCulture, "$se_health: <color=orange>{0}</color>\n", m_healthOverTime);
        if (m_staminaRegenMultiplier != 1f) text.AppendFormat(CultureInfo.InvariantCulture, "$se_staminaregen: <color=orange>{0:+0;-0}%</color>\n", (m_staminaRegenMultiplier - 1f) * 100f);
        if (m_eitrRegenMultiplier != 1f) text.AppendFormat(CultureInfo.InvariantCulture, "$se_eitrregen: <color=orange>{0:+0;-0}%</color>\n", (m_eitrRegenMultiplier - 1f) * 100f);
        if (m_addMaxCarryWeight != 0f) text.AppendFormat(CultureInfo.InvariantCulture, "$se_max_carryweight: <color=orange>{0:+0;-0}</color>\n", m_addMaxCarryWeight);
        if (m_speedModifier != 0f) text.AppendFormat(CultureInfo.InvariantCulture, "$item_movement_modifier: <color=orange>{0:+0;-0}%</color>\n", m_speedModifier * 100f);
        if (m_modifyAttackSkill != Skills.SkillType.None && m_damageModifier != 1f)
            text.AppendFormat(CultureInfo.InvariantCulture, "$inventory_damage: <color=orange>{0:+0;-0}%</color>\n", (m_damageModifier - 1f) * 100f);
        if (m_fallDamageModifier != 0f) text.AppendFormat(CultureInfo.InvariantCulture, "$item_falldamage: <color=orange>{0:+0;-0}%</color>\n", m_fallDamageModifier * 100f);
        return text.ToString();
    }

    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill) hitData.m_damage.Modify(m_damageModifier);
    }

    public override void ModifyWalkVelocity(ref Vector3 vel)
    {
        if (m_maxMaxFallSpeed > 0f && vel.y < -m_maxMaxFallSpeed) vel.y = -m_maxMaxFallSpeed;
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage) => damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);

    public override void ModifyAdrenaline(float baseValue, ref float use) => use += baseValue * m_adrenalineModifier;
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    public readonly List<StatusEffect> m_statusEffects = new();
    public readonly Character m_character;

    public SEMan(Character character, ZNetView nview)
    {
        // The network view is ignored in this stub, while the game's SEMan keeps it to share added
        // effects with other clients.
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect? GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect? AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        if (nameHash == 0 || ObjectDB.instance == null) return null;
        StatusEffect? se = ObjectDB.instance.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, variant);
    }

    /// <summary>Adds a copy of the effect; an effect already active has its time reset when asked.</summary>
    public StatusEffect? AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = -1)
    {
        StatusEffect? existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect se = statusEffect.Clone();
        se.name = statusEffect.name;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect? se = GetStatusEffect(nameHash);
        if (se == null) return false;
        if (!quiet) se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in m_statusEffects.ToList()) RemoveStatusEffect(se.NameHash(), quiet);
    }

    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se.NameHash());
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }

    public void ModifyWalkVelocity(ref Vector3 vel)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyWalkVelocity(ref vel);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
    }

    public void ModifyAdrenaline(float baseValue, ref float use)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAdrenaline(baseValue, ref use);
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (StatusEffect se in m_statusEffects) se.ModifyJump(baseJump, ref jump);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        /// <summary>One "$inventory_X: value" line per damage type the item deals.</summary>
        public string GetTooltipString()
        {
            var text = new StringBuilder();
            void Line(string key, float value)
            {
                if (value != 0f) text.Append("\n$inventory_" + key + ": <color=orange>" + value.ToString("0.#", CultureInfo.InvariantCulture) + "</color>");
            }
            Line("damage", m_damage);
            Line("blunt", m_blunt);
            Line("slash", m_slash);
            Line("pierce", m_pierce);
            Line("fire", m_fire);
            Line("frost", m_frost);
            Line("lightning", m_lightning);
            Line("poison", m_poison);
            Line("spirit", m_spirit);
            return text.ToString();
        }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    /// <summary>
    /// The attacker is held as a direct reference in this stub, while the game's HitData stores the
    /// attacker's ZDOID and looks the character up again in GetAttacker.
    /// </summary>
    private Character? m_attackerCharacter;

    public HitData Clone() => (HitData)MemberwiseClone();

    public void SetAttacker(Character? attacker)
    {
        m_attackerCharacter = attacker;
    }

    public Character? GetAttacker() => m_attackerCharacter;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

// Stand-in of the host game's skills (assembly_valheim): a player's skill list, skill levels and
// factors, raising a skill through its accumulator, and the console's cheat commands.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A player's skills are built on first GetSkill from the matching SkillDef, which throws when none
/// exists; level reads give 0 and raises do nothing for None or a type with no SkillDef. Raise adds
/// step times factor to the accumulator and levels up, resetting it, once it reaches
/// (level+1)^1.5*0.5+0.5: 1 at level 0, about 1.91 at level 1.
/// </summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite? m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds to the accumulator; a full step raises the level by one (to 100 at most).</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skills = new();
    public Player m_player = null!;
    public Dictionary<SkillType, Skill> m_skillData = new();

    public void Awake() => m_player = GetComponent<Player>()!;

    public SkillDef? GetSkillDef(SkillType type) => m_skills.FirstOrDefault(def => def.m_skill == type);

    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill? skill)) return skill;
        SkillDef? def = GetSkillDef(skillType) ?? throw new ArgumentException("No skill " + skillType);
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None || GetSkillDef(skillType) == null ? 0f : GetSkill(skillType).m_level;

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || GetSkillDef(skillType) == null) return;
        if (GetSkill(skillType).Raise(factor)) m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLower());
    }

    public void ResetSkill(SkillType skillType) => m_skillData.Remove(skillType);

    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(type.ToString(), name, StringComparison.OrdinalIgnoreCase) && GetSkillDef(type) != null)
                GetSkill(type).m_level = Mathf.Clamp(GetSkill(type).m_level + value, 0f, 100f);
    }

    public void CheatResetSkill(string name)
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (string.Equals(type.ToString(), name, StringComparison.OrdinalIgnoreCase)) ResetSkill(type);
    }
}

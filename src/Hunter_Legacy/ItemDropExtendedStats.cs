/*
 * Adds extra stats to equipped items, keyed by the name of each item's drop prefab, through
 * Harmony patches on the game's skill level, max carry weight, adrenaline, walk velocity, fall
 * damage, jump and static tooltip methods. Every stat patch finds the Player, either directly or
 * from an SEMan through a cached accessor for its m_character field. It then walks the inventory's
 * equipped items against the shared ExtendedStatsConfig list and folds the matching entries into
 * the value the game already computed. Prefab names match case-insensitively, and all matching
 * entries add together, so two entries for the same prefab and stat stack. The tooltip patch
 * renders the same entries as text lines and splices them into the game's tooltip ahead of its
 * effect sections, and each patch catches and logs its own exceptions so they do not escape into
 * the patched game method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using System.Text;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// Extended stats for ItemDrop-based equippable pieces, without affecting base DO items.
    /// Mirrors extended_item_stats logic as closely as possible:
    /// - Skill level bonus
    /// - Carry weight bonus
    /// - Adrenaline gain modifier
    /// - Max fall speed
    /// - Fall damage modifier
    /// - Jump modifier
    /// </summary>
    public static class ItemDropExtendedStats
    {
                /// <summary>
        /// Extended stats config for ItemDrop-based items.
        /// NOTE: Entries use prefab PrefabName from ItemDrop.ItemData.m_dropPrefab.name.
        /// </summary>
        public static readonly List<ExtendedStatEntry> ExtendedStatsConfig =
            new List<ExtendedStatEntry>
            {
                new ExtendedStatEntry("ArmorForestSentinelQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorForestSentinelQuiver_DO",      ExtendedStatType.SkillLevelBonus, Skills.SkillType.Bows, 5f),
                new ExtendedStatEntry("ArmorFrostpeakHarrierQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorGoldenStriderQuiver_DO",      ExtendedStatType.CarryWeightBonus, 60f),
                new ExtendedStatEntry("ArmorNocturneArrowQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorSapphireFalconQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorAshenExileQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorGraveMercenaryQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorGraveMercenaryQuiver_DO",      ExtendedStatType.SkillLevelBonus, Skills.SkillType.Crossbows, 5f),
                new ExtendedStatEntry("ArmorDreadRenegadeQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorDemonHunterQuiver_DO",      ExtendedStatType.CarryWeightBonus, 20f),
                new ExtendedStatEntry("ArmorSapphireFalconUtility_DO",      ExtendedStatType.CarryWeightBonus, 100f),
                new ExtendedStatEntry("ArmorGraveMercenaryBag_DO",      ExtendedStatType.CarryWeightBonus, 100f),
                new ExtendedStatEntry("ArmorDreadRenegadeCape_DO",      ExtendedStatType.CarryWeightBonus, 50f),
                new ExtendedStatEntry("ArmorNocturneArrowCape_DO",      ExtendedStatType.FallDamageModifier, -1f),
                new ExtendedStatEntry("ArmorNocturneArrowCape_DO",      ExtendedStatType.MaxFallSpeed, 5f),
                new ExtendedStatEntry("ArmorForestSentinelBelt_DO",     ExtendedStatType.SkillLevelBonus, "Slingshots", 7f),
                new ExtendedStatEntry("ArmorForestSentinelBelt_DO",      ExtendedStatType.CarryWeightBonus, 100f),
            };

        /// <summary>
        /// Postfix on Skills.GetSkillLevel: after the game returns a level, the summed
        /// SkillLevelBonus of the owner's equipped items is added on top, so every caller of this
        /// method sees the boosted level.
        /// </summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
        public static class Skills_GetSkillLevel_ItemDropExtendedStatsPatch
        {
            /// <summary>
            /// Example: with ArmorForestSentinelQuiver_DO equipped and a base Bows level of 20,
            /// GetEquippedSkillBonus returns 5 and __result becomes 25; a query for Crossbows finds
            /// no match, gets 0 and is left at its base value.
            /// </summary>
            private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
            {
                try
                {
                    if (__instance == null)
                        return;

                    // A Skills object with no m_player has no equipped items to read, so the level
                    // is left as the game computed it.
                    Player player = __instance.m_player;
                    if (player == null)
                        return;

                    // None is not a real skill; skipping it also keeps a query for None from
                    // collecting All-wildcard bonuses in GetEquippedSkillBonus.
                    if (skillType == Skills.SkillType.None)
                        return;

                    float bonus = GetEquippedSkillBonus(player, skillType);
                    // A zero sum means no matching entries, or entries that cancel out, and the
                    // result is returned untouched.
                    if (bonus == 0f)
                        return;

                    __result += bonus;
                    DLogSkill($"Applied item-based skill bonus to {skillType}: +{bonus}, result={__result}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in Skills_GetSkillLevel_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Postfix on Player.GetMaxCarryWeight: adds the summed CarryWeightBonus of equipped items.
        /// Example: ArmorForestSentinelQuiver_DO (20) and ArmorForestSentinelBelt_DO (100) worn
        /// together give +120, so a base of 300 becomes 420.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        public static class Player_GetMaxCarryWeight_ItemDropExtendedStatsPatch
        {
            private static void Postfix(Player __instance, ref float __result)
            {
                try
                {
                    if (__instance == null)
                        return;

                    float bonus = GetEquippedBonusByType(__instance, ExtendedStatType.CarryWeightBonus);
                    if (bonus == 0f)
                        return;

                    __result += bonus;
                    // Entries may hold negative values; clamping keeps the total from dropping
                    // below zero, e.g. a base of 50 with a -80 sum ends at 0 instead of -30.
                    if (__result < 0f)
                        __result = 0f;

                    DLogCarry($"Applied item-based carry weight bonus: +{bonus}, result={__result}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in Player_GetMaxCarryWeight_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Postfix on SEMan.ModifyAdrenaline: AdrenalineGainModifier values are fractions of the
        /// incoming baseValue, added onto the already modified use. Example: a summed modifier of
        /// 0.25 with baseValue 4 adds 1 to use, on top of what the game's own effects already
        /// applied.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAdrenaline))]
        public static class SEMan_ModifyAdrenaline_ItemDropExtendedStatsPatch
        {
            // Postfix:
            // Modify 'use' after base code has done its thing (including Spearmaster Adrenaline).
            private static void Postfix(SEMan __instance, float baseValue, ref float use)
            {
                try
                {
                    // Null for any non-player character, so creatures' adrenaline is not touched.
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null)
                        return;

                    float bonus = GetEquippedBonusByType(player, ExtendedStatType.AdrenalineGainModifier);
                    if (bonus == 0f)
                        return;

                    use += baseValue * bonus;
                    DLogAdrenaline($"Applied item-based adrenaline gain modifier: {bonus * 100f:+0;-0}% baseValue={baseValue}, result={use}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ModifyAdrenaline_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Postfix on SEMan.ModifyWalkVelocity: runs after the game's status effects have shaped
        /// the velocity, so the fall speed cap from equipped items is applied last.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyWalkVelocity))]
        public static class SEMan_ModifyWalkVelocity_ItemDropExtendedStatsPatch
        {
            private static void Postfix(SEMan __instance, ref Vector3 vel)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null)
                        return;

                    ApplyEquippedMaxFallSpeed(player, ref vel);
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ModifyWalkVelocity_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Postfix on SEMan.ModifyFallDamage: baseDamage is the unmodified value and damage the one
        /// already adjusted by status effects; ApplyEquippedFallDamageModifiers adds its fractions
        /// of baseDamage to damage and clamps the result at zero.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
        public static class SEMan_ModifyFallDamage_ItemDropExtendedStatsPatch
        {
            private static void Postfix(SEMan __instance, float baseDamage, ref float damage)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null)
                        return;

                    ApplyEquippedFallDamageModifiers(player, baseDamage, ref damage);
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ModifyFallDamage_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Prefix and Postfix pair sharing state through Harmony's __state, so the item modifier
        /// scales the jump vector as it was before the game's own jump modifiers ran, rather than
        /// the already modified one.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectJumpMods))]
        public static class SEMan_ApplyStatusEffectJumpMods_ItemDropExtendedStatsPatch
        {
            private static void Prefix(ref Vector3 jump, out Vector3 __state)
            {
                // Snapshot of the incoming jump vector; Harmony passes this value to the Postfix's
                // __state parameter.
                __state = jump;
            }

            private static void Postfix(SEMan __instance, ref Vector3 jump, Vector3 __state)
            {
                try
                {
                    Player player = GetPlayerFromSEMan(__instance);
                    if (player == null)
                        return;

                    Vector3 modifier = GetEquippedVectorBonusByType(player, ExtendedStatType.JumpModifier);
                    // A zero sum means no equipped item has a JumpModifier entry, so the vector
                    // the game produced is kept.
                    if (modifier == Vector3.zero)
                        return;

                    Vector3 baseJump = __state;
                    // Component-wise product of base and modifier. Example: baseJump (2, 8, 2)
                    // with modifier (0.1, 0.25, 0) gives extra (0.2, 2, 0), so the vertical jump
                    // gains a quarter of its base while z is unchanged.
                    Vector3 extra = new Vector3(baseJump.x * modifier.x, baseJump.y * modifier.y, baseJump.z * modifier.z);
                    jump += extra;

                    DLogJump($"Applied item-based jump modifier: modifier={modifier}, baseJump={baseJump}, extra={extra}, result={jump}");
                }
                catch (Exception ex)
                {
                    LogError("Exception in SEMan_ApplyStatusEffectJumpMods_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Harmony patch whose target comes from TargetMethod instead of attribute arguments, so
        /// the GetTooltip overload is fixed by its exact parameter list.
        /// </summary>
        [HarmonyPatch]
        public static class ItemData_StaticGetTooltip_ItemDropExtendedStatsPatch
        {
            /// <summary>
            /// AccessTools.Method resolves by name plus the exact parameter type array, so only an
            /// overload taking (ItemData, int, bool, float, int, bool) in that order is matched.
            /// </summary>
            private static MethodBase TargetMethod()
            {
                // Explicitly target the static GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending)
                return AccessTools.Method(
                    typeof(ItemDrop.ItemData),
                    nameof(ItemDrop.ItemData.GetTooltip),
                    new Type[]
                    {
                        typeof(ItemDrop.ItemData),
                        typeof(int),
                        typeof(bool),
                        typeof(float),
                        typeof(int),
                        typeof(bool)
                    });
            }

            /// <summary>
            /// Splices the text from BuildExtendedTooltipBlock into the finished tooltip. Anchors
            /// are tried in a fixed order: the item's status effect text, its chain text, the eitr
            /// regen line, the set effect header (only when the item has set effect text), and the
            /// full adrenaline line. The first one found wins, and if none is present the block is
            /// appended at the end.
            /// </summary>
            private static void Postfix(
                ItemDrop.ItemData item,
                int qualityLevel,
                bool crafting,
                float worldLevel,
                int stackOverride,
                bool appending,
                ref string __result)
            {
                try
                {
                    if (item == null || item.m_dropPrefab == null)
                        return;

                    string prefabName = item.m_dropPrefab.name;

                    DLogTooltip($"Static GetTooltip Postfix called for {prefabName}, q={qualityLevel}, crafting={crafting}, worldLevel={worldLevel}, stackOverride={stackOverride}, appending={appending}");

                    string block = BuildExtendedTooltipBlock(item);
                    // Items with no config entries yield an empty block, so the tooltip is
                    // returned unchanged without any searching.
                    if (string.IsNullOrEmpty(block))
                        return;

                    float skillLevel = 0f;
                    // The section texts below are regenerated with this skill level and the same
                    // quality level so they can be found verbatim in __result; without a local
                    // player, level 0 is used.
                    if (Player.m_localPlayer != null)
                    {
                        skillLevel = Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType);
                    }

                    // Compute where the native tooltip sections are so we can insert our extended
                    // ItemDrop stats after damage/adrenaline/speed, but before special/effect sections.
                    string statusEffectTooltip = item.GetStatusEffectTooltip(qualityLevel, skillLevel);
                    // If a regenerated section differs from what the game embedded, IndexOf
                    // returns -1 for it and the search falls through to the next anchor.
                    string chainTooltip = item.GetChainTooltip(qualityLevel, skillLevel);
                    string setStatusEffectTooltip = item.GetSetStatusEffectTooltip(qualityLevel, skillLevel);

                    // -1 means no anchor has been found yet; each later search runs only while it
                    // is still negative, which is what sets the anchors' priority.
                    int insertIndex = -1;

                    if (!string.IsNullOrEmpty(statusEffectTooltip))
                    {
                        int idx = __result.IndexOf(statusEffectTooltip, StringComparison.Ordinal);
                        if (idx >= 0)
                        {
                            // When the section is preceded by a blank line, the block goes before
                            // that double newline, so the block's own leading newlines join the
                            // previous section and the blank line stays in front of the status
                            // effect text. The idx - 2 >= 0 test keeps Substring from reading
                            // before the start of the string. Example: "Damage: 20\n\nSE" with
                            // block "\nCarry: +20" becomes "Damage: 20\nCarry: +20\n\nSE".
                            insertIndex = (idx - 2 >= 0 && __result.Substring(idx - 2, 2) == "\n\n") ? idx - 2 : idx;
                        }
                    }

                    if (insertIndex < 0 && !string.IsNullOrEmpty(chainTooltip))
                    {
                        int idx = __result.IndexOf(chainTooltip, StringComparison.Ordinal);
                        if (idx >= 0)
                        {
                            // Same blank-line handling as for the status effect anchor, applied to
                            // the chain section.
                            insertIndex = (idx - 2 >= 0 && __result.Substring(idx - 2, 2) == "\n\n") ? idx - 2 : idx;
                        }
                    }

                    // Fallback: insert before eitr sections if present (special/misc section)
                    if (insertIndex < 0)
                    {
                        // The anchor includes its leading newline, so the index points at that
                        // newline, and the inserted block, whose lines each start with a newline,
                        // ends just before it.
                        int eitrIdx = __result.IndexOf("\n$item_eitrregen_modifier:", StringComparison.Ordinal);
                        if (eitrIdx >= 0)
                        {
                            insertIndex = eitrIdx;
                        }
                    }

                    // Final fallback: insert before set status effect or full adrenaline sections
                    if (insertIndex < 0 && !string.IsNullOrEmpty(setStatusEffectTooltip))
                    {
                        // The presence check uses the regenerated set effect text, but the search
                        // looks for the fixed "$item_seteffect" header with its two leading
                        // newlines, so the block goes in before the blank line.
                        int setIdx = __result.IndexOf("\n\n$item_seteffect", StringComparison.Ordinal);
                        if (setIdx >= 0)
                        {
                            insertIndex = setIdx;
                        }
                    }

                    if (insertIndex < 0)
                    {
                        // Last anchor; as with the eitr line, the index lands on its leading
                        // newline.
                        int adrIdx = __result.IndexOf("\n$item_fulladrenaline:", StringComparison.Ordinal);
                        if (adrIdx >= 0)
                        {
                            insertIndex = adrIdx;
                        }
                    }

                    if (insertIndex >= 0)
                    {
                        DLogTooltip("Inserting extended ItemDrop stats before special/effect section for " + prefabName);
                        // Inserting at the anchor's index pushes the anchor and everything after
                        // it to follow the block.
                        __result = __result.Insert(insertIndex, block);
                    }
                    else
                    {
                        DLogTooltip("No special/effect section found, appending extended ItemDrop stats at end for " + prefabName);
                        // No anchor matched, so the block goes after all existing tooltip text.
                        __result = __result + block;
                    }
                }
                catch (Exception ex)
                {
                    LogError("Exception in ItemData_StaticGetTooltip_ItemDropExtendedStatsPatch: " + ex);
                }
            }
        }

        /// <summary>
        /// Supported extended stat types (ItemDrop-specific endpoints).
        /// </summary>
        public enum ExtendedStatType
        {
            /// <summary>
            /// Each type reads one payload: SkillLevelBonus uses Value plus the skill fields,
            /// JumpModifier uses VectorValue only, and the rest use Value alone.
            /// </summary>
            SkillLevelBonus = 0,
            CarryWeightBonus = 1,
            AdrenalineGainModifier = 2,
            MaxFallSpeed = 3,
            FallDamageModifier = 4,
            JumpModifier = 5
        }

        /// <summary>
        /// Internal config entry.
        /// NOTE: See ExtendedStatsConfig for the canonical list.
        /// </summary>
        public class ExtendedStatEntry
        {
            /// <summary>
            /// Compared case-insensitively with m_dropPrefab.name of each equipped item.
            /// </summary>
            public string PrefabName;       // e.g. ArmorIronHelmet_DO
            public ExtendedStatType StatType;
            /// <summary>
            /// Ignored whenever CustomSkillName is non-blank, since ResolveSkillType prefers the
            /// custom name; Skills.SkillType.All makes the entry apply to every requested skill.
            /// </summary>
            public Skills.SkillType SkillType;
            public string CustomSkillName;  // e.g. Slingshots, for SkillLevelBonus on custom skills
            /// <summary>
            /// Meaning depends on StatType: flat points for skill and carry weight, a fraction of
            /// the base value for adrenaline and fall damage (-1 is -100%), and a positive downward
            /// speed limit in m/s for MaxFallSpeed.
            /// </summary>
            public float Value;             // generic scalar
            public Vector3 VectorValue;     // for JumpModifier

            /// <summary>
            /// Scalar entry for stats that carry no skill; with SkillType None and no custom name,
            /// a SkillLevelBonus built this way only matches queries for None, which the
            /// GetSkillLevel patch returns from early.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, float value)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = Skills.SkillType.None;
                CustomSkillName = null;
                Value = value;
                VectorValue = Vector3.zero;
            }

            /// <summary>
            /// Skill entry for a built-in skill enum value, used as-is at lookup time.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, Skills.SkillType skillType, float value)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = skillType;
                CustomSkillName = null;
                Value = value;
                VectorValue = Vector3.zero;
            }

            /// <summary>
            /// Skill entry for a skill known only by name; the name is turned into a SkillType
            /// through CustomSkills each time the entry is looked up, so construction does not
            /// depend on CustomSkills.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, string customSkillName, float value)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = Skills.SkillType.None;
                CustomSkillName = customSkillName;
                Value = value;
                VectorValue = Vector3.zero;
            }

            /// <summary>
            /// Vector entry for JumpModifier; Value is 0, so GetEquippedBonusByType adds nothing
            /// for it, while GetEquippedVectorBonusByType reads VectorValue.
            /// </summary>
            public ExtendedStatEntry(string prefab, ExtendedStatType statType, Vector3 vectorValue)
            {
                PrefabName = prefab;
                StatType = statType;
                SkillType = Skills.SkillType.None;
                CustomSkillName = null;
                Value = 0f;
                VectorValue = vectorValue;
            }
        }


        #region DEV LOG TOGGLES (short one-liners; set Enabled = true when developing)
        /// <summary>
        /// Central set of debug log toggles for this module. Keep Enabled = false
        /// for release builds, and set only the specific categories you need when
        /// debugging in-game.
        /// </summary>
        private static class DevLog
        {
            /// <summary>
            /// Master switch: every logging helper below, LogError included, checks it first, so
            /// while it is false the exceptions caught by the patches are not reported.
            /// </summary>
            public const bool Enabled = false;

            /// <summary>
            /// Per-category switches; a category logs only when both it and Enabled are true.
            /// </summary>
            public const bool Skill = false;
            public const bool CarryWeight = false;
            public const bool Adrenaline = false;
            public const bool MaxFallSpeed = false;
            public const bool FallDamage = false;
            public const bool Jump = false;
            public const bool Tooltips = false;
        }
        #endregion DEV LOG TOGGLES (short one-liners; set Enabled = true when developing)

        #region PRE-RESOLVED REFERENCES

        private static void DLogSkill(string msg)          { if (DevLog.Enabled && DevLog.Skill)         Debug.Log("[HL][ExtItem][Skill] "         + msg); }
        private static void DLogCarry(string msg)          { if (DevLog.Enabled && DevLog.CarryWeight)   Debug.Log("[HL][ExtItem][CarryWeight] "   + msg); }
        private static void DLogAdrenaline(string msg)     { if (DevLog.Enabled && DevLog.Adrenaline)    Debug.Log("[HL][ExtItem][Adrenaline] "    + msg); }
        private static void DLogMaxFallSpeed(string msg)   { if (DevLog.Enabled && DevLog.MaxFallSpeed)  Debug.Log("[HL][ExtItem][MaxFallSpeed] "  + msg); }
        private static void DLogFallDamage(string msg)     { if (DevLog.Enabled && DevLog.FallDamage)    Debug.Log("[HL][ExtItem][FallDamage] "    + msg); }
        private static void DLogJump(string msg)           { if (DevLog.Enabled && DevLog.Jump)          Debug.Log("[HL][ExtItem][Jump] "          + msg); }
        private static void DLogTooltip(string msg)        { if (DevLog.Enabled && DevLog.Tooltips)      Debug.Log("[HL][ExtItem][Tooltip] "       + msg); }
        /// <summary>
        /// Gated only by the master switch, not by a category flag.
        /// </summary>
        private static void LogError(string msg)           { if (DevLog.Enabled)                         Debug.LogError("[HL][ExtItem] " + msg); }

        // FieldRef for SEMan.m_character so we don't need SEMan.Character (which may not exist)
        private static AccessTools.FieldRef<SEMan, Character> _semanCharacterRef;
        /// <summary>
        /// Set before the accessor is created, so creation is attempted only once, on the first
        /// call.
        /// </summary>
        private static bool _semanInit;

        private static void EnsureSEManInit()
        {
            if (_semanInit) return;
            _semanInit = true;
            _semanCharacterRef = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        }

        /// <summary>
        /// Resolves an SEMan to its owning Player; the as cast gives null for characters that are
        /// not players, which makes every SEMan patch skip creatures. Exceptions from setup or the
        /// field read are logged and also give null.
        /// </summary>
        private static Player GetPlayerFromSEMan(SEMan seman)
        {
            if (seman == null) return null;
            try
            {
                EnsureSEManInit();
                return _semanCharacterRef(seman) as Player;
            }
            catch (Exception ex)
            {
                LogError("Exception in GetPlayerFromSEMan: " + ex);
                return null;
            }
        }

        #endregion

        #region CORE OPERATIONS - SKILLS

        private static Skills.SkillType ResolveSkillType(ExtendedStatEntry entry)
        {
            if (entry == null) return Skills.SkillType.None;

            if (!string.IsNullOrWhiteSpace(entry.CustomSkillName))
            {
                // Custom skills must be resolved via CustomSkills so their numeric IDs
                // match the enum values used at runtime.
                return CustomSkills.GetSkillType(entry.CustomSkillName);
            }
            return entry.SkillType;
        }

        /// <summary>
        /// Builds the localization token shown in the tooltip. Built-in skills use the lowercased
        /// enum name, e.g. Bows gives "$skill_bows"; custom skills use the numeric id that
        /// CustomSkills returns, giving "$skill_" followed by that number.
        /// </summary>
        private static string GetSkillLocalizationKey(ExtendedStatEntry entry)
        {
            if (entry == null) return string.Empty;

            Skills.SkillType skill = ResolveSkillType(entry);

            if (!string.IsNullOrWhiteSpace(entry.CustomSkillName))
            {
                return "$skill_" + ((int)skill).ToString();
            }

            return "$skill_" + skill.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Total skill bonus from ExtendedStatsConfig for the given player
        /// based on currently EQUIPPED ItemDrop items.
        /// </summary>
        private static float GetEquippedSkillBonus(Player player, Skills.SkillType requestedSkill)
        {
            // Sums Value over every SkillLevelBonus entry whose prefab matches an equipped item
            // and whose skill resolves to the requested one or to All. Each equipped item is
            // checked against the whole list, so every match adds again. Example:
            // ArmorForestSentinelBelt_DO equipped and a query for the skill that CustomSkills
            // returns for "Slingshots" gives 7.
            if (player == null) return 0f;

            float total = 0f;

            try
            {
                Inventory inv = player.GetInventory();
                if (inv == null)
                    return 0f;

                List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    ItemDrop.ItemData item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefabName = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        ExtendedStatEntry entry = ExtendedStatsConfig[j];
                        if (entry.StatType != ExtendedStatType.SkillLevelBonus)
                            continue;

                        if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Resolved per entry on every call, so a custom skill's id is taken from
                        // CustomSkills at query time.
                        Skills.SkillType entrySkill = ResolveSkillType(entry);

                        // SkillType.All acts as a wildcard: an entry resolving to it adds its
                        // bonus to every requested skill.
                        if (entrySkill == Skills.SkillType.All || entrySkill == requestedSkill)
                        {
                            total += entry.Value;
                            DLogSkill($"Matched {prefabName} for {requestedSkill}: +{entry.Value}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception part way through keeps whatever had been summed so far, since total
                // is returned after the catch.
                LogError("Exception in GetEquippedSkillBonus: " + ex);
            }

            return total;
        }

        #endregion

        #region CORE OPERATIONS - CARRY WEIGHT

        /// <summary>
        /// Total bonus of the given stat type from ExtendedStatsConfig for the given player
        /// based on currently EQUIPPED ItemDrop items.
        /// </summary>
        private static float GetEquippedBonusByType(Player player, ExtendedStatType statType)
        {
            // Generic scalar sum used by the carry weight and adrenaline patches: every entry of
            // statType whose prefab matches an equipped item adds its Value. Example:
            // ArmorGraveMercenaryQuiver_DO with ArmorGraveMercenaryBag_DO gives 20 + 100 = 120 for
            // CarryWeightBonus, while the quiver's Crossbows entry is skipped by the type filter.
            if (player == null) return 0f;

            float total = 0f;

            try
            {
                Inventory inv = player.GetInventory();
                if (inv == null)
                    return 0f;

                List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    ItemDrop.ItemData item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefabName = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        ExtendedStatEntry entry = ExtendedStatsConfig[j];
                        if (entry.StatType != statType)
                            continue;

                        if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        total += entry.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Exception in GetEquippedBonusByType({statType}): " + ex);
            }

            return total;
        }

        #endregion

        #region CORE OPERATIONS - ADRENALINE / PHYSICS

        /// <summary>
        /// Same matching as GetEquippedBonusByType but sums VectorValue, so only entries built with
        /// the Vector3 constructor contribute; scalar entries have a zero VectorValue. Example: two
        /// JumpModifier entries (0.1, 0.2, 0.1) and (0, 0.1, 0) give (0.1, 0.3, 0.1).
        /// </summary>
        private static Vector3 GetEquippedVectorBonusByType(Player player, ExtendedStatType statType)
        {
            if (player == null) return Vector3.zero;

            Vector3 total = Vector3.zero;

            try
            {
                Inventory inv = player.GetInventory();
                if (inv == null)
                    return Vector3.zero;

                List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    ItemDrop.ItemData item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefabName = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        ExtendedStatEntry entry = ExtendedStatsConfig[j];
                        if (entry.StatType != statType)
                            continue;

                        if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        total += entry.VectorValue;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError($"Exception in GetEquippedVectorBonusByType({statType}): " + ex);
            }

            return total;
        }

        /// <summary>
        /// Caps downward speed rather than summing: each matching positive limit clamps vel.y to no
        /// lower than -limit, so with several caps the smallest one ends up in force. Example:
        /// limits 5 and 8 with vel.y = -12 end at -5 in either order; vel.y = -3 or any upward
        /// speed is left alone.
        /// </summary>
        private static void ApplyEquippedMaxFallSpeed(Player player, ref Vector3 vel)
        {
            if (player == null) return;

            try
            {
                Inventory inv = player.GetInventory();
                if (inv == null)
                    return;

                List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    ItemDrop.ItemData item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefabName = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        ExtendedStatEntry entry = ExtendedStatsConfig[j];
                        if (entry.StatType != ExtendedStatType.MaxFallSpeed)
                            continue;

                        if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        float limit = entry.Value;
                        // Zero or negative limits are skipped, since clamping to them would stop a
                        // fall outright or push the velocity upward.
                        if (limit <= 0f)
                            continue;

                        if (vel.y < -limit)
                        {
                            vel.y = -limit;
                        }

                        DLogMaxFallSpeed($"Matched {prefabName}: limit={limit}, velocityY={vel.y}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Exception in ApplyEquippedMaxFallSpeed: " + ex);
            }
        }

        /// <summary>
        /// Adds each matching entry's fraction of the unmodified baseDamage to the running damage,
        /// so modifiers add linearly instead of compounding. Example: ArmorNocturneArrowCape_DO
        /// (-1) with baseDamage 30 and damage 30 gives 30 - 30 = 0.
        /// </summary>
        private static void ApplyEquippedFallDamageModifiers(Player player, float baseDamage, ref float damage)
        {
            if (player == null) return;

            try
            {
                Inventory inv = player.GetInventory();
                if (inv == null)
                    return;

                List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                for (int i = 0; i < equipped.Count; i++)
                {
                    ItemDrop.ItemData item = equipped[i];
                    if (item == null || item.m_dropPrefab == null)
                        continue;

                    string prefabName = item.m_dropPrefab.name;

                    for (int j = 0; j < ExtendedStatsConfig.Count; j++)
                    {
                        ExtendedStatEntry entry = ExtendedStatsConfig[j];
                        if (entry.StatType != ExtendedStatType.FallDamageModifier)
                            continue;

                        if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Treat Value as a percentage modifier (e.g. -0.7 = -70%).
                        damage += baseDamage * entry.Value;
                        DLogFallDamage($"Matched {prefabName}: modifier={entry.Value * 100f:+0;-0}%, baseDamage={baseDamage}, result={damage}");
                    }
                }

                // Clamped once after all entries, so a negative intermediate sum can still be
                // offset by later positive entries before the floor applies.
                if (damage < 0f)
                    damage = 0f;
            }
            catch (Exception ex)
            {
                LogError("Exception in ApplyEquippedFallDamageModifiers: " + ex);
            }
        }

        #endregion

        #region TOOLTIPS

        /// <summary>
        /// Renders one line per config entry for this item's prefab, in list order and without
        /// merging entries of the same type; each line starts with a newline so the block can be
        /// inserted mid-text or appended. Returns an empty string when nothing matches, which the
        /// tooltip patch treats as nothing to show.
        /// </summary>
        private static string BuildExtendedTooltipBlock(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
                return string.Empty;

            string prefabName = item.m_dropPrefab.name;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < ExtendedStatsConfig.Count; i++)
            {
                ExtendedStatEntry entry = ExtendedStatsConfig[i];
                if (!string.Equals(prefabName, entry.PrefabName, StringComparison.OrdinalIgnoreCase))
                    continue;

                switch (entry.StatType)
                {
                    case ExtendedStatType.SkillLevelBonus:
                        {
                            string key = GetSkillLocalizationKey(entry);
                            string label = key;

                            // Only the skill label is localized here; the other labels stay as $
                            // tokens in the returned text.
                            if (Localization.instance != null)
                            {
                                label = Localization.instance.Localize(key);
                            }

                            // The "+0;-0" format rounds to whole numbers and always shows a sign:
                            // 5 gives "+5", -1 gives "-1".
                            sb.AppendFormat("\n{0} <color=orange>{1}</color>", label, entry.Value.ToString("+0;-0"));
                            break;
                        }
                    case ExtendedStatType.CarryWeightBonus:
                        sb.AppendFormat("\n$se_max_carryweight: <color=orange>{0}</color>", entry.Value.ToString("+0;-0"));
                        break;
                    case ExtendedStatType.AdrenalineGainModifier:
                        // Fractions are shown as percentages: 0.15 gives "+15%".
                        sb.AppendFormat("\n$se_adrenaline: <color=orange>{0}%</color>", (entry.Value * 100f).ToString("+0;-0"));
                        break;
                    case ExtendedStatType.MaxFallSpeed:
                        // The limit is shown unsigned: 5 gives "5m/s".
                        sb.AppendFormat("\n$item_limitfallspeed: <color=orange>{0}m/s</color>", entry.Value.ToString("0"));
                        break;
                    case ExtendedStatType.FallDamageModifier:
                        // ArmorNocturneArrowCape_DO's -1 shows as "-100%".
                        sb.AppendFormat("\n$item_falldamage: <color=orange>{0}%</color>", (entry.Value * 100f).ToString("+0;-0"));
                        break;
                    case ExtendedStatType.JumpModifier:
                        {
                            Vector3 mod = entry.VectorValue;
                            // Vertical (max up distance are a single number ffs.)
                            if (mod.y != 0f && mod.y != 1f && mod.y > -1f && mod.x > -1f)
                            {
                                sb.AppendFormat("\n$se_jumpheight: <color=orange>{0}%</color>", (mod.y * 100f).ToString("+0;-0"));
                            }
                        
                            // Horizontal
                            if (mod.x != 0f || mod.z != 0f)
                            {
                                // Horizontal length is one number, the larger of x and z, shown
                                // only when y and x are above -1; e.g. (0.1, 0, 0.3) shows "+30%".
                                if (mod.y > -1f && mod.x > -1f)
                                {
                                    float jumpLength = Mathf.Max(mod.x, mod.z);
                                    sb.AppendFormat("\n$se_jumplength: <color=orange>{0}%</color>", (jumpLength * 100f).ToString("+0;-0"));
                                }
                            }
                            break;
                        }
                }
            }

            return sb.ToString();
        }

        #endregion
    }
}

/*
 * Appends extra lines to item tooltips for items listed in a fixed table. The ItemData.GetTooltip
 * postfix resolves the item's prefab name, collects every table entry that names it and reads the
 * local player's skill in the item's skill type. It then builds a Main section and a Secondary
 * section, each with a localized header written once before its first non-empty entry. Entries
 * render either a status effect found in ObjectDB, with its level set from quality and skill, or
 * localized, optionally colored text. The block is appended after a blank line, and anything that
 * throws leaves the original tooltip unchanged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class ExtraTooltip
{
    /// <summary>
    /// Selects which header an entry is grouped under; Main sections are always written before
    /// Secondary ones.
    /// </summary>
    public enum TooltipAttackSlot
    {
        Main = 0,
        Secondary = 1
    }

    /// <summary>
    /// Rich-text color values inserted into color tags by Colorize; VanillaSENameColor is a named
    /// color rather than a hex code.
    /// </summary>
    private const string MainAttackHeaderColor = "#FFC654";
    private const string SecondaryAttackHeaderColor = "#FFC654";
    private const string VanillaSENameColor = "orange";

    private const string HealValueColor = "#C8FF6A";

    /// <summary>
    /// Localization keys for the section headers; the leading $ is what makes Localize pass them to
    /// the localization system.
    /// </summary>
    private const string MainAttackKey = "$main_attack_DO";
    private const string SecondaryAttackKey = "$secondary_attack_DO";

    /// <summary>
    /// Only defs whose slot matches contribute, and a def whose content comes out empty is skipped
    /// without emitting a header. With two matching defs A and B and text already in sb, the layout
    /// is "\n\n" + header + "\n" + A + "\n\n" + B. When sb is empty, the leading blank line is left
    /// out.
    /// </summary>
    private static void AppendEntriesForSlot(StringBuilder sb, List<TooltipLinkDef> itemDefs, string itemPrefabName, TooltipAttackSlot slot, int qualityLevel, float skillLevel)
    {
        bool headerAppended = false;

        foreach (var def in itemDefs)
        {
            if (def.AttackSlot != slot)
            {
                continue;
            }

            string content = BuildDefTooltip(def, itemPrefabName, qualityLevel, skillLevel);
            if (string.IsNullOrEmpty(content))
            {
                continue;
            }

            if (!headerAppended)
            {
                if (sb.Length > 0)
                {
                    sb.Append("\n\n");
                }

                sb.Append(GetAttackHeader(slot));
                sb.Append("\n");
                headerAppended = true;
            }
            else
            {
                sb.Append("\n\n");
            }

            sb.Append(content);
        }
    }
    /// <summary>
    /// Joins the non-empty results of a def's entries with single newlines. A null def or one with
    /// no entries yields an empty string, which the caller treats as nothing to show.
    /// </summary>
    private static string BuildDefTooltip(TooltipLinkDef def, string itemPrefabName, int qualityLevel, float skillLevel)
    {
        if (def == null || def.Entries == null || def.Entries.Count == 0)
        {
            return "";
        }

        StringBuilder sb = new StringBuilder();

        foreach (var entry in def.Entries)
        {
            if (entry == null)
            {
                continue;
            }

            string content = entry.Build(itemPrefabName, qualityLevel, skillLevel);
            if (string.IsNullOrEmpty(content))
            {
                continue;
            }

            if (sb.Length > 0)
                sb.Append("\n");

            sb.Append(content);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The level is set before reading GetTooltipString so the text reflects the item's quality and
    /// the player's skill. The result is the colored effect name on one line, followed by that
    /// tooltip.
    /// </summary>
    private static string BuildVanillaStatusEffectTooltip(StatusEffect statusEffect, int qualityLevel, float skillLevel)
    {
        if (statusEffect == null)
        {
            return "";
        }

        statusEffect.SetLevel(qualityLevel, skillLevel);

        return "<color=" + VanillaSENameColor + ">" + statusEffect.m_name + "</color>\n" + statusEffect.GetTooltipString();
    }

    /// <summary>
    /// An undefined slot value yields an empty header, so such a section would start with just a
    /// newline.
    /// </summary>
    private static string GetAttackHeader(TooltipAttackSlot slot)
    {
        switch (slot)
        {
            case TooltipAttackSlot.Main:
                return Colorize(Localize(MainAttackKey), MainAttackHeaderColor);

            case TooltipAttackSlot.Secondary:
                return Colorize(Localize(SecondaryAttackKey), SecondaryAttackHeaderColor);

            default:
                return "";
        }
    }

    /// <summary>
    /// Each entry renders itself from the item prefab name, quality level and skill level; an empty
    /// result means the entry is dropped.
    /// </summary>
    private abstract class TooltipEntry
    {
        public abstract string Build(string itemPrefabName, int qualityLevel, float skillLevel);
    }

    private class TooltipSELine : TooltipEntry
    {
        private readonly string StatusEffectPrefabName;

        public TooltipSELine(string statusEffectPrefabName)
        {
            StatusEffectPrefabName = statusEffectPrefabName;
        }

        /// <summary>
        /// Looks the effect up again on every build, so an effect missing from ObjectDB yields an
        /// empty string rather than an error.
        /// </summary>
        public override string Build(string itemPrefabName, int qualityLevel, float skillLevel)
        {
            StatusEffect se = FindStatusEffect(StatusEffectPrefabName);
            if (se == null)
            {
                DLog("StatusEffect not found: " + StatusEffectPrefabName + " for item " + itemPrefabName + ".");
                return "";
            }

            string tooltip = BuildVanillaStatusEffectTooltip(se, qualityLevel, skillLevel);
            if (string.IsNullOrEmpty(tooltip))
            {
                DLog("Tooltip skipped for " + itemPrefabName + ": empty tooltip from " + StatusEffectPrefabName + ".");
                return "";
            }

            return tooltip;
        }
    }

    private class TooltipTextLine : TooltipEntry
    {
        private readonly string TextKeyOrText;
        private readonly string Color;

        public TooltipTextLine(string textKeyOrText, string color = null)
        {
            TextKeyOrText = textKeyOrText;
            Color = color;
        }

        /// <summary>
        /// Ignores the item and level arguments; the output depends only on the stored text and
        /// color.
        /// </summary>
        public override string Build(string itemPrefabName, int qualityLevel, float skillLevel)
        {
            return Colorize(Localize(TextKeyOrText), Color);
        }
    }

    /// <summary>
    /// Concatenates its parts with no separator so differently colored pieces share one line; null
    /// parts are skipped.
    /// </summary>
    private class TooltipInlineLine : TooltipEntry
    {
        private readonly List<TooltipInlinePart> Parts;

        public TooltipInlineLine(params TooltipInlinePart[] parts)
        {
            Parts = parts != null
                ? new List<TooltipInlinePart>(parts)
                : new List<TooltipInlinePart>();
        }

        public override string Build(string itemPrefabName, int qualityLevel, float skillLevel)
        {
            StringBuilder sb = new StringBuilder();

            foreach (var part in Parts)
            {
                if (part == null)
                {
                    continue;
                }

                sb.Append(part.Build());
            }

            return sb.ToString();
        }
    }

    private class TooltipInlinePart
    {
        private readonly string TextKeyOrText;
        private readonly string Color;

        public TooltipInlinePart(string textKeyOrText, string color = null)
        {
            TextKeyOrText = textKeyOrText;
            Color = color;
        }

        public string Build()
        {
            return Colorize(Localize(TextKeyOrText), Color);
        }
    }

    /// <summary>
    /// Links one or more item prefab names to an attack slot and a list of entries. The
    /// constructors taking a status effect name wrap it in a single TooltipSELine. Every overload
    /// funnels into the array constructor, which replaces null names or entries with empty
    /// collections.
    /// </summary>
    private class TooltipLinkDef
    {
        public readonly string[] ItemPrefabNames;
        public readonly TooltipAttackSlot AttackSlot;
        public readonly List<TooltipEntry> Entries;

        public TooltipLinkDef(string itemPrefabName, TooltipAttackSlot attackSlot, string statusEffectPrefabName)
            : this(new[] { itemPrefabName }, attackSlot, new TooltipEntry[]
            {
            new TooltipSELine(statusEffectPrefabName)
            })
        {
        }

        public TooltipLinkDef(string[] itemPrefabNames, TooltipAttackSlot attackSlot, string statusEffectPrefabName)
            : this(itemPrefabNames, attackSlot, new TooltipEntry[]
            {
            new TooltipSELine(statusEffectPrefabName)
            })
        {
        }

        public TooltipLinkDef(string itemPrefabName, TooltipAttackSlot attackSlot, params TooltipEntry[] entries)
            : this(new[] { itemPrefabName }, attackSlot, entries)
        {
        }

        public TooltipLinkDef(string[] itemPrefabNames, TooltipAttackSlot attackSlot, params TooltipEntry[] entries)
        {
            ItemPrefabNames = itemPrefabNames ?? Array.Empty<string>();
            AttackSlot = attackSlot;
            Entries = entries != null
                ? new List<TooltipEntry>(entries)
                : new List<TooltipEntry>();
        }

        /// <summary>
        /// Exact, case-sensitive comparison; a null or empty name never matches.
        /// </summary>
        public bool ContainsItem(string itemPrefabName)
        {
            if (string.IsNullOrEmpty(itemPrefabName))
            {
                return false;
            }

            foreach (var name in ItemPrefabNames)
            {
                if (name == itemPrefabName)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// An item listed in several defs gets all of them, grouped by slot in list order; every def
    /// here targets the Secondary slot.
    /// </summary>
    private static readonly List<TooltipLinkDef> Defs = new List<TooltipLinkDef>
{
    new TooltipLinkDef(
        new string[]
        {
            "BowEvoCoreAshlandsBlood_DO",
            "CrossbowEvoCoreAshlandsBlood_DO"
        },
        TooltipAttackSlot.Secondary,
        "SE_BowHeavyBloodBuff_DO"),

    new TooltipLinkDef(
        new string[]
        {
            "BowGoldenStrider_DO",
            "BowSapphireFalcon_DO",
            "BowAshenExile_DO"
        },
        TooltipAttackSlot.Secondary,
        "SE_BowHeavyBuff_DO"),

    new TooltipLinkDef(
        new string[]
        {
            "CrossbowEvoCoreBlackforest_DO",
            "CrossbowEvoCoreMistlands_DO",
            "CrossbowEvoCoreMountain_DO",
            "CrossbowEvoCorePlains_DO",
            "CrossbowEvoCoreSwamp_DO",
            "CrossbowDemonHunter_DO",            
            "CrossbowEvoRenegadeAshlandsFrost_DO",
            "CrossbowEvoRenegadeAshlandsSpirit_DO",
            "CrossbowEvoRenegadeBlackforest_DO",
            "CrossbowEvoRenegadeMistlands_DO",
            "CrossbowEvoRenegadeMountain_DO",
            "CrossbowEvoRenegadePlains_DO",
            "CrossbowEvoRenegadeSwamp_DO"
        },
        TooltipAttackSlot.Secondary,
        "SE_CrossbowHeavyBuff_DO"),

    new TooltipLinkDef(
        new string[]
        {
            "SlingshotMeadows_DO",
            "SlingshotBlackforest_DO",
            "SlingshotSwamp_DO",
            "SlingshotPlains_DO",
            "SlingshotAshlands_DO"
        },
        TooltipAttackSlot.Secondary,
        new TooltipEntry[]
        {
            new TooltipTextLine("$scatter_shot_DO")
        }),
};

    /// <summary>
    /// Returns a new list on each call, in the order of Defs; an empty list tells the postfix to
    /// leave the tooltip untouched.
    /// </summary>
    private static List<TooltipLinkDef> GetDefsForItem(string itemPrefabName)
    {
        List<TooltipLinkDef> result = new List<TooltipLinkDef>();

        foreach (var def in Defs)
        {
            if (def == null)
            {
                continue;
            }

            if (!def.ContainsItem(itemPrefabName))
            {
                continue;
            }

            result.Add(def);
        }

        return result;
    }

    /// <summary>
    /// Linear scan of ObjectDB status effects that returns the first whose name matches exactly or
    /// after Utils.GetPrefabName normalization. Returns null while ObjectDB is unavailable.
    /// </summary>
    static StatusEffect FindStatusEffect(string statusEffectPrefabName)
    {
        if (ObjectDB.instance == null)
        {
            return null;
        }

        foreach (var se in ObjectDB.instance.m_StatusEffects)
        {
            if (se == null)
            {
                continue;
            }

            if (se.name == statusEffectPrefabName)
            {
                return se;
            }

            if (Utils.GetPrefabName(se.name) == statusEffectPrefabName)
            {
                return se;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers the drop prefab's name and falls back to an ObjectDB item lookup by the shared name;
    /// an empty result makes the postfix skip the item.
    /// </summary>
    static string GetItemPrefabName(ItemDrop.ItemData item)
    {
        if (item == null)
        {
            return "";
        }

        if (item.m_dropPrefab != null)
        {
            return Utils.GetPrefabName(item.m_dropPrefab.name);
        }

        if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name) && ObjectDB.instance != null)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item.m_shared.m_name);
            if (prefab != null)
            {
                return Utils.GetPrefabName(prefab.name);
            }
        }

        return "";
    }

    /// <summary>
    /// Empty text yields an empty string even when a color is given, which lets empty entries be
    /// filtered out downstream.
    /// </summary>
    private static string Colorize(string text, string color)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        if (string.IsNullOrEmpty(color))
        {
            return text;
        }

        return "<color=" + color + ">" + text + "</color>";
    }

    /// <summary>
    /// Only strings starting with $ are treated as keys, and other text passes through unchanged.
    /// Keys are returned raw while Localization is not initialized.
    /// </summary>
    private static string Localize(string keyOrText)
    {
        if (string.IsNullOrEmpty(keyOrText))
        {
            return "";
        }

        if (Localization.instance == null)
        {
            return keyOrText;
        }

        return keyOrText.StartsWith("$")
            ? Localization.instance.Localize(keyOrText)
            : keyOrText;
    }

    /// <summary>
    /// Compile-time switch read by DLog; while false, no diagnostic message is written.
    /// </summary>
    private static class DevLog
    {
        public const bool Enabled = false;
    }

    private static void DLog(string message)
    {
        if (!DevLog.Enabled)
        {
            return;
        }

        Debug.Log("[ExtraTooltip] " + message);
    }

    /// <summary>
    /// Targets the overload that takes the item plus quality, crafting flag, world level, stack
    /// override and appending flag. Only item, qualityLevel and __result are used.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    static class ItemData_GetTooltip_ExtraTooltipPatch
    {
        static void Postfix(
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
                if (item == null || item.m_shared == null)
                {
                    return;
                }

                string itemPrefabName = GetItemPrefabName(item);
                if (string.IsNullOrEmpty(itemPrefabName))
                {
                    return;
                }

                List<TooltipLinkDef> itemDefs = GetDefsForItem(itemPrefabName);
                if (itemDefs.Count == 0)
                {
                    return;
                }

                // Without a local player the skill level is 0, so status effect tooltips are built
                // as for an unskilled user.
                float skillLevel = Player.m_localPlayer != null
                    ? Player.m_localPlayer.GetSkillLevel(item.m_shared.m_skillType)
                    : 0f;

                StringBuilder sb = new StringBuilder();

                AppendEntriesForSlot(sb, itemDefs, itemPrefabName, TooltipAttackSlot.Main, qualityLevel, skillLevel);
                AppendEntriesForSlot(sb, itemDefs, itemPrefabName, TooltipAttackSlot.Secondary, qualityLevel, skillLevel);

                if (sb.Length <= 0)
                {
                    DLog("Tooltip skipped for " + itemPrefabName + ": no valid extra tooltip was generated.");
                    return;
                }

                // TrimEnd removes trailing whitespace from the built block, which then follows a
                // blank line after the original text.
                __result = __result + "\n\n" + sb.ToString().TrimEnd();

                DLog("Extra tooltip added for " + itemPrefabName + ".");
            }
            catch (Exception ex)
            {
                // Errors are swallowed so a failing extra tooltip never breaks the original one;
                // they are only visible when DevLog is enabled.
                DLog($"ERROR while adding extra tooltip: {ex}");
            }
        }
    }
}

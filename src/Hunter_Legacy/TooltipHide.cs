/*
 * Removes chosen stat lines from item tooltips. A Harmony postfix on ItemData.GetTooltip compares
 * the item's drop prefab name with HiddenStats. For every entry that matches, it strips the
 * tooltip line that starts with that stat's token. Matching uses the raw $-prefixed tokens, so it
 * only works while the tooltip text still contains them at the time the postfix runs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class TooltipHide
    {
        /// <summary>
        /// The stats that can be hidden. A stat has an effect only if StatTokens gives it a token.
        /// </summary>
        public enum TooltipStat
        {
            Weight, Quality, Durability, RepairLevel, Value, Armor,
            Damage, Blunt, Slash, Pierce, Fire, Frost,
            Lightning, Poison, Spirit, BlockArmor, BlockForce,
            ParryBonus, ParryAdrenaline, Knockback, Backstab, EitrRegen
        }

        /// <summary>
        /// Pairs of an exact prefab name and a stat. A prefab appears once for each stat to hide,
        /// and order does not matter because each entry removes only its own line.
        /// </summary>
        private static readonly (string Prefab, TooltipStat Stat)[] HiddenStats =
        {
            ("ArmorAshenExileQuiver_DO", TooltipStat.Durability),
            ("ArmorAshenExileQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorDemonHunterQuiver_DO", TooltipStat.Armor),
            ("ArmorDemonHunterQuiver_DO", TooltipStat.Durability),
            ("ArmorDemonHunterQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorDreadRenegadeQuiver_DO", TooltipStat.Armor),
            ("ArmorDreadRenegadeQuiver_DO", TooltipStat.Durability),
            ("ArmorDreadRenegadeQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorForestSentinelQuiver_DO", TooltipStat.Armor),
            ("ArmorForestSentinelQuiver_DO", TooltipStat.Durability),
            ("ArmorForestSentinelQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorFrostpeakHarrierQuiver_DO", TooltipStat.Armor),
            ("ArmorFrostpeakHarrierQuiver_DO", TooltipStat.Durability),
            ("ArmorFrostpeakHarrierQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorGoldenStriderQuiver_DO", TooltipStat.Armor),
            ("ArmorGoldenStriderQuiver_DO", TooltipStat.Durability),
            ("ArmorGoldenStriderQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorGraveMercenaryQuiver_DO", TooltipStat.Armor),
            ("ArmorGraveMercenaryQuiver_DO", TooltipStat.Durability),
            ("ArmorGraveMercenaryQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorNocturneArrowQuiver_DO", TooltipStat.Armor),
            ("ArmorNocturneArrowQuiver_DO", TooltipStat.Durability),
            ("ArmorNocturneArrowQuiver_DO", TooltipStat.RepairLevel),

            ("ArmorSapphireFalconQuiver_DO", TooltipStat.Armor),
            ("ArmorSapphireFalconQuiver_DO", TooltipStat.Durability),
            ("ArmorSapphireFalconQuiver_DO", TooltipStat.RepairLevel)
        };

        /// <summary>
        /// Each token is the start of a tooltip line. The trailing colon keeps a token from
        /// matching a longer key that begins with the same text.
        /// </summary>
        private static readonly Dictionary<TooltipStat, string> StatTokens =
            new Dictionary<TooltipStat, string>
            {
                [TooltipStat.Weight] = "$item_weight:",
                [TooltipStat.Quality] = "$item_quality:",
                [TooltipStat.Durability] = "$item_durability:",
                [TooltipStat.RepairLevel] = "$item_repairlevel:",
                [TooltipStat.Value] = "$item_value:",
                [TooltipStat.Armor] = "$item_armor:",
                [TooltipStat.Damage] = "$inventory_damage:",
                [TooltipStat.Blunt] = "$inventory_blunt:",
                [TooltipStat.Slash] = "$inventory_slash:",
                [TooltipStat.Pierce] = "$inventory_pierce:",
                [TooltipStat.Fire] = "$inventory_fire:",
                [TooltipStat.Frost] = "$inventory_frost:",
                [TooltipStat.Lightning] = "$inventory_lightning:",
                [TooltipStat.Poison] = "$inventory_poison:",
                [TooltipStat.Spirit] = "$inventory_spirit:",
                [TooltipStat.BlockArmor] = "$item_blockarmor:",
                [TooltipStat.BlockForce] = "$item_blockforce:",
                [TooltipStat.ParryBonus] = "$item_parrybonus:",
                [TooltipStat.ParryAdrenaline] = "$item_parryadrenaline:",
                [TooltipStat.Knockback] = "$item_knockback:",
                [TooltipStat.Backstab] = "$item_backstab:",
                [TooltipStat.EitrRegen] = "$item_eitrregen_modifier:"
            };

        /// <summary>
        /// Splits on '\n' and searches from the last line backwards, removing only the first match
        /// it meets, which is the last line starting with the token. With no match the original
        /// string is returned unchanged. Example: "A\n$item_armor: 5\nB" with token "$item_armor:"
        /// gives "A\nB".
        /// </summary>
        private static string RemoveLine(string tooltip, string token)
        {
            string[] lines = tooltip.Split('\n');

            for (int i = lines.Length - 1; i >= 0; i--)
            {
                // Ordinal StartsWith, so case and leading characters must match exactly.
                if (!lines[i].StartsWith(token, StringComparison.Ordinal))
                    continue;

                var remaining = new List<string>(lines);
                remaining.RemoveAt(i);

                return string.Join("\n", remaining);
            }

            return tooltip;
        }

        /// <summary>
        /// Targets the static GetTooltip overload that takes the item plus int, bool, float, int
        /// and bool. Only the item argument and the result are used.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[]{
                typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)})]
        private static class ItemData_GetTooltip_Patch
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                // Items without a drop prefab and empty tooltips are left as they are.
                if (item?.m_dropPrefab == null || string.IsNullOrEmpty(__result))
                    return;

                string prefabName = Utils.GetPrefabName(item.m_dropPrefab);

                foreach (var hidden in HiddenStats)
                {
                    // Every entry is checked, so several stats for one prefab each remove their
                    // own line. Prefab names are compared exactly, and a stat without a StatTokens
                    // entry is skipped.
                    if (!string.Equals(hidden.Prefab, prefabName, StringComparison.Ordinal))
                        continue;

                    if (StatTokens.TryGetValue(hidden.Stat, out string token))
                        __result = RemoveLine(__result, token);
                }
            }
        }
    }
}

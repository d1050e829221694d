/*
 * Adds a centred, coloured type label such as light bow or heavy crossbow to the top of item
 * tooltips, through a Harmony postfix on ItemDrop.ItemData.GetTooltip. The postfix resolves the
 * item's prefab name, looks it up in a fixed table of label definitions, localizes the
 * definition's key and prepends the result to the tooltip text. Items whose name is not in the
 * table keep their tooltip unchanged. The table is static and only read, and any exception inside
 * the postfix is caught so the tooltip is still shown.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

public static class ItemTypeTooltip
{
    private const string LogPrefix = "[ItemTypeTooltip]";

    /// <summary>
    /// One label category: a localization key, a colour string placed into a rich-text color tag,
    /// and the prefab names that get this label.
    /// </summary>
    private sealed class ItemTypeDef
    {
        public readonly string LocalizationKey;
        public readonly string Color;
        public readonly HashSet<string> PrefabNames;

        public ItemTypeDef(string localizationKey, string color, params string[] prefabNames)
        {
            LocalizationKey = localizationKey;
            Color = color;
            // A null name list gives an empty set, and the ordinal comparer makes matching exact
            // and case-sensitive, so "bowforestsentinel_DO" would not match
            // "BowForestSentinel_DO".
            PrefabNames = new HashSet<string>(prefabNames ?? Array.Empty<string>(), StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Definitions are searched in array order, so if a prefab name were listed under two labels,
    /// the earlier entry would win.
    /// </summary>
    private static readonly ItemTypeDef[] Defs = new ItemTypeDef[]
    {
        new ItemTypeDef("$armor_medium_DO","#D3A359",
            "ArmorSapphireFalconChest_DO","ArmorSapphireFalconHelmet_DO","ArmorSapphireFalconLegs_DO",
            "ArmorAshenExileChest_DO","ArmorAshenExileHelmet_DO","ArmorAshenExileLegs_DO"
        ),
        new ItemTypeDef("$armor_light_DO","#429642",
            "ArmorForestSentinelChest_DO","ArmorForestSentinelHelmet_DO","ArmorForestSentinelLegs_DO",
            "ArmorGraveMercenaryChest_DO","ArmorGraveMercenaryHelmet_DO","ArmorGraveMercenaryLegs_DO",
            "ArmorFrostpeakHarrierChest_DO","ArmorFrostpeakHarrierHelmet_DO","ArmorFrostpeakHarrierLegs_DO",
            "ArmorGoldenStriderChest_DO","ArmorGoldenStriderHelmet_DO","ArmorGoldenStriderLegs_DO",
            "ArmorDreadRenegadeChest_DO","ArmorDreadRenegadeHelmet_DO","ArmorDreadRenegadeLegs_DO",
            "ArmorNocturneArrowChest_DO","ArmorNocturneArrowHelmet_DO","ArmorNocturneArrowLegs_DO",
            "ArmorDemonHunterChest_DO","ArmorDemonHunterHelmet_DO","ArmorDemonHunterLegs_DO"
        ),
        new ItemTypeDef("$bow_light_DO","#63C99A",
            "BowForestSentinel_DO","BowFrostpeakHarrier_DO","BowNocturneArrow_DO","BowEvoCoreAshlandsLightning_DO"
        ),
        new ItemTypeDef("$bow_medium_DO","#8cc66b",
            "BowEvoCoreBlackforest_DO","BowEvoCoreSwamp_DO","BowEvoCoreMountain_DO","BowEvoCorePlains_DO","BowEvoCoreMistlands_DO","BowEvoCoreAshlandsNature_DO"
        ),
        new ItemTypeDef("$bow_heavy_DO","#C5C65D",
            "BowGoldenStrider_DO","BowSapphireFalcon_DO","BowAshenExile_DO","BowEvoCoreAshlandsBlood_DO"
        ),
        new ItemTypeDef("$crossbow_heavy_DO","#c6ba5d",
            "CrossbowEvoCoreAshlandsBlood_DO",
            "CrossbowEvoCoreBlackforest_DO",
            "CrossbowEvoCoreMistlands_DO",
            "CrossbowEvoCoreMountain_DO",
            "CrossbowEvoCorePlains_DO",
            "CrossbowEvoCoreSwamp_DO",
            "CrossbowEvoCoreAshlandsLightning_DO",
            "CrossbowEvoCoreAshlandsNature_DO",
            "CrossbowDemonHunter_DO",
            "CrossbowEvoRenegadeAshlandsFrost_DO",
            "CrossbowEvoRenegadeAshlandsSpirit_DO",
            "CrossbowEvoRenegadeBlackforest_DO",
            "CrossbowEvoRenegadeMistlands_DO",
            "CrossbowEvoRenegadeMountain_DO",
            "CrossbowEvoRenegadePlains_DO",
            "CrossbowEvoRenegadeSwamp_DO"
        ),
        new ItemTypeDef("$offhand_DO","#78D6C8",
            "OffhandCrossbowBlackforest_DO",
            "OffhandCrossbowMountain_DO",
            "OffhandCrossbowMistlands_DO",
            "OffhandCrossbowAshlands_DO"
        )
    };

    /// <summary>
    /// Scans the definitions in order and returns the first whose set contains the exact name, or
    /// null for a null, empty or unknown name.
    /// </summary>
    private static ItemTypeDef FindDef(string prefabName)
    {
        if (string.IsNullOrEmpty(prefabName))
            return null;

        foreach (var def in Defs)
        {
            if (def != null && def.PrefabNames.Contains(prefabName))
                return def;
        }
        return null;
    }

    /// <summary>
    /// Only text starting with "$" goes through the game's localization, and other text is returned
    /// as it is. Before Localization.instance exists, the raw key such as "$bow_light_DO" is
    /// returned and would be shown as the label.
    /// </summary>
    private static string Localize(string keyOrText)
    {
        if (string.IsNullOrEmpty(keyOrText))
            return "";
        if (Localization.instance == null)
            return keyOrText;

        if (keyOrText.StartsWith("$"))
            return Localization.instance.Localize(keyOrText);

        return keyOrText;
    }

    /// <summary>
    /// The drop prefab's name, normalized by Utils.GetPrefabName, is preferred because it is the
    /// name the definition sets are keyed by.
    /// </summary>
    private static string GetItemPrefabName(ItemDrop.ItemData item)
    {
        if (item == null)
            return "";

        if (item.m_dropPrefab != null)
            return Utils.GetPrefabName(item.m_dropPrefab.name);

        // Without a drop prefab, the ObjectDB item whose shared m_name matches is used; any miss
        // ends in an empty name, which the patch treats as no label.
        if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
        {
            // List.Find returns the first match, so when several ObjectDB prefabs share the same
            // m_name, the one earliest in m_items decides the label.
            var prefab = ObjectDB.instance != null
                ? ObjectDB.instance.m_items.Find(p => p != null && p.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == item.m_shared.m_name)
                : null;
            if (prefab != null)
                return Utils.GetPrefabName(prefab.name);
        }

        return "";
    }

    /// <summary>
    /// Targets only the GetTooltip overload with exactly these six parameter types. An overload
    /// with a different signature would not be patched.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] {
        typeof(ItemDrop.ItemData),
        typeof(int),
        typeof(bool),
        typeof(float),
        typeof(int),
        typeof(bool),
    })]
    private static class ItemData_GetTooltip_ItemTypeTooltipPatch
    {
        // Runs after the original method. __result already holds the finished tooltip and is
        // passed by ref so the label can be put in front of it.
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool appending, ref string __result)
        {
            try
            {
                // When appending is set, the text is left untouched, so the label is only added
                // when appending is false.
                if (appending)
                    return;
                if (item == null || item.m_shared == null)
                    return;

                var prefabName = GetItemPrefabName(item);
                if (string.IsNullOrEmpty(prefabName))
                    return;

                var def = FindDef(prefabName);
                if (def == null)
                    return;
                var label = Localize(def.LocalizationKey);
                if (string.IsNullOrEmpty(label))
                    return;

                // For example, the light bow definition with a localized label L produces
                // "<align=center><color=#63C99A>[ L ]</color></align>".
                var tag = "<align=center><color=" + def.Color + ">[ " + label + " ]</color></align>";
                // An empty tooltip becomes just the tag, with no trailing newline. Otherwise, a
                // newline keeps the label on its own line above the original text.
                if (string.IsNullOrEmpty(__result))
                    __result = tag;
                else
                    __result = tag + "\n" + __result;

                DLog($"Added item type '{def.LocalizationKey}' to '{prefabName}'.");
            }
            catch (Exception e)
            {
                // Exceptions are swallowed here so a failure while labelling cannot break tooltip
                // display. In that case __result keeps its original value.
                DLog($"ERROR while adding item type tooltip: {e}");
            }
        }
    }

    private static class DevLog { public const bool Enabled = false; }

    private static void DLog(string message)
    {
    }
}

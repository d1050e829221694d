/*
 * Tests how the mod changes the tooltips that ItemDrop.ItemData.GetTooltip builds for its items.
 * Helpers fetch a prefab's item data from ObjectDB, build its tooltip at the item's own quality
 * and world level, and localize keys so expected text matches the tooltip. Tests check which stat
 * lines a quiver hides, the type label heading, the secondary attack section at the end, and where
 * extra stat lines sit relative to the on-hit effect section.
 */
using System.Linq;
using Xunit;

namespace Hunter_Legacy.Tests;

/// <summary>The item tooltip's hidden quiver stats, type labels, attack sections and extra stat lines.</summary>
[Collection("Game")]
public sealed class TooltipTests(GameFixture game)
{
    private static ItemDrop.ItemData Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab)!.GetComponent<ItemDrop>()!.m_itemData;

    /// <summary>
    /// appending defaults to false; the label test passes true to check that the heading is then
    /// left out.
    /// </summary>
    private static string Tooltip(ItemDrop.ItemData item, bool appending = false) =>
        ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel, -1, appending);

    private static string L(string key) => Localization.instance.Localize(key);

    /// <summary>
    /// A token counts only at the start of a line, so the same text inside another line does not
    /// match.
    /// </summary>
    private static bool HasLine(string tooltip, string token) => tooltip.Split('\n').Any(l => l.StartsWith(token));

    /// <summary>
    /// Each case lists space-separated tokens that must stay and tokens that must be gone;
    /// RemoveEmptyEntries turns an empty list into no checks. The weight line must stay in every
    /// case, and the chest case shows that armor pieces keep all their lines.
    /// </summary>
    [Theory]
    [InlineData("ArmorForestSentinelQuiver_DO", "", "$item_armor: $item_durability: $item_repairlevel:")]
    [InlineData("ArmorAshenExileQuiver_DO", "$item_armor:", "$item_durability: $item_repairlevel:")]
    [InlineData("ArmorForestSentinelChest_DO", "$item_armor: $item_durability: $item_repairlevel:", "")]
    public void QuiverTooltipsHideTheStatsTheirTableHides(string prefab, string kept, string hidden)
    {
        string tooltip = Tooltip(Item(prefab));
        Assert.True(HasLine(tooltip, "$item_weight:"), tooltip);
        Assert.All(kept.Split(' ', System.StringSplitOptions.RemoveEmptyEntries), t => Assert.True(HasLine(tooltip, t), tooltip));
        Assert.All(hidden.Split(' ', System.StringSplitOptions.RemoveEmptyEntries), t => Assert.False(HasLine(tooltip, t), tooltip));
    }

    [Fact]
    public void ListedItemsTooltipStartsWithItsTypeLabelUnlessAppended()
    {
        ItemDrop.ItemData bow = Item("BowGoldenStrider_DO");
        // The heading is the localized type key in centered, coloured brackets, followed by a
        // newline, at the very start of the tooltip.
        Assert.StartsWith("<align=center><color=#C5C65D>[ " + L("$bow_heavy_DO") + " ]</color></align>\n", Tooltip(bow));
        Assert.DoesNotContain("<align=center>", Tooltip(bow, appending: true));
        Assert.DoesNotContain("<align=center>", Tooltip(Item("Wood")));
    }

    /// <summary>
    /// When an effect is named, the tooltip must end with the header, the effect's name and its
    /// tooltip text. Otherwise it must end with the header and then the given line.
    /// </summary>
    [Theory]
    [InlineData("BowGoldenStrider_DO", "SE_BowHeavyBuff_DO", "")]
    [InlineData("BowEvoCoreAshlandsBlood_DO", "SE_BowHeavyBloodBuff_DO", "$health_DO: <color=#f27979>+50</color>")]
    [InlineData("SlingshotMeadows_DO", "", "$scatter_shot_DO")]
    public void ListedWeaponsTooltipEndsWithTheSecondaryAttackSection(string prefab, string effect, string line)
    {
        ItemDrop.ItemData weapon = Item(prefab);
        string tooltip = Tooltip(weapon);
        string header = "\n\n<color=#FFC654>" + L("$secondary_attack_DO") + "</color>\n";
        if (effect.Length > 0)
        {
            StatusEffect se = ObjectDB.instance.GetStatusEffect(effect.GetStableHashCode())!;
            // The effect is levelled with the weapon's quality and the player's skill, so its text
            // matches what the tooltip built; TrimEnd allows for trailing whitespace the tooltip
            // drops.
            se.SetLevel(weapon.m_quality, game.Player.GetSkillLevel(weapon.m_shared.m_skillType));
            Assert.EndsWith((header + "<color=orange>" + se.m_name + "</color>\n" + se.GetTooltipString()).TrimEnd(), tooltip);
        }
        else Assert.EndsWith(header, tooltip.Substring(0, tooltip.Length - L(line).Length));
        Assert.EndsWith(L(line), tooltip);
    }

    [Fact]
    public void ListedItemsTooltipCarriesItsExtraStatLinesAboveTheEffectSectionElseAtTheEnd()
    {
        string carry = "\n$se_max_carryweight: <color=orange>+20</color>", skill = "\n" + L("$skill_bows") + " <color=orange>+5</color>";
        Assert.EndsWith(carry + skill, Tooltip(Item("ArmorForestSentinelQuiver_DO")));

        string stamina = "\n" + L("$stamina_DO") + ": <color=#ffff80>+15</color>";
        ItemDrop.ItemData quiver = Item("ArmorSapphireFalconQuiver_DO");
        string tooltip = Tooltip(quiver);
        // The carry and stamina lines may come in either order, so both endings are accepted.
        Assert.True(tooltip.EndsWith(carry + stamina) || tooltip.EndsWith(stamina + carry), tooltip);

        // A bare item that shares only the quiver's prefab and type, plus an attack status effect.
        // Its tooltip gains an on-hit section, and the extra stat lines must come before that
        // section.
        var withEffect = new ItemDrop.ItemData { m_dropPrefab = quiver.m_dropPrefab };
        withEffect.m_shared.m_itemType = quiver.m_shared.m_itemType;
        withEffect.m_shared.m_attackStatusEffect = ObjectDB.instance.GetStatusEffect("SE_BowHeavyBuff_DO".GetStableHashCode());
        tooltip = Tooltip(withEffect);
        int section = tooltip.IndexOf("\n\n$inventory_onhitse:");
        // "is > 0 and var" binds each index only when the line was found, so a missing line fails
        // the whole check.
        Assert.True(section > 0 && tooltip.IndexOf(carry) is > 0 and var c && c < section && tooltip.IndexOf(stamina) is > 0 and var s && s < section, tooltip);

        Assert.EndsWith(L("$health_DO") + ": <color=#f27979>+50</color>", ObjectDB.instance.GetStatusEffect("SE_BowHeavyBloodBuff_DO".GetStableHashCode())!.GetTooltipString());
    }
}

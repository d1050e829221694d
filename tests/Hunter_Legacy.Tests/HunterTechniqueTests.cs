/*
 * Drives the hunter technique system through the shared player. Tests equip armour sets, quivers
 * and trinkets, land hits on a test creature, run a player frame, and read the HUD's icon sprite
 * and its "progress/required" text. xUnit builds a new instance for each test. The constructor
 * switches the system off and on so progress starts at zero, and Dispose puts the player and every
 * technique config entry back. Config edits go through Entry, which adds the "Hunter Technique
 * System - " section prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class HunterTechniqueTests : IDisposable
{
    private readonly GameFixture _game;
    private readonly Player _player;
    private readonly List<ItemDrop.ItemData> _items = new();
    /// <summary>
    /// The creature that Hit damages, made new for each test and destroyed in Dispose.
    /// </summary>
    private readonly Character _creature = new GameObject("Boar").AddComponent<Character>();

    public HunterTechniqueTests(GameFixture game)
    {
        _game = game;
        _player = game.Player;
        // Switching the system off and on starts each test with no progress.
        Entry("General", "Enable Hunter Technique System").BoxedValue = false;
        Entry("General", "Enable Hunter Technique System").BoxedValue = true;
    }

    public void Dispose()
    {
        // Every item Equip or a test added to _items is unequipped and removed, so later tests
        // start with an empty loadout.
        foreach (ItemDrop.ItemData item in _items)
        {
            _player.UnequipItem(item, false);
            _player.GetInventory().RemoveItem(item);
        }
        _player.GetSEMan().RemoveAllStatusEffects(true);
        if (_player.m_tombstone != null) UnityEngine.Object.Destroy(_player.m_tombstone.gameObject); // the death test's grave
        _player.m_tombstone = null;
        _player.m_currentAttack = null;
        _player.m_stamina = 50f;
        // Every section starting "Hunter Technique System" is reset, so changes to Sources, UI and
        // General do not leak between tests.
        foreach (ConfigDefinition key in _game.Plugin.Config.Keys.Where(k => k.Section.StartsWith("Hunter Technique System")))
            _game.Plugin.Config[key].BoxedValue = _game.Plugin.Config[key].DefaultValue;
        UnityEngine.Object.Destroy(_creature.gameObject);
    }

    private ConfigEntryBase Entry(string section, string key) => _game.Plugin.Config["Hunter Technique System - " + section, key];

    private ItemDrop.ItemData Equip(string prefab)
    {
        ItemDrop.ItemData item = _player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab)!, 1)!;
        // Tracked before the equip assert, so Dispose still removes the item when equipping fails.
        _items.Add(item);
        Assert.True(_player.EquipItem(item));
        return item;
    }

    /// <summary>Wears the set's helmet, chest and legs.</summary>
    private ItemDrop.ItemData[] WearSet(string set) => new[] { "Helmet", "Chest", "Legs" }.Select(piece => Equip($"Armor{set}{piece}_DO")).ToArray();

    /// <summary>
    /// Each hit deals 1 pierce damage with the player as attacker. Its skill stands for the weapon
    /// kind the technique counts.
    /// </summary>
    private void Hit(Skills.SkillType skill, int times)
    {
        for (int i = 0; i < times; i++)
        {
            var hit = new HitData { m_skill = skill };
            hit.m_damage.m_pierce = 1f;
            hit.SetAttacker(_player);
            _creature.Damage(hit);
        }
    }

    /// <summary>Runs a frame of the local player and returns the technique HUD.</summary>
    private (GameObject root, Image icon, Text text) Frame()
    {
        // One Update is enough for the HUD to show the state changed since the last frame.
        _player.Update();
        Transform root = Hud.instance!.m_rootObject.transform.Find("HunterTechniqueHud")!;
        return (root.gameObject, root.Find("Icon")!.GetComponent<Image>()!, root.Find("Progress")!.GetComponent<Text>()!);
    }

    [Fact]
    public void AWornArmourSetOrAnEquippedQuiverActivatesItsTechniqueAndTakingAPieceOffEndsIt()
    {
        ItemDrop.ItemData[] set = WearSet("ForestSentinel");
        var (root, icon, text) = Frame();
        Assert.True(root.activeSelf);
        // The Forest Sentinel set gives the Archer technique, which needs 5 hits.
        Assert.Equal("Class_Archer_DO", icon.sprite!.name);
        Assert.Equal("0/5", text.text);

        // With the helmet off the set is incomplete, so the HUD hides.
        _player.UnequipItem(set[0]);
        Assert.False(Frame().root.activeSelf);
        // Each editor row is name|source type|id|technique. This one maps the quiver item to
        // Crossbowman.
        Entry("Sources", "Technique Sources Editor").BoxedValue = "Quiver|Item|ArmorGraveMercenaryQuiver_DO|Crossbowman";
        Equip("ArmorGraveMercenaryQuiver_DO");
        Assert.Null(_player.m_utilityItem); // it sits in the custom quiver slot
        (root, icon, text) = Frame();
        Assert.Equal("Class_Crossbowman_DO", icon.sprite!.name);
        Assert.Equal("0/4", text.text); // the quiver is also a -1 modifier source
    }

    [Fact]
    public void HitsWithTheTechniquesWeaponKindReadyItAtTheLoweredRequirement()
    {
        WearSet("ForestSentinel");
        Equip("ArmorNocturneArrowQuiver_DO"); // -2: 5 becomes 3
        // Only bow hits count for Archer. The crossbow and sword hits leave progress at 2 of the
        // lowered 3.
        Hit(Skills.SkillType.Bows, 2);
        Hit(Skills.SkillType.Crossbows, 1);
        Hit(Skills.SkillType.Swords, 1);
        var (_, icon, text) = Frame();
        Assert.Equal("2/3", text.text);
        Assert.Equal("Class_Archer_DO", icon.sprite!.name);

        // Four bow hits in all, yet the text reads 3/3, so progress stops at the requirement and
        // the icon switches to its ready sprite.
        Hit(Skills.SkillType.Bows, 2);
        (_, icon, text) = Frame();
        Assert.Equal("3/3", text.text);
        Assert.Equal("Class_Archer_Ready_DO", icon.sprite!.name);
    }

    [Fact]
    public void TheNextCrossbowAttackOnceReadyGivesTheTrinketsOnProcEffectAndResetsProgress()
    {
        // Status effects are checked by the stable hash of their name.
        int trinketEffect = "SE_DemonHunterTrinket_DO".GetStableHashCode();
        WearSet("DemonHunter");
        Equip("ArmorDemonHunterTrinket_DO"); // on-proc source: Any -> SE_DemonHunterTrinket_DO
        ItemDrop.ItemData crossbow = Equip("CrossbowDemonHunter_DO");
        _items.Add(_player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BoltStone_DO")!, 10)!);
        _player.SetWeaponLoaded(crossbow);
        Assert.True(_player.StartAttack(null!, false));
        Assert.False(_player.GetSEMan().HaveStatusEffect(trinketEffect)); // not ready yet
        // Clears the first attack so the second StartAttack is not blocked by it.
        _player.m_currentAttack = null;

        // Five crossbow hits fill the 5 needed. The next attack then applies the trinket effect
        // and resets progress to 0/5.
        Hit(Skills.SkillType.Crossbows, 5);
        _player.SetWeaponLoaded(crossbow);
        Assert.True(_player.StartAttack(null!, false));
        Assert.True(_player.GetSEMan().HaveStatusEffect(trinketEffect));
        Assert.Equal("0/5", Frame().text.text);
    }

    [Fact]
    public void TheHudFollowsTheUiSettingsAndHidesWithTheCustomUiOff()
    {
        WearSet("ForestSentinel");
        Entry("UI", "UI Position X").BoxedValue = 100f;
        Entry("UI", "UI Position Y").BoxedValue = 50f;
        Entry("UI", "UI Icon Scale").BoxedValue = 2f;
        Entry("UI", "UI Text Offset X").BoxedValue = 5f;
        Entry("UI", "UI Text Offset Y").BoxedValue = -10f;
        Entry("UI", "UI Text Font Size").BoxedValue = 300;
        Entry("UI", "UI Text Color").BoxedValue = "#FF000080";
        var (root, icon, text) = Frame();
        // The icon sits at the X and Y position setting.
        Assert.Equal(new Vector2(100f, 50f), icon.rectTransform.anchoredPosition);
        // A scale of 2 gives 128 by 128.
        Assert.Equal(new Vector2(128f, 128f), icon.rectTransform.sizeDelta);
        // The text sits at the icon position plus the offset: (100 + 5, 50 − 10) = (105, 40).
        Assert.Equal(new Vector2(105f, 40f), text.rectTransform.anchoredPosition);
        // A font size of 300 comes out as 128.
        Assert.Equal(128, text.fontSize);
        Assert.Equal("LegacyRuntime.ttf", text.font!.name);
        // The hex colour's last byte, 80, is the alpha: 128/255.
        Assert.Equal(new Color(1f, 0f, 0f, 128f / 255f), text.color);

        // With the custom UI off the HUD root is hidden, and turning it on shows it again.
        Entry("UI", "Enable Custom UI").BoxedValue = false;
        Assert.False(Frame().root.activeSelf);
        Entry("UI", "Enable Custom UI").BoxedValue = true;
        Assert.True(Frame().root.activeSelf);
    }

    [Fact]
    public void AnEditInTheEditorChangesTheEntryAndTheDefinitions()
    {
        ConfigEntryBase entry = Entry("Sources", "Technique Sources Editor");
        // Gets the CustomDrawer delegate from the entry's first tag by reflection and calls it the
        // way a config manager UI would. Between calls, GUILayout's queued clicks, selections and
        // text inputs play the user.
        object attributes = entry.Description.Tags[0];
        var draw = (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer")!.GetValue(attributes)!;

        GUILayout.Clicks.Add("▶"); // opens the first activation row
        draw(entry);
        GUILayout.Selections.Enqueue(0); // its source type stays
        GUILayout.Selections.Enqueue(1); // its technique becomes Crossbowman
        draw(entry);
        GUILayout.Clicks.Add("▼");
        draw(entry);

        // The first activation row, Forest Sentinel Armor, now maps to Crossbowman. The HUD then
        // shows that technique for the set.
        Assert.StartsWith("Forest Sentinel Armor|StatusEffect|SE_ForestSentinelArmor_DO|Crossbowman\n", (string)entry.BoxedValue!);
        WearSet("ForestSentinel");
        Assert.Equal("Class_Crossbowman_DO", Frame().icon.sprite!.name);

        // With no activation rows the first row is the first progress modifier; clearing its value to retype it keeps the row.
        entry.BoxedValue = "";
        GUILayout.Clicks.Add("▶");
        draw(entry);
        // These are the name, the item id and an empty value. The empty value is written as 0 and
        // the row stays.
        foreach (string text in new[] { "Forest Sentinel Quiver", "ArmorForestSentinelQuiver_DO", "" }) GUILayout.TextInputs.Enqueue(text);
        draw(entry);
        GUILayout.Clicks.Add("▼");
        draw(entry);
        Assert.StartsWith("Forest Sentinel Quiver|Item|ArmorForestSentinelQuiver_DO|Archer|0\n", (string)Entry("Sources", "Technique Progress Modifier Sources").BoxedValue!);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DeathOrSwitchingTheSystemOffResetsProgress(bool death)
    {
        WearSet("ForestSentinel");
        Hit(Skills.SkillType.Bows, 2);
        Assert.Equal("2/5", Frame().text.text);
        if (death)
        {
            // Death resets progress. The armour is worn again so the check below still has an
            // active technique to show.
            _player.OnDeath();
            WearSet("ForestSentinel"); // the grave took the first
        }
        else
        {
            // Switching the system off hides the HUD. Switching it back on starts from 0/5.
            Entry("General", "Enable Hunter Technique System").BoxedValue = false;
            Assert.False(Frame().root.activeSelf);
            Entry("General", "Enable Hunter Technique System").BoxedValue = true;
        }
        Assert.Equal("0/5", Frame().text.text);
    }
}

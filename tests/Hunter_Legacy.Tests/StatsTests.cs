/*
 * Tests the status effects and stat changes the plugin adds. They cover how the three heavy buffs
 * are registered and replace one another, gear bonuses to skills, carry weight, falls and food
 * totals, and patches that must leave attacks and wetness unchanged. Every test uses the fixture's
 * shared player, so each one removes its items and status effects in finally. Several then assert
 * that the values are back where they started.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Hunter_Legacy.Tests;

/// <summary>Registered heavy buffs, one heavy buff at a time, and the stats that gear and buffs give.</summary>
[Collection("Game")]
public sealed class StatsTests(GameFixture game)
{
    /// <summary>
    /// The exclusive group. The exclusion test uses the first and third entries.
    /// </summary>
    private static readonly string[] HeavyBuffs = { "SE_BowHeavyBuff_DO", "SE_BowHeavyBloodBuff_DO", "SE_CrossbowHeavyBuff_DO" };

    /// <summary>Adds one of the prefab's items to the player's inventory and equips it; returns it.</summary>
    internal static ItemDrop.ItemData Equip(Player player, string prefab)
    {
        ItemDrop.ItemData item = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab)!, 1)!;
        // Fails here if equipping fails, instead of later in an unrelated stat assertion.
        Assert.True(player.EquipItem(item));
        return item;
    }

    internal static void Remove(Player player, params ItemDrop.ItemData[] items)
    {
        foreach (ItemDrop.ItemData item in items)
        {
            // Unequips before removing so the gear's effects end along with the item.
            player.UnequipItem(item);
            player.GetInventory().RemoveItem(item);
        }
    }

    [Fact]
    public void HeavyBuffsAreInObjectDbOnceAlsoWhenObjectDbWakesAgain()
    {
        int Count(string name) => ObjectDB.instance.m_StatusEffects.Count(se => se.name == name);
        Assert.All(HeavyBuffs, name => Assert.Equal(1, Count(name)));
        // Running Awake again stands for ObjectDB waking a second time. Each buff must still be
        // registered only once, as an SE_Stats.
        ObjectDB.instance.Awake();
        Assert.All(HeavyBuffs, name => Assert.Equal(1, Count(name)));
        Assert.All(HeavyBuffs, name => Assert.IsType<SE_Stats>(ObjectDB.instance.GetStatusEffect(name.GetStableHashCode())));
    }

    [Fact]
    public void AddingAHeavyBuffRemovesTheOtherAndLeavesEffectsOutsideTheGroup()
    {
        const string first = "SE_BowHeavyBuff_DO", second = "SE_CrossbowHeavyBuff_DO";
        SEMan seman = game.Player.GetSEMan();
        var other = ScriptableObject.CreateInstance<SE_Stats>();
        other.name = "SE_OutsideTheGroup";
        try
        {
            seman.AddStatusEffect(other);
            seman.AddStatusEffect(first.GetStableHashCode());
            // Adding the same buff again with reset true must still leave it present.
            seman.AddStatusEffect(first.GetStableHashCode(), true);
            Assert.NotNull(seman.GetStatusEffect(first.GetStableHashCode()));

            seman.AddStatusEffect(second.GetStableHashCode());
            // The second buff of the group removes the first, while the effect outside the group
            // stays.
            Assert.Null(seman.GetStatusEffect(first.GetStableHashCode()));
            Assert.NotNull(seman.GetStatusEffect(second.GetStableHashCode()));
            Assert.NotNull(seman.GetStatusEffect(other.NameHash()));
        }
        finally
        {
            seman.RemoveAllStatusEffects(true);
        }
    }

    [Fact]
    public void GearRaisesSkillsCarryWeightAndLimitsFallsUntilUnequipped()
    {
        Player player = game.Player;
        Skills.SkillType slingshots = CustomSkills.GetSkillType("Slingshots");
        float bows = player.GetSkillLevel(Skills.SkillType.Bows), sling = player.GetSkills()!.GetSkillLevel(slingshots);
        float carry = player.GetMaxCarryWeight();
        ItemDrop.ItemData quiver = Equip(player, "ArmorForestSentinelQuiver_DO");
        ItemDrop.ItemData belt = Equip(player, "ArmorForestSentinelBelt_DO");
        ItemDrop.ItemData cape = Equip(player, "ArmorNocturneArrowCape_DO");
        try
        {
            // Together the three items add 5 to Bows, 7 to Slingshots and 120 to carry weight.
            Assert.Equal(bows + 5f, player.GetSkillLevel(Skills.SkillType.Bows));
            Assert.Equal(sling + 7f, player.GetSkills()!.GetSkillLevel(slingshots));
            Assert.Equal(carry + 120f, player.GetMaxCarryWeight());
            var vel = new Vector3(1f, -12f, 2f);
            player.GetSEMan().ModifyWalkVelocity(ref vel);
            // A fall speed of -12 is limited to -5 while x and z stay as they were, and 30 fall
            // damage becomes 0.
            Assert.Equal(new Vector3(1f, -5f, 2f), vel);
            float damage = 30f;
            player.GetSEMan().ModifyFallDamage(30f, ref damage);
            Assert.Equal(0f, damage);
        }
        finally
        {
            Remove(player, quiver, belt, cape);
        }
        Assert.Equal(bows, player.GetSkillLevel(Skills.SkillType.Bows));
        Assert.Equal(sling, player.GetSkills()!.GetSkillLevel(slingshots));
        Assert.Equal(carry, player.GetMaxCarryWeight());
        var fall = new Vector3(0f, -12f, 0f);
        player.GetSEMan().ModifyWalkVelocity(ref fall);
        // Once the gear is removed, a fall of -12 is left alone again.
        Assert.Equal(-12f, fall.y);
    }

    [Fact]
    public void ListedGearAndBuffsRaiseTheFoodTotals()
    {
        Player player = game.Player;
        player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        ItemDrop.ItemData quiver = Equip(player, "ArmorSapphireFalconQuiver_DO");
        ItemDrop.ItemData cape = Equip(player, "ArmorForestSentinelCape_DO");
        player.GetSEMan().AddStatusEffect("SE_BowHeavyBloodBuff_DO".GetStableHashCode());
        try
        {
            player.GetTotalFoodValue(out float hp2, out float stamina2, out float eitr2);
            // The two items and the blood buff together add 50 health and 25 stamina and leave
            // eitr unchanged.
            Assert.Equal((hp + 50f, stamina + 25f, eitr), (hp2, stamina2, eitr2));
        }
        finally
        {
            Remove(player, quiver, cape);
            player.GetSEMan().RemoveAllStatusEffects(true);
        }
        player.GetTotalFoodValue(out float hp3, out float stamina3, out _);
        Assert.Equal((hp, stamina), (hp3, stamina3));
    }

    [Fact]
    public void AttackSpeedAndWetPatchesLeaveAttacksAndWetAsTheGameHasThem()
    {
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.UpdateAttack)))!.Prefixes,
            p => p.PatchMethod.DeclaringType == typeof(ExtraStats.Humanoid_UpdateAttack_AttackSpeedDtPatch));
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(SEMan), nameof(SEMan.AddStatusEffect),
                new[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) }))!.Prefixes,
            p => p.PatchMethod.DeclaringType == typeof(ExtraStats.SEMan_AddStatusEffect_ByHash_WetImmunePatch));
        Player player = game.Player;
        var wet = ScriptableObject.CreateInstance<SE_Stats>();
        wet.name = "Wet";
        // Registers a "Wet" effect so adding by the wet hash finds one. finally removes it from
        // ObjectDB again.
        ObjectDB.instance.m_StatusEffects.Add(wet);
        ItemDrop.ItemData quiver = Equip(player, "ArmorSapphireFalconQuiver_DO");
        var sword = new ItemDrop.ItemData();
        sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        sword.m_shared.m_attack.m_attackAnimation = "swing";
        sword.m_shared.m_attack.m_attackLength = 1f;
        player.GetInventory().AddItem(sword);
        float stamina = player.m_stamina;
        try
        {
            // With the quiver on, wetness is still applied.
            Assert.NotNull(player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet));
            Assert.True(player.EquipItem(sword));
            Assert.True(player.StartAttack(null!, false));
            Attack attack = player.m_currentAttack!;
            player.CustomFixedUpdate(0.25f);
            // A 0.25 second update advances the attack by exactly 0.25 and the animator speed
            // stays 1.
            Assert.Equal(0.25f, attack.m_time);
            Assert.Equal(1f, player.m_zanim.GetAnimator().speed);
        }
        finally
        {
            // The attack lasts 1 second, so this update lets it run out before cleanup.
            player.CustomFixedUpdate(1f); // the attack runs out
            player.m_stamina = stamina;
            Remove(player, quiver, sword);
            player.GetSEMan().RemoveAllStatusEffects(true);
            ObjectDB.instance.m_StatusEffects.Remove(wet);
        }
    }
}

/*
 * Drives the test player through attacks with the mod's bows, crossbows and slingshots by setting
 * controls and calling FixedUpdate, Update, StartAttack and the animation trigger directly. Tests
 * then check draw time, projectiles, damage, ammo use and effects. Give records every item it adds
 * so Dispose can unequip and remove it. Dispose also clears the draw time, releases the controls,
 * steps any running attack by 10 seconds and restores stamina. The skill-type test runs a static
 * method through Isolated.Run and passes the expected type to it in an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Hunter_Legacy.Tests;

/// <summary>Bows, crossbows and slingshots: draw stages, ammo-free secondaries, secondary unlock, slingshot ammo and skill.</summary>
[Collection("Game")]
public sealed class WeaponTests(GameFixture game) : IDisposable
{
    /// <summary>
    /// Every one of these prefabs must use the custom slingshot skill.
    /// </summary>
    private static readonly string[] Slingshots = { "SlingshotMeadows_DO", "SlingshotBlackforest_DO", "SlingshotSwamp_DO", "SlingshotPlains_DO", "SlingshotAshlands_DO" };
    private readonly List<ItemDrop.ItemData> _given = new();
    /// <summary>
    /// Read when the test class is built, before any shot, so Dispose can undo what a crossbow shot
    /// costs.
    /// </summary>
    private readonly float _stamina = game.Player.m_stamina; // a crossbow's shot costs stamina
    private Player P => game.Player;

    private ItemDrop.ItemData Give(string prefab, int amount = 1)
    {
        // The ! asserts that the inventory took the item; recording it lets Dispose remove it even
        // when the test fails.
        ItemDrop.ItemData item = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab)!, amount)!;
        _given.Add(item);
        return item;
    }

    private ItemDrop.ItemData Wield(string prefab)
    {
        ItemDrop.ItemData item = Give(prefab);
        Assert.True(P.EquipItem(item));
        return item;
    }

    /// <summary>
    /// Only the attack hold and secondary hold flags vary; there is no movement and every other
    /// input is off.
    /// </summary>
    private void Controls(bool attackHold, bool secondaryHold) =>
        P.SetControls(Vector3.zero, false, attackHold, false, secondaryHold, false, false, false, false, false, false);

    /// <summary>Holds the inputs for that long in fixed frames; a frame with nothing held releases a draw.</summary>
    private void Hold(bool attack, bool secondary, float seconds = 0.02f)
    {
        Controls(attack, secondary);
        // The 0.001 margin stops float build-up from running an extra frame. With a 0.02 fixed
        // step, the default 0.02 seconds runs once: t = 0 passes, and t = 0.02 is not below 0.019.
        for (float t = 0f; t < seconds - 0.001f; t += Time.fixedDeltaTime) P.FixedUpdate();
    }

    /// <summary>The animation's trigger event: the running attack fires; its projectiles.</summary>
    private Projectile[] Trigger()
    {
        // The running attack is read before the event so its fired projectiles can still be
        // collected afterwards.
        Attack attack = P.m_currentAttack!;
        P.m_animEvent.OnAttackTrigger();
        return attack.m_firedProjectiles.Select(p => p.GetComponent<Projectile>()!).ToArray();
    }

    /// <summary>
    /// Counts live clones of a stage's effect; tests compare counts before and after to find the
    /// ones one shot spawned.
    /// </summary>
    private static int Fx(int stage) => Object.FindObjectsOfType<ZNetView>().Count(v => v.gameObject.name == $"fx_bow_heavy_stage_{stage}_DO(Clone)");

    private void PressSecondary()
    {
        // The key is marked pressed for a single Update and then cleared, so each call is one
        // separate press.
        Input.Pressed.Add(KeyCode.Mouse2);
        P.Update();
        Input.Pressed.Clear();
    }

    public void Dispose()
    {
        // Draw time and inputs are cleared first, so the 10-second step ends any running attack
        // without starting a new draw.
        P.m_attackDrawTime = 0f;
        Controls(false, false);
        P.UpdateAttack(10f);
        P.m_stamina = _stamina;
        foreach (ItemDrop.ItemData item in _given)
        {
            P.UnequipItem(item, false);
            P.GetInventory().RemoveItem(item);
        }
    }

    /// <summary>
    /// Arguments are the bow, hold seconds, expected damage multiplier and stages reached. For the
    /// heavy bow, 0.5 s gives 1x, 1.5 s gives 1.5x, 2.5 s gives 2.5x, and 3.5 s stops at 3x with
    /// three stages. The other bow gets neither stages nor a multiplier.
    /// </summary>
    [Theory]
    [InlineData("BowGoldenStrider_DO", 0.5f, 1f, 0)]
    [InlineData("BowGoldenStrider_DO", 1.5f, 1.5f, 1)]
    [InlineData("BowGoldenStrider_DO", 2.5f, 2.5f, 2)]
    [InlineData("BowGoldenStrider_DO", 3.5f, 3f, 3)]
    [InlineData("BowEvoCoreAshlandsBlood_DO", 2.5f, 2.5f, 2)]
    [InlineData("BowForestSentinel_DO", 2.5f, 1f, 0)]
    public void HeavyBowDrawStagesSpawnTheirEffectsAndMultiplyTheShot(string bow, float hold, float multiplier, int stages)
    {
        Wield(bow);
        Give("ArrowStone_DO", 10);
        int[] before = { Fx(1), Fx(2), Fx(3) };
        Hold(true, false, hold);
        // A frame with nothing held releases the draw.
        Hold(false, false);
        Projectile shot = Assert.Single(Trigger());
        // Base pierce is 20, so a 2.5 s hold expects 20 × 2.5 = 50, within one decimal place.
        Assert.Equal(20f * multiplier, shot.m_damage.m_pierce, 1);
        // Each reached stage spawns its effect exactly once, and no stage above the count spawns
        // one.
        for (int stage = 1; stage <= 3; stage++) Assert.Equal(stage <= stages ? 1 : 0, Fx(stage) - before[stage - 1]);
    }

    [Fact]
    public void AboveFullDrawTheBowCrosshairIsReopenedAndTinted()
    {
        Wield("BowGoldenStrider_DO");
        Give("ArrowStone_DO", 10);
        // A 1.5 s draw, which the draw-stage test shows is past the first stage.
        Hold(true, false, 1.5f);
        Hud.instance!.UpdateCrosshair(P, P.GetAttackDrawPercentage());
        UnityEngine.UI.Image crosshair = Hud.instance.m_crosshairBow;
        Assert.True(crosshair.gameObject.activeSelf);
        // Above full draw the bow crosshair must be showing, scaled between 0.5 and 0.65, and
        // tinted so its blue is under half.
        Assert.InRange(crosshair.transform.localScale.x, 0.5f, 0.65f);
        Assert.True(crosshair.color.b < 0.5f);
    }

    [Fact]
    public void AListedWeaponsSecondaryNeedsNoAmmoWhileItsPrimaryUsesIt()
    {
        // With no arrows the secondary still fires one projectile; once arrows are held, the
        // secondary takes none and sets no ammo item, and only the primary uses one (10 to 9).
        Wield("BowGoldenStrider_DO");
        Assert.True(P.StartAttack(null!, true));
        Assert.Single(Trigger());
        // Steps the attack by a second before the next one is started.
        P.UpdateAttack(1f);
        ItemDrop.ItemData arrows = Give("ArrowStone_DO", 10);
        Assert.True(P.StartAttack(null!, true));
        Trigger();
        P.UpdateAttack(1f);
        Assert.Null(P.GetAmmoItem());
        Assert.Equal(10, arrows.m_stack);
        Assert.True(P.StartAttack(null!, false));
        Trigger();
        Assert.Same(arrows, P.GetAmmoItem());
        Assert.Equal(9, arrows.m_stack);
    }

    /// <summary>
    /// The listed heavy bow's primary and the other bow's secondary both need ammo, so neither may
    /// start with an empty inventory.
    /// </summary>
    [Theory]
    [InlineData("BowGoldenStrider_DO", false)]
    [InlineData("BowForestSentinel_DO", true)]
    public void WithoutAmmoOtherAttacksDoNotStart(string bow, bool secondary)
    {
        Wield(bow);
        Assert.False(P.StartAttack(null!, secondary));
    }

    [Fact]
    public void ALoadedMainHandCrossbowFiresItsBoltsProjectileAndUsesOneAndRefusesWithoutBolts()
    {
        ItemDrop.ItemData crossbow = Wield("CrossbowEvoCoreBlackforest_DO");
        // Although loaded, the crossbow must refuse without bolts. With bolts it fires the flint
        // bolt's projectile, uses one bolt and ends unloaded.
        P.SetWeaponLoaded(crossbow);
        Assert.False(P.StartAttack(null!, false));
        ItemDrop.ItemData bolts = Give("BoltFlint_DO", 10);
        Assert.True(P.StartAttack(null!, false));
        Assert.Equal("projectile_bolt_flint_DO(Clone)", Assert.Single(Trigger()).name);
        Assert.Equal(9, bolts.m_stack);
        Assert.False(P.IsWeaponLoaded());
    }

    [Fact]
    public void ASecondaryPressStartsAListedBowsSecondaryOncePerRateLimit()
    {
        // Moves the clock well past any earlier press, so the rate limit starts clear.
        Time.time += 10f;
        ItemDrop.ItemData bow = Wield("BowSapphireFalcon_DO");
        // A press while the inventory screen is visible must not start an attack.
        InventoryGui.s_visible = true;
        PressSecondary();
        InventoryGui.s_visible = false;
        Assert.Null(P.m_currentAttack);
        PressSecondary();
        Attack first = P.m_currentAttack!;
        Assert.True(P.m_currentAttackIsSecondary);
        // The running secondary must be a separate copy and not the bow's shared secondary attack
        // object.
        Assert.NotSame(bow.m_shared.m_secondaryAttack, first);
        Assert.Equal("bow_secondary_fire", first.m_attackAnimation);
        // Holding attack during this secondary must not start a draw.
        Hold(true, false, 0.1f);
        Assert.Equal(0f, P.m_attackDrawTime);
        Controls(false, false);
        Time.time += 0.2f;
        // A press 0.2 s later, while the attack still runs, keeps the same attack.
        PressSecondary();
        Assert.Same(first, P.m_currentAttack);
        // After the attack ends, a press 0.2 s later is still inside the limit and refused; a
        // second later a new attack starts.
        P.UpdateAttack(1f);
        Time.time += 0.2f;
        PressSecondary();
        Assert.Null(P.m_currentAttack);
        Time.time += 1f;
        PressSecondary();
        Assert.NotNull(P.m_currentAttack);
        Assert.NotSame(first, P.m_currentAttack);

        // The trail on the bow's left-hand instance must follow SetWeaponTrails both ways.
        MeleeWeaponTrail trail = P.m_visEquipment.m_leftItemInstance!.GetComponentInChildren<MeleeWeaponTrail>()!;
        P.m_visEquipment.SetWeaponTrails(true);
        Assert.True(trail.Emit);
        P.m_visEquipment.SetWeaponTrails(false);
        Assert.False(trail.Emit);
    }

    [Fact]
    public void HoldingSecondaryDrawsTheSlingshotsSecondaryAndReleasingFiresIt()
    {
        ItemDrop.ItemData slingshot = Wield("SlingshotMeadows_DO");
        Attack primary = slingshot.m_shared.m_attack;
        Give("PelletStone_DO", 10);
        // Holding secondary for 0.5 s must draw for 0.5 s, while the shared primary stays in
        // m_attack.
        Hold(false, true, 0.5f);
        Assert.Equal(0.5f, P.m_attackDrawTime, 2);
        Assert.Same(primary, slingshot.m_shared.m_attack);
        Hold(false, false);
        // Releasing starts the slingshot's secondary fire at a draw percentage of 0.25.
        Assert.Equal("slingshot_secondary_fire", P.m_currentAttack!.m_attackAnimation);
        Assert.Equal(0.25f, P.m_currentAttack.m_attackDrawPercentage, 2);
    }

    [Fact]
    public void AnotherBowKeepsTheGamesInputForTheSecondary()
    {
        // This bow is not listed, so holding secondary must neither draw nor start an attack.
        Wield("BowForestSentinel_DO");
        Give("ArrowStone_DO", 10);
        Hold(false, true, 0.5f);
        Hold(false, false);
        Assert.Equal(0f, P.m_attackDrawTime);
        Assert.Null(P.m_currentAttack);
    }

    /// <summary>
    /// The primary fires one pellet and uses one; the secondary fires three and uses three, leaving
    /// 10 - 3 = 7.
    /// </summary>
    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 3)]
    public void ASlingshotShotOfNProjectilesUsesNAmmo(bool secondary, int projectiles)
    {
        Wield("SlingshotPlains_DO");
        ItemDrop.ItemData pellets = Give("PelletStone_DO", 10);
        Hold(!secondary, secondary, 0.5f);
        Hold(false, false);
        Assert.Equal(projectiles, Trigger().Length);
        Assert.Equal(10 - projectiles, pellets.m_stack);
    }

    [Fact]
    public void TheSlingshotsSkillIsRegisteredUsedByTheSlingshotsAndRaisedLikeAGameSkill()
    {
        // Every slingshot must use the registered type. Its definition must carry the skill's icon
        // and be in the player's skill list, and the type's numbered key must localize like the
        // skill's own key.
        Skills.SkillType type = CustomSkills.GetSkillType("Slingshots");
        foreach (string slingshot in Slingshots)
            Assert.Equal(type, ObjectDB.instance.GetItemPrefab(slingshot)!.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_skillType);
        Skills skills = P.GetSkills()!;
        Skills.SkillDef def = skills.GetSkillDef(type)!;
        Assert.Equal("SkillSlingshots_DO", def.m_icon!.name);
        Assert.Contains(def, skills.m_skills);
        Assert.Equal(Localization.instance.Localize("$skill_slingshots_DO"), Localization.instance.Localize("$skill_" + (int)type));
        Skills.Skill skill = skills.GetSkill(type);
        (float level, float accumulator) = (skill.m_level, skill.m_accumulator);
        // Even a raise of 1000 must add exactly one level; level and accumulator are put back
        // afterwards.
        P.RaiseSkill(type, 1000f);
        Assert.Equal(level + 1f, P.GetSkillLevel(type));
        Assert.Contains(skill, skills.GetSkillList());
        (skill.m_level, skill.m_accumulator) = (level, accumulator);
    }

    /// <summary>
    /// Runs inside another start through Isolated.Run and compares the type there with the number
    /// the parent test stored.
    /// </summary>
    internal static void TheSlingshotsGetTheSameSkillTypeInAnotherStart()
    {
        Isolated.Start();
        Skills.SkillType type = ObjectDB.instance.GetItemPrefab("SlingshotMeadows_DO")!.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_skillType;
        Assert.Equal(Environment.GetEnvironmentVariable("HL_SLINGSHOTS_SKILL"), ((int)type).ToString());
        Assert.Equal(type, CustomSkills.GetSkillType("Slingshots"));
    }

    [Fact]
    public void GetSkillTypeGivesTheSameTypeEachStart()
    {
        // Stores this start's type as text before the other start, so both starts can be compared.
        Environment.SetEnvironmentVariable("HL_SLINGSHOTS_SKILL", ((int)CustomSkills.GetSkillType("Slingshots")).ToString());
        Isolated.Run(typeof(WeaponTests), nameof(TheSlingshotsGetTheSameSkillTypeInAnotherStart));
    }
}

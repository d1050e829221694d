/*
 * Tests the offhand attack, in which a crossbow worn in the left hand fires on its own key
 * combination while the right hand keeps its weapon. The tests share the "Game" fixture's single
 * player. The constructor saves stamina and health and adds ten bolts, and Dispose runs frames
 * until any attack ends, removes every added item, clears the loaded weapon and restores the saved
 * values. Helpers drive the stubbed Input and Animator one frame, fixed update or trigger event at
 * a time. OffhandIsolatedTests runs one case in a process of its own because it needs a config
 * file written before the plugin starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static ItemDrop.ItemData;

namespace Hunter_Legacy.Tests;

/// <summary>Counts the shots an attack fires (it wakes once per Instantiate).</summary>
public sealed class Shot : MonoBehaviour
{
    /// <summary>
    /// Static and never reset, so tests compare counts before and after an action. For example, 4
    /// before and 5 after means one shot.
    /// </summary>
    public static int Fired;
    public void Awake() => Fired++;
}

/// <summary>
/// xunit runs the classes in this collection one at a time on the shared GameFixture, so whatever a
/// test leaves on the player is seen by the next test.
/// </summary>
[Collection("Game")]
public sealed class OffhandTests : IDisposable
{
    /// <summary>
    /// The prefab name is also what the animator controller must be named while the crossbow's
    /// attack animation is in use.
    /// </summary>
    private const string Crossbow = "OffhandCrossbowBlackforest_DO";
    private readonly GameFixture _game;
    /// <summary>
    /// Every item a test adds to the shared player goes here, so Dispose can take it out of the
    /// inventory again.
    /// </summary>
    private readonly List<ItemDrop.ItemData> _items = new();
    /// <summary>
    /// Saved here because attacks charge both values, and Dispose puts them back.
    /// </summary>
    private readonly float _stamina, _health;
    /// <summary>
    /// A projectile prefab whose Shot component counts each Instantiate. The no-animation theory
    /// uses it so it can count shots without bolts.
    /// </summary>
    private readonly GameObject _shot = new GameObject("offhand_shot");
    private readonly ItemDrop.ItemData _bolts;

    public OffhandTests(GameFixture game)
    {
        _game = game;
        _stamina = P.m_stamina;
        _health = P.m_health;
        _shot.AddComponent<Shot>();
        // Ten stone bolts are the ammunition. Tests read the stack afterwards: 9 after one shot
        // and 8 after two.
        _bolts = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BoltStone_DO")!, 10)!;
        _items.Add(_bolts);
        Time.time += 10f; // past any reload pause an earlier attack left
    }

    public void Dispose()
    {
        // Runs fixed updates until neither a normal attack nor an animated offhand attack is
        // active. The cap of 100 lets cleanup finish even if an attack never ends.
        for (int i = 0; i < 100 && (P.InAttack() || OffhandAttack.IsAnimatedOffhandActive(P)); i++) P.FixedUpdate();
        foreach (ItemDrop.ItemData item in _items) P.GetInventory().RemoveItem(item);
        // Clears the loaded crossbow so the next test starts unloaded, which the reload test
        // depends on.
        P.ResetLoadedWeapon();
        P.m_stamina = _stamina;
        P.m_health = _health;
        UnityEngine.Object.Destroy(_shot);
    }

    private Player P => _game.Player;
    private Animator Anim => P.GetComponentInChildren<Animator>()!;

    /// <summary>
    /// Adds one item from the prefab, records it for cleanup and equips it. Equipping an offhand
    /// crossbow this way leaves the sword in the right hand.
    /// </summary>
    private ItemDrop.ItemData Equip(string prefab)
    {
        ItemDrop.ItemData item = P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab)!, 1)!;
        _items.Add(item);
        P.EquipItem(item);
        return item;
    }

    /// <summary>A one-handed weapon of the test's own for the right hand.</summary>
    private ItemDrop.ItemData Sword(bool requiresReload = false)
    {
        // Built in code rather than from a prefab. The Knives animation state lets the stance test
        // recognise it, and requiresReload makes the main hand a reloading weapon for one of the
        // blocking cases.
        var item = new ItemDrop.ItemData
        {
            m_shared = new SharedData
            {
                m_name = "$test_sword", m_itemType = ItemType.OneHandedWeapon, m_animationState = AnimationState.Knives,
                m_attack = new Attack { m_attackAnimation = "swing", m_requiresReload = requiresReload }
            }
        };
        P.GetInventory().AddItem(item);
        _items.Add(item);
        P.EquipItem(item);
        return item;
    }

    /// <summary>One frame with the keys pressed: the engine's Update, then the controls the player controller hands on.</summary>
    private void Press(params KeyCode[] keys)
    {
        // The keys count as held and pressed only for this Update and are removed right after, so
        // the next frame sees them released. SetControls then passes on a frame with no movement
        // and every flag false.
        Input.Held.UnionWith(keys);
        Input.Pressed.UnionWith(keys);
        P.Update();
        Input.Held.ExceptWith(keys);
        Input.Pressed.ExceptWith(keys);
        P.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
    }

    private void Frames(int n)
    {
        for (int i = 0; i < n; i++) P.FixedUpdate();
    }

    private void Trigger(int n)
    {
        // Each call sends one attack trigger event, as an animation clip event would.
        for (int i = 0; i < n; i++) Anim.GetComponent<CharacterAnimEvent>()!.OnAttackTrigger();
    }

    [Fact]
    public void OffhandKeysAreInTheConfigFileAndZInputHasTheirButtonsAfterItsReset()
    {
        string config = File.ReadAllText(_game.ConfigFile);
        // The defaults are written to the config file: the primary key is a shortcut with a
        // LeftAlt modifier.
        Assert.Contains("Offhand Attack Primary Key = Mouse1 + LeftAlt", config);
        Assert.Contains("Offhand Attack Secondary Key = Mouse3", config);
        ZInput.instance!.ResetKBMButtons();
        // After ResetKBMButtons the plugin's buttons still have their paths. The path holds only
        // the main key, here Mouse1 as the right mouse button.
        Assert.Equal("<Mouse>/rightButton", ZInput.instance.GetButtonDef("DO_OffhandAttackPrimary")!.Path);
        Assert.Equal("<Mouse>/backButton", ZInput.instance.GetButtonDef("DO_OffhandAttackSecondary")!.Path);
    }

    [Theory]
    [InlineData("G", "<Keyboard>/g")]
    [InlineData("F5", "<Keyboard>/f5")]
    [InlineData("Mouse5", "<Keyboard>/x")]
    [InlineData("None", null)]
    public void AChangedPrimaryKeyRebindsItsButtonLiveAndNoneDisablesIt(string key, string? path)
    {
        // The entry is looked up through its config definition so the test can change it while the
        // game runs.
        var entry = (ConfigEntry<KeyboardShortcut>)_game.Plugin.Config[new ConfigDefinition("General", "Offhand Attack Primary Key")];
        KeyboardShortcut before = entry.Value;
        try
        {
            entry.Value = KeyboardShortcut.Deserialize(key);
            ZInput.ButtonDef def = ZInput.instance!.GetButtonDef("DO_OffhandAttackPrimary")!;
            // A bound key must leave the button enabled with that path, while None must disable
            // the action.
            Assert.Equal(path != null, def.ButtonAction.enabled);
            if (path != null) Assert.Equal(path, def.Path);
        }
        finally
        {
            // Restores the shortcut and resets the buttons so later tests on the shared game see
            // the defaults.
            entry.Value = before;
            ZInput.instance!.ResetKBMButtons();
        }
    }

    [Fact]
    public void TheKeyPressFiresTheLoadedOffhandCrossbowAsTheOffhandAttack()
    {
        ItemDrop.ItemData sword = Sword();
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        P.SetWeaponLoaded(crossbow);
        // The primary combination fires the loaded crossbow even with the sword in the right hand.
        Press(KeyCode.Mouse1, KeyCode.LeftAlt);

        Attack attack = P.m_currentAttack!;
        Assert.Same(crossbow, attack.m_weapon);
        Assert.True(OffhandAttack.IsAnimatedOffhandActive(P));
        Assert.Equal(Crossbow, Anim.runtimeAnimatorController!.name);
        // Starting the attack uses up the load.
        Assert.False(P.IsWeaponLoaded());
        // Two triggers give exactly one bolt projectile, and the stack drops from 10 to 9.
        Trigger(2);
        Assert.Equal("projectile_bolt_stone_DO(Clone)", Assert.Single(attack.m_firedProjectiles).name);
        Assert.Equal(9, _bolts.m_stack);
        Assert.Same(sword, P.RightItem);
        // While the offhand attack runs, a main-hand StartAttack is refused and the current attack
        // is kept.
        Assert.False(P.StartAttack(null!, false));
        Assert.Same(attack, P.m_currentAttack);

        // A creature's trigger passes the same patch; nothing the patch keeps outlives the creature.
        WeakReference creature = TriggerACreature();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(creature.IsAlive);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference TriggerACreature()
    {
        Humanoid creature = new GameObject("Skeleton").AddComponent<Humanoid>();
        creature.OnAttackTrigger();
        UnityEngine.Object.Destroy(creature.gameObject);
        return new WeakReference(creature);
    }

    [Fact]
    public void AClipWithTwoTriggerEventsLetsTwoTriggersReachTheOffhandAttack()
    {
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        P.SetWeaponLoaded(crossbow);
        Press(KeyCode.Mouse3);
        RuntimeAnimatorController controller = Anim.runtimeAnimatorController!;
        var clip = new AnimationClip { events = new[] { new AnimationEvent { functionName = "OnAttackTrigger" }, new AnimationEvent { functionName = "OnAttackTrigger" } } };
        // Clips and CurrentClips are lists on the stub animator. They are emptied again in finally
        // so later tests see no extra clip.
        controller.Clips.Add(clip);
        Anim.CurrentClips.Add(new AnimatorClipInfo { clip = clip, weight = 1f });
        try
        {
            // Three triggers but only two shots, since bolts go from 10 to 8. The number of
            // trigger events in the current clip limits how many triggers reach the attack.
            Trigger(3);
            Assert.Equal(8, _bolts.m_stack);
        }
        finally
        {
            controller.Clips.Remove(clip);
            Anim.CurrentClips.Clear();
        }
    }

    [Theory]
    [InlineData("primary key without its modifier")]
    [InlineData("not loaded")]
    [InlineData("inventory open")]
    [InlineData("main hand reloads too")]
    [InlineData("no bolts")]
    public void TheOffhandAttackDoesNotStartWhen(string reason)
    {
        // Each row sets up exactly one blocking condition. Everything else matches the setup of a
        // press that fires.
        if (reason == "no bolts") P.GetInventory().RemoveItem(_bolts);
        Sword(reason == "main hand reloads too");
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        if (reason != "not loaded") P.SetWeaponLoaded(crossbow);
        // s_visible is static, so finally resets it even if the press throws; otherwise the
        // inventory would stay open for later tests.
        InventoryGui.s_visible = reason == "inventory open";
        try
        {
            Press(reason == "primary key without its modifier" ? new[] { KeyCode.Mouse1 } : new[] { KeyCode.Mouse1, KeyCode.LeftAlt });
        }
        finally
        {
            InventoryGui.s_visible = false;
        }
        Assert.False(OffhandAttack.IsAnimatedOffhandActive(P));
        Assert.Null(P.m_currentAttack);
    }

    /// <summary>
    /// Rows: stamina 50 with cost 20 leaves 30 and fires once. Stamina 20 with cost 20 fires
    /// nothing and charges nothing, so stamina equal to the cost is not enough. Health 8.5 with
    /// cost 8 leaves 1, not 0.5, and still fires.
    /// </summary>
    [Theory]
    [InlineData(50f, 20f, 100f, 0f, 30f, 100f, 1)]
    [InlineData(20f, 20f, 100f, 0f, 20f, 100f, 0)]
    [InlineData(50f, 0f, 8.5f, 8f, 50f, 1f, 1)]
    public void AnOffhandItemWithoutAttackAnimationFiresAtOnceAndIsChargedAsTheCodeDoes(
        float stamina, float staminaCost, float health, float healthCost, float staminaAfter, float healthAfter, int shots)
    {
        ItemDrop.ItemData item = Equip(Crossbow);
        // The item becomes a Shield-type item whose attack has no animation name and fires the
        // counting Shot prefab. That makes the press fire at once, with no animated offhand
        // attack.
        item.m_shared = new SharedData
        {
            m_itemType = ItemType.Shield,
            m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackStamina = staminaCost, m_attackHealth = healthCost, m_attackProjectile = _shot }
        };
        P.m_stamina = stamina;
        P.m_health = health;
        int fired = Shot.Fired;
        Press(KeyCode.Mouse1, KeyCode.LeftAlt);
        Assert.Equal(shots, Shot.Fired - fired);
        Assert.Equal(staminaAfter, P.m_stamina);
        Assert.Equal(healthAfter, P.m_health);
        Assert.False(OffhandAttack.IsAnimatedOffhandActive(P));
    }

    [Fact]
    public void TheOffhandCrossbowReloadsThroughTheWeaponLoadingPathAndStaysLoadedWhenTheMainHandIsUnequippedButNotWhenSwappedOff()
    {
        ItemDrop.ItemData sword = Sword();
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        // Ten frames are too few to finish reloading, while 110 frames in total are enough.
        Frames(10);
        Assert.False(P.IsWeaponLoaded());
        Frames(100);
        Assert.Same(crossbow, P.m_weaponLoaded);
        // Unequipping the main hand keeps the crossbow loaded, but equipping a different offhand
        // crossbow clears the load.
        P.UnequipItem(sword);
        Assert.Same(crossbow, P.m_weaponLoaded);
        Equip("OffhandCrossbowMountain_DO");
        Assert.False(P.IsWeaponLoaded());
    }

    [Fact]
    public void BlockerAndStanceFollowTheRightHandAndTheTooltipShowsTheWeaponSection()
    {
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        // With only the crossbow equipped there is no blocker and the stance is unarmed. Once the
        // sword is equipped, both come from the sword.
        Assert.Null(P.GetCurrentBlocker());
        Assert.Equal(AnimationState.Unarmed, P.m_animationState);
        ItemDrop.ItemData sword = Sword();
        Assert.Same(sword, P.GetCurrentBlocker());
        Assert.Equal(AnimationState.Knives, P.m_animationState);

        // The tooltip shows the weapon section (knockback) and no block armor, even though the
        // item type stays Shield.
        string tooltip = GetTooltip(crossbow, 1, false, 0f, -1, false);
        Assert.Contains("$item_knockback", tooltip);
        Assert.DoesNotContain("$item_blockarmor", tooltip);
        Assert.Equal(ItemType.Shield, crossbow.m_shared.m_itemType);
    }

    [Fact]
    public void TheAnimatorCarriesTheCrossbowsControllerDuringAndAfterTheOffhandAttackUntilTheItemIsSwappedOff()
    {
        RuntimeAnimatorController? before = Anim.runtimeAnimatorController;
        var own = new RuntimeAnimatorController { name = "own" };
        // A controller of the test's own, so the test can check that it comes back when the
        // crossbow is unequipped. finally puts back whatever controller was there before.
        Anim.runtimeAnimatorController = own;
        try
        {
            ItemDrop.ItemData crossbow = Equip(Crossbow);
            Assert.Same(own, Anim.runtimeAnimatorController);
            P.SetWeaponLoaded(crossbow);
            Press(KeyCode.Mouse1, KeyCode.LeftAlt);
            Assert.Equal(Crossbow, Anim.runtimeAnimatorController!.name);
            Frames(60);
            Assert.False(OffhandAttack.IsAnimatedOffhandActive(P));
            // The crossbow's controller stays after the attack has ended and is only replaced when
            // the crossbow is unequipped.
            Assert.Equal(Crossbow, Anim.runtimeAnimatorController!.name);
            P.UnequipItem(crossbow);
            Assert.Same(own, Anim.runtimeAnimatorController);
        }
        finally
        {
            Anim.runtimeAnimatorController = before;
        }
    }

    [Fact]
    public void APressDuringAMainHandAttackWaitsForTheAnimatorToLeaveTheAttackThenFires()
    {
        Sword();
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        P.SetWeaponLoaded(crossbow);
        Assert.True(P.StartAttack(null!, false));
        Attack main = P.m_currentAttack!;
        Press(KeyCode.Mouse1, KeyCode.LeftAlt);
        // A press during the main-hand attack waits: after two Updates the main attack is still
        // the current one.
        P.Update();
        Assert.Same(main, P.m_currentAttack);
        // Layer 0 is given an attack-tagged current state and a next state, which is how this test
        // shows the animator leaving the attack. The queued press then fires on the next Update
        // and the main attack ends.
        Anim.CurrentState[0] = new AnimatorStateInfo { tagHash = Animator.StringToHash("attack") };
        Anim.NextState[0] = new AnimatorStateInfo();
        try
        {
            P.Update();
        }
        finally
        {
            Anim.CurrentState[0] = default;
            Anim.NextState[0] = null;
        }
        Assert.Same(crossbow, P.m_currentAttack!.m_weapon);
        Assert.True(main.IsDone());
    }

    [Fact]
    public void AfterAnOffhandAttackTheFirstMainHandAttackOnlyDropsTheCrossbowsProfile()
    {
        Sword();
        ItemDrop.ItemData crossbow = Equip(Crossbow);
        P.SetWeaponLoaded(crossbow);
        Press(KeyCode.Mouse1, KeyCode.LeftAlt);
        Frames(60);
        Assert.Equal(Crossbow, Anim.runtimeAnimatorController!.name);
        // The first main-hand attack after an offhand attack is refused and only drops the
        // crossbow's controller. The second attack starts.
        Assert.False(P.StartAttack(null!, false));
        Assert.NotEqual(Crossbow, Anim.runtimeAnimatorController?.name);
        Assert.True(P.StartAttack(null!, false));
    }
}

public sealed class OffhandIsolatedTests
{
    /// <summary>
    /// Runs in a process of its own through Isolated.Run, because the config must say None before
    /// the plugin starts. With None, no secondary button exists at all.
    /// </summary>
    internal static void StartWithSecondaryKeyNone()
    {
        Player player = Isolated.Start("[General]\nOffhand Attack Secondary Key = None\n");
        Assert.Null(ZInput.instance!.GetButtonDef("DO_OffhandAttackSecondary"));
        ItemDrop.ItemData crossbow = player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("OffhandCrossbowBlackforest_DO")!, 1)!;
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BoltStone_DO")!, 10);
        player.EquipItem(crossbow);
        player.SetWeaponLoaded(crossbow);
        // The Press helper belongs to OffhandTests, so the keys are set here directly. They are
        // never released because the process ends with this method.
        Input.Held.UnionWith(new[] { KeyCode.Mouse1, KeyCode.LeftAlt });
        Input.Pressed.UnionWith(new[] { KeyCode.Mouse1, KeyCode.LeftAlt });
        player.Update();
        player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
        Assert.Same(crossbow, player.m_currentAttack!.m_weapon);
    }

    [Fact]
    public void ASecondaryKeyOfNoneAtStartBindsNoButtonAndThePrimaryKeyStillFires() =>
        Isolated.Run(typeof(OffhandIsolatedTests), nameof(StartWithSecondaryKeyNone));
}

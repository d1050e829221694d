/*
 * Tests the player's attack flow on the shared game player. One theory drives a punch through
 * player frames and checks whether movement input after the "Free" event returns the animator to
 * movement and drops the attack. The other starts bow and crossbow attacks at set skill levels and
 * measures the eitr spent. The player belongs to the whole Game collection, so every change a test
 * makes is undone in its finally block.
 */
using UnityEngine;
using Xunit;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class AttackTests(GameFixture game)
{
    /// <summary>
    /// Compared against the tagHash that the test writes into the animator's current state, so the
    /// player reads that state as an attack.
    /// </summary>
    private static readonly int AttackTag = Animator.StringToHash("attack");

    /// <summary>
    /// A punch runs with the animator in its attack state; the engine then raises "Free" (or not,
    /// or moves on to a combo step first), and the player gives movement input.
    /// </summary>
    [Theory]
    [InlineData("free", true)]
    [InlineData("before free", false)]
    [InlineData("free, then a combo step", false)]
    public void MovementInputInTheFreeWindowCancelsTheAttackRecovery(string events, bool cancelled)
    {
        Player p = game.Player;
        Animator animator = p.m_animator;
        p.m_unarmedWeapon = new GameObject("PlayerUnarmed").AddComponent<ItemDrop>();
        p.m_unarmedWeapon.m_itemData.m_shared.m_attack.m_attackAnimation = "punch";
        float stamina = p.m_stamina;
        try
        {
            p.FixedUpdate();
            Assert.True(p.StartAttack(null!, false));
            // Makes the animator report the first punch state. The next FixedUpdate then sees the
            // attack as running.
            animator.CurrentState[0] = new AnimatorStateInfo { tagHash = AttackTag, fullPathHash = Animator.StringToHash("Base Layer.punch0") };
            p.FixedUpdate();
            // Both "free" and "free, then a combo step" start with "free", so both raise Free. In
            // "before free" the movement input comes with no Free at all.
            if (events.StartsWith("free")) animator.GetComponent<AttackCancelReceiver>()!.Free();
            // Only the combo case moves to punch1 after Free. The test expects this later step to
            // stop the earlier free window from cancelling.
            if (events.EndsWith("combo step")) animator.CurrentState[0] = new AnimatorStateInfo { tagHash = AttackTag, fullPathHash = Animator.StringToHash("Base Layer.punch1") };
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
            p.FixedUpdate();

            // When cancelled, all three checks move together: the state is Base Layer.Movement,
            // the attack is cleared, and InAttack is false. Otherwise all three hold the opposite.
            Assert.Equal(cancelled, animator.GetCurrentAnimatorStateInfo(0).fullPathHash == Animator.StringToHash("Base Layer.Movement"));
            Assert.Equal(cancelled, p.m_currentAttack == null);
            Assert.Equal(!cancelled, p.InAttack());
        }
        finally
        {
            // Restores the shared player for the next test: no input, default animator state, no
            // attack or unarmed weapon, and the old stamina.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            animator.CurrentState[0] = default;
            p.m_currentAttack = null;
            p.m_unarmedWeapon = null;
            p.m_stamina = stamina;
        }
    }

    [Theory]
    [InlineData("BowEvoCoreAshlandsLightning_DO", 0f, 30f)]
    [InlineData("BowEvoCoreAshlandsLightning_DO", 50f, 25.05f)]
    [InlineData("CrossbowEvoCoreAshlandsLightning_DO", 100f, 20.1f)]
    public void TheNamedWeaponsAttacksCostLessEitrWithSkill(string weaponName, float skillLevel, float cost)
    {
        Player p = game.Player;
        // Clones the prefab's item data and attack so the test never changes the shared prefab.
        ItemDrop.ItemData weapon = ObjectDB.instance.GetItemPrefab(weaponName)!.GetComponent<ItemDrop>()!.m_itemData.Clone();
        Attack attack = weapon.m_shared.m_attack.Clone();
        Skills.Skill skill = p.m_skills.GetSkill(weapon.m_shared.m_skillType);
        (float level, float eitr, float stamina) = (skill.m_level, p.m_eitr, p.m_stamina);
        skill.m_level = skillLevel;
        p.m_eitr = 100f;
        // Ammo is picked by weapon name: Bow weapons get ArrowStone_DO and the crossbow gets
        // BoltStone_DO. Ten are added so the attack has something to fire.
        ItemDrop.ItemData ammo = p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(weaponName.StartsWith("Bow") ? "ArrowStone_DO" : "BoltStone_DO")!, 10)!;
        p.SetWeaponLoaded(weapon);
        try
        {
            Assert.True(attack.Start(p, p.m_body, p.m_zanim, p.m_animEvent, p.m_visEquipment, weapon, null!, 0f, 0f));
            // Eitr starts at 100, so the cost is 100 minus what is left, compared to 3 decimal
            // places. For example, at skill 50 the bow leaves 74.95, a cost of 25.05.
            Assert.Equal(cost, 100f - p.m_eitr, 3);
        }
        finally
        {
            (skill.m_level, p.m_eitr, p.m_stamina) = (level, eitr, stamina);
            // Undoes SetWeaponLoaded and the ammo, so the inventory returns to its state before
            // the test.
            p.ResetLoadedWeapon();
            p.UnequipItem(ammo, false);
            p.GetInventory().RemoveItem(ammo);
        }
    }
}

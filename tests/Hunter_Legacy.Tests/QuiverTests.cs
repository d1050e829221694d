/*
 * Tests the quiver's own equipment slot: its place beside the utility item, keeping it through
 * save and load, losing it to the grave on death, its visual shared through the ZDO, and a bow's
 * body trail. Tests that need a fresh player instantiate the game's player prefab, which becomes
 * the local player, so Remove destroys the objects and makes the fixture's player local again.
 * Detection of AzuExtendedPlayerInventory runs in a process of its own, where that dll is loaded
 * beside the plugin; this process only checks the fallback log.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Mod = global::AzuExtendedPlayerInventory.API;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class QuiverTests(GameFixture game)
{
    private const string Forest = "ArmorForestSentinelQuiver_DO", Frost = "ArmorFrostpeakHarrierQuiver_DO";
    /// <summary>
    /// Hash of the status effect that must be present exactly while a quiver is in the slot.
    /// </summary>
    private static readonly int QuiverSE = "SE_Quiver_DO".GetStableHashCode();

    internal static ItemDrop.ItemData Add(Player p, string prefab) => p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab)!, 1)!;

    /// <summary>
    /// The item the custom slot system holds under "quiver", or null when the slot is empty.
    /// </summary>
    private static ItemDrop.ItemData? Slot(Player p) => CustomSlotSystem.GetEquippedItem(p, "quiver");

    /// <summary>A new player from the game's prefab, as the game spawns one (it becomes the local player).</summary>
    private Player NewPlayer() => UnityEngine.Object.Instantiate(game.Game.m_playerPrefab).GetComponent<Player>()!;

    private void Remove(params UnityEngine.Object[] objects)
    {
        foreach (UnityEngine.Object o in objects) UnityEngine.Object.Destroy(o);
        // NewPlayer's instance became the local player, so the fixture's player is made local
        // again for later tests.
        Player.m_localPlayer = game.Player;
    }

    [Fact]
    public void AQuiverIsEquippedInItsOwnSlotBesideTheUtilityItemAndLeavesItCleanly()
    {
        Player p = game.Player;
        ItemDrop.ItemData belt = Add(p, "ArmorSapphireFalconUtility_DO"), a = Add(p, Forest), b = Add(p, Frost);
        try
        {
            Assert.True(p.EquipItem(belt) && p.EquipItem(a));
            Assert.Same(belt, p.m_utilityItem);
            Assert.Same(a, Slot(p));
            Assert.True(a.m_equipped && p.IsItemEquiped(a) && p.GetSEMan().HaveStatusEffect(QuiverSE));
            // The equipped slot is stored as the item's guid in the player's custom data. Swapping
            // quivers changes that key, and unequipping removes it.
            Assert.Equal(a.m_customData["DO_CustomSlotGuid"], p.m_customData["DO_Equipped_quiver"]);

            Assert.True(p.EquipItem(b));
            Assert.Same(b, Slot(p));
            Assert.False(a.m_equipped || p.IsItemEquiped(a));
            Assert.Equal(b.m_customData["DO_CustomSlotGuid"], p.m_customData["DO_Equipped_quiver"]);

            p.UnequipItem(b);
            Assert.Null(Slot(p));
            Assert.False(b.m_equipped || p.IsItemEquiped(b) || p.GetSEMan().HaveStatusEffect(QuiverSE) || p.m_customData.ContainsKey("DO_Equipped_quiver"));
            Assert.Same(belt, p.m_utilityItem);

            p.EquipItem(a);
            // Removing an equipped quiver from the inventory empties the slot as fully as
            // unequipping it does.
            p.GetInventory().RemoveItem(a);
            Assert.Null(Slot(p));
            Assert.False(a.m_equipped || p.GetSEMan().HaveStatusEffect(QuiverSE) || p.m_customData.ContainsKey("DO_Equipped_quiver"));
        }
        finally
        {
            foreach (ItemDrop.ItemData item in new[] { belt, a, b }) p.GetInventory().RemoveItem(item);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // saved without the equipped flag: the spawn restores it from the saved item id
    public void APlayerSavedWithAQuiverHasItInTheSlotAfterLoadAndSpawn(bool savedAsEquipped)
    {
        Player saved = NewPlayer(), loaded = NewPlayer();
        try
        {
            saved.OnSpawned(false);
            ItemDrop.ItemData worn = Add(saved, Frost);
            saved.EquipItem(worn);
            // False models a save that lost the equipped flag. The loaded player must still end up
            // with the quiver equipped, restored from the saved item id.
            worn.m_equipped = savedAsEquipped;
            var pkg = new ZPackage();
            saved.Save(pkg);
            // Rewinds the package so Load reads from the start of what Save wrote.
            pkg.SetPos(0);

            loaded.Load(pkg);
            loaded.OnSpawned(false);
            ItemDrop.ItemData quiver = Assert.Single(loaded.GetInventory().GetAllItems());
            Assert.Same(quiver, Slot(loaded));
            Assert.True(quiver.m_equipped && loaded.GetSEMan().HaveStatusEffect(QuiverSE));
        }
        finally { Remove(saved.gameObject, loaded.gameObject); }
    }

    [Fact]
    public void TheSlotActsOnlyForPlayersAndOnlyOnTheLocalPlayersGrave()
    {
        Player p = game.Player;
        ItemDrop.ItemData quiver = Add(p, Forest);
        Humanoid npc = new GameObject("QuiverTestNpc").AddComponent<Humanoid>();
        try
        {
            ItemDrop.ItemData npcQuiver = npc.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Forest)!, 1)!;
            Assert.True(npc.EquipItem(npcQuiver));
            // For a non-player the quiver goes into the utility item, not the custom slot.
            Assert.Same(npcQuiver, npc.m_utilityItem);

            p.EquipItem(quiver);
            // Moving the creature's inventory to a grave must leave the local player's slot as it
            // was.
            new Inventory("Grave", null, 8, 4).MoveInventoryToGrave(npc.GetInventory());
            Assert.Same(quiver, Slot(p));
        }
        finally
        {
            p.GetInventory().RemoveItem(quiver);
            Remove(npc.gameObject);
        }
    }

    [Fact]
    public void OnDeathTheQuiverLeavesTheSlotAndGoesToTheGrave()
    {
        Player p = NewPlayer();
        try
        {
            p.OnSpawned(false);
            ItemDrop.ItemData quiver = Add(p, Forest);
            p.EquipItem(quiver);
            p.OnDeath();
            Assert.Null(Slot(p));
            Assert.False(quiver.m_equipped || p.GetSEMan().HaveStatusEffect(QuiverSE) || p.m_customData.ContainsKey("DO_Equipped_quiver"));
            Assert.Empty(p.GetInventory().GetAllItems());
            // After death the inventory is empty and the quiver is the only item in the tombstone.
            Assert.Same(quiver, Assert.Single(p.m_tombstone!.GetInventory().GetAllItems()));
        }
        finally { Remove(p.gameObject, p.m_tombstone!.gameObject); }
    }

    [Fact]
    public void TheEquippedQuiversVisualIsAttachedAndSharedThroughTheZdoAndRemovedOnUnequip()
    {
        Player p = game.Player;
        VisEquipment vis = p.m_visEquipment;
        ItemDrop.ItemData quiver = Add(p, Forest);
        try
        {
            p.EquipItem(quiver);
            vis.UpdateEquipmentVisuals(); // the frame's visual update
            // The ZDO int holds the stable hash of the quiver prefab name, and 0 after
            // unequipping. The attached model is found as "attach_skin(Clone)" under the body
            // model.
            Assert.Equal(Forest.GetStableHashCode(), vis.m_nview.GetZDO()!.GetInt("DO_CustomSlotVisual_quiver"));
            Assert.NotNull(vis.m_bodyModel!.transform.Find("attach_skin(Clone)"));

            p.UnequipItem(quiver);
            vis.UpdateEquipmentVisuals();
            Assert.Equal(0, vis.m_nview.GetZDO()!.GetInt("DO_CustomSlotVisual_quiver"));
            Assert.Null(vis.m_bodyModel.transform.Find("attach_skin(Clone)"));
        }
        finally { p.GetInventory().RemoveItem(quiver); }
    }

    [Fact]
    public void WithoutTheExtendedInventoryThePluginFallsBackAndWithItTheQuiverCellIsAdded()
    {
        // This process started the plugin without the extended inventory, so the fallback message
        // must already be logged.
        Assert.Contains(Logger.Entries, e => e.Data is "[Quiver] AzuExtendedPlayerInventory not detected. Falling back to Utility slot.");
        Isolated.Run(typeof(QuiverTests), nameof(AddsTheQuiverCell));
    }

    internal static void AddsTheQuiverCell()
    {
        // Touching the assembly loads it into the child process, so the loader finds it already
        // loaded.
        _ = typeof(Mod).Assembly; // the mod's assembly is the one the loader then finds loaded
        Player p = Isolated.Start("", "AzuExtendedPlayerInventory.dll");
        // Exactly one slot is registered with the extended inventory, and it takes quivers but not
        // bows.
        global::AzuExtendedPlayerInventory.Slot slot = Assert.Single(Mod.Slots);
        Assert.Equal("$quiver_DO", slot.Name);
        ItemDrop.ItemData quiver = Add(p, "ArmorDemonHunterQuiver_DO"), bow = Add(p, "BowForestSentinel_DO");
        Assert.Null(slot.GetItem(p));
        p.EquipItem(quiver);
        Assert.Same(quiver, slot.GetItem(p));
        Assert.True(slot.IsValid(quiver));
        Assert.False(slot.IsValid(bow));
        Assert.Contains(Logger.Entries, e => e.Data is "[Quiver] AzuExtendedPlayerInventory detected. Quiver slot added: True");
    }

    [Fact]
    public void VisualSetupIsBoundAndGuardedForNonPlayersWhilePlayersAlwaysGoThrough()
    {
        var npc = new GameObject("QuiverTestNpc");
        var child = new GameObject("Visual");
        child.transform.SetParent(npc.transform);
        VisEquipment vis = child.AddComponent<VisEquipment>();
        Humanoid h = npc.AddComponent<Humanoid>();
        var harmony = new Harmony("Hunter_Legacy.Tests.Quiver");
        try
        {
            Assert.Same(vis, h.m_visEquipment);

            h.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = ObjectDB.instance.GetItemPrefab("Hammer") };
            // A null visual, and a visual without a right-hand transform or body model, must both
            // return without setting up the right item.
            h.SetupVisEquipment(null!, false);
            h.SetupVisEquipment(vis, false);
            Assert.Equal("", vis.m_rightItem);
            vis.m_rightHand = child.transform;
            vis.m_bodyModel = child.AddComponent<SkinnedMeshRenderer>();
            h.SetupVisEquipment(vis, false);
            Assert.Equal("Hammer", vis.m_rightItem);

            // A prefix that throws on SetTrinketItem: the creature's setup still returns normally,
            // while the player's setup lets the exception through.
            harmony.Patch(AccessTools.Method(typeof(VisEquipment), nameof(VisEquipment.SetTrinketItem)), new HarmonyMethod(typeof(QuiverTests), nameof(Fail)));
            h.SetupVisEquipment(vis, false);
            Assert.Throws<InvalidOperationException>(() => game.Player.SetupVisEquipment(game.Player.m_visEquipment, false));
        }
        finally
        {
            // Unpatching only this Harmony id leaves the plugin's own patches in place.
            harmony.UnpatchAll(harmony.Id);
            Remove(npc);
        }
    }

    private static bool Fail() => throw new InvalidOperationException("broken visual");

    [Fact]
    public void ABodyTrailBowInHandPutsItsTrailOnTheRightFootThatFollowsTheWeaponTrails()
    {
        Player p = game.Player;
        ItemDrop.ItemData bow = Add(p, "BowEvoCoreSwamp_DO");
        Transform foot = p.GetComponentInChildren<Animator>()!.GetBoneTransform(HumanBodyBones.RightFoot)!;
        try
        {
            p.EquipItem(bow);
            // The trail child sits on the right foot bone, and its Emit follows SetWeaponTrails
            // both ways until the bow is unequipped, which removes the child.
            MeleeWeaponTrail trail = foot.Find("HL_BodyTrail_BowEvoCoreSwamp_DO_RightFoot")!.GetComponent<MeleeWeaponTrail>()!;
            Assert.False(trail.Emit);
            p.m_visEquipment.SetWeaponTrails(true);
            Assert.True(trail.Emit);
            p.m_visEquipment.SetWeaponTrails(false);
            Assert.False(trail.Emit);

            p.UnequipItem(bow);
            Assert.Null(foot.Find("HL_BodyTrail_BowEvoCoreSwamp_DO_RightFoot"));
        }
        finally { p.GetInventory().RemoveItem(bow); }
    }
}

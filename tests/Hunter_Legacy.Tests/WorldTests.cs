/*
 * Tests the mod's effects on world content: content groups switched off at start, chest loot,
 * archery target ammo, hunter table levels, owners given to buff areas, sound mixer routing and
 * texture quality. Scenes are built from bare GameObjects carrying only the components a test
 * needs. They are kept inactive until set up, so Unity runs their Awake on a finished object, and
 * are destroyed at the end. Tests that need a different config at startup run a static method
 * through Isolated.Run, which calls Isolated.Start with that config text.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;
using Object = UnityEngine.Object;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class WorldTests(GameFixture game)
{
    internal static void ContentSwitchedOffAtStart()
    {
        // Switches slingshots and the hunter table off for this start. The "off" items must vanish
        // everywhere, while a bow and a base item stay.
        Isolated.Start("[Content - Weapons]\nEnable Slingshots = Off\n\n[Content - Building]\nEnable Hunter Table = Off\n");
        ObjectDB db = ObjectDB.instance;
        string[] off = { "SlingshotMeadows_DO", "PelletStone_DO" }, on = { "BowForestSentinel_DO", "Wood" }, all = off.Concat(on).ToArray();
        ItemDrop Item(string name) => db.GetItemPrefab(name)!.GetComponent<ItemDrop>()!;
        // Builds an inactive ObjectDB that holds all items and a recipe for each of the four
        // names.
        ObjectDB Db(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            ObjectDB other = go.AddComponent<ObjectDB>();
            other.m_items.AddRange(db.m_items);
            other.m_recipes.AddRange(all.Select(n => { var r = ScriptableObject.CreateInstance<Recipe>(); r.m_item = Item(n); return r; }));
            return other;
        }
        // Both the CopyOtherDB path and a newly activated database must drop the recipes of
        // switched-off items.
        db.CopyOtherDB(Db("_Source"));
        ObjectDB menu = Db("_Menu");
        menu.gameObject.SetActive(true);
        foreach (ObjectDB d in new[] { db, menu })
        {
            Assert.DoesNotContain(d.m_recipes, r => off.Contains(r.m_item.name));
            Assert.All(on, n => Assert.Contains(d.m_recipes, r => r.m_item.name == n));
        }
        PieceTable hammer = Item("Hammer").m_itemData.m_shared.m_buildPieces!;
        Assert.DoesNotContain(hammer.m_pieces, p => p.name == "HunterTable_DO");
        Assert.Contains(hammer.m_pieces, p => p.name == "MunitionsBench_DO");
        // Trade and drop lists hold all four items, but only the "on" items may come back, in
        // their order.
        Trader trader = new GameObject("Haldor").AddComponent<Trader>();
        trader.m_items.AddRange(all.Select(n => new Trader.TradeItem { m_prefab = Item(n) }));
        Assert.Equal(on, trader.GetAvailableItems().Select(i => i.m_prefab.name));
        CharacterDrop drops = new GameObject("Troll").AddComponent<CharacterDrop>();
        drops.m_drops.AddRange(all.Select(n => new CharacterDrop.Drop { m_prefab = Item(n).gameObject }));
        Assert.Equal(on, drops.GenerateDropList().Select(d => d.Key.name));
    }

    [Fact]
    public void ContentGroupsSwitchedOffAtStartLoseTheirRecipesPiecesTradesAndDrops() =>
        Isolated.Run(typeof(WorldTests), nameof(ContentSwitchedOffAtStart));

    /// <summary>Hundreds of chests fill their default items; each gemstone comes on its 38% roll, 1 or 2 at a time.</summary>
    [Theory]
    [InlineData("TreasureChest_charredfortress", true, 0.38)]
    [InlineData("TreasureChest_charredfortress", false, 0.0)]
    [InlineData("TreasureChest_meadows", true, 0.0)]
    public void CharredFortressChestsGetGemstonesOnTheirChances(string chestName, bool owned, double chance)
    {
        const int chests = 500;
        // A fixed seed makes the 1000 fills (500 per gem) repeatable.
        UnityEngine.Random.InitState(5);
        var amounts = new System.Collections.Generic.List<int>();
        foreach (string gem in new[] { "GemstoneCelestine_DO", "GemstoneCryolite_DO" })
            for (int i = 0; i < chests; i++)
            {
                var go = new GameObject(chestName + "(Clone)");
                go.SetActive(false);
                ZNetView view = go.AddComponent<ZNetView>();
                view.m_zdo = ZDOMan.CreateNewZDO();
                // 999 stands for another session; a chest owned elsewhere must get no gems.
                view.m_zdo.SetOwner(owned ? ZDOMan.GetSessionID() : 999L);
                Container chest = go.AddComponent<Container>();
                go.SetActive(true);
                chest.AddDefaultItems();
                amounts.Add(chest.GetInventory().GetAllItems().Where(it => it.m_dropPrefab.name == gem).Sum(it => it.m_stack));
                Object.Destroy(go);
            }
        // The share of fills holding the gem must lie within 0.05 of the chance, for example 380
        // of 1000 gives 0.38.
        Assert.InRange(amounts.Count(a => a > 0) / (2.0 * chests), chance - 0.05, chance + 0.05);
        Assert.All(amounts, a => Assert.InRange(a, 0, 2));
        if (chance > 0) Assert.Contains(2, amounts);
    }

    [Fact]
    public void AnArcheryTargetReturnsEachOfTheModsAmmoFiringItsOwnProjectile()
    {
        ArcheryTarget target = new GameObject("ArcheryTarget").AddComponent<ArcheryTarget>();
        target.Start();
        // Start runs twice, yet the list must hold each ammo once, in this order.
        target.Start();
        string[] ammo = { "BoltFlint_DO", "BoltStone_DO", "BoltObsidian_DO", "BoltCrystal_DO", "BoltMarble_DO", "BoltGrausten_DO", "ArrowStone_DO",
            "ArrowCrystal_DO", "ArrowMarble_DO", "ArrowGrausten_DO", "PelletStone_DO", "PelletObsidian_DO", "PelletMarble_DO", "PelletGrausten_DO" };
        Assert.Equal(ammo, target.m_returnAmmo.Select(a => a.name));
        foreach (string name in ammo)
        {
            // Turns an ammo name into its projectile name, for example BoltFlint_DO into
            // projectile_bolt_flint_DO.
            string projectile = Regex.Replace(name, "^([A-Z][a-z]+)([A-Za-z]+)_DO$", m => $"projectile_{m.Groups[1].Value.ToLower()}_{m.Groups[2].Value.ToLower()}_DO");
            Assert.Same(ZNetScene.instance.GetPrefab(name)!.GetComponent<ItemDrop>(), target.GetReturnAmmo(projectile + "(Clone)"));
        }
        Object.Destroy(target.gameObject);
    }

    /// <summary>
    /// A hunter table starts at 4 and each extension adds one, so two give 6. A workbench with the
    /// same two extensions reads 3, so the start at four is only for the hunter table.
    /// </summary>
    [Theory]
    [InlineData("HunterTable_DO", 0, 4)]
    [InlineData("HunterTable_DO", 2, 6)]
    [InlineData("piece_workbench", 2, 3)]
    public void AHunterTableStartsAtLevelFourAndGainsOneAnExtension(string stationName, int extensions, int level)
    {
        CraftingStation station = Object.Instantiate(ZNetScene.instance.GetPrefab(stationName)!).GetComponent<CraftingStation>()!;
        for (int i = 0; i < extensions; i++)
            station.m_attachedExtensions.Add(Object.Instantiate(ZNetScene.instance.GetPrefab("HunterTableExt1_DO")!).GetComponent<StationExtension>()!);
        Assert.Equal(level, station.GetLevel());
        station.m_attachedExtensions.ForEach(e => Object.Destroy(e.gameObject));
        Object.Destroy(station.gameObject);
    }

    /// <summary>An AoE wakes under the player, under a projectile the troll fired, or alone; on this peer or another's; with an owner already or not.</summary>
    [Theory]
    [InlineData("aoe_bow_heavy_buff_empty_DO", "player", true, false, "player")]
    [InlineData("aoe_crossbow_heavy_buff_empty_DO", "projectile", true, false, "troll")]
    [InlineData("aoe_bow_heavy_blood_buff_empty_DO", "none", true, false, "player")]
    [InlineData("aoe_bow_heavy_buff_empty_DO", "none", false, false, "none")]
    [InlineData("aoe_bow_heavy_buff_empty_DO", "none", true, true, "troll")]
    [InlineData("aoe_other_DO", "player", true, false, "none")]
    public void TheHeavyBuffAreasGetTheOwnerAboveThem(string prefab, string parent, bool owned, bool preset, string owner)
    {
        // Cases: under the player the owner is the player, and under the troll's projectile it is
        // the troll. Standalone on this peer it becomes the player, but with no owner on another
        // peer. A preset owner is kept, and an unlisted area gets none.
        Character troll = new GameObject("Troll").AddComponent<Character>();
        var shot = new GameObject("projectile_arrow_DO");
        shot.AddComponent<Projectile>().m_owner = troll;
        var go = new GameObject(prefab + "(Clone)");
        go.SetActive(false);
        go.transform.SetParent(parent == "player" ? game.Player.transform : parent == "projectile" ? shot.transform : null);
        ZNetView view = go.AddComponent<ZNetView>();
        view.m_zdo = ZDOMan.CreateNewZDO();
        // 999 stands for another session, so this peer does not own the area.
        view.m_zdo.SetOwner(owned ? ZDOMan.GetSessionID() : 999L);
        Aoe aoe = go.AddComponent<Aoe>();
        if (preset) aoe.m_owner = troll;
        go.SetActive(true);
        Assert.Same(owner == "player" ? game.Player : owner == "troll" ? troll : null, aoe.m_owner);
        Object.Destroy(go);
        Object.Destroy(shot);
        Object.Destroy(troll.gameObject);
    }

    /// <summary>
    /// The draw sound starts on a bundle mixer's SFX group. Once a new scene activates, it must
    /// move to the master mixer's SFX group and keep 1.5 volume without being raised again, while
    /// an unlisted sound keeps its group and volume 1.
    /// </summary>
    [Fact]
    public void ListedSoundsGoToTheMasterMixersGroupOfTheirNameAndAreRaisedOnce()
    {
        ZNetScene scene = ZNetScene.instance;
        AudioSource draw = scene.GetPrefab("sfx_bow_draw_HL_DO")!.GetComponent<AudioSource>()!;
        ZSFX fire = scene.GetPrefab("sfx_bow_fire_HL_DO")!.GetComponent<ZSFX>()!;
        AudioMixerGroup bundleSfx = new AudioMixer { name = "hunter_legacy" }.AddGroup("SFX");
        GameObject other = VanillaContent.Prefab("sfx_other");
        AudioSource otherSource = other.AddComponent<AudioSource>();
        otherSource.outputAudioMixerGroup = draw.outputAudioMixerGroup = bundleSfx;
        var root = new GameObject("_GameMain");
        root.SetActive(false);
        // The new scene holds every existing prefab plus the unlisted sound; activating it runs
        // the mod's handling.
        root.AddComponent<ZNetScene>().m_prefabs.AddRange(scene.m_prefabs.Append(other));
        try
        {
            Assert.Equal(1.5f, draw.volume);
            root.SetActive(true);
            Assert.Same(AudioMan.instance.m_masterMixer.Groups.Single(g => g.name == "SFX"), draw.outputAudioMixerGroup);
            Assert.Equal((1.5f, 1.5f, 1.5f), (draw.volume, fire.m_minVol, fire.m_maxVol));
            Assert.Equal((bundleSfx, 1f), (otherSource.outputAudioMixerGroup, otherSource.volume));
        }
        finally
        {
            // Restores the original scene instance and clears the draw group, so other tests see
            // them as before.
            ZNetScene.instance = scene;
            draw.outputAudioMixerGroup = null;
            Object.Destroy(root);
            Object.Destroy(other);
        }
    }

    /// <summary>
    /// Loads the bow material from the mod's bundle and returns its main texture.
    /// </summary>
    private static Texture? BowTexture() =>
        ItemManager.PrefabManager.RegisterAssetBundle("hunter_legacy").LoadAsset<Material>("Bow_Mat")!.GetTexture("_MainTex");

    internal static void VanillaTextures()
    {
        // Starts with Vanilla quality, which must point the material at the SD texture.
        Isolated.Start("[General]\nTexture Quality = Vanilla\n");
        Assert.Equal("Bow_Diffuse_SD", BowTexture()!.name);
    }

    [Fact]
    public void VanillaTextureQualityPointsMaterialsAtTheSdCopiesAndHdKeepsThem()
    {
        // The default start keeps the HD texture.
        Assert.Equal("Bow_Diffuse_HD", BowTexture()!.name);
        Isolated.Run(typeof(WorldTests), nameof(VanillaTextures));
    }
}

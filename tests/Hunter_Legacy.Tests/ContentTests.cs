/*
 * Checks what the plugin adds to the running game. It covers prefab and item counts, recipe
 * stations and costs, hammer pieces, shaders, custom resources that fall back to vanilla
 * materials, English texts, and sprite lookup. Helpers turn recipes and piece requirements into
 * tuple arrays so they compare by value. WakeObjectDBWith builds a second ObjectDB to see how
 * recipes resolve when another mod's item exists. Tests that need a different startup config run
 * through Isolated.Run.
 */
using System.Linq;
using Distant_Origins.Shared;
using UnityEngine;
using Xunit;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class ContentTests(GameFixture game)
{
    /// <summary>
    /// Registered once for the class. It is used to tell which prefabs, items and pieces come from
    /// the plugin, by name.
    /// </summary>
    private static readonly AssetBundle Bundle = ItemManager.PrefabManager.RegisterAssetBundle("hunter_legacy");

    /// <summary>
    /// Matches on the crafted item's name and can return several recipes. PelletStone_DO has two.
    /// </summary>
    internal static Recipe[] RecipesOf(ObjectDB db, string item) => db.m_recipes.Where(r => r.m_item.name == item).ToArray();

    /// <summary>
    /// Each tuple is resource name, base amount and amount per level.
    /// </summary>
    internal static (string, int, int)[] Costs(Recipe recipe) => recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)).ToArray();

    /// <summary>
    /// For pieces the third value is the recover flag, not a per-level amount.
    /// </summary>
    internal static (string, int, bool)[] Costs(string piece) =>
        ZNetScene.instance.GetPrefab(piece)!.GetComponent<Piece>()!.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_recover)).ToArray();

    private static CraftingStation Station(string prefab) => ZNetScene.instance.GetPrefab(prefab)!.GetComponent<CraftingStation>()!;

    /// <summary>Wakes another ObjectDB with the game's items and one more, as when another mod adds that item.</summary>
    internal static ObjectDB WakeObjectDBWith(string otherModItem)
    {
        var root = new GameObject("_OtherDB");
        // Unity runs Awake for components on an inactive object only when it is activated. Staying
        // inactive lets the item list be filled before the ObjectDB wakes at SetActive(true).
        root.SetActive(false);
        ObjectDB db = root.AddComponent<ObjectDB>();
        db.m_items.AddRange(VanillaContent.CreateItems());
        GameObject item = VanillaContent.Prefab(otherModItem);
        // An ItemDrop makes the extra prefab count as an item, standing for one added by another
        // mod.
        item.AddComponent<ItemDrop>();
        db.m_items.Add(item);
        root.SetActive(true);
        return db;
    }

    [Fact]
    public void TheGameHoldsThePluginsPrefabsItemsRecipesAndPieces()
    {
        // 126 plugin prefabs in the scene are neither items nor pieces.
        Assert.Equal(126, ZNetScene.instance.m_prefabs.Count(p => Bundle.Contains(p.name) && p.GetComponent<ItemDrop>() == null && p.GetComponent<Piece>() == null));
        // 109 plugin items, each the same object that ZNetScene holds under that name.
        Assert.Equal(109, ObjectDB.instance.m_items.Count(i => Bundle.Contains(i.name) && ZNetScene.instance.GetPrefab(i.name) == i));

        Recipe sling = Assert.Single(RecipesOf(ObjectDB.instance, "SlingshotMeadows_DO"));
        Assert.Same(Station("piece_workbench"), sling.m_craftingStation);
        Assert.Equal((1, 1), (sling.m_minStationLevel, sling.m_amount));
        // Wood 8 plus 3 per level, and LeatherScraps 4 plus 1 per level.
        Assert.Equal(new[] { ("Wood", 8, 3), ("LeatherScraps", 4, 1) }, Costs(sling));
        Recipe ashlands = Assert.Single(RecipesOf(ObjectDB.instance, "SlingshotAshlands_DO"));
        Assert.Same(Station("HunterTable_DO"), ashlands.m_craftingStation);
        Assert.Equal(3, ashlands.m_minStationLevel);
        // The order matters: the workbench recipe comes first, and it makes 20 pellets.
        Assert.Equal(new[] { Station("piece_workbench"), Station("MunitionsBench_DO") }, RecipesOf(ObjectDB.instance, "PelletStone_DO").Select(r => r.m_craftingStation));
        Assert.Equal(20, RecipesOf(ObjectDB.instance, "PelletStone_DO")[0].m_amount);

        PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer")!.GetComponent<ItemDrop>()!.m_itemData.m_shared.m_buildPieces!;
        Piece[] pieces = hammer.m_pieces.Where(p => Bundle.Contains(p.name)).Select(p => p.GetComponent<Piece>()!).ToArray();
        Assert.Equal(5, pieces.Length);
        // Every plugin piece is filed in a hammer category whose label is "Distant Origins".
        Assert.All(pieces, p => Assert.Equal("Distant Origins", hammer.m_categoryLabels[hammer.m_categories.IndexOf(p.m_category)]));
        Assert.Equal(new[] { ("Bronze", 8, true), ("Wood", 30, true), ("BronzeNails", 40, true), ("LeatherScraps", 4, true) }, Costs("HunterTable_DO"));
        // The first plugin piece needs a forge nearby; the second needs no station.
        Assert.Same(Station("forge"), pieces[0].m_craftingStation);
        Assert.Null(pieces[1].m_craftingStation);

        // Both a piece and an item prefab must end up with the shader that Shader.Find returns for
        // "Standard".
        Assert.Same(Shader.Find("Standard"), pieces[0].GetComponent<Renderer>()!.sharedMaterial!.shader);
        Assert.Same(Shader.Find("Standard"), ObjectDB.instance.GetItemPrefab("SlingshotMeadows_DO")!.GetComponentInChildren<Renderer>(true)!.sharedMaterial!.shader);
    }

    [Fact]
    public void ARecipeAtAStationTheGameLacksIsLeftOutAndTheOtherStays()
    {
        // A single recipe is left for the item: the one at HunterTable_DO, which makes 2.
        Recipe thread = Assert.Single(RecipesOf(ObjectDB.instance, "CoarseThread_DO"));
        Assert.Same(Station("HunterTable_DO"), thread.m_craftingStation);
        Assert.Equal(2, thread.m_amount);
    }

    [Fact]
    public void AResourceWhoseModIsMissingFallsBackToItsVanillaMaterial()
    {
        Assert.True(RecipeResourceFallback.UseCustomResources);
        // FittingsBronze_DO is missing here, so its 10 become Bronze: 4 + 10 = 14, compared with
        // the kept recipe checked further down.
        Assert.Equal(new[] { ("Bronze", 14, 0), ("LeatherResined_DO", 2, 0) }, Costs(Assert.Single(RecipesOf(ObjectDB.instance, "DrawLever_DO"))));
        // The munitions bench's second requirement shows as 20 Wood, which can be recovered.
        Assert.Equal(("Wood", 20, true), Costs("MunitionsBench_DO")[1]);
    }

    internal static void KeepsACustomResourceWhoseModIsInstalled()
    {
        Isolated.Start();
        ObjectDB db = WakeObjectDBWith("FittingsBronze_DO");
        // With the fittings item present, the recipe keeps 4 Bronze plus 10 FittingsBronze_DO.
        Assert.Equal(new[] { ("Bronze", 4, 0), ("FittingsBronze_DO", 10, 0), ("LeatherResined_DO", 2, 0) }, Costs(Assert.Single(RecipesOf(db, "DrawLever_DO"))));
    }

    [Fact]
    public void ACustomResourceWhoseModIsInstalledIsKept() => Isolated.Run(typeof(ContentTests), nameof(KeepsACustomResourceWhoseModIsInstalled));

    internal static void UsesVanillaMaterialsWhenCustomResourcesAreOff()
    {
        // With custom resources off, the installed fittings are still replaced, giving 14 Bronze.
        Isolated.Start("[General]\nUse Custom Resources = Off\n");
        ObjectDB db = WakeObjectDBWith("FittingsBronze_DO");
        Assert.Equal(new[] { ("Bronze", 14, 0), ("LeatherResined_DO", 2, 0) }, Costs(Assert.Single(RecipesOf(db, "DrawLever_DO"))));
        // The returned ObjectDB is not used. Only the bench's cost is checked after WoodResined_DO
        // exists.
        WakeObjectDBWith("WoodResined_DO");
        Assert.Equal(("Wood", 20, true), Costs("MunitionsBench_DO")[1]);
    }

    [Fact]
    public void WithCustomResourcesOffRecipesAndPiecesUseVanillaMaterials() =>
        Isolated.Run(typeof(ContentTests), nameof(UsesVanillaMaterialsWhenCustomResourcesAreOff));

    [Fact]
    public void TheGameShowsThePluginsEnglishTexts()
    {
        Assert.Equal("Quiver", Localization.instance.Localize("$quiver_DO"));
        // Known keys are replaced, and an unknown key stays as written.
        Assert.Equal("Main Attack: Heavy Crossbow, $no_such_key_DO", Localization.instance.Localize("$main_attack_DO: $crossbow_heavy_DO, $no_such_key_DO"));
        // The skill's name is looked up under "$skill_" followed by its numeric skill type.
        Assert.Equal("Slingshots", Localization.instance.Localize("$skill_" + (int)CustomSkills.GetSkillType("Slingshots")));
    }

    [Fact]
    public void EverySpriteInTheBundleIsFoundByNameInAnyCase()
    {
        Sprite[] sprites = Bundle.LoadAllAssets<Sprite>();
        // Equal counts mean no two bundle sprites collapse into one entry by name.
        Assert.Equal(sprites.Length, Hunter_LegacyPlugin.Sprites.Count);
        Assert.All(sprites, s => Assert.Same(s, Hunter_LegacyPlugin.Sprites[s.name.ToUpperInvariant()]));
        // The lookup also works in lower case, so the dictionary ignores case.
        Assert.Same(sprites[0], Hunter_LegacyPlugin.Sprites[sprites[0].name.ToLowerInvariant()]);
    }
}

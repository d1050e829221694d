// Replacement of the ItemManager library, which mods compile in as source: loads the plugin's
// embedded asset bundle, and registers its items, their recipes and prefabs with the game when
// ZNetScene and ObjectDB wake (through its own Harmony patches, under the library's Harmony id).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Distant_Origins.Shared;
using HarmonyLib;
using UnityEngine;

namespace ItemManager
{
    public enum CraftingTable { Disabled, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public class RequiredResourceList
    {
        public readonly List<(string itemName, int amount)> Requirements = new();

        public void Add(string itemName, int amount) => Requirements.Add((itemName, amount));
    }

    public class CraftingStationList
    {
        public readonly List<(CraftingTable table, string? custom, int level)> Stations = new();

        public void Add(CraftingTable table, int level) => Stations.Add((table, null, level));
        public void Add(string customTable, int level) => Stations.Add((CraftingTable.Custom, customTable, level));
    }

    /// <summary>
    /// Recipes here come only from the lists set in code, while the ItemManager library also binds
    /// them to config entries so users can change stations and costs.
    /// </summary>
    public class Item
    {
        internal static readonly List<Item> RegisteredItems = new();

        public readonly GameObject Prefab;
        public readonly RequiredResourceList RequiredItems = new();
        public readonly RequiredResourceList RequiredUpgradeItems = new();
        public readonly CraftingStationList Crafting = new();
        public int CraftAmount = 1;

        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
            : this(PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName), prefabName)
        {
        }

        public Item(AssetBundle bundle, string prefabName)
        {
            Prefab = PrefabManager.RegisterPrefab(bundle, prefabName, true);
            RegisteredItems.Add(this);
        }

        /// <summary>
        /// One recipe per crafting station, with the station's minimum level; each required item
        /// (after the custom resource fallback) costs its amount to craft and its upgrade amount per
        /// quality level. A station the game does not have leaves its recipe out.
        /// </summary>
        internal IEnumerable<Recipe> CreateRecipes(ObjectDB db)
        {
            var resources = new List<Piece.Requirement>();
            foreach ((string itemName, int amount, bool upgrade) in RequiredItems.Requirements.Select(r => (r.itemName, r.amount, false))
                         .Concat(RequiredUpgradeItems.Requirements.Select(r => (r.itemName, r.amount, true))))
            {
                ItemDrop? resItem = db.GetItemPrefab(RecipeResourceFallback.Resolve(itemName, db))?.GetComponent<ItemDrop>();
                if (resItem == null) continue;
                Piece.Requirement? requirement = resources.FirstOrDefault(r => r.m_resItem == resItem);
                if (requirement == null) resources.Add(requirement = new Piece.Requirement { m_resItem = resItem, m_amount = 0, m_amountPerLevel = 0 });
                if (upgrade) requirement.m_amountPerLevel += amount;
                else requirement.m_amount += amount;
            }
            foreach ((CraftingTable table, string? custom, int level) in Crafting.Stations)
            {
                if (table == CraftingTable.Disabled) continue;
                CraftingStation? station = null;
                if (table != CraftingTable.Inventory)
                {
                    station = ZNetScene.instance?.GetPrefab(custom ?? PrefabManager.VanillaStations[table.ToString()])?.GetComponent<CraftingStation>();
                    if (station == null) continue;
                }
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + Prefab.name;
                recipe.m_item = Prefab.GetComponent<ItemDrop>()!;
                recipe.m_amount = CraftAmount;
                recipe.m_craftingStation = station;
                recipe.m_minStationLevel = level;
                recipe.m_resources = resources.ToArray();
                yield return recipe;
            }
        }
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new();
        private static readonly List<GameObject> ScenePrefabs = new();
        private static readonly List<GameObject> ObjectDbPrefabs = new();

        /// <summary>The game's crafting station prefabs, by CraftingTable name.</summary>
        internal static readonly Dictionary<string, string> VanillaStations = new()
        {
            ["Workbench"] = "piece_workbench", ["Cauldron"] = "piece_cauldron", ["Forge"] = "forge", ["ArtisanTable"] = "piece_artisanstation",
            ["StoneCutter"] = "piece_stonecutter", ["MageTable"] = "piece_magetable", ["BlackForge"] = "blackforge"
        };

        static PrefabManager()
        {
            var harmony = new Harmony("org.bepinex.helpers.ItemManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), new HarmonyMethod(AccessTools.DeclaredMethod(typeof(PrefabManager), nameof(Patch_ZNetSceneAwake))));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(PrefabManager), nameof(Patch_ObjectDBInit))));
        }

        /// <summary>Loads the bundle embedded in the plugin as "folder.file", once per name.</summary>
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            if (Bundles.TryGetValue(assetBundleFileName, out AssetBundle bundle)) return bundle;
            Assembly assembly = typeof(PrefabManager).Assembly;
            string resource = assembly.GetManifestResourceNames().Single(n => n.EndsWith(folderName + "." + assetBundleFileName));
            return Bundles[assetBundleFileName] = AssetBundle.LoadFromStream(assembly.GetManifestResourceStream(resource)!);
        }

        /// <summary>Takes the prefab from the bundle for ZNetScene, and for ObjectDB when it is an item.</summary>
        public static GameObject RegisterPrefab(AssetBundle assets, string prefabName, bool addToObjectDb = false)
        {
            GameObject prefab = assets.LoadAsset<GameObject>(prefabName)!;
            ScenePrefabs.Add(prefab);
            if (addToObjectDb) ObjectDbPrefabs.Add(prefab);
            return prefab;
        }

        private static void Patch_ZNetSceneAwake(ZNetScene __instance)
        {
            foreach (GameObject prefab in ScenePrefabs)
                if (!__instance.m_prefabs.Contains(prefab)) __instance.m_prefabs.Add(prefab);
        }

        private static void Patch_ObjectDBInit(ObjectDB __instance)
        {
            foreach (GameObject prefab in ObjectDbPrefabs)
            {
                if (__instance.m_items.Contains(prefab)) continue;
                __instance.m_items.Add(prefab);
                ItemDrop? drop = prefab.GetComponent<ItemDrop>();
                if (drop != null) drop.m_itemData.m_dropPrefab = prefab;
            }
            __instance.UpdateRegisters();
            foreach (Item item in Item.RegisteredItems)
                if (!__instance.m_recipes.Any(r => r != null && r.m_item == item.Prefab.GetComponent<ItemDrop>()))
                    __instance.m_recipes.AddRange(item.CreateRecipes(__instance));
        }
    }
}

// Replacement of the ItemManager library, which mods compile in as source: loads the plugin's
// embedded asset bundle, and registers its items and prefabs with the game when ZNetScene and
// ObjectDB wake (through its own Harmony patches, under the library's Harmony id).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new();
        private static readonly List<GameObject> ScenePrefabs = new();
        private static readonly List<GameObject> ObjectDbPrefabs = new();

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
        }
    }
}

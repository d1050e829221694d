// Replacement of the ItemManager library (compiled into the plugin).
using System.Collections.Generic;
using UnityEngine;

namespace ItemManager
{
    public enum CraftingTable { Disabled, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public class RequiredResourceList
    {
        public void Add(string itemName, int amount) { }
    }

    public class CraftingStationList
    {
        public void Add(CraftingTable table, int level) { }
        public void Add(string customTable, int level) { }
    }

    public class Item
    {
        public readonly GameObject Prefab;
        public readonly RequiredResourceList RequiredItems = new();
        public readonly RequiredResourceList RequiredUpgradeItems = new();
        public readonly CraftingStationList Crafting = new();
        public int CraftAmount = 1;

        public Item(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = new GameObject(prefabName);
        }
    }

    public static class PrefabManager
    {
        private static readonly Dictionary<string, AssetBundle> Bundles = new();

        /// <summary>Loads the bundle embedded in the plugin as "folder.file", once per name.</summary>
        public static AssetBundle RegisterAssetBundle(string assetBundleFileName, string folderName = "assets")
        {
            if (Bundles.TryGetValue(assetBundleFileName, out AssetBundle bundle)) return bundle;
            System.Reflection.Assembly assembly = typeof(PrefabManager).Assembly;
            string resource = System.Linq.Enumerable.Single(assembly.GetManifestResourceNames(), n => n.EndsWith(folderName + "." + assetBundleFileName));
            return Bundles[assetBundleFileName] = AssetBundle.LoadFromStream(assembly.GetManifestResourceStream(resource)!);
        }

        public static GameObject RegisterPrefab(AssetBundle assets, string prefabName, bool addToObjectDb = false) => new(prefabName);
    }
}

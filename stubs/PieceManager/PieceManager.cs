// Replacement of the PieceManager library (compiled into the plugin).
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable { None, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public class RequiredResourcesList
    {
        public void Add(string itemName, int amount, bool recover) { }
    }

    public class BuildingPieceCategory
    {
        public void Set(string categoryName) { }
    }

    public class CraftingStationList
    {
        public void Set(CraftingTable table) { }
    }

    public class BuildPiece
    {
        public static bool ConfigurationEnabled = true;
        public readonly GameObject Prefab;
        public readonly RequiredResourcesList RequiredItems = new();
        public readonly BuildingPieceCategory Category = new();
        public readonly CraftingStationList Crafting = new();

        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = new GameObject(prefabName);
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType { PieceShader, VegetationShader, RockShader, RugShader, GrassShader, CustomCreature, UseUnityShader }

        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) { }
    }
}

// Replacement of the PieceManager library, which mods compile in as source: registers the
// plugin's build pieces with the game (ZNetScene and the hammer's piece table) when ZNetScene and
// ObjectDB wake, through its own Harmony patches under the library's Harmony id.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable { None, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public class RequiredResourcesList
    {
        public readonly List<(string itemName, int amount, bool recover)> Requirements = new();

        public void Add(string itemName, int amount, bool recover) => Requirements.Add((itemName, amount, recover));
    }

    public class BuildingPieceCategory
    {
        public string Custom = "";

        public void Set(string categoryName) => Custom = categoryName;
    }

    public class CraftingStationList
    {
        public CraftingTable Table = CraftingTable.None;

        public void Set(CraftingTable table) => Table = table;
    }

    public class BuildPiece
    {
        internal static readonly List<BuildPiece> RegisteredPieces = new();
        public static bool ConfigurationEnabled = true;

        public readonly GameObject Prefab;
        public readonly RequiredResourcesList RequiredItems = new();
        public readonly BuildingPieceCategory Category = new();
        public readonly CraftingStationList Crafting = new();

        static BuildPiece()
        {
            var harmony = new Harmony("org.bepinex.helpers.PieceManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BuildPiece), nameof(Patch_ZNetSceneAwake))));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BuildPiece), nameof(Patch_ObjectDBInit))));
        }

        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = ItemManager.PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName).LoadAsset<GameObject>(prefabName)!;
            RegisteredPieces.Add(this);
        }

        private static void Patch_ZNetSceneAwake(ZNetScene __instance)
        {
            foreach (BuildPiece piece in RegisteredPieces)
                if (!__instance.m_prefabs.Contains(piece.Prefab)) __instance.m_prefabs.Add(piece.Prefab);
        }

        /// <summary>Adds each piece to the hammer's piece table.</summary>
        private static void Patch_ObjectDBInit(ObjectDB __instance)
        {
            PieceTable? hammer = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (hammer == null) return;
            foreach (BuildPiece piece in RegisteredPieces)
                if (!hammer.m_pieces.Contains(piece.Prefab)) hammer.m_pieces.Add(piece.Prefab);
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType { PieceShader, VegetationShader, RockShader, RugShader, GrassShader, CustomCreature, UseUnityShader }

        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) { }
    }
}

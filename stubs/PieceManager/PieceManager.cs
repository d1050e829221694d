// Replacement of the PieceManager library, which mods compile in as source: registers the
// plugin's build pieces with the game (ZNetScene and the hammer's piece table, in their category,
// with their requirements and crafting station) when ZNetScene and ObjectDB wake, through its own
// Harmony patches under the library's Harmony id; gives them config entries when enabled; and
// swaps registered prefabs' materials to the game's shaders.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Distant_Origins.Shared;
using HarmonyLib;
using UnityEngine;

namespace PieceManager
{
    public enum CraftingTable { None, Inventory, Workbench, Cauldron, Forge, ArtisanTable, StoneCutter, MageTable, BlackForge, Custom }

    public class RequiredResourcesList
    {
        public readonly List<(string itemName, int amount, bool recover)> Requirements = new();
        internal BuildPiece? Owner;

        public void Add(string itemName, int amount, bool recover)
        {
            Requirements.Add((itemName, amount, recover));
            if (BuildPiece.ConfigurationEnabled) Owner?.BindRequirementConfig(Requirements.Count - 1);
        }
    }

    public class BuildingPieceCategory
    {
        public string Custom = "";

        public void Set(string categoryName) => Custom = categoryName;
    }

    /// <summary>
    /// Holds one table and no custom station name, whereas the library's list can also take a
    /// custom station by its prefab name.
    /// </summary>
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
        private readonly List<(ConfigEntry<string> item, ConfigEntry<int> amount, ConfigEntry<bool> recover)> _requirementConfigs = new();

        static BuildPiece()
        {
            var harmony = new Harmony("org.bepinex.helpers.PieceManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BuildPiece), nameof(Patch_ZNetSceneAwake))));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(BuildPiece), nameof(Patch_ObjectDBInit))));
        }

        public BuildPiece(string assetBundleFileName, string prefabName, string folderName = "assets")
        {
            Prefab = ItemManager.PrefabManager.RegisterAssetBundle(assetBundleFileName, folderName).LoadAsset<GameObject>(prefabName)!;
            RequiredItems.Owner = this;
            RegisteredPieces.Add(this);
        }

        private static void Patch_ZNetSceneAwake(ZNetScene __instance)
        {
            foreach (BuildPiece piece in RegisteredPieces)
                if (!__instance.m_prefabs.Contains(piece.Prefab)) __instance.m_prefabs.Add(piece.Prefab);
        }

        /// <summary>Adds each piece to the hammer's piece table, in its category, with its requirements and station.</summary>
        private static void Patch_ObjectDBInit(ObjectDB __instance)
        {
            // Only the hammer's piece table receives the pieces here, whereas the library lets
            // each piece name the tools whose tables it joins.
            PieceTable? hammer = __instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            if (hammer == null) return;
            foreach (BuildPiece piece in RegisteredPieces)
            {
                if (!hammer.m_pieces.Contains(piece.Prefab)) hammer.m_pieces.Add(piece.Prefab);
                Piece component = piece.Prefab.GetComponent<Piece>()!;
                if (piece.Category.Custom.Length > 0) component.m_category = CategoryOf(hammer, piece.Category.Custom);
                if (ItemManager.PrefabManager.VanillaStations.TryGetValue(piece.Crafting.Table.ToString(), out string station))
                    component.m_craftingStation = ZNetScene.instance?.GetPrefab(station)?.GetComponent<CraftingStation>();
                piece.ApplyRequirements(__instance);
            }
        }

        /// <summary>The piece table's category of that label, added after the game's own when new.</summary>
        private static Piece.PieceCategory CategoryOf(PieceTable table, string label)
        {
            int index = table.m_categoryLabels.IndexOf(label);
            if (index >= 0) return table.m_categories[index];
            var category = (Piece.PieceCategory)table.m_categories.Where(c => c != Piece.PieceCategory.All).Select(c => (int)c + 1)
                .Append((int)Piece.PieceCategory.Max).Max();
            table.m_categories.Add(category);
            table.m_categoryLabels.Add(label);
            return category;
        }

        /// <summary>
        /// Entries in the plugin's config file for the requirement (item, amount, recover), bound as
        /// the plugin adds it and applied to the piece when they change.
        /// </summary>
        internal void BindRequirementConfig(int index)
        {
            ConfigFile config = Chainloader.ManagerObject.GetComponents<BaseUnityPlugin>().First(p => p.GetType().Assembly == typeof(BuildPiece).Assembly).Config;
            (string itemName, int amount, bool recover) = RequiredItems.Requirements[index];
            string key = $"Requirement {index + 1} ";
            (ConfigEntry<string> item, ConfigEntry<int> amount, ConfigEntry<bool> recover) entries = (config.Bind(Prefab.name, key + "Item", itemName, $"Prefab name of the item required to build {Prefab.name}."),
                config.Bind(Prefab.name, key + "Amount", amount, "Amount of that item the piece costs."),
                config.Bind(Prefab.name, key + "Recover", recover, "Whether that item is given back when the piece is deconstructed."));
            _requirementConfigs.Add(entries);
            entries.item.SettingChanged += ApplyRequirements;
            entries.amount.SettingChanged += ApplyRequirements;
            entries.recover.SettingChanged += ApplyRequirements;
        }

        private void ApplyRequirements(object? sender, EventArgs e)
        {
            if (ObjectDB.instance != null) ApplyRequirements(ObjectDB.instance);
        }

        /// <summary>The piece's requirements, from its config entries when it has them, after the custom resource fallback.</summary>
        private void ApplyRequirements(ObjectDB db)
        {
            IEnumerable<(string itemName, int amount, bool recover)> requirements = _requirementConfigs.Count > 0
                ? _requirementConfigs.Select(c => (c.item.Value, c.amount.Value, c.recover.Value)) : RequiredItems.Requirements;
            // Each item name goes through the plugin's RecipeResourceFallback before its prefab is
            // looked up, which the library does not do, and names that still find no ItemDrop are
            // left out of the piece's cost.
            Prefab.GetComponent<Piece>()!.m_resources = requirements
                .Select(r => (item: db.GetItemPrefab(RecipeResourceFallback.Resolve(r.itemName, db))?.GetComponent<ItemDrop>(), r.amount, r.recover))
                .Where(r => r.item != null)
                .Select(r => new Piece.Requirement { m_resItem = r.item!, m_amount = r.amount, m_recover = r.recover }).ToArray();
        }
    }

    public static class MaterialReplacer
    {
        public enum ShaderType { PieceShader, VegetationShader, RockShader, RugShader, GrassShader, CustomCreature, UseUnityShader }

        private static readonly Dictionary<GameObject, ShaderType> ObjectsForShaderSwap = new();

        static MaterialReplacer()
        {
            var harmony = new Harmony("org.bepinex.helpers.PieceManager");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(MaterialReplacer), nameof(SwapShaders))));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(MaterialReplacer), nameof(SwapShaders))));
        }

        public static void RegisterGameObjectForShaderSwap(GameObject go, ShaderType type) => ObjectsForShaderSwap[go] = type;

        /// <summary>Gives each registered object's materials the game's shader that its ShaderType names.</summary>
        private static void SwapShaders()
        {
            foreach (KeyValuePair<GameObject, ShaderType> entry in ObjectsForShaderSwap)
                foreach (Renderer renderer in entry.Key.GetComponentsInChildren<Renderer>(true))
                    foreach (Material material in renderer.sharedMaterials)
                        if (material != null) material.shader = Shader.Find(ShaderName(entry.Value, material));
        }

        /// <summary>The game's shader for the type; UseUnityShader keeps the material's own shader, taken from the game.</summary>
        private static string ShaderName(ShaderType type, Material material) => type switch
        {
            ShaderType.PieceShader => "Custom/Piece",
            ShaderType.VegetationShader => "Custom/Vegetation",
            ShaderType.RockShader => "Custom/StaticRock",
            ShaderType.RugShader => "Custom/Rug",
            ShaderType.GrassShader => "Custom/Grass",
            ShaderType.CustomCreature => "Custom/Creature",
            _ => material.shader?.name ?? "Standard"
        };
    }
}

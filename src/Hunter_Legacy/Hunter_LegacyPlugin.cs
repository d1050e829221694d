/*
 * Registers a BepInEx plugin that, at startup, sets up server-synced configuration, loads one
 * asset bundle and uses it to declare effect prefabs, build pieces and a large set of craftable
 * items with their recipes and upgrade costs. Awake does all of this in a fixed order: first
 * config entries and the flags copied from them, then the helper systems, then prefabs, pieces and
 * items, and last texture finishing, Harmony patching and the config file watcher. Static members
 * such as the logger, the sprite table and EnableGeneratedConfigs are shared with other classes of
 * the mod. When the extended inventory plugin is present, a quiver slot is requested, and the two
 * quiver helpers near the end decide what that slot holds and accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using ServerSync;
using BepInEx.Logging;
using Distant_Origins.Shared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hunter_Legacy;

/// <summary>
/// BepInEx reads these three constants to identify the plugin. ModGUID also names the config file,
/// the Harmony instance and the ConfigSync channel below, so changing it would point all three at
/// new names and start from a fresh .cfg file.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
[BepInIncompatibility("blacks7ar.BowPlugin")]
public class Hunter_LegacyPlugin : BaseUnityPlugin
{
    internal const string ModName = "Hunter_Legacy";
    /// <summary>
    /// This string is reported to BepInEx and is also given to ConfigSync as both CurrentVersion
    /// and MinimumRequiredVersion. Raising it here therefore also raises the minimum version that
    /// ServerSync requires during its version check.
    /// </summary>
    internal const string ModVersion = "1.1.13";
    internal const string Author = "Solrirex";
    /// <summary>
    /// Built from the author constant, a dot and ModName. The same string is the plugin GUID, the
    /// Harmony id and the ConfigSync name, and with ".cfg" appended it becomes the config file
    /// name.
    /// </summary>
    private const string ModGUID = Author + "." + ModName;
    private static string ConfigFileName = ModGUID + ".cfg";
    /// <summary>
    /// Full path of the config file, joined with the platform's directory separator.
    /// ReadConfigValues checks this exact path before it reloads; it does not check the path
    /// reported by the watcher event.
    /// </summary>
    private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;
    internal static string ConnectionError = "";
    /// <summary>
    /// A single Harmony instance keyed by ModGUID. PatchAll at the end of Awake uses it to apply
    /// every patch class found in this assembly.
    /// </summary>
    private readonly Harmony _harmony = new(ModGUID);

    /// <summary>
    /// Created once, when the class is first used, and named after ModName. Log lines from every
    /// class that writes through this field share that source label in the BepInEx log.
    /// </summary>
    public static readonly ManualLogSource Hunter_LegacyLogger =
        BepInEx.Logging.Logger.CreateLogSource(ModName);

    /// <summary>
    /// Filled in Awake from every Sprite in the bundle and keyed by asset name. The
    /// case-insensitive comparer makes "Icon" and "icon" the same key, so a later sprite with such
    /// a name replaces the earlier one instead of sitting beside it.
    /// </summary>
    public static readonly Dictionary<string, Sprite> Sprites = new(StringComparer.OrdinalIgnoreCase);
    public static AssetBundle MainAssetBundle = null!;

    /// <summary>
    /// A copy of the "Enable Generated Configs" entry, taken once in Awake. It is read only at
    /// startup, which is why the entry text asks for a restart: editing the file later changes the
    /// ConfigEntry but not this field.
    /// </summary>
    internal static bool EnableGeneratedConfigs = false;

    /// <summary>
    /// Bound directly with Config.Bind rather than through config(), so ConfigSync never sees it.
    /// Each machine keeps its own value, and its description gets no sync suffix.
    /// </summary>
    private ConfigEntry<Toggle> _enableGeneratedConfigs = null!;
    // Held so that the config file watcher is not collected, which would end the live reload.
    private FileSystemWatcher _watcher = null!;
    /// <summary>
    /// Also bound outside ConfigSync, so it is a per-machine setting. Awake copies its value into
    /// RecipeResourceFallback once, before any item recipe below is declared.
    /// </summary>
    private ConfigEntry<Toggle> _useCustomResources = null!;

    /// <summary>
    /// The ServerSync hub for every entry created through config(). DisplayName is the mod name,
    /// and CurrentVersion and MinimumRequiredVersion are both set to ModVersion.
    /// </summary>
    private static readonly ConfigSync ConfigSync = new ConfigSync(ModGUID)
        { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

    /// <summary>
    /// Created through config(), so it is synced and carries the " [Synced with Server]" suffix.
    /// Awake then makes it the locking entry of ConfigSync.
    /// </summary>
    private static ConfigEntry<Toggle> _serverConfigLocked = null!;

    private static ConfigEntry<Toggle> _recipeIsActiveConfig = null!;

    /// <summary>
    /// Unity calls Awake once, when the plugin component is created. The order of steps matters
    /// here. Flags that later constructors read are set first. TextureQualitySystem is opened
    /// before the first item and finished after the last one. Harmony patching and the file watcher
    /// start only after every prefab, piece and item has been declared.
    /// </summary>
    public void Awake()
    {
        // Localization is loaded first, ahead of every item and piece constructor that follows in
        // Awake.
        LocalizationManager.Localizer.Load();

        // The default is On. The config() helper binds this entry, appends the sync suffix and
        // adds it to ConfigSync, with synchronizedSetting left at true.
        _serverConfigLocked = config("General", "Lock Configuration", Toggle.On,
            "If on, the configuration is locked and can be changed by server admins only.");
        // Hands this entry to ServerSync as the lock switch. ServerSync reads its value to decide
        // whether the synced entries of this mod are held to the server's values.
        ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

        // Off by default. EnableGeneratedConfigs and BuildPiece.ConfigurationEnabled are both
        // taken from this value during Awake, so a change to it applies only from the next game
        // start.
        _enableGeneratedConfigs = Config.Bind("General", "Enable Generated Configs", Toggle.Off,
            "Enables generated configuration entries for items and build pieces. Disabled by default to reduce game startup time and simplify updates. Enable if you want to customize item or build piece settings. Requires game restart.");

        // On by default. It is bound on the plugin's own ConfigFile, so it is stored in the same
        // .cfg as the synced entries, but the server never pushes its value.
        _useCustomResources = Config.Bind("General", "Use Custom Resources", Toggle.On,
            "Use custom crafting resources when their corresponding mods are installed. When disabled, all supported custom resources are replaced with vanilla alternatives in this mod's recipes. Requires game restart.");
        // A one-time copy of the setting. The test is equality with Toggle.On, so Off, or any
        // other value, makes the static false.
        RecipeResourceFallback.UseCustomResources = _useCustomResources.Value == Toggle.On;

        // Passes this plugin's ConfigFile, so anything OffhandAttack binds on it lives in the same
        // .cfg file and is covered by the Config.Reload that the watcher triggers.
        OffhandAttack.BindConfig(Config);

        // This must run before BuildPiece.ConfigurationEnabled is set below so that build pieces
        // pick up the flag.
        EnableGeneratedConfigs = _enableGeneratedConfigs.Value == Toggle.On;

        // The callback sends every entry the content-disable groups create through config(). Each
        // of those entries is therefore registered with ConfigSync, gets the synced suffix and is
        // governed by the lock entry above. The lambda only forwards its four arguments.
        ContentDisableSystem.RegisterGroups((section, name, defaultValue, description) =>
            config(section, name, defaultValue, description));

        // Loads the bundle named hunter_legacy from the assets folder once. Every Item and
        // BuildPiece constructor below passes the same name and folder. The returned bundle goes
        // to the prefab registrations and to the helper systems, starting with
        // TextureQualitySystem, which also receives the ConfigFile and the logger before any item
        // exists.
        AssetBundle assetBundle = ItemManager.PrefabManager.RegisterAssetBundle("hunter_legacy", "assets");

        //Textures
        TextureQualitySystem.Initialize(assetBundle, Config, Hunter_LegacyLogger);

        // LoadAllAssets returns every Sprite in the bundle in one call. Nothing is filtered by
        // name, so all sprites end up in the table.
        foreach (var sprite in assetBundle.LoadAllAssets<Sprite>())
        {
            // This uses indexer assignment rather than Add, so a duplicate name never throws. The
            // last sprite with a given case-insensitive name is the one kept.
            Sprites[sprite.name] = sprite;
        }

        // Logs the size of the dictionary. That size can be smaller than the number of sprites
        // loaded when names collide case-insensitively: sprites named A, b and B give a count of
        // 2.
        Hunter_LegacyLogger.LogInfo($"Loaded sprites: {Sprites.Count}");

        // This call receives the plugin's BepInEx instance Logger, which is a different
        // ManualLogSource object from the static Hunter_LegacyLogger used everywhere else in
        // Awake.
        CustomSkills.Initialize(assetBundle, Logger);
        // The technique settings are bound, with access to ConfigSync, one line before
        // HunterTechniqueSystem itself is initialized. The system therefore starts after its
        // settings exist.
        HunterTechniqueSystemConfigs.Initialize(Config, ConfigSync);
        HunterTechniqueSystem.Initialize(assetBundle);

        // This is set before the first BuildPiece is constructed, so every piece below
        // sees the flag. Setting it later would leave those pieces unaffected.
        PieceManager.BuildPiece.ConfigurationEnabled = EnableGeneratedConfigs;

        // The custom slot system starts before any item exists. The quiver slot itself is added
        // separately further down when AzuExtendedPlayerInventory is present.
        CustomSlotSystem.Initialize();

        PlayerAnimationSystem.Initialize(assetBundle);

        AttackCancelSystem.Initialize();

        // Prefab Registration
        //VFX
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_reload_start_DO", false);
        // Every effect, sound and projectile prefab in this run is registered by its exact asset
        // name, and each call passes the same false flag. None of them gets a recipe here. The
        // name string is the only link to the bundle asset, so it must match character for
        // character, suffixes included.
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_block_camshake_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_cbdh_charred_hit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_cbdh_charred_summoned_death_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_chainlightning_spread_cbdh_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_crit_cbdh_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_hit_camshake_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_RootAshlands_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_seeker_footstep_cbdh_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_swing_camshake_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_arbalest_fire_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_arrow_hit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_axe_hit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_draw_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_fire_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_build_hammer_metal_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_build_hammer_wood_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_mage_spawn_staff_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_melee_attack_swing_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_twitcher_attack_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_twitcher_death_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_twitcher_hurt_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_twitcher_idle_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_charred_twitcher_summoned_alert_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_gui_craftitem_forge_end_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_gui_craftitem_forge_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_gui_repairitem_forge_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_metal_blocked_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_reload_start_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_sledge_swing_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_sword_hit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_tree_hit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_unarmed_hit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_unarmed_swing_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_weapons_blood_enable_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_weapons_lightning_enable_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_weapons_nature_enable_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_weapons_nature_impact_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_weapons_nature_root_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_wood_blocked_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_wood_destroyed_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_arbalest_fire_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_arrowhit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_blocked_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_bow_fire_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_clubhit_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_ExtensionConnection_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_HitSparks_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_Place_workbench_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_SawDust_HL_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_water_surface_cbdh_HL_DO", false);

        //Haz Bows
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_light_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_bow_heavy_buff_empty_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_heavy_buff_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_bow_heavy_blood_buff_empty_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_heavy_blood_buff_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_crossbow_heavy_buff_empty_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_crossbow_heavy_buff_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_heavy_stage_1_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_heavy_stage_2_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_heavy_stage_3_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_heavy_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_secondary_foot_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_bow_secondary_foot_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_secondary_blade_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_secondary_blunt_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_secondary_both_start_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_arrowhit_nocturne_DO", false);
        // These projectile prefabs pair by material with the ammo items declared further down.
        // Every bolt, arrow and pellet item in Awake has a projectile of the same material
        // registered either in this group, in the syringe group or in the slingshot group.
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_flint_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_stone_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_obsidian_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_crystal_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_marble_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_grausten_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_arrow_stone_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_arrow_crystal_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_arrow_marble_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_arrow_grausten_DO", false);

        //Armor set trinket abilities/debuffs
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_frostpeak_harrier_trinket_DO", false);
        // There are three trinket effect prefabs, one for each set that declares a trinket item
        // later: Frostpeak Harrier, Ashen Exile and Demon Hunter.
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_ashen_exile_trinket_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_demon_hunter_trinket_DO", false);

        //Crossbows

        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_demon_hunter_crossbow_blood_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_demon_hunter_crossbow_blood_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_demon_hunter_crossbow_blood_fire_main_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_demon_hunter_crossbow_blood_fire_scream_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_demon_hunter_crossbow_blood_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_dread_crossbow_poison_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_dread_crossbow_poison_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_dread_crossbow_poison_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_dread_crossbow_spirit_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_dread_crossbow_spirit_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_dread_crossbow_spirit_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_dread_crossbow_frost_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_dread_crossbow_frost_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_dread_crossbow_frost_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_demon_hunter_crossbow_lightning_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "chain_demon_hunter_crossbow_lightning_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_demon_hunter_crossbow_lightning_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_demon_hunter_crossbow_lightning_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle,
            "fx_demon_hunter_crossbow_lightning_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle,
            "fx_demon_hunter_crossbow_lightning_hit_secondary_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle,
            "vfx_demon_hunter_crossbow_nature_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle,
            "fx_demon_hunter_crossbow_nature_shield_block_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle,
            "vfx_demon_hunter_crossbow_nature_hit_secondary_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle,
            "sfx_demon_hunter_crossbow_nature_hit_secondary_DO", false);

        //Ahsen Exile Bow
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "aoe_ashen_exile_bow_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_ashen_exile_bow_fire_DO", false);

        //Syringe Bolt
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_bolt_syringe_poison_DO", false);

        //Evolution Bow VFX
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_evo_bow_blood_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_evo_bow_lightning_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_evo_bow_nature_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bow_nocturne_fire_DO", false);

        //Bomb Smoke
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_bomb_smoke_escape_smoke_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_bomb_smoke_escape_glass_break_DO", false);

        //Slingshot
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_slingshot_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_slingshot_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_slingshot_fire_whistle_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_slingshot_draw_DO", false);
        // Four pellet projectiles, stone, obsidian, marble and grausten, which are the same four
        // materials as the PelletX_DO items declared further down.
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_pellet_stone_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_pellet_obsidian_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_pellet_marble_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "projectile_pellet_grausten_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "vfx_pellet_hit_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_pellet_hit_DO", false);

        //Offhand Crossbow
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "fx_offhand_crossbow_fire_DO", false);
        ItemManager.PrefabManager.RegisterPrefab(assetBundle, "sfx_offhand_crossbow_reload_done", false);

        // This is the first of five build pieces. All five are loaded from the same bundle and
        // placed in the "Distant Origins" category. Each one is constructed, given its resource
        // list and handed to the shader swap before the next one is created.
        PieceManager.BuildPiece table =
            new PieceManager.BuildPiece("hunter_legacy", "HunterTable_DO", "assets");
        // The third argument is true on every piece requirement in Awake. In PieceManager, this
        // marks the resource as returned when the piece is deconstructed.
        table.RequiredItems.Add("Bronze", 8, true);
        table.RequiredItems.Add("Wood", 30, true);
        table.RequiredItems.Add("BronzeNails", 40, true);
        table.RequiredItems.Add("LeatherScraps", 4, true);
        // The category is a plain string shared by all five pieces, which keeps them grouped
        // together. A single typo would put that piece into a category of its own.
        table.Category.Set("Distant Origins");
        // This is the only piece that sets a crafting station, so it can be built only near a
        // Forge. The other four pieces never call Crafting.Set, so Awake gives them no station
        // requirement.
        table.Crafting.Set(PieceManager.CraftingTable.Forge);

        // Every piece and item prefab created in Awake goes through
        // RegisterGameObjectForShaderSwap with ShaderType.UseUnityShader right after it is built.
        // A new prefab added without this call would be the only one handled differently.
        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(table.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Costs 6 Bronze, 20 WoodResined_DO, 20 BronzeNails and 6 Feathers. MunitionsBench_DO is
        // the station named, at level 1, by every pellet, bolt and arrow recipe further down.
        PieceManager.BuildPiece munitionsBench =
            new PieceManager.BuildPiece("hunter_legacy", "MunitionsBench_DO", "assets");
        munitionsBench.RequiredItems.Add("Bronze", 6, true);
        munitionsBench.RequiredItems.Add("WoodResined_DO", 20, true);
        munitionsBench.RequiredItems.Add("BronzeNails", 20, true);
        munitionsBench.RequiredItems.Add("Feathers", 6, true);
        munitionsBench.Category.Set("Distant Origins");

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(munitionsBench.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // The three HunterTableExt pieces differ only in their resource lists, which rise from
        // tarred wood and iron, to Yggdrasil wood and silver fittings, to Blackwood and Flametal.
        // Recipes below ask for HunterTable_DO at levels 1 to 6, but Awake itself does not tie any
        // level to one of these pieces.
        PieceManager.BuildPiece hunterExt1_bench =
            new PieceManager.BuildPiece("hunter_legacy", "HunterTableExt1_DO", "assets");
        hunterExt1_bench.RequiredItems.Add("WoodTarred_DO", 12, true);
        hunterExt1_bench.RequiredItems.Add("Iron", 4, true);
        hunterExt1_bench.RequiredItems.Add("LeatherTarred_DO", 6, true);
        hunterExt1_bench.RequiredItems.Add("Barley", 12, true);
        hunterExt1_bench.Category.Set("Distant Origins");

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(hunterExt1_bench.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Among the five pieces, only this one needs LinenThread and FittingsSilver_DO.
        PieceManager.BuildPiece hunterExt2_bench =
            new PieceManager.BuildPiece("hunter_legacy", "HunterTableExt2_DO", "assets");
        hunterExt2_bench.RequiredItems.Add("YggdrasilWood", 6, true);
        hunterExt2_bench.RequiredItems.Add("LeatherSapped_DO", 8, true);
        hunterExt2_bench.RequiredItems.Add("LinenThread", 8, true);
        hunterExt2_bench.RequiredItems.Add("FittingsSilver_DO", 15, true);
        hunterExt2_bench.Category.Set("Distant Origins");

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(hunterExt2_bench.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Among the five pieces, only this one needs FlametalNew and a CelestialFeather.
        PieceManager.BuildPiece hunterExt3_bench =
            new PieceManager.BuildPiece("hunter_legacy", "HunterTableExt3_DO", "assets");
        hunterExt3_bench.RequiredItems.Add("Blackwood", 16, true);
        hunterExt3_bench.RequiredItems.Add("FlametalNew", 2, true);
        hunterExt3_bench.RequiredItems.Add("Wood", 6, true);
        hunterExt3_bench.RequiredItems.Add("CelestialFeather", 1, true);
        hunterExt3_bench.Category.Set("Distant Origins");

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(hunterExt3_bench.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // DrawLever_DO is the first link of both crossbow evolution chains. Both crossbow
        // Blackforest evo cores consume one.
        ItemManager.Item drawLever = new ItemManager.Item("hunter_legacy", "DrawLever_DO", "assets");
        // Crafting.Add takes a station name and the minimum station level, here HunterTable_DO at
        // level 1. One lever costs 4 Bronze, 10 FittingsBronze_DO and 2 LeatherResined_DO. Each
        // crossbow Blackforest core consumes one lever, so starting both crossbow lines takes two
        // levers: 8 Bronze, 20 fittings and 4 resined leather.
        drawLever.Crafting.Add("HunterTable_DO", 1);
        drawLever.RequiredItems.Add("Bronze", 4);
        drawLever.RequiredItems.Add("FittingsBronze_DO", 10);
        drawLever.RequiredItems.Add("LeatherResined_DO", 2);
        drawLever.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(drawLever.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // EternalBowstring_DO is the first link of the bow evolution chain, consumed by
        // BowEvoCoreBlackforest_DO.
        ItemManager.Item eternalBowstring = new ItemManager.Item("hunter_legacy", "EternalBowstring_DO", "assets");
        // One bowstring costs 10 CoarseThread_DO, 3 LeatherResined_DO and one AncientSeed.
        // CoarseThread is made two at a time below, so the 10 threads take five thread crafts: 5
        // Thistle, 10 Dandelion and 10 Resin.
        eternalBowstring.Crafting.Add("HunterTable_DO", 1);
        eternalBowstring.RequiredItems.Add("CoarseThread_DO", 10);
        eternalBowstring.RequiredItems.Add("LeatherResined_DO", 3);
        eternalBowstring.RequiredItems.Add("AncientSeed", 1);
        eternalBowstring.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(eternalBowstring.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        //Upgrades/Synthesis

        ItemManager.Item synthCoarseThread = new ItemManager.Item("hunter_legacy", "CoarseThread_DO", "assets");
        // Each synthesis recipe in this group is listed at two stations, HunterTable_DO and
        // ArtisanWorkshop_DO, both at level 1. Either station can make these materials.
        synthCoarseThread.Crafting.Add("HunterTable_DO", 1);
        synthCoarseThread.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthCoarseThread.RequiredItems.Add("Thistle", 1);
        synthCoarseThread.RequiredItems.Add("Dandelion", 2);
        synthCoarseThread.RequiredItems.Add("Resin", 2);
        // CraftAmount 2 means one craft turns 1 Thistle, 2 Dandelion and 2 Resin into two threads.
        // Each thread therefore costs half of those inputs.
        synthCoarseThread.CraftAmount = 2;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthCoarseThread.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // One DeerHide and 3 Resin give two resined leathers. This leather recurs in the
        // Blackforest-tier recipes. For example, a Forest Sentinel chest needs 8, which is four
        // crafts, or 4 DeerHide and 12 Resin.
        ItemManager.Item synthLeatherResined = new ItemManager.Item("hunter_legacy", "LeatherResined_DO", "assets");
        synthLeatherResined.Crafting.Add("HunterTable_DO", 1);
        synthLeatherResined.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthLeatherResined.RequiredItems.Add("DeerHide", 1);
        synthLeatherResined.RequiredItems.Add("Resin", 3);
        synthLeatherResined.CraftAmount = 2;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthLeatherResined.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // The greased, frosted, tarred and sapped leathers all follow one shape: a single hide
        // plus a biome material yields two leathers. Sap is the only case that takes two of its
        // biome material.
        ItemManager.Item synthLeatherGreased = new ItemManager.Item("hunter_legacy", "LeatherGreased_DO", "assets");
        synthLeatherGreased.Crafting.Add("HunterTable_DO", 1);
        synthLeatherGreased.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthLeatherGreased.RequiredItems.Add("TrollHide", 1);
        synthLeatherGreased.RequiredItems.Add("RawMeat", 1);
        synthLeatherGreased.CraftAmount = 2;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthLeatherGreased.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item synthLeatherFrosted = new ItemManager.Item("hunter_legacy", "LeatherFrosted_DO", "assets");
        synthLeatherFrosted.Crafting.Add("HunterTable_DO", 1);
        synthLeatherFrosted.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthLeatherFrosted.RequiredItems.Add("WolfPelt", 1);
        synthLeatherFrosted.RequiredItems.Add("FreezeGland", 1);
        synthLeatherFrosted.CraftAmount = 2;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthLeatherFrosted.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item synthLeatherTarred = new ItemManager.Item("hunter_legacy", "LeatherTarred_DO", "assets");
        synthLeatherTarred.Crafting.Add("HunterTable_DO", 1);
        synthLeatherTarred.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthLeatherTarred.RequiredItems.Add("LoxPelt", 1);
        synthLeatherTarred.RequiredItems.Add("Tar", 1);
        synthLeatherTarred.CraftAmount = 2;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthLeatherTarred.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item synthLeatherSapped = new ItemManager.Item("hunter_legacy", "LeatherSapped_DO", "assets");
        synthLeatherSapped.Crafting.Add("HunterTable_DO", 1);
        synthLeatherSapped.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthLeatherSapped.RequiredItems.Add("ScaleHide", 1);
        synthLeatherSapped.RequiredItems.Add("Sap", 2);
        synthLeatherSapped.CraftAmount = 2;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthLeatherSapped.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item synthLeatherCharred = new ItemManager.Item("hunter_legacy", "LeatherCharred_DO", "assets");
        synthLeatherCharred.Crafting.Add("HunterTable_DO", 1);
        synthLeatherCharred.Crafting.Add("ArtisanWorkshop_DO", 1);
        synthLeatherCharred.RequiredItems.Add("AskHide", 4);
        synthLeatherCharred.RequiredItems.Add("CharcoalResin", 1);
        // Charred leather breaks that pattern. 4 AskHide and one CharcoalResin give 4 leathers, so
        // each leather costs a whole hide rather than half of one. The 12 LeatherCharred_DO of a
        // Demon Hunter chest take three crafts: 12 AskHide and 3 CharcoalResin.
        synthLeatherCharred.CraftAmount = 4;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(synthLeatherCharred.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // The two gemstones are created with no recipe and no station. They exist here only as
        // items, and they are consumed by the Dread Renegade Ashlands evo crossbows.
        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
            new ItemManager.Item("hunter_legacy", "GemstoneCelestine_DO", "assets").Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);
        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(
            new ItemManager.Item("hunter_legacy", "GemstoneCryolite_DO", "assets").Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // This is the only weapon in Awake crafted at the vanilla Workbench instead of
        // HunterTable_DO. PelletStone_DO is also listed at the Workbench, so this slingshot and
        // its stone ammo can both be crafted before any of the five build pieces exists.
        ItemManager.Item slingshot_primitive = new ItemManager.Item("hunter_legacy", "SlingshotMeadows_DO", "assets");
        slingshot_primitive.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
        slingshot_primitive.RequiredItems.Add("Wood", 8);
        slingshot_primitive.RequiredItems.Add("LeatherScraps", 4);
        // RequiredUpgradeItems holds the cost of raising the item's quality and is kept separate
        // from the crafting cost above. Here an upgrade takes 3 Wood and 1 LeatherScraps, while
        // crafting takes 8 Wood and 4 LeatherScraps.
        slingshot_primitive.RequiredUpgradeItems.Add("Wood", 3);
        slingshot_primitive.RequiredUpgradeItems.Add("LeatherScraps", 1);
        slingshot_primitive.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(slingshot_primitive.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // The slingshots climb through the biome names: Blackforest, Swamp and Plains at
        // HunterTable_DO level 1, and Ashlands at level 3. Each upgrade list names only materials
        // from the same slingshot's crafting list, in smaller amounts.
        ItemManager.Item slingshot_intermediate =
            new ItemManager.Item("hunter_legacy", "SlingshotBlackforest_DO", "assets");
        slingshot_intermediate.Crafting.Add("HunterTable_DO", 1);
        slingshot_intermediate.RequiredItems.Add("RoundLog", 8);
        slingshot_intermediate.RequiredItems.Add("LeatherResined_DO", 4);
        slingshot_intermediate.RequiredUpgradeItems.Add("RoundLog", 4);
        slingshot_intermediate.RequiredUpgradeItems.Add("LeatherResined_DO", 2);
        slingshot_intermediate.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(slingshot_intermediate.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item slingshot_superior = new ItemManager.Item("hunter_legacy", "SlingshotSwamp_DO", "assets");
        slingshot_superior.Crafting.Add("HunterTable_DO", 1);
        slingshot_superior.RequiredItems.Add("ElderBark", 9);
        slingshot_superior.RequiredItems.Add("LeatherGreased_DO", 6);
        slingshot_superior.RequiredUpgradeItems.Add("ElderBark", 3);
        slingshot_superior.RequiredUpgradeItems.Add("LeatherGreased_DO", 2);
        slingshot_superior.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(slingshot_superior.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item slingshot_advanced = new ItemManager.Item("hunter_legacy", "SlingshotPlains_DO", "assets");
        slingshot_advanced.Crafting.Add("HunterTable_DO", 1);
        slingshot_advanced.RequiredItems.Add("BlackMetal", 15);
        slingshot_advanced.RequiredItems.Add("LeatherTarred_DO", 6);
        slingshot_advanced.RequiredUpgradeItems.Add("BlackMetal", 5);
        slingshot_advanced.RequiredUpgradeItems.Add("LeatherTarred_DO", 2);
        slingshot_advanced.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(slingshot_advanced.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item slingshot_expert =
            new ItemManager.Item("hunter_legacy", "SlingshotAshlands_DO", "assets");
        // Station level 3 is the only step above level 1 in the slingshot line. This is also the
        // only slingshot whose upgrade list repeats all three of its crafting materials.
        slingshot_expert.Crafting.Add("HunterTable_DO", 3);
        slingshot_expert.RequiredItems.Add("FlametalNew", 10);
        slingshot_expert.RequiredItems.Add("Silver", 15);
        slingshot_expert.RequiredItems.Add("LeatherCharred_DO", 4);
        slingshot_expert.RequiredUpgradeItems.Add("FlametalNew", 4);
        slingshot_expert.RequiredUpgradeItems.Add("Silver", 5);
        slingshot_expert.RequiredUpgradeItems.Add("LeatherCharred_DO", 2);
        slingshot_expert.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(slingshot_expert.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The four offhand crossbows use station levels 1, 1, 2 and 3 in the order declared. Each
        // needs one metal, one synthesized leather, one fittings item and one wood. Each upgrade
        // asks for only the metal and the leather.
        ItemManager.Item crossbow_kickback =
            new ItemManager.Item("hunter_legacy", "OffhandCrossbowBlackforest_DO", "assets");
        crossbow_kickback.Crafting.Add("HunterTable_DO", 1);
        crossbow_kickback.RequiredItems.Add("Bronze", 8);
        crossbow_kickback.RequiredItems.Add("LeatherResined_DO", 6);
        crossbow_kickback.RequiredItems.Add("FittingsBronze_DO", 10);
        crossbow_kickback.RequiredItems.Add("WoodResined_DO", 8);
        crossbow_kickback.RequiredUpgradeItems.Add("Bronze", 4);
        crossbow_kickback.RequiredUpgradeItems.Add("LeatherResined_DO", 2);
        crossbow_kickback.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_kickback.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        ItemManager.Item crossbow_hammer = new ItemManager.Item("hunter_legacy", "OffhandCrossbowMountain_DO", "assets");
        crossbow_hammer.Crafting.Add("HunterTable_DO", 1);
        crossbow_hammer.RequiredItems.Add("Silver", 10);
        crossbow_hammer.RequiredItems.Add("LeatherFrosted_DO", 6);
        crossbow_hammer.RequiredItems.Add("FittingsSilver_DO", 15);
        crossbow_hammer.RequiredItems.Add("WoodResined_DO", 10);
        crossbow_hammer.RequiredUpgradeItems.Add("Silver", 5);
        crossbow_hammer.RequiredUpgradeItems.Add("LeatherFrosted_DO", 3);
        crossbow_hammer.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_hammer.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        ItemManager.Item crossbow_coilspring =
            new ItemManager.Item("hunter_legacy", "OffhandCrossbowMistlands_DO", "assets");
        crossbow_coilspring.Crafting.Add("HunterTable_DO", 2);
        crossbow_coilspring.RequiredItems.Add("Iron", 16);
        crossbow_coilspring.RequiredItems.Add("LeatherSapped_DO", 10);
        crossbow_coilspring.RequiredItems.Add("FittingsBronze_DO", 25);
        crossbow_coilspring.RequiredItems.Add("YggdrasilWood", 14);
        crossbow_coilspring.RequiredUpgradeItems.Add("Iron", 6);
        crossbow_coilspring.RequiredUpgradeItems.Add("LeatherSapped_DO", 4);
        crossbow_coilspring.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_coilspring.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        ItemManager.Item crossbow_autocock =
            new ItemManager.Item("hunter_legacy", "OffhandCrossbowAshlands_DO", "assets");
        crossbow_autocock.Crafting.Add("HunterTable_DO", 3);
        crossbow_autocock.RequiredItems.Add("FlametalNew", 12);
        crossbow_autocock.RequiredItems.Add("LeatherCharred_DO", 6);
        crossbow_autocock.RequiredItems.Add("FittingsFlametal_DO", 20);
        crossbow_autocock.RequiredItems.Add("Blackwood", 20);
        crossbow_autocock.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_autocock.RequiredUpgradeItems.Add("LeatherCharred_DO", 2);
        crossbow_autocock.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_autocock.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Stone pellets are listed at two stations, the vanilla Workbench and MunitionsBench_DO,
        // both at level 1. The other three pellet types and every bolt and arrow are listed at the
        // munitions bench only.
        ItemManager.Item pelletStone = new ItemManager.Item("hunter_legacy", "PelletStone_DO", "assets");
        pelletStone.Crafting.Add(ItemManager.CraftingTable.Workbench, 1);
        pelletStone.Crafting.Add("MunitionsBench_DO", 1);
        pelletStone.RequiredItems.Add("Stone", 4);
        // Every ammo recipe in Awake yields 20 per craft. Here 4 Stone make 20 pellets, or 0.2
        // Stone per pellet. Obsidian and marble pellets take 2 of their material per 20, and
        // grausten pellets take 6.
        pelletStone.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(pelletStone.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item pelletObsidian = new ItemManager.Item("hunter_legacy", "PelletObsidian_DO", "assets");
        pelletObsidian.Crafting.Add("MunitionsBench_DO", 1);
        pelletObsidian.RequiredItems.Add("Obsidian", 2);
        pelletObsidian.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(pelletObsidian.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item pelletMarble = new ItemManager.Item("hunter_legacy", "PelletMarble_DO", "assets");
        pelletMarble.Crafting.Add("MunitionsBench_DO", 1);
        pelletMarble.RequiredItems.Add("BlackMarble", 2);
        pelletMarble.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(pelletMarble.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item pelletGrausten = new ItemManager.Item("hunter_legacy", "PelletGrausten_DO", "assets");
        pelletGrausten.Crafting.Add("MunitionsBench_DO", 1);
        pelletGrausten.RequiredItems.Add("Grausten", 6);
        pelletGrausten.CraftAmount = 20;
        
        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(pelletGrausten.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Each standard bolt costs 8 Wood and 2 Feathers plus a head material, for 20 bolts. For
        // example, 100 flint bolts take five crafts: 10 Flint, 40 Wood and 10 Feathers.
        ItemManager.Item bolt_flint = new ItemManager.Item("hunter_legacy", "BoltFlint_DO", "assets");
        bolt_flint.Crafting.Add("MunitionsBench_DO", 1);
        bolt_flint.RequiredItems.Add("Flint", 2);
        bolt_flint.RequiredItems.Add("Wood", 8);
        bolt_flint.RequiredItems.Add("Feathers", 2);
        bolt_flint.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bolt_flint.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bolt_stone = new ItemManager.Item("hunter_legacy", "BoltStone_DO", "assets");
        bolt_stone.Crafting.Add("MunitionsBench_DO", 1);
        bolt_stone.RequiredItems.Add("Stone", 4);
        bolt_stone.RequiredItems.Add("Wood", 8);
        bolt_stone.RequiredItems.Add("Feathers", 2);
        bolt_stone.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bolt_stone.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bolt_obsidian = new ItemManager.Item("hunter_legacy", "BoltObsidian_DO", "assets");
        bolt_obsidian.Crafting.Add("MunitionsBench_DO", 1);
        bolt_obsidian.RequiredItems.Add("Obsidian", 4);
        bolt_obsidian.RequiredItems.Add("Wood", 8);
        bolt_obsidian.RequiredItems.Add("Feathers", 2);
        bolt_obsidian.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bolt_obsidian.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bolt_crystal = new ItemManager.Item("hunter_legacy", "BoltCrystal_DO", "assets");
        bolt_crystal.Crafting.Add("MunitionsBench_DO", 1);
        bolt_crystal.RequiredItems.Add("Crystal", 2);
        bolt_crystal.RequiredItems.Add("Wood", 8);
        bolt_crystal.RequiredItems.Add("Feathers", 2);
        bolt_crystal.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bolt_crystal.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bolt_marble = new ItemManager.Item("hunter_legacy", "BoltMarble_DO", "assets");
        bolt_marble.Crafting.Add("MunitionsBench_DO", 1);
        bolt_marble.RequiredItems.Add("BlackMarble", 2);
        bolt_marble.RequiredItems.Add("Wood", 8);
        bolt_marble.RequiredItems.Add("Feathers", 2);
        bolt_marble.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bolt_marble.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        ItemManager.Item bolt_grausten = new ItemManager.Item("hunter_legacy", "BoltGrausten_DO", "assets");
        bolt_grausten.Crafting.Add("MunitionsBench_DO", 1);
        bolt_grausten.RequiredItems.Add("Grausten", 6);
        bolt_grausten.RequiredItems.Add("Wood", 8);
        bolt_grausten.RequiredItems.Add("Feathers", 2);
        bolt_grausten.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bolt_grausten.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // The syringe bolt differs from the other bolts: it needs no Wood, only 3 Ooze, 1
        // BlackMetal and 2 Feathers for 20 bolts. Its projectile was registered earlier as
        // projectile_bolt_syringe_poison_DO.
        ItemManager.Item boltSyringePoison = new ItemManager.Item("hunter_legacy", "BoltSyringePoison_DO", "assets");
        boltSyringePoison.Crafting.Add("MunitionsBench_DO", 1);
        boltSyringePoison.RequiredItems.Add("Ooze", 3);
        boltSyringePoison.RequiredItems.Add("BlackMetal", 1);
        boltSyringePoison.RequiredItems.Add("Feathers", 2);
        boltSyringePoison.CraftAmount = 20;


        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(boltSyringePoison.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Arrows use the same shape as bolts, 8 Wood and 2 Feathers per 20. The head amount
        // matches the bolt of the same material: 4 Stone, 2 Crystal, 2 BlackMarble or 6 Grausten.
        ItemManager.Item arrow_stone = new ItemManager.Item("hunter_legacy", "ArrowStone_DO", "assets");
        arrow_stone.Crafting.Add("MunitionsBench_DO", 1);
        arrow_stone.RequiredItems.Add("Stone", 4);
        arrow_stone.RequiredItems.Add("Wood", 8);
        arrow_stone.RequiredItems.Add("Feathers", 2);
        arrow_stone.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(arrow_stone.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item arrow_crystal = new ItemManager.Item("hunter_legacy", "ArrowCrystal_DO", "assets");
        arrow_crystal.Crafting.Add("MunitionsBench_DO", 1);
        arrow_crystal.RequiredItems.Add("Crystal", 2);
        arrow_crystal.RequiredItems.Add("Wood", 8);
        arrow_crystal.RequiredItems.Add("Feathers", 2);
        arrow_crystal.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(arrow_crystal.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item arrow_marble = new ItemManager.Item("hunter_legacy", "ArrowMarble_DO", "assets");
        arrow_marble.Crafting.Add("MunitionsBench_DO", 1);
        arrow_marble.RequiredItems.Add("BlackMarble", 2);
        arrow_marble.RequiredItems.Add("Wood", 8);
        arrow_marble.RequiredItems.Add("Feathers", 2);
        arrow_marble.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(arrow_marble.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item arrow_grausten = new ItemManager.Item("hunter_legacy", "ArrowGrausten_DO", "assets");
        arrow_grausten.Crafting.Add("MunitionsBench_DO", 1);
        arrow_grausten.RequiredItems.Add("Grausten", 6);
        arrow_grausten.RequiredItems.Add("Wood", 8);
        arrow_grausten.RequiredItems.Add("Feathers", 2);
        arrow_grausten.CraftAmount = 20;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(arrow_grausten.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The armor sets start here. Each set is a run of items that share a name stem. In the
        // Forest Sentinel set, chest, legs, helmet and cape are made at HunterTable_DO level 1,
        // and the belt and quiver at level 2.
        ItemManager.Item armor_forestsentinel_chest =
            new ItemManager.Item("hunter_legacy", "ArmorForestSentinelChest_DO", "assets");
        armor_forestsentinel_chest.Crafting.Add("HunterTable_DO", 1);
        armor_forestsentinel_chest.RequiredItems.Add("LeatherResined_DO", 8);
        armor_forestsentinel_chest.RequiredItems.Add("FittingsBronze_DO", 10);
        armor_forestsentinel_chest.RequiredItems.Add("CoarseThread_DO", 4);
        armor_forestsentinel_chest.RequiredUpgradeItems.Add("LeatherResined_DO", 4);
        armor_forestsentinel_chest.RequiredUpgradeItems.Add("FittingsBronze_DO", 5);
        armor_forestsentinel_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_forestsentinel_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_forestsentinel_legs =
            new ItemManager.Item("hunter_legacy", "ArmorForestSentinelLegs_DO", "assets");
        armor_forestsentinel_legs.Crafting.Add("HunterTable_DO", 1);
        armor_forestsentinel_legs.RequiredItems.Add("LeatherResined_DO", 8);
        armor_forestsentinel_legs.RequiredItems.Add("FittingsBronze_DO", 10);
        armor_forestsentinel_legs.RequiredItems.Add("CoarseThread_DO", 4);
        armor_forestsentinel_legs.RequiredUpgradeItems.Add("LeatherResined_DO", 4);
        armor_forestsentinel_legs.RequiredUpgradeItems.Add("FittingsBronze_DO", 5);
        armor_forestsentinel_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_forestsentinel_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_forestsentinel_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorForestSentinelHelmet_DO", "assets");
        armor_forestsentinel_helmet.Crafting.Add("HunterTable_DO", 1);
        armor_forestsentinel_helmet.RequiredItems.Add("LeatherResined_DO", 6);
        armor_forestsentinel_helmet.RequiredItems.Add("FittingsBronze_DO", 5);
        armor_forestsentinel_helmet.RequiredItems.Add("CoarseThread_DO", 2);
        armor_forestsentinel_helmet.RequiredItems.Add("Feathers", 1);
        armor_forestsentinel_helmet.RequiredUpgradeItems.Add("LeatherResined_DO", 4);
        armor_forestsentinel_helmet.RequiredUpgradeItems.Add("FittingsBronze_DO", 2);
        armor_forestsentinel_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_forestsentinel_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_forestsentinel_cape =
            new ItemManager.Item("hunter_legacy", "ArmorForestSentinelCape_DO", "assets");
        armor_forestsentinel_cape.Crafting.Add("HunterTable_DO", 1);
        armor_forestsentinel_cape.RequiredItems.Add("CoarseThread_DO", 8);
        armor_forestsentinel_cape.RequiredItems.Add("FittingsBronze_DO", 10);
        armor_forestsentinel_cape.RequiredItems.Add("LeatherResined_DO", 2);
        armor_forestsentinel_cape.RequiredItems.Add("AncientSeed", 2);
        armor_forestsentinel_cape.RequiredUpgradeItems.Add("CoarseThread_DO", 3);
        armor_forestsentinel_cape.RequiredUpgradeItems.Add("FittingsBronze_DO", 5);
        armor_forestsentinel_cape.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_forestsentinel_cape.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_forestsentinel_belt =
            new ItemManager.Item("hunter_legacy", "ArmorForestSentinelBelt_DO", "assets");
        // The belt has no RequiredUpgradeItems, and neither do any quiver, trinket or the Sapphire
        // Falcon utility item. In Awake, upgrade costs are given only to chests, legs, helmets,
        // capes and the Grave Mercenary bag.
        armor_forestsentinel_belt.Crafting.Add("HunterTable_DO", 2);
        armor_forestsentinel_belt.RequiredItems.Add("LeatherResined_DO", 10);
        armor_forestsentinel_belt.RequiredItems.Add("LeatherGreased_DO", 8);
        armor_forestsentinel_belt.RequiredItems.Add("FittingsBronze_DO", 30);
        armor_forestsentinel_belt.RequiredItems.Add("TrophyGreydwarfShaman", 1);
        armor_forestsentinel_belt.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_forestsentinel_belt.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // The prefab name written here must also appear in IsQuiverItem at the bottom of the
        // class. That method recognizes quivers only by this exact name, so a renamed or new
        // quiver missing from it would fail both quiver checks.
        ItemManager.Item armor_forestsentinel_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorForestSentinelQuiver_DO", "assets");
        armor_forestsentinel_quiver.Crafting.Add("HunterTable_DO", 2);
        armor_forestsentinel_quiver.RequiredItems.Add("LeatherResined_DO", 8);
        armor_forestsentinel_quiver.RequiredItems.Add("FittingsBronze_DO", 10);
        armor_forestsentinel_quiver.RequiredItems.Add("CoarseThread_DO", 3);
        armor_forestsentinel_quiver.RequiredItems.Add("WoodResined_DO", 6);
        armor_forestsentinel_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_forestsentinel_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // In the Frostpeak Harrier set, chest, legs and helmet are made at level 1, and the quiver
        // and trinket at level 3. Every piece needs FittingsSilver_DO except the trinket, which
        // takes wolf parts and a TrophyCultist instead.
        ItemManager.Item armor_frostpeakharrier_chest =
            new ItemManager.Item("hunter_legacy", "ArmorFrostpeakHarrierChest_DO", "assets");
        armor_frostpeakharrier_chest.Crafting.Add("HunterTable_DO", 1);
        armor_frostpeakharrier_chest.RequiredItems.Add("WolfPelt", 6);
        armor_frostpeakharrier_chest.RequiredItems.Add("FittingsSilver_DO", 20);
        armor_frostpeakharrier_chest.RequiredItems.Add("CoarseThread_DO", 8);
        armor_frostpeakharrier_chest.RequiredItems.Add("LeatherFrosted_DO", 4);
        armor_frostpeakharrier_chest.RequiredUpgradeItems.Add("WolfPelt", 2);
        armor_frostpeakharrier_chest.RequiredUpgradeItems.Add("FittingsSilver_DO", 10);
        armor_frostpeakharrier_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_frostpeakharrier_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_frostpeakharrier_legs =
            new ItemManager.Item("hunter_legacy", "ArmorFrostpeakHarrierLegs_DO", "assets");
        armor_frostpeakharrier_legs.Crafting.Add("HunterTable_DO", 1);
        armor_frostpeakharrier_legs.RequiredItems.Add("LeatherFrosted_DO", 12);
        armor_frostpeakharrier_legs.RequiredItems.Add("FittingsSilver_DO", 20);
        armor_frostpeakharrier_legs.RequiredItems.Add("CoarseThread_DO", 8);
        armor_frostpeakharrier_legs.RequiredUpgradeItems.Add("LeatherFrosted_DO", 4);
        armor_frostpeakharrier_legs.RequiredUpgradeItems.Add("FittingsSilver_DO", 10);
        armor_frostpeakharrier_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_frostpeakharrier_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_frostpeakharrier_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorFrostpeakHarrierHelmet_DO", "assets");
        armor_frostpeakharrier_helmet.Crafting.Add("HunterTable_DO", 1);
        armor_frostpeakharrier_helmet.RequiredItems.Add("WolfPelt", 4);
        armor_frostpeakharrier_helmet.RequiredItems.Add("FittingsSilver_DO", 20);
        armor_frostpeakharrier_helmet.RequiredItems.Add("CoarseThread_DO", 8);
        armor_frostpeakharrier_helmet.RequiredItems.Add("TrophyWolf", 1);
        armor_frostpeakharrier_helmet.RequiredUpgradeItems.Add("WolfPelt", 2);
        armor_frostpeakharrier_helmet.RequiredUpgradeItems.Add("FittingsSilver_DO", 10);
        armor_frostpeakharrier_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_frostpeakharrier_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_frostpeakharrier_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorFrostpeakHarrierQuiver_DO", "assets");
        armor_frostpeakharrier_quiver.Crafting.Add("HunterTable_DO", 3);
        armor_frostpeakharrier_quiver.RequiredItems.Add("LeatherFrosted_DO", 16);
        armor_frostpeakharrier_quiver.RequiredItems.Add("FittingsSilver_DO", 30);
        armor_frostpeakharrier_quiver.RequiredItems.Add("WolfFang", 5);
        armor_frostpeakharrier_quiver.RequiredItems.Add("WoodResined_DO", 10);
        armor_frostpeakharrier_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_frostpeakharrier_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // This trinket has a matching effect prefab, fx_frostpeak_harrier_trinket_DO, registered
        // in the trinket group near the top of Awake.
        ItemManager.Item armor_frostpeakharrier_trinket =
            new ItemManager.Item("hunter_legacy", "ArmorFrostpeakHarrierTrinket_DO", "assets");
        armor_frostpeakharrier_trinket.Crafting.Add("HunterTable_DO", 3);
        armor_frostpeakharrier_trinket.RequiredItems.Add("CoarseThread_DO", 10);
        armor_frostpeakharrier_trinket.RequiredItems.Add("WolfFang", 9);
        armor_frostpeakharrier_trinket.RequiredItems.Add("WolfClaw", 3);
        armor_frostpeakharrier_trinket.RequiredItems.Add("TrophyCultist", 1);
        armor_frostpeakharrier_trinket.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_frostpeakharrier_trinket.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // Golden Strider pieces are made at level 1, except the quiver at level 4. Coins appear in
        // no other recipe: 100 for this chest and 200 for the quiver. The helmet's upgrade takes
        // LinenThread in place of fittings.
        ItemManager.Item armor_goldenstrider_chest =
            new ItemManager.Item("hunter_legacy", "ArmorGoldenStriderChest_DO", "assets");
        armor_goldenstrider_chest.Crafting.Add("HunterTable_DO", 1);
        armor_goldenstrider_chest.RequiredItems.Add("LeatherTarred_DO", 14);
        armor_goldenstrider_chest.RequiredItems.Add("FittingsBlackmetal_DO", 30);
        armor_goldenstrider_chest.RequiredItems.Add("LinenThread", 10);
        armor_goldenstrider_chest.RequiredItems.Add("Coins", 100);
        armor_goldenstrider_chest.RequiredUpgradeItems.Add("LeatherTarred_DO", 5);
        armor_goldenstrider_chest.RequiredUpgradeItems.Add("FittingsBlackmetal_DO", 15);
        armor_goldenstrider_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_goldenstrider_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_goldenstrider_legs =
            new ItemManager.Item("hunter_legacy", "ArmorGoldenStriderLegs_DO", "assets");
        armor_goldenstrider_legs.Crafting.Add("HunterTable_DO", 1);
        armor_goldenstrider_legs.RequiredItems.Add("LeatherTarred_DO", 8);
        armor_goldenstrider_legs.RequiredItems.Add("FittingsBlackmetal_DO", 30);
        armor_goldenstrider_legs.RequiredItems.Add("LinenThread", 16);
        armor_goldenstrider_legs.RequiredUpgradeItems.Add("LeatherTarred_DO", 3);
        armor_goldenstrider_legs.RequiredUpgradeItems.Add("FittingsBlackmetal_DO", 15);
        armor_goldenstrider_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_goldenstrider_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_goldenstrider_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorGoldenStriderHelmet_DO", "assets");
        armor_goldenstrider_helmet.Crafting.Add("HunterTable_DO", 1);
        armor_goldenstrider_helmet.RequiredItems.Add("LeatherTarred_DO", 8);
        armor_goldenstrider_helmet.RequiredItems.Add("FittingsBlackmetal_DO", 10);
        armor_goldenstrider_helmet.RequiredItems.Add("LinenThread", 9);
        armor_goldenstrider_helmet.RequiredUpgradeItems.Add("LeatherTarred_DO", 3);
        armor_goldenstrider_helmet.RequiredUpgradeItems.Add("LinenThread", 3);
        armor_goldenstrider_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_goldenstrider_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_goldenstrider_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorGoldenStriderQuiver_DO", "assets");
        armor_goldenstrider_quiver.Crafting.Add("HunterTable_DO", 4);
        armor_goldenstrider_quiver.RequiredItems.Add("LeatherTarred_DO", 14);
        armor_goldenstrider_quiver.RequiredItems.Add("LinenThread", 12);
        armor_goldenstrider_quiver.RequiredItems.Add("Coins", 200);
        armor_goldenstrider_quiver.RequiredItems.Add("WoodTarred_DO", 8);
        armor_goldenstrider_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_goldenstrider_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // In the Sapphire Falcon set, chest, legs and helmet are made at level 2, and the quiver
        // and utility item at level 5. The helmet uses only Bronze and Carapace, with no leather,
        // and its upgrade list keeps both.
        ItemManager.Item armor_sapphirefalcon_chest =
            new ItemManager.Item("hunter_legacy", "ArmorSapphireFalconChest_DO", "assets");
        armor_sapphirefalcon_chest.Crafting.Add("HunterTable_DO", 2);
        armor_sapphirefalcon_chest.RequiredItems.Add("Bronze", 12);
        armor_sapphirefalcon_chest.RequiredItems.Add("LeatherSapped_DO", 10);
        armor_sapphirefalcon_chest.RequiredItems.Add("Carapace", 6);
        armor_sapphirefalcon_chest.RequiredItems.Add("LinenThread", 12);
        armor_sapphirefalcon_chest.RequiredUpgradeItems.Add("Bronze", 6);
        armor_sapphirefalcon_chest.RequiredUpgradeItems.Add("LeatherSapped_DO", 4);
        armor_sapphirefalcon_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_sapphirefalcon_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_sapphirefalcon_legs =
            new ItemManager.Item("hunter_legacy", "ArmorSapphireFalconLegs_DO", "assets");
        armor_sapphirefalcon_legs.Crafting.Add("HunterTable_DO", 2);
        armor_sapphirefalcon_legs.RequiredItems.Add("Bronze", 12);
        armor_sapphirefalcon_legs.RequiredItems.Add("LeatherSapped_DO", 10);
        armor_sapphirefalcon_legs.RequiredItems.Add("Carapace", 6);
        armor_sapphirefalcon_legs.RequiredItems.Add("LinenThread", 12);
        armor_sapphirefalcon_legs.RequiredUpgradeItems.Add("Bronze", 6);
        armor_sapphirefalcon_legs.RequiredUpgradeItems.Add("LeatherSapped_DO", 4);
        armor_sapphirefalcon_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_sapphirefalcon_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_sapphirefalcon_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorSapphireFalconHelmet_DO", "assets");
        armor_sapphirefalcon_helmet.Crafting.Add("HunterTable_DO", 2);
        armor_sapphirefalcon_helmet.RequiredItems.Add("Bronze", 18);
        armor_sapphirefalcon_helmet.RequiredItems.Add("Carapace", 6);
        armor_sapphirefalcon_helmet.RequiredUpgradeItems.Add("Bronze", 8);
        armor_sapphirefalcon_helmet.RequiredUpgradeItems.Add("Carapace", 3);
        armor_sapphirefalcon_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_sapphirefalcon_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_sapphirefalcon_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorSapphireFalconQuiver_DO", "assets");
        armor_sapphirefalcon_quiver.Crafting.Add("HunterTable_DO", 5);
        armor_sapphirefalcon_quiver.RequiredItems.Add("Bronze", 14);
        armor_sapphirefalcon_quiver.RequiredItems.Add("Carapace", 8);
        armor_sapphirefalcon_quiver.RequiredItems.Add("YggdrasilWood", 6);
        armor_sapphirefalcon_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_sapphirefalcon_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // This fifth piece of the set needs Bronze, Eitr, a BlackCore and a TrophyGjall. Like the
        // other extras, it has no upgrade list.
        ItemManager.Item armor_sapphirefalcon_utility =
            new ItemManager.Item("hunter_legacy", "ArmorSapphireFalconUtility_DO", "assets");
        armor_sapphirefalcon_utility.Crafting.Add("HunterTable_DO", 5);
        armor_sapphirefalcon_utility.RequiredItems.Add("Bronze", 12);
        armor_sapphirefalcon_utility.RequiredItems.Add("Eitr", 6);
        armor_sapphirefalcon_utility.RequiredItems.Add("BlackCore", 1);
        armor_sapphirefalcon_utility.RequiredItems.Add("TrophyGjall", 1);
        armor_sapphirefalcon_utility.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_sapphirefalcon_utility.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The Nocturne Arrow chest, legs and helmet share exactly the same recipe: 14
        // LeatherSapped_DO, 40 FittingsIron_DO and 12 LinenThread at level 2, with upgrades of 6
        // leather and 20 fittings. The cape, made at level 5, upgrades with LinenThread instead of
        // fittings.
        ItemManager.Item armor_nocturnearrow_chest =
            new ItemManager.Item("hunter_legacy", "ArmorNocturneArrowChest_DO", "assets");
        armor_nocturnearrow_chest.Crafting.Add("HunterTable_DO", 2);
        armor_nocturnearrow_chest.RequiredItems.Add("LeatherSapped_DO", 14);
        armor_nocturnearrow_chest.RequiredItems.Add("FittingsIron_DO", 40);
        armor_nocturnearrow_chest.RequiredItems.Add("LinenThread", 12);
        armor_nocturnearrow_chest.RequiredUpgradeItems.Add("LeatherSapped_DO", 6);
        armor_nocturnearrow_chest.RequiredUpgradeItems.Add("FittingsIron_DO", 20);
        armor_nocturnearrow_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_nocturnearrow_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_nocturnearrow_legs =
            new ItemManager.Item("hunter_legacy", "ArmorNocturneArrowLegs_DO", "assets");
        armor_nocturnearrow_legs.Crafting.Add("HunterTable_DO", 2);
        armor_nocturnearrow_legs.RequiredItems.Add("LeatherSapped_DO", 14);
        armor_nocturnearrow_legs.RequiredItems.Add("FittingsIron_DO", 40);
        armor_nocturnearrow_legs.RequiredItems.Add("LinenThread", 12);
        armor_nocturnearrow_legs.RequiredUpgradeItems.Add("LeatherSapped_DO", 6);
        armor_nocturnearrow_legs.RequiredUpgradeItems.Add("FittingsIron_DO", 20);
        armor_nocturnearrow_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_nocturnearrow_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_nocturnearrow_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorNocturneArrowHelmet_DO", "assets");
        armor_nocturnearrow_helmet.Crafting.Add("HunterTable_DO", 2);
        armor_nocturnearrow_helmet.RequiredItems.Add("LeatherSapped_DO", 14);
        armor_nocturnearrow_helmet.RequiredItems.Add("FittingsIron_DO", 40);
        armor_nocturnearrow_helmet.RequiredItems.Add("LinenThread", 12);
        armor_nocturnearrow_helmet.RequiredUpgradeItems.Add("LeatherSapped_DO", 6);
        armor_nocturnearrow_helmet.RequiredUpgradeItems.Add("FittingsIron_DO", 20);
        armor_nocturnearrow_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_nocturnearrow_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_nocturnearrow_cape =
            new ItemManager.Item("hunter_legacy", "ArmorNocturneArrowCape_DO", "assets");
        armor_nocturnearrow_cape.Crafting.Add("HunterTable_DO", 5);
        armor_nocturnearrow_cape.RequiredItems.Add("LeatherSapped_DO", 10);
        armor_nocturnearrow_cape.RequiredItems.Add("FittingsIron_DO", 30);
        armor_nocturnearrow_cape.RequiredItems.Add("LinenThread", 24);
        armor_nocturnearrow_cape.RequiredUpgradeItems.Add("LeatherSapped_DO", 5);
        armor_nocturnearrow_cape.RequiredUpgradeItems.Add("LinenThread", 8);
        armor_nocturnearrow_cape.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_nocturnearrow_cape.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_nocturnearrow_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorNocturneArrowQuiver_DO", "assets");
        armor_nocturnearrow_quiver.Crafting.Add("HunterTable_DO", 5);
        armor_nocturnearrow_quiver.RequiredItems.Add("LeatherSapped_DO", 8);
        armor_nocturnearrow_quiver.RequiredItems.Add("FittingsIron_DO", 15);
        armor_nocturnearrow_quiver.RequiredItems.Add("LinenThread", 12);
        armor_nocturnearrow_quiver.RequiredItems.Add("YggdrasilWood", 8);
        armor_nocturnearrow_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_nocturnearrow_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The Ashen Exile chest and legs are identical: 14 FlametalNew, 6 LeatherCharred_DO, 8
        // Eitr and 14 LinenThread at level 3. The helmet swaps the leather for 2 CelestialFeather
        // and upgrades with one feather. The quiver and trinket are made at level 6.
        ItemManager.Item armor_ashenexile_chest =
            new ItemManager.Item("hunter_legacy", "ArmorAshenExileChest_DO", "assets");
        armor_ashenexile_chest.Crafting.Add("HunterTable_DO", 3);
        armor_ashenexile_chest.RequiredItems.Add("FlametalNew", 14);
        armor_ashenexile_chest.RequiredItems.Add("LeatherCharred_DO", 6);
        armor_ashenexile_chest.RequiredItems.Add("Eitr", 8);
        armor_ashenexile_chest.RequiredItems.Add("LinenThread", 14);
        armor_ashenexile_chest.RequiredUpgradeItems.Add("FlametalNew", 6);
        armor_ashenexile_chest.RequiredUpgradeItems.Add("LeatherCharred_DO", 2);
        armor_ashenexile_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_ashenexile_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_ashenexile_legs =
            new ItemManager.Item("hunter_legacy", "ArmorAshenExileLegs_DO", "assets");
        armor_ashenexile_legs.Crafting.Add("HunterTable_DO", 3);
        armor_ashenexile_legs.RequiredItems.Add("FlametalNew", 14);
        armor_ashenexile_legs.RequiredItems.Add("LeatherCharred_DO", 6);
        armor_ashenexile_legs.RequiredItems.Add("Eitr", 8);
        armor_ashenexile_legs.RequiredItems.Add("LinenThread", 14);
        armor_ashenexile_legs.RequiredUpgradeItems.Add("FlametalNew", 6);
        armor_ashenexile_legs.RequiredUpgradeItems.Add("LeatherCharred_DO", 2);
        armor_ashenexile_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_ashenexile_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_ashenexile_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorAshenExileHelmet_DO", "assets");
        armor_ashenexile_helmet.Crafting.Add("HunterTable_DO", 3);
        armor_ashenexile_helmet.RequiredItems.Add("FlametalNew", 14);
        armor_ashenexile_helmet.RequiredItems.Add("Eitr", 8);
        armor_ashenexile_helmet.RequiredItems.Add("LinenThread", 14);
        armor_ashenexile_helmet.RequiredItems.Add("CelestialFeather", 2);
        armor_ashenexile_helmet.RequiredUpgradeItems.Add("FlametalNew", 6);
        armor_ashenexile_helmet.RequiredUpgradeItems.Add("CelestialFeather", 1);
        armor_ashenexile_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_ashenexile_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_ashenexile_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorAshenExileQuiver_DO", "assets");
        armor_ashenexile_quiver.Crafting.Add("HunterTable_DO", 6);
        armor_ashenexile_quiver.RequiredItems.Add("FlametalNew", 12);
        armor_ashenexile_quiver.RequiredItems.Add("MorgenSinew", 4);
        armor_ashenexile_quiver.RequiredItems.Add("Blackwood", 6);
        armor_ashenexile_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_ashenexile_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Level 6 is the highest station level asked for in Awake. Four items share it: this
        // trinket, the Ashen Exile quiver, and the Demon Hunter quiver and trinket. This trinket
        // pairs with the prefab fx_ashen_exile_trinket_DO.
        ItemManager.Item armor_ashenexile_trinket =
            new ItemManager.Item("hunter_legacy", "ArmorAshenExileTrinket_DO", "assets");
        armor_ashenexile_trinket.Crafting.Add("HunterTable_DO", 6);
        armor_ashenexile_trinket.RequiredItems.Add("GemstoneRed", 1);
        armor_ashenexile_trinket.RequiredItems.Add("ProustitePowder", 10);
        armor_ashenexile_trinket.RequiredItems.Add("TrophyFallenValkyrie", 1);
        armor_ashenexile_trinket.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_ashenexile_trinket.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // Grave Mercenary pieces are made at level 1, except the quiver at level 2. Chest and legs
        // are identical: 12 LeatherGreased_DO, 15 FittingsIron_DO and 4 CoarseThread_DO. The
        // helmet takes 12 Iron instead of fittings and thread.
        ItemManager.Item armor_gravemercenary_chest =
            new ItemManager.Item("hunter_legacy", "ArmorGraveMercenaryChest_DO", "assets");
        armor_gravemercenary_chest.Crafting.Add("HunterTable_DO", 1);
        armor_gravemercenary_chest.RequiredItems.Add("LeatherGreased_DO", 12);
        armor_gravemercenary_chest.RequiredItems.Add("FittingsIron_DO", 15);
        armor_gravemercenary_chest.RequiredItems.Add("CoarseThread_DO", 4);
        armor_gravemercenary_chest.RequiredUpgradeItems.Add("LeatherGreased_DO", 6);
        armor_gravemercenary_chest.RequiredUpgradeItems.Add("FittingsIron_DO", 7);
        armor_gravemercenary_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_gravemercenary_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_gravemercenary_legs =
            new ItemManager.Item("hunter_legacy", "ArmorGraveMercenaryLegs_DO", "assets");
        armor_gravemercenary_legs.Crafting.Add("HunterTable_DO", 1);
        armor_gravemercenary_legs.RequiredItems.Add("LeatherGreased_DO", 12);
        armor_gravemercenary_legs.RequiredItems.Add("FittingsIron_DO", 15);
        armor_gravemercenary_legs.RequiredItems.Add("CoarseThread_DO", 4);
        armor_gravemercenary_legs.RequiredUpgradeItems.Add("LeatherGreased_DO", 6);
        armor_gravemercenary_legs.RequiredUpgradeItems.Add("FittingsIron_DO", 7);
        armor_gravemercenary_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_gravemercenary_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_gravemercenary_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorGraveMercenaryHelmet_DO", "assets");
        armor_gravemercenary_helmet.Crafting.Add("HunterTable_DO", 1);
        armor_gravemercenary_helmet.RequiredItems.Add("Iron", 12);
        armor_gravemercenary_helmet.RequiredItems.Add("LeatherGreased_DO", 6);
        armor_gravemercenary_helmet.RequiredUpgradeItems.Add("Iron", 5);
        armor_gravemercenary_helmet.RequiredUpgradeItems.Add("LeatherGreased_DO", 3);
        armor_gravemercenary_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_gravemercenary_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Unlike the quivers, belt, trinkets and utility item, this bag has an upgrade list: 6
        // LeatherGreased_DO and 5 FittingsIron_DO.
        ItemManager.Item armor_gravemercenary_bag =
            new ItemManager.Item("hunter_legacy", "ArmorGraveMercenaryBag_DO", "assets");
        armor_gravemercenary_bag.Crafting.Add("HunterTable_DO", 1);
        armor_gravemercenary_bag.RequiredItems.Add("LeatherGreased_DO", 12);
        armor_gravemercenary_bag.RequiredItems.Add("FittingsIron_DO", 10);
        armor_gravemercenary_bag.RequiredItems.Add("CoarseThread_DO", 2);
        armor_gravemercenary_bag.RequiredUpgradeItems.Add("LeatherGreased_DO", 6);
        armor_gravemercenary_bag.RequiredUpgradeItems.Add("FittingsIron_DO", 5);
        armor_gravemercenary_bag.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_gravemercenary_bag.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_gravemercenary_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorGraveMercenaryQuiver_DO", "assets");
        armor_gravemercenary_quiver.Crafting.Add("HunterTable_DO", 2);
        armor_gravemercenary_quiver.RequiredItems.Add("LeatherGreased_DO", 10);
        armor_gravemercenary_quiver.RequiredItems.Add("FittingsIron_DO", 10);
        armor_gravemercenary_quiver.RequiredItems.Add("CoarseThread_DO", 4);
        armor_gravemercenary_quiver.RequiredItems.Add("WoodResined_DO", 6);
        armor_gravemercenary_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_gravemercenary_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // Dread Renegade pieces are made at level 1, except the quiver at level 4. Every piece
        // needs FittingsBlackmetal_DO. Chest, legs and helmet differ mainly in Barley, at 12, 4
        // and 8, and the quiver takes 2 UndeadBjornRibcage.
        ItemManager.Item armor_dreadrenegade_chest =
            new ItemManager.Item("hunter_legacy", "ArmorDreadRenegadeChest_DO", "assets");
        armor_dreadrenegade_chest.Crafting.Add("HunterTable_DO", 1);
        armor_dreadrenegade_chest.RequiredItems.Add("LeatherTarred_DO", 12);
        armor_dreadrenegade_chest.RequiredItems.Add("FittingsBlackmetal_DO", 40);
        armor_dreadrenegade_chest.RequiredItems.Add("LinenThread", 10);
        armor_dreadrenegade_chest.RequiredItems.Add("Barley", 12);
        armor_dreadrenegade_chest.RequiredUpgradeItems.Add("LeatherTarred_DO", 5);
        armor_dreadrenegade_chest.RequiredUpgradeItems.Add("FittingsBlackmetal_DO", 20);
        armor_dreadrenegade_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_dreadrenegade_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_dreadrenegade_legs =
            new ItemManager.Item("hunter_legacy", "ArmorDreadRenegadeLegs_DO", "assets");
        armor_dreadrenegade_legs.Crafting.Add("HunterTable_DO", 1);
        armor_dreadrenegade_legs.RequiredItems.Add("LeatherTarred_DO", 12);
        armor_dreadrenegade_legs.RequiredItems.Add("FittingsBlackmetal_DO", 40);
        armor_dreadrenegade_legs.RequiredItems.Add("LinenThread", 10);
        armor_dreadrenegade_legs.RequiredItems.Add("Barley", 4);
        armor_dreadrenegade_legs.RequiredUpgradeItems.Add("LeatherTarred_DO", 5);
        armor_dreadrenegade_legs.RequiredUpgradeItems.Add("FittingsBlackmetal_DO", 20);
        armor_dreadrenegade_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_dreadrenegade_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_dreadrenegade_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorDreadRenegadeHelmet_DO", "assets");
        armor_dreadrenegade_helmet.Crafting.Add("HunterTable_DO", 1);
        armor_dreadrenegade_helmet.RequiredItems.Add("LeatherTarred_DO", 10);
        armor_dreadrenegade_helmet.RequiredItems.Add("FittingsBlackmetal_DO", 20);
        armor_dreadrenegade_helmet.RequiredItems.Add("LinenThread", 10);
        armor_dreadrenegade_helmet.RequiredItems.Add("Barley", 8);
        armor_dreadrenegade_helmet.RequiredUpgradeItems.Add("LeatherTarred_DO", 5);
        armor_dreadrenegade_helmet.RequiredUpgradeItems.Add("FittingsBlackmetal_DO", 10);
        armor_dreadrenegade_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_dreadrenegade_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_dreadrenegade_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorDreadRenegadeQuiver_DO", "assets");
        armor_dreadrenegade_quiver.Crafting.Add("HunterTable_DO", 4);
        armor_dreadrenegade_quiver.RequiredItems.Add("LeatherTarred_DO", 10);
        armor_dreadrenegade_quiver.RequiredItems.Add("FittingsBlackmetal_DO", 30);
        armor_dreadrenegade_quiver.RequiredItems.Add("UndeadBjornRibcage", 2);
        armor_dreadrenegade_quiver.RequiredItems.Add("WoodTarred_DO", 6);
        armor_dreadrenegade_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_dreadrenegade_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // Demon Hunter chest, legs and helmet are made at level 3, and the quiver and trinket at
        // level 6. Chest and legs are identical, and the helmet lowers the fittings to 20 and the
        // thread to 12. The trinket pairs with fx_demon_hunter_trinket_DO.
        ItemManager.Item armor_demonhunter_chest =
            new ItemManager.Item("hunter_legacy", "ArmorDemonHunterChest_DO", "assets");
        armor_demonhunter_chest.Crafting.Add("HunterTable_DO", 3);
        armor_demonhunter_chest.RequiredItems.Add("LeatherCharred_DO", 12);
        armor_demonhunter_chest.RequiredItems.Add("FittingsFlametal_DO", 25);
        armor_demonhunter_chest.RequiredItems.Add("Eitr", 8);
        armor_demonhunter_chest.RequiredItems.Add("LinenThread", 14);
        armor_demonhunter_chest.RequiredUpgradeItems.Add("LeatherCharred_DO", 5);
        armor_demonhunter_chest.RequiredUpgradeItems.Add("FittingsFlametal_DO", 15);
        armor_demonhunter_chest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_demonhunter_chest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_demonhunter_legs =
            new ItemManager.Item("hunter_legacy", "ArmorDemonHunterLegs_DO", "assets");
        armor_demonhunter_legs.Crafting.Add("HunterTable_DO", 3);
        armor_demonhunter_legs.RequiredItems.Add("LeatherCharred_DO", 12);
        armor_demonhunter_legs.RequiredItems.Add("FittingsFlametal_DO", 25);
        armor_demonhunter_legs.RequiredItems.Add("Eitr", 8);
        armor_demonhunter_legs.RequiredItems.Add("LinenThread", 14);
        armor_demonhunter_legs.RequiredUpgradeItems.Add("LeatherCharred_DO", 5);
        armor_demonhunter_legs.RequiredUpgradeItems.Add("FittingsFlametal_DO", 15);
        armor_demonhunter_legs.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_demonhunter_legs.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_demonhunter_helmet =
            new ItemManager.Item("hunter_legacy", "ArmorDemonHunterHelmet_DO", "assets");
        armor_demonhunter_helmet.Crafting.Add("HunterTable_DO", 3);
        armor_demonhunter_helmet.RequiredItems.Add("LeatherCharred_DO", 12);
        armor_demonhunter_helmet.RequiredItems.Add("FittingsFlametal_DO", 20);
        armor_demonhunter_helmet.RequiredItems.Add("Eitr", 8);
        armor_demonhunter_helmet.RequiredItems.Add("LinenThread", 12);
        armor_demonhunter_helmet.RequiredUpgradeItems.Add("LeatherCharred_DO", 5);
        armor_demonhunter_helmet.RequiredUpgradeItems.Add("FittingsFlametal_DO", 10);
        armor_demonhunter_helmet.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_demonhunter_helmet.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_demonhunter_quiver =
            new ItemManager.Item("hunter_legacy", "ArmorDemonHunterQuiver_DO", "assets");
        armor_demonhunter_quiver.Crafting.Add("HunterTable_DO", 6);
        armor_demonhunter_quiver.RequiredItems.Add("LeatherCharred_DO", 10);
        armor_demonhunter_quiver.RequiredItems.Add("FittingsFlametal_DO", 20);
        armor_demonhunter_quiver.RequiredItems.Add("MorgenSinew", 4);
        armor_demonhunter_quiver.RequiredItems.Add("Blackwood", 6);
        armor_demonhunter_quiver.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_demonhunter_quiver.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item armor_demonhunter_trinket =
            new ItemManager.Item("hunter_legacy", "ArmorDemonHunterTrinket_DO", "assets");
        armor_demonhunter_trinket.Crafting.Add("HunterTable_DO", 6);
        armor_demonhunter_trinket.RequiredItems.Add("GemstoneRed", 2);
        armor_demonhunter_trinket.RequiredItems.Add("FlametalNew", 6);
        armor_demonhunter_trinket.RequiredItems.Add("Eitr", 12);
        armor_demonhunter_trinket.RequiredItems.Add("TrophyMorgen", 1);
        armor_demonhunter_trinket.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(armor_demonhunter_trinket.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // Each of the three Ashlands bow cores (blood, nature, lightning) consumes one
        // BowEvoCoreMistlands_DO plus 6 FlametalNew and one gem at level 3. The chain is linear,
        // so one Ashlands core built from scratch uses a bowstring and one core of every earlier
        // tier. That totals 9 each of Bronze, Wood, Iron, RoundLog, Silver, ElderBark, BlackMetal,
        // FineWood, Carapace and YggdrasilWood, and 3 each of five synthesized leathers, plus the
        // bowstring's own 3 resined leather.
        ItemManager.Item bow_evocore_ashlands_blood =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreAshlandsBlood_DO", "assets");
        bow_evocore_ashlands_blood.Crafting.Add("HunterTable_DO", 3);
        // A second Ashlands core of another element needs another Mistlands core, because each of
        // these recipes consumes one. The chain branches only at this final step.
        bow_evocore_ashlands_blood.RequiredItems.Add("BowEvoCoreMistlands_DO", 1);
        bow_evocore_ashlands_blood.RequiredItems.Add("FlametalNew", 6);
        bow_evocore_ashlands_blood.RequiredItems.Add("GemstoneRed", 1);
        bow_evocore_ashlands_blood.RequiredUpgradeItems.Add("FlametalNew", 4);
        bow_evocore_ashlands_blood.RequiredUpgradeItems.Add("GemstoneRed", 1);
        bow_evocore_ashlands_blood.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bow_evocore_ashlands_blood.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bow_evocore_ashlands_nature =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreAshlandsNature_DO", "assets");
        bow_evocore_ashlands_nature.Crafting.Add("HunterTable_DO", 3);
        bow_evocore_ashlands_nature.RequiredItems.Add("BowEvoCoreMistlands_DO", 1);
        bow_evocore_ashlands_nature.RequiredItems.Add("FlametalNew", 6);
        bow_evocore_ashlands_nature.RequiredItems.Add("GemstoneGreen", 1);
        bow_evocore_ashlands_nature.RequiredUpgradeItems.Add("FlametalNew", 4);
        bow_evocore_ashlands_nature.RequiredUpgradeItems.Add("GemstoneGreen", 1);
        bow_evocore_ashlands_nature.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bow_evocore_ashlands_nature.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bow_evocore_ashlands_lightning =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreAshlandsLightning_DO", "assets");
        bow_evocore_ashlands_lightning.Crafting.Add("HunterTable_DO", 3);
        bow_evocore_ashlands_lightning.RequiredItems.Add("BowEvoCoreMistlands_DO", 1);
        bow_evocore_ashlands_lightning.RequiredItems.Add("FlametalNew", 6);
        bow_evocore_ashlands_lightning.RequiredItems.Add("GemstoneBlue", 1);
        bow_evocore_ashlands_lightning.RequiredUpgradeItems.Add("FlametalNew", 4);
        bow_evocore_ashlands_lightning.RequiredUpgradeItems.Add("GemstoneBlue", 1);
        bow_evocore_ashlands_lightning.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bow_evocore_ashlands_lightning.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // This is the only level-2 step in the bow chain; every earlier core is level 1.
        // Requirements are plain name strings, and the Ashlands recipes above already name this
        // item before it is declared here.
        ItemManager.Item bowevocoremistlands =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreMistlands_DO", "assets");
        bowevocoremistlands.Crafting.Add("HunterTable_DO", 2);
        bowevocoremistlands.RequiredItems.Add("BowEvoCorePlains_DO", 1);
        bowevocoremistlands.RequiredItems.Add("Carapace", 9);
        bowevocoremistlands.RequiredItems.Add("YggdrasilWood", 9);
        bowevocoremistlands.RequiredItems.Add("LeatherSapped_DO", 3);
        bowevocoremistlands.RequiredUpgradeItems.Add("Carapace", 3);
        bowevocoremistlands.RequiredUpgradeItems.Add("YggdrasilWood", 3);
        bowevocoremistlands.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowevocoremistlands.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // Each middle tier follows one pattern: the previous core, 9 of a primary material, 9 of a
        // wood and 3 of that tier's leather. Its upgrade takes 3 of the primary material and 3 of
        // the wood.
        ItemManager.Item bowevocoreplains =
            new ItemManager.Item("hunter_legacy", "BowEvoCorePlains_DO", "assets");
        bowevocoreplains.Crafting.Add("HunterTable_DO", 1);
        bowevocoreplains.RequiredItems.Add("BowEvoCoreMountain_DO", 1);
        bowevocoreplains.RequiredItems.Add("BlackMetal", 9);
        bowevocoreplains.RequiredItems.Add("FineWood", 9);
        bowevocoreplains.RequiredItems.Add("LeatherTarred_DO", 3);
        bowevocoreplains.RequiredUpgradeItems.Add("BlackMetal", 3);
        bowevocoreplains.RequiredUpgradeItems.Add("FineWood", 3);
        bowevocoreplains.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowevocoreplains.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        ItemManager.Item bow_evocore_mountain =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreMountain_DO", "assets");
        bow_evocore_mountain.Crafting.Add("HunterTable_DO", 1);
        bow_evocore_mountain.RequiredItems.Add("BowEvoCoreSwamp_DO", 1);
        bow_evocore_mountain.RequiredItems.Add("Silver", 9);
        bow_evocore_mountain.RequiredItems.Add("ElderBark", 9);
        bow_evocore_mountain.RequiredItems.Add("LeatherFrosted_DO", 3);
        bow_evocore_mountain.RequiredUpgradeItems.Add("Silver", 3);
        bow_evocore_mountain.RequiredUpgradeItems.Add("ElderBark", 3);
        bow_evocore_mountain.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bow_evocore_mountain.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bow_evocore_swamp =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreSwamp_DO", "assets");
        bow_evocore_swamp.Crafting.Add("HunterTable_DO", 1);
        bow_evocore_swamp.RequiredItems.Add("BowEvoCoreBlackforest_DO", 1);
        bow_evocore_swamp.RequiredItems.Add("Iron", 9);
        bow_evocore_swamp.RequiredItems.Add("RoundLog", 9);
        bow_evocore_swamp.RequiredItems.Add("LeatherGreased_DO", 3);
        bow_evocore_swamp.RequiredUpgradeItems.Add("Iron", 3);
        bow_evocore_swamp.RequiredUpgradeItems.Add("RoundLog", 3);
        bow_evocore_swamp.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bow_evocore_swamp.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // This is the entry point of the bow chain. Instead of an earlier core, it consumes the
        // EternalBowstring_DO declared near the top of Awake, which makes it the only bow core
        // whose input is not another core.
        ItemManager.Item bow_evocore_blackforest =
            new ItemManager.Item("hunter_legacy", "BowEvoCoreBlackforest_DO", "assets");
        bow_evocore_blackforest.Crafting.Add("HunterTable_DO", 1);
        bow_evocore_blackforest.RequiredItems.Add("EternalBowstring_DO", 1);
        bow_evocore_blackforest.RequiredItems.Add("Bronze", 9);
        bow_evocore_blackforest.RequiredItems.Add("Wood", 9);
        bow_evocore_blackforest.RequiredItems.Add("LeatherResined_DO", 3);
        bow_evocore_blackforest.RequiredUpgradeItems.Add("Bronze", 3);
        bow_evocore_blackforest.RequiredUpgradeItems.Add("Wood", 3);
        bow_evocore_blackforest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bow_evocore_blackforest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The crossbow chain repeats the bow chain tier for tier with identical materials and
        // amounts. Only the core names change, and the chain starts from DrawLever_DO instead of
        // the bowstring.
        ItemManager.Item crossbow_evocore_ashlands_blood =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreAshlandsBlood_DO", "assets");
        crossbow_evocore_ashlands_blood.Crafting.Add("HunterTable_DO", 3);
        crossbow_evocore_ashlands_blood.RequiredItems.Add("CrossbowEvoCoreMistlands_DO", 1);
        crossbow_evocore_ashlands_blood.RequiredItems.Add("FlametalNew", 6);
        crossbow_evocore_ashlands_blood.RequiredItems.Add("GemstoneRed", 1);
        crossbow_evocore_ashlands_blood.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_evocore_ashlands_blood.RequiredUpgradeItems.Add("GemstoneRed", 1);
        crossbow_evocore_ashlands_blood.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_ashlands_blood.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_ashlands_nature =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreAshlandsNature_DO", "assets");
        crossbow_evocore_ashlands_nature.Crafting.Add("HunterTable_DO", 3);
        crossbow_evocore_ashlands_nature.RequiredItems.Add("CrossbowEvoCoreMistlands_DO", 1);
        crossbow_evocore_ashlands_nature.RequiredItems.Add("FlametalNew", 6);
        crossbow_evocore_ashlands_nature.RequiredItems.Add("GemstoneGreen", 1);
        crossbow_evocore_ashlands_nature.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_evocore_ashlands_nature.RequiredUpgradeItems.Add("GemstoneGreen", 1);
        crossbow_evocore_ashlands_nature.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_ashlands_nature.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_ashlands_lightning =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreAshlandsLightning_DO", "assets");
        crossbow_evocore_ashlands_lightning.Crafting.Add("HunterTable_DO", 3);
        crossbow_evocore_ashlands_lightning.RequiredItems.Add("CrossbowEvoCoreMistlands_DO", 1);
        crossbow_evocore_ashlands_lightning.RequiredItems.Add("FlametalNew", 6);
        crossbow_evocore_ashlands_lightning.RequiredItems.Add("GemstoneBlue", 1);
        crossbow_evocore_ashlands_lightning.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_evocore_ashlands_lightning.RequiredUpgradeItems.Add("GemstoneBlue", 1);
        crossbow_evocore_ashlands_lightning.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_ashlands_lightning.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_mistlands =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreMistlands_DO", "assets");
        crossbow_evocore_mistlands.Crafting.Add("HunterTable_DO", 2);
        crossbow_evocore_mistlands.RequiredItems.Add("CrossbowEvoCorePlains_DO", 1);
        crossbow_evocore_mistlands.RequiredItems.Add("Carapace", 9);
        crossbow_evocore_mistlands.RequiredItems.Add("YggdrasilWood", 9);
        crossbow_evocore_mistlands.RequiredItems.Add("LeatherSapped_DO", 3);
        crossbow_evocore_mistlands.RequiredUpgradeItems.Add("Carapace", 3);
        crossbow_evocore_mistlands.RequiredUpgradeItems.Add("YggdrasilWood", 3);
        crossbow_evocore_mistlands.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_mistlands.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_plains =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCorePlains_DO", "assets");
        crossbow_evocore_plains.Crafting.Add("HunterTable_DO", 1);
        crossbow_evocore_plains.RequiredItems.Add("CrossbowEvoCoreMountain_DO", 1);
        crossbow_evocore_plains.RequiredItems.Add("BlackMetal", 9);
        crossbow_evocore_plains.RequiredItems.Add("FineWood", 9);
        crossbow_evocore_plains.RequiredItems.Add("LeatherTarred_DO", 3);
        crossbow_evocore_plains.RequiredUpgradeItems.Add("BlackMetal", 3);
        crossbow_evocore_plains.RequiredUpgradeItems.Add("FineWood", 3);
        crossbow_evocore_plains.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_plains.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_mountain =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreMountain_DO", "assets");
        crossbow_evocore_mountain.Crafting.Add("HunterTable_DO", 1);
        crossbow_evocore_mountain.RequiredItems.Add("CrossbowEvoCoreSwamp_DO", 1);
        crossbow_evocore_mountain.RequiredItems.Add("Silver", 9);
        crossbow_evocore_mountain.RequiredItems.Add("ElderBark", 9);
        crossbow_evocore_mountain.RequiredItems.Add("LeatherFrosted_DO", 3);
        crossbow_evocore_mountain.RequiredUpgradeItems.Add("Silver", 3);
        crossbow_evocore_mountain.RequiredUpgradeItems.Add("ElderBark", 3);
        crossbow_evocore_mountain.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_mountain.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_swamp =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreSwamp_DO", "assets");
        crossbow_evocore_swamp.Crafting.Add("HunterTable_DO", 1);
        crossbow_evocore_swamp.RequiredItems.Add("CrossbowEvoCoreBlackforest_DO", 1);
        crossbow_evocore_swamp.RequiredItems.Add("Iron", 9);
        crossbow_evocore_swamp.RequiredItems.Add("RoundLog", 9);
        crossbow_evocore_swamp.RequiredItems.Add("LeatherGreased_DO", 3);
        crossbow_evocore_swamp.RequiredUpgradeItems.Add("Iron", 3);
        crossbow_evocore_swamp.RequiredUpgradeItems.Add("RoundLog", 3);
        crossbow_evocore_swamp.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_swamp.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evocore_blackforest =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoCoreBlackforest_DO", "assets");
        crossbow_evocore_blackforest.Crafting.Add("HunterTable_DO", 1);
        crossbow_evocore_blackforest.RequiredItems.Add("DrawLever_DO", 1);
        crossbow_evocore_blackforest.RequiredItems.Add("Bronze", 9);
        crossbow_evocore_blackforest.RequiredItems.Add("Wood", 9);
        crossbow_evocore_blackforest.RequiredItems.Add("LeatherResined_DO", 3);
        crossbow_evocore_blackforest.RequiredUpgradeItems.Add("Bronze", 3);
        crossbow_evocore_blackforest.RequiredUpgradeItems.Add("Wood", 3);
        crossbow_evocore_blackforest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evocore_blackforest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The Dread Renegade chain branches into two Ashlands variants, spirit and frost, which
        // use the gemstones registered above in place of vanilla gems.
        ItemManager.Item crossbow_evorenegade_ashlands_spirit =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadeAshlandsSpirit_DO", "assets");
        // The Renegade line uses the same Blackforest and Swamp recipes as the plain crossbow
        // chain and differs from Mountain upward. Guck replaces ElderBark, Needle replaces
        // FineWood and Eitr replaces YggdrasilWood. At the Ashlands step, each variant takes its
        // gemstone twice: once for the craft and once in the upgrade list.
        crossbow_evorenegade_ashlands_spirit.Crafting.Add("HunterTable_DO", 3);
        crossbow_evorenegade_ashlands_spirit.RequiredItems.Add("CrossbowEvoRenegadeMistlands_DO", 1);
        crossbow_evorenegade_ashlands_spirit.RequiredItems.Add("FlametalNew", 6);
        crossbow_evorenegade_ashlands_spirit.RequiredItems.Add("GemstoneCelestine_DO", 1);
        crossbow_evorenegade_ashlands_spirit.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_evorenegade_ashlands_spirit.RequiredUpgradeItems.Add("GemstoneCelestine_DO", 1);
        crossbow_evorenegade_ashlands_spirit.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_ashlands_spirit.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evorenegade_ashlands_frost =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadeAshlandsFrost_DO", "assets");
        crossbow_evorenegade_ashlands_frost.Crafting.Add("HunterTable_DO", 3);
        crossbow_evorenegade_ashlands_frost.RequiredItems.Add("CrossbowEvoRenegadeMistlands_DO", 1);
        crossbow_evorenegade_ashlands_frost.RequiredItems.Add("FlametalNew", 6);
        crossbow_evorenegade_ashlands_frost.RequiredItems.Add("GemstoneCryolite_DO", 1);
        crossbow_evorenegade_ashlands_frost.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_evorenegade_ashlands_frost.RequiredUpgradeItems.Add("GemstoneCryolite_DO", 1);
        crossbow_evorenegade_ashlands_frost.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_ashlands_frost.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evorenegade_mistlands =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadeMistlands_DO", "assets");
        crossbow_evorenegade_mistlands.Crafting.Add("HunterTable_DO", 2);
        crossbow_evorenegade_mistlands.RequiredItems.Add("CrossbowEvoRenegadePlains_DO", 1);
        crossbow_evorenegade_mistlands.RequiredItems.Add("Carapace", 9);
        crossbow_evorenegade_mistlands.RequiredItems.Add("Eitr", 9);
        crossbow_evorenegade_mistlands.RequiredItems.Add("LeatherSapped_DO", 3);
        crossbow_evorenegade_mistlands.RequiredUpgradeItems.Add("Carapace", 3);
        crossbow_evorenegade_mistlands.RequiredUpgradeItems.Add("Eitr", 3);
        crossbow_evorenegade_mistlands.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_mistlands.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evorenegade_plains =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadePlains_DO", "assets");
        crossbow_evorenegade_plains.Crafting.Add("HunterTable_DO", 1);
        crossbow_evorenegade_plains.RequiredItems.Add("CrossbowEvoRenegadeMountain_DO", 1);
        crossbow_evorenegade_plains.RequiredItems.Add("BlackMetal", 9);
        crossbow_evorenegade_plains.RequiredItems.Add("Needle", 9);
        crossbow_evorenegade_plains.RequiredItems.Add("LeatherTarred_DO", 3);
        crossbow_evorenegade_plains.RequiredUpgradeItems.Add("BlackMetal", 3);
        crossbow_evorenegade_plains.RequiredUpgradeItems.Add("Needle", 3);
        crossbow_evorenegade_plains.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_plains.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evorenegade_mountain =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadeMountain_DO", "assets");
        crossbow_evorenegade_mountain.Crafting.Add("HunterTable_DO", 1);
        crossbow_evorenegade_mountain.RequiredItems.Add("CrossbowEvoRenegadeSwamp_DO", 1);
        crossbow_evorenegade_mountain.RequiredItems.Add("Silver", 9);
        crossbow_evorenegade_mountain.RequiredItems.Add("Guck", 9);
        crossbow_evorenegade_mountain.RequiredItems.Add("LeatherFrosted_DO", 3);
        crossbow_evorenegade_mountain.RequiredUpgradeItems.Add("Silver", 3);
        crossbow_evorenegade_mountain.RequiredUpgradeItems.Add("Guck", 3);
        crossbow_evorenegade_mountain.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_mountain.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item crossbow_evorenegade_swamp =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadeSwamp_DO", "assets");
        crossbow_evorenegade_swamp.Crafting.Add("HunterTable_DO", 1);
        crossbow_evorenegade_swamp.RequiredItems.Add("CrossbowEvoRenegadeBlackforest_DO", 1);
        crossbow_evorenegade_swamp.RequiredItems.Add("Iron", 9);
        crossbow_evorenegade_swamp.RequiredItems.Add("RoundLog", 9);
        crossbow_evorenegade_swamp.RequiredItems.Add("LeatherGreased_DO", 3);
        crossbow_evorenegade_swamp.RequiredUpgradeItems.Add("Iron", 3);
        crossbow_evorenegade_swamp.RequiredUpgradeItems.Add("RoundLog", 3);
        crossbow_evorenegade_swamp.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_swamp.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // This consumes a DrawLever_DO, just as CrossbowEvoCoreBlackforest_DO does, so each lever
        // crafted starts exactly one of the two crossbow lines.
        ItemManager.Item crossbow_evorenegade_blackforest =
            new ItemManager.Item("hunter_legacy", "CrossbowEvoRenegadeBlackforest_DO", "assets");
        crossbow_evorenegade_blackforest.Crafting.Add("HunterTable_DO", 1);
        crossbow_evorenegade_blackforest.RequiredItems.Add("DrawLever_DO", 1);
        crossbow_evorenegade_blackforest.RequiredItems.Add("Bronze", 9);
        crossbow_evorenegade_blackforest.RequiredItems.Add("Wood", 9);
        crossbow_evorenegade_blackforest.RequiredItems.Add("LeatherResined_DO", 3);
        crossbow_evorenegade_blackforest.RequiredUpgradeItems.Add("Bronze", 3);
        crossbow_evorenegade_blackforest.RequiredUpgradeItems.Add("Wood", 3);
        crossbow_evorenegade_blackforest.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_evorenegade_blackforest.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // The six standalone bows and CrossbowDemonHunter_DO are crafted directly from materials,
        // without any evo core. Each of their upgrade lists names two of the crafting materials.
        // Their station levels run 1, 1, 2, 1, 2 and 3 for the bows and 3 for the crossbow.
        ItemManager.Item bowforestsentinel =
            new ItemManager.Item("hunter_legacy", "BowForestSentinel_DO", "assets");
        bowforestsentinel.Crafting.Add("HunterTable_DO", 1);
        bowforestsentinel.RequiredItems.Add("WoodResined_DO", 14);
        bowforestsentinel.RequiredItems.Add("Bronze", 9);
        bowforestsentinel.RequiredItems.Add("LeatherResined_DO", 3);
        bowforestsentinel.RequiredItems.Add("CoarseThread_DO", 1);
        bowforestsentinel.RequiredUpgradeItems.Add("WoodResined_DO", 7);
        bowforestsentinel.RequiredUpgradeItems.Add("Bronze", 3);
        bowforestsentinel.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowforestsentinel.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bowfrostpeakharrier =
            new ItemManager.Item("hunter_legacy", "BowFrostpeakHarrier_DO", "assets");
        bowfrostpeakharrier.Crafting.Add("HunterTable_DO", 1);
        bowfrostpeakharrier.RequiredItems.Add("FineWood", 18);
        bowfrostpeakharrier.RequiredItems.Add("Silver", 9);
        bowfrostpeakharrier.RequiredItems.Add("LeatherFrosted_DO", 3);
        bowfrostpeakharrier.RequiredItems.Add("CoarseThread_DO", 1);
        bowfrostpeakharrier.RequiredUpgradeItems.Add("FineWood", 9);
        bowfrostpeakharrier.RequiredUpgradeItems.Add("Silver", 3);
        bowfrostpeakharrier.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowfrostpeakharrier.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // This is the only bow that needs a BlackCore. Its upgrade asks for 3 LeatherSapped_DO,
        // the same amount as its crafting recipe.
        ItemManager.Item bownocturnearrow =
            new ItemManager.Item("hunter_legacy", "BowNocturneArrow_DO", "assets");
        bownocturnearrow.Crafting.Add("HunterTable_DO", 2);
        bownocturnearrow.RequiredItems.Add("YggdrasilWood", 20);
        bownocturnearrow.RequiredItems.Add("BlackCore", 1);
        bownocturnearrow.RequiredItems.Add("LeatherSapped_DO", 3);
        bownocturnearrow.RequiredItems.Add("LinenThread", 1);
        bownocturnearrow.RequiredUpgradeItems.Add("YggdrasilWood", 10);
        bownocturnearrow.RequiredUpgradeItems.Add("LeatherSapped_DO", 3);
        bownocturnearrow.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bownocturnearrow.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bowgoldenstrider =
            new ItemManager.Item("hunter_legacy", "BowGoldenStrider_DO", "assets");
        bowgoldenstrider.Crafting.Add("HunterTable_DO", 1);
        bowgoldenstrider.RequiredItems.Add("WoodTarred_DO", 24);
        bowgoldenstrider.RequiredItems.Add("BlackMetal", 10);
        bowgoldenstrider.RequiredItems.Add("LeatherTarred_DO", 3);
        bowgoldenstrider.RequiredItems.Add("LinenThread", 1);
        bowgoldenstrider.RequiredUpgradeItems.Add("WoodTarred_DO", 12);
        bowgoldenstrider.RequiredUpgradeItems.Add("BlackMetal", 5);
        bowgoldenstrider.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowgoldenstrider.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bowsapphirefalcon =
            new ItemManager.Item("hunter_legacy", "BowSapphireFalcon_DO", "assets");
        bowsapphirefalcon.Crafting.Add("HunterTable_DO", 2);
        bowsapphirefalcon.RequiredItems.Add("Carapace", 20);
        bowsapphirefalcon.RequiredItems.Add("Eitr", 8);
        bowsapphirefalcon.RequiredItems.Add("LeatherSapped_DO", 3);
        bowsapphirefalcon.RequiredItems.Add("Feathers", 16);
        bowsapphirefalcon.RequiredUpgradeItems.Add("Carapace", 7);
        bowsapphirefalcon.RequiredUpgradeItems.Add("Eitr", 4);
        bowsapphirefalcon.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowsapphirefalcon.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        ItemManager.Item bowashenexile =
            new ItemManager.Item("hunter_legacy", "BowAshenExile_DO", "assets");
        bowashenexile.Crafting.Add("HunterTable_DO", 3);
        bowashenexile.RequiredItems.Add("FlametalNew", 10);
        bowashenexile.RequiredItems.Add("Eitr", 18);
        bowashenexile.RequiredItems.Add("LeatherCharred_DO", 3);
        bowashenexile.RequiredItems.Add("MorgenSinew", 2);
        bowashenexile.RequiredUpgradeItems.Add("FlametalNew", 4);
        bowashenexile.RequiredUpgradeItems.Add("Eitr", 6);
        bowashenexile.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(bowashenexile.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);


        // Made at level 3 from 12 FlametalNew, 15 Eitr, 3 LeatherCharred_DO and 2 MorgenSinew. It
        // is the last item declared before the quiver slot setup and TextureQualitySystem.Finish.
        ItemManager.Item crossbow_DemonHunter =
            new ItemManager.Item("hunter_legacy", "CrossbowDemonHunter_DO", "assets");
        crossbow_DemonHunter.Crafting.Add("HunterTable_DO", 3);
        crossbow_DemonHunter.RequiredItems.Add("FlametalNew", 12);
        crossbow_DemonHunter.RequiredItems.Add("Eitr", 15);
        crossbow_DemonHunter.RequiredItems.Add("LeatherCharred_DO", 3);
        crossbow_DemonHunter.RequiredItems.Add("MorgenSinew", 2);
        crossbow_DemonHunter.RequiredUpgradeItems.Add("FlametalNew", 4);
        crossbow_DemonHunter.RequiredUpgradeItems.Add("Eitr", 5);
        crossbow_DemonHunter.CraftAmount = 1;

        PieceManager.MaterialReplacer.RegisterGameObjectForShaderSwap(crossbow_DemonHunter.Prefab,
            PieceManager.MaterialReplacer.ShaderType.UseUnityShader);

        // By this point every quiver item has been declared. This API check, not the
        // soft-dependency attribute at the top, decides whether a quiver slot is requested; the
        // attribute only orders loading.
        if (Hunter_Legacy.AzuExtendedPlayerInventory.API.IsLoaded())
        {
            // AddSlot receives a "$"-prefixed localization token as the slot name, a getter for
            // the equipped quiver and a predicate for what the slot accepts. Both delegates rest
            // on the same IsQuiverItem test, so what the slot reports and what it accepts stay
            // consistent. The returned flag is only logged, and Awake continues either way.
            bool registered = Hunter_Legacy.AzuExtendedPlayerInventory.API.AddSlot(
                "$quiver_DO",
                GetEquippedQuiverItem,
                IsQuiverItem);

            Hunter_LegacyLogger.LogInfo(
                $"[Quiver] AzuExtendedPlayerInventory detected. Quiver slot added: {registered}");
        }
        else
        {
            // This branch writes only a log line; Awake registers nothing extra for it.
            Hunter_LegacyLogger.LogInfo(
                "[Quiver] AzuExtendedPlayerInventory not detected. Falling back to Utility slot.");
        }


        // Called after the last item and piece constructor and before PatchAll. It closes the
        // window opened by TextureQualitySystem.Initialize right after the bundle was loaded, so
        // any item declared after this line would fall outside that window.
        TextureQualitySystem.Finish();
        // Applies every Harmony patch class in this assembly in one call. Until this point,
        // patched game methods still behave unpatched, including during all of the declarations
        // above.
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        // Started last, so file-change reloads can arrive only after Awake has bound every entry.
        SetupWatcher();
    }

    /// <summary>
    /// Unity calls this when the plugin object is destroyed. Save writes the in-memory value of
    /// every entry bound on this ConfigFile back to the .cfg file.
    /// </summary>
    private void OnDestroy()
    {
        Config.Save();
    }

    /// <summary>
    /// Watches the BepInEx config directory for this plugin's file name. Created, changed and
    /// renamed events all lead to ReadConfigValues. Deletions have no handler, so removing the file
    /// leaves the loaded values in place.
    /// </summary>
    private void SetupWatcher()
    {
        FileSystemWatcher watcher = _watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
        watcher.Changed += ReadConfigValues;
        watcher.Created += ReadConfigValues;
        watcher.Renamed += ReadConfigValues;
        // With subdirectories included, a file of the same name in a subfolder also raises events.
        // ReadConfigValues still reloads only the top-level file, the one it checks through
        // ConfigFileFullPath.
        watcher.IncludeSubdirectories = true;
        // Events are dispatched through BepInEx's ThreadingHelper, so ReadConfigValues and its
        // Config.Reload run on the Unity main thread rather than on the watcher's thread-pool
        // thread.
        watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
        // Enabled last, after the handlers and options are set, so no event is raised before the
        // watcher is fully configured.
        watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Runs once per watcher event. FileSystemWatcher often reports a single save as several
    /// Changed events, so one edit can reload the file more than once.
    /// </summary>
    private void ReadConfigValues(object sender, FileSystemEventArgs e)
    {
        // If nothing exists at the expected path, the event is ignored and the current values
        // stay. This happens, for example, when the event came from a same-named file in a
        // subfolder and the top-level file is absent.
        if (!File.Exists(ConfigFileFullPath))
        {
            return;
        }

        try
        {
            Hunter_LegacyPlugin.Hunter_LegacyLogger.LogDebug("ReadConfigValues called");
            // Re-reads the whole file into the entries already bound on this ConfigFile. Values
            // that Awake copied into static fields, such as EnableGeneratedConfigs or
            // RecipeResourceFallback.UseCustomResources, are not refreshed by this call.
            Config.Reload();
        }
        catch
        {
            // Any exception from the reload is caught and replaced by these two fixed error lines.
            // The exception's own message is not written, and the plugin keeps running.
            Hunter_LegacyPlugin.Hunter_LegacyLogger.LogError($"There was an issue loading your {ConfigFileName}");
            Hunter_LegacyPlugin.Hunter_LegacyLogger.LogError("Please check your config entries for spelling and format!");
        }
    }

    /// <summary>
    /// The field names match the options that the ConfigurationManager plugin looks for, by name,
    /// on objects passed in ConfigDescription tags, so they must keep these exact names. Each field
    /// is nullable, so an option left at null keeps ConfigurationManager's default.
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedType.Local")]
    [SuppressMessage("ReSharper", "UnusedMember.Local")]
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
    private class ConfigurationManagerAttributes
    {
        /// <summary>
        /// The "!" only silences the nullable-reference checker; the stored value is still plain
        /// null.
        /// </summary>
        [UsedImplicitly] public int? Order = null!;
        [UsedImplicitly] public bool? Browsable = null!;
        [UsedImplicitly] public string? Category = null!;
        [UsedImplicitly] public Action<ConfigEntryBase>? CustomDrawer = null!;
    }

    
    /// <summary>
    /// BepInEx stores the value in the .cfg by name, as On or Off. Every test in Awake is equality
    /// with Toggle.On, so On is the only value that enables a setting.
    /// </summary>
    public enum Toggle
    {
        On = 1,
        Off = 0
    }
    
    /// <summary>
    /// Returns null for a null player, or when no equipped item passes IsQuiverItem. Player is a
    /// Unity object, so the == null check also treats a destroyed Player as null.
    /// </summary>
    private static ItemDrop.ItemData? GetEquippedQuiverItem(Player player)
    {
        if (player == null) return null;

        // FirstOrDefault returns the first match in the order GetEquippedItems yields, so if two
        // quivers were somehow equipped together, only the first would be reported.
        return player.GetInventory().GetEquippedItems().FirstOrDefault(item => IsQuiverItem(item));
    }

    /// <summary>
    /// Holds a fixed list of the nine quiver prefab names declared in Awake. Matching is exact and
    /// case-sensitive, so adding a quiver means adding its name both to its ItemManager.Item
    /// declaration and to this switch.
    /// </summary>
    private static bool IsQuiverItem(ItemDrop.ItemData? item)
    {
        // The drop prefab is checked because the match is made on its name. An item with no drop
        // prefab is never treated as a quiver, and Unity's == also treats a destroyed prefab
        // reference as null.
        if (item == null || item.m_dropPrefab == null) return false;

        return item.m_dropPrefab.name switch
        {
            "ArmorForestSentinelQuiver_DO" => true,
            "ArmorSapphireFalconQuiver_DO" => true,
            "ArmorGraveMercenaryQuiver_DO" => true,
            "ArmorFrostpeakHarrierQuiver_DO" => true,
            "ArmorGoldenStriderQuiver_DO" => true,
            "ArmorNocturneArrowQuiver_DO" => true,
            "ArmorDreadRenegadeQuiver_DO" => true,
            "ArmorAshenExileQuiver_DO" => true,
            "ArmorDemonHunterQuiver_DO" => true,
            _ => false
        };
    }
    
  
    /// <summary>
    /// Every synced entry in the plugin goes through this helper. It binds the entry on this
    /// ConfigFile, registers it with ConfigSync and returns the bound entry, so callers read Value
    /// from the same object ServerSync is given.
    /// </summary>
    private ConfigEntry<T> config<[MeansImplicitUse] T>(string group, string name, T value,
        ConfigDescription description, bool synchronizedSetting = true)
    {
        // A new description is built because ConfigDescription's text cannot be changed after it
        // is created. Acceptable values and tags are carried over unchanged. For example, the lock
        // entry's text is stored with " [Synced with Server]" appended.
        ConfigDescription extendedDescription =
            new(
                description.Description +
                (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues, description.Tags);
        // Binding happens before registration, so ConfigSync receives an entry that already holds
        // either the value read from the file or the default.
        ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);
        
        // AddConfigEntry returns a wrapper, and SynchronizedConfig on that wrapper decides whether
        // the server pushes this entry's value. With false, the entry is still registered but
        // marked as not synced, and its description says so.
        var syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
        syncedConfigEntry.SynchronizedConfig = synchronizedSetting;
        
        return configEntry;
    }

    /// <summary>
    /// A convenience overload for a plain text description. It wraps the text in a
    /// ConfigDescription with no acceptable values or tags and forwards to the method above with
    /// the same synchronizedSetting.
    /// </summary>
    private ConfigEntry<T> config<[MeansImplicitUse] T>(string group, string name, T value, string description,
        bool synchronizedSetting = true) =>
        config(group, name, value, new ConfigDescription(description), synchronizedSetting);
}

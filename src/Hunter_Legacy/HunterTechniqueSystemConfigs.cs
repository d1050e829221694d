/*
 * Binds the Hunter Technique settings in a BepInEx config file, registers them with ServerSync,
 * and turns three pipe-delimited text entries into cached definition lists that the rest of the
 * mod reads through the public getters. Initialize binds every entry once and hooks each gameplay
 * and source entry's SettingChanged to RebuildDefinitionsFromConfig. The rebuild clears the four
 * static lists, rebuilds the two fixed technique definitions, parses each source text line by
 * line, drops duplicates, and then raises DefinitionsChanged. The same source texts are edited
 * through a custom Configuration Manager drawer: on each GUI pass it parses the text into editable
 * rows, draws them, and on any change serializes the rows back into the entry, which feeds the
 * same rebuild path. Which rows are shown expanded is kept across passes in static sets keyed by
 * list index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// All members are static, so the bound entries, the cached definition lists and the editor's
    /// expanded-row sets are shared process-wide. Until Initialize runs, the definition lists are
    /// empty and the UI getters return their literal fallbacks.
    /// </summary>
    public static class HunterTechniqueSystemConfigs
    {
        // =========================================================================
        // Debug Toggle
        // =========================================================================

        private const bool EnableConfigDebugLogs = false;

        // =========================================================================
        // Logging
        // =========================================================================

        private static void Log(string msg)
        {
        }

        // =========================================================================
        // Internal Constants
        // =========================================================================

        private const string ConfigSectionGeneral = "Hunter Technique System - General";
        private const string ConfigSectionSources = "Hunter Technique System - Sources";
        private const string ConfigSectionUI = "Hunter Technique System - UI";

        /// <summary>
        /// Bounds for a technique's required hits. ClampProgress and the AcceptableValueRange on
        /// both base-progress entries use this same pair, so a stored 0 becomes 1 and 1500 becomes
        /// 999.
        /// </summary>
        private const int MinProgressRequirement = 1;
        private const int MaxProgressRequirement = 999;

        /// <summary>
        /// Asset names copied into IconAssetName and ReadyIconAssetName of each definition. This
        /// file never loads them; it only passes the names on with the definitions.
        /// </summary>
        private const string ArcherIconAssetName = "Class_Archer_DO";
        private const string CrossbowmanIconAssetName = "Class_Crossbowman_DO";

        private const string ArcherReadyIconAssetName = "Class_Archer_Ready_DO";
        private const string CrossbowmanReadyIconAssetName = "Class_Crossbowman_Ready_DO";

        /// <summary>
        /// Text keys copied into OwnerNameKey and TechniqueNameKey. This file does not translate or
        /// look them up.
        /// </summary>
        private const string ArcherTechniqueOwnerNameKey = "$hunter_technique_owner_archer_DO";
        private const string CrossbowmanTechniqueOwnerNameKey = "$hunter_technique_owner_crossbowman_DO";

        private const string PhantomArrowTechniqueNameKey = "$hunter_technique_phantom_arrow_DO";
        private const string RapidReloadTechniqueNameKey = "$hunter_technique_rapid_reload_DO";

        // =========================================================================
        // Config State
        // =========================================================================

        private static ConfigFile _mainConfig;

        /// <summary>
        /// Master switch read by IsSystemEnabled. Changing it also triggers a rebuild, but the
        /// rebuild itself builds the same definitions whether the switch is on or off.
        /// </summary>
        private static ConfigEntry<bool> _enableHunterTechniqueSystem;

        /// <summary>
        /// Base hit counts per technique. The entry limits them to 1..999, and
        /// BuildTechniqueDefinitions clamps them again before storing them in BaseMaxProgress.
        /// </summary>
        private static ConfigEntry<int> _archerBaseMaxProgress;
        private static ConfigEntry<int> _crossbowmanBaseMaxProgress;

        /// <summary>
        /// Read through IsTechniqueFxEnabled; it also has a rebuild handler, though no definition
        /// field depends on it.
        /// </summary>
        private static ConfigEntry<bool> _enableTechniqueFx;

        /// <summary>
        /// The three source texts, one record per line. Only the activation entry is visible in
        /// Configuration Manager, and its custom drawer edits all three texts.
        /// </summary>
        private static ConfigEntry<string> _activationSourcesConfig;
        private static ConfigEntry<string> _progressModifierSourcesConfig;
        private static ConfigEntry<string> _onProcStatusEffectSourcesConfig;

        /// <summary>
        /// Client-side display settings, bound with synchronizedSetting false. Their getters read
        /// Value live each call, so no rebuild handler is attached to them.
        /// </summary>
        private static ConfigEntry<bool> _enableCustomUi;
        private static ConfigEntry<float> _uiPosX;
        private static ConfigEntry<float> _uiPosY;
        private static ConfigEntry<float> _uiIconScale;
        private static ConfigEntry<float> _uiTextOffsetX;
        private static ConfigEntry<float> _uiTextOffsetY;
        private static ConfigEntry<int> _uiTextFontSize;
        private static ConfigEntry<string> _uiTextColor;

        /// <summary>
        /// Set only at the end of Initialize, after the first rebuild. The Is...Enabled getters
        /// return false until then, and a second Initialize call returns early without rebinding
        /// anything.
        /// </summary>
        private static bool _initialized;

        // =========================================================================
        // Cached Runtime Definitions
        // =========================================================================

        private static readonly List<HunterTechniqueDef> TechniqueDefs = new List<HunterTechniqueDef>();
        /// <summary>
        /// Deduplicated source definitions, cleared and refilled in place by each rebuild. The
        /// public getters hand out these same list instances.
        /// </summary>
        private static readonly List<HunterTechniqueActivationSourceDef> ActivationSourceDefs = new List<HunterTechniqueActivationSourceDef>();
        private static readonly List<HunterTechniqueProgressModifierSourceDef> ProgressModifierSourceDefs = new List<HunterTechniqueProgressModifierSourceDef>();
        private static readonly List<HunterTechniqueOnProcStatusEffectSourceDef> OnProcStatusEffectSourceDefs = new List<HunterTechniqueOnProcStatusEffectSourceDef>();

        /// <summary>
        /// Labels for the source-type selection grid. DrawSourceTypeField maps index 0 to
        /// StatusEffect and index 1 to Item, so the order of these labels must stay the same.
        /// </summary>
        private static readonly string[] SourceTypeDisplayOptions =
        {
            "Status Effect",
            "Item"
        };

        /// <summary>
        /// Index 0 is Archer and index 1 is Crossbowman, matching the mapping in
        /// DrawConcreteTechniqueField.
        /// </summary>
        private static readonly string[] TechniqueDisplayOptions =
        {
            "Archer",
            "Crossbowman"
        };

        /// <summary>
        /// Index 0 is Any, 1 is Archer and 2 is Crossbowman, matching the mapping in
        /// DrawTriggerTechniqueField.
        /// </summary>
        private static readonly string[] TriggerTechniqueDisplayOptions =
        {
            "Any",
            "Archer",
            "Crossbowman"
        };

        // =========================================================================
        // Structured UI Row Models
        // =========================================================================

        private sealed class EditableActivationRow
        {
            /// <summary>
            /// Editor row for one activation line. Fields hold text, not enums, so the editor can
            /// keep values as typed; the source type and technique are normalized when parsed and
            /// again when serialized.
            /// </summary>
            public string DisplayName;
            public string SourceTypeRaw;
            public string SourceName;
            public string TechniqueRaw;
        }

        /// <summary>
        /// Editor row for one progress-modifier line. MaxProgressModifierRaw stays text so the
        /// field can be typed into freely, and NormalizeIntText turns it back into an integer
        /// string on save.
        /// </summary>
        private sealed class EditableProgressModifierRow
        {
            public string DisplayName;
            public string SourceTypeRaw;
            public string SourceName;
            public string TechniqueRaw;
            public string MaxProgressModifierRaw;
        }

        /// <summary>
        /// Editor row for one on-proc line. TriggerTechniqueRaw may be Any, unlike the technique
        /// field of the other two row kinds.
        /// </summary>
        private sealed class EditableOnProcRow
        {
            public string DisplayName;
            public string SourceTypeRaw;
            public string SourceName;
            public string TriggerTechniqueRaw;
            public string StatusEffectName;
        }

        // =========================================================================
        // Structured UI Expanded Row State
        // =========================================================================

        private static readonly HashSet<string> ExpandedActivationRows = new HashSet<string>();
        /// <summary>
        /// Like the activation set, these hold keys such as "progress_3" or "onproc_0" for rows
        /// drawn expanded. The keys are positional, so removing a row has to shift the keys of the
        /// rows below it.
        /// </summary>
        private static readonly HashSet<string> ExpandedProgressModifierRows = new HashSet<string>();
        private static readonly HashSet<string> ExpandedOnProcRows = new HashSet<string>();

        // =========================================================================
        // Public Definition Models
        // =========================================================================

        public sealed class HunterTechniqueDef
        {
            /// <summary>
            /// One definition per concrete technique. BaseMaxProgress is the clamped hit count from
            /// config, between 1 and 999; every other field comes from the constants above.
            /// </summary>
            public HunterTechniqueType TechniqueType;
            public string OwnerNameKey;
            public string TechniqueNameKey;
            public string IconAssetName;
            public string ReadyIconAssetName;
            public int BaseMaxProgress;
        }

        /// <summary>
        /// Parsed activation line: a source of the given type and name is tied to one concrete
        /// technique, never None or Any.
        /// </summary>
        public sealed class HunterTechniqueActivationSourceDef
        {
            public string DisplayName;
            public HunterTechniqueSourceType SourceType;
            public string SourceName;
            public HunterTechniqueType TechniqueType;
        }

        /// <summary>
        /// Parsed progress-modifier line. MaxProgressModifier is a nonzero signed count; the
        /// default text describes negative values as fewer required hits.
        /// </summary>
        public sealed class HunterTechniqueProgressModifierSourceDef
        {
            public string DisplayName;
            public HunterTechniqueSourceType SourceType;
            public string SourceName;
            public HunterTechniqueType TechniqueType;
            public int MaxProgressModifier;
        }

        /// <summary>
        /// Parsed on-proc line. TriggerTechnique may be Any, Archer or Crossbowman, and
        /// StatusEffectName is never blank.
        /// </summary>
        public sealed class HunterTechniqueOnProcStatusEffectSourceDef
        {
            public string DisplayName;
            public HunterTechniqueSourceType SourceType;
            public string SourceName;
            public HunterTechniqueType TriggerTechnique;
            public string StatusEffectName;
        }

        // =========================================================================
        // Change Notification
        // =========================================================================

        public static event Action DefinitionsChanged;

        // =========================================================================
        // Public API
        // =========================================================================

        public static void Initialize(ConfigFile config, ConfigSync configSync)
        {
            // A repeated call returns here, so entries are bound and handlers attached only once;
            // the config and configSync passed on a later call are ignored.
            if (_initialized)
            {
                Log("Initialize called more than once. Ignored.");
                return;
            }

            _mainConfig = config;

            // Gameplay entries use the default synchronizedSetting of true, so ServerSync
            // registers them as synchronized entries.
            _enableHunterTechniqueSystem = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Enable Hunter Technique System",
                true,
                "Enable or disable the Hunter Technique System.");

            // The AcceptableValueRange limits what the entry accepts to 1..999;
            // BuildTechniqueDefinitions still clamps the value again when building the definition.
            _archerBaseMaxProgress = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Archer Base Max Progress",
                5,
                new ConfigDescription(
                    "Base number of successful hits required to ready the Archer technique.",
                    new AcceptableValueRange<int>(MinProgressRequirement, MaxProgressRequirement)));

            _crossbowmanBaseMaxProgress = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Crossbowman Base Max Progress",
                5,
                new ConfigDescription(
                    "Base number of successful hits required to ready the Crossbowman technique.",
                    new AcceptableValueRange<int>(MinProgressRequirement, MaxProgressRequirement)));

            _enableTechniqueFx = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionGeneral,
                "Enable Technique FX",
                true,
                "Enable visual and sound effects triggered by Hunter Techniques.");

            // The activation text is the only visible source entry. Its CustomDrawer replaces the
            // normal text box with DrawCombinedSourcesConfig, which draws editors for all three
            // source texts. The empty DispName and HideSettingName keep the setting label out of
            // the layout, and HideDefaultButton removes the stock reset button, since the drawer
            // has its own Restore All Defaults buttons.
            _activationSourcesConfig = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionSources,
                "Technique Sources Editor",
                BuildDefaultActivationSourcesConfig(),
                new ConfigDescription(
                    "Configure sources that activate Hunter Techniques.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        DispName = "",
                        HideSettingName = true,
                        HideDefaultButton = true,
                        CustomDrawer = _ => DrawCombinedSourcesConfig()
                    }));

            // Browsable false hides this entry from Configuration Manager's list. It is still
            // saved and registered with ServerSync, and it is edited through the combined drawer
            // on the activation entry.
            _progressModifierSourcesConfig = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionSources,
                "Technique Progress Modifier Sources",
                BuildDefaultProgressModifierSourcesConfig(),
                new ConfigDescription(
                    "Configure sources that modify the number of successful hits required to ready Hunter Techniques.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Browsable = false
                    }));

            _onProcStatusEffectSourcesConfig = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionSources,
                "Technique On-Proc Status Effect Sources",
                BuildDefaultOnProcStatusEffectSourcesConfig(),
                new ConfigDescription(
                    "Configure sources that apply additional status effects when Hunter Techniques proc.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Browsable = false
                    }));

            // The trailing false marks each UI entry as not synchronized, so each client keeps its
            // own layout even when the gameplay config is synced.
            _enableCustomUi = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "Enable Custom UI",
                true,
                "Enable the custom Hunter Technique UI.",
                false);

            _uiPosX = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Position X",
                330f,
                "Horizontal position of the Hunter Technique UI.",
                false);

            _uiPosY = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Position Y",
                180f,
                "Vertical position of the Hunter Technique UI.",
                false);

            _uiIconScale = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Icon Scale",
                1.5f,
                "Scale of the Hunter Technique icon.",
                false);

            _uiTextOffsetX = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Text Offset X",
                0f,
                "Horizontal offset of the Hunter Technique progress text.",
                false);

            _uiTextOffsetY = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Text Offset Y",
                -49f,
                "Vertical offset of the Hunter Technique progress text.",
                false);

            _uiTextFontSize = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Text Font Size",
                11,
                "Font size of the Hunter Technique progress text.",
                false);

            _uiTextColor = BindSynced(
                _mainConfig,
                configSync,
                ConfigSectionUI,
                "UI Text Color",
                "#FFFFFF",
                "Color of the Hunter Technique progress text.",
                false);

            // Every gameplay and source entry rebuilds the cached definitions when its value
            // changes, including changes written by the editor drawers through BoxedValue. The UI
            // entries have no handler because their getters read Value directly.
            _enableHunterTechniqueSystem.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();
            _archerBaseMaxProgress.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();
            _crossbowmanBaseMaxProgress.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();
            _enableTechniqueFx.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();
            _activationSourcesConfig.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();
            _progressModifierSourcesConfig.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();
            _onProcStatusEffectSourcesConfig.SettingChanged += (_, __) => RebuildDefinitionsFromConfig();

            // The first rebuild runs before _initialized is set, so a DefinitionsChanged handler
            // subscribed before this call still sees IsInitialized and the Is...Enabled getters
            // return false during it.
            RebuildDefinitionsFromConfig();

            _initialized = true;
            Log("HunterTechniqueSystemConfigs initialized.");
        }

        public static bool IsInitialized()
        {
            return _initialized;
        }

        public static bool IsSystemEnabled()
        {
            // The null check covers calls made before Initialize has bound the entry.
            return _initialized && _enableHunterTechniqueSystem != null && _enableHunterTechniqueSystem.Value;
        }

        public static bool IsTechniqueFxEnabled()
        {
            return _initialized && _enableTechniqueFx != null && _enableTechniqueFx.Value;
        }

        public static bool IsCustomUiEnabled()
        {
            return _initialized && _enableCustomUi != null && _enableCustomUi.Value;
        }

        public static float GetUiPosX()
        {
            // The literal fallbacks equal the bound defaults, so callers get the same layout
            // before Initialize as with an untouched config.
            return _uiPosX?.Value ?? 330f;
        }

        public static float GetUiPosY()
        {
            return _uiPosY?.Value ?? 180f;
        }

        public static float GetUiIconScale()
        {
            return _uiIconScale?.Value ?? 1.5f;
        }

        public static float GetUiTextOffsetX()
        {
            return _uiTextOffsetX?.Value ?? 0f;
        }

        public static float GetUiTextOffsetY()
        {
            return _uiTextOffsetY?.Value ?? -49f;
        }

        public static int GetUiTextFontSize()
        {
            // Clamped to 1..128 here because the entry itself has no range: a stored 200 is
            // returned as 128 and a stored 0 as 1.
            return Mathf.Clamp(_uiTextFontSize?.Value ?? 11, 1, 128);
        }

        public static string GetUiTextColor()
        {
            return _uiTextColor?.Value ?? "#FFFFFF";
        }

        public static IReadOnlyList<HunterTechniqueDef> GetTechniqueDefs()
        {
            // Returns the live cached list, not a copy. It is cleared and refilled by every
            // rebuild, so callers should read it again after DefinitionsChanged rather than hold
            // items across a rebuild.
            return TechniqueDefs;
        }

        public static IReadOnlyList<HunterTechniqueActivationSourceDef> GetActivationSourceDefs()
        {
            return ActivationSourceDefs;
        }

        public static IReadOnlyList<HunterTechniqueProgressModifierSourceDef> GetProgressModifierSourceDefs()
        {
            return ProgressModifierSourceDefs;
        }

        public static IReadOnlyList<HunterTechniqueOnProcStatusEffectSourceDef> GetOnProcStatusEffectSourceDefs()
        {
            return OnProcStatusEffectSourceDefs;
        }

        public static HunterTechniqueDef GetTechniqueDef(HunterTechniqueType techniqueType)
        {
            // Linear scan over the built definitions. Returns the first match, or null when no
            // rebuild has run yet or when asked for None or Any, which are never built.
            for (int i = 0; i < TechniqueDefs.Count; i++)
            {
                HunterTechniqueDef def = TechniqueDefs[i];
                if (def == null)
                {
                    continue;
                }

                if (def.TechniqueType == techniqueType)
                {
                    return def;
                }
            }

            return null;
        }

        // =========================================================================
        // Definition Building
        // =========================================================================

        private static void RebuildDefinitionsFromConfig()
        {
            // The lists are cleared in place, not replaced, so references already handed out
            // through the getters see the new contents once the rebuild finishes.
            TechniqueDefs.Clear();
            ActivationSourceDefs.Clear();
            ProgressModifierSourceDefs.Clear();
            OnProcStatusEffectSourceDefs.Clear();

            BuildTechniqueDefinitions(TechniqueDefs);

            // Sources are parsed into temporary lists first and then copied over with duplicates
            // dropped, so the cached lists only ever receive unique entries.
            List<HunterTechniqueActivationSourceDef> parsedActivationSources =
                new List<HunterTechniqueActivationSourceDef>();

            List<HunterTechniqueProgressModifierSourceDef> parsedProgressModifierSources =
                new List<HunterTechniqueProgressModifierSourceDef>();

            List<HunterTechniqueOnProcStatusEffectSourceDef> parsedOnProcSources =
                new List<HunterTechniqueOnProcStatusEffectSourceDef>();

            // Before an entry is bound its value is null, which the parser treats as blank and
            // turns into no definitions.
            ParseActivationSourcesConfig(_activationSourcesConfig?.Value, parsedActivationSources);
            AddActivationSourcesWithDuplicateProtection(parsedActivationSources, ActivationSourceDefs);

            ParseProgressModifierSourcesConfig(_progressModifierSourcesConfig?.Value, parsedProgressModifierSources);
            AddProgressModifierSourcesWithDuplicateProtection(parsedProgressModifierSources, ProgressModifierSourceDefs);

            ParseOnProcStatusEffectSourcesConfig(_onProcStatusEffectSourcesConfig?.Value, parsedOnProcSources);
            AddOnProcSourcesWithDuplicateProtection(parsedOnProcSources, OnProcStatusEffectSourceDefs);

            Log(
                "Definitions rebuilt. " +
                $"Techniques={TechniqueDefs.Count}, " +
                $"ActivationSources={ActivationSourceDefs.Count}, " +
                $"ProgressModifierSources={ProgressModifierSourceDefs.Count}, " +
                $"OnProcStatusEffectSources={OnProcStatusEffectSourceDefs.Count}.");

            // Raised once after all four lists are complete, so handlers see a consistent set. It
            // fires on every rebuild, whether or not the resulting definitions differ from the
            // previous ones.
            DefinitionsChanged?.Invoke();
        }

        private static void BuildTechniqueDefinitions(List<HunterTechniqueDef> output)
        {
            if (output == null)
            {
                return;
            }

            // Archer and Crossbowman are always built, in this order, and only BaseMaxProgress
            // comes from config. A stored base of 5 stays 5; the ?? 5 fallback applies only before
            // the entry is bound.
            output.Add(new HunterTechniqueDef
            {
                TechniqueType = HunterTechniqueType.Archer,
                OwnerNameKey = ArcherTechniqueOwnerNameKey,
                TechniqueNameKey = PhantomArrowTechniqueNameKey,
                IconAssetName = ArcherIconAssetName,
                ReadyIconAssetName = ArcherReadyIconAssetName,
                BaseMaxProgress = ClampProgress(_archerBaseMaxProgress?.Value ?? 5)
            });

            output.Add(new HunterTechniqueDef
            {
                TechniqueType = HunterTechniqueType.Crossbowman,
                OwnerNameKey = CrossbowmanTechniqueOwnerNameKey,
                TechniqueNameKey = RapidReloadTechniqueNameKey,
                IconAssetName = CrossbowmanIconAssetName,
                ReadyIconAssetName = CrossbowmanReadyIconAssetName,
                BaseMaxProgress = ClampProgress(_crossbowmanBaseMaxProgress?.Value ?? 5)
            });
        }

        // =========================================================================
        // Default Config Builders
        // =========================================================================

        private static string BuildDefaultActivationSourcesConfig()
        {
            // Lines starting with # are dropped by ShouldSkipConfigLine, so the header lines
            // document the format without producing definitions. Lines are joined with \n, which
            // the parsers split on.
            return string.Join("\n", new[]
            {
                "# Format: DisplayName|SourceType|SourceName|TechniqueType",
                "# SourceType: StatusEffect or Item",
                "# TechniqueType: Archer, Crossbowman",

                "Forest Sentinel Armor|StatusEffect|SE_ForestSentinelArmor_DO|Archer",
                "Frostpeak Harrier Armor|StatusEffect|SE_FrostpeakHarrierArmor_DO|Archer",
                "Golden Strider Armor|StatusEffect|SE_GoldenStriderArmor_DO|Archer",
                "Nocturne Arrow Armor|StatusEffect|SE_NocturneArrowArmor_DO|Archer",
                "Sapphire Falcon Armor|StatusEffect|SE_SapphireFalconArmor_DO|Archer",
                "Ashen Exile Armor|StatusEffect|SE_AshenExileArmor_DO|Archer",

                "Grave Mercenary Armor|StatusEffect|SE_GraveMercenaryArmor_DO|Crossbowman",
                "Dread Renegade Armor|StatusEffect|SE_DreadRenegadeArmor_DO|Crossbowman",
                "Demon Hunter Armor|StatusEffect|SE_DemonHunterArmor_DO|Crossbowman"
            });
        }

        private static string BuildDefaultProgressModifierSourcesConfig()
        {
            // The Sapphire Falcon Utility item appears twice with different techniques. The
            // duplicate key includes the technique, so both lines survive and the item lowers the
            // requirement of each technique by 1.
            return string.Join("\n", new[]
            {
                "# Format: DisplayName|SourceType|SourceName|TechniqueType|MaxProgressModifier",
                "# SourceType: StatusEffect or Item",
                "# TechniqueType: Archer, Crossbowman",
                "# Negative values make the technique activate faster. Positive values make it slower.",
                "# Example: Swift Hunter Ring|Item|RingSwiftHunter_DO|Archer|-1",

                "Forest Sentinel Quiver|Item|ArmorForestSentinelQuiver_DO|Archer|-1",
                "Frostpeak Harrier Quiver|Item|ArmorFrostpeakHarrierQuiver_DO|Archer|-1",
                "Golden Strider Quiver|Item|ArmorGoldenStriderQuiver_DO|Archer|-1",
                "Nocturne Arrow Quiver|Item|ArmorNocturneArrowQuiver_DO|Archer|-2",
                "Sapphire Falcon Quiver|Item|ArmorSapphireFalconQuiver_DO|Archer|-1",
                "Ashen Exile Quiver|Item|ArmorAshenExileQuiver_DO|Archer|-1",

                "Sapphire Falcon Utility|Item|ArmorSapphireFalconUtility_DO|Archer|-1",
                "Sapphire Falcon Utility|Item|ArmorSapphireFalconUtility_DO|Crossbowman|-1",

                "Grave Mercenary Quiver|Item|ArmorGraveMercenaryQuiver_DO|Crossbowman|-1",
                "Dread Renegade Quiver|Item|ArmorDreadRenegadeQuiver_DO|Crossbowman|-1",
                "Demon Hunter Quiver|Item|ArmorDemonHunterQuiver_DO|Crossbowman|-1"
            });
        }

        private static string BuildDefaultOnProcStatusEffectSourcesConfig()
        {
            // The example lines start with #, so by default only the three trinket lines with an
            // Any trigger become on-proc definitions.
            return string.Join("\n", new[]
            {
                "# Format: DisplayName|SourceType|SourceName|TriggerTechnique|StatusEffectName",
                "# SourceType: StatusEffect or Item",
                "# TriggerTechnique: Any, Archer, Crossbowman",
                "# Example: Swift Hunt Ring|Item|RingSwiftHunt_DO|Any|SE_SwiftHunt_DO",
                "# Example: Windshot Ring|Item|RingWindshot_DO|Archer|SE_Windshot_DO",
                "# Example: Grave Mechanism|Item|RingGraveMechanism_DO|Crossbowman|SE_GraveMechanism_DO",

                "Frostpeak Harrier Trinket|Item|ArmorFrostpeakHarrierTrinket_DO|Any|SE_FrostpeakHarrierTrinket_DO",
                "Ashen Exile Trinket|Item|ArmorAshenExileTrinket_DO|Any|SE_AshenExileTrinket_DO",
                "Demon Hunter Trinket|Item|ArmorDemonHunterTrinket_DO|Any|SE_DemonHunterTrinket_DO"
            });
        }

        // =========================================================================
        // Parsing - Activation Sources
        // Format:
        // DisplayName|SourceType|SourceName|TechniqueType
        // =========================================================================

        private static void ParseActivationSourcesConfig(
            string raw,
            List<HunterTechniqueActivationSourceDef> output)
        {
            // A null output list or blank text yields nothing; malformed lines never throw, they
            // are only skipped one at a time.
            if (output == null || string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            // Splitting on both \n and \r with RemoveEmptyEntries handles \n, \r\n and \r endings
            // alike; the empty piece between \r and \n is discarded.
            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim() ?? string.Empty;

                if (ShouldSkipConfigLine(line))
                {
                    continue;
                }

                // Fields past the fourth are ignored, so "A|Item|B|Archer|extra" still parses; a
                // line with fewer than four fields is skipped.
                string[] fields = line.Split('|');
                if (fields.Length < 4)
                {
                    Log($"Skipped invalid activation source line. Expected 4 fields, got {fields.Length}: {line}");
                    continue;
                }

                // DisplayName may be empty; it is a label only and takes no part in validation or
                // duplicate checks.
                string displayName = fields[0].Trim();
                string sourceTypeRaw = fields[1].Trim();
                string sourceName = fields[2].Trim();
                string techniqueTypeRaw = fields[3].Trim();

                // Checks run in the order source type, technique, source name, and the first
                // failure skips the line. Enum.TryParse is called case-insensitively, so "item"
                // and "Item" both parse.
                if (!TryParseSourceType(sourceTypeRaw, out HunterTechniqueSourceType sourceType, line))
                {
                    continue;
                }

                // Only Archer or Crossbowman pass; None and Any are rejected for activation lines.
                if (!TryParseConcreteTechniqueType(techniqueTypeRaw, out HunterTechniqueType techniqueType, line))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    Log("Skipped activation source with empty SourceName: " + line);
                    continue;
                }

                output.Add(new HunterTechniqueActivationSourceDef
                {
                    DisplayName = displayName,
                    SourceType = sourceType,
                    SourceName = sourceName,
                    TechniqueType = techniqueType
                });
            }
        }

        // =========================================================================
        // Parsing - Progress Modifier Sources
        // Format:
        // DisplayName|SourceType|SourceName|TechniqueType|MaxProgressModifier
        // =========================================================================

        private static void ParseProgressModifierSourcesConfig(
            string raw,
            List<HunterTechniqueProgressModifierSourceDef> output)
        {
            if (output == null || string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim() ?? string.Empty;

                if (ShouldSkipConfigLine(line))
                {
                    continue;
                }

                string[] fields = line.Split('|');
                // Five fields are required here, the fifth being the signed modifier; extra fields
                // after it are ignored.
                if (fields.Length < 5)
                {
                    Log($"Skipped invalid progress modifier source line. Expected 5 fields, got {fields.Length}: {line}");
                    continue;
                }

                string displayName = fields[0].Trim();
                string sourceTypeRaw = fields[1].Trim();
                string sourceName = fields[2].Trim();
                string techniqueTypeRaw = fields[3].Trim();
                string modifierRaw = fields[4].Trim();

                if (!TryParseSourceType(sourceTypeRaw, out HunterTechniqueSourceType sourceType, line))
                {
                    continue;
                }

                if (!TryParseConcreteTechniqueType(techniqueTypeRaw, out HunterTechniqueType techniqueType, line))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    Log("Skipped progress modifier source with empty SourceName: " + line);
                    continue;
                }

                // Blank or non-integer text falls back to 0 and is skipped together with real
                // zeros: "-2" keeps -2, while "two" and "0" both drop the line.
                int maxProgressModifier = ParseIntFlexible(modifierRaw, 0);
                if (maxProgressModifier == 0)
                {
                    Log("Skipped progress modifier source with 0 modifier: " + line);
                    continue;
                }

                output.Add(new HunterTechniqueProgressModifierSourceDef
                {
                    DisplayName = displayName,
                    SourceType = sourceType,
                    SourceName = sourceName,
                    TechniqueType = techniqueType,
                    MaxProgressModifier = maxProgressModifier
                });
            }
        }

        // =========================================================================
        // Parsing - On-Proc Status Effects
        // Format:
        // DisplayName|SourceType|SourceName|TriggerTechnique|StatusEffectName
        // =========================================================================

        private static void ParseOnProcStatusEffectSourcesConfig(
            string raw,
            List<HunterTechniqueOnProcStatusEffectSourceDef> output)
        {
            if (output == null || string.IsNullOrWhiteSpace(raw))
            {
                return;
            }

            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim() ?? string.Empty;

                if (ShouldSkipConfigLine(line))
                {
                    continue;
                }

                string[] fields = line.Split('|');
                if (fields.Length < 5)
                {
                    Log($"Skipped invalid on-proc status effect source line. Expected 5 fields, got {fields.Length}: {line}");
                    continue;
                }

                string displayName = fields[0].Trim();
                string sourceTypeRaw = fields[1].Trim();
                string sourceName = fields[2].Trim();
                string triggerTechniqueRaw = fields[3].Trim();
                string statusEffectName = fields[4].Trim();

                if (!TryParseSourceType(sourceTypeRaw, out HunterTechniqueSourceType sourceType, line))
                {
                    continue;
                }

                // Unlike the other two parsers, Any is accepted as a trigger here; only None is
                // rejected.
                if (!TryParseTriggerTechniqueType(triggerTechniqueRaw, out HunterTechniqueType triggerTechnique, line))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    Log("Skipped on-proc source with empty SourceName: " + line);
                    continue;
                }

                // Both names must be present: "X|Item|Y|Any|" has five fields but an empty effect
                // name, so it is skipped.
                if (string.IsNullOrWhiteSpace(statusEffectName))
                {
                    Log("Skipped on-proc source with empty StatusEffectName: " + line);
                    continue;
                }

                output.Add(new HunterTechniqueOnProcStatusEffectSourceDef
                {
                    DisplayName = displayName,
                    SourceType = sourceType,
                    SourceName = sourceName,
                    TriggerTechnique = triggerTechnique,
                    StatusEffectName = statusEffectName
                });
            }
        }

        // =========================================================================
        // Duplicate Protection
        // =========================================================================

        private static void AddActivationSourcesWithDuplicateProtection(
            List<HunterTechniqueActivationSourceDef> input,
            List<HunterTechniqueActivationSourceDef> output)
        {
            if (input == null || output == null)
            {
                return;
            }

            // Ordinal comparison makes keys case-sensitive, so "SE_X" and "se_x" count as separate
            // sources.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < input.Count; i++)
            {
                HunterTechniqueActivationSourceDef def = input[i];
                if (def == null || string.IsNullOrWhiteSpace(def.SourceName))
                {
                    continue;
                }

                // The key leaves out DisplayName, so two lines that differ only in label collapse
                // to the first one; both produce, for example, "StatusEffect:SE_X:Archer" and the
                // later line is dropped. The enums contribute their member names to the key.
                string key = $"{def.SourceType}:{def.SourceName}:{def.TechniqueType}";
                if (!seen.Add(key))
                {
                    Log($"Skipped duplicate activation source '{key}'.");
                    continue;
                }

                output.Add(def);
            }
        }

        private static void AddProgressModifierSourcesWithDuplicateProtection(
            List<HunterTechniqueProgressModifierSourceDef> input,
            List<HunterTechniqueProgressModifierSourceDef> output)
        {
            if (input == null || output == null)
            {
                return;
            }

            // Ordinal, case-sensitive keys, as for activation sources.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < input.Count; i++)
            {
                HunterTechniqueProgressModifierSourceDef def = input[i];
                if (def == null || string.IsNullOrWhiteSpace(def.SourceName))
                {
                    continue;
                }

                // The key leaves out DisplayName and the modifier, so the first line for a source
                // and technique wins; a later line with a different modifier is dropped, not added
                // to it.
                string key = $"{def.SourceType}:{def.SourceName}:{def.TechniqueType}";
                if (!seen.Add(key))
                {
                    Log($"Skipped duplicate progress modifier source '{key}'.");
                    continue;
                }

                output.Add(def);
            }
        }

        private static void AddOnProcSourcesWithDuplicateProtection(
            List<HunterTechniqueOnProcStatusEffectSourceDef> input,
            List<HunterTechniqueOnProcStatusEffectSourceDef> output)
        {
            if (input == null || output == null)
            {
                return;
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < input.Count; i++)
            {
                HunterTechniqueOnProcStatusEffectSourceDef def = input[i];
                // Lines from the parser already pass these checks; the guard also keeps any other
                // input list from adding blank entries.
                if (def == null || string.IsNullOrWhiteSpace(def.SourceName) || string.IsNullOrWhiteSpace(def.StatusEffectName))
                {
                    continue;
                }

                // The key includes the status effect name, so one source can apply several
                // different effects on the same trigger, while an exact repeat is dropped.
                string key = $"{def.SourceType}:{def.SourceName}:{def.TriggerTechnique}:{def.StatusEffectName}";
                if (!seen.Add(key))
                {
                    Log($"Skipped duplicate on-proc source '{key}'.");
                    continue;
                }

                output.Add(def);
            }
        }

        // =========================================================================
        // Parsing Helpers
        // =========================================================================

        private static bool ShouldSkipConfigLine(string line)
        {
            // Callers pass trimmed lines, so a # after leading whitespace still marks a comment,
            // while a # later in the line stays part of a field.
            if (string.IsNullOrWhiteSpace(line))
            {
                return true;
            }

            return line.StartsWith("#", StringComparison.Ordinal);
        }

        private static bool TryParseSourceType(
            string raw,
            out HunterTechniqueSourceType sourceType,
            string fullLine)
        {
            // On failure Enum.TryParse leaves the out value at the enum's default, and the caller
            // skips the line.
            if (Enum.TryParse(raw, true, out sourceType))
            {
                return true;
            }

            Log($"Skipped line with invalid SourceType '{raw}'. Use StatusEffect or Item. Line: {fullLine}");
            return false;
        }

        private static bool TryParseConcreteTechniqueType(
            string raw,
            out HunterTechniqueType techniqueType,
            string fullLine)
        {
            // On failure the out value is forced to None, so callers never see a parsed Any or a
            // leftover value after a false return.
            if (Enum.TryParse(raw, true, out techniqueType) &&
                techniqueType != HunterTechniqueType.None &&
                techniqueType != HunterTechniqueType.Any)
            {
                return true;
            }

            techniqueType = HunterTechniqueType.None;
            Log($"Skipped line with invalid TechniqueType '{raw}'. Use Archer or Crossbowman. Line: {fullLine}");
            return false;
        }

        private static bool TryParseTriggerTechniqueType(
            string raw,
            out HunterTechniqueType techniqueType,
            string fullLine)
        {
            if (Enum.TryParse(raw, true, out techniqueType) &&
                techniqueType != HunterTechniqueType.None)
            {
                return true;
            }

            techniqueType = HunterTechniqueType.None;
            Log($"Skipped line with invalid TriggerTechnique '{raw}'. Use Any, Archer, or Crossbowman. Line: {fullLine}");
            return false;
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Integer accepts a leading sign and surrounding
        /// whitespace, so " +3 " gives 3; text outside int range fails to parse and returns the
        /// fallback.
        /// </summary>
        private static int ParseIntFlexible(string raw, int fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            if (int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                return parsed;
            }

            return fallback;
        }

        private static float ParseFloatFlexible(string raw, float fallback)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return fallback;
            }

            if (float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Mathf.Clamp returns the bound when the value is outside it, so -4 gives 1 and 1200 gives
        /// 999.
        /// </summary>
        private static int ClampProgress(int value)
        {
            return Mathf.Clamp(value, MinProgressRequirement, MaxProgressRequirement);
        }

        // =========================================================================
        // Config UI
        // =========================================================================

        private static void DrawCombinedSourcesConfig()
        {
            // Runs inside Configuration Manager's IMGUI drawing, which can call it several times
            // per frame for layout and repaint events, so all editor state lives in the entries'
            // text and the expanded-row sets rather than in locals.
            GUILayout.BeginVertical("box");

            GUILayout.Label("Hunter Technique Sources", new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold
            });

            GUILayout.Space(4f);

            // Each editor is given a freshly built default text, used both to classify rows
            // against the defaults and as the value written by its restore button.
            DrawActivationSourcesConfig(_activationSourcesConfig, BuildDefaultActivationSourcesConfig());
            GUILayout.Space(6f);
            DrawProgressModifierSourcesConfig(_progressModifierSourcesConfig, BuildDefaultProgressModifierSourcesConfig());
            GUILayout.Space(6f);
            DrawOnProcSourcesConfig(_onProcStatusEffectSourcesConfig, BuildDefaultOnProcStatusEffectSourcesConfig());

            GUILayout.EndVertical();
        }

        private static void DrawActivationSourcesConfig(ConfigEntryBase entry, string defaultRaw)
        {
            // Rows are parsed from the entry on every call, so the entry text is the only lasting
            // state; an edit survives only because changed rows are serialized back at the end.
            // Parsing normalizes type and technique, so a stored "item" shows as Item.
            List<EditableActivationRow> rows = ParseEditableActivationRows(entry?.BoxedValue as string ?? string.Empty);
            // Default rows keyed by type, name and technique decide the header color and whether
            // the R button appears.
            Dictionary<string, EditableActivationRow> defaultRowsByKey = BuildActivationRowsByKey(defaultRaw);

            bool changed = false;

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Activation Sources");
            GUILayout.FlexibleSpace();
            // Restore writes the whole default text, forgets expanded rows, rebuilds, and closes
            // both open layout groups before returning early, since GUILayout needs every Begin
            // matched by an End in the same pass.
            if (GUILayout.Button("Restore All Defaults", GUILayout.Width(150f)))
            {
                entry.BoxedValue = defaultRaw ?? string.Empty;
                ExpandedActivationRows.Clear();
                RebuildDefinitionsFromConfig();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }

            GUILayout.EndHorizontal();

            for (int i = 0; i < rows.Count; i++)
            {
                EditableActivationRow row = rows[i];
                // Expanded state is keyed by position, not by content, so it stays with a row only
                // while the row keeps its index.
                string rowKey = "activation_" + i;
                bool expanded = ExpandedActivationRows.Contains(rowKey);

                // A row matches a default when its normalized type, trimmed source name and
                // technique equal a default row's. Renaming only the display label of Forest
                // Sentinel Armor keeps the match and marks it modified; switching its technique to
                // Crossbowman finds no default and marks it custom.
                bool hasDefaultRow = defaultRowsByKey.TryGetValue(BuildActivationRowKey(row), out EditableActivationRow defaultRow);
                bool isModifiedRow = hasDefaultRow && !EditableActivationRowsEqual(row, defaultRow);
                bool isCustomRow = !hasDefaultRow;

                // Blank display names fall back to the source name in the header, the same rule
                // the serializer applies when saving.
                string displayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.SourceName : row.DisplayName;
                string header = displayName + "  |  " +
                                GetSourceTypeDisplayName(row.SourceTypeRaw) + "  |  " +
                                NormalizeConcreteTechniqueRaw(row.TechniqueRaw);
                header = ApplyRowHeaderColor(header, isCustomRow, isModifiedRow);

                GUILayout.BeginHorizontal("box");

                // Toggling only edits the static set; since expanded was read above, the new state
                // shows from the next pass.
                if (GUILayout.Button(expanded ? "▼" : "▶", GUILayout.Width(28f)))
                {
                    SetExpandedState(ExpandedActivationRows, rowKey, !expanded);
                }

                GUILayout.Label(header, new GUIStyle(GUI.skin.label) { richText = true });

                // Custom rows have no default to restore from, so they get no R button.
                if (!isCustomRow)
                {
                    if (GUILayout.Button("R", GUILayout.Width(28f)))
                    {
                        // Copies every field of the matching default into the row, which undoes a
                        // label edit, and flags the change so it is saved.
                        CopyActivationRow(defaultRow, row);
                        changed = true;
                    }
                }

                if (GUILayout.Button("X", GUILayout.Width(28f)))
                {
                    // After removal the index steps back so the row that moved into slot i is
                    // drawn next, and the horizontal group is closed before continue to keep
                    // layout calls balanced. The expanded keys below are shifted up so they stay
                    // with the same rows.
                    rows.RemoveAt(i);
                    ExpandedActivationRows.Remove(rowKey);
                    ShiftExpandedRowsUp(ExpandedActivationRows, "activation_", i, rows.Count);
                    changed = true;
                    i--;
                    GUILayout.EndHorizontal();
                    continue;
                }

                GUILayout.EndHorizontal();

                if (expanded)
                {
                    GUILayout.BeginVertical("box");

                    // The fields write through ref straight into the row object held in rows, so
                    // the later serialize picks them up; |= keeps any earlier change flag.
                    changed |= DrawStringField("Display Name", ref row.DisplayName);
                    changed |= DrawSourceTypeField(ref row.SourceTypeRaw);
                    changed |= DrawStringField("Source Name", ref row.SourceName);
                    changed |= DrawConcreteTechniqueField(ref row.TechniqueRaw);

                    GUILayout.EndVertical();
                }
            }

            GUILayout.Space(4f);

            if (GUILayout.Button("+ Add Activation Source"))
            {
                // The placeholder source name is not blank, so the new row survives serialization
                // and appears on the next pass; a row with a blank source name would be dropped on
                // save.
                rows.Add(new EditableActivationRow
                {
                    DisplayName = "New Activation Source",
                    SourceTypeRaw = "StatusEffect",
                    SourceName = "SourceNameHere",
                    TechniqueRaw = "Archer"
                });
                changed = true;
            }

            GUILayout.EndVertical();

            if (changed)
            {
                // Setting BoxedValue raises SettingChanged when the text differs, and the handler
                // bound in Initialize rebuilds the definitions. Rows that the runtime parser
                // rejects stay in the text and remain editable here.
                entry.BoxedValue = SerializeEditableActivationRows(rows);
            }
        }

        private static void DrawProgressModifierSourcesConfig(ConfigEntryBase entry, string defaultRaw)
        {
            // Parsing turns the modifier into integer text, so a stored "+2" reads back as "2".
            List<EditableProgressModifierRow> rows = ParseEditableProgressModifierRows(entry?.BoxedValue as string ?? string.Empty);
            // Default rows use the same key as activation rows; the modifier is not part of it, so
            // changing only the modifier marks a row modified, not custom.
            Dictionary<string, EditableProgressModifierRow> defaultRowsByKey = BuildProgressModifierRowsByKey(defaultRaw);

            bool changed = false;

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Progress Modifiers");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Restore All Defaults", GUILayout.Width(150f)))
            {
                entry.BoxedValue = defaultRaw ?? string.Empty;
                ExpandedProgressModifierRows.Clear();
                RebuildDefinitionsFromConfig();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }

            GUILayout.EndHorizontal();

            for (int i = 0; i < rows.Count; i++)
            {
                EditableProgressModifierRow row = rows[i];
                string rowKey = "progress_" + i;
                bool expanded = ExpandedProgressModifierRows.Contains(rowKey);

                bool hasDefaultRow = defaultRowsByKey.TryGetValue(BuildProgressModifierRowKey(row), out EditableProgressModifierRow defaultRow);
                bool isModifiedRow = hasDefaultRow && !EditableProgressModifierRowsEqual(row, defaultRow);
                bool isCustomRow = !hasDefaultRow;

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.SourceName : row.DisplayName;
                // The header shows the modifier with an explicit sign: -1 stays -1, 2 shows as +2,
                // and text that is not a number shows 0.
                string modifierText = NormalizeSignedIntText(row.MaxProgressModifierRaw, "0");

                string header = displayName + "  |  " +
                                GetSourceTypeDisplayName(row.SourceTypeRaw) + "  |  " +
                                NormalizeConcreteTechniqueRaw(row.TechniqueRaw) + "  |  " +
                                modifierText + " Required Hits";
                header = ApplyRowHeaderColor(header, isCustomRow, isModifiedRow);

                GUILayout.BeginHorizontal("box");

                if (GUILayout.Button(expanded ? "▼" : "▶", GUILayout.Width(28f)))
                {
                    SetExpandedState(ExpandedProgressModifierRows, rowKey, !expanded);
                }

                GUILayout.Label(header, new GUIStyle(GUI.skin.label) { richText = true });

                if (!isCustomRow)
                {
                    // Restores label and modifier from the matching default, since the key fields
                    // already agree.
                    if (GUILayout.Button("R", GUILayout.Width(28f)))
                    {
                        CopyProgressModifierRow(defaultRow, row);
                        changed = true;
                    }
                }

                if (GUILayout.Button("X", GUILayout.Width(28f)))
                {
                    rows.RemoveAt(i);
                    ExpandedProgressModifierRows.Remove(rowKey);
                    ShiftExpandedRowsUp(ExpandedProgressModifierRows, "progress_", i, rows.Count);
                    changed = true;
                    i--;
                    GUILayout.EndHorizontal();
                    continue;
                }

                GUILayout.EndHorizontal();

                if (expanded)
                {
                    GUILayout.BeginVertical("box");

                    changed |= DrawStringField("Display Name", ref row.DisplayName);
                    changed |= DrawSourceTypeField(ref row.SourceTypeRaw);
                    changed |= DrawStringField("Source Name", ref row.SourceName);
                    changed |= DrawConcreteTechniqueField(ref row.TechniqueRaw);
                    // The modifier is a free text field; whatever is typed is turned into an
                    // integer on save, so non-numeric text is saved as 0.
                    changed |= DrawStringField("Progress Modifier", ref row.MaxProgressModifierRaw);

                    GUILayout.EndVertical();
                }
            }

            GUILayout.Space(4f);

            if (GUILayout.Button("+ Add Progress Modifier"))
            {
                // New rows start as an Item source with a modifier of -1, and the placeholder
                // source name keeps them from being dropped on save.
                rows.Add(new EditableProgressModifierRow
                {
                    DisplayName = "New Progress Modifier",
                    SourceTypeRaw = "Item",
                    SourceName = "SourceNameHere",
                    TechniqueRaw = "Archer",
                    MaxProgressModifierRaw = "-1"
                });
                changed = true;
            }

            GUILayout.EndVertical();

            if (changed)
            {
                // Rows whose modifier normalizes to 0 are kept, so clearing the field to retype it
                // keeps the row; the definitions skip a 0 modifier.
                entry.BoxedValue = SerializeEditableProgressModifierRows(rows);
            }
        }

        private static void DrawOnProcSourcesConfig(ConfigEntryBase entry, string defaultRaw)
        {
            // The on-proc editor follows the same parse, draw and serialize cycle as the other two
            // sections.
            List<EditableOnProcRow> rows = ParseEditableOnProcRows(entry?.BoxedValue as string ?? string.Empty);
            Dictionary<string, EditableOnProcRow> defaultRowsByKey = BuildOnProcRowsByKey(defaultRaw);

            bool changed = false;

            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label("On-Proc Effects");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Restore All Defaults", GUILayout.Width(150f)))
            {
                entry.BoxedValue = defaultRaw ?? string.Empty;
                ExpandedOnProcRows.Clear();
                RebuildDefinitionsFromConfig();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                return;
            }

            GUILayout.EndHorizontal();

            for (int i = 0; i < rows.Count; i++)
            {
                EditableOnProcRow row = rows[i];
                string rowKey = "onproc_" + i;
                bool expanded = ExpandedOnProcRows.Contains(rowKey);

                // This key includes the status effect name, so editing the effect makes the row
                // custom, while editing only the display name marks it modified.
                bool hasDefaultRow = defaultRowsByKey.TryGetValue(BuildOnProcRowKey(row), out EditableOnProcRow defaultRow);
                bool isModifiedRow = hasDefaultRow && !EditableOnProcRowsEqual(row, defaultRow);
                bool isCustomRow = !hasDefaultRow;

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName) ? row.SourceName : row.DisplayName;
                // The header shows the trigger, which reads Any whenever the stored text is
                // neither Archer nor Crossbowman, followed by the effect name as stored.
                string header = displayName + "  |  " +
                                GetSourceTypeDisplayName(row.SourceTypeRaw) + "  |  " +
                                NormalizeTriggerTechniqueRaw(row.TriggerTechniqueRaw) + "  |  " +
                                row.StatusEffectName;
                header = ApplyRowHeaderColor(header, isCustomRow, isModifiedRow);

                GUILayout.BeginHorizontal("box");

                if (GUILayout.Button(expanded ? "▼" : "▶", GUILayout.Width(28f)))
                {
                    SetExpandedState(ExpandedOnProcRows, rowKey, !expanded);
                }

                GUILayout.Label(header, new GUIStyle(GUI.skin.label) { richText = true });

                if (!isCustomRow)
                {
                    if (GUILayout.Button("R", GUILayout.Width(28f)))
                    {
                        CopyOnProcRow(defaultRow, row);
                        changed = true;
                    }
                }

                if (GUILayout.Button("X", GUILayout.Width(28f)))
                {
                    rows.RemoveAt(i);
                    ExpandedOnProcRows.Remove(rowKey);
                    ShiftExpandedRowsUp(ExpandedOnProcRows, "onproc_", i, rows.Count);
                    changed = true;
                    i--;
                    GUILayout.EndHorizontal();
                    continue;
                }

                GUILayout.EndHorizontal();

                if (expanded)
                {
                    GUILayout.BeginVertical("box");

                    changed |= DrawStringField("Display Name", ref row.DisplayName);
                    changed |= DrawSourceTypeField(ref row.SourceTypeRaw);
                    changed |= DrawStringField("Source Name", ref row.SourceName);
                    changed |= DrawTriggerTechniqueField(ref row.TriggerTechniqueRaw);
                    changed |= DrawStringField("Status Effect", ref row.StatusEffectName);

                    GUILayout.EndVertical();
                }
            }

            GUILayout.Space(4f);

            if (GUILayout.Button("+ Add On-Proc Effect"))
            {
                // The new row uses placeholder names for both source and effect because the
                // serializer drops rows missing either one.
                rows.Add(new EditableOnProcRow
                {
                    DisplayName = "New On-Proc Effect",
                    SourceTypeRaw = "Item",
                    SourceName = "SourceNameHere",
                    TriggerTechniqueRaw = "Any",
                    StatusEffectName = "SE_StatusEffectNameHere"
                });
                changed = true;
            }

            GUILayout.EndVertical();

            if (changed)
            {
                // Serializing drops rows whose source or effect name is blank after sanitizing, so
                // clearing either field removes the row from the saved text.
                entry.BoxedValue = SerializeEditableOnProcRows(rows);
            }
        }

        private static bool DrawStringField(string label, ref string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(135f));
            // A null value is shown as empty text, and that empty text is also what the comparison
            // below uses.
            string newValue = GUILayout.TextField(value ?? string.Empty);
            GUILayout.EndHorizontal();

            // Ordinal comparison means a change of case alone counts as an edit; returning false
            // for identical text keeps the entry from being rewritten on every pass.
            if (string.Equals(newValue, value ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }

            value = newValue;
            return true;
        }

        private static bool DrawSourceTypeField(ref string raw)
        {
            // Anything that does not normalize to Item, including blank or unknown text, is shown
            // and saved as StatusEffect.
            int currentIndex = IsItemSourceTypeRaw(raw) ? 1 : 0;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Source Type", GUILayout.Width(135f));
            int newIndex = GUILayout.SelectionGrid(currentIndex, SourceTypeDisplayOptions, 2);
            GUILayout.EndHorizontal();

            if (newIndex == currentIndex)
            {
                return false;
            }

            // A value is written only when the selection changes, and it is always one of the two
            // canonical names.
            raw = newIndex == 1 ? "Item" : "StatusEffect";
            return true;
        }

        private static bool DrawConcreteTechniqueField(ref string raw)
        {
            // Anything other than Crossbowman, compared without case, selects Archer.
            int currentIndex =
                string.Equals(NormalizeConcreteTechniqueRaw(raw), "Crossbowman", StringComparison.Ordinal)
                    ? 1
                    : 0;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Technique", GUILayout.Width(135f));
            int newIndex = GUILayout.SelectionGrid(currentIndex, TechniqueDisplayOptions, 2);
            GUILayout.EndHorizontal();

            if (newIndex == currentIndex)
            {
                return false;
            }

            raw = newIndex == 1 ? "Crossbowman" : "Archer";
            return true;
        }

        private static bool DrawTriggerTechniqueField(ref string raw)
        {
            string normalized = NormalizeTriggerTechniqueRaw(raw);
            // Indices follow TriggerTechniqueDisplayOptions; text that is not Archer or
            // Crossbowman selects Any.
            int currentIndex =
                normalized == "Archer" ? 1 :
                normalized == "Crossbowman" ? 2 :
                0;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Trigger Technique", GUILayout.Width(135f));
            int newIndex = GUILayout.SelectionGrid(currentIndex, TriggerTechniqueDisplayOptions, 3);
            GUILayout.EndHorizontal();

            if (newIndex == currentIndex)
            {
                return false;
            }

            raw = newIndex == 2 ? "Crossbowman" :
                  newIndex == 1 ? "Archer" :
                  "Any";
            return true;
        }

        /// <summary>
        /// After the row at removedIndex is deleted, the rows below it move up one, and their
        /// expanded state with them. rowCount is the number of rows left.
        /// </summary>
        private static void ShiftExpandedRowsUp(HashSet<string> set, string keyPrefix, int removedIndex, int rowCount)
        {
            // Old indices run from removedIndex+1 up to the old last index, which equals the new
            // rowCount. With five rows, deleting index 1 leaves four, the loop visits 2, 3 and 4,
            // and "activation_3" moves to "activation_2"; ascending order works because each
            // target key was just vacated by the removal or by the previous step.
            for (int rowIndex = removedIndex + 1; rowIndex <= rowCount; rowIndex++)
            {
                if (set.Remove(keyPrefix + rowIndex))
                {
                    set.Add(keyPrefix + (rowIndex - 1));
                }
            }
        }

        private static void SetExpandedState(HashSet<string> set, string key, bool expanded)
        {
            // A null set or blank key is ignored; Add and Remove on a HashSet do nothing for a key
            // already present or absent.
            if (set == null || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            if (expanded)
            {
                set.Add(key);
            }
            else
            {
                set.Remove(key);
            }
        }

        private static string ApplyRowHeaderColor(string header, bool isCustomRow, bool isModifiedRow)
        {
            // A row with no matching default gets one color tag, and that check comes first; a row
            // that matches a default but differs in some field gets the other; exact defaults stay
            // plain. The label style enables richText so these tags are applied.
            if (isCustomRow)
            {
                return "<color=#86D9FF>" + header + "</color>";
            }

            if (isModifiedRow)
            {
                return "<color=#FFD37A>" + header + "</color>";
            }

            return header;
        }

        private static string GetSourceTypeDisplayName(string raw)
        {
            // Header label only; the saved text uses the unspaced form from
            // NormalizeSourceTypeRaw.
            return IsItemSourceTypeRaw(raw) ? "Item" : "Status Effect";
        }

        private static bool IsItemSourceTypeRaw(string raw)
        {
            // Comparison is on the normalized form, so "item" and "Item_Stat" both count as Item.
            return string.Equals(
                NormalizeSourceTypeRaw(raw),
                "Item",
                StringComparison.Ordinal);
        }

        private static string NormalizeSourceTypeRaw(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "StatusEffect";
            }

            // Spaces, underscores and hyphens are stripped before comparing, so "item", " Item "
            // and "Item_Stat" all give Item; every other value, including blank, gives
            // StatusEffect.
            string normalized = raw
                .Trim()
                .Replace(" ", "")
                .Replace("_", "")
                .Replace("-", "");

            if (string.Equals(normalized, "Item", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "ItemStat", StringComparison.OrdinalIgnoreCase))
            {
                return "Item";
            }

            return "StatusEffect";
        }

        private static string NormalizeConcreteTechniqueRaw(string raw)
        {
            // Only Crossbowman, ignoring case and outer spaces, gives Crossbowman; blank text, Any
            // or a typo all give Archer.
            return string.Equals(raw?.Trim(), "Crossbowman", StringComparison.OrdinalIgnoreCase)
                ? "Crossbowman"
                : "Archer";
        }

        private static string NormalizeTriggerTechniqueRaw(string raw)
        {
            // Archer and Crossbowman are matched without case; everything else, including blank
            // text, gives Any.
            if (string.Equals(raw?.Trim(), "Archer", StringComparison.OrdinalIgnoreCase))
            {
                return "Archer";
            }

            if (string.Equals(raw?.Trim(), "Crossbowman", StringComparison.OrdinalIgnoreCase))
            {
                return "Crossbowman";
            }

            return "Any";
        }

        private static string NormalizeSignedIntText(string raw, string fallback)
        {
            // The fallback text is parsed too, so "0" gives 0. A plus sign is added only for
            // positives: 3 gives "+3", 0 gives "0", -2 gives "-2".
            int fallbackInt = ParseIntFlexible(fallback, 0);
            int value = ParseIntFlexible(raw, fallbackInt);

            if (value <= 0)
            {
                return value.ToString(CultureInfo.InvariantCulture);
            }

            return "+" + value.ToString(CultureInfo.InvariantCulture);
        }

        private static string NormalizeIntText(string raw, string fallback)
        {
            // No plus sign is added, so "+3" gives "3". Used both for saving and for comparing
            // modifiers, which makes "+3" and "3" equal.
            int fallbackInt = ParseIntFlexible(fallback, 0);
            int value = ParseIntFlexible(raw, fallbackInt);
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string SanitizeConfigField(string raw)
        {
            // Pipes and line breaks are removed because they separate fields and lines in the
            // saved text, so "A|B" becomes "AB"; trimming runs last.
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            return raw
                .Replace("|", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty)
                .Trim();
        }

        private static string BuildActivationRowKey(EditableActivationRow row)
        {
            // The key leaves out DisplayName so a renamed row still matches its default; a null
            // row gives an empty key, which the map builders skip.
            if (row == null)
            {
                return string.Empty;
            }

            return NormalizeSourceTypeRaw(row.SourceTypeRaw) + "|" +
                   (row.SourceName?.Trim() ?? string.Empty) + "|" +
                   NormalizeConcreteTechniqueRaw(row.TechniqueRaw);
        }

        private static string BuildProgressModifierRowKey(EditableProgressModifierRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            // Same key shape as activation rows; the modifier is compared separately in
            // EditableProgressModifierRowsEqual.
            return NormalizeSourceTypeRaw(row.SourceTypeRaw) + "|" +
                   (row.SourceName?.Trim() ?? string.Empty) + "|" +
                   NormalizeConcreteTechniqueRaw(row.TechniqueRaw);
        }

        private static string BuildOnProcRowKey(EditableOnProcRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            // On-proc keys also include the trimmed status effect name, matching the runtime
            // duplicate key.
            return NormalizeSourceTypeRaw(row.SourceTypeRaw) + "|" +
                   (row.SourceName?.Trim() ?? string.Empty) + "|" +
                   NormalizeTriggerTechniqueRaw(row.TriggerTechniqueRaw) + "|" +
                   (row.StatusEffectName?.Trim() ?? string.Empty);
        }

        private static Dictionary<string, EditableActivationRow> BuildActivationRowsByKey(string raw)
        {
            // Later rows with the same key overwrite earlier ones through the indexer, so the last
            // matching default wins instead of throwing on a repeated key.
            Dictionary<string, EditableActivationRow> map =
                new Dictionary<string, EditableActivationRow>(StringComparer.Ordinal);

            List<EditableActivationRow> rows = ParseEditableActivationRows(raw);
            for (int i = 0; i < rows.Count; i++)
            {
                EditableActivationRow row = rows[i];
                string key = BuildActivationRowKey(row);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    map[key] = row;
                }
            }

            return map;
        }

        private static Dictionary<string, EditableProgressModifierRow> BuildProgressModifierRowsByKey(string raw)
        {
            // Same construction as the activation map, over progress-modifier rows.
            Dictionary<string, EditableProgressModifierRow> map =
                new Dictionary<string, EditableProgressModifierRow>(StringComparer.Ordinal);

            List<EditableProgressModifierRow> rows = ParseEditableProgressModifierRows(raw);
            for (int i = 0; i < rows.Count; i++)
            {
                EditableProgressModifierRow row = rows[i];
                string key = BuildProgressModifierRowKey(row);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    map[key] = row;
                }
            }

            return map;
        }

        private static Dictionary<string, EditableOnProcRow> BuildOnProcRowsByKey(string raw)
        {
            // Same construction, keyed with the effect name included.
            Dictionary<string, EditableOnProcRow> map =
                new Dictionary<string, EditableOnProcRow>(StringComparer.Ordinal);

            List<EditableOnProcRow> rows = ParseEditableOnProcRows(raw);
            for (int i = 0; i < rows.Count; i++)
            {
                EditableOnProcRow row = rows[i];
                string key = BuildOnProcRowKey(row);
                if (!string.IsNullOrWhiteSpace(key))
                {
                    map[key] = row;
                }
            }

            return map;
        }

        private static bool EditableActivationRowsEqual(EditableActivationRow a, EditableActivationRow b)
        {
            // A null on either side counts as different. Display and source names compare exactly
            // after null becomes empty; type and technique compare after normalization, so "item"
            // equals "Item".
            if (a == null || b == null)
            {
                return false;
            }

            return
                string.Equals(a.DisplayName ?? string.Empty, b.DisplayName ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(NormalizeSourceTypeRaw(a.SourceTypeRaw), NormalizeSourceTypeRaw(b.SourceTypeRaw), StringComparison.Ordinal) &&
                string.Equals(a.SourceName ?? string.Empty, b.SourceName ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(NormalizeConcreteTechniqueRaw(a.TechniqueRaw), NormalizeConcreteTechniqueRaw(b.TechniqueRaw), StringComparison.Ordinal);
        }

        private static bool EditableProgressModifierRowsEqual(EditableProgressModifierRow a, EditableProgressModifierRow b)
        {
            // The modifiers compare as normalized integers, so "-1" and "+-1"-free forms like "
            // -1" match, while "+2" and "2" also count as equal.
            if (a == null || b == null)
            {
                return false;
            }

            return
                string.Equals(a.DisplayName ?? string.Empty, b.DisplayName ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(NormalizeSourceTypeRaw(a.SourceTypeRaw), NormalizeSourceTypeRaw(b.SourceTypeRaw), StringComparison.Ordinal) &&
                string.Equals(a.SourceName ?? string.Empty, b.SourceName ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(NormalizeConcreteTechniqueRaw(a.TechniqueRaw), NormalizeConcreteTechniqueRaw(b.TechniqueRaw), StringComparison.Ordinal) &&
                string.Equals(NormalizeIntText(a.MaxProgressModifierRaw, "0"), NormalizeIntText(b.MaxProgressModifierRaw, "0"), StringComparison.Ordinal);
        }

        private static bool EditableOnProcRowsEqual(EditableOnProcRow a, EditableOnProcRow b)
        {
            // The effect name compares exactly, so a case change there marks the row as differing
            // from its default.
            if (a == null || b == null)
            {
                return false;
            }

            return
                string.Equals(a.DisplayName ?? string.Empty, b.DisplayName ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(NormalizeSourceTypeRaw(a.SourceTypeRaw), NormalizeSourceTypeRaw(b.SourceTypeRaw), StringComparison.Ordinal) &&
                string.Equals(a.SourceName ?? string.Empty, b.SourceName ?? string.Empty, StringComparison.Ordinal) &&
                string.Equals(NormalizeTriggerTechniqueRaw(a.TriggerTechniqueRaw), NormalizeTriggerTechniqueRaw(b.TriggerTechniqueRaw), StringComparison.Ordinal) &&
                string.Equals(a.StatusEffectName ?? string.Empty, b.StatusEffectName ?? string.Empty, StringComparison.Ordinal);
        }

        private static void CopyActivationRow(EditableActivationRow source, EditableActivationRow target)
        {
            // Copies every field from the default row into the editable row, so the restored
            // values are saved on the next serialize.
            if (source == null || target == null)
            {
                return;
            }

            target.DisplayName = source.DisplayName;
            target.SourceTypeRaw = source.SourceTypeRaw;
            target.SourceName = source.SourceName;
            target.TechniqueRaw = source.TechniqueRaw;
        }

        private static void CopyProgressModifierRow(EditableProgressModifierRow source, EditableProgressModifierRow target)
        {
            // Includes the modifier text, which is the field most likely to differ from the
            // default.
            if (source == null || target == null)
            {
                return;
            }

            target.DisplayName = source.DisplayName;
            target.SourceTypeRaw = source.SourceTypeRaw;
            target.SourceName = source.SourceName;
            target.TechniqueRaw = source.TechniqueRaw;
            target.MaxProgressModifierRaw = source.MaxProgressModifierRaw;
        }

        private static void CopyOnProcRow(EditableOnProcRow source, EditableOnProcRow target)
        {
            // Copies all five fields, including trigger and effect name.
            if (source == null || target == null)
            {
                return;
            }

            target.DisplayName = source.DisplayName;
            target.SourceTypeRaw = source.SourceTypeRaw;
            target.SourceName = source.SourceName;
            target.TriggerTechniqueRaw = source.TriggerTechniqueRaw;
            target.StatusEffectName = source.StatusEffectName;
        }

        private static List<EditableActivationRow> ParseEditableActivationRows(string raw)
        {
            List<EditableActivationRow> rows = new List<EditableActivationRow>();
            // Looser than the runtime parser: the type and technique are normalized rather than
            // validated, so a line with an unknown type still shows as an editable StatusEffect
            // row; only blanks, comments and lines with too few fields are dropped.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return rows;
            }

            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim() ?? string.Empty;
                if (ShouldSkipConfigLine(line))
                {
                    continue;
                }

                string[] fields = line.Split('|');
                if (fields.Length < 4)
                {
                    continue;
                }

                rows.Add(new EditableActivationRow
                {
                    DisplayName = fields[0].Trim(),
                    SourceTypeRaw = NormalizeSourceTypeRaw(fields[1]),
                    SourceName = fields[2].Trim(),
                    TechniqueRaw = NormalizeConcreteTechniqueRaw(fields[3])
                });
            }

            return rows;
        }

        private static List<EditableProgressModifierRow> ParseEditableProgressModifierRows(string raw)
        {
            List<EditableProgressModifierRow> rows = new List<EditableProgressModifierRow>();
            // Fields normalize as for activation rows, and the modifier becomes integer text, with
            // non-numbers turned into "0".
            if (string.IsNullOrWhiteSpace(raw))
            {
                return rows;
            }

            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim() ?? string.Empty;
                if (ShouldSkipConfigLine(line))
                {
                    continue;
                }

                string[] fields = line.Split('|');
                if (fields.Length < 5)
                {
                    continue;
                }

                rows.Add(new EditableProgressModifierRow
                {
                    DisplayName = fields[0].Trim(),
                    SourceTypeRaw = NormalizeSourceTypeRaw(fields[1]),
                    SourceName = fields[2].Trim(),
                    TechniqueRaw = NormalizeConcreteTechniqueRaw(fields[3]),
                    MaxProgressModifierRaw = NormalizeIntText(fields[4], "0")
                });
            }

            return rows;
        }

        private static List<EditableOnProcRow> ParseEditableOnProcRows(string raw)
        {
            List<EditableOnProcRow> rows = new List<EditableOnProcRow>();
            // Trigger text is normalized, so an unknown trigger shows as Any; names are only
            // trimmed.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return rows;
            }

            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim() ?? string.Empty;
                if (ShouldSkipConfigLine(line))
                {
                    continue;
                }

                string[] fields = line.Split('|');
                if (fields.Length < 5)
                {
                    continue;
                }

                rows.Add(new EditableOnProcRow
                {
                    DisplayName = fields[0].Trim(),
                    SourceTypeRaw = NormalizeSourceTypeRaw(fields[1]),
                    SourceName = fields[2].Trim(),
                    TriggerTechniqueRaw = NormalizeTriggerTechniqueRaw(fields[3]),
                    StatusEffectName = fields[4].Trim()
                });
            }

            return rows;
        }

        private static string SerializeEditableActivationRows(List<EditableActivationRow> rows)
        {
            // An empty row list saves as an empty string, which the runtime parser turns into no
            // definitions.
            if (rows == null || rows.Count == 0)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();

            for (int i = 0; i < rows.Count; i++)
            {
                EditableActivationRow row = rows[i];
                if (row == null)
                {
                    continue;
                }

                // Rows whose source name is blank after sanitizing are dropped on save, and a
                // blank display name is replaced by the source name.
                string sourceName = SanitizeConfigField(row.SourceName);
                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    continue;
                }

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName)
                    ? sourceName
                    : row.DisplayName;

                // Type and technique are written in canonical form, so saving rewrites
                // "x|item|Y|crossbowman" as "x|Item|Y|Crossbowman". The # header lines of the text
                // are not written back.
                lines.Add(
                    SanitizeConfigField(displayName) + "|" +
                    NormalizeSourceTypeRaw(row.SourceTypeRaw) + "|" +
                    sourceName + "|" +
                    NormalizeConcreteTechniqueRaw(row.TechniqueRaw));
            }

            return string.Join("\n", lines);
        }

        private static string SerializeEditableProgressModifierRows(List<EditableProgressModifierRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();

            for (int i = 0; i < rows.Count; i++)
            {
                EditableProgressModifierRow row = rows[i];
                if (row == null)
                {
                    continue;
                }

                string sourceName = SanitizeConfigField(row.SourceName);
                if (string.IsNullOrWhiteSpace(sourceName))
                {
                    continue;
                }

                // Saved without a plus sign: "+2" is written as "2", and non-numeric text as "0".
                string modifierText = NormalizeIntText(row.MaxProgressModifierRaw, "0");

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName)
                    ? sourceName
                    : row.DisplayName;

                lines.Add(
                    SanitizeConfigField(displayName) + "|" +
                    NormalizeSourceTypeRaw(row.SourceTypeRaw) + "|" +
                    sourceName + "|" +
                    NormalizeConcreteTechniqueRaw(row.TechniqueRaw) + "|" +
                    modifierText);
            }

            return string.Join("\n", lines);
        }

        private static string SerializeEditableOnProcRows(List<EditableOnProcRow> rows)
        {
            if (rows == null || rows.Count == 0)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();

            for (int i = 0; i < rows.Count; i++)
            {
                EditableOnProcRow row = rows[i];
                if (row == null)
                {
                    continue;
                }

                // Both names are sanitized before the blank check, so a name made only of pipes or
                // line breaks also drops the row.
                string sourceName = SanitizeConfigField(row.SourceName);
                string statusEffectName = SanitizeConfigField(row.StatusEffectName);

                if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(statusEffectName))
                {
                    continue;
                }

                string displayName = string.IsNullOrWhiteSpace(row.DisplayName)
                    ? sourceName
                    : row.DisplayName;

                lines.Add(
                    SanitizeConfigField(displayName) + "|" +
                    NormalizeSourceTypeRaw(row.SourceTypeRaw) + "|" +
                    sourceName + "|" +
                    NormalizeTriggerTechniqueRaw(row.TriggerTechniqueRaw) + "|" +
                    statusEffectName);
            }

            return string.Join("\n", lines);
        }

        // =========================================================================
        // Config Binding Helpers
        // =========================================================================

        private static ConfigEntry<T> BindSynced<T>(
            ConfigFile config,
            ConfigSync configSync,
            string section,
            string key,
            T defaultValue,
            string description,
            bool synchronizedSetting = true)
        {
            // When configSync is null the entry is only bound to the file; otherwise ServerSync's
            // synchronized flag is set from synchronizedSetting.
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);

            if (configSync != null)
            {
                configSync.AddConfigEntry(entry).SynchronizedConfig = synchronizedSetting;
            }

            return entry;
        }

        /// <summary>
        /// Same as the overload taking a string, for entries that need an AcceptableValueRange or
        /// Configuration Manager attributes in their ConfigDescription.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(
            ConfigFile config,
            ConfigSync configSync,
            string section,
            string key,
            T defaultValue,
            ConfigDescription description,
            bool synchronizedSetting = true)
        {
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);

            if (configSync != null)
            {
                configSync.AddConfigEntry(entry).SynchronizedConfig = synchronizedSetting;
            }

            return entry;
        }
    }
}

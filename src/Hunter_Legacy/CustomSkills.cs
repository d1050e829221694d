using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class CustomSkills
    {
        // ===== Project Configuration ========================================================

        private const string SystemPrefix = "HL";
        private const string SkillNamespace = "SolvaVio";

        /// <summary>
        /// These constants are intentionally fixed in this class.
        /// They are not read from a config file and are not configurable at runtime.
        /// </summary>
        private const bool EnableDebugLogging = false;
        private const bool EnableVerboseLogging = false;
        private const string LogPrefix = "[HL:CustomSkills]";
        #region Your Custom Skills
        // ===== Your Custom Skills ==========================================================
        // Add or remove entries here when HL gets new custom weapon skills.
        //
        // The display name must be unique inside this project. It generates the stable skill ID:
        //
        //      My Custom Sword asset : SolvaVio.MyCustomSword
        //      My Custom Sword code  : CustomSkills.GetSkillType("My Custom Sword")
        //
        // Do not edit values in already released skills. Changing an ID, gain factor,
        // weapon icon, or display name changes the saved data that Valheim stores for players.
        //
        // Display names cannot be changed after release without breaking the stable skill ID
        // that Valheim stores in player saves and weapon prefabs.
        //
        // To rename a skill safely, create a new skill with the new display name and migrate
        // players and prefabs to that new skill.
		private static readonly Definition[] Definitions = new Definition[]
        {
            // ------------------------------------------------------------------------------
            // Slingshots
            new Definition(
                skillName: "Slingshots",
                prefabNames: new[]
                {
					"SlingshotMeadows_DO",
					"SlingshotBlackforest_DO",
					"SlingshotSwamp_DO",
					"SlingshotPlains_DO",
					"SlingshotAshlands_DO"
                }),
		};
        #endregion

        // ===== Internal State ===============================================================

        #region State

        private static readonly Dictionary<string, RegisteredSkill> SkillsById =
            new Dictionary<string, RegisteredSkill>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<Skills.SkillType, RegisteredSkill> SkillsByType =
            new Dictionary<Skills.SkillType, RegisteredSkill>();

        private static readonly HashSet<string> AssignedPrefabs =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly HashSet<string> MissingPrefabWarnings =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly FieldInfo ObjectDbItemsField =
            AccessTools.Field(typeof(ObjectDB), "m_items");

        private static AssetBundle assetBundle;
        private static ManualLogSource logger;
        private static Harmony harmony;
        private static bool initialized;
        private static bool terminalWasAlreadyInitialized;

        #endregion

        #region Public API

        /// <summary>
        /// Initializes the custom skill system.
        ///
        /// Call once from Plugin.Awake:
        ///     CustomSkills.Initialize(bundle, Log);
        /// </summary>
        public static void Initialize(
            AssetBundle bundle,
            ManualLogSource logSource)
        {
            if (initialized)
            {
                LogWarning(
                    "Initialize was called more than once. The additional call was ignored.");

                return;
            }

            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }

            if (logSource == null)
            {
                throw new ArgumentNullException(nameof(logSource));
            }

            initialized = true;
            assetBundle = bundle;
            logger = logSource;

            RegisterDefinitions();
            ApplyPrefabAssignments(false);
            ApplyHarmonyPatches();

            Log(
                $"Initialized | skills={SkillsById.Count} | " +
                $"prefabs={SkillsById.Values.Sum(skill => skill.PrefabNames.Count)}");
        }


		#endregion

		// ===== Public Skill API =============================================================

		#region Skill API

		/// <summary>
		/// Use this when you need the Valheim SkillType value.
		///
		/// Example:
		///     Skills.SkillType slingshotSkill =
		///         CustomSkills.GetSkillType("Slingshots");
		/// </summary>
		public static Skills.SkillType GetSkillType(string skillName)
        {
            return CreateSkillType(CreateSkillId(skillName));
        }

		/// <summary>
		/// Safe variant of GetSkillType.
		///
		/// This does not throw if the name is invalid.
		/// </summary>
		public static bool TryGetSkillType(
            string skillName,
            out Skills.SkillType skillType)
        {
            string skillId;

            try
            {
                skillId = CreateSkillId(skillName);
            }
            catch
            {
                skillType = 0;
                return false;
            }

            if (SkillsById.TryGetValue(skillId, out RegisteredSkill skill))
            {
                skillType = skill.Type;
                return true;
            }

            skillType = CreateSkillType(skillId);
            return true;
        }

        /// <summary>
        /// Returns the current player skill factor from 0.0 to 1.0.
        ///
        /// Example:
        ///     float factor =
        ///         CustomSkills.GetSkillFactor(
        ///             Player.m_localPlayer,
        ///             "Slingshots");
        /// </summary>
        public static float GetSkillFactor(
            Character character,
            string skillName)
        {
            if (character == null)
            {
                return 0f;
            }

            return character.GetSkillFactor(GetSkillType(skillName));
        }

        /// <summary>
        /// Returns the current skill factor from a Skills object.
        /// </summary>
        public static float GetSkillFactor(
            Skills skills,
            string skillName)
        {
            if (skills == null)
            {
                return 0f;
            }

            return skills.GetSkillFactor(GetSkillType(skillName));
        }

        /// <summary>
        /// Raises a custom skill on a character.
        /// </summary>
        public static void RaiseSkill(
            Character character,
            string skillName,
            float value = 1f)
        {
            if (character == null)
            {
                return;
            }

            character.RaiseSkill(GetSkillType(skillName), value);
        }

        /// <summary>
        /// Raises a custom skill on a Skills object.
        /// </summary>
        public static void RaiseSkill(
            Skills skills,
            string skillName,
            float value = 1f)
        {
            if (skills == null)
            {
                return;
            }

            skills.RaiseSkill(GetSkillType(skillName), value);
        }

        /// <summary>
        /// Lowers a custom skill by a multiplier.
        ///
        /// Example:
        ///     CustomSkills.LowerSkill(player, "Slingshots", 0.25f);
        ///
        /// This lowers the skill by 25 percent.
        /// </summary>
        public static void LowerSkill(
            Character character,
            string skillName,
            float factor = 1f)
        {
            if (character == null)
            {
                return;
            }

            LowerSkill(character.GetSkills(), skillName, factor);
        }

        /// <summary>
        /// Lowers a custom skill by a multiplier.
        ///
        /// Example:
        ///     CustomSkills.LowerSkill(player.GetSkills(), "Slingshots", 0.25f);
        ///
        /// This lowers the skill by 25 percent.
        /// </summary>
        public static void LowerSkill(
            Skills skills,
            string skillName,
            float factor = 1f)
        {
            if (skills == null || factor <= 0f)
            {
                return;
            }

            Skills.SkillType skillType = GetSkillType(skillName);

            if (!skills.m_skillData.TryGetValue(
                    skillType,
                    out Skills.Skill skill))
            {
                return;
            }

            skill.m_level -= skill.m_level * factor;
            skill.m_level = Mathf.Clamp(skill.m_level, 0f, 100f);
            skill.m_accumulator = 0f;
        }

        /// <summary>
        /// Re-applies custom skills to currently loaded prefabs.
        /// </summary>
        public static void ApplyToPrefabs()
        {
            ApplyPrefabAssignments(true);
        }

        #endregion

        // ===== Registration And Patch Setup =================================================

        #region Setup

        private static void RegisterDefinitions()
        {
            foreach (Definition definition in Definitions)
            {
                RegisterDefinition(definition);
            }
        }

        private static void RegisterDefinition(Definition definition)
        {
            if (definition == null)
            {
                LogError("A null custom skill definition was found.");
                return;
            }

            // Duplicate skill IDs are merged into the already registered skill.
            if (SkillsById.TryGetValue(
                    definition.SkillId,
                    out RegisteredSkill existing))
            {
                existing.AddContribution(definition);

                Verbose(
                    $"Merged skill contribution | " +
                    $"skill={definition.SkillId} | " +
                    $"prefabs={definition.PrefabNames.Length}");

                return;
            }

            Skills.SkillType type;

            try
            {
                type = CreateSkillType(definition.SkillId);
            }
            catch (Exception ex)
            {
                LogError(
                    $"Could not create custom SkillType | " +
                    $"skill={definition.SkillId} | " +
                    $"{ex.Message}");

                return;
            }

            if (SkillsByType.TryGetValue(type, out RegisteredSkill collision))
            {
                LogError(
                    $"Custom skill hash collision | " +
                    $"first={collision.SkillId} | " +
                    $"second={definition.SkillId} | " +
                    $"value={(int)type}");

                return;
            }

            if (string.IsNullOrWhiteSpace(definition.IconName))
            {
                LogError(
                    $"Custom skill icon name is empty | " +
                    $"skill={definition.SkillId}");

                return;
            }

            Sprite icon = assetBundle.LoadAsset<Sprite>(definition.IconName);

            if (icon == null)
            {
                LogError(
                    $"Custom skill icon was not found in the AssetBundle | " +
                    $"skill={definition.SkillId} | " +
                    $"icon={definition.IconName}");

                return;
            }

            RegisteredSkill registered;

            try
            {
                registered = new RegisteredSkill(definition, icon);
            }
            catch (Exception ex)
            {
                LogError(
                    $"Custom skill registration failed | " +
                    $"skill={definition.SkillId} | " +
                    $"{ex}");

                return;
            }

            SkillsById.Add(registered.SkillId, registered);
            SkillsByType.Add(registered.Type, registered);

            Log(
                $"Registered skill | " +
                $"skill={registered.SkillId} | " +
                $"type={(int)registered.Type} | " +
                $"icon={registered.IconName} | " +
                $"prefabs={registered.PrefabNames.Count} | " +
                $"gain={registered.SkillDef.m_increseStep:0.###}");
        }

        private static void ApplyPrefabAssignments(bool logMissingPrefabs)
        {
            foreach (RegisteredSkill skill in SkillsById.Values)
            {
                foreach (string prefabName in skill.PrefabNames)
                {
                    ApplySkillToPrefab(
                        skill,
                        prefabName,
                        logMissingPrefabs);
                }
            }
        }

        private static void ApplySkillToPrefab(
            RegisteredSkill skill,
            string prefabName,
            bool logMissingPrefab)
        {
            GameObject prefab = FindPrefab(prefabName);

            if (prefab == null)
            {
                if (logMissingPrefab &&
                    MissingPrefabWarnings.Add(prefabName))
                {
                    LogWarning(
                        $"Weapon prefab was not found | " +
                        $"skill={skill.SkillId} | " +
                        $"prefab={prefabName}");
                }

                return;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();

            if (itemDrop == null)
            {
                LogError(
                    $"Prefab does not contain ItemDrop | " +
                    $"skill={skill.SkillId} | " +
                    $"prefab={prefabName}");

                return;
            }

            if (itemDrop.m_itemData == null ||
                itemDrop.m_itemData.m_shared == null)
            {
                LogError(
                    $"Prefab contains invalid ItemData | " +
                    $"skill={skill.SkillId} | " +
                    $"prefab={prefabName}");

                return;
            }

            Skills.SkillType previousType =
                itemDrop.m_itemData.m_shared.m_skillType;

            itemDrop.m_itemData.m_shared.m_skillType = skill.Type;

            string assignmentKey =
                skill.SkillId + "|" + prefabName;

            if (AssignedPrefabs.Add(assignmentKey))
            {
                Verbose(
                    $"Assigned custom skill | " +
                    $"prefab={prefabName} | " +
                    $"previous={previousType}({(int)previousType}) | " +
                    $"skill={skill.SkillId}({(int)skill.Type})");
            }
        }

        private static GameObject FindPrefab(string prefabName)
        {
            // First look in the mod's own AssetBundle.
            if (assetBundle != null)
            {
                GameObject bundlePrefab =
                    assetBundle.LoadAsset<GameObject>(prefabName);

                if (bundlePrefab != null)
                {
                    return bundlePrefab;
                }
            }

            // Then ZNetScene, which contains named game prefabs.
            if (ZNetScene.instance != null)
            {
                GameObject scenePrefab =
                    ZNetScene.instance.GetPrefab(prefabName);

                if (scenePrefab != null)
                {
                    return scenePrefab;
                }
            }

            // Finally the item list of ObjectDB.
            if (ObjectDB.instance != null &&
                ObjectDbItemsField != null)
            {
                IEnumerable<GameObject> items =
                    ObjectDbItemsField.GetValue(ObjectDB.instance)
                    as IEnumerable<GameObject>;

                if (items != null)
                {
                    GameObject objectDbPrefab = items.FirstOrDefault(
                        item =>
                            item != null &&
                            string.Equals(
                                item.name,
                                prefabName,
                                StringComparison.OrdinalIgnoreCase));

                    if (objectDbPrefab != null)
                    {
                        return objectDbPrefab;
                    }
                }
            }

            return null;
        }

        #endregion

        // ===== Name Helpers =================================================================

        #region Name Helpers

        private static string CreateSkillId(string skillName)
        {
            return SkillNamespace + "." + NormalizeSkillName(skillName);
        }

        private static Skills.SkillType CreateSkillType(string skillId)
        {
            if (string.IsNullOrWhiteSpace(skillId))
            {
                throw new ArgumentException(
                    "Custom skill ID cannot be empty.",
                    nameof(skillId));
            }

            // Valheim's enum is an Int32-backed enum, so we keep the hash within that
            // range. Any collision must be fixed by changing one skill name.
            int value = skillId.GetStableHashCode() & int.MaxValue;

            if (value == 0)
            {
                throw new InvalidOperationException(
                    $"Custom skill ID '{skillId}' produced an invalid SkillType value of 0.");
            }

            Skills.SkillType type = (Skills.SkillType)value;

            if (Enum.IsDefined(typeof(Skills.SkillType), type))
            {
                throw new InvalidOperationException(
                    $"Custom skill ID '{skillId}' collides with vanilla SkillType '{type}'.");
            }

            return type;
        }

        private static string NormalizeSkillName(string skillName)
        {
            if (string.IsNullOrWhiteSpace(skillName))
            {
                throw new ArgumentException(
                    "Custom skill name cannot be empty.",
                    nameof(skillName));
            }

            // Converts both the skill ID and the default localization keys:
            // "My Custom Sword" -> "MyCustomSword"
            string[] words = Regex.Split(
                    skillName.Trim(),
                    "[^a-zA-Z0-9]+")
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToArray();

            if (words.Length == 0)
            {
                throw new ArgumentException(
                    $"Custom skill name '{skillName}' does not contain valid characters.",
                    nameof(skillName));
            }

            StringBuilder builder = new StringBuilder();

            foreach (string word in words)
            {
                if (word.Length == 1)
                {
                    builder.Append(char.ToUpperInvariant(word[0]));
                    continue;
                }

                builder.Append(char.ToUpperInvariant(word[0]));
                builder.Append(word.Substring(1));
            }

            return builder.ToString();
        }

        private static string CreateConsoleName(
            string skillId)
        {
            return Regex.Replace(
                skillId,
                "[^a-zA-Z0-9_]",
                "_",
                RegexOptions.CultureInvariant);
        }

        private static string CreateDefaultNameLocalizationKey(
            string skillName)
        {
            return "skill_" +
                   ToSnakeCase(NormalizeSkillName(skillName)) +
                   "_DO";
        }

        private static string CreateDefaultDescriptionLocalizationKey(
            string skillName)
        {
            return "skill_" +
                   ToSnakeCase(NormalizeSkillName(skillName)) +
                   "_description_DO";
        }

        private static string CreateDefaultIconName(string skillName)
        {
            return "Skill" +
                   NormalizeSkillName(skillName) +
                   "_DO";
        }

        private static string NormalizeLocalizationKey(
            string localizationKey)
        {
            if (string.IsNullOrWhiteSpace(localizationKey))
            {
                throw new ArgumentException(
                    "Localization key cannot be empty.",
                    nameof(localizationKey));
            }

            return localizationKey
                .Trim()
                .TrimStart('$');
        }

        private static string ToSnakeCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();

            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];

                if (
                    char.IsUpper(character) &&
                    index > 0 &&
                    value[index - 1] != '_')
                {
                    bool startsNewWord =
                        !char.IsUpper(value[index - 1]) ||
                        index + 1 < value.Length &&
                        char.IsLower(value[index + 1]);

                    if (startsNewWord)
                    {
                        builder.Append('_');
                    }
                }

                builder.Append(char.ToLowerInvariant(character));
            }

            return builder.ToString();
        }

        #endregion

        // ===== Harmony Patches ==============================================================

        #region Harmony Patches

        private static void ApplyHarmonyPatches()
        {
            string harmonyId =
                (Assembly.GetExecutingAssembly().GetName().Name ?? SystemPrefix) +
                ".CustomSkills";

            harmony = new Harmony(harmonyId);

            Patch(
                typeof(Skills),
                "GetSkillDef",
                postfixName: nameof(PatchSkillsGetSkillDef));

            Patch(
                typeof(Skills),
                "IsSkillValid",
                postfixName: nameof(PatchSkillsIsSkillValid));

            Patch(
                typeof(Skills),
                "CheatRaiseSkill",
                prefixName: nameof(PatchSkillsCheatRaiseSkill));

            Patch(
                typeof(Skills),
                "CheatResetSkill",
                prefixName: nameof(PatchSkillsCheatResetSkill));

            Patch(
                typeof(Localization),
                "LoadCSV",
                postfixName: nameof(LocalizeKey.AddLocalizedKeys),
                postfixType: typeof(LocalizeKey));

            Patch(
                typeof(Terminal),
                "InitTerminal",
                prefixName: nameof(PatchTerminalInitTerminalPrefix),
                postfixName: nameof(PatchTerminalInitTerminal));

            Patch(
                typeof(ObjectDB),
                "Awake",
                postfixName: nameof(PatchPrefabDatabaseReady));

            Patch(
                typeof(ObjectDB),
                "CopyOtherDB",
                postfixName: nameof(PatchPrefabDatabaseReady));

            Patch(
                typeof(ZNetScene),
                "Awake",
                postfixName: nameof(PatchPrefabDatabaseReady));

            Verbose("Harmony patches applied | id=" + harmonyId);
        }

        private static void Patch(
            Type targetType,
            string targetMethodName,
            string prefixName = null,
            string postfixName = null,
            Type prefixType = null,
            Type postfixType = null)
        {
            MethodInfo target =
                AccessTools.DeclaredMethod(
                    targetType,
                    targetMethodName);

            if (target == null)
            {
                LogError(
                    $"Harmony target method was not found | " +
                    $"type={targetType.FullName} | " +
                    $"method={targetMethodName}");

                return;
            }

            HarmonyMethod prefixMethod = null;
            HarmonyMethod postfixMethod = null;

            if (!string.IsNullOrWhiteSpace(prefixName))
            {
                MethodInfo prefix =
                    AccessTools.DeclaredMethod(
                        prefixType ?? typeof(CustomSkills),
                        prefixName);

                if (prefix == null)
                {
                    LogError(
                        $"Harmony prefix method was not found | " +
                        $"method={prefixName}");

                    return;
                }

                prefixMethod = new HarmonyMethod(prefix);
            }

            if (!string.IsNullOrWhiteSpace(postfixName))
            {
                MethodInfo postfix =
                    AccessTools.DeclaredMethod(
                        postfixType ?? typeof(CustomSkills),
                        postfixName);

                if (postfix == null)
                {
                    LogError(
                        $"Harmony postfix method was not found | " +
                        $"method={postfixName}");

                    return;
                }

                postfixMethod = new HarmonyMethod(postfix);
            }

            harmony.Patch(
                target,
                prefix: prefixMethod,
                postfix: postfixMethod);
        }

        private static void PatchSkillsGetSkillDef(
            ref Skills.SkillDef __result,
            List<Skills.SkillDef> ___m_skills,
            Skills.SkillType type)
        {
            if (__result != null)
            {
                return;
            }

            Skills.SkillDef existing =
                ___m_skills == null
                    ? null
                    : ___m_skills.FirstOrDefault(
                        definition =>
                            definition != null &&
                            definition.m_skill == type);

            if (existing != null)
            {
                __result = existing;
                return;
            }

            if (!SkillsByType.TryGetValue(
                    type,
                    out RegisteredSkill registered))
            {
                return;
            }

            // SaveSystem expects the Skills list to contain all known skill definitions.
            if (___m_skills != null &&
                !___m_skills.Contains(registered.SkillDef))
            {
                ___m_skills.Add(registered.SkillDef);
            }

            __result = registered.SkillDef;
        }

        private static void PatchSkillsIsSkillValid(
            Skills.SkillType type,
            ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (SkillsByType.ContainsKey(type))
            {
                __result = true;
            }
        }

        // ------------------------------------------------------------
        // Console Support
        // ------------------------------------------------------------
        //
        // Valheim's Enum.TryParse("SolvaVio.Slingshots") fails.
        //
        // raiseskill Slingshots 100
        // resetskill Slingshots
        //
        // are handled before Valheim resolves the typed enum value.

        private static bool PatchSkillsCheatRaiseSkill(
            Skills __instance,
            string name,
            float value,
            Player ___m_player)
        {
            RegisteredSkill registered = FindSkillByConsoleName(name);

            if (registered == null)
            {
                return true;
            }

            Skills.Skill skill =
                __instance.GetSkill(registered.Type);

            skill.m_level += value;
            skill.m_level = Mathf.Clamp(
                skill.m_level,
                0f,
                100f);

            if (___m_player != null)
            {
                ___m_player.Message(
                    MessageHud.MessageType.TopLeft,
                    "Skill increased " +
                    Localization.instance.Localize(
                        "$skill_" + ((int)registered.Type)) +
                    ": " +
                    ((int)skill.m_level),
                    0,
                    skill.m_info.m_icon,
                    false);
            }

            Console.instance?.Print(
                "Skill " + registered.ConsoleName + " = " + skill.m_level);

            return false;
        }

        private static bool PatchSkillsCheatResetSkill(
            Skills __instance,
            string name)
        {
            RegisteredSkill registered = FindSkillByConsoleName(name);

            if (registered == null)
            {
                return true;
            }

            __instance.ResetSkill(
                registered.Type);

            Console.instance?.Print(
                "Skill " + registered.ConsoleName + " reset");

            return false;
        }

        // ---- Console fallback helpers ----

        private static RegisteredSkill FindSkillByConsoleName(
            string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            return SkillsByType.Values.FirstOrDefault(
                skill =>
                    String.Equals(
                        skill.ConsoleName,
                        name,
                        StringComparison.OrdinalIgnoreCase) ||

                    String.Equals(
                        skill.SkillName,
                        name,
                        StringComparison.OrdinalIgnoreCase) ||

                    String.Equals(
                        skill.SkillId,
                        name,
                        StringComparison.OrdinalIgnoreCase));
        }

        private static void PatchTerminalInitTerminalPrefix()
        {
            terminalWasAlreadyInitialized =
                Terminal.m_terminalInitialized;
        }

        private static void PatchTerminalInitTerminal()
        {
            if (terminalWasAlreadyInitialized)
            {
                return;
            }

            AddCustomSkillOptions(
                "raiseskill");

            AddCustomSkillOptions(
                "resetskill");
        }

        private static void AddCustomSkillOptions(
            string commandName)
        {
            if (!Terminal.commands.TryGetValue(
                    commandName,
                    out Terminal.ConsoleCommand command))
            {
                LogWarning(
                    "Terminal command was not found | " +
                    $"command={commandName}");

                return;
            }

            Terminal.ConsoleOptionsFetcher originalFetcher =
                command.m_tabOptionsFetcher;

            command.m_tabOptionsFetcher = () =>
            {
                List<string> options =
                    originalFetcher == null
                        ? new List<string>()
                        : originalFetcher();

                options.AddRange(

                    SkillsByType.Values
                        .Select(
                            skill =>
                                skill.ConsoleName)
                );

                return options

                    .Distinct(
                        StringComparer.OrdinalIgnoreCase)

                    .OrderBy(
                        option => option,
                        StringComparer.OrdinalIgnoreCase)

                    .ToList();
            };
        }

        private static void PatchPrefabDatabaseReady()
        {
            ApplyPrefabAssignments(true);
        }

        #endregion

        // ===== Internal Helper Types ========================================================

        #region Internal Helper Types

        private static void Log(string message)
        {
        }

        private static void Verbose(string message)
        {
        }

        private static void LogWarning(string message)
        {
            logger?.LogWarning(LogPrefix + " " + message);
        }

        private static void LogError(string message)
        {
            logger?.LogError(LogPrefix + " " + message);
        }

        /// <summary>
        /// A localization key that points to another localization key.
        ///
        /// Example:
        ///
        ///     new LocalizeKey("skill_Slingshots_UI").Alias("skill_Bows_ui");
        /// </summary>
        private sealed class LocalizeKey
        {
            private static readonly List<LocalizeKey> Keys = new List<LocalizeKey>();

            public readonly string Key;
            private string alias = string.Empty;

            public LocalizeKey(string key)
            {
                Key = NormalizeLocalizationKey(key);
                Keys.Add(this);
            }

            public void Alias(string localizationKey)
            {
                alias = "$" + NormalizeLocalizationKey(localizationKey);

                if (Localization.m_instance != null)
                {
                    Localization.instance.AddWord(
                        Key,
                        Localization.instance.Localize(alias));
                }
            }

            [HarmonyPriority(Priority.LowerThanNormal)]
            internal static void AddLocalizedKeys(Localization __instance, String language)
            {
                foreach (LocalizeKey key in Keys)
                {
                    if (!string.IsNullOrWhiteSpace(key.alias))
                        __instance.AddWord(key.Key, __instance.Localize(key.alias));
                }
            }
        }

        private sealed class Definition
        {
            public readonly string SkillName;
            public readonly string SkillId;
            public readonly string NameLocalizationKey;
            public readonly string DescriptionLocalizationKey;
            public readonly string IconName;
            public readonly float SkillGainFactor;
            public readonly string[] PrefabNames;

            public Definition(
                string skillName,
                params string[] prefabNames)
                : this(
                      skillName,
                      CreateDefaultNameLocalizationKey(skillName),
                      CreateDefaultDescriptionLocalizationKey(skillName),
                      CreateDefaultIconName(skillName),
                      1f,
                      prefabNames)
            {
            }

            public Definition(
                string skillName,
                float skillGainFactor,
                params string[] prefabNames)
                : this(
                      skillName,
                      CreateDefaultNameLocalizationKey(skillName),
                      CreateDefaultDescriptionLocalizationKey(skillName),
                      CreateDefaultIconName(skillName),
                      skillGainFactor,
                      prefabNames)
            {
            }

            public Definition(
                string skillName,
                string nameLocalizationKey,
                string descriptionLocalizationKey,
                string iconName,
                float skillGainFactor,
                params string[] prefabNames)
            {
                SkillName = NormalizeSkillName(skillName);
                SkillId = CreateSkillId(SkillName);
                NameLocalizationKey = NormalizeLocalizationKey(
                    nameLocalizationKey);
                DescriptionLocalizationKey = NormalizeLocalizationKey(
                    descriptionLocalizationKey);
                IconName = iconName?.Trim() ?? string.Empty;
                SkillGainFactor = skillGainFactor;

                PrefabNames = prefabNames == null
                    ? Array.Empty<string>()
                    : prefabNames
                        .Where(
                            prefabName =>
                                !string.IsNullOrWhiteSpace(
                                    prefabName))
                        .Select(
                            prefabName =>
                                prefabName.Trim())
                        .Distinct(
                            StringComparer.OrdinalIgnoreCase)
                        .ToArray();
            }
        }

        private sealed class RegisteredSkill
        {
            public readonly string SkillName;
            public readonly string SkillId;
            public readonly string ConsoleName;
            public readonly string NameLocalizationKey;
            public readonly string DescriptionLocalizationKey;
            public readonly string IconName;
            public readonly Skills.SkillType Type;
            public readonly Skills.SkillDef SkillDef;
            public readonly HashSet<string> PrefabNames =
                new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);

            public RegisteredSkill(
                Definition definition,
                Sprite icon)
            {
                SkillName = definition.SkillName;
                SkillId = definition.SkillId;
                NameLocalizationKey = definition.NameLocalizationKey;
                DescriptionLocalizationKey =
                    definition.DescriptionLocalizationKey;
                IconName = definition.IconName;

                Type = CreateSkillType(SkillId);
                ConsoleName = CreateConsoleName(SkillId);

                // Maps the internal Valheim keys to the friendly name and description
                LocalizeKey name = new LocalizeKey("skill_" + ((int)Type));
                name.Alias(NameLocalizationKey);
                LocalizeKey description = new LocalizeKey("skilldesc_" + ((int)Type));
                description.Alias(DescriptionLocalizationKey);

                SkillDef = new Skills.SkillDef
                {
                    m_skill = Type,
                    m_icon = icon,
                    m_description = "$" + description.Key,

                    m_increseStep = definition.SkillGainFactor
                };

                PrefabNames.UnionWith(definition.PrefabNames);
            }

            public void AddContribution(Definition definition)
            {
                if (!string.Equals(
                        NameLocalizationKey,
                        definition.NameLocalizationKey,
                        StringComparison.OrdinalIgnoreCase))
                {
                    LogWarning(
                        $"Skill contribution differs from the registered localization key | " +
                        $"skill={SkillId} | " +
                        $"registered=${NameLocalizationKey} | " +
                        $"ignored=${definition.NameLocalizationKey}");
                }

                if (!string.Equals(
                        DescriptionLocalizationKey,
                        definition.DescriptionLocalizationKey,
                        StringComparison.OrdinalIgnoreCase))
                {
                    LogWarning(
                        $"Skill contribution differs from the registered description key | " +
                        $"skill={SkillId} | " +
                        $"registered=${DescriptionLocalizationKey} | " +
                        $"ignored=${definition.DescriptionLocalizationKey}");
                }

                if (!string.Equals(
                        IconName,
                        definition.IconName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    LogWarning(
                        $"Skill contribution differs from the registered icon | " +
                        $"skill={SkillId} | " +
                        $"registered={IconName} | " +
                        $"ignored={definition.IconName}");
                }

                if (!Mathf.Approximately(
                        SkillDef.m_increseStep,
                        definition.SkillGainFactor))
                {
                    LogWarning(
                        $"Skill contribution differs from the registered gain factor | " +
                        $"skill={SkillId} | " +
                        $"registered={SkillDef.m_increseStep:0.###} | " +
                        $"ignored={definition.SkillGainFactor:0.###}");
                }

                PrefabNames.UnionWith(definition.PrefabNames);
            }
        }

        #endregion
    }
}

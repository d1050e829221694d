/*
 * Tracks Hunter Technique progress for the local player and fires on-proc status effects, using
 * definition lists copied from HunterTechniqueSystemConfigs. Initialize must run first: it stores
 * the asset bundle, subscribes ReadDefinitions to DefinitionsChanged, and does a first read that
 * caches the normal and ready icons per technique type. Harmony postfixes drive the rest:
 * Character.Damage adds a hit toward the active technique, Humanoid.StartAttack procs it once
 * progress reaches the requirement, Player.Update redraws the HUD each frame, and Player.OnDeath
 * clears progress. All state is static and shared by these patches, and progress is keyed by
 * technique type, not by player.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static Hunter_Legacy.HunterTechniqueSystemConfigs;

namespace Hunter_Legacy
{
    /// <summary>
    /// Runs the Hunter Techniques of the local player from the definitions that
    /// HunterTechniqueSystemConfigs builds: the active technique, its hit progress, the proc on the
    /// next attack once it is ready, and the HUD icon and progress text. No effect prefab is named
    /// for techniques, so none is played.
    /// </summary>
    public static class HunterTechniqueSystem
    {
        /// <summary>
        /// Base edge in pixels, multiplied by GetUiIconScale; a scale of 1.5 gives a 96 by 96 icon.
        /// </summary>
        private const float IconSize = 64f;

        /// <summary>
        /// May be null, in which case every icon sprite is null and FindStatusEffect only looks in
        /// ObjectDB.
        /// </summary>
        private static AssetBundle _assetBundle;

        private static List<HunterTechniqueDef> _techniques = new List<HunterTechniqueDef>();
        private static List<HunterTechniqueActivationSourceDef> _activationSources = new List<HunterTechniqueActivationSourceDef>();
        private static List<HunterTechniqueProgressModifierSourceDef> _modifierSources = new List<HunterTechniqueProgressModifierSourceDef>();
        private static List<HunterTechniqueOnProcStatusEffectSourceDef> _onProcSources = new List<HunterTechniqueOnProcStatusEffectSourceDef>();

        private static readonly Dictionary<HunterTechniqueType, Sprite> Icons = new Dictionary<HunterTechniqueType, Sprite>();
        private static readonly Dictionary<HunterTechniqueType, Sprite> ReadyIcons = new Dictionary<HunterTechniqueType, Sprite>();
        /// <summary>
        /// A technique with no entry counts as 0 (see GetProgress); it is emptied on the local
        /// player's death and on any read while the system is off.
        /// </summary>
        private static readonly Dictionary<HunterTechniqueType, int> Progress = new Dictionary<HunterTechniqueType, int>();

        /// <summary>
        /// Built once, in the first UpdateHud that has an active technique while Hud.instance
        /// exists, then only shown or hidden.
        /// </summary>
        private static GameObject _hudRoot;
        private static Image _icon;
        private static Text _text;

        public static void Initialize(AssetBundle assetBundle)
        {
            // Stored before the first read, because the icon loads in ReadDefinitions use it.
            _assetBundle = assetBundle;
            // The lists are rebuilt on each edit and with the server's values.
            DefinitionsChanged += ReadDefinitions;
            // Read once now so the lists and icons are filled before any change event fires.
            ReadDefinitions();
        }

        private static void ReadDefinitions()
        {
            // Each list is a fresh copy, so the loops below and in the patches go over the
            // definitions as they were at this read.
            _techniques = new List<HunterTechniqueDef>(GetTechniqueDefs());
            _activationSources = new List<HunterTechniqueActivationSourceDef>(GetActivationSourceDefs());
            _modifierSources = new List<HunterTechniqueProgressModifierSourceDef>(GetProgressModifierSourceDefs());
            _onProcSources = new List<HunterTechniqueOnProcStatusEffectSourceDef>(GetOnProcStatusEffectSourceDefs());

            foreach (HunterTechniqueDef def in _techniques)
            {
                // LoadAsset gives null for a name the bundle lacks, and the ?. gives null without
                // a bundle; the HUD then shows no sprite for that technique.
                Icons[def.TechniqueType] = _assetBundle?.LoadAsset<Sprite>(def.IconAssetName);
                ReadyIcons[def.TechniqueType] = _assetBundle?.LoadAsset<Sprite>(def.ReadyIconAssetName);
            }

            // Switching the system off resets progress.
            if (!IsSystemEnabled())
            {
                // Progress is kept as long as the system stays on, so turning it off and on again
                // starts every technique from 0.
                Progress.Clear();
            }
        }

        // =========================================================================
        // Rules
        // =========================================================================

        /// <summary>
        /// A StatusEffect source is active while the player has that effect; an Item source while
        /// an equipped item has that prefab name (IsItemEquiped counts the custom quiver slot).
        /// Placeholder and unknown names match nothing.
        /// </summary>
        private static bool IsSourceActive(Player player, HunterTechniqueSourceType sourceType, string sourceName)
        {
            // Any source type other than StatusEffect falls through to the item check below; the
            // name is hashed the same way ObjectDB names are.
            if (sourceType == HunterTechniqueSourceType.StatusEffect)
            {
                return player.GetSEMan().HaveStatusEffect(sourceName.GetStableHashCode());
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // The prefab name must match exactly, and carrying the item is not enough: it has
                // to be equipped.
                if (item.m_dropPrefab != null && item.m_dropPrefab.name == sourceName && player.IsItemEquiped(item))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The first definition with an active activation source.</summary>
        private static HunterTechniqueDef GetActiveTechnique(Player player)
        {
            // Definitions are tried in list order, so when sources of both Archer and Crossbowman
            // are active, whichever definition comes first wins.
            foreach (HunterTechniqueDef def in _techniques)
            {
                foreach (HunterTechniqueActivationSourceDef source in _activationSources)
                {
                    if (source.TechniqueType == def.TechniqueType && IsSourceActive(player, source.SourceType, source.SourceName))
                    {
                        return def;
                    }
                }
            }

            return null;
        }

        /// <summary>BaseMaxProgress plus the modifier of each active source for it, never below 1.</summary>
        private static int GetRequirement(Player player, HunterTechniqueDef def)
        {
            // With a base of 10 and active modifiers of -3 and -2 the requirement is 5; a base of
            // 2 with a -5 modifier gives -3, raised to 1 below.
            int requirement = def.BaseMaxProgress;
            foreach (HunterTechniqueProgressModifierSourceDef source in _modifierSources)
            {
                if (source.TechniqueType == def.TechniqueType && IsSourceActive(player, source.SourceType, source.SourceName))
                {
                    requirement += source.MaxProgressModifier;
                }
            }

            // The floor of 1 keeps a fresh progress of 0 from ever counting as ready.
            return Mathf.Max(1, requirement);
        }

        private static int GetProgress(HunterTechniqueType techniqueType)
        {
            return Progress.TryGetValue(techniqueType, out int progress) ? progress : 0;
        }

        private static HunterTechniqueType GetTechniqueOfSkill(Skills.SkillType skill)
        {
            // Any other skill gives None, so hits and attacks with such weapons never match an
            // active Archer or Crossbowman technique.
            return skill == Skills.SkillType.Bows ? HunterTechniqueType.Archer
                : skill == Skills.SkillType.Crossbows ? HunterTechniqueType.Crossbowman
                : HunterTechniqueType.None;
        }

        /// <summary>Found by name in ObjectDB, else loaded from the bundle and added there, as StatusEffectRegister does.</summary>
        private static StatusEffect FindStatusEffect(string name)
        {
            ObjectDB objectDB = ObjectDB.instance;
            StatusEffect statusEffect = objectDB != null ? objectDB.GetStatusEffect(name.GetStableHashCode()) : null;
            // The bundle is only tried when ObjectDB has no effect of that name, or there is no
            // ObjectDB yet.
            if (statusEffect == null && _assetBundle != null)
            {
                statusEffect = _assetBundle.LoadAsset<StatusEffect>(name);
                if (statusEffect != null && objectDB != null)
                {
                    // Added to ObjectDB's effects, so lookups after this one find it without going
                    // back to the bundle.
                    objectDB.m_StatusEffects.Add(statusEffect);
                }
            }

            return statusEffect;
        }

        /// <summary>Gives the player the effect of each active on-proc source for the technique, and resets its progress.</summary>
        private static void Proc(Player player, HunterTechniqueDef def)
        {
            foreach (HunterTechniqueOnProcStatusEffectSourceDef source in _onProcSources)
            {
                // A source whose trigger is Any fires on a proc of every technique, the others
                // only on their own.
                if ((source.TriggerTechnique == HunterTechniqueType.Any || source.TriggerTechnique == def.TechniqueType) &&
                    IsSourceActive(player, source.SourceType, source.SourceName))
                {
                    StatusEffect statusEffect = FindStatusEffect(source.StatusEffectName);
                    if (statusEffect != null)
                    {
                        player.GetSEMan().AddStatusEffect(statusEffect, true);
                    }
                }
            }

            // Progress resets even when no source was active or no effect was found, so a proc
            // always costs the full count.
            Progress[def.TechniqueType] = 0;
        }

        // =========================================================================
        // HUD
        // =========================================================================

        private static void UpdateHud(Player player)
        {
            // With the system or the custom UI off, def is null and the HUD is hidden below.
            HunterTechniqueDef def = IsSystemEnabled() && IsCustomUiEnabled() ? GetActiveTechnique(player) : null;
            if (_hudRoot == null)
            {
                // Hud.instance can be null before the game's HUD exists; building waits until it
                // does.
                if (def == null || Hud.instance == null)
                {
                    return;
                }

                _hudRoot = new GameObject("HunterTechniqueHud");
                // Passing false keeps the local layout, so the anchored positions set below are
                // relative to the HUD root.
                _hudRoot.transform.SetParent(Hud.instance.m_rootObject.transform, false);
                _icon = new GameObject("Icon").AddComponent<Image>();
                _icon.transform.SetParent(_hudRoot.transform, false);
                _icon.preserveAspect = true;
                _text = new GameObject("Progress").AddComponent<Text>();
                _text.transform.SetParent(_hudRoot.transform, false);
                _text.alignment = TextAnchor.MiddleCenter;
                _text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            // Toggled every frame, so the icon disappears as soon as no activation source is
            // active.
            _hudRoot.SetActive(def != null);
            if (def == null)
            {
                return;
            }

            int progress = GetProgress(def.TechniqueType);
            int requirement = GetRequirement(player, def);
            // The ready icon shows once progress reaches the requirement, for example at 5/5.
            Dictionary<HunterTechniqueType, Sprite> icons = progress >= requirement ? ReadyIcons : Icons;
            _icon.sprite = icons.TryGetValue(def.TechniqueType, out Sprite sprite) ? sprite : null;

            // The UI getters are read each frame, so edits show at once.
            Vector2 position = new Vector2(GetUiPosX(), GetUiPosY());
            _icon.rectTransform.anchoredPosition = position;
            _icon.rectTransform.sizeDelta = Vector2.one * (IconSize * GetUiIconScale());
            _text.rectTransform.anchoredPosition = position + new Vector2(GetUiTextOffsetX(), GetUiTextOffsetY());
            _text.fontSize = GetUiTextFontSize();
            // A colour string that does not parse, such as an empty one, falls back to white;
            // "#FF0000" gives red.
            _text.color = ColorUtility.TryParseHtmlString(GetUiTextColor(), out Color color) ? color : Color.white;
            // Shows for example "3/5"; the requirement is worked out afresh each frame, so
            // changing modifier sources shows at once.
            _text.text = progress + "/" + requirement;
        }

        // =========================================================================
        // Patches
        // =========================================================================

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update_HunterTechniques
        {
            private static void Postfix(Player __instance)
            {
                // Player.Update runs for every player in the scene; only the local one drives the
                // HUD.
                if (__instance == Player.m_localPlayer)
                {
                    UpdateHud(__instance);
                }
            }
        }

        /// <summary>A hit on a creature by the local player with a Bows or Crossbows weapon adds one to that technique while it is active.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage_HunterTechniques
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                Player player = Player.m_localPlayer;
                // Damage to players does not count, nor does damage from anyone but the local
                // player.
                if (!IsSystemEnabled() || player == null || __instance.IsPlayer() || hit == null || hit.GetAttacker() != player)
                {
                    return;
                }

                HunterTechniqueDef def = GetActiveTechnique(player);
                // The hit's skill must belong to the active technique: a Bows hit while
                // Crossbowman is active adds nothing.
                if (def != null && def.TechniqueType == GetTechniqueOfSkill(hit.m_skill))
                {
                    // Capped at the current requirement, so with a requirement of 5 a sixth hit
                    // leaves progress at 5; if modifiers later lower the requirement, the higher
                    // stored progress still counts as ready.
                    Progress[def.TechniqueType] = Mathf.Min(GetProgress(def.TechniqueType) + 1, GetRequirement(player, def));
                }
            }
        }

        /// <summary>Once ready, the next attack of the local player with that weapon kind procs the technique.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Humanoid_StartAttack_HunterTechniques
        {
            private static void Postfix(Humanoid __instance, bool __result)
            {
                // A false result means the attack did not start, so no proc is spent on it.
                if (!__result || !IsSystemEnabled() || __instance != Player.m_localPlayer)
                {
                    return;
                }

                // The cast holds because the instance has just been compared with the local
                // player.
                Player player = (Player)__instance;
                HunterTechniqueDef def = GetActiveTechnique(player);
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                // The weapon in hand must match the technique, so being ready as Archer does not
                // proc on a crossbow swing.
                if (def != null && weapon != null && GetTechniqueOfSkill(weapon.m_shared.m_skillType) == def.TechniqueType &&
                    GetProgress(def.TechniqueType) >= GetRequirement(player, def))
                {
                    Proc(player, def);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class Player_OnDeath_HunterTechniques
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    // Clears every technique's progress, not only the active one's.
                    Progress.Clear();
                }
            }
        }
    }
}

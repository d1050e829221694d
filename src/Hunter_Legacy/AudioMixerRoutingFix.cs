/*
 * After every ZNetScene.Awake, Apply looks up each listed prefab by name and walks all of its
 * AudioSources, including those on inactive children. It first applies the volume boost to each
 * source. Then, if the source's output group belongs to a mixer other than AudioMan's
 * m_masterMixer, it swaps that group for the runtime group with the same name. Boosted sources are
 * remembered by instance ID across calls, while the name-to-group cache is rebuilt on each call.
 * AudioMan.instance and its master mixer must exist when Awake finishes, or nothing is changed.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Hunter_Legacy
{
    /// <summary>
    /// Keeps Hunter_Legacy SFX on the game's runtime Master Mixer and makes them louder than vanilla.
    ///
    /// Two independent fixes applied after ZNetScene.Awake:
    ///
    /// 1) Mixer routing — rebind every AudioSource under managed prefabs whose output group
    ///    belongs to another mixer to the runtime (AudioMan.instance.m_masterMixer) group
    ///    with the same name.
    ///
    /// 2) Global volume multiplier (1.5x) — applied one-time per source:
    ///    - ZSFX sources: multiply m_minVol and m_maxVol by 1.5
    ///    - AudioSources without ZSFX: multiply volume by 1.5
    /// </summary>
    public static class AudioMixerRoutingFix
    {
        /// <summary>
        /// Applied once per source. For example, a ZSFX range of 0.4 to 0.8 becomes 0.6 to 1.2.
        /// </summary>
        private const float GlobalVolumeMultiplier = 1.5f;

        /// <summary>
        /// Harmony picks up the method named Postfix by convention, so Apply runs after each
        /// ZNetScene.Awake and not just the first.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            private static void Postfix(ZNetScene __instance)
            {
                Apply(__instance);
            }
        }

        /// <summary>
        /// Names are resolved through ZNetScene.GetPrefab, so a name that isn't registered in the
        /// scene is counted as missing and skipped rather than failing.
        /// </summary>
        private static readonly string[] ManagedPrefabs = new string[]
        {
            "chain_demon_hunter_crossbow_lightning_DO",
            "fx_bow_heavy_buff_start_DO",
            "fx_crossbow_heavy_buff_start_DO",
            "fx_bow_heavy_blood_buff_start_DO",
            "sfx_arbalest_fire_HL_DO",
            "sfx_arrow_hit_HL_DO",
            "sfx_axe_hit_HL_DO",
            "sfx_bomb_smoke_escape_glass_break_DO",
            "sfx_bow_draw_HL_DO",
            "sfx_bow_fire_HL_DO",
            "sfx_bow_nocturne_fire_DO",
            "sfx_bow_secondary_blade_start_DO",
            "sfx_bow_secondary_blunt_start_DO",
            "sfx_bow_secondary_both_start_DO",
            "sfx_bow_secondary_foot_start_DO",
            "sfx_build_hammer_metal_HL_DO",
            "sfx_build_hammer_wood_HL_DO",
            "sfx_charred_mage_spawn_staff",
            "sfx_charred_mage_spawn_staff_HL_DO",
            "sfx_charred_melee_attack_swing",
            "sfx_charred_melee_attack_swing_HL_DO",
            "sfx_charred_twitcher_attack_HL_DO",
            "sfx_charred_twitcher_death_HL_DO",
            "sfx_charred_twitcher_hurt_HL_DO",
            "sfx_charred_twitcher_idle_HL_DO",
            "sfx_charred_twitcher_summoned_alert_HL_DO",
            "sfx_demon_hunter_crossbow_blood_fire_main_DO",
            "sfx_demon_hunter_crossbow_blood_fire_scream_DO",
            "sfx_demon_hunter_crossbow_lightning_fire_DO",
            "sfx_demon_hunter_crossbow_nature_hit_secondary_DO",
            "sfx_dread_crossbow_frost_fire_DO",
            "sfx_dread_crossbow_poison_fire_DO",
            "sfx_dread_crossbow_spirit_fire_DO",
            "sfx_gui_craftitem_forge_end_HL_DO",
            "sfx_gui_craftitem_forge_HL_DO",
            "sfx_gui_repairitem_forge_HL_DO",
            "sfx_metal_blocked_HL_DO",
            "sfx_offhand_crossbow_reload_done",
            "sfx_pellet_hit_DO",
            "sfx_reload_start_DO",
            "sfx_reload_start_HL_DO",
            "sfx_sledge_swing_HL_DO",
            "sfx_slingshot_draw_DO",
            "sfx_slingshot_fire_DO",
            "sfx_slingshot_fire_whistle_DO",
            "sfx_sword_hit_HL_DO",
            "sfx_tree_hit_HL_DO",
            "sfx_unarmed_hit_HL_DO",
            "sfx_unarmed_swing_HL_DO",
            "sfx_weapons_blood_enable_HL_DO",
            "sfx_weapons_lightning_enable_HL_DO",
            "sfx_weapons_nature_enable_HL_DO",
            "sfx_weapons_nature_impact_HL_DO",
            "sfx_weapons_nature_root_HL_DO",
            "sfx_wood_blocked_HL_DO",
            "sfx_wood_destroyed_HL_DO",
            "fx_ashen_exile_bow_fire_DO",
            "fx_ashen_exile_trinket_DO",
            "fx_block_camshake_HL_DO",
            "fx_bow_heavy_fire_DO",
            "fx_bow_heavy_stage_1_DO",
            "fx_bow_heavy_stage_2_DO",
            "fx_bow_heavy_stage_3_DO",
            "fx_bow_light_fire_DO",
            "fx_bow_secondary_foot_hit_DO",
            "fx_cbdh_charred_hit_HL_DO",
            "fx_cbdh_charred_summoned_death_HL_DO",
            "fx_chainlightning_spread_cbdh_HL_DO",
            "fx_crit_cbdh_HL_DO",
            "fx_demon_hunter_crossbow_blood_skeleton_summon_DO",
            "fx_demon_hunter_crossbow_lightning_hit_DO",
            "fx_demon_hunter_crossbow_lightning_hit_secondary_DO",
            "fx_demon_hunter_crossbow_nature_shield_block_DO",
            "fx_demon_hunter_trinket_DO",
            "fx_frostpeak_harrier_trinket_DO",
            "fx_hit_camshake_HL_DO",
            "fx_offhand_crossbow_fire_DO",
            "fx_RootAshlands_HL_DO",
            "fx_seeker_footstep_cbdh_HL_DO",
            "fx_skeleton_pet_cbdh_HL_DO",
            "fx_swing_camshake_HL_DO",
            "aoe_dread_crossbow_frost_hit_DO",
            "aoe_dread_crossbow_poison_hit_DO",
            "aoe_dread_crossbow_spirit_hit_DO"
        };

        /// <summary>
        /// Holds the instance IDs of sources whose volume has already been multiplied. It is never
        /// cleared, so a later Awake that reaches the same source skips the boost. Without it,
        /// volumes would grow 1.5x, 2.25x and so on.
        /// </summary>
        private static readonly HashSet<int> VolumeProcessedSources = new HashSet<int>();
        /// <summary>
        /// Maps a group name to its group on the runtime mixer. Only successful lookups are stored,
        /// so a name with no match is searched again each time it appears.
        /// </summary>
        private static readonly Dictionary<string, AudioMixerGroup> RuntimeGroupCache =
            new Dictionary<string, AudioMixerGroup>();

        private static void Apply(ZNetScene scene)
        {
            if (scene == null) return;
            // Routing needs the runtime mixer as its target. Without it the whole pass is skipped,
            // including the volume boost.
            if (AudioMan.instance == null || AudioMan.instance.m_masterMixer == null)
            {
                Debug.LogWarning("[AM:AudioMixerRoutingFix] AudioMan or runtime Master Mixer is not available.");
                return;
            }

            AudioMixer runtimeMixer = AudioMan.instance.m_masterMixer;
            // Emptied on every call so that a group found on a mixer from an earlier Awake is
            // never handed out for the current one.
            RuntimeGroupCache.Clear();

            int prefabsFound = 0;
            int prefabsMissing = 0;
            int sourcesScanned = 0;
            int rebound = 0;
            int alreadyOnRuntime = 0;
            int volumeProcessed = 0;
            int unmappedNames = 0;

            foreach (string prefabName in ManagedPrefabs)
            {
                GameObject prefab = scene.GetPrefab(prefabName);
                if (prefab == null)
                {
                    prefabsMissing++;
                    continue;
                }

                prefabsFound++;

                // Passing true includes components on inactive child objects, so sources that are
                // only enabled later are handled too.
                foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                {
                    if (source == null) continue;
                    sourcesScanned++;

                    // --- Global volume boost (once per source instance) ---
                    int sourceId = source.GetInstanceID();
                    // HashSet.Add returns false for an ID already present, which is what keeps the
                    // boost to one application per source.
                    if (VolumeProcessedSources.Add(sourceId))
                    {
                        ZSFX sfx = source.GetComponent<ZSFX>();
                        // A source with ZSFX gets its m_minVol and m_maxVol range scaled instead
                        // of its volume. Exactly one branch runs, so no source is boosted twice.
                        if (sfx != null)
                        {
                            sfx.m_minVol *= GlobalVolumeMultiplier;
                            sfx.m_maxVol *= GlobalVolumeMultiplier;
                            volumeProcessed++;
                        }
                        else
                        {
                            source.volume *= GlobalVolumeMultiplier;
                            volumeProcessed++;
                        }
                    }

                    // --- Mixer routing (to runtime Master Mixer) ---
                    AudioMixerGroup currentGroup = source.outputAudioMixerGroup;
                    // The volume boost above has already run, so a source without a group is still
                    // louder, just not rerouted.
                    if (currentGroup == null)
                    {
                        // No output group: leave the source as it is.
                        continue;
                    }

                    // A source that already outputs to the runtime mixer needs no change and is
                    // only counted.
                    if (currentGroup.audioMixer == runtimeMixer)
                    {
                        alreadyOnRuntime++;
                        continue;
                    }

                    string groupName = currentGroup.name;
                    // Matching is by group name alone. A source on a group called "X" in a bundled
                    // mixer ends up on the runtime group called "X", wherever that group sits in
                    // the runtime hierarchy.
                    AudioMixerGroup runtimeGroup = FindRuntimeGroup(runtimeMixer, groupName);
                    if (runtimeGroup == null)
                    {
                        // With no same-named runtime group, the source stays on its original
                        // mixer.
                        unmappedNames++;
                        continue;
                    }

                    source.outputAudioMixerGroup = runtimeGroup;
                    rebound++;
                }
            }
        }

        /// <summary>
        /// Returns the runtime group whose name exactly equals groupName, or null if none does.
        /// Results are served from RuntimeGroupCache when possible.
        /// </summary>
        private static AudioMixerGroup FindRuntimeGroup(AudioMixer runtimeMixer, string groupName)
        {
            // An empty name can't be matched, so Apply counts the source as unmapped.
            if (string.IsNullOrEmpty(groupName)) return null;

            if (RuntimeGroupCache.TryGetValue(groupName, out AudioMixerGroup cached))
                return cached;

            // FindMatchingGroups matches by substring of the group path and can return several
            // groups. For example, a search for "X" may also return "X2" or "Parent/X". Only the
            // first candidate whose own name equals groupName is kept.
            foreach (AudioMixerGroup candidate in runtimeMixer.FindMatchingGroups(groupName))
            {
                if (candidate != null && candidate.name == groupName)
                {
                    RuntimeGroupCache[groupName] = candidate;
                    return candidate;
                }
            }

            // Misses are not cached, so later lookups repeat the search.
            return null;
        }

        private static class DevLog
        {
            public const bool Enabled = false;
            public const bool Details = false;
        }
    }
}

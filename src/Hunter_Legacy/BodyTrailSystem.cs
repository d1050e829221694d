/*
 * Copies a trail child from certain equipped item prefabs onto humanoid body bones and switches
 * those copies on and off together with the character's weapon trails. Harmony postfixes on the
 * VisEquipment left and right hand equip methods store the new item hash in a per-VisEquipment
 * State and call RefreshBodyTrail. RefreshBodyTrail matches the held items against Definitions,
 * checking the left hand first. It then either keeps the instances it already has, or destroys
 * them and builds new ones under the target bones. The SetWeaponTrails postfix sets Emit on every
 * MeleeWeaponTrail inside those instances. New instances start with Emit off and all colliders
 * disabled, so they stay silent until the next SetWeaponTrails call enables them.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    // Body Trail System
    // Generic system for modular weapon effects attached to the character body.
    // Adding another source effect only requires adding one BodyTrailDef entry.
    internal static class BodyTrailSystem
    {
        private static readonly BepInEx.Logging.ManualLogSource LogSource =
            BepInEx.Logging.Logger.CreateLogSource("HL:BodyTrailSystem");

        private const string SystemPrefix = "HL";
        private const bool DebugLogging = false;
        /// <summary>
        /// Name of the child transform looked up on the item prefab itself; that child's GameObject
        /// is what gets cloned onto each bone.
        /// </summary>
        private const string AttachName = "attach_trail_body";

        /// <summary>
        /// Both values make two instances, with the left bone in InstanceA and the right bone in
        /// InstanceB; every other value fills only InstanceA.
        /// </summary>
        private enum BodyTrailTarget
        {
            LeftFoot = 0,
            RightFoot = 1,
            BothFeet = 2,
            LeftHand = 3,
            RightHand = 4,
            BothHands = 5
        }

        /// <summary>
        /// Matched against the item prefab name after CleanPrefabName strips "(Clone)", using a
        /// case-sensitive ordinal comparison.
        /// </summary>
        private sealed class BodyTrailDef
        {
            internal readonly string PrefabName;
            internal readonly BodyTrailTarget Target;

            internal BodyTrailDef(string prefabName, BodyTrailTarget target)
            {
                PrefabName = prefabName;
                Target = target;
            }
        }

        /// <summary>
        /// LeftItemHash and RightItemHash hold the last hashes passed to the equip postfixes, with
        /// 0 meaning an empty hand. The Current fields record what the live instances were built
        /// from; ClearBodyTrail resets them together with the instances.
        /// </summary>
        private sealed class State
        {
            internal int LeftItemHash;
            internal int RightItemHash;

            internal int CurrentSourceHash;
            internal string CurrentPrefabName;
            internal BodyTrailDef CurrentDef;

            internal GameObject InstanceA;
            internal GameObject InstanceB;
        }

        // Add new body trails here.
        private static readonly BodyTrailDef[] Definitions =
        {
            new BodyTrailDef("BowEvoCoreBlackforest_DO", BodyTrailTarget.RightFoot),
            new BodyTrailDef("BowEvoCoreSwamp_DO",       BodyTrailTarget.RightFoot),
            new BodyTrailDef("BowEvoCoreMountain_DO",    BodyTrailTarget.RightFoot)
        };

        /// <summary>
        /// Keyed weakly on the VisEquipment, so an entry does not keep its component alive and
        /// disappears once the component is collected. GetOrCreateValue builds a State through its
        /// implicit parameterless constructor.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, State> States =
            new ConditionalWeakTable<VisEquipment, State>();

        /// <summary>
        /// Linear search in which the first match wins, so with duplicate names only the earliest
        /// entry is ever used. A null name never matches.
        /// </summary>
        private static bool TryGetDef(string prefabName, out BodyTrailDef def)
        {
            for (int i = 0; i < Definitions.Length; i++)
            {
                BodyTrailDef candidate = Definitions[i];

                if (candidate != null &&
                    string.Equals(candidate.PrefabName, prefabName, StringComparison.Ordinal))
                {
                    def = candidate;
                    return true;
                }
            }

            def = null;
            return false;
        }

        /// <summary>
        /// Returns false for hash 0 (empty hand), when ObjectDB is not loaded yet, or when the hash
        /// is unknown. itemPrefab can still be set when no definition matches.
        /// </summary>
        private static bool TryResolveDef(int hash, out GameObject itemPrefab, out BodyTrailDef def)
        {
            itemPrefab = null;
            def = null;

            if (hash == 0)
            {
                return false;
            }

            if (ObjectDB.instance == null)
            {
                return false;
            }

            itemPrefab = ObjectDB.instance.GetItemPrefab(hash);

            if (itemPrefab == null)
            {
                return false;
            }

            return TryGetDef(CleanPrefabName(itemPrefab.name), out def);
        }

        /// <summary>
        /// Checks the left hand before the right. If both hands hold matching items, the left
        /// item's definition and hash win, and the right item is ignored until the left no longer
        /// matches.
        /// </summary>
        private static bool TryResolveCurrentDefinition(State state, out int sourceHash,
                                                        out GameObject itemPrefab,
                                                        out BodyTrailDef def)
        {
            sourceHash = 0;
            itemPrefab = null;
            def = null;

            if (state == null)
            {
                return false;
            }

            if (TryResolveDef(state.LeftItemHash, out itemPrefab, out def))
            {
                sourceHash = state.LeftItemHash;
                return true;
            }

            if (TryResolveDef(state.RightItemHash, out itemPrefab, out def))
            {
                sourceHash = state.RightItemHash;
                return true;
            }

            return false;
        }

        /// <summary>
        /// For example "BowEvoCoreSwamp_DO(Clone)" becomes "BowEvoCoreSwamp_DO". Null or empty
        /// input is returned unchanged.
        /// </summary>
        private static string CleanPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return prefabName;
            }

            return prefabName.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// reason only ends up in the log text of the clear that happens before a rebuild.
        /// </summary>
        private static void RefreshBodyTrail(VisEquipment visEquipment, string reason)
        {
            if (visEquipment == null)
            {
                return;
            }

            // Creates the entry if needed. A VisEquipment with no recorded hashes therefore has
            // both hashes at 0 and falls through to a clear.
            State state = States.GetOrCreateValue(visEquipment);

            // Armor stands never get body trails, and any existing instances are removed.
            if (visEquipment.m_isArmorStand)
            {
                ClearBodyTrail(visEquipment, state, "ArmorStand");
                return;
            }

            int sourceHash;
            GameObject itemPrefab;
            BodyTrailDef def;

            if (!TryResolveCurrentDefinition(state, out sourceHash, out itemPrefab, out def))
            {
                ClearBodyTrail(visEquipment, state, "NoMatchingDefinition");
                return;
            }

            string prefabName = CleanPrefabName(itemPrefab.name);

            // Skips the rebuild when the same source and definition are still live. Unity's
            // overloaded null check treats destroyed objects as null, so an instance destroyed
            // elsewhere forces a rebuild here.
            if (state.CurrentSourceHash == sourceHash &&
                ReferenceEquals(state.CurrentDef, def) &&
                state.InstanceA != null &&
                TargetRuntimeStateIsComplete(state, def.Target))
            {
                return;
            }

            // Clearing first means that if any of the checks below fail, the state ends up empty
            // rather than still pointing at trails from the previous item.
            ClearBodyTrail(visEquipment, state, reason);

            // Transform.Find searches the prefab's direct children by name or path, not deeper
            // descendants.
            Transform attach = itemPrefab.transform.Find(AttachName);

            if (attach == null)
            {
                LogWarning("Visual",
                           "Body trail attach was not found | prefab=" + prefabName +
                           " | expectedChild=" + AttachName +
                           " | character=" + GetCharacterName(visEquipment));
                return;
            }

            // A Humanoid avatar is required because bone lookup by HumanBodyBones only works on
            // human rigs.
            Animator animator = FindAnimator(visEquipment);

            if (animator == null)
            {
                LogWarning("Visual",
                           "Animator not found | prefab=" + prefabName +
                           " | character=" + GetCharacterName(visEquipment));
                return;
            }

            if (!animator.isHuman)
            {
                LogWarning("Visual",
                           "Animator is not Humanoid | prefab=" + prefabName +
                           " | character=" + GetCharacterName(visEquipment));
                return;
            }

            // Set before creation so the instances are tagged with the current source; they are
            // reset below if every creation attempt fails.
            state.CurrentSourceHash = sourceHash;
            state.CurrentPrefabName = prefabName;
            state.CurrentDef = def;

            switch (def.Target)
            {
                case BodyTrailTarget.LeftFoot:
                    state.InstanceA = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.LeftFoot,
                        "LeftFoot");
                    break;

                case BodyTrailTarget.RightFoot:
                    state.InstanceA = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.RightFoot,
                        "RightFoot");
                    break;

                case BodyTrailTarget.BothFeet:
                    state.InstanceA = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.LeftFoot,
                        "LeftFoot");

                    state.InstanceB = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.RightFoot,
                        "RightFoot");
                    break;

                case BodyTrailTarget.LeftHand:
                    state.InstanceA = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.LeftHand,
                        "LeftHand");
                    break;

                case BodyTrailTarget.RightHand:
                    state.InstanceA = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.RightHand,
                        "RightHand");
                    break;

                case BodyTrailTarget.BothHands:
                    state.InstanceA = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.LeftHand,
                        "LeftHand");

                    state.InstanceB = CreateBodyTrailInstance(
                        visEquipment,
                        animator,
                        attach,
                        prefabName,
                        HumanBodyBones.RightHand,
                        "RightHand");
                    break;
            }

            // A partial result for a Both target, where only one side was created, is kept.
            // TargetRuntimeStateIsComplete then reports it as incomplete, so the next refresh
            // rebuilds it.
            if (state.InstanceA == null && state.InstanceB == null)
            {
                state.CurrentSourceHash = 0;
                state.CurrentPrefabName = null;
                state.CurrentDef = null;
                return;
            }

            int trailCount = CountTrails(state);

            LogInfo("Visual",
                    "Body trail ready | prefab=" + prefabName +
                    " | target=" + def.Target +
                    " | trails=" + trailCount +
                    " | character=" + GetCharacterName(visEquipment));
        }

        /// <summary>
        /// Both targets need InstanceA and InstanceB; single targets need only InstanceA.
        /// </summary>
        private static bool TargetRuntimeStateIsComplete(State state, BodyTrailTarget target)
        {
            if (state == null)
            {
                return false;
            }

            if (target == BodyTrailTarget.BothFeet ||
                target == BodyTrailTarget.BothHands)
            {
                return state.InstanceA != null && state.InstanceB != null;
            }

            return state.InstanceA != null;
        }

        private static GameObject CreateBodyTrailInstance(VisEquipment visEquipment,
                                                          Animator animator,
                                                          Transform sourceAttach,
                                                          string prefabName,
                                                          HumanBodyBones bone,
                                                          string boneLabel)
        {
            // Returns null when the avatar does not map this bone; the instance is then skipped
            // with a warning.
            Transform boneTransform = animator.GetBoneTransform(bone);

            if (boneTransform == null)
            {
                LogWarning("Visual",
                           "Humanoid bone not found | prefab=" + prefabName +
                           " | bone=" + boneLabel +
                           " | character=" + GetCharacterName(visEquipment));
                return null;
            }

            GameObject instance;

            try
            {
                // Clones the attach child together with its children and components; the clone
                // starts without a parent.
                instance = UnityEngine.Object.Instantiate(sourceAttach.gameObject);
            }
            catch (Exception ex)
            {
                LogError("Visual",
                         "Failed to instantiate body trail | prefab=" + prefabName +
                         " | bone=" + boneLabel +
                         " | exception=" + ex);
                return null;
            }

            if (instance == null)
            {
                LogWarning("Visual",
                           "Instantiate returned null | prefab=" + prefabName +
                           " | bone=" + boneLabel);
                return null;
            }

            // For example "HL_BodyTrail_BowEvoCoreSwamp_DO_RightFoot".
            instance.name = "HL_BodyTrail_" + prefabName + "_" + boneLabel;

            // Resetting the local position and rotation after parenting snaps the clone onto the
            // bone's origin and axes, whatever world pose it had before.
            instance.transform.SetParent(boneTransform);
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;

            // Every collider in the clone is disabled, including colliders on inactive children.
            DisableColliders(instance);

            MeleeWeaponTrail[] trails = instance.GetComponentsInChildren<MeleeWeaponTrail>(true);

            for (int i = 0; i < trails.Length; i++)
            {
                MeleeWeaponTrail trail = trails[i];

                if (trail != null)
                {
                    // Emit starts off, so the trail only draws after SetWeaponTrails(true) reaches
                    // SetBodyTrails.
                    trail.Emit = false;
                }
            }

            // The clone copies the source child's active flag, so it is activated explicitly in
            // case that child was inactive in the prefab.
            instance.SetActive(true);

            LogInfo("Visual",
                    "Body trail instance created | prefab=" + prefabName +
                    " | bone=" + boneLabel +
                    " | trails=" + trails.Length +
                    " | character=" + GetCharacterName(visEquipment));

            return instance;
        }

        /// <summary>
        /// Prefers an Animator under a Character on the same GameObject, and falls back to any
        /// Animator under the VisEquipment. Exceptions are swallowed, and null is returned when
        /// none is found.
        /// </summary>
        private static Animator FindAnimator(VisEquipment visEquipment)
        {
            if (visEquipment == null)
            {
                return null;
            }

            try
            {
                Character character = visEquipment.GetComponent<Character>();

                if (character != null)
                {
                    Animator characterAnimator = character.GetComponentInChildren<Animator>();

                    if (characterAnimator != null)
                    {
                        return characterAnimator;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return visEquipment.GetComponentInChildren<Animator>();
            }
            catch
            {
                return null;
            }
        }

        private static void DisableColliders(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);

            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];

                if (collider != null)
                {
                    collider.enabled = false;
                }
            }

            if (colliders.Length > 0)
            {
                LogInfo("Visual",
                        "Body trail colliders disabled | instance=" + instance.name +
                        " | count=" + colliders.Length);
            }
        }

        /// <summary>
        /// Unlike the refresh path, this uses TryGetValue, so toggling trails never creates a
        /// State. Nothing happens unless a definition is currently active.
        /// </summary>
        private static void SetBodyTrails(VisEquipment visEquipment, bool enabled)
        {
            if (visEquipment == null)
            {
                return;
            }

            State state;

            if (!States.TryGetValue(visEquipment, out state))
            {
                return;
            }

            if (state.CurrentDef == null)
            {
                return;
            }

            int count = 0;

            // Sum of trail components toggled across both instances; a missing instance adds 0.
            count += SetInstanceTrails(state.InstanceA, enabled);
            count += SetInstanceTrails(state.InstanceB, enabled);

            if (count <= 0)
            {
                return;
            }

            LogInfo("Trail",
                    "Body trails updated | prefab=" + (state.CurrentPrefabName ?? "none") +
                    " | target=" + state.CurrentDef.Target +
                    " | enabled=" + enabled +
                    " | count=" + count +
                    " | character=" + GetCharacterName(visEquipment));
        }

        /// <summary>
        /// Includes trails on inactive children and returns how many non-null trails had Emit set.
        /// </summary>
        private static int SetInstanceTrails(GameObject instance, bool enabled)
        {
            if (instance == null)
            {
                return 0;
            }

            MeleeWeaponTrail[] trails = instance.GetComponentsInChildren<MeleeWeaponTrail>(true);
            int count = 0;

            for (int i = 0; i < trails.Length; i++)
            {
                MeleeWeaponTrail trail = trails[i];

                if (trail == null)
                {
                    continue;
                }

                trail.Emit = enabled;
                count++;
            }

            return count;
        }

        /// <summary>
        /// Counts trail components on both instances, including those on inactive children; used
        /// only in the log text.
        /// </summary>
        private static int CountTrails(State state)
        {
            if (state == null)
            {
                return 0;
            }

            int count = 0;

            if (state.InstanceA != null)
            {
                count += state.InstanceA.GetComponentsInChildren<MeleeWeaponTrail>(true).Length;
            }

            if (state.InstanceB != null)
            {
                count += state.InstanceB.GetComponentsInChildren<MeleeWeaponTrail>(true).Length;
            }

            return count;
        }

        /// <summary>
        /// Emit is turned off before Destroy because Destroy takes effect at the end of the frame,
        /// and the trails would otherwise keep drawing until then. hadInstance and prefabName are
        /// captured before the reset so the log can report what was removed.
        /// </summary>
        private static void ClearBodyTrail(VisEquipment visEquipment, State state, string reason)
        {
            if (state == null)
            {
                return;
            }

            bool hadInstance = state.InstanceA != null || state.InstanceB != null;
            string prefabName = state.CurrentPrefabName ?? "none";

            if (state.InstanceA != null)
            {
                SetInstanceTrails(state.InstanceA, false);
                UnityEngine.Object.Destroy(state.InstanceA);
            }

            if (state.InstanceB != null)
            {
                SetInstanceTrails(state.InstanceB, false);
                UnityEngine.Object.Destroy(state.InstanceB);
            }

            state.InstanceA = null;
            state.InstanceB = null;

            state.CurrentSourceHash = 0;
            state.CurrentPrefabName = null;
            state.CurrentDef = null;

            if (hadInstance)
            {
                LogInfo("Visual",
                        "Body trail destroyed | prefab=" + prefabName +
                        " | reason=" + reason +
                        " | character=" + GetCharacterName(visEquipment));
            }
        }

        /// <summary>
        /// Uses the name of the top-level object in the hierarchy as a character label in log text.
        /// </summary>
        private static string GetCharacterName(VisEquipment visEquipment)
        {
            if (visEquipment == null)
            {
                return "null";
            }

            Transform root = visEquipment.transform.root;

            return root != null
                ? root.name
                : visEquipment.gameObject.name;
        }

        // Logging intentionally disabled so the body trail diagnostics
        // do not pollute the client log.
        private static void LogInfo(string section, string message)
        {
            return;
        }

        private static void LogWarning(string section, string message)
        {
            return;
        }

        private static void LogError(string section, string message)
        {
            return;
        }

        /// <summary>
        /// Runs after the game's SetLeftHandEquipped. Exceptions are caught so that a failure here
        /// never reaches the game's equip code; the variant argument is not used.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetLeftHandEquipped")]
        private static class VisEquipment_SetLeftHandEquipped_BodyTrail_Patch
        {
            private static void Postfix(VisEquipment __instance, int hash, int variant)
            {
                try
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    State state = States.GetOrCreateValue(__instance);
                    state.LeftItemHash = hash;

                    RefreshBodyTrail(__instance, "LeftItemChanged");
                }
                catch (Exception ex)
                {
                    LogError("Patch",
                             "SetLeftHandEquipped Postfix failed | hash=" + hash +
                             " | character=" + GetCharacterName(__instance) +
                             " | exception=" + ex);
                }
            }
        }

        /// <summary>
        /// Same flow as the left-hand patch, but it records RightItemHash, which RefreshBodyTrail
        /// consults only when the left hand has no matching item.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
        private static class VisEquipment_SetRightHandEquipped_BodyTrail_Patch
        {
            private static void Postfix(VisEquipment __instance, int hash)
            {
                try
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    State state = States.GetOrCreateValue(__instance);
                    state.RightItemHash = hash;

                    RefreshBodyTrail(__instance, "RightItemChanged");
                }
                catch (Exception ex)
                {
                    LogError("Patch",
                             "SetRightHandEquipped Postfix failed | hash=" + hash +
                             " | character=" + GetCharacterName(__instance) +
                             " | exception=" + ex);
                }
            }
        }

        /// <summary>
        /// Mirrors each weapon trail toggle onto the body trail instances of the same VisEquipment.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetWeaponTrails")]
        private static class VisEquipment_SetWeaponTrails_BodyTrail_Patch
        {
            private static void Postfix(VisEquipment __instance, bool enabled)
            {
                try
                {
                    SetBodyTrails(__instance, enabled);
                }
                catch (Exception ex)
                {
                    LogError("Patch",
                             "SetWeaponTrails Postfix failed | enabled=" + enabled +
                             " | character=" + GetCharacterName(__instance) +
                             " | exception=" + ex);
                }
            }
        }
    }
}

/*
 * Caps how many effects from a configured group can be active at once on one SEMan. A Harmony
 * prefix runs before AddStatusEffect, and when adding the incoming effect would push a group past
 * its MaxCount, it removes that group's earliest-listed active members; the original method then
 * adds the new effect. Group configs are turned into name-hash sets lazily on the first call and
 * split into at most one main group and any number of special groups. All groups checked in one
 * call share a single removal set, so an effect marked by one group is removed once and stops
 * counting against the others.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// Targets the overload taking a StatusEffect plus bool, int, float and short. The prefix
    /// returns void, so the original method always runs after it.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
        new System.Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    public static class SeCount
    {
        private const bool DebugLogs = false;

        // Per-group settings. EffectHashes stays empty until EnsureInitialized fills it from
        // EffectNames.
        [Serializable]
        private sealed class SeGroupConfig
        {
            // Name for debug
            public string GroupName;

            // Max count allowed in this group
            public int MaxCount;

            // Main group (only one) or special group
            public bool IsMainGroup;

            // SE names
            public string[] EffectNames;

            // Precomputed hashes for shared SEs
            public HashSet<int> EffectHashes;

            /// <summary>
            /// A null names array becomes an empty one, so initialization simply has nothing to
            /// hash for that group.
            /// </summary>
            public SeGroupConfig(string groupName, int maxCount, bool isMainGroup, params string[] effectNames)
            {
                GroupName = groupName;
                MaxCount = maxCount;
                IsMainGroup = isMainGroup;
                EffectNames = effectNames ?? Array.Empty<string>();
                EffectHashes = new HashSet<int>();
            }
        }

        // MaxCount for maximum active at the same time
        // true = main group
        // false = special group
        // string[] any names you want, shared names allowed in different groups - all will work separately
        private static readonly SeGroupConfig[] Groups = new SeGroupConfig[]
        {
            new SeGroupConfig("HunterLegacy_Positions", 1, false, "SE_BowHeavyBuff_DO", "SE_CrossbowHeavyBuff_DO", "SE_BowHeavyBloodBuff_DO")
        };

        // Set only at the very end of EnsureInitialized. If a run does not reach that point, the
        // next Prefix call rebuilds the groups again.
        private static bool _initialized = false;
        private static SeGroupConfig _mainGroup = null;
        private static readonly List<SeGroupConfig> _specialGroups = new List<SeGroupConfig>();

        // Works out which active effects must go before the incoming one is added, then removes
        // them. Any exception is logged and swallowed, so the original add still runs.
        private static void Prefix(
            SEMan __instance,
            StatusEffect statusEffect,
            bool resetTime,
            int itemLevel,
            float skillLevel,
            short variant)
        {
            try
            {
                EnsureInitialized();

                if (__instance == null)
                {
                    Log("Prefix skipped: __instance is null.");
                    return;
                }

                if (statusEffect == null)
                {
                    Log("Prefix skipped: incoming statusEffect is null.");
                    return;
                }

                int incomingHash = statusEffect.NameHash();
                if (incomingHash == 0)
                {
                    Log("Prefix skipped: incoming statusEffect hash is 0.");
                    return;
                }

                // If incoming SE already exists, vanilla will refresh/reset it
                if (__instance.GetStatusEffect(incomingHash) != null)
                {
                    Log($"Incoming SE already active, skipping replacement logic: {GetSafeEffectName(statusEffect)} ({incomingHash})");
                    return;
                }

                // Removals are made only after every group has been evaluated, so this list is not
                // changed while ProcessGroup walks it.
                var activeEffects = __instance.GetStatusEffects();
                if (activeEffects == null)
                {
                    Log("Active effects list is null.");
                    return;
                }

                // Shared by every group evaluated in this call. ProcessGroup leaves hashes already
                // in it out of its count, so one removal can satisfy several groups.
                var hashesToRemove = new HashSet<int>();

                // Check only special groups that contain incoming SE
                for (int i = 0; i < _specialGroups.Count; i++)
                {
                    SeGroupConfig group = _specialGroups[i];
                    if (group == null)
                        continue;

                    if (!group.EffectHashes.Contains(incomingHash))
                        continue;

                    ProcessGroup(group, incomingHash, activeEffects, hashesToRemove, includeIncoming: true);
                }

                // Only once, and only if main group contains incoming SE too
                if (_mainGroup != null && _mainGroup.EffectHashes.Contains(incomingHash))
                {
                    // The main group is evaluated after the special groups, so it counts only
                    // effects they have not already marked.
                    ProcessGroup(_mainGroup, incomingHash, activeEffects, hashesToRemove, includeIncoming: true);
                }

                if (hashesToRemove.Count == 0)
                {
                    Log($"No replacements needed for incoming SE: {GetSafeEffectName(statusEffect)} ({incomingHash})");
                    return;
                }

                // Each marked hash is looked up again before removal. One that is no longer active
                // is logged and skipped.
                foreach (int hashToRemove in hashesToRemove)
                {
                    StatusEffect seToRemove = __instance.GetStatusEffect(hashToRemove);
                    if (seToRemove == null)
                    {
                        Log($"Removal skipped: SE hash not found anymore: {hashToRemove}");
                        continue;
                    }

                    // The boolean result only chooses the log line. A failed removal stops neither
                    // the loop nor the add.
                    bool ok = __instance.RemoveStatusEffect(hashToRemove, true);
                    if (ok)
                    {
                        Log($"Removed old SE due to group limit: {GetSafeEffectName(seToRemove)} ({hashToRemove})");
                    }
                    else
                    {
                        Log($"Failed to remove old SE: {GetSafeEffectName(seToRemove)} ({hashToRemove})");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SeCount] Exception in Prefix: {ex}");
            }
        }

        // Counts the group's active members that are not yet marked and adds one for the incoming
        // effect. It then marks the earliest-listed members until the projected count fits
        // MaxCount. Example: MaxCount is 1, SE_BowHeavyBuff_DO is active and
        // SE_CrossbowHeavyBuff_DO is incoming. Then current is 1, projected is 2 and removeCount
        // is 1, so the bow buff is marked and the crossbow buff is then added alone.
        private static void ProcessGroup(SeGroupConfig group, int incomingHash, List<StatusEffect> activeEffects, HashSet<int> hashesToRemove, bool includeIncoming)
        {
            if (group == null)
                return;

            // A MaxCount of zero or less disables the group; it does not remove every member.
            if (group.MaxCount <= 0)
            {
                Log($"Group '{group.GroupName}' skipped: invalid MaxCount={group.MaxCount}");
                return;
            }

            List<StatusEffect> matchingActiveOldest = new List<StatusEffect>();

            for (int i = 0; i < activeEffects.Count; i++)
            {
                StatusEffect se = activeEffects[i];
                if (se == null)
                    continue;

                int seHash = se.NameHash();
                if (seHash == 0)
                    continue;

                if (!group.EffectHashes.Contains(seHash))
                    continue;

                // Members already marked by an earlier group are left out of this group's count.
                if (hashesToRemove.Contains(seHash))
                    continue;

                matchingActiveOldest.Add(se);
            }

            // List order = oldest first (position - first added)
            int currentCount = matchingActiveOldest.Count;
            int projectedCount = currentCount + (includeIncoming ? 1 : 0);

            Log($"Group '{group.GroupName}': active={currentCount}, projected={projectedCount}, max={group.MaxCount}, incomingHash={incomingHash}");

            if (projectedCount <= group.MaxCount)
                return;

            int removeCount = projectedCount - group.MaxCount;

            Log($"Group '{group.GroupName}' exceeded. Need to remove {removeCount} old effect(s).");

            // Stops as soon as enough members are marked. If two list entries share a hash, the
            // second Add fails and does not lower removeCount, so the loop moves on to the next
            // member.
            for (int i = 0; i < matchingActiveOldest.Count && removeCount > 0; i++)
            {
                StatusEffect oldSe = matchingActiveOldest[i];
                if (oldSe == null)
                    continue;

                int oldHash = oldSe.NameHash();
                if (oldHash == 0)
                    continue;

                if (hashesToRemove.Add(oldHash))
                {
                    removeCount--;
                    Log($"Marked for removal from group '{group.GroupName}': {GetSafeEffectName(oldSe)} ({oldHash})");
                }
            }
        }

        // Hashes each group's trimmed names with GetStableHashCode and skips blank names. A name
        // repeated within a group is stored once and logged. Each group is then placed in
        // _mainGroup or _specialGroups in Groups order.
        private static void EnsureInitialized()
        {
            if (_initialized)
                return;

            // Both collections, and each group's hash set below, are cleared first, so a rerun
            // starts from empty instead of adding groups twice.
            _mainGroup = null;
            _specialGroups.Clear();

            for (int i = 0; i < Groups.Length; i++)
            {
                SeGroupConfig group = Groups[i];
                if (group == null)
                    continue;

                group.EffectHashes.Clear();

                // An unnamed group gets an index-based name; for example, the first entry becomes
                // Group_0.
                if (string.IsNullOrWhiteSpace(group.GroupName))
                    group.GroupName = $"Group_{i}";

                if (group.EffectNames != null)
                {
                    for (int j = 0; j < group.EffectNames.Length; j++)
                    {
                        string effectName = group.EffectNames[j];
                        if (string.IsNullOrWhiteSpace(effectName))
                            continue;

                        string cleanName = effectName.Trim();
                        int hash = cleanName.GetStableHashCode();

                        if (!group.EffectHashes.Add(hash))
                        {
                            Log($"Duplicate effect '{cleanName}' in group '{group.GroupName}'");
                        }
                    }
                }

                if (group.IsMainGroup)
                {
                    if (_mainGroup != null)
                    {
                        // Only one main group allowed, using the last parsed one.
                        Debug.LogWarning($"[SeCount] Multiple main groups detected. Last one wins: '{group.GroupName}'");
                    }

                    _mainGroup = group;
                }
                else
                {
                    _specialGroups.Add(group);
                }

                Log($"Initialized group '{group.GroupName}' | Main={group.IsMainGroup} | MaxCount={group.MaxCount} | Entries={group.EffectHashes.Count}");
            }

            if (_mainGroup == null)
            {
                // No main group configured. Limiting will work only for special groups, and only when incoming SE belongs to one of them.
                Log("No main group configured.");
            }

            _initialized = true;
        }

        // Gives the name used in log lines: "<null>" for a null effect, the object name when it
        // has one, and otherwise the runtime type name.
        private static string GetSafeEffectName(StatusEffect se)
        {
            if (se == null)
                return "<null>";

            if (!string.IsNullOrEmpty(se.name))
                return se.name;

            return se.GetType().Name;
        }

        private static void Log(string message)
        {
        }
    }
}

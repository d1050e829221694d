/*
 * Raises the level that CraftingStation.GetLevel reports for stations whose prefab name is
 * registered here, so such a station counts as at least its base level plus its extension count.
 * The definition array is copied into a name-keyed dictionary lazily on the first GetLevel call.
 * Each later call strips the "(Clone)" suffix from the station's object name and looks it up.
 * Unregistered stations keep the level computed by the original method.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class CraftingStationBaseLevel
{
    /// <summary>
    /// Base levels below 1 are dropped during initialization, and a repeated prefab name would
    /// overwrite the earlier entry.
    /// </summary>
    private static readonly StationDef[] Defs =
    {
        new StationDef("HunterTable_DO", 4)
    };

    /// <summary>
    /// Ordinal comparison, so lookups are exact and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, int> BaseLevels =
        new Dictionary<string, int>(StringComparer.Ordinal);

    private sealed class StationDef
    {
        public readonly string PrefabName;
        public readonly int BaseLevel;

        public StationDef(string prefabName, int baseLevel)
        {
            PrefabName = prefabName;
            BaseLevel = baseLevel;
        }
    }

    /// <summary>
    /// Compile-time switch; while false, Log returns immediately and writes nothing.
    /// </summary>
    private const bool LoggingEnabled = false;

    private static bool _initialized;

    private static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        // The flag is set before the loop, so the table is built only once, even if a later step
        // throws.
        _initialized = true;

        foreach (var def in Defs)
        {
            if (def == null || string.IsNullOrEmpty(def.PrefabName))
            {
                continue;
            }

            if (def.BaseLevel < 1)
            {
                Log(
                    "Invalid def ignored | prefab=" + def.PrefabName +
                    " | " +
                    $"baseLevel={def.BaseLevel}");
                continue;
            }

            BaseLevels[def.PrefabName] = def.BaseLevel;

            Log(
                "Registered | prefab=" + def.PrefabName +
                " | " +
                $"baseLevel={def.BaseLevel}");
        }
    }

    private static string GetPrefabName(CraftingStation station)
    {
        if (station == null || station.gameObject == null)
        {
            return null;
        }

        string name = station.gameObject.name;
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        // Instantiated objects carry a "(Clone)" suffix; for example, "HunterTable_DO(Clone)"
        // becomes "HunterTable_DO" and matches the dictionary key.
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length);
        }

        return name;
    }

    private static void Log(string message)
    {
        if (!LoggingEnabled)
        {
            return;
        }

        Debug.Log("[HUNTER ADD-ON][CraftingStationBaseLevel] " + message);
    }

    [HarmonyPatch(typeof(CraftingStation), "GetLevel")]
    private static class CraftingStation_GetLevel_Patch
    {
        private static void Postfix(CraftingStation __instance, ref int __result)
        {
            EnsureInitialized();

            string prefabName = GetPrefabName(__instance);
            if (string.IsNullOrEmpty(prefabName))
            {
                return;
            }

            if (!BaseLevels.TryGetValue(prefabName, out int baseLevel))
            {
                return;
            }

            // Example: HunterTable_DO has base 4, so with 2 extensions effectiveLevel is 6. An
            // original result of 3 becomes 6, while a result of 7 stays 7 because Math.Max never
            // lowers it.
            int extensions = __instance.GetExtentionCount(false);
            int effectiveLevel = baseLevel + extensions;

            int before = __result;
            __result = Math.Max(__result, effectiveLevel);

            if (__result != before)
            {
                Log(
                    "Level adjusted | prefab=" + prefabName +
                    " | " +
                    $"baseLevel={baseLevel} | " +
                    $"extensions={extensions} | " +
                    $"before={before} | " +
                    $"after={__result}");
            }
        }
    }
}

/*
 * Adds the mod's three status effects to ObjectDB.m_StatusEffects after ObjectDB.Awake; the
 * warning text notes that by-name use from AOE and projectiles depends on this. For each
 * configured name it skips effects already in the list. Otherwise it tries ObjectDB's own lookup,
 * then the mod's asset bundle, then every loaded StatusEffect object, and adds the first match it
 * finds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hunter_Legacy
{
    [HarmonyPatch]  // без аргументов - возьмёт цели из атрибутов методов ниже
    public static class StatusEffectRegister
    {
        // === Логгер плагина ===
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("StatusEffectRegister");

        private const bool ENABLE_LOGS = false;

        // === Какие SE регистрируем (все) ===
        private static readonly List<string> SE_NAMES = new List<string>
        {
            "SE_BowHeavyBuff_DO",
            "SE_BowHeavyBloodBuff_DO",
            "SE_CrossbowHeavyBuff_DO"
        };

        // === Бандл со статусами ===
        private const string ASSET_BUNDLE_NAME = "hunter_legacy";

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPostfix]
        public static void ObjectDB_Awake_Postfix(ObjectDB __instance)
        {
            if (__instance == null) return;

            // множество всех уже существующих хэшей SE в ObjectDB
            var existingHashes = new HashSet<int>();
            // Holds the name hashes already in the list. The set is also updated on each add, so
            // no name is added twice in one pass, and an Awake on a list that already holds the
            // effects skips them.
            if (__instance.m_StatusEffects != null)
            {
                for (int i = 0; i < __instance.m_StatusEffects.Count; i++)
                {
                    var se = __instance.m_StatusEffects[i];
                    if (se) existingHashes.Add(se.name.GetStableHashCode());
                }
            }

            // гарантированно получаем бандл (если его ещё нет — регистрируем в PrefabManager)
            AssetBundle bundle = null;
            try
            {
                // если бандл ещё не зарегистрирован, сделаем это сейчас
                bundle = ItemManager.PrefabManager.RegisterAssetBundle(ASSET_BUNDLE_NAME, "assets");
            }
            catch (Exception e)
            {
                LogWarning($"[SERegister] Failed to register/get bundle '{ASSET_BUNDLE_NAME}': {e}");
            }

            int added = 0, skipped = 0;

            // регистрируем целевые SE
            for (int i = 0; i < SE_NAMES.Count; i++)
            {
                string name = SE_NAMES[i];
                var hash = name.GetStableHashCode();

                // уже в списке? — пропускаем
                if (existingHashes.Contains(hash))
                {
                    skipped++;
                    continue;
                }

                // пробуем достать из ObjectDB по хэшу
                StatusEffect se = null;
                // Any exception from GetStatusEffect is swallowed and treated as not found.
                try { se = __instance.GetStatusEffect(hash); } catch { /* ignore */ }

                // если нет в ObjectDB — пробуем бандл по имени
                if (!se && bundle != null)
                {
                    try { se = bundle.LoadAsset<StatusEffect>(name); }
                    catch (Exception e)
                    { LogWarning($"[SERegister] Load '{name}' from bundle '{ASSET_BUNDLE_NAME}' failed: {e}"); }
                }

                // на всякий случай: резерв через Resources
                if (!se)
                {
                    try
                    {
                        // Last resort: scans every loaded StatusEffect object, including ones not
                        // in a scene, and takes the first whose name matches ignoring case.
                        foreach (var obj in Resources.FindObjectsOfTypeAll<StatusEffect>())
                        {
                            if (obj && string.Equals(obj.name, name, StringComparison.OrdinalIgnoreCase))
                            { se = obj; break; }
                        }
                    }
                    catch (Exception e) { LogWarning($"[SERegister] Resources scan failed for '{name}': {e}"); }
                }

                // проверяем наличие
                if (!se)
                {
                    LogWarning($"[SERegister] Not found: '{name}' (ObjectDB + bundle + resources). AOE/Projectile by name will NOT see it.");
                    continue;
                }

                // добавляем в ObjectDB
                __instance.m_StatusEffects.Add(se);
                existingHashes.Add(hash);
                added++;
                LogInfo($"[SERegister] Registered SE '{name}' into ObjectDB.");
            }

            // Skipped counts only names that were already present. Names found nowhere are counted
            // as neither added nor skipped.
            LogInfo($"[SERegister] Done. Added={added}, Skipped={skipped}, TotalInDB={(__instance.m_StatusEffects?.Count ?? 0)}.");
        }

        // === Простенькие логгеры ===
        private static void LogInfo(string message)
        {
        }

        private static void LogWarning(string message)
        {
        }
    }
}

/*
 * Harmony postfix on Player.Update that, for the local player only, starts a whitelisted bow's
 * secondary attack when a secondary-attack input goes down. Checks run from cheapest to costliest:
 * input, equipped bow, prefab whitelist, a 0.1 s throttle, then attack state. While
 * BSU_RateLimiter holds a lock for this player and prefab, a press only tries to clear a stuck
 * current attack. Otherwise a successful TryStartSecondary sets a new lock lasting the attack's
 * cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BSU_PlayerUpdate_Postfix
    {
        /// <summary>
        /// Prefabs already announced in the log, so the unlock message appears once per prefab name
        /// while the process runs.
        /// </summary>
        private static readonly HashSet<string> _notified = new HashSet<string>(System.StringComparer.Ordinal);
        private static float _lastTriggerTime;

        private static void Postfix(Player __instance)
        {
            try
            {
                // Mobs don't use UI/input and don't need this code path.
                if (__instance != Player.m_localPlayer) return;

                // Cheap input early-out first (avoid weapon/prefab work when not pressing the button)
                if (!BSU_Util.SecondaryPressedThisFrame()) return;

                var bow = BSU_Util.GetEquippedBow(__instance);
                if (bow == null) return;

                var prefab = BSU_Util.GetPrefabName(bow);
                if (!BSU_Whitelist.Match(prefab)) return;

                if (!string.IsNullOrEmpty(prefab) && !_notified.Contains(prefab))
                {
                    _notified.Add(prefab);
                    BSU_Log.Info($"Secondary unlocked for '{prefab}'.");
                }

                // Shared across all prefabs and stamped before the attack checks, so a press
                // within 0.1 s of the last one to get this far is ignored even if that press
                // started nothing.
                if (Time.time - _lastTriggerTime < 0.1f) return;
                _lastTriggerTime = Time.time;

                var cooldown = BSU_Util.GetAttackCooldown(bow.m_shared?.m_secondaryAttack);

                // STRICT: never dispatch while still attacking
                if (BSU_Util.IsInAttackStrict(__instance)) return;

                // If we were locked but not in attack, clear stuck attack (safely)
                if (BSU_RateLimiter.IsLocked(__instance, prefab))
                {
                    BSU_Util.ClearStuckCurrentAttackIfSafe(__instance, BSU_RateLimiter.GetLastStart(__instance, prefab), cooldown);
                    return;
                }

                if (BSU_Util.TryStartSecondary(__instance, bow))
                {
                    BSU_RateLimiter.MarkStartedAndLock(__instance, prefab, cooldown);
                }
            }
            catch (Exception e)
            {
                // Any exception from the steps above is logged with its type and message and is
                // not rethrown.
                BSU_Log.Err($"BowSecondaryUnlock.Update error: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}

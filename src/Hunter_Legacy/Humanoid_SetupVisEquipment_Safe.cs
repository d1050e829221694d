/*
 * Guards Humanoid.SetupVisEquipment for every humanoid that is not a Player. The prefix skips the
 * original method when the VisEquipment is missing, has no body model, or has neither hand. The
 * finalizer swallows any exception the method throws for such humanoids, while players always run
 * the original and keep their exceptions. Each case is logged once per base object name through
 * NotifyOnce.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class Humanoid_SetupVisEquipment_Safe
    {
        private static readonly HashSet<string> Notified =
            new HashSet<string>(StringComparer.Ordinal);

        static bool Prefix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (__instance is Player) return true;

            if (visEq == null)
            {
                NotifyOnce(__instance, "missing VisEquipment");
                return false;
            }

            if (visEq.m_bodyModel == null ||
                (visEq.m_leftHand == null && visEq.m_rightHand == null))
            {
                NotifyOnce(__instance, "incomplete VisEquipment");
                return false;
            }

            return true;
        }

        static Exception Finalizer(
            Humanoid __instance,
            VisEquipment visEq,
            bool isRagdoll,
            Exception __exception)
        {
            // Returning null tells Harmony to drop the exception; returning __exception rethrows
            // it unchanged.
            if (__exception != null && !(__instance is Player))
            {
                NotifyOnce(__instance, $"exception in SetupVisEquipment: {__exception.GetType().Name}");
                return null; // suppress
            }
            return __exception;
        }

        private static void NotifyOnce(Humanoid humanoid, string reason)
        {
            try
            {
                // Names are deduplicated after cutting at (Clone), e.g. Enemy(Clone) becomes
                // Enemy, so all instances of one prefab share a single log line whatever the
                // reason.
                var name = humanoid ? (humanoid.name ?? "Humanoid") : "Humanoid";
                // Remove the "(Clone)" bit if present
                var idx = name.IndexOf("(Clone)", StringComparison.Ordinal);
                if (idx >= 0) name = name.Substring(0, idx).Trim();

                if (!Notified.Contains(name))
                {
                    Notified.Add(name);
                    VES_Log.Info($"Guarded SetupVisEquipment for '{name}' ({reason}).");
                }
            }
            catch { /* ignore */ }
        }
    }
}

/*
 * After each Humanoid.Awake, fills an empty m_visEquipment field with the first VisEquipment found
 * in the object's children, inactive ones included; an existing value is kept, and errors are
 * logged as warnings.
 */
#nullable enable
using HarmonyLib;
using System;
using UnityEngine;

namespace Hunter_Legacy
{
    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class Humanoid_Awake_VisEq_Autobind
    {
        private static void Postfix(Humanoid __instance)
        {
            try
            {
                // Get the native field info
                var visField = VES_Ref.FindField(__instance.GetType(), "m_visEquipment");
                if (visField == null) return;

                // Don't overwrite if present
                if (visField.GetValue(__instance) as VisEquipment != null) return;

                var vis = __instance.GetComponentInChildren<VisEquipment>(true);
                if (vis != null) visField.SetValue(__instance, vis);
            }
            catch (Exception e)
            {
                VES_Log.Warn($"[AutoBind] {__instance?.name}: {e.GetType().Name}: {e.Message}");
            }
        }
    }
}

/*
 * Lowers the eitr cost of attacks for weapons whose drop prefab is one of the two listed names,
 * scaling the discount by the attacker's skill in the weapon's skill type. Other weapons keep the
 * result GetAttackEitr computed.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace Hunter_Legacy
{
    [HarmonyPatch]
    internal static class AttackEitrFix
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Attack), "GetAttackEitr", new System.Type[] { })]
        [HarmonyPriority(Priority.First)]
        private static void GetAttackEitr_Postfix(Attack __instance, ref float __result)
        {
            // Only affect the two managed template prefabs
            UnityEngine.GameObject dropPrefab = __instance.m_weapon?.m_dropPrefab;
            if (dropPrefab == null) return;
            if (!ManagedPrefabs.Contains(dropPrefab.name)) return;

            // Zero is zero - never touch it, never divide by it
            if (__instance.m_attackEitr <= 0f)
            {
                __result = 0f;
                return;
            }

            float multiplier = 0.33f;
            float factor     = __instance.m_character.GetSkillFactor(__instance.m_weapon.m_shared.m_skillType);
            // The cost is cut by 33% of the base, times the skill factor. For example, a base of
            // 20 with a factor of 0.5 gives 20 - 20 * 0.33 * 0.5 = 16.7.
            __result = __instance.m_attackEitr - __instance.m_attackEitr * multiplier * factor;
        }

        private static readonly HashSet<string> ManagedPrefabs = new HashSet<string>
        {
            "BowEvoCoreAshlandsLightning_DO",
            "CrossbowEvoCoreAshlandsLightning_DO"
        };
    }
}

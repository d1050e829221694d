using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Hunter_Legacy
{
    /// <summary>
    /// A player's animation profile is an item prefab name: the external one when it resolves to a
    /// name, else the prefab of the weapon in hand. A profile with a controller of that name in the
    /// bundle puts it on the player's animator; any other profile puts back the player's own.
    /// </summary>
    [HarmonyPatch]
    public static class PlayerAnimationSystem
    {
        public static Func<Player, string>? ResolveExternalAnimationProfile;

        private static readonly Dictionary<string, RuntimeAnimatorController> Controllers =
            new Dictionary<string, RuntimeAnimatorController>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Player, RuntimeAnimatorController?> OwnControllers =
            new Dictionary<Player, RuntimeAnimatorController?>();

        public static void Initialize(AssetBundle assetBundle)
        {
            foreach (RuntimeAnimatorController controller in assetBundle.LoadAllAssets<RuntimeAnimatorController>())
            {
                Controllers[controller.name] = controller;
            }
        }

        private static string GetProfile(Player player)
        {
            string external = ResolveExternalAnimationProfile?.Invoke(player) ?? "";
            if (!string.IsNullOrEmpty(external))
            {
                return external;
            }

            ItemDrop.ItemData? weapon = player.GetCurrentWeapon();
            return weapon != null && weapon.m_dropPrefab != null ? Utils.GetPrefabName(weapon.m_dropPrefab) : "";
        }

        /// <summary>Counts the OnAttackTrigger events of the clip the active controller plays now.</summary>
        public static int GetExpectedAttackTriggerCount(Player player)
        {
            Animator? animator = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (animator == null || animator.runtimeAnimatorController == null)
            {
                return 0;
            }

            AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
            AnimationClip? clip = animator.GetCurrentAnimatorClipInfo(0)
                .Where(info => info.clip != null && clips.Contains(info.clip))
                .OrderByDescending(info => info.weight)
                .Select(info => info.clip)
                .FirstOrDefault();
            return clip == null ? 0 : clip.events.Count(e => e.functionName == "OnAttackTrigger");
        }

        public static void ForceRefreshPlayer(Player player)
        {
            Animator? animator = player != null ? player.GetComponentInChildren<Animator>() : null;
            if (player == null || animator == null)
            {
                return;
            }

            // Whatever the animator carries that is not one of the bundle's controllers is the
            // player's own, put back when the profile has no controller.
            RuntimeAnimatorController? current = animator.runtimeAnimatorController;
            if (current == null || !Controllers.ContainsValue(current))
            {
                OwnControllers[player] = current;
            }

            RuntimeAnimatorController? target = Controllers.TryGetValue(GetProfile(player), out RuntimeAnimatorController controller)
                ? controller
                : OwnControllers[player];
            if (current != target)
            {
                animator.runtimeAnimatorController = target;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupEquipment))]
        private static class Humanoid_SetupEquipment_AnimationProfile_Patch
        {
            private static void Postfix(Humanoid __instance)
            {
                if (__instance is Player player)
                {
                    ForceRefreshPlayer(player);
                }
            }
        }
    }
}

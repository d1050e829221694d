using System;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class PlayerAnimationSystem
    {
        public static Func<Player, string>? ResolveExternalAnimationProfile;

        public static void Initialize(AssetBundle assetBundle)
        {
        }

        public static int GetExpectedAttackTriggerCount(Player player) => 0;

        public static void ForceRefreshPlayer(Player player)
        {
        }
    }
}

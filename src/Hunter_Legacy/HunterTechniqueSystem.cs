using UnityEngine;

namespace Hunter_Legacy
{
    public static class HunterTechniqueSystem
    {
        public static void Initialize(AssetBundle assetBundle)
        {
        }
    }
}

using System.Collections.Generic;

namespace Distant_Origins.Shared
{
    /// <summary>
    /// This mod's recipes and pieces name resources of other Distant Origins mods. Each has a
    /// vanilla material it is made of, which a requirement uses instead when custom resources are
    /// off or the resource's mod is not installed (its item is not in the game), same amount.
    /// </summary>
    public static class RecipeResourceFallback
    {
        public static bool UseCustomResources = true;

        private static readonly Dictionary<string, string> VanillaMaterials = new()
        {
            ["FittingsBronze_DO"] = "Bronze",
            ["FittingsIron_DO"] = "Iron",
            ["FittingsSilver_DO"] = "Silver",
            ["FittingsBlackmetal_DO"] = "BlackMetal",
            ["FittingsFlametal_DO"] = "FlametalNew",
            ["WoodResined_DO"] = "Wood",
            ["WoodTarred_DO"] = "Wood",
        };

        /// <summary>The item prefab name a requirement of <paramref name="itemName"/> uses in this database.</summary>
        public static string Resolve(string itemName, ObjectDB db) =>
            VanillaMaterials.TryGetValue(itemName, out string vanilla) && (!UseCustomResources || db.GetItemPrefab(itemName) == null)
                ? vanilla
                : itemName;
    }
}

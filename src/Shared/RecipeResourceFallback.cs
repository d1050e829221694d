namespace Distant_Origins.Shared
{
    public static class RecipeResourceFallback
    {
        public static bool UseCustomResources = true;
    }
}

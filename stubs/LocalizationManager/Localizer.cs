// Replacement of the LocalizationManager library (compiled into the plugin).
namespace LocalizationManager
{
    public static class Localizer
    {
        public static void Load()
        {
        }
    }
}

// Replacement of the LocalizationManager library (compiled into the plugin): adds the plugin's
// embedded translations (translations/<Language>.yml, lines "key: text"; English, then the
// selected language over it) to the game's Localization when it loads a language, through its own
// Harmony patch under the library's Harmony id.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace LocalizationManager
{
    public static class Localizer
    {
        public static void Load()
        {
            new Harmony("org.bepinex.helpers.LocalizationManager").Patch(AccessTools.DeclaredMethod(typeof(Localization), "LoadCSV"),
                postfix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Localizer), nameof(AddTranslations))));
            if (Localization.m_instance != null) AddTranslations(Localization.m_instance, Localization.m_instance.GetSelectedLanguage());
        }

        private static void AddTranslations(Localization __instance, string language)
        {
            foreach (string lang in new[] { "English", language }.Distinct())
                foreach (KeyValuePair<string, string> word in Read(lang))
                    __instance.AddWord(word.Key, word.Value);
        }

        private static IEnumerable<KeyValuePair<string, string>> Read(string language)
        {
            Assembly assembly = typeof(Localizer).Assembly;
            string? resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".translations." + language + ".yml"));
            if (resource == null) yield break;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            while (reader.ReadLine() is { } line)
            {
                int colon = line.IndexOf(':');
                if (line.TrimStart().StartsWith("#") || colon < 0) continue;
                yield return new(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim().Trim('"'));
            }
        }
    }
}

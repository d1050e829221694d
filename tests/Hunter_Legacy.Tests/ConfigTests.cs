/*
 * Checks the plugin's config file on disk and how config values reach the game. One fact runs
 * against the shared fixture. The other two pass a type and the name of an internal static method
 * to Isolated.Run, and each of those methods begins with Isolated.Start, sometimes with config
 * text to start from. Plugin and ConfigFile are static here so those methods can work without the
 * fixture.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Xunit;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class ConfigTests(GameFixture game)
{
    private static Hunter_LegacyPlugin Plugin => (Hunter_LegacyPlugin)Chainloader.PluginInfos["Solrirex.Hunter_Legacy"].Instance;

    private static string ConfigFile => Path.Combine(Paths.ConfigPath, "Solrirex.Hunter_Legacy.cfg");

    [Fact]
    public void TheConfigFileHoldsEveryBoundEntryWithItsDescriptionAndDefault()
    {
        // Removes carriage returns so the expected strings, written with \n only, match whatever
        // line endings the file was saved with.
        string text = File.ReadAllText(game.ConfigFile).Replace("\r", "");
        // Each key is searched only after its own section header, so an entry written under the
        // wrong section fails.
        Assert.All(game.Plugin.Config.Keys, d => Assert.Contains($"\n{d.Key} = ", text.Substring(text.IndexOf($"[{d.Section}]\n"))));
        Assert.Contains("[General]\n\n## Enables generated configuration entries for items and build pieces.", text);
        Assert.Contains("Requires game restart.\n# Setting type: Toggle\n# Default value: Off\n# Acceptable values: Off, On\nEnable Generated Configs = Off\n", text);
        Assert.Contains("## If on, the configuration is locked and can be changed by server admins only. [Synced with Server]\n# Setting type: Toggle\n# Default value: On\n", text);
        // Generated configs default to Off, so no section for the HunterTable_DO piece is bound.
        Assert.DoesNotContain(game.Plugin.Config.Keys, d => d.Section == "HunterTable_DO");
    }

    internal static void SavesInMemoryValuesOnDestroy()
    {
        Isolated.Start();
        // With saving on set turned off, the change below stays in memory only. The file still
        // reads On until Destroy writes it.
        Plugin.Config.SaveOnConfigSet = false;
        Plugin.Config["General", "Lock Configuration"].SetSerializedValue("Off");
        Assert.Contains("Lock Configuration = On", File.ReadAllText(ConfigFile));
        UnityEngine.Object.Destroy(Plugin);
        Assert.Contains("Lock Configuration = Off", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void OnDestroySavesTheValuesInMemoryToTheFile() => Isolated.Run(typeof(ConfigTests), nameof(SavesInMemoryValuesOnDestroy));

    internal static void GeneratedEntriesChangeAPiecesRequirements()
    {
        Isolated.Start("[General]\nEnable Generated Configs = On\n");
        Assert.True(Hunter_LegacyPlugin.EnableGeneratedConfigs); // the value in the file before the start
        Assert.Contains("[HunterTable_DO]", File.ReadAllText(ConfigFile));
        ConfigFile config = Plugin.Config;
        config.SaveOnConfigSet = false; // no saves, so the plugin's file watcher reloads nothing under the edits
        ((ConfigEntry<int>)config["HunterTable_DO", "Requirement 1 Amount"]).Value = 3;
        ((ConfigEntry<string>)config["HunterTable_DO", "Requirement 2 Item"]).Value = "FineWood";
        ((ConfigEntry<bool>)config["HunterTable_DO", "Requirement 2 Recover"]).Value = false;
        // Against the default costs checked in ContentTests, requirement 1 goes from 8 Bronze to
        // 3. Requirement 2 keeps its 30 but now uses FineWood and loses recovery. Requirements 3
        // and 4 are unchanged.
        Assert.Equal(new[] { ("Bronze", 3, true), ("FineWood", 30, false), ("BronzeNails", 40, true), ("LeatherScraps", 4, true) },
            ContentTests.Costs("HunterTable_DO"));
        ((ConfigEntry<string>)config["MunitionsBench_DO", "Requirement 1 Item"]).Value = "FittingsIron_DO";
        // Setting the item to FittingsIron_DO is expected to show up as 6 Iron rather than the
        // named item.
        Assert.Equal(("Iron", 6, true), ContentTests.Costs("MunitionsBench_DO")[0]);
    }

    [Fact]
    public void GeneratedPieceEntriesChangeThePiecesRequirements() =>
        Isolated.Run(typeof(ConfigTests), nameof(GeneratedEntriesChangeAPiecesRequirements));
}

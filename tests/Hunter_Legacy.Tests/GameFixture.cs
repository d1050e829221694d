using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace Hunter_Legacy.Tests;

/// <summary>
/// Starts the plugin once per test run as the mod loader does (Chainloader over a plugins folder
/// in a temporary game root), then starts the game and spawns the local player.
/// </summary>
public sealed class GameFixture
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "hunter_legacy_tests_" + Guid.NewGuid().ToString("N"));
    public readonly Game Game;
    public readonly Player Player;

    public GameFixture()
    {
        Chainloader.Initialize(Root);
        File.Copy(typeof(Hunter_LegacyPlugin).Assembly.Location, Path.Combine(Paths.PluginPath, "Hunter_Legacy.dll"));
        Chainloader.Start();
        Game = Game.StartGame();
        Player = Game.SpawnPlayer(Vector3.zero);
        ConfigWatcher.EnableRaisingEvents = false;
    }

    /// <summary>
    /// The plugin's config file watcher. Its reloads run on the watcher's thread, so it is off
    /// while the other tests set values; the live reload test turns it on for its run.
    /// </summary>
    public FileSystemWatcher ConfigWatcher => (FileSystemWatcher)HarmonyLib.AccessTools.Field(typeof(Hunter_LegacyPlugin), "_watcher").GetValue(Plugin)!;

    public Hunter_LegacyPlugin Plugin => (Hunter_LegacyPlugin)Chainloader.PluginInfos["Solrirex.Hunter_Legacy"].Instance;

    public string ConfigFile => Path.Combine(Paths.ConfigPath, "Solrirex.Hunter_Legacy.cfg");
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

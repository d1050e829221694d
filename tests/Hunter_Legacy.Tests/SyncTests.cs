/*
 * Tests that the plugin's settings follow a server through ServerSync and that an edited config
 * file is reloaded while the game runs. SyncTests sets up a second ConfigSync under the same
 * identifier on its own server ZNet and binds matching entries into a fresh config file. It then
 * connects the plugin's client ZNet to that server and reads the client's entries. Dispose
 * destroys both ZNets and puts back the archer value the client had before the test.
 * ConfigReloadTests rewrites the fixture's real config file with its watcher switched on, polls
 * until the entries show the new text, and writes the original back in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using ServerSync;
using UnityEngine;
using Xunit;
using Toggle = Hunter_Legacy.Hunter_LegacyPlugin.Toggle;

namespace Hunter_Legacy.Tests;

/// <summary>
/// The plugin's peer is a client (its ZNet is ZNet.instance, where the plugin's own ConfigSync
/// works); the server is another copy of the mod, as that machine would have it: its own ZNet, made
/// first, and its own config file and ConfigSync of the same GUID.
/// </summary>
[Collection("Game")]
public sealed class SyncTests : IDisposable
{
    /// <summary>
    /// The constructor looks up the client's entries by these section names, and the server binds
    /// its copies under the same names.
    /// </summary>
    private const string General = "Hunter Technique System - General", UI = "Hunter Technique System - UI";
    private readonly ZNet server, client;
    private readonly ConfigSync serverSync;
    private readonly ConfigEntry<Toggle> serverLock;
    private readonly ConfigEntry<int> serverArcher, archer;
    private readonly ConfigEntry<float> uiX;
    /// <summary>
    /// The client's own values, read before any connection. Tests compare against them after a
    /// disconnect or a refusal, and Dispose restores the archer value from them.
    /// </summary>
    private readonly int ownArcher;
    private readonly float ownX;

    public SyncTests(GameFixture game)
    {
        server = new GameObject("server").AddComponent<ZNet>();
        server.m_isServer = true;
        // A new GUID folder gives each test its own server config file, so a server value set in
        // one test cannot reach the next one; the true argument saves the file as soon as it is
        // created.
        var serverConfig = new ConfigFile(Path.Combine(game.Root, Guid.NewGuid().ToString("N"), "Solrirex.Hunter_Legacy.cfg"), true);
        // The server starts with matching versions so a connection succeeds;
        // AVersionMismatchIsRefused changes them before it connects.
        serverSync = new ConfigSync("Solrirex.Hunter_Legacy") { DisplayName = "Hunter_Legacy", CurrentVersion = "1.1.13", MinimumRequiredVersion = "1.1.13" };
        serverLock = serverConfig.Bind("General", "Lock Configuration", Toggle.On, "");
        serverSync.AddConfigEntry(serverLock);
        // The lock entry is synced and also registered as the locking entry, so while it is On the
        // server refuses edits from clients that are not admins.
        serverSync.AddLockingConfigEntry(serverLock);
        // The server's 9 is what a connected client must read, whatever the client's own file
        // holds.
        serverArcher = serverConfig.Bind(General, "Archer Base Max Progress", 9, "");
        serverSync.AddConfigEntry(serverArcher);
        // The UI position is registered but not synchronized, so a connected client keeps its own
        // X; the first test checks that uiX still equals ownX.
        serverSync.AddConfigEntry(serverConfig.Bind(UI, "UI Position X", 0.9f, "")).SynchronizedConfig = false;

        client = new GameObject("client").AddComponent<ZNet>();
        // This host name is what the locking test adds to the server's admin list.
        client.m_hostName = "client";
        Assert.True(game.Plugin.Config.TryGetEntry(General, "Archer Base Max Progress", out archer));
        Assert.True(game.Plugin.Config.TryGetEntry(UI, "UI Position X", out uiX));
        (ownArcher, ownX) = (archer.Value, uiX.Value);
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(client.gameObject);
        UnityEngine.Object.Destroy(server.gameObject);
        // Edits made while connected can change the client's entry, so it is reset here and later
        // tests start from the same archer value.
        archer.Value = ownArcher;
    }

    [Fact]
    public void AClientTakesTheServersValuesAndGetsItsOwnBackOnDisconnect()
    {
        // After connecting, the client must read the server's 9, keep its own UI X, and follow a
        // later server change to 12.
        client.Connect(server);
        Assert.Equal(9, archer.Value);
        Assert.Equal(ownX, uiX.Value);
        serverArcher.Value = 12;
        Assert.Equal(12, archer.Value);

        // Disconnecting from the server peer must bring back the value the client had before it
        // connected.
        client.Disconnect(client.GetServerPeer()!);
        Assert.Equal(ownArcher, archer.Value);
    }

    /// <summary>
    /// Case 1: lock on and not admin, so the edit is refused and both sides stay at 9. Case 2: lock
    /// on with admin, so 3 reaches the server. Case 3: lock off, so any client's edit reaches the
    /// server.
    /// </summary>
    [Theory]
    [InlineData(Toggle.On, false, 9)]
    [InlineData(Toggle.On, true, 3)]
    [InlineData(Toggle.Off, false, 3)]
    public void WhileLockedOnlyAnAdminClientsEditReachesTheServer(Toggle locked, bool admin, int kept)
    {
        serverLock.Value = locked;
        if (admin) server.m_adminList.Add("client");
        client.Connect(server);

        // A refused edit shows as the client's entry snapping back to the server's 9; an accepted
        // one shows 3 on both sides.
        archer.Value = 3;
        Assert.Equal(kept, archer.Value);
        Assert.Equal(kept, serverArcher.Value);
    }

    /// <summary>
    /// One case raises the server's minimum above the 1.1.13 it was built with. The other lowers
    /// both server values to 1.1.12. Both must be refused.
    /// </summary>
    [Theory]
    [InlineData("1.1.13", "1.2.0")]
    [InlineData("1.1.12", "1.1.12")]
    public void AVersionMismatchIsRefused(string serverVersion, string serverMinimum)
    {
        (serverSync.CurrentVersion, serverSync.MinimumRequiredVersion) = (serverVersion, serverMinimum);
        client.Connect(server);

        // A refusal means ErrorVersion, no peer on either side, and the client still holding its
        // own archer value, so no server value was applied.
        Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, client.GetConnectionStatus());
        Assert.Empty(client.GetPeers());
        Assert.Empty(server.GetPeers());
        Assert.Equal(ownArcher, archer.Value);
    }
}

/// <summary>
/// Works on the fixture's real config file and watcher, which other tests in the Game collection
/// share, so every change is undone in the finally block.
/// </summary>
[Collection("Game")]
public sealed class ConfigReloadTests(GameFixture game)
{
    /// <summary>
    /// Polls every 20 ms for up to 5 seconds, because the watcher reloads the file asynchronously.
    /// The closing assert checks the condition once more, so a condition met just after the last
    /// poll still passes.
    /// </summary>
    private static void WaitFor(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 5000) Thread.Sleep(20);
        Assert.True(done());
    }

    [Fact]
    public void AFileEditIsReloadedSkippingALineWithoutAValueAndKeepingAValueThatDoesNotParse()
    {
        string original = File.ReadAllText(game.ConfigFile);
        Assert.True(game.Plugin.Config.TryGetEntry("Hunter Technique System - General", "Archer Base Max Progress", out ConfigEntry<int> archer));
        Assert.True(game.Plugin.Config.TryGetEntry("General", "Enable Generated Configs", out ConfigEntry<Toggle> generated));
        (int own, bool readAtStart) = (archer.Value, Hunter_LegacyPlugin.EnableGeneratedConfigs);
        // The replacements rely on the file's exact "Key = value" layout; if nothing matches, the
        // written text equals the original and the wait times out. For example, own 9 is written
        // as 10.
        string edited = original.Replace($"Archer Base Max Progress = {own}", $"Archer Base Max Progress = {own + 1}")
            .Replace("Enable Generated Configs = Off", "Enable Generated Configs = On");
        // The watcher raises events only for this test and is switched off again in the finally
        // block.
        game.ConfigWatcher.EnableRaisingEvents = true;
        try
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            File.WriteAllText(game.ConfigFile, edited);
            WaitFor(() => archer.Value == own + 1 && generated.Value == Toggle.On);
            // The entry now reads On, but the static keeps the value read at startup, so a reload
            // does not change it.
            Assert.Equal(readAtStart, Hunter_LegacyPlugin.EnableGeneratedConfigs);

            // Remembers the log length so the warning search below scans only entries written
            // after this point.
            int logged = Logger.Entries.Length;
            // This write adds a line with no "=" and an unparsable "maybe". The archer must still
            // reload to own + 2, a warning naming "maybe" must be logged, and generated must keep
            // On.
            File.WriteAllText(game.ConfigFile, "not a setting\n" + edited.Replace($"= {own + 1}", $"= {own + 2}")
                .Replace("Enable Generated Configs = On", "Enable Generated Configs = maybe"));
            WaitFor(() => archer.Value == own + 2);
            Assert.Contains(Logger.Entries.Skip(logged), e => e.Level == LogLevel.Warning && $"{e.Data}".Contains("Value: maybe"));
            Assert.Equal(Toggle.On, generated.Value);
        }
        finally
        {
            // Writes the original text back and waits for both entries to return to it, so later
            // tests see the starting state.
            File.WriteAllText(game.ConfigFile, original);
            WaitFor(() => archer.Value == own && generated.Value == Toggle.Off);
            game.ConfigWatcher.EnableRaisingEvents = false;
        }
    }
}

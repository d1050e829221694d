/*
 * Checks that the loader registered the plugin under its GUID, that the fixture holds the plugin,
 * and that the fixture's player is the local player.
 */
using BepInEx.Bootstrap;
using Xunit;

namespace Hunter_Legacy.Tests;

[Collection("Game")]
public sealed class StartTests(GameFixture game)
{
    [Fact]
    public void LoaderStartsThePluginAndTheGameSpawnsTheLocalPlayer()
    {
        Assert.True(Chainloader.PluginInfos.ContainsKey("Solrirex.Hunter_Legacy"));
        Assert.NotNull(game.Plugin);
        Assert.Same(game.Player, Player.m_localPlayer);
    }
}

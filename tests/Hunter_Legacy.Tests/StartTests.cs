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

public sealed class IsolatedStartTests
{
    internal static void ReadsTheConfigWrittenBeforeTheStart()
    {
        Isolated.Start("[General]\nEnable Generated Configs = On\n");
        Assert.True(Hunter_LegacyPlugin.EnableGeneratedConfigs);
    }

    [Fact]
    public void AValueEditedInTheFileBeforeAStartIsTheValueThePluginReads() =>
        Isolated.Run(typeof(IsolatedStartTests), nameof(ReadsTheConfigWrittenBeforeTheStart));
}

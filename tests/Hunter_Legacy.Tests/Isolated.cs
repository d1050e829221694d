using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit.Sdk;

namespace Hunter_Legacy.Tests;

/// <summary>
/// Runs a test body in a process of its own, so the plugin starts again there: with a config
/// file written before the start, or with other plugins beside it. The test assembly is that
/// process's program: it calls the named static method and exits 0, or prints the failure and
/// exits 1.
/// </summary>
public static class Isolated
{
    public static int Main(string[] args)
    {
        if (args.Length != 2) return 2;
        try
        {
            Type.GetType(args[0], true)!.GetMethod(args[1], BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(null, null);
            return 0;
        }
        catch (TargetInvocationException e)
        {
            System.Console.Error.WriteLine(e.InnerException);
            return 1;
        }
    }

    /// <summary>Runs the static method of the test type in a new process and fails with its output when it fails.</summary>
    public static void Run(Type testType, string method)
    {
        var start = new ProcessStartInfo("dotnet", $"exec \"{typeof(Isolated).Assembly.Location}\" \"{testType.FullName}\" {method}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        using Process process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        string error = process.StandardError.ReadToEnd();
        if (!process.WaitForExit(120_000)) process.Kill();
        if (process.ExitCode != 0) throw new XunitException($"{method} failed in its own process:\n{error}\n{output.Result}");
    }

    /// <summary>
    /// Inside such a process: starts the loader over a new game root, with the config file text
    /// written before the start and any extra plugin dlls from the test folder, then the game.
    /// </summary>
    public static Player Start(string configText = "", params string[] extraPlugins)
    {
        string root = Path.Combine(Path.GetTempPath(), "hunter_legacy_isolated_" + Guid.NewGuid().ToString("N"));
        Chainloader.Initialize(root);
        if (configText.Length > 0) File.WriteAllText(Path.Combine(Paths.ConfigPath, "Solrirex.Hunter_Legacy.cfg"), configText);
        foreach (string dll in extraPlugins)
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(Paths.PluginPath, dll));
        File.Copy(typeof(Hunter_LegacyPlugin).Assembly.Location, Path.Combine(Paths.PluginPath, "Hunter_Legacy.dll"));
        Chainloader.Start();
        return Game.StartGame().SpawnPlayer(Vector3.zero);
    }
}

// The start: does the mod loader's part (the Chainloader loads Hunter_Legacy.dll from a plugins
// folder), then the game's start (ZNetScene and ObjectDB wake, a local Player spawns), and prints
// what the plugin registered.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

// Deleted first so plugins, config and other files from an earlier run do not carry into this one;
// the Chainloader keeps its own state only in memory.
string root = Path.Combine(Path.GetTempPath(), "hunter_legacy_example");
if (Directory.Exists(root)) Directory.Delete(root, true);
Chainloader.Initialize(root);
// Copied after Initialize, which sets Paths.PluginPath under root, and before Start, which loads
// only the dlls found in that folder at that moment.
File.Copy(Path.Combine(AppContext.BaseDirectory, "plugins", "Hunter_Legacy.dll"), Path.Combine(Paths.PluginPath, "Hunter_Legacy.dll"));
Chainloader.Start();
if (!Chainloader.PluginInfos.TryGetValue("Solrirex.Hunter_Legacy", out PluginInfo? info))
{
    System.Console.WriteLine("The plugin did not load.");
    return 1;
}

// The game starts after the loader, so the plugin's Awake has already run when ZNetScene and
// ObjectDB wake.
Game game = Game.StartGame();
Player player = game.SpawnPlayer(Vector3.zero);

System.Console.WriteLine($"Loaded {info.Metadata.Name} {info.Metadata.Version} from {info.Location}");
System.Console.WriteLine($"ZNetScene prefabs: {ZNetScene.instance.m_prefabs.Count}");
System.Console.WriteLine($"ObjectDB items: {ObjectDB.instance.m_items.Count}, recipes: {ObjectDB.instance.m_recipes.Count}, status effects: {ObjectDB.instance.m_StatusEffects.Count}");
// Null when there is no Hammer prefab or it has no ItemDrop; the next line then prints an empty
// list.
PieceTable? hammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
System.Console.WriteLine($"Hammer pieces: {string.Join(", ", hammer?.m_pieces.Select(p => p.name) ?? Array.Empty<string>())}");
// Counts the methods patched by any Harmony instance in the process, not only by this plugin.
System.Console.WriteLine($"Patched methods: {Harmony.GetAllPatchedMethods().Count()}");
foreach (var method in Harmony.GetAllPatchedMethods().OrderBy(m => m.DeclaringType?.Name).ThenBy(m => m.Name))
    System.Console.WriteLine($"  {method.DeclaringType?.Name}.{method.Name}");
System.Console.WriteLine($"Local player: {player.GetPlayerName()}");
System.Console.WriteLine($"Config file: {Path.Combine(Paths.ConfigPath, "Solrirex.Hunter_Legacy.cfg")}");
return 0;

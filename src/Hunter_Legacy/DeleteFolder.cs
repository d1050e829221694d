/*
 * Removes a leftover translations folder, with its contents, from the BepInEx config path when it
 * exists; a failure is logged as a warning through the plugin logger instead of being thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using BepInEx;
using HarmonyLib;
using LocalizationManager;
using UnityEngine;

namespace Hunter_Legacy
{
    public static class DeleteFolder
    {
        /// <summary>
        /// This is a compile-time false, so Log writes nothing; only the warning in the catch is
        /// ever emitted.
        /// </summary>
        private const bool EnableLogs = false;
        private static readonly string FolderToDelete = Path.Combine(Paths.ConfigPath, "SolvaVioTranslations", "Hunter_Legacy");
        public static void Run()
        {
            try
            {
                if (!Directory.Exists(FolderToDelete))
                {
                    Log("Old folder not found: " + FolderToDelete);
                    return;
                }
                Directory.Delete(FolderToDelete, recursive: true);
                Log("Deleted old folder: " + FolderToDelete);
            }
            catch (Exception ex)
            {
                Hunter_LegacyPlugin.Hunter_LegacyLogger.LogWarning($"[DeleteFolder] Failed to delete old folder: {FolderToDelete}\n{ex}");
            }
        }
        private static void Log(string message)
        {
            if (!EnableLogs) return;
            Debug.Log("[Hunter_Legacy] " + message);
        }
    }
}

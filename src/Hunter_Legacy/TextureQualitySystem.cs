/*
 * Lets the player choose Vanilla or HD textures for the mod's asset bundle. Initialize reads that
 * choice and indexes the bundle's _SD texture assets by name. Finish, which acts only after
 * Initialize and only once, leaves everything as it is in HD mode. In Vanilla mode it replaces
 * each _HD texture on the bundle's materials and prefab renderers with the matching _SD asset,
 * loading SD textures only when a slot needs them and caching them by path. Memory snapshots and
 * log lines run only when the EnableDiagnostics constant is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Hunter_Legacy
{
    internal static class TextureQualitySystem
    {
        /// <summary>
        /// Gates Snapshot, Info, Warn and the delayed diagnostics runner. The logger is used only
        /// when this is true.
        /// </summary>
        private const bool EnableDiagnostics = false;
        private const string Prefix = "[TextureQuality] ";
        private static AssetBundle _bundle;
        private static ManualLogSource _log;
        private static string _quality;
        private static bool _initialized;
        private static bool _finished;

        /// <summary>
        /// Maps an SD texture name (file name without extension) to its bundle path. Names seen at
        /// more than one path are removed after indexing, so an ambiguous name is never swapped.
        /// </summary>
        private static readonly Dictionary<string, string> SdPaths =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AmbiguousSdNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This set and KnownSdNames are only counted for the log line after indexing; no swap
        /// decision reads them.
        /// </summary>
        private static readonly HashSet<string> KnownHdNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> KnownSdNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by bundle path, so an SD texture shared by several materials is loaded once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> SdCache =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds instance IDs of processed materials, so a material used by many renderers is
        /// swapped and counted once.
        /// </summary>
        private static readonly HashSet<int> VisitedMaterials = new HashSet<int>();

        internal static void Initialize(
            AssetBundle bundle,
            ConfigFile config,
            ManualLogSource logger)
        {
            // A second call returns at once and keeps the first bundle and setting.
            if (_initialized) return;
            if (bundle == null) throw new ArgumentNullException(nameof(bundle));
            if (config == null) throw new ArgumentNullException(nameof(config));

            _bundle = bundle;
            _log = logger;
            // Read once here. Finish runs only once and changes the materials themselves, so a new
            // value takes effect only after a restart, as the description says.
            _quality = config.Bind(
                    "General",
                    "Texture Quality",
                    "HD",
                    new ConfigDescription(
                        "Select Vanilla-style or HD textures for this mod. Requires a full game restart.",
                        new AcceptableValueList<string>("Vanilla", "HD")))
                .Value;
            _initialized = true;

            var paths = bundle.GetAllAssetNames();
            foreach (var path in paths)
            {
                if (!IsTexturePath(path)) continue;
                var name = Path.GetFileNameWithoutExtension(path);
                // Example: a path ending in bark_SD.png gives the name bark_SD, which is stored
                // against that path. A second path with the same name marks it as ambiguous.
                if (name.EndsWith("_SD", StringComparison.OrdinalIgnoreCase))
                {
                    KnownSdNames.Add(name);
                    if (SdPaths.ContainsKey(name)) AmbiguousSdNames.Add(name);
                    else SdPaths.Add(name, path);
                }
                else if (name.EndsWith("_HD", StringComparison.OrdinalIgnoreCase))
                {
                    KnownHdNames.Add(name);
                }
            }

            foreach (var name in AmbiguousSdNames) SdPaths.Remove(name);
            Info($"BUNDLE OPENED | {bundle.name} | mode={_quality} | indexed HD={KnownHdNames.Count}, SD={KnownSdNames.Count} | ambiguous SD={AmbiguousSdNames.Count}");
            Snapshot("BEFORE REGISTRATION");
        }

        internal static void Finish()
        {
            // Does nothing before Initialize, and any call after the first is ignored.
            if (!_initialized || _finished) return;
            _finished = true;
            Snapshot("AFTER REGISTRATION / BEFORE SWITCH");

            // Any value other than Vanilla (compared ignoring case) counts as HD and leaves the
            // materials as the bundle provides them.
            if (!string.Equals(_quality, "Vanilla", StringComparison.OrdinalIgnoreCase))
            {
                Info("HD MODE | native HD materials, no SD LoadAsset calls, no prefab/material scans or modifications by TextureQualitySystem");
                Snapshot("AFTER QUALITY APPLICATION");
                StartDelayedDiagnostics();
                return;
            }

            var materialCount = 0;
            var changedMaterials = 0;
            var changedSlots = 0;
            // Materials stored directly in the bundle are processed first, then those on renderers
            // of its prefabs, including inactive children. The shared visited set keeps a material
            // from being counted in both passes.
            foreach (var material in _bundle.LoadAllAssets<Material>())
                ProcessMaterial(material, ref materialCount, ref changedMaterials, ref changedSlots);

            var prefabCount = 0;
            var rendererCount = 0;
            foreach (var prefab in _bundle.LoadAllAssets<GameObject>())
            {
                if (!prefab) continue;
                prefabCount++;
                foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (!renderer) continue;
                    rendererCount++;
                    // sharedMaterials are the material assets themselves, not per-renderer copies,
                    // so a swap applies to every user of that material.
                    foreach (var material in renderer.sharedMaterials)
                        ProcessMaterial(material, ref materialCount, ref changedMaterials, ref changedSlots);
                }
            }

            Info($"VANILLA SWITCH | prefabs scanned={prefabCount}, renderers scanned={rendererCount}, unique materials scanned={materialCount}, materials changed={changedMaterials}, slots changed={changedSlots}, SD textures explicitly loaded={SdCache.Count}");
            if (changedSlots == 0) Warn("VANILLA SWITCH | No HD texture slots were replaced");

            Snapshot("AFTER QUALITY APPLICATION");
            StartDelayedDiagnostics();
        }

        private static void ProcessMaterial(
            Material material,
            ref int materialCount,
            ref int changedMaterials,
            ref int changedSlots)
        {
            // Skips null and already visited materials. The counters passed by ref add up across
            // both passes in Finish.
            if (!material || !VisitedMaterials.Add(material.GetInstanceID())) return;
            materialCount++;
            var slots = SwapMaterial(material);
            if (slots <= 0) return;
            changedMaterials++;
            changedSlots += slots;
        }

        /// <summary>
        /// Returns the number of texture slots replaced. Only Texture2D values whose names end in
        /// _HD are considered. The last three characters are cut off and _SD is appended, so
        /// rock_HD becomes rock_SD, which must be an indexed, unambiguous name.
        /// </summary>
        private static int SwapMaterial(Material material)
        {
            var changedSlots = 0;
            foreach (var property in material.GetTexturePropertyNames())
            {
                if (!(material.GetTexture(property) is Texture2D currentTexture) ||
                    !currentTexture.name.EndsWith("_HD", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var sdName = currentTexture.name.Substring(
                    0,
                    currentTexture.name.Length - 3) + "_SD";
                if (!SdPaths.TryGetValue(sdName, out var assetPath)) continue;
                // A failed load is warned about and not cached, so the next slot that needs the
                // same path tries to load it again.
                if (!SdCache.TryGetValue(assetPath, out var sdTexture))
                {
                    sdTexture = _bundle.LoadAsset<Texture2D>(assetPath);
                    if (!sdTexture)
                    {
                        Warn("SD texture failed to load: " + assetPath);
                        continue;
                    }
                    SdCache.Add(assetPath, sdTexture);
                }

                material.SetTexture(property, sdTexture);

                changedSlots++;
            }
            return changedSlots;
        }

        /// <summary>
        /// Matches on the lower-cased extension. Unity .asset files are indexed alongside the image
        /// formats.
        /// </summary>
        private static bool IsTexturePath(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png":
                case ".tga":
                case ".jpg":
                case ".psd":
                case ".tif":
                case ".exr":
                case ".jpeg":
                case ".tiff":
                case ".asset":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Creates a GameObject carrying MemoryDiagnosticsRunner only when diagnostics are enabled.
        /// </summary>
        private static void StartDelayedDiagnostics()
        {
            if (EnableDiagnostics) new GameObject("Hunter TextureQuality Diagnostics").AddComponent<MemoryDiagnosticsRunner>();
        }

        internal static void Snapshot(string stage)
        {
            if (!EnableDiagnostics) return;
            var process = System.Diagnostics.Process.GetCurrentProcess();
            var managed = GC.GetTotalMemory(false);
            var materialCount = Resources.FindObjectsOfTypeAll<Material>().Length;
            var textureCount = Resources.FindObjectsOfTypeAll<Texture2D>().Length;
            var assetBundles = Resources.FindObjectsOfTypeAll<AssetBundle>().Length;
            // Byte counts are divided by 2^30, so 2147483648 bytes prints as 2.00 GB.
            var processGb = process.WorkingSet64 / 1073741824.0;
            var unityGb = UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() / 1073741824.0;
            var managedGb = managed / 1073741824.0;
            Info($"SNAPSHOT | {stage} | process={processGb:F2} GB, unity={unityGb:F2} GB, managed={managedGb:F2} GB, materials={materialCount}, textures={textureCount}, asset bundles={assetBundles}");
        }

        private static void Info(string message)
        {
            if (EnableDiagnostics) _log.LogInfo(Prefix + message);
        }

        private static void Warn(string message)
        {
            if (EnableDiagnostics) _log.LogWarning(Prefix + message);
        }
    }

    /// <summary>
    /// Takes snapshots 10, 60 and 180 seconds of real time after it starts (waits of 10, 50 and 120
    /// seconds), unaffected by time scale. It then destroys its own GameObject.
    /// </summary>
    public sealed class MemoryDiagnosticsRunner : MonoBehaviour
    {
        private System.Collections.IEnumerator Start()
        {
            yield return new WaitForSecondsRealtime(10f);
            TextureQualitySystem.Snapshot("10 SECONDS AFTER STARTUP");

            yield return new WaitForSecondsRealtime(50f);
            TextureQualitySystem.Snapshot("60 SECONDS AFTER STARTUP");

            yield return new WaitForSecondsRealtime(120f);
            TextureQualitySystem.Snapshot("180 SECONDS AFTER STARTUP");

            Destroy(gameObject);
        }
    }
}

// Stand-in of the mod loader's (BepInEx) Chainloader: loads every plugin assembly under
// Paths.PluginPath, reads BepInPlugin / BepInDependency / BepInIncompatibility, orders the plugins
// by their dependencies, skips those missing a hard dependency or meeting an incompatible one,
// fills PluginInfos, and adds each plugin's component to ManagerObject (which runs its Awake).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static readonly Dictionary<string, Assembly> LoadedByPath = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Tried = new(); // GUIDs a Start already handled, loaded or not
        private static bool _resolverAdded;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static GameObject ManagerObject { get; private set; } = null!;

        /// <summary>Sets the loader's folders under gameRoot and makes the object that holds the plugins.</summary>
        public static void Initialize(string gameRoot)
        {
            // Takes a folder to put the loader's folders under; BepInEx's own Initialize takes the
            // game executable's path and works its folders out from that.
            Paths.SetPaths(gameRoot);
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            if (!_resolverAdded)
            {
                AppDomain.CurrentDomain.AssemblyResolve += Resolve;
                _resolverAdded = true;
            }
        }

        /// <summary>Loads the plugins under Paths.PluginPath that no earlier Start has handled.</summary>
        public static void Start()
        {
            if (ManagerObject == null) throw new InvalidOperationException("Chainloader.Initialize has not been called");

            var found = new Dictionary<string, (PluginInfo Info, Type Type)>();
            // Every dll found is loaded and reflected over, whereas BepInEx reads plugin metadata
            // with Mono.Cecil and loads an assembly only for a plugin it goes on to load; no
            // BepInProcess filter is read here either, so a plugin limited to other processes
            // still loads, unlike in BepInEx.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                foreach (Type type in PluginTypes(dll))
                {
                    PluginInfo info = PluginInfo.FromType(type, dll)!;
                    string guid = info.Metadata.GUID;
                    if (Tried.Contains(guid) || PluginInfos.ContainsKey(guid)) continue;
                    if (found.TryGetValue(guid, out var other))
                    {
                        if (other.Type != type) Log.LogWarning($"Skipping [{info}] in {dll}: [{other.Info}] has the same GUID {guid}");
                        continue;
                    }
                    found[guid] = (info, type);
                }
            }
            Log.LogInfo($"{found.Count} plugins to load");
            Tried.UnionWith(found.Keys);

            foreach (string guid in Order(found.ToDictionary(p => p.Key, p => p.Value.Info)))
            {
                var (info, type) = found[guid];
                string[] incompatible = info.Incompatibilities.Select(x => x.IncompatibilityGUID)
                    .Where(g => PluginInfos.ContainsKey(g) || found.ContainsKey(g)).ToArray();
                if (incompatible.Length > 0)
                {
                    Log.LogError($"Could not load [{info}] because it is incompatible with: {string.Join(", ", incompatible)}");
                    continue;
                }
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Meets(d))
                    .Select(d => d.DependencyGUID + (d.MinimumVersion != null ? " v" + d.MinimumVersion + " or newer" : "")).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing or failed dependencies: {string.Join(", ", missing)}");
                    continue;
                }

                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static bool Meets(BepInDependency dependency) =>
            PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo? loaded)
            && (dependency.MinimumVersion == null || (loaded.Metadata.Version != null && loaded.Metadata.Version >= dependency.MinimumVersion));

        /// <summary>Dependencies first (hard and soft), otherwise by GUID; plugins in a dependency cycle are dropped.</summary>
        private static List<string> Order(Dictionary<string, PluginInfo> plugins)
        {
            var order = new List<string>();
            var state = new Dictionary<string, int>(); // 1: being visited, 2: ordered, 3: dropped
            bool Visit(string guid, Stack<string> path)
            {
                if (state.TryGetValue(guid, out int s))
                {
                    if (s == 1) Log.LogError($"Skipping [{plugins[guid]}]: dependency cycle {string.Join(" -> ", path.Reverse().Concat(new[] { guid }).ToArray())}");
                    return s == 2;
                }
                state[guid] = 1;
                path.Push(guid);
                bool ok = true;
                foreach (BepInDependency d in plugins[guid].Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (plugins.ContainsKey(d.DependencyGUID)) ok &= Visit(d.DependencyGUID, path);
                path.Pop();
                state[guid] = ok ? 2 : 3;
                if (ok) order.Add(guid);
                else Log.LogError($"Skipping [{plugins[guid]}]: a plugin it depends on is in a dependency cycle");
                return ok;
            }
            foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Visit(guid, new Stack<string>());
            return order;
        }

        private static IEnumerable<Type> PluginTypes(string dll)
        {
            Assembly assembly;
            Type?[] types;
            try
            {
                assembly = Load(dll);
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Log.LogWarning($"Some types of {dll} could not be loaded: {string.Join("; ", e.LoaderExceptions.Select(x => x?.Message).ToArray())}");
                types = e.Types;
            }
            catch (Exception e) when (e is BadImageFormatException or FileLoadException)
            {
                Log.LogWarning($"Skipping {dll}: {e.Message}");
                yield break;
            }
            foreach (Type? t in types)
                if (t != null && t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false))
                    yield return t;
        }

        /// <summary>Loads a dll once; an assembly of that name already in the process is used as it is.</summary>
        private static Assembly Load(string dll)
        {
            string path = Path.GetFullPath(dll);
            if (LoadedByPath.TryGetValue(path, out Assembly? known)) return known;
            string name = AssemblyName.GetAssemblyName(path).Name!;
            Assembly assembly = Loaded(name) ?? Assembly.LoadFrom(path);
            LoadedByPath[path] = assembly;
            return assembly;
        }

        private static Assembly? Loaded(string simpleName) =>
            AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase));

        private static Assembly? Resolve(object? sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name!;
            Assembly? loaded = Loaded(name);
            if (loaded != null) return loaded;
            if (!Directory.Exists(Paths.PluginPath)) return null;
            string? file = Directory.GetFiles(Paths.PluginPath, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
            return file != null ? Load(file) : null;
        }
    }
}

// Stand-in of the mod loader's (BepInEx) plugin side: the loader's folders (Paths), the plugin
// attributes, PluginInfo, BaseUnityPlugin (its Logger and Config), and ThreadingHelper's
// synchronizing object, which here runs each call at once on the caller's thread.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        static Paths() { Compute(AppDomain.CurrentDomain.BaseDirectory); }

        public static string GameRootPath { get; private set; } = null!;
        public static string BepInExRootPath { get; private set; } = null!;
        public static string ConfigPath { get; private set; } = null!;
        public static string PluginPath { get; private set; } = null!;

        /// <summary>Points the loader at &lt;gameRoot&gt;/BepInEx/{config,plugins} and makes those folders.</summary>
        public static void SetPaths(string gameRoot)
        {
            Compute(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        private static void Compute(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new InlineInvoker();

        /// <summary>Runs every call at once on the calling thread; a failure in BeginInvoke is logged and kept for EndInvoke.</summary>
        private sealed class InlineInvoker : ISynchronizeInvoke
        {
            private static readonly ManualLogSource Log = Logger.CreateLogSource("ThreadingHelper");

            /// <summary>
            /// Always false, and every call runs at once on the caller's thread. BepInEx's
            /// ThreadingHelper reports true off Unity's main thread and queues BeginInvoke calls to
            /// run on the main thread in a later frame.
            /// </summary>
            public bool InvokeRequired => false;

            public object? Invoke(Delegate method, object?[]? args)
            {
                try { return method.DynamicInvoke(args); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            }

            public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
            {
                var result = new Done();
                try { result.Value = Invoke(method, args); }
                catch (Exception e)
                {
                    result.Error = e;
                    Log.LogError($"Invoked {method.Method.Name} threw: {e}");
                }
                return result;
            }

            public object? EndInvoke(IAsyncResult result)
            {
                var done = (Done)result;
                if (done.Error != null) ExceptionDispatchInfo.Capture(done.Error).Throw();
                return done.Value;
            }

            private sealed class Done : IAsyncResult
            {
                public object? Value;
                public Exception? Error;
                public object? AsyncState => null;
                public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
                public bool CompletedSynchronously => true;
                public bool IsCompleted => true;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version? v) ? v : null!;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            /// <summary>The plugin is not loaded without this one.</summary>
            HardDependency = 1,
            /// <summary>This one, when present, only loads first.</summary>
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version? MinimumVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }

        public string IncompatibilityGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
        public BepInDependency[] Dependencies { get; internal set; } = new BepInDependency[0];
        public BepInIncompatibility[] Incompatibilities { get; internal set; } = new BepInIncompatibility[0];
        public string Location { get; internal set; } = "";
        public BaseUnityPlugin Instance { get; internal set; } = null!;

        internal static PluginInfo? FromType(Type type, string location)
        {
            var metadata = type.GetCustomAttribute<BepInPlugin>();
            if (metadata == null) return null;
            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                Incompatibilities = type.GetCustomAttributes<BepInIncompatibility>().ToArray(),
                Location = location
            };
        }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>A plugin's component. Its Info, Logger and Config are there before its Awake runs.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            var metadata = type.GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"Can't create an instance of {type.FullName} because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo? info))
                info = PluginInfo.FromType(type, type.Assembly.Location)!;
            info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            // Passes saveOnInit as true, so a missing .cfg is written as soon as the plugin is
            // constructed. BepInEx's own BaseUnityPlugin passes false, leaving the file to be
            // written on the first Bind or Save.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

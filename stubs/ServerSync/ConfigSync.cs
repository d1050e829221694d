// Replacement of the ServerSync library: keeps a mod's config entries in step between a server and
// its clients over the game's network stand-in (ZNet, ZNetPeer, ZRpc). On a new connection the
// client sends its version; the server refuses a client below its MinimumRequiredVersion, else it
// sends its version and its synchronized entries' values. The client refuses a server below its
// own MinimumRequiredVersion, else its synchronized entries take the server's values until it
// disconnects, when its own come back. A client's edit of a synchronized entry goes to the server:
// while the server's locking entry is on and the client is not an admin, the server sends its value
// back; else it takes the edit. A server-side change goes to every connected client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ServerSync
{
    public class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig = null!;
        public bool SynchronizedConfig = true;
        /// <summary>This peer's own value, while the server's stands in for it.</summary>
        internal object? LocalBaseValue;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
    }

    public class ConfigSync
    {
        private static readonly List<ConfigSync> configSyncs = new();
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");
        /// <summary>Set while a server's values are written into a client's entries.</summary>
        public static bool ProcessingServerUpdate;

        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;

        /// <summary>The peer this copy of the mod runs on: the ZNet of its process when made, else the one there is.</summary>
        private readonly ZNet? znet = ZNet.instance;
        private readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> entries = new();
        private OwnConfigEntryBase? lockingConfig;
        /// <summary>The server whose values this client's synchronized entries hold.</summary>
        private ZNetPeer? server;

        static ConfigSync() => new Harmony("ServerSync").PatchAll(typeof(ConfigSync).Assembly);

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        private ZNet? Net => znet ?? ZNet.instance;
        private string ModName => DisplayName ?? Name;

        public bool IsLocked => lockingConfig != null && Convert.ToInt32(lockingConfig.BaseConfig.BoxedValue, CultureInfo.InvariantCulture) != 0;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (entries.TryGetValue(configEntry, out OwnConfigEntryBase? known)) return (SyncedConfigEntry<T>)known;
            SyncedConfigEntry<T> synced = new() { BaseConfig = configEntry };
            entries[configEntry] = synced;
            configEntry.SettingChanged += (_, _) => OnSettingChanged(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            SyncedConfigEntry<T> synced = AddConfigEntry(lockingConfig);
            this.lockingConfig = synced;
            return synced;
        }

        private IEnumerable<OwnConfigEntryBase> Synced => entries.Values.Where(e => e.SynchronizedConfig);

        private void OnSettingChanged(OwnConfigEntryBase entry)
        {
            if (ProcessingServerUpdate || !entry.SynchronizedConfig) return;
            if (server != null)
            {
                entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                Send(server, entry);
            }
            else if (Net is { } net && net.IsServer())
                foreach (ZNetPeer peer in net.GetPeers().ToArray()) Send(peer, entry);
        }

        private void Send(ZNetPeer peer, params OwnConfigEntryBase[] sent)
        {
            ZPackage pkg = new();
            pkg.Write(CurrentVersion ?? "");
            pkg.Write(sent.Length);
            foreach (OwnConfigEntryBase entry in sent)
            {
                pkg.Write(entry.BaseConfig.Definition.Section);
                pkg.Write(entry.BaseConfig.Definition.Key);
                pkg.Write(entry.BaseConfig.GetSerializedValue());
            }
            peer.m_rpc.Invoke(Name + " ConfigSync", pkg);
        }

        private static bool Below(string? version, string? minimum) =>
            !string.IsNullOrEmpty(minimum) && (!Version.TryParse(version, out Version? v) || v < new Version(minimum));

        private void Connected(ZNet net, ZNetPeer peer)
        {
            peer.m_rpc.Register(Name + " ConfigSync", (_, pkg) => RPC_ConfigSync(net, peer, pkg));
            if (net.IsServer())
                peer.m_rpc.Register(Name + " VersionCheck", (_, pkg) => RPC_VersionCheck(net, peer, pkg));
            else if (peer.m_server)
            {
                ZPackage pkg = new();
                pkg.Write(CurrentVersion ?? "");
                peer.m_rpc.Invoke(Name + " VersionCheck", pkg);
            }
        }

        /// <summary>On the server: a client's version, refused below the minimum, else answered with every synchronized value.</summary>
        private void RPC_VersionCheck(ZNet net, ZNetPeer peer, ZPackage pkg)
        {
            string version = pkg.ReadString();
            if (Below(version, MinimumRequiredVersion))
            {
                Log.LogWarning($"Peer {peer.m_hostName} has {ModName} {version}; this server requires {MinimumRequiredVersion} or newer. Disconnecting.");
                ZPackage error = new();
                error.Write((int)ZNet.ConnectionStatus.ErrorVersion);
                peer.m_rpc.Invoke("Error", error);
                net.Disconnect(peer);
                return;
            }
            Send(peer, Synced.ToArray());
        }

        private void RPC_ConfigSync(ZNet net, ZNetPeer peer, ZPackage pkg)
        {
            string version = pkg.ReadString();
            if (!net.IsServer() && server == null)
            {
                if (Below(version, MinimumRequiredVersion))
                {
                    Log.LogError($"The server has {ModName} {version}; this client requires {MinimumRequiredVersion} or newer. Disconnecting.");
                    net.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;
                    net.Disconnect(peer);
                    return;
                }
                server = peer;
                foreach (OwnConfigEntryBase entry in Synced) entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
            }
            var values = new Dictionary<OwnConfigEntryBase, string>();
            for (int i = pkg.ReadInt(); i > 0; i--)
            {
                ConfigDefinition definition = new(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                OwnConfigEntryBase? entry = entries.Values.FirstOrDefault(e => e.BaseConfig.Definition.Equals(definition));
                if (entry is { SynchronizedConfig: true }) values[entry] = value;
            }
            if (!net.IsServer())
                Apply(values.Keys, e => e.BaseConfig.SetSerializedValue(values[e]), false);
            else if (IsLocked && !net.ListContainsId(net.m_adminList, peer.m_hostName))
                Send(peer, values.Keys.ToArray());
            else
                foreach (var pair in values) pair.Key.BaseConfig.SetSerializedValue(pair.Value);
        }

        /// <summary>Writes values into this client's entries: the server's without saving them, its own back with a save.</summary>
        private static void Apply(IEnumerable<OwnConfigEntryBase> set, Action<OwnConfigEntryBase> setValue, bool save)
        {
            var files = new Dictionary<ConfigFile, bool>();
            ProcessingServerUpdate = true;
            try
            {
                foreach (OwnConfigEntryBase entry in set)
                {
                    ConfigFile file = entry.BaseConfig.ConfigFile;
                    if (!files.ContainsKey(file)) files[file] = file.SaveOnConfigSet;
                    file.SaveOnConfigSet = false;
                    setValue(entry);
                }
            }
            finally
            {
                ProcessingServerUpdate = false;
                foreach (var file in files)
                {
                    file.Key.SaveOnConfigSet = file.Value;
                    if (save) file.Key.Save();
                }
            }
        }

        private void Disconnected(ZNetPeer peer)
        {
            if (server != peer) return;
            server = null;
            Apply(Synced.ToList(), e => e.BaseConfig.BoxedValue = e.LocalBaseValue, true);
        }

        private static IEnumerable<ConfigSync> On(ZNet net) => configSyncs.Where(c => c.Net == net).ToArray();

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class RegisterRpcs
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                foreach (ConfigSync sync in On(__instance)) sync.Connected(__instance, peer);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class RestoreOwnValues
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                foreach (ConfigSync sync in On(__instance)) sync.Disconnected(peer);
            }
        }
    }
}

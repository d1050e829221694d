// Replacement of the ServerSync library (compile surface; the sync itself lands with its issue).
using BepInEx.Configuration;

namespace ServerSync
{
    public class OwnConfigEntryBase
    {
        public ConfigEntryBase BaseConfig = null!;
        public bool SynchronizedConfig = true;
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public ConfigEntry<T> SourceConfig = null!;
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string? DisplayName;
        public string? CurrentVersion;
        public string? MinimumRequiredVersion;

        public ConfigSync(string name) { Name = name; }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry) =>
            new() { SourceConfig = configEntry, BaseConfig = configEntry };

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : System.IConvertible =>
            AddConfigEntry(lockingConfig);
    }
}

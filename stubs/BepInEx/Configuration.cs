// Stand-in of the mod loader's (BepInEx) configuration. This part does the real work: a ConfigFile
// binds entries, saves them to a real .cfg file in the loader's format, reads values back at bind
// time, and Reload re-reads the file (as the loader: a line without "=" is skipped, a value that
// does not parse is logged and its entry keeps its value).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] Invalid = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value.Trim() != value) throw new ArgumentException("Cannot start or end with whitespace", name);
            if (value.IndexOfAny(Invalid) >= 0) throw new ArgumentException("Cannot contain any of: " + new string(Invalid), name);
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition? other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();

        internal static string Str(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => $"# Acceptable value range: From {Str(MinValue)} to {Str(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Str(x)).ToArray());
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription? configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType + " but the setting is " + SettingType);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>As the loader: a value that does not convert is logged and the old value kept.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value!) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal abstract void RaiseSettingChanged(object sender);

        internal void Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.AppendLine("## " + Description.Description.Replace("\r", "").Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object? BoxedValue
        {
            get => Value;
            set => Value = (T)value!;
        }

        internal override void RaiseSettingChanged(object sender) => SettingChanged?.Invoke(sender, EventArgs.Empty);
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new();
        private readonly BepInPlugin? _owner;
        private int _reloadingThread; // the thread whose value changes come from the file: no save for them

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                try { Reload(); }
                catch (Exception e) { Log.LogError($"Could not read {ConfigFilePath}: {e.Message}"); }
            }
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }

        /// <summary>
        /// A setting already bound with another type gives false here, while BepInEx casts the
        /// stored entry and throws InvalidCastException.
        /// </summary>
        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                bool found = _entries.TryGetValue(configDefinition, out ConfigEntryBase? e);
                entry = (e as ConfigEntry<T>)!;
                return found && entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription? configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: {string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(x => x.Name).ToArray())}");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase? existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType}");

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphaned.TryGetValue(configDefinition, out string? saved))
                {
                    _reloadingThread = Thread.CurrentThread.ManagedThreadId;
                    try { entry.SetSerializedValue(saved); }
                    finally { _reloadingThread = 0; }
                    _orphaned.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file. A line without "=" is skipped; a value that does not parse is logged and kept.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                var read = new Dictionary<ConfigDefinition, string>();
                string section = "";
                string[] lines = File.ReadAllLines(ConfigFilePath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // The section name is trimmed here, so "[ General ]" reads as General.
                        // BepInEx passes the bracketed text on untrimmed, and its ConfigDefinition
                        // then rejects the spaces at the edges.
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    try { read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim(); }
                    catch (ArgumentException e) { throw new FormatException($"{ConfigFilePath}:{i + 1}: {e.Message}", e); }
                }

                _orphaned.Clear();
                foreach (var pair in read)
                    if (!_entries.ContainsKey(pair.Key)) _orphaned[pair.Key] = pair.Value;

                _reloadingThread = Thread.CurrentThread.ManagedThreadId;
                try
                {
                    foreach (ConfigEntryBase entry in _entries.Values)
                        if (read.TryGetValue(entry.Definition, out string? text)) entry.SetSerializedValue(text);
                }
                finally { _reloadingThread = 0; }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                    sb.AppendLine();
                }
                var all = _entries.Keys.Concat(_orphaned.Keys).ToList();
                foreach (var group in all.GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + group.Key + "]");
                    // Keys within a section are sorted ordinally here. BepInEx writes them in the
                    // order its entry dictionary gives, followed by the orphaned ones, and does
                    // not sort keys.
                    foreach (ConfigDefinition def in group.OrderBy(d => d.Key, StringComparer.Ordinal))
                    {
                        sb.AppendLine();
                        if (_entries.TryGetValue(def, out ConfigEntryBase? entry)) entry.Write(sb);
                        else sb.AppendLine(def.Key + " = " + _orphaned[def]);
                    }
                    sb.AppendLine();
                }
                string? dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Only the changed entry's own SettingChanged event is raised. This ConfigFile has no
        /// file-wide SettingChanged or ConfigReloaded event, unlike BepInEx's ConfigFile, which
        /// raises SettingChanged for every entry change.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            Safe(() => changed.RaiseSettingChanged(sender), changed.Definition + " SettingChanged");
            if (SaveOnConfigSet && _reloadingThread != Thread.CurrentThread.ManagedThreadId) Save();
        }

        private static void Safe(Action raise, string what)
        {
            try { raise(); }
            catch (Exception e) { Log.LogError($"An event handler of {what} threw: {e}"); }
        }
    }
}

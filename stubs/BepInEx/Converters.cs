// Stand-in of the mod loader's (BepInEx) value conversion for config files, and of its
// KeyboardShortcut. Real work: values print and parse in the loader's text forms (invariant
// culture numbers, lowercase booleans, escaped strings, enum names, "Mouse1 + LeftAlt").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class TypeConverter
    {
        public Func<object?, Type, string> ConvertToString { get; set; } = null!;
        public Func<string, Type, object> ConvertToObject { get; set; } = null!;
    }

    public static class TomlTypeConverter
    {
        private static readonly Dictionary<Type, TypeConverter> Converters = new();

        /// <summary>
        /// Only these types and enums convert here. BepInEx also registers converters for Unity's
        /// Color, Vector2, Vector3, Vector4 and Quaternion, so binding those types throws
        /// ArgumentException in this stub but not in the loader.
        /// </summary>
        static TomlTypeConverter()
        {
            AddConverter(typeof(string), new TypeConverter { ConvertToString = (o, _) => Escape((string?)o ?? ""), ConvertToObject = (s, _) => Unescape(s) });
            AddConverter(typeof(bool), new TypeConverter { ConvertToString = (o, _) => (bool)o! ? "true" : "false", ConvertToObject = (s, _) => bool.Parse(s) });
            AddConverter(typeof(KeyboardShortcut), new TypeConverter { ConvertToString = (o, _) => ((KeyboardShortcut)o!).Serialize(), ConvertToObject = (s, _) => KeyboardShortcut.Deserialize(s) });
            foreach (Type t in new[] { typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(decimal) })
                AddConverter(t, new TypeConverter { ConvertToString = (o, _) => Convert.ToString(o, CultureInfo.InvariantCulture)!, ConvertToObject = (s, type) => Convert.ChangeType(s, type, CultureInfo.InvariantCulture) });
            AddConverter(typeof(float), new TypeConverter { ConvertToString = (o, _) => ((float)o!).ToString("R", CultureInfo.InvariantCulture), ConvertToObject = (s, _) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) });
            AddConverter(typeof(double), new TypeConverter { ConvertToString = (o, _) => ((double)o!).ToString("R", CultureInfo.InvariantCulture), ConvertToObject = (s, _) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) });
        }

        private static readonly TypeConverter EnumConverter = new TypeConverter
        {
            ConvertToString = (o, _) => o!.ToString()!,
            ConvertToObject = (s, type) =>
            {
                object value = Enum.Parse(type, s, true);
                // A name or number that is not a member of a non-flags enum throws here, so
                // SetSerializedValue keeps the old value. BepInEx's enum converter returns
                // whatever Enum.Parse gives.
                if (!type.IsDefined(typeof(FlagsAttribute), false) && !Enum.IsDefined(type, value))
                    throw new ArgumentException($"\"{s}\" is not a value of {type.Name}");
                return value;
            }
        };

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            if (Converters.ContainsKey(type)) return false;
            Converters.Add(type, converter);
            return true;
        }

        public static TypeConverter? GetConverter(Type valueType) =>
            valueType.IsEnum ? EnumConverter : Converters.TryGetValue(valueType, out TypeConverter? c) ? c : null;

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        public static string ConvertToString(object? value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType)).ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType)).ConvertToObject(value, valueType);

        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                sb.Append(c switch { '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c.ToString() });
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                char next = text[++i];
                sb.Append(next switch { 'n' => "\n", 'r' => "\r", 't' => "\t", '\\' => "\\", _ => "\\" + next });
            }
            return sb.ToString();
        }
    }

    /// <summary>A main key and the modifier keys held with it; written as "Mouse1 + LeftAlt".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[]? _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // Modifiers keep the order they are given in. BepInEx sorts them by key code, so its
            // Serialize writes them in that order.
            KeyCode[] mods = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
            if (mainKey == KeyCode.None && mods.Length > 0)
                throw new ArgumentException("A shortcut with modifiers needs a main key", nameof(mainKey));
            MainKey = mainKey;
            _modifiers = mods;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        public string Serialize() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());

        /// <summary>Parses "Mouse1 + LeftAlt"; "None" or an empty text give Empty. An unknown key name throws.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            // A name that is not a KeyCode throws FormatException here, so a bound entry keeps its
            // old value. BepInEx logs the error and returns Empty. Names also match
            // case-insensitively here, while BepInEx parses them case-sensitively.
            KeyCode[] keys = (str ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name =>
                {
                    if (Enum.IsDefined(typeof(KeyCode), name)) return (KeyCode)Enum.Parse(typeof(KeyCode), name);
                    KeyCode k = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
                    return Enum.IsDefined(typeof(KeyCode), k) ? k : throw new FormatException($"\"{name}\" is not a key");
                })
                .ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();

        public override bool Equals(object? obj) =>
            obj is KeyboardShortcut other && MainKey == other.MainKey && new HashSet<KeyCode>(Modifiers).SetEquals(other.Modifiers);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h ^ ((int)k * 397));
    }
}

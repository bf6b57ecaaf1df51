// Stand-in for BepInEx.Configuration (BepInEx.dll): a config file of typed entries, saved as a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin? _ownerMetadata;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries are not bound yet.
        private readonly Dictionary<(string, string), string> _orphanedEntries = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _ownerMetadata = ownerMetadata;
            if (File.Exists(configPath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase? this[string section, string key] =>
            _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            // A key already bound with another T falls through here, and this stub gives it a
            // second entry, whereas BepInEx fails the cast on the existing entry and throws.
            if (this[section, key] is ConfigEntry<T> existing)
                return existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphanedEntries.TryGetValue((section, key), out string? stored))
            {
                entry.SetSerializedValue(stored);
                _orphanedEntries.Remove((section, key));
            }
            // This stub saves on every new binding even when SaveOnConfigSet is false, whereas
            // BepInEx saves here only when that flag is set.
            Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (this[section, key] is ConfigEntryBase entry)
                    entry.SetSerializedValue(value);
                else
                    _orphanedEntries[(section, key)] = value;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_ownerMetadata != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                sb.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                sb.AppendLine();
            }

            var sections = _entries.Select(e => e.Definition.Section)
                .Concat(_orphanedEntries.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine($"[{section}]");
                sb.AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    entry.WriteDescription(sb);
                    sb.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                    sb.AppendLine();
                }
                foreach (var orphan in _orphanedEntries.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine($"{orphan.Key.Item2} = {orphan.Value}");
                    sb.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet)
                Save();
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any bounds, whereas BepInEx throws when minValue is not below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription? description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                // This stub writes the warning to the console, whereas BepInEx sends it to its own
                // log at warning level.
                System.Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition.Section}.{Definition.Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                if (Description.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value!);
                if (Equals(_typedValue, value))
                    return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object? BoxedValue
        {
            get => Value;
            set => Value = (T)value!;
        }
    }

    // Text form of each setting type in the .cfg file (floats in invariant culture).
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object? value, Type valueType)
        {
            if (value == null) return "";
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable formattable && !valueType.IsEnum)
                return formattable.ToString(valueType == typeof(float) || valueType == typeof(double) ? "R" : null, CultureInfo.InvariantCulture);
            return value.ToString()!;
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return value;
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            // This stub falls back to Convert.ChangeType for any other type, whereas BepInEx
            // accepts only types with a registered converter and throws for the rest.
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        // True in the frame the main key goes down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>
        /// An unknown key name throws here, so SetSerializedValue keeps the previous shortcut.
        /// BepInEx instead catches the error, logs it and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object? obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => (int)MainKey;
    }
}

// Small working replacement of BepInEx.Configuration: a .cfg file of bound entries that saves,
// reloads and raises change events, value ranges and keyboard shortcuts. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>A settings file: entries bound by section and key, written as `key = value` under
    /// [section] headers with their descriptions. Values found in the file for keys not bound yet
    /// are kept and given to the entry when it is bound.</summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out var bound))
                return bound as ConfigEntry<T> ?? throw new ArgumentException($"{configDefinition} is already bound as {bound.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.Remove(configDefinition, out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every entry (and every unbound value read earlier) to the file.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var rows = _entries.Select(e => (def: e.Key, entry: e.Value, text: e.Value.GetSerializedValue()))
                .Concat(_orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, text: o.Value)));
            foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"[{section.Key}]\n\n");
                foreach (var (def, entry, text) in section)
                {
                    entry?.WriteDescription(sb);
                    sb.Append($"{def.Key} = {text}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>Reads the file back: bound entries take its values (raising their SettingChanged
        /// when a value changes), the others are kept for a later Bind; then raises ConfigReloaded.</summary>
        public void Reload()
        {
            var section = "";
            _reloading = true;
            try
            {
                // Values left over from an earlier read stay in _orphans here, unlike BepInEx,
                // whose Reload clears its orphaned entries first; in this stub a key since removed
                // from the file is still written back by the next Save.
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text);
                    else _orphans[def] = text;
                }
            }
            finally { _reloading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (!_reloading && SaveOnConfigSet) Save();
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A setting's section and key; two definitions with the same pair are the same setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// A null section or key becomes an empty string in this stub and no characters are
        /// checked, unlike BepInEx, which throws on a null section or key and on characters such as
        /// =, newline, tab, quotes or square brackets.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.Warn($"Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}"); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description)) sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append($"# Setting type: {SettingType.Name}\n# Default value: {TomlTypeConverter.ConvertToString(DefaultValue, SettingType)}\n");
            if (Description.AcceptableValues != null) sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
            {
                sb.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(SettingType))}\n");
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)\n");
            }
        }
    }

    /// <summary>A typed setting. Setting Value clamps it through the description's acceptable values
    /// and raises SettingChanged (and the file's SettingChanged, then saves) only when it changes.</summary>
    public partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty one in this stub, unlike BepInEx, which throws
            // ArgumentNullException.
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract partial class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds are accepted in this stub, unlike BepInEx, which also throws when
            // minValue equals maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException($"{nameof(minValue)} has to be lower than {nameof(maxValue)}");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    /// <summary>A main key with modifier keys, written "E" or "LeftShift + E".</summary>
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; _modifiers = modifiers ?? Array.Empty<KeyCode>(); }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));
        internal static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, unlike BepInEx, which logs the error and returns an
            // empty shortcut; in this stub the exception reaches SetSerializedValue, which logs it
            // and keeps the entry's old value.
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0 && k != "Not set")
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }

    /// <summary>String conversion of setting values as the .cfg file holds them: bool, numbers
    /// (invariant culture), strings (escaped), enums ([Flags] as "A, B") and keyboard shortcuts.</summary>
    internal static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            // Only backslash, newline, carriage return and tab are escaped in this stub, unlike
            // BepInEx, which also escapes quotes, apostrophes and other control characters.
            if (value is string s) return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
            if (value is IFormattable f && !type.IsEnum) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string))
                return Regex.Replace(text, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            throw new NotSupportedException($"No converter for type {type.Name}");
        }
    }
}

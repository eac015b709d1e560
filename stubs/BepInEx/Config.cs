// Stand-in for BepInEx's configuration (BepInEx.Configuration): settings bound to a .cfg text file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// A null section or key becomes an empty string, and no text is checked. The real
        /// ConfigDefinition throws on null and on keys with characters such as '=' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        // The tags are for a configuration manager and Jotunn's sync; neither runs here (the world
        // is its own server), so nothing reads them and they are not kept.
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Equal bounds pass here. BepInEx throws unless minValue is strictly below maxValue.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is above maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    // Tags a setting for the configuration manager and for Jotunn's sync (server-side settings).
    public sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected object ClampBoxed(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        // A text that does not parse leaves the value as it was.
        public void SetSerializedValue(string text)
        {
            // Only the listed exception types are caught, so any other exception escapes. BepInEx
            // catches every exception here, logs the same warning and keeps the old value.
            try { BoxedValue = ConfigFile.Read(text, SettingType); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            foreach (var line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) sb.AppendLine("## " + line.Trim());
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigFile.Write(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampBoxed(defaultValue);
        }

        // A new value is clamped into its range; a real change is saved and announced.
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampBoxed(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys nobody bound (yet); kept in the file when it is saved.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _loading;

        public string ConfigFilePath { get; }

        // An existing file is read; a missing one is written at once.
        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            // This stub has no saveOnInit flag. BepInEx writes a missing file only when that
            // constructor argument is true, but this stub always writes it.
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var text))
            {
                _loading = true;
                try { entry.SetSerializedValue(text); } finally { _loading = false; }
            }
            Save();
            return entry;
        }

        // Reads the file: "[Section]" lines open a section, "Key = value" lines set a value,
        // '#' lines are comments.
        public void Reload()
        {
            _loading = true;
            try
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(text);
                    else _orphans[definition] = text;
                }
            }
            finally { _loading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            sb.AppendLine("## Plugin GUID: " + _owner.GUID);
            sb.AppendLine();
            var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    entry.WriteDescription(sb);
                    sb.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    sb.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // A value read from the file is not written back while the file is being read.
        internal void OnSettingChanged()
        {
            if (!_loading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Strings are written as they are. BepInEx escapes backslashes and control characters such
        /// as line breaks, so a multi-line string that BepInEx would keep on one line is split
        /// across lines of the file here.
        /// </summary>
        internal static string Write(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            // Convert.ChangeType cannot make an enum from text and throws InvalidCastException, so
            // an enum setting keeps its old value. BepInEx's converter parses enum names.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] _modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        // The text form: the main key, then each modifier, joined by " + " ("B", "B + LeftShift").
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw. SetSerializedValue catches that, so the
            // old shortcut stays. BepInEx's Deserialize instead logs an error and returns an empty
            // shortcut.
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey.GetHashCode();
    }
}

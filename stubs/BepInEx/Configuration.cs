// Stand-in for BepInEx's configuration (BepInEx.Configuration): a ConfigFile that reads and writes BepInEx's .cfg
// text and the typed entries bound to it. Written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition o) => o is not null && Section == o.Section && Key == o.Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>
    /// Only the text is kept. BepInEx's ConfigDescription also carries acceptable values and tags,
    /// so values bound here are never clamped or checked against a range.
    /// </summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    // Values as BepInEx writes them: invariant numbers, true/false, enums by name, strings escaped.
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }
        public static object ConvertToValue(string value, Type type)
        {
            value = (value ?? "").Trim();
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Any IConvertible type is accepted here. BepInEx decides by its registered converters,
        /// which also take Unity's Color and vector types; those fail this check.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type.IsEnum || typeof(IConvertible).IsAssignableFrom(type);
        static string Escape(string s) => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return sb.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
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
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        internal object Coerce(object value)
        {
            if (value == null) return SettingType.IsValueType ? Activator.CreateInstance(SettingType) : null;
            if (SettingType.IsInstanceOfType(value)) return value;
            if (value is string s) return TomlTypeConverter.ConvertToValue(s, SettingType);
            if (SettingType.IsEnum) return Enum.ToObject(SettingType, value);
            return Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
        public void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n')) w.WriteLine("## " + line);
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (SettingType.IsEnum)
            {
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    w.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = defaultValue; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)Coerce(value); }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly BepInEx.Logging.ManualLogSource Log = new BepInEx.Logging.ManualLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        readonly BepInPlugin _owner;
        bool _quiet;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_entries)
            {
                if (_entries.TryGetValue(definition, out var old))
                    return old as ConfigEntry<T> ?? throw new ArgumentException($"The setting {definition} is already bound with type {old.SettingType.Name}.");
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                _order.Add(definition);
                if (OrphanedEntries.TryGetValue(definition, out var saved))
                {
                    _quiet = true;
                    try { entry.SetSerializedValue(saved); } finally { _quiet = false; }
                    OrphanedEntries.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// Unlike BepInEx's ConfigFile, no ConfigReloaded event is raised after the file has been
        /// read.
        /// </summary>
        public void Reload()
        {
            lock (_entries)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        _quiet = true;
                        try { entry.SetSerializedValue(value); } finally { _quiet = false; }
                    }
                    else OrphanedEntries[def] = value;
                }
            }
        }

        public void Save()
        {
            lock (_entries)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var rows = _order.Select(d => (def: d, entry: _entries[d], value: _entries[d].GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
                using var w = new StringWriter { NewLine = Environment.NewLine };
                if (_owner != null)
                {
                    w.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    w.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    w.WriteLine();
                }
                foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine($"[{section.Key}]");
                    w.WriteLine();
                    foreach (var r in section)
                    {
                        r.entry?.WriteDescription(w);
                        w.WriteLine($"{r.def.Key} = {r.value}");
                        w.WriteLine();
                    }
                }
                File.WriteAllText(ConfigFilePath, w.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// A changed value only saves the file here. BepInEx's ConfigFile also raises its own
        /// SettingChanged event for every entry change, and this stub has no such event.
        /// </summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (_quiet) return;
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

/*
 * Stand-in for BepInEx's configuration: a .cfg file of sections and keys with descriptions,
 * defaults and value ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _saved = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigFile(string configPath, BepInPlugin owner = null)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _saved[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is accepted here, whereas BepInEx throws an ArgumentException when its TOML type
        /// converter cannot handle T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(def, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_saved.TryGetValue(def, out string text))
            {
                try { entry.BoxedValue = Parse(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException) { }
            }
            _entries[def] = entry;
            _order.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but never bound are lost on
        /// the first save; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null) sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            foreach (var group in _order.GroupBy(e => e.Definition.Section))
            {
                sb.Append($"\n[{group.Key}]\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append($"\n## {e.Description.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {Format(e.DefaultValue)}\n");
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append($"{e.Definition.Key} = {Format(e.BoxedValue)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private static object Parse(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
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

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue must be at least minValue");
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
            $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        protected object Clamp(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description) => Value = defaultValue;

        /// <summary>
        /// Setting Value here only clamps and stores it; BepInEx also raises SettingChanged and,
        /// with SaveOnConfigSet on by default, rewrites the file.
        /// </summary>
        public T Value { get => _value; set => _value = (T)Clamp(value); }
        public override object BoxedValue { get => _value; set => Value = (T)value; }
    }
}

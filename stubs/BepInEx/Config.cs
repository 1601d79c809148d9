// Stand-in for BepInEx (not the real mod loader): the configuration file, its entries and their value checks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Any section and key are accepted here, unlike BepInEx, which throws for null, for
        /// leading or trailing whitespace and for characters such as '=', '[' or ']'.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    // A value outside the list falls back to the first one.
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// An empty or null list is accepted here and fails only later in Clamp, unlike BepInEx,
        /// which throws in the constructor.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value)
            => value is T v && AcceptableValues.Any(a => a.Equals(v)) ? value : AcceptableValues[0];
    }

    // A value outside the range is clamped to its nearer end.
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Nothing here checks that MinValue is below MaxValue, unlike BepInEx, which throws
        /// ArgumentException for that and for null ends.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        // Plain auto-properties: their backing fields are rewritten by reflection (ModConfig).
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            object v = BoxedValue;
            // Strings are written as they are, unlike BepInEx, whose converter escapes backslashes
            // and line breaks.
            return v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        // Text that does not parse leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            // A value that fails to parse is dropped silently here, while BepInEx logs a warning
            // naming the setting.
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
            }
        }

        protected object Clamp(object value) => Description.AcceptableValues?.Clamp(value) ?? value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), description)
            => _value = (T)Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Saved values no entry has claimed yet; written back on Save.
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// Any T binds here, unlike BepInEx, which throws ArgumentException for a type its TOML
        /// converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException(configDefinition + " is already bound as " + existing.SettingType);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    entry.SetSerializedValue(saved);
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
            Entries[configDefinition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Reads "[Section]" and "Key = Value" lines; lines starting with '#' are comments.
        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (Entries.TryGetValue(def, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                else OrphanedEntries[def] = value;
            }
        }

        // Writes every entry and orphaned value, sections and keys in ordinal order.
        public void Save()
        {
            var all = Entries.Keys.Concat(OrphanedEntries.Keys)
                .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
            var text = new StringBuilder();
            string section = null;
            foreach (ConfigDefinition def in all)
            {
                if (def.Section != section)
                {
                    section = def.Section;
                    text.Append('[').Append(section).Append("]\n");
                }
                if (Entries.TryGetValue(def, out ConfigEntryBase entry))
                {
                    // Only the description lines are written here, while BepInEx also writes the
                    // setting's type, default value and accepted values, and a header naming the
                    // plug-in.
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (line.Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    text.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                else text.Append(def.Key).Append(" = ").Append(OrphanedEntries[def]).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }
    }
}

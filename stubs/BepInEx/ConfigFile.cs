// Stand-in for BepInEx.Configuration: a real config file of sections, keys, values and
// descriptions. Values found in the file are read at Bind; the file is written after every Bind
// and every change, keeping entries that no one has bound.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;

        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialized() => ConfigFile.ToText(BoxedValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, typeof(T), defaultValue, description)
        {
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            // Every set writes the file, even when the value is unchanged, and no SettingChanged
            // event exists. In BepInEx an equal value returns early, and a real change raises
            // SettingChanged before saving.
            set
            {
                this.value = value;
                File?.Changed();
            }
        }

        public override object BoxedValue
        {
            get => value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphaned = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
            if (orphaned.TryGetValue((section, key), out string text))
            {
                orphaned.Remove((section, key));
                try
                {
                    entry.BoxedValue = FromText(text, typeof(T));
                }
                catch (FormatException)
                {
                    // A value that can't be read keeps the default, as BepInEx does.
                }
            }
            entry.File = this;
            entries[(section, key)] = entry;
            Changed();
            return entry;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            foreach (ConfigEntryBase entry in new List<ConfigEntryBase>(entries.Values))
            {
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(entry.Definition, entry);
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        public void Reload()
        {
            orphaned.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                // Every key read lands among the unbound entries, even one already bound. BepInEx
                // hands that text to the bound entry instead, so a Reload after Bind here leaves
                // bound values as they were.
                orphaned[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            SortedDictionary<string, List<(string Key, string Text)>> sections = new SortedDictionary<string, List<(string, string)>>(StringComparer.Ordinal);
            foreach (KeyValuePair<(string, string), ConfigEntryBase> pair in entries)
            {
                ConfigEntryBase e = pair.Value;
                StringBuilder block = new StringBuilder();
                if (!string.IsNullOrEmpty(e.Description)) block.AppendLine("## " + e.Description.Replace("\n", "\n## "));
                block.AppendLine("# Setting type: " + e.SettingType.Name);
                block.AppendLine("# Default value: " + ToText(e.DefaultValue));
                block.AppendLine(e.Definition.Key + " = " + e.Serialized());
                Section(sections, e.Definition.Section).Add((e.Definition.Key, block.ToString()));
            }
            foreach (KeyValuePair<(string Section, string Key), string> pair in orphaned)
            {
                Section(sections, pair.Key.Section).Add((pair.Key.Key, pair.Key.Key + " = " + pair.Value + Environment.NewLine));
            }
            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, List<(string Key, string Text)>> pair in sections)
            {
                text.AppendLine("[" + pair.Key + "]").AppendLine();
                pair.Value.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                foreach ((string _, string block) in pair.Value) text.Append(block).AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static List<(string, string)> Section(SortedDictionary<string, List<(string, string)>> sections, string name)
        {
            if (!sections.TryGetValue(name, out List<(string, string)> list)) sections[name] = list = new List<(string, string)>();
            return list;
        }

        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            _ => value.ToString(),
        };

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

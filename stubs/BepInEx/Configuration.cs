// Stand-in for BepInEx.Configuration (not available here): a config file of [Section] / Key = Value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, string description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal string Text
        {
            get => BoxedValue is bool b ? (b ? "true" : "false")
                : BoxedValue is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : BoxedValue?.ToString() ?? "";
            set
            {
                try
                {
                    BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                        : SettingType == typeof(string) ? value
                        : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
                }
                catch (Exception) { BoxedValue = DefaultValue; }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<string> order = new List<string>();
        private bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }

        private static string Id(string section, string key) => section + "\u0001" + key;

        /// <summary>
        /// Only refills the text that later Bind calls read; entries already bound keep their
        /// values, while BepInEx's Reload also sets them from the file.
        /// </summary>
        public void Reload()
        {
            saved.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) saved[Id(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var id = Id(section, key);
            if (entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            loading = true;
            var wasSaving = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (saved.TryGetValue(id, out var text)) entry.Text = text;
            SaveOnConfigSet = wasSaving;
            loading = false;
            entries[id] = entry;
            order.Add(id);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Writes bound entries only, each with its description as a "##" line, so keys read from
        /// the file but never bound are lost on save; BepInEx keeps such unbound keys and also
        /// writes each setting's type and default value.
        /// </summary>
        public void Save()
        {
            if (loading) return;
            var sections = new List<string>();
            var bySection = new Dictionary<string, List<ConfigEntryBase>>();
            foreach (var id in order)
            {
                var entry = entries[id];
                if (!bySection.TryGetValue(entry.Definition.Section, out var list))
                {
                    bySection[entry.Definition.Section] = list = new List<ConfigEntryBase>();
                    sections.Add(entry.Definition.Section);
                }
                list.Add(entry);
            }
            sections.Sort(StringComparer.Ordinal);
            var text = new StringBuilder();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var entry in bySection[section])
                {
                    if (!string.IsNullOrEmpty(entry.Description)) text.Append("## ").Append(entry.Description.Replace("\n", " ")).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.Text).Append("\n\n");
                }
            }
            var folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

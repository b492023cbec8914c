// Stand-in for BepInEx: a plug-in's settings file (BepInEx/config/<GUID>.cfg) and its entries.
// The file is read when the ConfigFile is made, each Bind takes the stored value (or the default),
// and the file is written again when a new entry is bound, when a value is set, and on Save.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by section and key; kept so that unbound settings survive a save.
        private readonly Dictionary<string, Dictionary<string, string>> stored = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        public ConfigFile(string configPath, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (File.Exists(path)) Load();
        }

        /// <summary>
        /// Any T is accepted here, while BepInEx's Bind throws ArgumentException when its TOML
        /// converter cannot handle the type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (entries)
            {
                foreach (ConfigEntryBase existing in entries)
                {
                    if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                Dictionary<string, string> keys;
                string text;
                if (stored.TryGetValue(section, out keys) && keys.TryGetValue(key, out text)) entry.SetFromText(text);
                entries.Add(entry);
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (entries)
            {
                SortedDictionary<string, List<string>> sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
                HashSet<string> bound = new HashSet<string>(StringComparer.Ordinal);
                foreach (ConfigEntryBase entry in entries)
                {
                    bound.Add(entry.Section + "\n" + entry.Key);
                    StringBuilder lines = new StringBuilder();
                    foreach (string line in (entry.Description ?? "").Replace("\r", "").Split('\n'))
                        lines.Append("## ").Append(line).Append('\n');
                    lines.Append("# Setting type: ").Append(entry.ValueType.Name).Append('\n');
                    lines.Append("# Default value: ").Append(entry.DefaultText).Append('\n');
                    lines.Append(entry.Key).Append(" = ").Append(entry.ValueText).Append('\n');
                    SectionLines(sections, entry.Section).Add(lines.ToString());
                }
                foreach (KeyValuePair<string, Dictionary<string, string>> section in stored)
                {
                    foreach (KeyValuePair<string, string> pair in section.Value)
                    {
                        if (!bound.Contains(section.Key + "\n" + pair.Key))
                            SectionLines(sections, section.Key).Add(pair.Key + " = " + pair.Value + "\n");
                    }
                }
                StringBuilder text = new StringBuilder();
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
                foreach (KeyValuePair<string, List<string>> section in sections)
                {
                    text.Append('\n').Append('[').Append(section.Key).Append("]\n");
                    foreach (string block in section.Value) text.Append('\n').Append(block);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            }
        }

        private static List<string> SectionLines(SortedDictionary<string, List<string>> sections, string section)
        {
            List<string> lines;
            if (!sections.TryGetValue(section, out lines)) sections[section] = lines = new List<string>();
            return lines;
        }

        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                Dictionary<string, string> keys;
                if (!stored.TryGetValue(section, out keys)) stored[section] = keys = new Dictionary<string, string>(StringComparer.Ordinal);
                keys[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Dictionary<string, string> keys;
            if (stored.TryGetValue(entry.Section, out keys)) keys.Remove(entry.Key);
            Save();
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract Type ValueType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
        internal abstract void SetFromText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // Only the file is rewritten. This stub has no SettingChanged event, which BepInEx
                // raises on the entry and on the ConfigFile when a value changes.
                file.Changed(this);
            }
        }

        internal override Type ValueType { get { return typeof(T); } }
        internal override string DefaultText { get { return ToText(defaultValue); } }
        internal override string ValueText { get { return ToText(value); } }

        // A stored value that does not parse as T leaves the default in place.
        internal override void SetFromText(string text)
        {
            try
            {
                // Strings are stored and read back exactly as written. BepInEx escapes special
                // characters such as backslashes and line breaks when saving, and unescapes them
                // when loading.
                if (typeof(T) == typeof(string)) value = (T)(object)text;
                else if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
            }
            catch (Exception)
            {
                value = defaultValue;
            }
        }

        private static string ToText(T item)
        {
            if (item == null) return "";
            if (typeof(T) == typeof(bool)) return (bool)(object)item ? "true" : "false";
            if (item is IFormattable) return ((IFormattable)item).ToString(typeof(T) == typeof(float) || typeof(T) == typeof(double) ? "R" : null, CultureInfo.InvariantCulture);
            return item.ToString();
        }
    }
}

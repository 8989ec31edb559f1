// Stand-in for BepInEx's config file and entries (BepInEx not available here): a plain
// "[section]" / "key = value" file with "## description" lines; keys no one binds are kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly List<(string Section, string Key)> m_order = new();
        private readonly Dictionary<(string, string), string> m_values = new();
        private readonly Dictionary<(string, string), string> m_notes = new();
        private readonly Dictionary<(string, string), object> m_entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            m_path = Path.GetFullPath(path);
            if (File.Exists(m_path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(m_path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq > 0) Put((section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim());
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            if (m_entries.TryGetValue(id, out object bound)) return (ConfigEntry<T>)bound;
            T value = defaultValue;
            if (m_values.TryGetValue(id, out string text) && TryParse(text, out T parsed)) value = parsed;
            m_notes[id] = description;
            var entry = new ConfigEntry<T>(this, id, value);
            m_entries[id] = entry;
            Set(id, value);
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (string section in m_order.Select(k => k.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var id in m_order.Where(k => k.Section == section))
                {
                    // Only the description is written above each key here; BepInEx's file also
                    // lists each setting's type and default value as "#" lines.
                    if (m_notes.TryGetValue(id, out string note) && !string.IsNullOrEmpty(note))
                        foreach (string line in note.Split('\n')) sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                    sb.Append(id.Key).Append(" = ").Append(m_values[id]).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }

        // An entry's value changed: record its text and write the file.
        internal void Set((string, string) id, object value)
        {
            Put(id, value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
            Save();
        }

        private void Put((string, string) id, string text)
        {
            if (!m_values.ContainsKey(id)) m_order.Add(id);
            m_values[id] = text;
        }

        private static bool TryParse<T>(string text, out T value)
        {
            try
            {
                Type t = typeof(T);
                value = (T)(t == typeof(string) ? text : t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t, CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                value = default;
                return false;
            }
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile m_file;
        private readonly (string, string) m_id;
        private T m_value;

        internal ConfigEntry(ConfigFile file, (string, string) id, T value)
        {
            m_file = file;
            m_id = id;
            m_value = value;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                // No SettingChanged event is raised here, while BepInEx's entry raises one on each
                // change of value.
                m_file.Set(m_id, value);
            }
        }
    }
}

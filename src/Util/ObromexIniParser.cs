/*
 * Loads the whole INI file into memory when constructed, keeping each section's keys and values in
 * nested case-insensitive dictionaries. Lookups and additions work only on that in-memory copy.
 * The file changes only when SaveObromexIniSetting rewrites it in full from the dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace VelvaBex.Util
{
    /// <summary>
    /// Reads and writes a plain INI file: [section] lines, each followed by its KEY=value lines.
    /// Section and key names match without regard to case.
    /// </summary>
    public class ObromexIniParser
    {
        private readonly string m_path;
        private readonly Dictionary<string, Dictionary<string, string>> m_sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ObromexIniParser(string path)
        {
            m_path = path;
            // A missing file leaves no sections; a later save creates the file.
            if (!File.Exists(path))
            {
                return;
            }
            // Stays null until the first header, so any KEY=value lines before it are dropped.
            Dictionary<string, string> section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Blank and ';' comment lines are skipped and are gone after the next save.
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[ Main ]" gives the name "Main"; a repeated header reopens the same
                    // section.
                    section = GetSection(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }
                // Splits at the first '=', so "A=b=c" gives key "A" and value "b=c"; a later
                // duplicate key wins.
                int n = line.IndexOf('=');
                // n > 0 drops lines with no '=' and lines such as "=x" that have an empty key.
                if (section != null && n > 0)
                {
                    section[line.Substring(0, n).Trim()] = line.Substring(n + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns the value, or null when the section or the key is absent.
        /// </summary>
        public string GetObromexIniSetting(string section, string key)
        {
            Dictionary<string, string> values;
            string value;
            if (m_sections.TryGetValue(section, out values) && values.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Adds the key to the section, or replaces its value; nothing is written until
        /// SaveObromexIniSetting.
        /// </summary>
        public void AddObromexIniSetting(string section, string key, string value)
        {
            GetSection(section)[key] = value;
        }

        public void SaveObromexIniSetting()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in m_sections)
            {
                sb.AppendLine("[" + section.Key + "]");
                foreach (KeyValuePair<string, string> pair in section.Value)
                {
                    sb.AppendLine(pair.Key + "=" + pair.Value);
                }
                sb.AppendLine();
            }
            // Overwrites the whole file, so comments and the original layout are lost.
            File.WriteAllText(m_path, sb.ToString());
        }

        /// <summary>
        /// Finds the section or adds an empty one, so names that differ only in case share one
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> GetSection(string name)
        {
            Dictionary<string, string> values;
            if (!m_sections.TryGetValue(name, out values))
            {
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                m_sections.Add(name, values);
            }
            return values;
        }
    }
}

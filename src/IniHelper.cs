using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalneRo
{
    /// <summary>
    /// Reads and writes keys of one ini file. Section and key names match ignoring case.
    /// </summary>
    public class IniHelper
    {
        private readonly string path;

        public IniHelper(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// The key's value trimmed and without surrounding quotes; "" when the file, the section
        /// or the key is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            if (!File.Exists(path)) return "";
            var lines = File.ReadAllLines(path, Encoding.Default);
            int index = FindKey(lines, key, FindSection(lines, section));
            if (index == -1) return "";
            string value = lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length - 2);
            return value;
        }

        /// <summary>
        /// Replaces the key's line, keeping its spelling and spacing, or adds "key=value" at the end
        /// of the section. The file and the section are created when missing.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            var lines = new List<string>(File.Exists(path) ? File.ReadAllLines(path, Encoding.Default) : new string[0]);
            int sectionIndex = FindSection(lines, section);
            if (sectionIndex == -1)
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            else
            {
                int keyIndex = FindKey(lines, key, sectionIndex);
                if (keyIndex != -1)
                {
                    string line = lines[keyIndex];
                    int eq = line.IndexOf('=');
                    lines[keyIndex] = line.Substring(0, eq + 1) + (eq + 1 < line.Length && line[eq + 1] == ' ' ? " " : "") + value;
                }
                else
                {
                    int insert = sectionIndex + 1;
                    for (int i = sectionIndex + 1; i < lines.Count && !IsHeader(lines[i]); i++)
                    {
                        if (lines[i].Trim() != "") insert = i + 1;
                    }
                    lines.Insert(insert, key + "=" + value);
                }
            }
            File.WriteAllLines(path, lines, Encoding.Default);
        }

        private static bool IsHeader(string line)
        {
            string t = line.Trim();
            return t.StartsWith("[") && t.EndsWith("]");
        }

        private static int FindSection(IList<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        // The line of key inside the section whose header is at sectionIndex, or -1.
        private static int FindKey(IList<string> lines, string key, int sectionIndex)
        {
            if (sectionIndex == -1) return -1;
            for (int i = sectionIndex + 1; i < lines.Count && !IsHeader(lines[i]); i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && lines[i].Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}

/*
 * Reads single values from an ini file by scanning it from the top on every call. Nothing is
 * cached, so edits to the file show up on the next read. Sections and keys compare without regard
 * to case.
 */
using System;
using System.IO;

namespace acad_mivovo.Common
{
    /// <summary>
    /// Čtení ini souboru: [sekce] a klíč=hodnota, velikost písmen se nerozlišuje
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        public string Read(string key, string section = null)
        {
            string currentSection = null;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // "[ General ]" gives the section "General"; lines before any header belong to
                    // no section.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Requires a key before '=' and skips ';' comments. With no section given, a key
                // in any section matches, and the first match wins.
                if (eq > 0 && !line.StartsWith(";")
                    && (section == null || string.Equals(section, currentSection, StringComparison.OrdinalIgnoreCase))
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            // An absent key and an empty value both give "", so KeyExists is false for "key=".
            return string.Empty;
        }

        public bool KeyExists(string key, string section = null)
        {
            return Read(key, section).Length > 0;
        }
    }
}

/*
 * Reads single values from an INI file by section and key, scanning the file from the start on
 * each call. A missing file or a missing key gives the caller's default.
 */
using System;
using System.IO;

namespace FMUDataModel
{
    public interface IConfigParser
    {
        string GetValue(string header, string key, string defaultValue);
    }

    /// <summary>
    /// Reads the INI settings file FMUConfig.ini from the application's base directory. An empty
    /// header means the lines before the first section.
    /// </summary>
    public class ConfigParser : IConfigParser
    {
        private readonly string _filePath;

        public ConfigParser()
        {
            _filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FMUConfig.ini");
        }

        public string GetValue(string header, string key, string defaultValue)
        {
            if (!File.Exists(_filePath))
            {
                return defaultValue;
            }
            string section = "";
            foreach (string rawLine in File.ReadAllLines(_filePath))
            {
                string line = rawLine.Trim();
                // Blank lines and lines starting with ; or # are comments.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Section names are trimmed, so [ Main ] is the section Main.
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // eq > 0 skips lines that have no = or an empty key, and a null header means the
                // lines before the first section. Section and key both match case-insensitively,
                // and the first matching line wins.
                if (eq > 0 && string.Equals(section, header ?? "", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return defaultValue;
        }
    }
}

// Stand-in for BepInEx 5's configuration (not BepInEx itself): reads [Section] and
// "Key = Value" lines, and adds a missing key with its default and description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Setting Value here only changes this object. In BepInEx it also raises SettingChanged
        /// and saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        readonly string _path;
        readonly List<string[]> _entries = new List<string[]>(); // section, key, description, value

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            string section = string.Empty;
            if (File.Exists(_path))
                foreach (var raw in File.ReadAllLines(_path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && eq > 0)
                        _entries.Add(new[] { section, line.Substring(0, eq).Trim(), null, line.Substring(eq + 1).Trim() });
                }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = _entries.FirstOrDefault(e => e[0] == section && e[1] == key);
            if (entry != null)
            {
                entry[2] = description;
                try { return new ConfigEntry<T>((T)Convert.ChangeType(entry[3], typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { return new ConfigEntry<T>(defaultValue); }
            }
            string text = defaultValue is bool on ? (on ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            _entries.Add(new[] { section, key, description, text });
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var file = new StreamWriter(_path))
                foreach (var section in _entries.Select(e => e[0]).Distinct())
                {
                    file.WriteLine("[" + section + "]");
                    file.WriteLine();
                    foreach (var e in _entries.Where(e => e[0] == section))
                    {
                        if (e[2] != null) file.WriteLine("## " + e[2]);
                        file.WriteLine(e[1] + " = " + e[3]);
                        file.WriteLine();
                    }
                }
        }
    }
}

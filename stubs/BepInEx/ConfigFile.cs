// Stand-in for BepInEx's config file (not BepInEx's code): binds settings and really reads and
// writes the .cfg file in BepInEx's format ([Section], ## description, # Setting type,
// # Default value, # Acceptable value range, Key = value).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        // Bound settings, in the order they were bound.
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose settings are not bound (yet); kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        /// <summary>When true (the default), binding a setting or changing a value writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Returns the setting, creating it on first bind. A value for it read from the file
        /// replaces the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphanedEntries.TryGetValue(definition, out string text))
                {
                    _orphanedEntries.Remove(definition);
                    bool save = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(text); }
                    finally { SaveOnConfigSet = save; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Writes every setting, and every value read from the file but not bound, to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    text.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    text.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    text.AppendLine();
                }

                var rows = _entries.Select(kv => (def: kv.Key, entry: kv.Value, value: (string)null))
                    .Concat(_orphanedEntries.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
                foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section.Key + "]");
                    text.AppendLine();
                    foreach (var row in section)
                    {
                        if (row.entry != null)
                        {
                            foreach (string line in row.entry.DescriptionLines())
                                text.AppendLine(line.Replace("\n", Environment.NewLine));
                            text.AppendLine(row.def.Key + " = " + row.entry.GetSerializedValue());
                        }
                        else
                        {
                            text.AppendLine(row.def.Key + " = " + row.value);
                        }
                        text.AppendLine();
                    }
                }

                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(true));
            }
        }

        // Reads the file: each "Key = value" under a "[Section]" line sets its bound setting or
        // is kept until that setting is bound. Comment lines start with '#'.
        private void Load()
        {
            lock (_ioLock)
            {
                _orphanedEntries.Clear();
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else _orphanedEntries[definition] = value;
                }
            }
        }
    }
}

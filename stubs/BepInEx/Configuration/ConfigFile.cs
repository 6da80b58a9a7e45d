// Stand-in for BepInEx's ConfigFile (a plug-in's .cfg settings file: bound entries, orphaned values, read and write), written from the parts' calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();   // binding order, for enumeration
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether setting a value (or binding a new entry) writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose keys aren't bound (yet); Save keeps them.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T).Name + " is not supported by the config system.");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException("The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name + ".");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _order.Add(entry);
            if (OrphanedEntries.TryGetValue(configDefinition, out var raw))
            {
                entry.SetSerializedValue(raw, false);
                OrphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(configDefinition, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>Reads the file: bound entries take its values, the other keys become orphans.</summary>
        public void Reload()
        {
            // Nothing is raised once the file has been read; BepInEx raises its ConfigReloaded
            // event after a reload.
            lock (_ioLock)
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;   // a handler's change mustn't write a half-read file
                try
                {
                    OrphanedEntries.Clear();
                    string section = "";
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#"))
                            continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0)
                            continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        var value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(definition, out var entry))
                            entry.SetSerializedValue(value, true);
                        else
                            OrphanedEntries[definition] = value;
                    }
                }
                finally
                {
                    SaveOnConfigSet = save;
                }
            }
        }

        /// <summary>Writes bound entries (with their comments) and orphaned values, sorted by section then key.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                    sb.AppendLine();
                }
                var all = _order.Select(e => (Definition: e.Definition, Entry: e, Raw: (string)null))
                    .Concat(OrphanedEntries.Select(kv => (Definition: kv.Key, Entry: (ConfigEntryBase)null, Raw: kv.Value)));
                foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + section.Key + "]");
                    // Keys are sorted ordinally within each section here; BepInEx writes a
                    // section's entries in their own order and sorts only the sections.
                    foreach (var item in section.OrderBy(x => x.Definition.Key, StringComparer.Ordinal))
                    {
                        sb.AppendLine();
                        item.Entry?.WriteDescription(sb);
                        sb.AppendLine(item.Definition.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Raw));
                    }
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // A handler that throws escapes from here, which skips later handlers and the Save.
            // BepInEx calls each handler in turn, logs any exception as an error and carries on.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
                Save();
        }

        // The dictionary view: bound entries in binding order.
        public ConfigEntryBase this[ConfigDefinition key]
        {
            get => _entries[key];
            set => throw new InvalidOperationException("Settings are added with Bind.");
        }

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys => _order.Select(e => e.Definition).ToList();
        public ICollection<ConfigEntryBase> Values => _order.ToList();
        public int Count => _order.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) => _entries.TryGetValue(key, out value);
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => _entries.TryGetValue(item.Key, out var e) && e == item.Value;
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Settings are added with Bind.");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);

        public bool Remove(ConfigDefinition key)
        {
            if (!_entries.TryGetValue(key, out var entry))
                return false;
            _order.Remove(entry);
            return _entries.Remove(key);
        }

        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            _entries.Clear();
            _order.Clear();
        }

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) => Pairs().CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => Pairs().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // A snapshot, so a handler may bind or remove while a caller enumerates.
        private List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> Pairs()
            => _order.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).ToList();
    }
}

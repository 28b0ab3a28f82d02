// Stand-in for BepInEx 5's ConfigFile: the settings of one plugin, bound by section and key, read from and
// written to a real .cfg text file; lines the file has that nothing binds are kept and written back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");
        private readonly object _ioLock = new object();

        /// <summary>The bound entries, in the order they were bound.</summary>
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();

        /// <summary>Values the file holds under a section and key that nothing has bound; written back on Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>When true, every change of a value through its entry writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        private readonly BepInPlugin _ownerMetadata;

        /// <summary>Raised after a value of any entry of this file changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = configPath;
            _ownerMetadata = ownerMetadata;

            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry under section and key, made on the first call: its value is the file's when the file has the
        /// key, otherwise the default. The file is then written when SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");

            var definition = new ConfigDefinition(section, key);
            lock (_ioLock)
            {
                if (_entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T>
                        ?? throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                _order.Add(definition);

                if (OrphanedEntries.TryGetValue(definition, out string text))
                {
                    OrphanedEntries.Remove(definition);
                    try { entry.SetSilently((T)TomlTypeConverter.ConvertToValue(text, typeof(T))); }
                    catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
                    {
                        ReportBadValue(definition, text, e);
                    }
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>
        /// Reads the file again: each bound entry takes the file's value (through its setter, so changes are announced
        /// and, with SaveOnConfigSet on, saved), and the orphans become the lines that nothing binds.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                var read = Parse(File.ReadAllLines(ConfigFilePath, Encoding.UTF8));

                // The orphans are settled before any value is set, so a save made by a setter keeps them all.
                OrphanedEntries.Clear();
                foreach (var pair in read)
                    if (!_entries.ContainsKey(pair.Key))
                        OrphanedEntries[pair.Key] = pair.Value;

                foreach (var pair in read)
                    if (_entries.TryGetValue(pair.Key, out var entry))
                        entry.SetSerializedValue(pair.Value);
            }
        }

        /// <summary>Writes every entry and orphan to the file, section by section.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

                var text = new StringWriter { NewLine = Environment.NewLine };
                if (_ownerMetadata != null)
                {
                    text.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    text.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    text.WriteLine();
                }

                var lines = _order.Select(d => (Definition: d, Entry: _entries[d], Orphan: (string)null))
                    .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Orphan: o.Value)));
                foreach (var section in lines.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.WriteLine("[" + section.Key + "]");
                    foreach (var line in section)
                    {
                        text.WriteLine();
                        if (line.Entry != null)
                        {
                            line.Entry.WriteDescription(text);
                            text.WriteLine(line.Definition.Key + " = " + line.Entry.GetSerializedValue());
                        }
                        else
                        {
                            text.WriteLine(line.Definition.Key + " = " + line.Orphan);
                        }
                    }
                    text.WriteLine();
                }

                using var stream = new FileStream(ConfigFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(text.ToString());
            }
        }

        /// <summary>"Key = value" lines under "[Section]" headers; blank lines and # comments skipped; the last of a repeated key wins.</summary>
        private static List<KeyValuePair<ConfigDefinition, string>> Parse(string[] lines)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            var order = new List<ConfigDefinition>();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                if (!values.ContainsKey(definition)) order.Add(definition);
                values[definition] = line.Substring(split + 1).Trim();
            }
            return order.Select(d => new KeyValuePair<ConfigDefinition, string>(d, values[d])).ToList();
        }

        /// <summary>Called by an entry whose value changed: saves when SaveOnConfigSet, then raises SettingChanged.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
            var handler = SettingChanged;
            if (handler == null) return;
            try { handler(sender, new SettingChangedEventArgs(changedEntry)); }
            catch (Exception e) { ReportHandlerError(changedEntry.Definition, e); }
        }

        internal static void ReportBadValue(ConfigDefinition definition, string text, Exception error) =>
            ConfigLog.LogWarning($"Config value of setting \"{definition}\" could not be parsed and will be ignored. Reason: {error.Message}; Value: {text}");

        internal static void ReportHandlerError(ConfigDefinition definition, Exception error) =>
            ConfigLog.LogError($"A SettingChanged handler of \"{definition}\" failed: {error}");
    }
}

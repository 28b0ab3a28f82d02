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

        /// <summary>The bound entries, in the order they were bound.</summary>
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();

        /// <summary>Values the file holds under a section and key that nothing has bound; written back on Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>When true, every change of a value through its entry writes the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after a value of any entry of this file changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Reads the file when there is one; the first Bind writes it.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath)) Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The entry under section and key (each is bound once): its value is the file's when the file has the key,
        /// otherwise the default. The file is then written when SaveOnConfigSet is on.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries.Add(definition, entry);
            _order.Add(definition);

            if (OrphanedEntries.Remove(definition, out string text)) entry.SetSilently(text);

            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Reads the file again: each bound entry takes the file's value (through its setter, so changes are announced
        /// and, with SaveOnConfigSet on, saved), and the orphans become the lines that nothing binds.
        /// </summary>
        public void Reload()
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

        /// <summary>Writes every entry and orphan to the file, section by section.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));

            var text = new StringWriter();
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

            File.WriteAllText(ConfigFilePath, text.ToString());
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
        internal void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet) Save();
            var handler = SettingChanged;
            if (handler == null) return;
            try { handler(changedEntry, new SettingChangedEventArgs()); }
            catch (Exception e) { ReportHandlerError(changedEntry.Definition, e); }
        }

        internal static void ReportBadValue(ConfigDefinition definition, string text, Exception error) =>
            ConfigLog.LogWarning($"The config file's {definition} = {text} isn't a value of that setting ({error.Message}); it is left as it was.");

        internal static void ReportHandlerError(ConfigDefinition definition, Exception error) =>
            ConfigLog.LogError($"Something that follows {definition} failed on its change: {error}");
    }
}

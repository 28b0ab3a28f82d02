// The player's side of the plugin's config file: a line edited by hand while the game runs, the file
// held open by another program, and a one-line look at what the file holds.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace LightGreen.Host
{
    internal static class ConfigText
    {
        private static FileStream _held;
        private static DateTime _lastSeen;

        private static string FilePath => Path.Combine(Paths.ConfigPath, "com.lightgreen.cfg");

        /// <summary>"Section.Key = value": that line of the file gets the value, as a text editor would save it.</summary>
        internal static bool Edit(string assignment)
        {
            int eq = assignment.IndexOf('=');
            int dot = assignment.IndexOf('.');
            if (eq < 0 || dot < 0 || dot > eq) return false;
            string section = assignment.Substring(0, dot).Trim();
            string key = assignment.Substring(dot + 1, eq - dot - 1).Trim();
            string value = assignment.Substring(eq + 1).Trim();
            string[] lines = File.ReadAllLines(FilePath);
            int at = LineOf(lines, section, key);
            if (at >= 0) lines[at] = key + " = " + value;
            File.WriteAllLines(FilePath, lines);
            return true;
        }

        /// <summary>The value of the line "Key = value" in [section], as the file holds it now; null where there is none.</summary>
        internal static string Value(string section, string key)
        {
            string[] lines = File.ReadAllLines(FilePath);
            int at = LineOf(lines, section, key);
            return at < 0 ? null : lines[at].Substring(lines[at].IndexOf('=') + 1).Trim();
        }

        private static int LineOf(string[] lines, string section, string key)
        {
            bool inSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[")) inSection = line == "[" + section + "]";
                else if (inSection && line.StartsWith(key + " =")) return i;
            }
            return -1;
        }

        /// <summary>Holds the file open, reading and writing, shared with no one (another program saving it, say); false lets it go.</summary>
        internal static bool Hold(bool hold)
        {
            _held?.Dispose();
            _held = hold ? new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null;
            return true;
        }

        /// <summary>Whether the file was written since the last look, and the values not at their defaults.</summary>
        internal static string Describe()
        {
            if (!File.Exists(FilePath)) return "no file";
            DateTime written = File.GetLastWriteTimeUtc(FilePath);
            string news = written != _lastSeen ? "written since the last look" : "not written since the last look";
            _lastSeen = written;
            string[] lines;
            try { lines = File.ReadAllLines(FilePath); }
            catch (IOException) { return news + "; held open by another program"; }
            var changed = new List<string>();
            string section = "", defaultValue = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("# Default value: ")) defaultValue = line.Substring("# Default value: ".Length);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    string key = line.Substring(0, line.IndexOf('=')).Trim();
                    string value = line.Substring(line.IndexOf('=') + 1).Trim();
                    if (value != defaultValue) changed.Add($"{section}.{key} = {value}");
                    defaultValue = null;
                }
            }
            return $"{news}; not at the defaults: {(changed.Count > 0 ? string.Join(", ", changed) : "none")}";
        }
    }
}

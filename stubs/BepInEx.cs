// Stand-in for the BepInEx 5 mod loader: the plug-in attribute, the plug-in base class, the config
// file and the log source, with only the members that src/ and the example host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }

        public string Name { get; }

        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting the value here only stores it; in BepInEx the setter raises SettingChanged and
        /// by default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A file of [section] blocks holding "key = value" lines. A bound key that the file lacks is
    /// written with its default, so a user changes a setting by editing the file.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;

        private readonly List<(string Section, string Key, string Value, string? Description)> _entries = new();

        internal ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    _entries.Add((section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim(), null));
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var index = _entries.FindIndex(e => e.Section == section && e.Key == key);
            if (index >= 0)
            {
                var text = _entries[index].Value;
                _entries[index] = (section, key, text, description);
                try
                {
                    // Text converts through Convert.ChangeType here, where BepInEx uses its own
                    // TOML type converters.
                    return new ConfigEntry<T>((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    return new ConfigEntry<T>(defaultValue);
                }
            }
            _entries.Add((section, key, Convert.ToString(defaultValue, CultureInfo.InvariantCulture)!, description));
            Save();
            return new ConfigEntry<T>(defaultValue);
        }

        /// <summary>
        /// Writes only a description line above each key, without the setting-type and
        /// default-value comment lines that BepInEx writes.
        /// </summary>
        private void Save()
        {
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var entry in group)
                {
                    if (entry.Description != null)
                    {
                        lines.Add("## " + entry.Description);
                    }
                    lines.Add($"{entry.Key} = {entry.Value}");
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Prints each line to the console with its level and the source's name.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
        }
    }
}

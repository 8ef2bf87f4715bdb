// Stand-in for the plugin loader (BepInEx): the plugin attribute, the plugin base class with its
// logger and config file, and the config file with its entries. Only what the plugin uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            // Writes straight to the console, where BepInEx hands the message to its log
            // listeners.
            Console.WriteLine($"[Info   :{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it; BepInEx raises SettingChanged and saves the file on
        /// set, but this stub writes nothing until the next Bind.
        /// </summary>
        public T Value { get; set; }

        public ConfigEntry(T value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// An ini-style file: "[section]" lines, "# description" lines and "Key = value" lines.
    /// Values the file holds are read when it is opened; each Bind writes every bound setting back.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _bound = new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue);
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _bound.Add((section, key, description, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (var group in _bound.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                    text.Append("# ").Append(e.Description).Append('\n').Append(e.Key).Append(" = ")
                        .Append(Convert.ToString(e.Value(), CultureInfo.InvariantCulture)).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

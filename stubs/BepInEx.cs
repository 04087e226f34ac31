// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): a
// plugin's settings file under BepInEx/config in the working folder, and a logger that prints
// each line with its level to standard output.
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
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The minimum version is ignored in this stub; BepInEx keeps it and checks the installed
        /// dependency against it.
        /// </summary>
        public BepInDependency(string dependencyGuid, string minimumVersion) { DependencyGUID = dependencyGuid; }
        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>A settings file of [Section] headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path) { ConfigFilePath = path; }
        public string ConfigFilePath { get; }

        /// <summary>
        /// A second Bind of the same section and key adds another entry here, so Save writes the
        /// key twice; BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            string saved = ReadSaved(section, key);
            if (saved != null) entry.Value = (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private Dictionary<string, string> _saved;

        private string ReadSaved(string section, string key)
        {
            if (_saved == null)
            {
                _saved = new Dictionary<string, string>();
                string current = null;
                foreach (string raw in File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0])
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        string[] parts = line.Split(new[] { '=' }, 2);
                        _saved[current + "/" + parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }
            return _saved.TryGetValue(section + "/" + key, out string value) ? value : null;
        }

        /// <summary>
        /// Only bound entries are written, so saved keys that no plugin binds are dropped from the
        /// file; BepInEx keeps such orphaned values and writes them back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Text);
                    lines.Add(string.Empty);
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

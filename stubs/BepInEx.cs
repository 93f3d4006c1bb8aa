// Stand-in for BepInEx, the plugin loader: the plugin attribute, the plugin base class with its
// config file, and a config file read from and written to a plain "[Section]" / "key = value" file
// in the config folder.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>Where config files are; the host sets it before it loads a plugin.</summary>
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value;
    }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string section, string key), string> values = new Dictionary<(string, string), string>();
        readonly List<(string section, string key, string description)> bound = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            var section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Contains("=")) values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        /// <summary>The value in the file, else the default, which is then written to the file.
        /// A value that can't be read is ignored with a warning, and the default stays.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue((section, key), out var text))
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { Debug.LogWarning($"Config [{section}] {key}: can't read \"{text}\", keeping {defaultValue}"); }
            else values[(section, key)] = TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(defaultValue);
            bound.Add((section, key, description));
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in values.GroupBy(v => v.Key.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var value in group)
                {
                    var description = bound.FirstOrDefault(b => b.section == value.Key.section && b.key == value.Key.key).description;
                    lines.Add("");
                    if (description != null) lines.Add("## " + description);
                    lines.Add(value.Key.key + " = " + value.Value);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

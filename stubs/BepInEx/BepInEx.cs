// Stand-in for the BepInEx plugin loader: the plugin base class, its attribute, its paths and its config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub keeps only GUID and drops Name and Version, which the BepInEx attribute also
        /// exposes as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }
        public string GUID { get; }
    }

    public static class Paths
    {
        // The loader's config folder; the host points it at its own.
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // Sections of "Key = value" lines, read when made and written again whenever a setting is bound.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly SortedDictionary<string, SortedDictionary<string, (string value, string desc)>> bound =
            new SortedDictionary<string, SortedDictionary<string, (string, string)>>();

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written by Bind; BepInEx writes a
        /// missing file at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var at = line.IndexOf('=');
                    read[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue(section + "." + key, out var text))
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch { }
            if (!bound.ContainsKey(section)) bound[section] = new SortedDictionary<string, (string, string)>();
            bound[section][key] = (Convert.ToString(entry.Value, CultureInfo.InvariantCulture), description);
            var sb = new StringBuilder();
            foreach (var s in bound)
            {
                sb.Append('[').Append(s.Key).Append("]\n\n");
                foreach (var kv in s.Value)
                    sb.Append("## ").Append(kv.Value.desc).Append('\n').Append(kv.Key).Append(" = ").Append(kv.Value.value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
            return entry;
        }
    }
}

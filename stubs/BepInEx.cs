// A stand-in for the mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), not the loader:
// the plug-in base, the settings file under BepInEx/config in the working folder, and a console log.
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
    public class BepInPlugin : Attribute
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
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Sections of "Key = Value" lines; each setting's description stands above it as a comment.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, string description, object defaultValue, Func<object> value)> bound =
            new List<(string, string, string, object, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (!text.StartsWith("#") && text.Contains('='))
                {
                    read[(section, text.Split('=')[0].Trim())] = text.Substring(text.IndexOf('=') + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default.
                }
            }
            bound.Add((section, key, description, defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        /// <summary>
        /// Every Bind rewrites the whole file. Unlike BepInEx's own file, this one has no header
        /// naming the plug-in and no "# Setting type" line above each setting.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (var section in bound.GroupBy(setting => setting.section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var setting in section)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + setting.description);
                    writer.WriteLine("# Default value: " + Convert.ToString(setting.defaultValue, CultureInfo.InvariantCulture));
                    writer.WriteLine(setting.key + " = " + Convert.ToString(setting.value(), CultureInfo.InvariantCulture));
                }
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        /// <summary>
        /// Writes straight to the console, whereas BepInEx's ManualLogSource hands its entries to
        /// the registered log listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + sourceName + "] " + data);
    }
}

// Stand-in for the BepInEx mod loader: the plugin attributes, the plugin base class with its logger,
// and the config file that Bind reads and writes. Not BepInEx's code.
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub, while BepInEx's chainloader uses them to order
        /// plugins and to skip one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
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
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        /// <summary>
        /// Writes straight to the console in this stub, where BepInEx passes the message to its log
        /// listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(string key, T value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        /// <summary>
        /// Setting Value here is never written back to the file, unlike BepInEx, which by default
        /// saves the config file on every change.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>An ini-like file of "[section]" headers, "key = value" lines and "#" comments.</summary>
    public sealed class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path) => this.path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            int header = lines.IndexOf($"[{section}]");
            string line = header < 0 ? null : lines.Skip(header + 1).TakeWhile(text => !text.StartsWith("["))
                .FirstOrDefault(text => text.Split('=')[0].Trim() == key);
            if (line != null)
            {
                return new ConfigEntry<T>(key, (T)Convert.ChangeType(line.Split('=', 2)[1].Trim(), typeof(T), CultureInfo.InvariantCulture));
            }

            // A missing key is written with its default, so a user can edit it and start again.
            string[] entry = { "# " + description, $"{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}", "" };
            if (header < 0)
            {
                lines.Add($"[{section}]");
                lines.AddRange(entry);
            }
            else
            {
                lines.InsertRange(header + 1, entry);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T>(key, defaultValue);
        }
    }
}

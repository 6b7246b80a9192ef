// Stand-in for the BepInEx 6 loader API that an IL2CPP plug-in sees (BepInPlugin, BepInDependency,
// BasePlugin, ManualLogSource, ConfigFile). A plain replacement for the tests and the host stand-in:
// the loader itself is the host's part (stubs/Game).
using System;
using System.Collections.Generic;
using System.IO;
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
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three of BepInEx's levels exist here (the real enum also has Fatal, Error, Message,
    /// Debug and All). Warning and Info keep the real values 4 and 16.
    /// </summary>
    [Flags]
    public enum LogLevel { None = 0, Warning = 4, Info = 16 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level)
        {
            Data = data;
            Level = level;
        }

        public object Data { get; }
        public LogLevel Level { get; }
    }

    // Writes each line to the console as the loader's console does, and raises LogEvent for the
    // loader's listeners.
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public event EventHandler<LogEventArgs> LogEvent;

        public void LogInfo(object data) => Write(LogLevel.Info, data);
        public void LogWarning(object data) => Write(LogLevel.Warning, data);

        void Write(LogLevel level, object data)
        {
            Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }

    // Reads "[Section]" and "Key = Value" lines once; a key absent from the file takes its default.
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // Binding the same key twice gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // This stub drops the description and never writes the file. Real BepInEx's Bind
            // records the description and, with its default SaveOnConfigSet, saves the entry and
            // its default to the .cfg file.
            string path = section + "/" + key;
            if (entries.TryGetValue(path, out object bound))
            {
                return (ConfigEntry<T>)bound;
            }
            T value = values.TryGetValue(path, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
                : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(value);
            entries[path] = entry;
            return entry;
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject manager;

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("No BepInPlugin on " + GetType());
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        // Components live on one loader-owned object, as the loader keeps them.
        public T AddComponent<T>() where T : Component
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
            }
            return manager.AddComponent<T>();
        }
    }
}

// Stand-in for BepInEx, the plug-in loader (its IL2CPP flavour): the plug-in attribute, the plug-in
// base class that the loader fills with a log and a config file, the log source, and a config file
// read from and written to a plain <config folder>/<GUID>.cfg of [Section] and Key = Value lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public static class Paths
    {
        /// <summary>The folder of the plug-ins' .cfg files; a host may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // Made as the loader makes them: from the class's BepInPlugin attribute.
        protected BasePlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only three of BepInEx's log levels are defined here; its Fatal, Message and Debug levels are
    /// absent.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs>? LogEvent;

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);

        /// <summary>
        /// Each message is written straight to the console and to this source's own event, not
        /// through BepInEx's shared log listeners.
        /// </summary>
        private void Log(LogLevel level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDescription
    {
        /// <summary>
        /// The acceptable values and tags are dropped here, unlike BepInEx, which keeps them, so no
        /// entry's value is ever clamped to a range or list.
        /// </summary>
        public ConfigDescription(string description, object? acceptableValues = null, params object[] tags)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract string Serialized { get; }
        internal abstract void Load(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        internal override string Serialized => _value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => _value?.ToString() ?? "",
        };

        // A value that does not parse leaves the current one, as the loader does.
        internal override void Load(string text)
        {
            try
            {
                _value = typeof(T).IsEnum
                    ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException or InvalidCastException) { }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private Dictionary<(string, string), string> _stored = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _stored = Read();
            // Only a missing file is written at once, as the loader does.
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs>? SettingChanged;
        public event EventHandler? ConfigReloaded;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var existing = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing is not null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue((section, key), out var text)) entry.Load(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Reads the file again into every bound entry, then tells the listeners.</summary>
        public void Reload()
        {
            _stored = Read();
            foreach (var entry in _entries)
                if (_stored.TryGetValue((entry.Section, entry.Key), out var text)) entry.Load(text);
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The file holds only each entry's description and value, without the setting-type and
        /// default-value comment lines that BepInEx writes above each key.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    foreach (var line in entry.Description.Description.Split('\n')) writer.WriteLine($"## {line}");
                    writer.WriteLine($"{entry.Key} = {entry.Serialized}");
                }
                writer.WriteLine();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }
    }
}

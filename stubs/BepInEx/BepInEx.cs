// Stand-in for BepInEx: BaseUnityPlugin (Config, Logger, Info.Location), the plug-in attribute, a
// ConfigFile that reads and writes a real .cfg file ("[Section]", "Key = value"; a missing file or key
// is written with its default), ManualLogSource (to the console, and to its LogEvent), Paths.ConfigPath,
// and a loader that loads a plug-in dll and adds each [BepInPlugin] class to a new GameObject.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                       ?? throw new InvalidOperationException("A plug-in class needs the BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>Loads a plug-in dll and starts each [BepInPlugin] class in it on a GameObject of its own.</summary>
        public static List<BaseUnityPlugin> LoadPlugin(string dllPath)
        {
            var full = Path.GetFullPath(dllPath);
            var name = AssemblyName.GetAssemblyName(full);
            // An assembly already loaded under the same name is the one used, so there is one copy of it.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName) ?? Assembly.LoadFrom(full);
            var started = new List<BaseUnityPlugin>();
            foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var host = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(host);
                var plugin = (BaseUnityPlugin)host.AddComponent(type);
                started.Add(plugin);
                Plugins.Add(plugin);
            }
            return started;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        /// <summary>Whether lines are written to the console too.</summary>
        public static bool ToConsole = true;

        /// <summary>Every line of every source, as BepInEx's log listeners see them.</summary>
        public static event EventHandler<LogEventArgs> Listeners;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            if (ToConsole) Console.WriteLine(e.ToString());
            LogEvent?.Invoke(this, e);
            Listeners?.Invoke(this, e);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; }
        public abstract object DefaultValue { get; }
        public Type SettingType { get; internal set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;

        public T Value
        {
            get => value;
            // Setting a value here only stores it and rewrites the file. BepInEx's ConfigEntry
            // also applies the entry's acceptable-value range and raises SettingChanged.
            set { this.value = value; file?.Save(); }
        }

        internal void Load(T v) => value = v;
        internal T Default;
        public override object BoxedValue => value;
        public override object DefaultValue => Default;
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // What the file held, section and key to the text after "=".
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            Reload();
            if (saveOnInit && !File.Exists(configPath)) Save();
        }

        /// <summary>
        /// This only refills the table of text read from the file, so entries already bound keep
        /// their values. BepInEx's Reload also loads the file's text into entries that are already
        /// bound.
        /// </summary>
        public void Reload()
        {
            read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, SettingType = typeof(T), Default = defaultValue };
            entry.Load(defaultValue);
            bool found = read.TryGetValue((section, key), out var text);
            if (found)
            {
                // Text that fails to parse silently falls back to the default, and the file is
                // then rewritten with that default. BepInEx logs a warning when a setting's value
                // cannot be parsed.
                try { entry.Load((T)Parse(text, typeof(T))); }
                catch (Exception) { found = false; }
            }
            entry.file = this;
            entries.Add(entry);
            if (!found) Save();
            return entry;
        }

        static object Parse(string text, Type t)
        {
            if (t == typeof(string)) return text;
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            return TypeDescriptor.GetConverter(t).ConvertFromString(null, CultureInfo.InvariantCulture, text);
        }

        static string Format(object v) => v switch
        {
            null => "",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v.ToString(),
        };

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                sb.AppendLine();
            }
            var bound = new HashSet<(string, string)>(entries.Select(e => (e.Section, e.Key)));
            var sections = entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                sb.AppendLine($"[{section}]");
                sb.AppendLine();
                foreach (var e in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine($"## {e.Description}");
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {Format(e.DefaultValue)}");
                    sb.AppendLine($"{e.Key} = {Format(e.BoxedValue)}");
                    sb.AppendLine();
                }
                // Keys the file held that nothing has bound yet stay in it.
                foreach (var orphan in read.Where(r => r.Key.Item1 == section && !bound.Contains(r.Key)))
                {
                    sb.AppendLine($"{orphan.Key.Item2} = {orphan.Value}");
                    sb.AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

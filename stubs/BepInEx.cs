// Stand-in for the BepInEx 6 loader (IL2CPP build): paths, plug-in attribute and base class,
// config file and logging. Only the members HeadHunter2 uses; not the loader itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// These are settable here and stay empty until the host assigns them. In BepInEx they are
        /// read-only and the loader sets them at start from the game's location.
        /// </summary>
        public static string GameRootPath { get; set; } = "";
        public static string BepInExRootPath { get; set; } = "";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ConfigFile Config { get; }
        public ManualLogSource Log { get; }

        protected BasePlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Log = Logger.CreateLogSource(meta.Name);
        }

        public abstract void Load();

        /// <summary>Adds the behaviour to a persistent object, as the loader does; the type must be registered first.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            if (!ClassInjector.IsRegistered(typeof(T))) throw new InvalidOperationException(typeof(T).Name + " is not registered in IL2CPP");
            var go = new UnityEngine.GameObject(GetType().Name + "_Behaviour");
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object DefaultBoxed;
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file) { _file = file; }
        /// <summary>
        /// Every set rewrites the file, even when the value has not changed. In BepInEx an equal
        /// value is ignored, and a change raises SettingChanged and saves only when SaveOnConfigSet
        /// is on.
        /// </summary>
        public T Value { get => _value; set { _value = value; _file.Save(); } }
        public override object BoxedValue
        {
            get => _value;
            set => _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A .cfg file of [Section] / Key = Value lines, read at start and rewritten on each change.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var s = raw.Trim();
                if (s.StartsWith("[") && s.EndsWith("]")) section = s.Substring(1, s.Length - 2);
                else if (!s.StartsWith("#") && s.Contains('='))
                {
                    int eq = s.IndexOf('=');
                    _read[section + "." + s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(this) { Section = section, Key = key, Description = description, DefaultBoxed = defaultValue };
            e.BoxedValue = defaultValue;
            if (_read.TryGetValue(section + "." + key, out var text))
                try { e.BoxedValue = text; } catch (FormatException) { }
            _entries.Add(e);
            Save();
            return e;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but not yet bound are lost on
        /// the first save. BepInEx keeps such keys as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var w = new StreamWriter(_path);
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + g.Key + "]");
                w.WriteLine();
                foreach (var e in g)
                {
                    w.WriteLine("## " + e.Description);
                    w.WriteLine("# Default value: " + Text(e.DefaultBoxed));
                    w.WriteLine(e.Key + " = " + Text(e.BoxedValue));
                    w.WriteLine();
                }
            }
        }

        private static string Text(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public interface ILogListener : IDisposable
    {
        LogLevel LogLevelFilter { get; }
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
    }

    public static class Logger
    {
        public static List<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    /// <summary>Hands each message to every listener and prints it to the console.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            // Every message is printed to the console whatever its level. In BepInEx the console
            // is just another listener, filtered by its configured levels.
            Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
            var args = new LogEventArgs(data, level, this);
            foreach (var l in Logger.Listeners.ToArray())
                if ((l.LogLevelFilter & level) != 0) l.LogEvent(this, args);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>The loader's interpolated-string log handlers live in this namespace; HeadHunter2 only imports it
    /// and logs plain strings, so this marker is all that stands in for them.</summary>
    public static class InterpolationNamespace { }
}

// Stand-in for BepInEx: the plugin attribute and base class, the chainloader that finds and creates
// plugins, the .cfg config file and the console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Chainloader.Start finds concrete BaseUnityPlugin subclasses that carry a BepInPlugin
    /// attribute. Each plugin's constructor then gets its info, its log source and a .cfg named by
    /// its GUID, so Paths.SetGameRoot must come first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetGameRoot(string root) => GameRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>Loads every DLL in the plugins folder and creates each [BepInPlugin] class on its own GameObject.</summary>
        public static void Start()
        {
            var log = Logging.Logger.CreateLogSource("BepInEx");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                var file = Path.Combine(Paths.PluginPath, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var found = new List<(Type type, PluginInfo info)>();
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogDebug($"Skipping {Path.GetFileName(dll)}: {e.Message}"); continue; }
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    var info = new PluginInfo { Metadata = meta };
                    // A repeated GUID overwrites the stored info here, but both types are still
                    // created, while BepInEx keeps only one plugin for each GUID.
                    PluginInfos[meta.GUID] = info;
                    found.Add((type, info));
                }
            }
            log.LogInfo($"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
            foreach (var (type, info) in found)
            {
                log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                try
                {
                    // Here each plugin gets its own GameObject, while BepInEx puts every plugin on
                    // one shared manager object.
                    var go = new GameObject(info.Metadata.Name);
                    var add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent)).MakeGenericMethod(type);
                    Plugins.Add((BaseUnityPlugin)add.Invoke(go, null));
                }
                catch (Exception e) { log.LogError($"Error loading [{info.Metadata.Name}]: {e.InnerException ?? e}"); }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigDefinition Definition;
        internal string Description;
        internal object DefaultValue;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// In this stub, setting Value neither saves the file nor raises a change event, unlike
        /// BepInEx. The new value is written only by the next Bind.
        /// </summary>
        public T Value { get; set; }
        internal override string Serialized => ConfigFile.Write(Value);
    }

    /// <summary>
    /// A .cfg file of [Section] headers and key = value lines. Values already in the file are read;
    /// a setting missing from it is written with its default and its description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a section and key that are already bound adds a second entry here, while
            // BepInEx returns the entry that is already bound.
            var entry = new ConfigEntry<T>
            {
                Definition = new ConfigDefinition(section, key), Description = description, DefaultValue = defaultValue, Value = defaultValue
            };
            if (_fileValues.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Read(text, typeof(T)); }
                catch (Exception) { entry.Value = defaultValue; }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            // Enums fail here, so Bind falls back to the default, while BepInEx parses them by
            // name.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            var bound = new HashSet<(string, string)>(_entries.Select(e => (e.Definition.Section, e.Definition.Key)));
            var sections = _entries.Select(e => e.Definition.Section).Concat(_fileValues.Keys.Select(k => k.Item1)).Distinct().ToList();
            using (var w = new StreamWriter(_path))
            {
                foreach (var section in sections)
                {
                    w.WriteLine($"[{section}]");
                    w.WriteLine();
                    foreach (var e in _entries.Where(e => e.Definition.Section == section))
                    {
                        w.WriteLine("## " + e.Description);
                        w.WriteLine("# Setting type: " + e.DefaultValue.GetType().Name);
                        w.WriteLine("# Default value: " + Write(e.DefaultValue));
                        w.WriteLine($"{e.Definition.Key} = {e.Serialized}");
                        w.WriteLine();
                    }
                    foreach (var kv in _fileValues.Where(kv => kv.Key.Item1 == section && !bound.Contains(kv.Key)))
                    {
                        w.WriteLine($"{kv.Key.Item2} = {kv.Value}");
                        w.WriteLine();
                    }
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx also has None, Fatal, Message and All, with LogFatal and LogMessage on the source;
    /// this stub has none of these.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Info = 16, Debug = 32 }

    public static class Logger
    {
        private static readonly object Gate = new object();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            lock (Gate) Console.WriteLine($"[{level,-7}:{source,10}] {data}");
        }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

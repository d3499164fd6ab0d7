// Stand-in for BepInEx: the plug-in base class, its attribute, log source, config file and the
// chainloader's plug-in table. Chainloader.Load plays the loader: it makes the plug-in's object
// and registers it under its GUID. Config values persist in a plain key=value file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
    public class PluginInfo { public BaseUnityPlugin Instance; public BepInPlugin Metadata; }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInEx.Logging.ManualLogSource Logger { get; }
        public BepInEx.Configuration.ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new BepInEx.Logging.ManualLogSource(meta.Name);
            Config = new BepInEx.Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
    /// <summary>
    /// This path lies under the system temp folder, whereas BepInEx keeps its config folder inside
    /// its own folder in the game.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config"); }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>Not BepInEx's API: loads one plug-in type the way the loader does.</summary>
        public static T Load<T>() where T : BaseUnityPlugin, new()
        {
            var meta = typeof(T).GetCustomAttribute<BepInPlugin>();
            var p = new GameObject { name = meta.Name }.AddComponent<T>();
            PluginInfos[meta.GUID] = new PluginInfo { Instance = p, Metadata = meta };
            return p;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        /// <summary>Not BepInEx's: where lines go besides the console.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object o) { var s = "[" + level + ": " + SourceName + "] " + o; Lines.Add(s); Console.Error.WriteLine(s); }
        public void LogInfo(object o) => Log("Info", o);
        public void LogWarning(object o) => Log("Warning", o);
        public void LogError(object o) => Log("Error", o);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition { public string Section, Key; }
    public abstract class ConfigEntryBase { public ConfigDefinition Definition; public object BoxedValue; }
    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        /// <summary>
        /// This stub saves the whole file on every set and never reads SaveOnConfigSet, which
        /// BepInEx checks before saving.
        /// </summary>
        public T Value { get => (T)BoxedValue; set { BoxedValue = value; file.Save(); } }
    }
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public bool SaveOnConfigSet = true;
        public ConfigFile(string path)
        {
            this.path = path;
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) stored[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { file = this, Definition = new ConfigDefinition { Section = section, Key = key }, BoxedValue = defaultValue };
            if (stored.TryGetValue(section + "." + key, out var s))
                try { e.BoxedValue = typeof(T).IsEnum ? Enum.Parse(typeof(T), s) : Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            entries.Add(e);
            return e;
        }
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file gets one "Section.Key = value" line per bound entry, without the [Section]
            // headers or descriptions that BepInEx writes. Keys read at load but never bound are
            // dropped.
            File.WriteAllLines(path, entries.Select(e => e.Definition.Section + "." + e.Definition.Key + " = "
                + Convert.ToString(e.BoxedValue, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}

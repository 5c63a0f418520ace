// Stand-in for the mod loader (BepInEx): the plug-in attributes, BaseUnityPlugin with its config file and
// logger, the Chainloader that loads plug-in DLLs, and a plain config file under BepInEx/config/.
using System;
using System.Collections.Generic;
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
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// Dependencies are declared for the real loader; this stand-in does not enforce them.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// Loads each DLL and adds one GameObject per [BepInPlugin] type; the plug-in's Awake runs at once.
        public static List<Assembly> Load(IEnumerable<string> paths)
        {
            PluginInfos.Clear();
            var assemblies = paths.Select(path => Assembly.LoadFrom(Path.GetFullPath(path))).ToList();
            foreach (var type in assemblies.SelectMany(assembly => assembly.GetTypes()))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                // A second type with the same GUID overwrites this entry here, yet both still get
                // a GameObject. BepInEx instead skips the later plug-in and logs a warning.
                var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
            }
            return assemblies;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string _source;
        public ManualLogSource(string sourceName) => _source = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description) { ConfigFile = file; Definition = definition; Description = description; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, string description, T value) : base(file, definition, description) => _value = value;
        public T Value
        {
            get => _value;
            // Every set saves here, even when the value is unchanged, and there is no
            // SettingChanged event. BepInEx returns early on an equal value and raises
            // SettingChanged before it saves.
            set { _value = value; if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }
        internal override object BoxedValue => _value;
    }

    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        /// One entry per section and key; its value comes from the file when the file has one.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (TryGetEntry(new ConfigDefinition(section, key), out ConfigEntry<T> existing)) return existing;
            // A file value that Convert.ChangeType cannot convert throws here, such as "abc" for a
            // float or any enum. BepInEx instead logs a warning and keeps the default.
            var value = _fileValues.TryGetValue((section, key), out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), description, value);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(candidate => candidate.Definition.Section == key.Section && candidate.Definition.Key == key.Key);
            return entry != null;
        }

        /// <summary>
        /// Only bound entries are written, so file values with no bound entry are lost on save.
        /// BepInEx keeps such orphaned entries and also writes type and default-value lines.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Definition.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section)
                    text.AppendLine("## " + entry.Description)
                        .AppendLine(entry.Definition.Key + " = " + (entry.BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)))
                        .AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}

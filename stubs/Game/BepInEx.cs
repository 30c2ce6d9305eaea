// Stand-in for BepInEx: the plugin attribute and base class, the config file, the logger, the
// loader that creates the installed plugins, and HarmonyX's PatchAll(Type).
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
        public readonly string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string ConfigPath;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Unlike BepInEx's loader, which scans the plugins folder, orders plugins by their
    /// dependencies and adds them as components so that Unity calls their methods, this stub loads
    /// the assemblies in the order they are given, creates each plugin with Activator and calls
    /// only Awake and Update through reflection.
    /// </summary>
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        // Loads one installed assembly and creates and wakes each plugin in it.
        public static void Load(string path)
        {
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                Plugins.Add(plugin);
                Call(plugin, "Awake");
            }
        }

        // Unity's once-a-frame Update of every plugin.
        public static void Update() { foreach (BaseUnityPlugin plugin in Plugins) Call(plugin, "Update"); }

        private static void Call(object plugin, string method)
        {
            plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;
        public ManualLogSource(string source) { m_source = source; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// Writes straight to standard output as [Level:Source] text, whereas BepInEx hands each
        /// message to its log listeners.
        /// </summary>
        private void Log(string level, object data) { System.Console.WriteLine("[" + level + ":" + m_source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    // BepInEx's file: [Section] headers and Key = Value lines, each entry with its description.
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_inFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            m_path = path;
            string section = string.Empty;
            if (!File.Exists(path)) return;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) m_inFile[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = m_entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (m_inFile.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            m_entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase e in section)
                    sb.Append("\n## ").Append(e.Description.Description).Append("\n# Default value: ").Append(Format(e.DefaultValue))
                        .Append('\n').Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }

        private static string Format(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        public readonly string Section, Key;
        public readonly ConfigDescription Description;
        public readonly object DefaultValue;
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) { Value = defaultValue; }

        public T Value
        {
            get { return m_value; }
            set { m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; }
        }

        public override object BoxedValue { get { return m_value; } }
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;
        /// <summary>
        /// Nothing checks that minValue is below maxValue here, whereas BepInEx's constructor
        /// throws ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
}

namespace HarmonyLib
{
    // HarmonyX, which BepInEx ships, patches one class with PatchAll(Type); Lib.Harmony does it this way.
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) { harmony.CreateClassProcessor(type).Patch(); }
    }
}

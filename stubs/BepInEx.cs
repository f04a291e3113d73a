// Stand-in for the BepInEx mod loader: the plug-in base class and attributes, config files, keyboard
// shortcuts, log sources, and the chainloader's part that creates each plug-in and calls its Awake.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays a string here, while BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; } public string Name { get; } public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumVersion) { } }

    public sealed class PluginInfo { public BepInPlugin Metadata { get; internal set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; internal set; }
        protected internal ManualLogSource Logger { get; internal set; }
        public PluginInfo Info { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// The chainloader's part: for each [BepInPlugin] type of the given assemblies, a GameObject
        /// with the plug-in, its config file at root/BepInEx/config/GUID.cfg and a log source named
        /// after it, then Awake.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string root, params Assembly[] assemblies)
        {
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                // Each plug-in gets its own GameObject here, with no ordering by dependency, while
                // BepInEx sorts plug-ins first and adds them all to one shared manager object.
                var go = new GameObject(metadata.GUID);
                go.SetActive(false);
                Object.DontDestroyOnLoad(go);
                var plugin = (BaseUnityPlugin)go.AddComponent(type);
                plugin.Info = new PluginInfo { Metadata = metadata };
                plugin.Config = new ConfigFile(Path.Combine(root, "BepInEx", "config", metadata.GUID + ".cfg"));
                plugin.Logger = new ManualLogSource(metadata.Name);
                go.SetActive(true);
                loaded.Add(plugin);
            }
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line logged by any source, as printed.</summary>
        public static readonly List<string> Lines = new();
        readonly string m_name;
        public ManualLogSource(string name) => m_name = name;
        void Log(string level, object data) { var line = $"[{level,-7}:{m_name}] {data}"; lock (Lines) Lines.Add(line); Console.WriteLine(line); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); internal abstract string Describe(); }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T m_min, m_max;
        /// <summary>
        /// No bounds check is made here, unlike BepInEx, which throws when minValue is not lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { m_min = minValue; m_max = maxValue; }
        internal override object Clamp(object value) => m_min.CompareTo(value) > 0 ? m_min : m_max.CompareTo(value) < 0 ? m_max : value;
        internal override string Describe() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", m_min, m_max);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string m_section, m_key, m_default;
        internal ConfigDescription m_description;
        internal abstract string Text { get; }
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Value can only be set inside this stub, while in BepInEx it has a public setter that
        /// clamps to the range and raises SettingChanged.
        /// </summary>
        public T Value { get; internal set; }
        internal override string Text => ConfigFile.Write(Value);
    }

    /// <summary>
    /// One plug-in's settings file: Bind returns the value the user wrote under [Section] as
    /// "Key = Value", else the default, clamped to its range, and rewrites the file with every bound
    /// entry and its description.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), string> m_written = new();
        readonly List<ConfigEntryBase> m_entries = new();
        public string ConfigFilePath { get; }

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0) m_written[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the existing entry, or throws when the type differs.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (m_written.TryGetValue((section, key), out var text)) try { value = (T)Read(text, typeof(T)); } catch (FormatException) { }
            if (configDescription?.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            var entry = new ConfigEntry<T> { m_section = section, m_key = key, m_default = Write(defaultValue), m_description = configDescription, Value = value };
            m_entries.Add(entry);
            Save();
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in m_entries.GroupBy(e => e.m_section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var e in group)
                {
                    lines.Add("");
                    lines.Add("## " + e.m_description?.Description);
                    lines.Add("# Default value: " + e.m_default);
                    if (e.m_description?.AcceptableValues != null) lines.Add(e.m_description.AcceptableValues.Describe());
                    lines.Add($"{e.m_key} = {e.Text}");
                }
                lines.Add("");
            }
            // Keys read from the file that no Bind claimed are lost on writing, whereas BepInEx
            // writes such orphaned entries back.
            File.WriteAllLines(ConfigFilePath, lines);
        }

        static object Read(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text) :
            type == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture) :
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Parse(text) : (object)text;
        internal static string Write(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>A main key and modifiers, written as "H + LeftShift".</summary>
    public struct KeyboardShortcut
    {
        readonly KeyCode[] m_keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => m_keys = new[] { mainKey }.Concat(modifiers).ToArray();
        /// <summary>True when the main key was pressed this frame and every modifier is held.</summary>
        public bool IsDown() => m_keys != null && Input.GetKeyDown(m_keys[0]) && m_keys.Skip(1).All(Input.GetKey);
        public override string ToString() => string.Join(" + ", m_keys ?? new KeyCode[0]);
        internal static KeyboardShortcut Parse(string text)
        {
            try
            {
                var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException e) { throw new FormatException(text, e); }
        }
    }
}

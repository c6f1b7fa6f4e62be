// Stand-in for BepInEx, the plugin loader that the game runs the plugin in: its attributes, the base
// class of a plugin with its config file and log, the config folder, the input it reads, and the
// config entries with their text in the file. Also HarmonyX's UnpatchSelf, which BepInEx ships beside
// Harmony. A small working replacement written from the plugin's calls.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public static class Paths
    {
        /// <summary>The config folder; the host sets it before it creates a plugin.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The file <c>&lt;Paths.ConfigPath&gt;/&lt;guid&gt;.cfg</c>, from the class's BepInPlugin.</summary>
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    public static class UnityInput
    {
        public static InputSystem Current { get; } = new InputSystem();
    }

    public class InputSystem
    {
        public bool GetKey(KeyCode key) => UnityEngine.Input.GetKey(key);
        public bool GetKeyDown(KeyCode key) => UnityEngine.Input.GetKeyDown(key);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Reads the file's <c>key = value</c> lines under their <c>[section]</c>, when it exists.</summary>
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>One entry per section and key: the file's value when it has one, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntryBase old = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (old != null) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_read.TryGetValue((section, key), out string text) && TomlTypeConverter.TryParse(text, typeof(T), out object value))
                entry.Value = (T)value;
            else
                Save();
            return entry;
        }

        /// <summary>
        /// Writes only section headers and key = value lines; BepInEx also writes a header and, for
        /// each entry, its description, type, default value and acceptable range as # comment
        /// lines.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.AddRange(section.Select(e => e.Key + " = " + TomlTypeConverter.ToText(e.BoxedValue)));
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description) { _value = defaultValue; }

        /// <summary>Setting it keeps it within the description's range and saves the file.</summary>
        public T Value
        {
            get => _value;
            // Saves on every set, even to the same value, and raises no SettingChanged event;
            // BepInEx returns early on an unchanged value and raises that event before saving.
            set
            {
                AcceptableValueBase range = Description?.AcceptableValues;
                _value = range != null ? (T)range.Clamp(value) : value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue => _value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// Any pair is accepted here, unlike BepInEx, which throws an ArgumentException when
        /// minValue is not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public class KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        /// <summary>"P", or "LeftControl + P" with modifiers; also its text in the file.</summary>
        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }

    /// <summary>Values as text in the file: invariant numbers, true/false, a Color as RGBA hex, a shortcut by its keys.</summary>
    internal static class TomlTypeConverter
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case Color c: return ColorUtility.ToHtmlStringRGBA(c);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            try
            {
                if (type == typeof(Color))
                {
                    float Channel(int i) => int.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
                    value = new Color(Channel(0), Channel(1), Channel(2), text.Length >= 8 ? Channel(3) : 1f);
                }
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                value = null;
                return false;
            }
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's call, as BepInEx ships it: removes the patches made under this instance's id.</summary>
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

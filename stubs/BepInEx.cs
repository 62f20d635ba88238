// Plain stand-in for the BepInEx mod loader: only the members that src/ uses. It is not the
// loader; the host (example/, tests/) loads the plug-in with AddComponent<Plugin>().
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName) { m_source = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + m_source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    // The settings file: "Key = value" lines under "[Section]", each with its description as a
    // "##" comment. Values are read when the file is opened, and it is written again at each Bind.
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<string, string> m_fromFile = new Dictionary<string, string>();
        private readonly List<(string Section, string Text)> m_bound = new List<(string, string)>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    m_fromFile[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice gives a new entry here and writes its lines to
        /// the file twice, unlike BepInEx, which hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
            ConfigEntry<T> entry = new ConfigEntry<T>(description.AcceptableValues) { Value = defaultValue };
            if (m_fromFile.TryGetValue(section + "/" + key, out string text))
                entry.Value = (T)converter.ConvertFromInvariantString(text);
            // Only the description is written above the key here; BepInEx also writes the setting
            // type, the default value and any acceptable range as # lines.
            m_bound.Add((section, "\n## " + description.Description + "\n" + key + " = " +
                                  converter.ConvertToInvariantString(entry.Value) + "\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllLines(m_path, m_bound.GroupBy(b => b.Section)
                .Select(g => "[" + g.Key + "]\n" + string.Concat(g.Select(b => b.Text))));
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private readonly AcceptableValueBase m_acceptable;
        private T m_value;

        internal ConfigEntry(AcceptableValueBase acceptable) { m_acceptable = acceptable; }

        public T Value
        {
            get => m_value;
            // Setting a value here only stores it, clamped; in BepInEx it also raises
            // SettingChanged and, by default, saves the file again.
            set => m_value = m_acceptable == null ? value : (T)m_acceptable.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            m_min = minValue;
            m_max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(m_min) < 0 ? m_min : v.CompareTo(m_max) > 0 ? m_max : v;
        }
    }
}

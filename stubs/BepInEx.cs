// Stand-in for BepInEx 5, which can't be had here: the plugin attribute and base class, a logger
// that prints to the console, and a config file that is written to BepInEx/config/<GUID>.cfg under
// the working folder and read back on the next start, each value clamped to its range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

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

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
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
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString()
        {
            return FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Setting Value here neither clamps it nor saves the file, unlike BepInEx, whose setter
        /// clamps to the acceptable values and by default saves; here only a value read in Bind is
        /// clamped.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> savedValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, ConfigDescription Description, Func<object> Value)> entries =
            new List<(string, string, ConfigDescription, Func<object>)>();

        public ConfigFile(string path)
        {
            this.path = path;

            if (!File.Exists(path))
            {
                return;
            }

            string section = string.Empty;

            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    savedValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value that the file holds replaces the default; one that can't be read is left at it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;

            if (savedValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            if (configDescription.AcceptableValues != null)
            {
                value = (T)configDescription.AcceptableValues.Clamp(value);
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(value);
            // Binding the same section and key twice adds a second entry, which is then written
            // twice, unlike BepInEx, which returns the entry already bound.
            entries.Add((section, key, configDescription, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder text = new StringBuilder();

            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]");

                foreach (var entry in section)
                {
                    text.AppendLine().AppendLine("## " + entry.Description.Description);

                    if (entry.Description.AcceptableValues != null)
                    {
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    }

                    string value = Convert.ToString(entry.Value(), CultureInfo.InvariantCulture);
                    text.AppendLine($"{entry.Key} = {(entry.Value() is bool ? value.ToLowerInvariant() : value)}");
                }

                text.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}

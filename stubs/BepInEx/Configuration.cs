// Stand-in for BepInEx's config file: entries bound by section and key, read from and saved to a .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Any pair is taken here, even a minimum above the maximum; BepInEx's constructor throws
        /// an ArgumentException unless the minimum is lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub; BepInEx keeps them in the description's Tags, where
        /// objects such as ConfigurationManagerAttributes are looked up.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal abstract object Boxed { get; set; }
        internal abstract object DefaultBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue)
        {
            _file = file;
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>Setting a value clamps it into the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            // Each set saves the file here, even when the value is unchanged, and no
            // SettingChanged event is raised; BepInEx skips an equal value and raises
            // SettingChanged when the value changes.
            set
            {
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                _file.Save();
            }
        }

        internal override object Boxed
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override object DefaultBoxed => DefaultValue;
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A value the file already holds is the value used; anything out of range is clamped into it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry here, so Save writes that
            // key twice; BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription };
            _entries.Add(entry);
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out string text))
            {
                try
                {
                    value = (T)Parse(text, typeof(T));
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default, as BepInEx does.
                }
            }

            entry.Value = value;
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#", StringComparison.Ordinal) || line.Length == 0)
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split > 0)
                {
                    _read[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner?.Name + " v" + _owner?.Version);
            text.AppendLine("## Plugin GUID: " + _owner?.GUID);
            string section = null;
            // Only bound entries are written, so a value read from the file for a key that nothing
            // binds is lost on save here, while BepInEx writes such entries back.
            var entries = new List<ConfigEntryBase>(_entries);
            entries.Sort((a, b) => string.CompareOrdinal(a.Section + "\n" + a.Key, b.Section + "\n" + b.Key));
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.AppendLine().AppendLine("[" + section + "]");
                }

                text.AppendLine().AppendLine("## " + entry.Description?.Description);
                text.AppendLine("# Setting type: " + entry.DefaultBoxed.GetType().Name);
                text.AppendLine("# Default value: " + Write(entry.DefaultBoxed));
                if (entry.Description?.AcceptableValues != null)
                {
                    text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                }

                text.AppendLine(entry.Key + " = " + Write(entry.Boxed));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        private static object Parse(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }

            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}

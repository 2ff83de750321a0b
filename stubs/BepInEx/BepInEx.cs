// A plain stand-in for the mod loader's API (plug-in attribute, base class, config file,
// logging); not the loader.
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
        /// <summary>
        /// The version string is ignored here; BepInEx's attribute also keeps it, as a Version
        /// property parsed from this string.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin pluginInfo = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, pluginInfo.GUID + ".cfg"), true);
            Logger = new ManualLogSource(pluginInfo.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Rooted at the current directory here, whereas BepInEx roots its config folder in the
        /// BepInEx folder under the game's root, whatever the current directory is.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> rawValues
            = new Dictionary<(string Section, string Key), string>();
        private readonly List<ConfigEntryBase> boundEntries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                ReadRawValues();
            }
            else if (saveOnInit)
            {
                CreateConfigFolder();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntryBase existingEntry = boundEntries.FirstOrDefault(entry => entry.Section == section
                && entry.Key == key);
            if (existingEntry != null)
            {
                return (ConfigEntry<T>)existingEntry;
            }
            T initialValue = rawValues.TryGetValue((section, key), out string rawValue)
                && TryParseValue(typeof(T), rawValue, out object parsedValue) ? (T)parsedValue : defaultValue;
            ConfigEntry<T> newEntry = new ConfigEntry<T>(this, section, key, description, defaultValue, initialValue);
            boundEntries.Add(newEntry);
            Save();
            return newEntry;
        }

        public void Save()
        {
            StringBuilder fileText = new StringBuilder();
            foreach (string sectionName in boundEntries.Select(entry => entry.Section)
                .Concat(rawValues.Keys.Select(raw => raw.Section)).Distinct())
            {
                fileText.AppendLine($"[{sectionName}]").AppendLine();
                List<ConfigEntryBase> sectionEntries
                    = boundEntries.Where(entry => entry.Section == sectionName).ToList();
                foreach (ConfigEntryBase entry in sectionEntries)
                {
                    foreach (string descriptionLine in (entry.Description ?? string.Empty)
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        fileText.AppendLine("## " + descriptionLine.TrimEnd('\r'));
                    }
                    fileText.AppendLine("# Setting type: " + entry.SettingType.Name);
                    fileText.AppendLine("# Default value: " + FormatValue(entry.DefaultValue));
                    fileText.AppendLine($"{entry.Key} = {FormatValue(entry.BoxedValue)}").AppendLine();
                }

                // Values for keys no plug-in code has bound yet are kept so they are not lost on save.
                foreach (var rawEntry in rawValues.Where(raw => raw.Key.Section == sectionName
                    && sectionEntries.All(entry => entry.Key != raw.Key.Key)))
                {
                    fileText.AppendLine($"{rawEntry.Key.Key} = {rawEntry.Value}").AppendLine();
                }
            }

            CreateConfigFolder();
            File.WriteAllText(ConfigFilePath, fileText.ToString());
        }

        private void ReadRawValues()
        {
            string currentSection = string.Empty;
            foreach (string fileLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = fileLine.Trim();
                int separatorIndex = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith('#') && separatorIndex > 0)
                {
                    rawValues[(currentSection, line.Substring(0, separatorIndex).Trim())]
                        = line.Substring(separatorIndex + 1).Trim();
                }
            }
        }

        private void CreateConfigFolder()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        }

        private static bool TryParseValue(Type valueType, string rawValue, out object parsedValue)
        {
            try
            {
                // bool.Parse already ignores case; numbers use the invariant culture because they are written with it.
                parsedValue = valueType == typeof(bool) ? bool.Parse(rawValue)
                    : valueType == typeof(string) ? rawValue.Trim()
                    : valueType.IsEnum ? Enum.Parse(valueType, rawValue, true)
                    : Convert.ChangeType(rawValue, valueType, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException or OverflowException
                or ArgumentException or InvalidCastException)
            {
                parsedValue = null;
                return false;
            }
        }

        // The loader writes booleans in lower case; numbers must not pick up the machine's decimal comma.
        private static string FormatValue(object value)
        {
            return value is bool boolValue ? (boolValue ? "true" : "false")
                : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString() ?? string.Empty;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public Type SettingType { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T currentValue;

        internal ConfigEntry(ConfigFile configFile, string section, string key, string description, T defaultValue,
            T initialValue)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
            SettingType = typeof(T);
            DefaultValue = defaultValue;
            currentValue = initialValue;
        }

        public T Value
        {
            get => currentValue;
            set
            {
                // Saves on every set, even of an equal value, and raises no event; BepInEx's
                // setter returns early when the value is unchanged and otherwise raises
                // SettingChanged.
                currentValue = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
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

        public void LogInfo(object data)
        {
            WriteLine("Info", data);
        }

        public void LogWarning(object data)
        {
            WriteLine("Warning", data);
        }

        public void LogError(object data)
        {
            WriteLine("Error", data);
        }

        private void WriteLine(string levelName, object data)
        {
            // Goes only to the console, whereas BepInEx's log source passes each message to the
            // loader's listeners, such as its console and log file.
            Console.Out.WriteLine($"[{levelName,-7}:{SourceName}] {data}");
        }
    }
}

// Stand-in for BepInEx (the mod loader that hosts the plug-in): the plug-in attribute and base class,
// settings bound in memory and kept within their acceptable ranges, log sources that print their lines,
// and the table of loaded plug-ins. Only the members the project and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) => _name = name;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_name,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (TryGetEntry(section, key, out ConfigEntry<T> entry)) return entry;
            entry = new ConfigEntry<T>(section, key, description.AcceptableValues) { Value = defaultValue };
            Entries.Add(entry);
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = Entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            return entry != null;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        /// <summary>Sets the value from its text, as read from the config file.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly AcceptableValueBase _acceptable;
        private T _value;

        internal ConfigEntry(string section, string key, AcceptableValueBase acceptable) { Section = section; Key = key; _acceptable = acceptable; }

        public T Value
        {
            get => _value;
            set => _value = _acceptable == null ? value : (T)_acceptable.Clamp(value);
        }

        /// <summary>
        /// Text that does not parse throws here, while BepInEx catches the failure, logs a warning
        /// and keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string value)
            => Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value, true) : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;
        /// <summary>
        /// Any pair of bounds is accepted here, while BepInEx throws when minValue is not lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { _min = minValue; _max = maxValue; }
        public override object Clamp(object value)
            => _min.CompareTo(value) > 0 ? _min : _max.CompareTo(value) < 0 ? _max : value;
    }
}

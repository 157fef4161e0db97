// Plain stand-in for BepInEx, the mod loader that starts SweepersHeaven: the plugin attribute and
// base class, an in-memory configuration file and logging to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped in this stub; BepInEx's attribute keeps all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() => Logger = new(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        /// <summary>
        /// Entries live only in memory here; BepInEx's ConfigFile also keeps them in a .cfg file on
        /// disk.
        /// </summary>
        readonly Dictionary<string, ConfigEntryBase> entries = [];
        public event EventHandler<SettingChangedEventArgs>? SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A known section and key returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!entries.TryGetValue(section + "/" + key, out var entry))
                entries.Add(section + "/" + key, entry = new ConfigEntry<T>(this, defaultValue, configDescription.AcceptableValues));
            return (ConfigEntry<T>)entry;
        }

        /// <summary>The entry named "Section/Key", to be set from text as a configuration manager does.</summary>
        public ConfigEntryBase this[string sectionAndKey] => entries[sectionAndKey];

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, new SettingChangedEventArgs());
    }

    public abstract class ConfigEntryBase
    {
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly AcceptableValueBase? acceptableValues;
        T value;

        internal ConfigEntry(ConfigFile file, T value, AcceptableValueBase? acceptableValues)
        {
            this.file = file;
            this.acceptableValues = acceptableValues;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (acceptableValues is not null) value = (T)acceptableValues.Clamp(value!);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.OnSettingChanged();
            }
        }

        public override void SetSerializedValue(string value) => Value = typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), value, true)
            : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null) => AcceptableValues = acceptableValues;
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        internal override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    /// <summary>
    /// Carries no data in this stub, unlike BepInEx, whose args name the entry that changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs { }
}

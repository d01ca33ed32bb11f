// Stand-in for the BepInEx 5 mod loader: the plugin attribute and base class, config files in
// BepInEx's "[Section]" / "Key = Value" form, and log sources printing as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using Stubs;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
    }

    // The loader sets Info, Logger and Config before the plugin wakes.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// BepInEx fills these in BaseUnityPlugin's own constructor; here they stay null until
        /// something assigns them.
        /// </summary>
        public PluginInfo Info { get; set; }
        public ManualLogSource Logger { get; set; }
        public ConfigFile Config { get; set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, while BepInEx's entry also raises SettingChanged and
        /// saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A repeated section and key gets a new entry, and the file is never written; BepInEx
        /// returns the existing entry and saves the defaults to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    Log.LogWarning($"[{section}] {key} = {text} can't be read as {typeof(T).Name}; keeping the default {defaultValue}.");
                }
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Engine.Print($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

// Stand-in for the BepInEx loader as a plug-in sees it: the plug-in attributes, BaseUnityPlugin (whose constructor
// plays the chainloader: plug-in info, logger and config file from the class's [BepInPlugin]), a logger printing
// BepInEx's console lines to standard output, and a config file of `key = value` lines under `[section]` headers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // The chainloader's part: what it knows of the plug-in before Awake runs.
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            // Here the file lies in a config folder beside the plug-in's assembly, whereas BepInEx
            // keeps it in its own config folder.
            Config = new ConfigFile(Path.Combine(Path.GetDirectoryName(Info.Location), "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        void Log(string level, object data) => System.Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public ConfigFile(string configPath) { ConfigFilePath = configPath; }

        // The value of `key = value` under `[section]`; when the file or the key is missing, the default is written
        // there with its description, for the user to edit.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var lines = File.Exists(ConfigFilePath) ? new List<string>(File.ReadAllLines(ConfigFilePath)) : new List<string>();
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    if (current == section) sectionEnd = i + 1;
                    continue;
                }
                if (current != section || line.Length == 0) continue;
                sectionEnd = i + 1;
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 0 || line.Substring(0, equals).Trim() != key) continue;
                var value = line.Substring(equals + 1).Trim();
                // Convert.ChangeType cannot turn a string into an enum, a case that BepInEx's own
                // type converter handles.
                return new ConfigEntry<T>((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
            }
            // Only the description line is written here, but BepInEx also writes the setting's
            // type and its default value as comment lines.
            var entry = new[] { "## " + description, key + " = " + Text(defaultValue) };
            if (sectionEnd >= 0) { lines.InsertRange(sectionEnd, entry); lines.Insert(sectionEnd, ""); }
            else
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + section + "]");
                lines.AddRange(entry);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
            return new ConfigEntry<T>(defaultValue);
        }

        static string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value changes only this object here, whereas in BepInEx it raises SettingChanged
        /// and, with SaveOnConfigSet on by default, saves the file.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(T value) { Value = value; }
    }
}

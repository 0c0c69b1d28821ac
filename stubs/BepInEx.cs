// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), which
// can't be had here: the plug-in base class, its logger and its config file, with only the
// members the plug-in calls. The real Harmony package is used; only UnpatchSelf is added here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }
    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }
    public static class Paths
    {
        /// <summary>
        /// Settable here so a host can point it at another folder; in BepInEx it has a private
        /// setter and lies under the BepInEx root folder.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
    /// <summary>
    /// Made as a component, as the loader does; it takes its name and GUID from its BepInPlugin
    /// attribute and its config file is GUID.cfg under Paths.ConfigPath.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        /// <summary>
        /// Writes straight to Console.Out in this stub, whereas BepInEx hands the message to its
        /// log listeners, such as the console and the log file.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + source + "] " + data); }
    }
}
namespace BepInEx.Configuration
{
    /// <summary>
    /// "[Section]" and "Key = Value" lines. Values read from the file win over the defaults they
    /// are bound with, and the file is written again whenever an entry is bound or changed; lines
    /// that no entry binds are kept.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, Dictionary<string, string>> values = new Dictionary<string, Dictionary<string, string>>();
        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Contains("=") && !line.StartsWith("#"))
                    Table(section)[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        Dictionary<string, string> Table(string section)
        {
            Dictionary<string, string> table;
            if (!values.TryGetValue(section, out table)) values.Add(section, table = new Dictionary<string, string>());
            return table;
        }
        /// <summary>
        /// Each call makes a fresh entry here, even for a key bound before, while BepInEx hands
        /// back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription ?? new ConfigDescription(""));
            string saved;
            if (Table(section).TryGetValue(key, out saved)) entry.Load(saved);
            Store(entry.Definition, entry.Value);
            return entry;
        }
        internal void Store(ConfigDefinition definition, object value)
        {
            Table(definition.Section)[definition.Key] = value is KeyboardShortcut ? ((KeyboardShortcut)value).Serialize()
                : value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Only sections and values are written in this stub; BepInEx also writes each
            // setting's description, type and default as comment lines.
            File.WriteAllLines(path, values.SelectMany(section => new[] { "[" + section.Key + "]" }
                .Concat(section.Value.Select(pair => pair.Key + " = " + pair.Value)).Concat(new[] { "" })));
        }
    }
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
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
        /// <summary>
        /// No check here that minValue is below maxValue, unlike BepInEx, which throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }
    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        {
            this.file = file; Definition = definition; Description = description;
            value = Clamp(defaultValue);
        }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public event EventHandler SettingChanged;
        /// <summary>Kept inside the acceptable values; a change is saved and then announced.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                file.Store(Definition, value);
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }
        T Clamp(T given) { return Description.AcceptableValues == null ? given : (T)Description.AcceptableValues.Clamp(given); }
        /// <summary>Takes a value from the file's text; text that does not read keeps the default.</summary>
        internal void Load(string text)
        {
            // Only a FormatException is caught in this stub, so other failures, such as an
            // overflowing number, propagate; BepInEx catches any failure to parse and logs a
            // warning.
            try
            {
                value = Clamp(typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            }
            catch (FormatException) { }
        }
    }
    /// <summary>A main key and the modifier keys that must be held with it.</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        /// <summary>The main key first; a default shortcut has KeyCode.None alone.</summary>
        KeyCode[] Keys { get { return keys ?? new[] { KeyCode.None }; } }
        public KeyCode MainKey { get { return Keys[0]; } }
        public IEnumerable<KeyCode> Modifiers { get { return Keys.Skip(1); } }
        /// <summary>"Main + Modifier + ...", as the config file holds it.</summary>
        public string Serialize() { return string.Join(" + ", Keys.Select(key => key.ToString())); }
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] parsed = text.Split('+').Select(name => (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim())).ToArray();
                return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            }
            catch (ArgumentException) { return new KeyboardShortcut(KeyCode.None); }
        }
        public bool Equals(KeyboardShortcut other) { return Keys.SequenceEqual(other.Keys); }
        public override bool Equals(object other) { return other is KeyboardShortcut && Equals((KeyboardShortcut)other); }
        public override int GetHashCode() { return Serialize().GetHashCode(); }
    }
}

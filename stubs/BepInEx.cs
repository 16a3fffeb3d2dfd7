// Stand-in for the mod loader (BepInEx, IL2CPP build): the plugin attribute, the plugin base class,
// a config file kept as a real file and a log source that writes to the console. Only what the plugin
// calls, plus what the stand-in needs to play its part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        readonly string source;
        public ManualLogSource(string source) => this.source = source;
        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
    }
}

namespace BepInEx.Configuration {
    /// <summary>
    /// [Section] and Key = Value lines, read when the file is opened and written again on every bind
    /// and set. Lines of entries not bound yet are kept.
    /// </summary>
    public class ConfigFile {
        readonly string path;
        readonly Dictionary<string, Dictionary<string, string>> values = new();
        readonly Dictionary<(string, string), string> descriptions = new();

        public ConfigFile(string path) {
            this.path = path;
            var section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path)) {
                    var line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (!line.StartsWith('#') && eq > 0) Section(section)[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
        }

        Dictionary<string, string> Section(string name) => values.TryGetValue(name, out var s) ? s : values[name] = new();

        // A value in the file wins over the default; one that does not parse leaves the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            descriptions[(section, key)] = description;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            if (Section(section).TryGetValue(key, out var text))
                try { entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            Set(section, key, entry.value);
            return entry;
        }

        internal void Set(string section, string key, object? value) {
            Section(section)[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            var lines = new List<string>();
            foreach (var (name, keys) in values) {
                lines.Add($"[{name}]");
                foreach (var (k, v) in keys) {
                    if (descriptions.TryGetValue((name, k), out var d)) lines.Add("## " + d);
                    lines.Add($"{k} = {v}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllLines(path, lines);
        }
    }

    public sealed class ConfigEntry<T> {
        readonly ConfigFile file;
        readonly string section, key;
        internal T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value) {
            this.file = file; this.section = section; this.key = key; this.value = value;
        }
        public T Value {
            get => value;
            set { this.value = value; file.Set(section, key, value); }
        }
    }
}

namespace BepInEx.Unity.IL2CPP {
    /// <summary>The config file is BepInEx/config/(plugin GUID).cfg under the current folder.</summary>
    public abstract class BasePlugin {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        protected BasePlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
        public abstract void Load();
        public T AddComponent<T>() where T : MonoBehaviour => new GameObject { name = typeof(T).Name }.AddComponent<T>();
    }
}

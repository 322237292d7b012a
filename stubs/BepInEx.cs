// Stand-in for the BepInEx loader, which can't be had outside the game: the plug-in attribute and the
// plug-in base with its config file (BepInEx/config/<guid>.cfg under the working directory) and its logger.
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
        public string GUID { get; }
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() {
            BepInPlugin plugin = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
            Logger = new ManualLogSource(plugin.Name);
        }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        // [Section] headers and Key = value lines; a line starting with # is a comment.
        public ConfigFile(string path) {
            if(!File.Exists(path)) return;
            string section = "";
            foreach(string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if(line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if(equals > 0 && !line.StartsWith("#")) values[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        // No file or no key gives the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            new ConfigEntry<T>(values.TryGetValue(section + "." + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
    }

    public sealed class ConfigEntry<T> {
        public T Value { get; }
        internal ConfigEntry(T value) { Value = value; }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        private readonly string source;
        internal ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        // A console line each, with its level and the plug-in's name, as the loader's console shows them.
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + source + "] " + data);
    }
}

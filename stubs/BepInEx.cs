// Stand-in for the BepInEx plug-in loader's API: the members the plug-in calls. Settings are held
// in memory and the log is written to the console.
using System;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public BepInPlugin(string guid, string name, string version) { Name = name; }
        public string Name { get; }
    }
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour {
        protected BaseUnityPlugin() { Logger = new Logging.ManualLogSource(((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).Name); }
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
        protected Logging.ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        /// <summary>
        /// Bind here hands back a new entry holding the default every time, ignoring section, key
        /// and description; BepInEx reads a saved value from the plug-in's .cfg file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return new ConfigEntry<T> { Value = defaultValue }; }
    }
    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        private void Write(string level, object data) { Console.WriteLine("[" + level + ": " + sourceName + "] " + data); }
    }
}

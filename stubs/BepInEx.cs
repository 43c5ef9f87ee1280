// Stand-in for BepInEx 6 (IL2CPP), the loader that hosts the plug-in inside the game server: the plug-in attributes
// and base class, the console log, the config folder and the config file. There is no loader behind them: the host
// program creates the plug-in and calls Load itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public static class Paths
    {
        /// <summary>Folder of the plug-ins' config files; a host or a test may point it elsewhere before a plug-in loads.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console as one line, with its level and source in brackets.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string source) => _source = source;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>The log is named after the plug-in's BepInPlugin attribute.</summary>
        protected BasePlugin() =>
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        public ManualLogSource Log { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A settings file of "[Section]" headers, "Key = value" lines and "#" comment lines. Values the file holds
    /// replace the defaults; the file is written again with every bound entry, its description and its default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string Section, string Key), string> _read = new();
        private readonly List<(string Section, string Key, string Description, object Default, Func<object> Value)> _bound = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            _path = path;
            if (!File.Exists(path))
            {
                if (saveOnInit) Save();
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // A value that does not parse as T keeps the default.
            if (_read.TryGetValue((section, key), out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            _bound.Add((section, key, description, defaultValue, () => entry.Value));
            Save();
            return entry;
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _bound.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var e in section)
                {
                    text.AppendLine($"## {e.Description}");
                    text.AppendLine(FormattableString.Invariant($"# Default value: {e.Default}"));
                    text.AppendLine(FormattableString.Invariant($"{e.Key} = {e.Value()}")).AppendLine();
                }
            }
            File.WriteAllText(_path, text.ToString());
        }
    }
}

// Stand-in for the plug-in loader BepInEx: plug-in base class and attributes, config files and entries,
// log sources, and a chainloader that loads plug-in assemblies from a folder and starts each plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = new BepInDependency[0];
        public string Location { get; internal set; }
        public string TypeName { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        internal Type PluginType;
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        public static string PluginPath { get; internal set; } = "BepInEx/plugins";
        public static string ConfigPath { get; internal set; } = "BepInEx/config";
    }

    /// <summary>
    /// A class without [BepInPlugin] still gets Info, Logger and Config here, named after its type;
    /// BepInEx throws when such a plug-in is constructed, and it sets up all three in the
    /// constructor, not on first use.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo info;
        private ManualLogSource logger;
        private ConfigFile config;

        // Set up on first use: the chainloader has put this plug-in's info in PluginInfos before Awake runs.
        public PluginInfo Info
        {
            get
            {
                if (info != null) return info;
                var meta = GetType().GetCustomAttribute<BepInPlugin>();
                if (meta != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known)
                    && known.TypeName == GetType().FullName) info = known;
                else info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, TypeName = GetType().FullName,
                    Dependencies = GetType().GetCustomAttributes<BepInDependency>().ToArray() };
                if (info.Instance == null) info.Instance = this;
                return info;
            }
        }
        protected ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Info.Metadata?.Name ?? GetType().Name);
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), true, Info.Metadata);
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();   // host-only: every line logged
        public static bool Echo = true;                                    // host-only: also print to Console
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            if (Echo) Console.WriteLine(line);
        }
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>
        /// The new source is not registered anywhere, so it only writes to Lines and the console;
        /// BepInEx adds it to Logger.Sources so that the registered log listeners receive its
        /// lines.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        /// <summary>
        /// The tags are dropped, and there is no Tags or AcceptableValues property; BepInEx keeps
        /// both, and uses AcceptableValues to check the values it is given.
        /// </summary>
        public ConfigDescription(string description, params object[] tags) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string value) => BoxedValue = Parse(value, SettingType);

        // Reads text as the setting's type: "5", "true", "6.3", an enum name.
        internal static object Parse(string text, Type type)
        {
            text = text?.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile?.RaiseSettingChanged(this);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => value;
            set => Value = value is T t ? t : value is string s ? (T)Parse(s, typeof(T))
                : typeof(T).IsEnum ? (T)Enum.ToObject(typeof(T), value) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    // Kept in memory; the host writes no file.
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// saveOnInit is ignored and no file is ever read; BepInEx loads the file at this path when
        /// it exists, and otherwise writes it when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        { ConfigFilePath = configPath; OwnerMetadata = ownerMetadata; }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);

        /// <summary>
        /// Any T is accepted here; BepInEx throws ArgumentException for a setting type its TOML
        /// converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(definition, out var existing))
            {
                if (existing is ConfigEntry<T> typed) return typed;
                throw new ArgumentException($"Setting {definition} is already bound as {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            return entry;
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(key, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        internal void RaiseSettingChanged(ConfigEntryBase entry) => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        // Loads every *.dll in folder (assemblies already loaded are reused; the game's own assembly, which
        // carries the R2API modules, always counts), finds [BepInPlugin] classes, orders them by their
        // dependencies and starts each one on its own GameObject. Returns the plug-ins started by this call.
        public static List<PluginInfo> LoadFrom(string folder)
        {
            GameHost.GameAssets.EnsureRegistered();
            folder = Path.GetFullPath(folder);
            Paths.PluginPath = folder;
            var found = new Dictionary<string, PluginInfo>();
            var host = typeof(Chainloader).Assembly;
            Collect(host, null, found);
            foreach (var path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly asm;
                try
                {
                    var name = AssemblyName.GetAssemblyName(path);
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(path);
                }
                catch (Exception e) when (e is BadImageFormatException || e is FileLoadException) { continue; }
                Collect(asm, path, found);
            }

            var order = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (order.Contains(p) || !visiting.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(p);
            }
            foreach (var p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)) Visit(p);

            var started = new List<PluginInfo>();
            foreach (var p in order)
            {
                if (PluginInfos.ContainsKey(p.Metadata.GUID)) continue;
                var missing = p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{p}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{p}]");
                PluginInfos[p.Metadata.GUID] = p;
                try
                {
                    // BepInEx adds every plug-in as a component of one shared manager GameObject,
                    // not a GameObject of its own per plug-in as here.
                    var go = new GameObject(p.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    p.Instance = (BaseUnityPlugin)go.AddComponent(p.PluginType);
                    Plugins.Add(p.Instance);
                    started.Add(p);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(p.Metadata.GUID);
                    Log.LogError($"Error loading [{p}]: {e}");
                }
            }
            Log.LogMessage($"Chainloader startup complete: {started.Count} plug-in(s) started");
            return started;
        }

        private static void Collect(Assembly asm, string path, Dictionary<string, PluginInfo> found)
        {
            Type[] all;
            try { all = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in all)
            {
                if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || found.ContainsKey(meta.GUID)) continue;
                var info = new PluginInfo
                {
                    Metadata = meta, TypeName = t.FullName, PluginType = t, Location = path ?? asm.Location,
                    Dependencies = t.GetCustomAttributes<BepInDependency>().ToArray()
                };
                found[meta.GUID] = info;
            }
        }
    }
}

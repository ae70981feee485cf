// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin (Config, Logger, Info),
// log sources writing to the console, and the chainloader that loads a plugin dll.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>
    /// In BepInEx the config folder comes from the root path set when the loader starts; here it
    /// follows the current working folder.
    /// </summary>
    public static class Paths
    {
        /// <summary>BepInEx/config below the current folder.</summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Set by the chainloader just before it adds the plugin, read by the constructor.</summary>
        [ThreadStatic] internal static PluginInfo Loading;

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Loading ?? new PluginInfo { Metadata = metadata };
            Info.Instance = this;
            Logger = new Logging.ManualLogSource(metadata.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        public Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads the dll (or takes it where the host already loaded it), finds its [BepInPlugin]
        /// class and adds it to a new GameObject, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(string dllPath)
        {
            dllPath = Path.GetFullPath(dllPath);
            AssemblyName wanted = AssemblyName.GetAssemblyName(dllPath);
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == wanted.Name)
                                ?? Assembly.LoadFrom(dllPath);
            // No dependency or process checks are made; the BepInEx chainloader sorts plugins by
            // their BepInDependency attributes and skips those with a missing hard dependency
            // before adding any.
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            BaseUnityPlugin.Loading = new PluginInfo { Metadata = metadata, Location = dllPath };
            try
            {
                GameObject manager = new GameObject(metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(manager);
                return (BaseUnityPlugin)manager.AddComponent(type);
            }
            finally
            {
                BaseUnityPlugin.Loading = null;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

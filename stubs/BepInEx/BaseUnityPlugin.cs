// Stand-in for BepInEx (not BepInEx's code): the plugin base class, the plugin attribute,
// the plugin record and the paths, written from the mod's callers.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plugin class: its GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    /// <summary>What the chainloader knows about one loaded plugin.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "(no metadata)" : $"{Metadata.Name} {Metadata.Version}";
    }

    /// <summary>Folders BepInEx uses. The host sets ConfigPath to its run folder's BepInEx/config.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    /// <summary>
    /// Base of every plugin: a component with its own config file "&lt;ConfigPath&gt;/&lt;GUID&gt;.cfg"
    /// and a log source named after the plugin.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

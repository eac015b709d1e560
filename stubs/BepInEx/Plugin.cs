// Stand-in for BepInEx (BepInEx.dll): plugin attributes, BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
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
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";

        internal static PluginInfo Of(Type type) => new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)),
            Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency)),
            Location = type.Assembly.Location
        };
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ManualLogSource _logger;
        private ConfigFile _config;

        // The Chainloader registers the info under the plugin's GUID before it adds the component.
        public PluginInfo Info => _info ??= Chainloader.PluginInfos[PluginInfo.Of(GetType()).Metadata.GUID];
        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), Info.Metadata);
    }

    public static class Paths
    {
        /// <summary>
        /// This path is built from the current working directory. BepInEx roots its config folder
        /// at its own install folder inside the game folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

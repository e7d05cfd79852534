// Small working replacement of the BepInEx members the plugin calls: the plugin base class and its
// attributes, paths and the chain loader's plugin list. Not BepInEx itself.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>A plugin's base: on construction (as the chain loader creates it) it reads its
    /// BepInPlugin attribute, registers its PluginInfo in Chainloader.PluginInfos and opens its
    /// config file at &lt;Paths.ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
            Info = new PluginInfo(meta, this);
            Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; }
    }

    /// <summary>BepInEx's folders, under a root the host chooses with <see cref="SetStandInRoot"/>.</summary>
    public static partial class Paths
    {
        static Paths() => SetStandInRoot(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        public static string ConfigPath { get; private set; }

        /// <summary>Stand-in control surface (not BepInEx API): sets the BepInEx root folder; the
        /// config folder is &lt;root&gt;/config.</summary>
        public static void SetStandInRoot(string root) => ConfigPath = Path.Combine(Path.GetFullPath(root), "config");
    }

    public partial class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance) { Metadata = metadata; Instance = instance; }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loaded plugins by GUID; each plugin adds itself when it is constructed.</summary>
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

// Small working replacement of the BepInEx members the plugin calls: the plugin base class and its
// attributes, paths, the chain loader's plugin list and logging. Not BepInEx itself.
using System;

namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }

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
    public static partial class Paths { }
    public partial class PluginInfo { }
}
namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public abstract partial class ConfigEntryBase { }
    public partial class ConfigEntry<T> : ConfigEntryBase { }
    public partial class ConfigDescription { }
    public abstract partial class AcceptableValueBase { }
    public partial class AcceptableValueRange<T> : AcceptableValueBase { }
    public partial struct KeyboardShortcut { }
}
namespace BepInEx.Bootstrap { public static partial class Chainloader { } }
namespace BepInEx.Logging
{
    public partial class ManualLogSource { }
    public static partial class Logger { }
}

/*
 * Exposes a plugin's id, display name, version and BepInEx plugin instance.
 */
using System;
using BepInEx;

namespace Belriro.Common.Abstractions;

public interface IPluginInfo
{
    string PluginId { get; }
    string DisplayName { get; }
    string Version { get; }
    BaseUnityPlugin Instance { get; }
}

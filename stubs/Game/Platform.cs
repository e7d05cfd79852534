// Stand-in for the game's platform layer (Splatform) and settings GUI (Valheim.SettingsGui): the
// plugin imports both namespaces and uses nothing from them. Not the game.
namespace Splatform { internal static class PlatformNamespace { } }
namespace Valheim.SettingsGui { internal static class SettingsGuiNamespace { } }

// Stand-in for the game's platform layer (Splatform) and settings GUI (Valheim.SettingsGui): the
// plugin imports both namespaces and uses the gamepad glyph choice from the settings. Not the game.
namespace Splatform { internal static class PlatformNamespace { } }
namespace Valheim.SettingsGui
{
    public enum GamepadGlyphs { Auto, Xbox, PS5, Switch2 }
}

// Stand-in for the game's utility layer (global namespace): Utils, the stable string hash, the input
// layer ZInput, Localization, the local platform user and saved profiles. Not the game.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

public partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }

    /// <summary>Keeps a UI rect inside the screen; the stand-in has no layout, so only the anchored position is clamped.</summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
        if (transform == null) return;
        var p = transform.anchoredPosition;
        transform.anchoredPosition = new Vector2(Mathf.Clamp(p.x, 0, Screen.width), Mathf.Clamp(p.y, 0, Screen.height));
    }
}

public static partial class StringExtensionMethods
{
    /// <summary>The game's hash for ZDO keys, RPC names and prefab names: the same on every machine and run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381, num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public enum GamepadType { Generic, Xbox, PS4, PS5, Switch, Switch2, Switch2Generic, SteamDeck }

/// <summary>The game's input layer: named buttons read the engine's key state (gamepad buttons read
/// KeyCode.JoystickButtonN as the Unity stand-in's gamepad does; stick directions read its left stick).</summary>
public partial class ZInput
{
    private static ZInput s_instance;
    public static ZInput instance => s_instance ??= new ZInput();
    public static Valheim.SettingsGui.GamepadGlyphs CurrentGlyph = Valheim.SettingsGui.GamepadGlyphs.Auto;
    public static GamepadType ConnectedGamepadType = GamepadType.Xbox;

    private static KeyCode Joy(int n) => (KeyCode)((int)KeyCode.JoystickButton0 + n);
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Use"] = KeyCode.E, ["AltPlace"] = KeyCode.LeftShift, ["Sit"] = KeyCode.X, ["Chat"] = KeyCode.Return,
        ["Inventory"] = KeyCode.Tab, ["Map"] = KeyCode.M,
        ["JoyUse"] = Joy(0), ["JoyButtonA"] = Joy(0), ["JoyButtonB"] = Joy(1), ["JoyRadialClose"] = Joy(1),
        ["JoyButtonX"] = Joy(2), ["JoyButtonY"] = Joy(3), ["JoyInventory"] = Joy(3),
        ["JoyLBumper"] = Joy(4), ["JoyTabLeft"] = Joy(4), ["JoyRBumper"] = Joy(5), ["JoyTabRight"] = Joy(5),
        ["JoyBack"] = Joy(6), ["JoyMenu"] = Joy(7), ["JoyLStick"] = Joy(8), ["JoyRStick"] = Joy(9),
        ["JoyLTrigger"] = Joy(10), ["JoyAltKeys"] = Joy(10), ["JoyAltPlace"] = Joy(10), ["JoyRTrigger"] = Joy(11),
        ["JoyDPadUp"] = Joy(12), ["JoyDPadDown"] = Joy(13), ["JoyDPadLeft"] = Joy(14), ["JoyDPadRight"] = Joy(15),
    };
    private static readonly Dictionary<string, int> s_reset = new Dictionary<string, int>();
    private static Vector2 s_prevStick, s_stick;

    static ZInput() { StandInEngine.FrameStarted += () => { s_prevStick = s_stick; s_stick = Stick(true); }; }

    private static Vector2 Stick(bool left) => Gamepad.current == null ? Vector2.zero : (left ? Gamepad.current.leftStick : Gamepad.current.rightStick).ReadValue();
    private static bool IsReset(string name) => s_reset.TryGetValue(name, out int f) && f == Time.frameCount;
    private static bool StickDir(string name, Vector2 v) => name switch
    {
        "JoyLStickUp" => v.y > 0.5f, "JoyLStickDown" => v.y < -0.5f, "JoyLStickLeft" => v.x < -0.5f, "JoyLStickRight" => v.x > 0.5f, _ => false
    };

    public static bool GetButton(string name) =>
        !IsReset(name) && (m_buttons.TryGetValue(name, out var k) ? Input.GetKey(k) : StickDir(name, s_stick));
    public static bool GetButtonDown(string name) =>
        !IsReset(name) && (m_buttons.TryGetValue(name, out var k) ? Input.GetKeyDown(k) : StickDir(name, s_stick) && !StickDir(name, s_prevStick));
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static void ResetButtonStatus(string name) => s_reset[name] = Time.frameCount;
    public static bool IsGamepadActive() => Gamepad.current != null;
    public static float GetJoyLeftStickX(bool smooth = false) => Stick(true).x;
    /// <summary>In the game's convention: up is negative.</summary>
    public static float GetJoyLeftStickY(bool smooth = false) => -Stick(true).y;
    public static Vector2 GetJoyRightStick(bool smooth = false) => Stick(false);

    /// <summary>The key a keyboard button is bound to ("E"); gamepad buttons show as glyphs, not text, so they have none.</summary>
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false) =>
        m_buttons.TryGetValue(name, out var k) && !name.StartsWith("Joy") ? k.ToString() : emptyStringOnMissing ? "" : name;
}

public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $token by its word; $KEY_x by the key bound to button x; unknown tokens stay.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m =>
        {
            var id = m.Groups[1].Value;
            if (m_translations.TryGetValue(id, out var word)) return word;
            if (id.StartsWith("KEY_"))
            {
                var bound = ZInput.instance.GetBoundKeyString(id.Substring(4), true);
                if (bound.Length > 0) return bound;
            }
            return m.Value;
        });
    }

    /// <summary>Localizes the text, then puts the localized words in place of $1, $2, ...</summary>
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

public partial class UserInfo
{
    public string UserId = "";
    /// <summary>The platform user running this game; the host may set its id (e.g. to an admin-listed one).</summary>
    public static UserInfo s_localUser = new UserInfo { UserId = "Steam_0" };
    public static UserInfo GetLocalUser() => s_localUser;
}

public partial class PlayerProfile
{
    public string m_playerName = "";
    public long m_playerID;
    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}

/// <summary>The profiles saved on this machine: every profile the game has been given (Game.SetProfile).</summary>
public static partial class SaveSystem
{
    public static readonly List<PlayerProfile> s_profiles = new List<PlayerProfile>();
    public static List<PlayerProfile> GetAllPlayerProfiles() => new List<PlayerProfile>(s_profiles);
}

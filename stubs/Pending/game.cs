// Pending members for the game stand-in: Unity members (owned by the unity helper) that the game
// stand-in calls, declared here with Unity's documented shapes so the game's branch builds on its own.
// The lead deletes each one the unity stand-in also declares. Stand-in code, not Unity.
namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
    }
}

namespace UnityEngine.UI
{
    public partial class InputField
    {
        private string _pendingText = "";
        public string text { get => _pendingText; set => _pendingText = value ?? ""; }
    }
}

namespace TMPro
{
    public partial class TMP_Text
    {
        private string _pendingText = "";
        public string text { get => _pendingText; set => _pendingText = value ?? ""; }
    }
}

namespace UnityEngine.InputSystem
{
    public partial class Gamepad
    {
        /// <summary>The connected gamepad (the unity stand-in: while StandInEngine.GamepadConnected).</summary>
        public static Gamepad current => null;
        public Controls.StickControl leftStick { get; } = new Controls.StickControl();
        public Controls.StickControl rightStick { get; } = new Controls.StickControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class StickControl
    {
        public Vector2 ReadValue() => Vector2.zero;
    }
}

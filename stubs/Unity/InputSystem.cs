// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the current keyboard and
// gamepad, whose buttons read the stand-in's key state (UnityEngine.Input). The gamepad exists
// while StandInEngine.GamepadConnected is set; its buttons read KeyCode.JoystickButtonN (South 0,
// East 1, West 2, North 3, shoulders 4/5, stick buttons 8/9, triggers 10/11, d-pad up/down/left/
// right 12..15); its sticks read StandInEngine.GamepadLeftStick/GamepadRightStick. Not the real package.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public partial class InputDevice { }

    public partial class Keyboard : InputDevice
    {
        private static readonly Keyboard _current = new Keyboard();
        /// <summary>
        /// Never null in this stub, unlike the Input System, where Keyboard.current is null while
        /// no keyboard is present.
        /// </summary>
        public static Keyboard current => _current;
        public ButtonControl escapeKey { get; } = new ButtonControl(KeyCode.Escape);
    }

    public partial class Gamepad : InputDevice
    {
        private static readonly Gamepad _current = new Gamepad();
        /// <summary>The connected gamepad, or null while StandInEngine.GamepadConnected is false.</summary>
        public static Gamepad current => StandInEngine.GamepadConnected ? _current : null;
        public ButtonControl buttonSouth { get; } = new ButtonControl(KeyCode.JoystickButton0);
        public ButtonControl buttonEast { get; } = new ButtonControl(KeyCode.JoystickButton1);
        public ButtonControl buttonWest { get; } = new ButtonControl(KeyCode.JoystickButton2);
        public ButtonControl buttonNorth { get; } = new ButtonControl(KeyCode.JoystickButton3);
        public ButtonControl leftShoulder { get; } = new ButtonControl(KeyCode.JoystickButton4);
        public ButtonControl rightShoulder { get; } = new ButtonControl(KeyCode.JoystickButton5);
        public ButtonControl leftStickButton { get; } = new ButtonControl(KeyCode.JoystickButton8);
        public ButtonControl rightStickButton { get; } = new ButtonControl(KeyCode.JoystickButton9);
        public ButtonControl leftTrigger { get; } = new ButtonControl(KeyCode.JoystickButton10);
        public ButtonControl rightTrigger { get; } = new ButtonControl(KeyCode.JoystickButton11);
        public DpadControl dpad { get; } = new DpadControl();
        public StickControl leftStick { get; } = new StickControl(true);
        public StickControl rightStick { get; } = new StickControl(false);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl
    {
        private readonly KeyCode _key;
        internal ButtonControl(KeyCode key) { _key = key; }
        public bool isPressed => Input.GetKey(_key);
        public bool wasPressedThisFrame => Input.GetKeyDown(_key);
        /// <summary>
        /// Gives only 0 or 1 in this stub, while in the Input System an analog button such as a
        /// trigger reads any value from 0 to 1.
        /// </summary>
        public float ReadValue() => isPressed ? 1f : 0f;
    }

    public partial class DpadControl
    {
        public ButtonControl up { get; } = new ButtonControl(KeyCode.JoystickButton12);
        public ButtonControl down { get; } = new ButtonControl(KeyCode.JoystickButton13);
        public ButtonControl left { get; } = new ButtonControl(KeyCode.JoystickButton14);
        public ButtonControl right { get; } = new ButtonControl(KeyCode.JoystickButton15);
    }

    public partial class StickControl
    {
        private readonly bool _left;
        internal StickControl(bool left) { _left = left; }
        /// <summary>
        /// The value is returned as set, with no deadzone applied, unlike the Input System's
        /// gamepad sticks, which apply a stick deadzone by default.
        /// </summary>
        public Vector2 ReadValue() => _left ? StandInEngine.GamepadLeftStick : StandInEngine.GamepadRightStick;
    }
}

// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the current keyboard and
// gamepad with their buttons' pressed state. Not the real package.
namespace UnityEngine.InputSystem
{
    public partial class InputDevice { }
    public partial class Keyboard : InputDevice { }
    public partial class Gamepad : InputDevice { }
}
namespace UnityEngine.InputSystem.Controls
{
    public partial class ButtonControl { }
}

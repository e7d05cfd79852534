// Stand-in for the Unity engine's rendering types: textures keep their pixels; materials, shaders,
// cameras, lights and compute buffers hold their values and draw nothing. Not the real engine.
namespace UnityEngine
{
    public partial class Texture : Object { }
    public partial class Texture2D : Texture { }
    public partial class RenderTexture : Texture { }
    public partial class Sprite : Object { }
    public partial class ComputeBuffer { }
    public static partial class Graphics { }
    public partial class Camera : Behaviour { }
    public partial class Light : Behaviour { }
    public partial class Canvas : Behaviour { }
    public partial class CanvasGroup : Component { }
}

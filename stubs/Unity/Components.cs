// Stand-in for the Unity engine's built-in components that the plugin and the game stand-in touch
// (renderers, colliders). Inert: they hold their state, nothing is drawn or simulated.
namespace UnityEngine
{
    public class Mesh : Object { }
    public class MeshFilter : Component { public Mesh mesh; public Mesh sharedMesh; }
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material;
        public Material sharedMaterial;
        public Material[] materials = new Material[0];
        public Material[] sharedMaterials = new Material[0];
    }
    public class MeshRenderer : Renderer { }
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }
    public class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public class BoxCollider : Collider { public Vector3 size = Vector3.one; public Vector3 center; }
    public class CapsuleCollider : Collider { public float radius = 0.5f; public float height = 2f; }
    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; }
        public Shader shader;
        public Color color = Color.white;
    }
    public class Shader : Object { }
}

// Stand-in for the Unity engine's built-in components that the plugin and the game stand-in touch
// (renderers, colliders). Inert: they hold their state, nothing is drawn or simulated.
namespace UnityEngine
{
    public partial class Mesh : Object { }
    public partial class MeshFilter : Component { public Mesh mesh; public Mesh sharedMesh; }

    /// <summary>Reading material(s) first replaces the shared materials by per-renderer copies, as Unity does.</summary>
    public partial class Renderer : Component
    {
        public bool enabled = true;
        [SerializeField] private Material[] _materials = new Material[0];
        private bool _instanced;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = (Material[])value.Clone(); _instanced = false; } }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; _instanced = true; } }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; _instanced = true; } }
        private void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            for (int i = 0; i < _materials.Length; i++)
                if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
        }
    }
    public partial class MeshRenderer : Renderer { }
    public partial class Collider : Component
    {
        public bool enabled = true;
    }
    public partial class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public partial class BoxCollider : Collider { public Vector3 size = Vector3.one; public Vector3 center; }
    public partial class CapsuleCollider : Collider { public float radius = 0.5f; public float height = 2f; }
}

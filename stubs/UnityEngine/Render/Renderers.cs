// Stand-in for UnityEngine's renderer components (Renderer, MeshRenderer, SkinnedMeshRenderer, TrailRenderer, LineRenderer, ParticleSystemRenderer, LODGroup, Cloth),
// written from the mod's calls. They keep their settings and materials; bounds are the mesh's bounds in world space; nothing draws.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private System.Collections.Generic.Dictionary<int, MaterialPropertyBlock> _blocks = new System.Collections.Generic.Dictionary<int, MaterialPropertyBlock>();

        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        public Bounds bounds
        {
            get
            {
                var mesh = this is SkinnedMeshRenderer skinned ? skinned.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                var t = transform;
                if (t == null) return default;
                if (mesh == null) return new Bounds(t.position, Vector3.zero);
                var m = t.localToWorldMatrix;
                Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
                var b = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                return b;
            }
        }

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { var m = _materials.Length == 0 ? new Material[1] : (Material[])_materials.Clone(); m[0] = value; _materials = m; } }
        /// <summary>
        /// Unlike Unity, where reading materials or material gives this renderer its own copies of
        /// the materials, these return the shared materials.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }

        internal override Component CloneForInstantiate()
        {
            var c = (Renderer)base.CloneForInstantiate();
            c._blocks = new System.Collections.Generic.Dictionary<int, MaterialPropertyBlock>(_blocks);
            return c;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _blocks[materialIndex] = copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => dest.CopyFrom(_blocks.TryGetValue(materialIndex, out var b) ? b : null);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        /// <summary>
        /// The shared mesh's vertices, normals and triangles are copied as they are, so the bone
        /// pose and useScale are ignored here; Unity bakes the current skinned pose.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
            mesh.normals = (Vector3[])sharedMesh.normals.Clone();
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time;
        public float minVertexDistance;
        public float widthMultiplier;
        public AnimationCurve widthCurve;
        public Gradient colorGradient;
        public bool emitting = true;
    }

    public class LineRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class LODGroup : Component { }

    public class Cloth : Component { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { OpenGLES2 = 8, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D11 = 2, Direct3D12 = 18, Null = 4, Vulkan = 21 }
}

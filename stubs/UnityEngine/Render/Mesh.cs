// Stand-in for UnityEngine's Mesh, MeshFilter and CombineInstance, written from the mod's calls. Meshes keep plain arrays; nothing draws.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private List<int[]> _subMeshes = new List<int[]> { new int[0] };

        /// <summary>
        /// These arrays are handed out and stored as they are. In Unity, reading a mesh's vertices
        /// gives a fresh copy each time.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        internal Vector4[] tangents = new Vector4[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public IndexFormat indexFormat;
        public bool isReadable = true;

        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var s in _subMeshes) all.AddRange(s); return all.ToArray(); }
            set { _subMeshes = new List<int[]> { value ?? new int[0] }; }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value); }
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(vertices); }
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetTangents(List<Vector4> t) => tangents = t.ToArray();
        /// <summary>
        /// UVs for any channel but 0 are dropped, while Unity stores them per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Clone();
        public void SetTriangles(int[] t, int submesh) { if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1; _subMeshes[submesh] = (int[])t.Clone(); }
        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>
        /// Every normal is set to zero rather than computed from the triangles as Unity does.
        /// </summary>
        public void RecalculateNormals() { normals = new Vector3[vertices.Length]; }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear()
        {
            vertices = new Vector3[0]; normals = new Vector3[0]; tangents = new Vector4[0]; uv = new Vector2[0];
            _subMeshes = new List<int[]> { new int[0] };
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var subs = new List<int[]>();
            var merged = new List<int>();
            foreach (var c in combine)
            {
                if (c.mesh == null) continue;
                int start = verts.Count;
                foreach (var v in c.mesh.vertices) verts.Add(useMatrices ? c.transform.MultiplyPoint3x4(v) : v);
                var tris = c.mesh.GetTriangles(c.subMeshIndex);
                var shifted = new int[tris.Length];
                for (int i = 0; i < tris.Length; i++) shifted[i] = tris[i] + start;
                if (mergeSubMeshes) merged.AddRange(shifted); else subs.Add(shifted);
            }
            // Only vertices and indices are combined. Normals, tangents and uv keep their previous
            // arrays, which Unity would build from the source meshes.
            vertices = verts.ToArray();
            _subMeshes = mergeSubMeshes ? new List<int[]> { merged.ToArray() } : (subs.Count > 0 ? subs : new List<int[]> { new int[0] });
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        internal int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

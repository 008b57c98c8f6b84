using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ClanWars.Relics
{
    /// <summary>
    /// Keeps relic meshes fitted to the wearer. Off the chain it refits a few frames after the chest item changes.
    /// On the chain it rebakes every follower each frame and places the pendant on the cord.
    /// </summary>
    public class NecklaceFit : MonoBehaviour
    {
        private static readonly FieldInfo ChestHashF = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");

        public VisEquipment Vis;
        public bool OnChain;

        /// <summary>
        /// Starts at int.MinValue so the first chest hash read, including 0 when the field is
        /// missing, differs and triggers a fit.
        /// </summary>
        private int _fittedFor = int.MinValue;
        private int _wait;

        private readonly List<Mesh> _owned = new List<Mesh>();
        private readonly List<Follower> _followers = new List<Follower>();
        private readonly List<Vector3> _verts = new List<Vector3>();

        // The pendant follows the cord vertices of one source renderer.
        private SkinnedMeshRenderer _pendantSource;
        private int[] _cordVerts;
        private Transform _pendant;
        private Vector3 _pendantTop;
        private float _tilt;

        private class Follower
        {
            public SkinnedMeshRenderer Source;
            public Mesh Mesh;
            public Transform Copy;
            public List<int[]> Triangles;
            public bool UseScale;
        }

        /// <summary>
        /// Meshes that are destroyed together with this component.
        /// </summary>
        public void Own(Mesh mesh)
        {
            _owned.Add(mesh);
        }

        /// <summary>
        /// While on the chain, the source is rebaked into the mesh each frame and the copy is kept at the source's transform.
        /// </summary>
        public void Follow(SkinnedMeshRenderer source, Mesh mesh, Transform copy, List<int[]> triangles, bool useScale)
        {
            _followers.Add(new Follower { Source = source, Mesh = mesh, Copy = copy, Triangles = triangles, UseScale = useScale });
        }

        /// <summary>
        /// Sets the pendant that hangs from the given cord vertices of the source renderer.
        /// </summary>
        public void HangFrom(SkinnedMeshRenderer source, int[] cordVerts, Transform pendant, Vector3 top, float tilt)
        {
            _pendantSource = source;
            _cordVerts = cordVerts;
            _pendant = pendant;
            _pendantTop = top;
            _tilt = tilt;
        }

        /// <summary>
        /// Rebakes each follower, restores its triangles and moves its copy to the source.
        /// </summary>
        private void FollowChain()
        {
            foreach (var f in _followers)
            {
                // Any part may have been destroyed with its object; such followers are skipped and
                // stay in the list.
                if (f.Source == null || f.Copy == null || f.Mesh == null) continue;
                // BakeMesh rewrites the mesh from the skinned source, so the stored triangles are
                // put back per submesh afterwards.
                f.Source.BakeMesh(f.Mesh, f.UseScale);
                // Bounded by both counts so a triangle list longer than the baked submeshes is
                // ignored.
                for (var i = 0; i < f.Triangles.Count && i < f.Mesh.subMeshCount; i++) f.Mesh.SetTriangles(f.Triangles[i], i);
                f.Copy.SetPositionAndRotation(f.Source.transform.position, f.Source.transform.rotation);
                // After the rebake, so the pendant lines up with this frame's chain rather than last frame's.
                if (f.Source == _pendantSource) MovePendant(f);
            }
        }

        /// <summary>Places the pendant at the cord's end, in the wearer's frame, and turns it to hang.</summary>
        private void MovePendant(Follower f)
        {
            if (_pendant == null || _cordVerts == null) return;
            var root = Vis.transform;

            f.Mesh.GetVertices(_verts);
            // Out-of-range cord indices map to a point at float.MaxValue height; CordEnd can
            // return false, and the pendant then keeps last frame's place.
            if (!RelicModels.CordEnd(i => i < _verts.Count ? root.InverseTransformPoint(f.Copy.TransformPoint(_verts[i])) : new Vector3(0f, float.MaxValue, 0f), _cordVerts, out var end))
                return;

            var facing = RelicModels.HangingFacing(root, _tilt);
            _pendant.rotation = facing;
            // Subtracts the rotated top offset so the pendant's top, not its pivot, sits at the
            // loop point on the cord.
            _pendant.position = root.TransformPoint(end + RelicModels.LoopOnCord) - facing * _pendantTop;
        }

        private void OnDestroy()
        {
            foreach (var m in _owned)
                if (m != null) Object.Destroy(m);
            _owned.Clear();
        }

        private void LateUpdate()
        {
            if (Vis == null) return;
            if (OnChain)
            {
                FollowChain();
                return;
            }
            // Without the field every frame reads 0, so only the first fit happens.
            var now = ChestHashF != null ? (int)ChestHashF.GetValue(Vis) : 0;
            // Returning here leaves _wait as is, so a later change may refit after fewer frames.
            if (now == _fittedFor) return;
            // Wait a few frames before refitting to the new chest item.
            if (++_wait < 3) return;
            _wait = 0;

            // Recorded before Fit, so a Fit that throws is not retried every frame for the same
            // hash.
            _fittedFor = now;
            RelicModels.Fit(Vis, transform);
        }
    }
}

/*
 * Finds a force field mesh and material by searching a fixed list of trader camp locations, and
 * caches the result for the session. Get loads each camp's prefab and looks at its mesh renderers.
 * It takes the first renderer whose renderer, material or shader name mentions a force field. It
 * records the mesh's size and shape and keeps that prefab loaded. After one full search, whether
 * it succeeded or not, later calls return the cached answer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ClanWars.I18n;

namespace ClanWars.Util
{
    // The force field mesh and material of a trader's camp, read once from the first camp prefab
    // that has one.
    public static class TraderField
    {
        public struct Field
        {
            public Mesh Mesh;
            public Material Material;
            // The mesh's horizontal extent, and whether it is a dome (flatter than it is wide)
            // rather than a full sphere.
            public float Extent;
            public bool Half;
        }

        private static bool _searched;
        private static Field _found;

        public static bool Get(out Field field)
        {
            field = _found;
            // Once the search has run, the cached Field is the answer, and a null mesh means
            // nothing was found.
            if (_searched) return _found.Mesh != null;
            var zs = ZoneSystem.instance;
            // This path does not mark the search as done, so a call made before the zone system
            // has its locations tries again later.
            if (zs?.m_locations == null || zs.m_locations.Count == 0) return false;
            // Camps are tried in this order, and the first one with a matching renderer wins.
            foreach (string name in new[] { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" })
            {
                var loc = zs.m_locations.Find(l => l != null && l.m_prefabName == name);
                if (loc == null) continue;
                // Every Load is paired with the Release in the finally block. The release is
                // skipped only when the mesh and material were kept, because _found still refers
                // to them.
                loc.m_prefab.Load();
                bool kept = false;
                try
                {
                    var root = loc.m_prefab.Asset;
                    if (root == null) continue;
                    foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        var mat = r.sharedMaterial;
                        var mf = r.GetComponent<MeshFilter>();
                        if (mat == null || mf == null || mf.sharedMesh == null) continue;

                        string tag = (r.name + " " + mat.name + " " + (mat.shader != null ? mat.shader.name : "")).ToLowerInvariant();
                        if (!(tag.Contains("forcefield") || tag.Contains("force_field") || tag.Contains("force field"))) continue;

                        var bounds = mf.sharedMesh.bounds; // the mesh's own, in its object space
                        _found.Mesh = mf.sharedMesh;
                        _found.Material = mat;
                        _found.Extent = Mathf.Max(bounds.extents.x, bounds.extents.z);
                        // For example, x and z extents of 5 give an Extent of 5. A y extent of 3
                        // is below 3.75, so the mesh counts as a dome, while a y extent of 5
                        // counts as a full sphere.
                        _found.Half = bounds.extents.y < _found.Extent * 0.75f;
                        Log.Info(LocalizationRuntime.Diagnostic(_found.Half ? "diagnostic.trader_field.dome" : "diagnostic.trader_field.ball", new Dictionary<string, string>
                        {
                            {"prefab", name},
                            {"renderer", r.name},
                            {"material", mat.name},
                            {"shader", mat.shader != null ? mat.shader.name : "?"}
                        }));
                        _searched = true;
                        field = _found;
                        kept = true;
                        return true;
                    }
                    continue;
                }
                catch (Exception e)
                {
                    Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.trader_field.read_failed", new Dictionary<string, string>
                    {
                        {"prefab", name},
                        {"detail", e.Message}
                    }));
                    continue;
                }
                finally
                {
                    // This runs on each continue and after a caught exception, so a skipped or
                    // failing camp is always released.
                    if (!kept) loc.m_prefab.Release();
                }
            }
            // The search is marked done even when it fails, so the scan and the warning happen
            // only once.
            _searched = true;
            Log.Warn(LocalizationRuntime.Diagnostic("diagnostic.trader_field.missing", null));
            return false;
        }
    }
}

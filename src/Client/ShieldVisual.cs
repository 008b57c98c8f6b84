/*
 * Builds a decorative shield dome from a prefab kept in an asset bundle that is embedded in the
 * assembly, and recolours the copies of that dome. TryRaise calls Load lazily on first use. The
 * static fields _attempted, _bundle and _prefab cache the outcome across calls. Shutdown clears
 * that state, so the next TryRaise loads the bundle again. Paint and MakePeaceful replace each
 * renderer's materials with fresh copies and append them to the caller's list, so whoever passed
 * the list can release them later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using ClanWars.Util;

namespace ClanWars.Client;

/// <summary>
/// The dark-blue shield dome from the embedded bundle, or the built-in dome if the bundle is missing.
/// </summary>
internal static class ShieldVisual
{
    /// <summary>
    /// Must match the manifest resource name exactly; if it does not, GetManifestResourceStream
    /// yields null and Load falls back.
    /// </summary>
    private const string ResourceName = "ClanWars.Shields.Windows.host_bluesphereshield";
    private const string PrefabName = "CW_DarkBlueSphereShield";

    /// <summary>
    /// Set before any loading work, so a failed load is not retried until Shutdown; later calls
    /// only report whether _prefab survived.
    /// </summary>
    private static bool _attempted;
    private static AssetBundle _bundle;
    private static GameObject _prefab;

    /// <summary>
    /// Most of these are multipliers on the material's existing values. PeacefulWhole is also
    /// written directly to _EffectFade, and PeacefulWhole * 0.25 = 0.1125 scales colour alpha.
    /// </summary>
    private const float PeacefulBody = 0.25f;
    private const float PeacefulRunes = 0.25f;
    private const float PeacefulRim = 0.30f;
    private const float PeacefulWhole = 0.45f;
    private const float PeacefulLight = 0.15f;

    /// <summary>
    /// Instantiates the dome at the centre, scaled to the radius, with its colliders removed
    /// and its shadows turned off.
    /// </summary>
    internal static bool TryRaise(string name, Vector3 centre, float baseY, float radius, out GameObject root)
    {
        root = null;
        // The radius and height checks run first, so bad input such as radius 0 or NaN returns
        // false without touching the bundle. Short-circuiting means Load runs only when they pass.
        if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f
            || float.IsNaN(baseY) || float.IsInfinity(baseY) || !Load() || _prefab == null)
            return false;
        try
        {
            root = UnityEngine.Object.Instantiate(_prefab);
            root.name = name;
            // The horizontal position comes from centre; centre.y is ignored and the height is
            // derived from baseY instead.
            root.transform.position = new Vector3(centre.x, ShieldGround.RootHeight(baseY), centre.z);
            float scale = ShieldGround.UniformScale(radius);
            root.transform.localScale = new Vector3(scale, scale, scale);

            // Destroy only takes effect at the end of the frame, so each collider is disabled
            // first to stop it acting until then. The true argument also reaches inactive
            // children.
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            return true;
        }
        catch (Exception e)
        {
            // A half-built instance is removed, so a false result always comes with a null root.
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            Log.Warn($"Dark-blue shield instantiation failed; keeping the built-in dome: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Recolours the dome in a pale neutral look with a dimmer light, for a claim that has
    /// neither a clan nor a colour.
    /// </summary>
    internal static void MakePeaceful(GameObject root, List<Material> made)
    {
        if (root == null || made is null) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // Each non-null slot gets a new Material cloned from the original, so the prefab's
            // shared materials stay untouched. Null slots stay null in the new array.
            var materials = renderer.sharedMaterials;
            var painted = new Material[materials.Length];
            for (int slot = 0; slot < materials.Length; slot++)
            {
                var original = materials[slot];
                if (original == null) continue;
                var material = new Material(original) { name = original.name + "_Peaceful" };
                TintPeaceful(material);
                painted[slot] = material;
                made.Add(material);
            }
            renderer.sharedMaterials = painted;
        }
        foreach (var light in root.GetComponentsInChildren<Light>(true))
        {
            // Intensity is multiplied rather than set, so calling this twice on one dome compounds
            // the factor: 0.15 * 0.15 = 0.0225.
            light.color = new Color(0.9f, 0.95f, 1f);
            light.intensity *= PeacefulLight;
        }
    }

    /// <summary>
    /// Every helper checks HasProperty, so a shader that lacks a property simply skips it. _Color
    /// and _TintColor first keep their old alpha and then have it scaled; for example, an alpha of
    /// 0.8 becomes 0.8 * 0.1125 = 0.09.
    /// </summary>
    private static void TintPeaceful(Material material)
    {
        Set(material, "_BodyColor", new Color(0.78f, 0.84f, 0.90f, 1f));
        Set(material, "_RimColor", new Color(0.93f, 0.96f, 1f, 1f));
        Set(material, "_RuneColor", new Color(1f, 0.99f, 0.92f, 1f));
        SetRgbKeepingAlpha(material, "_Color", new Color(0.9f, 0.94f, 0.98f));
        SetRgbKeepingAlpha(material, "_TintColor", new Color(0.9f, 0.94f, 0.98f));
        Set(material, "_EmissionColor", new Color(0.09f, 0.1f, 0.11f, 1f));
        Scale(material, "_Opacity", PeacefulBody);
        Scale(material, "_CurrentStrength", PeacefulRunes);
        Scale(material, "_RuneOpacity", PeacefulRunes);
        Scale(material, "_RimStrength", PeacefulRim);
        if (material.HasProperty("_EffectFade")) material.SetFloat("_EffectFade", PeacefulWhole);
        ScaleAlpha(material, "_Color", PeacefulWhole * 0.25f);
        ScaleAlpha(material, "_TintColor", PeacefulWhole * 0.25f);
    }

    /// <summary>
    /// Multiplies the current value, so repeated calls on the same material compound.
    /// </summary>
    private static void Scale(Material material, string property, float factor)
    {
        if (material.HasProperty(property)) material.SetFloat(property, material.GetFloat(property) * factor);
    }

    private static void ScaleAlpha(Material material, string property, float factor)
    {
        if (!material.HasProperty(property)) return;
        var c = material.GetColor(property);
        c.a *= factor;
        material.SetColor(property, c);
    }

    private static void Set(Material material, string property, Color colour)
    {
        if (material.HasProperty(property)) material.SetColor(property, colour);
    }

    private static void SetRgbKeepingAlpha(Material material, string property, Color colour)
    {
        if (!material.HasProperty(property)) return;
        // Only the RGB of the argument is used; its alpha is replaced by the material's current
        // alpha.
        colour.a = material.GetColor(property).a;
        material.SetColor(property, colour);
    }

    /// <summary>
    /// Recolours the dome in the given colour; rims, runes and lights take a brighter shade of it.
    /// </summary>
    internal static void Paint(GameObject root, Color colour, List<Material> made)
    {
        // Unlike MakePeaceful, this leaves emission, opacity, strength values and light intensity
        // as they were, and changes colours only.
        if (root == null || made is null) return;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            var painted = new Material[materials.Length];
            for (int slot = 0; slot < materials.Length; slot++)
            {
                var original = materials[slot];
                if (original == null) continue;
                var material = new Material(original) { name = original.name + "_Painted" };
                var brighter = Brighter(colour);
                Set(material, "_BodyColor", colour);
                Set(material, "_RimColor", brighter);
                Set(material, "_RuneColor", brighter);
                SetRgbKeepingAlpha(material, "_Color", colour);
                SetRgbKeepingAlpha(material, "_TintColor", colour);
                painted[slot] = material;
                made.Add(material);
            }
            renderer.sharedMaterials = painted;
        }
        foreach (var light in root.GetComponentsInChildren<Light>(true))
            light.color = Brighter(colour);
    }

    /// <summary>
    /// Moves each channel 45% of the way toward white and keeps alpha; for example, r = 0.2 gives
    /// 0.2 + 0.8 * 0.45 = 0.56.
    /// </summary>
    private static Color Brighter(Color colour)
    {
        return new Color(
            Mathf.Lerp(colour.r, 1f, 0.45f),
            Mathf.Lerp(colour.g, 1f, 0.45f),
            Mathf.Lerp(colour.b, 1f, 0.45f),
            colour.a);
    }

    /// <summary>Loaded once, from the bytes embedded in the assembly; the bundle is built for Windows only.</summary>
    private static bool Load()
    {
        if (_attempted) return _prefab != null;
        _attempted = true;
        // On other platforms this returns false once and logs once, because _attempted is already
        // set.
        if (Application.platform != RuntimePlatform.WindowsPlayer
            && Application.platform != RuntimePlatform.WindowsEditor)
        {
            Log.Info("Dark-blue shield art is not bundled for this platform; using the built-in dome.");
            return false;
        }
        try
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream is null) throw new InvalidOperationException("embedded Windows bundle is missing");
                // The byte array is indexed by int, so a longer stream cannot be held in one
                // array.
                if (stream.Length > int.MaxValue) throw new InvalidOperationException("embedded bundle is too large");
                var bytes = new byte[(int)stream.Length];
                // Stream.Read may return fewer bytes than asked for, so the loop keeps reading
                // until the array is full. A zero read means the stream ended before its stated
                // length.
                for (int offset = 0; offset < bytes.Length;)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) throw new EndOfStreamException("embedded bundle ended early");
                    offset += read;
                }
                _bundle = AssetBundle.LoadFromMemory(bytes);
            }
            // LoadFromMemory can yield null for bytes Unity cannot load; this check turns that
            // into the same fallback path.
            if (_bundle == null) throw new InvalidOperationException("Unity rejected the Windows bundle");
            _prefab = _bundle.LoadAsset<GameObject>(PrefabName);
            if (_prefab == null) throw new InvalidOperationException($"bundle has no {PrefabName} prefab");
            // Checks that a mesh, a material and a shader supported on this GPU exist, so a dome
            // that could not render is rejected up front.
            var mesh = _prefab.GetComponentInChildren<MeshFilter>(true);
            var renderer = _prefab.GetComponentInChildren<MeshRenderer>(true);
            if (mesh == null || mesh.sharedMesh == null || renderer == null || renderer.sharedMaterial == null
                || renderer.sharedMaterial.shader == null || !renderer.sharedMaterial.shader.isSupported)
                throw new InvalidOperationException("prefab mesh or shader is unavailable");
            // Triangle indices come in threes; for example, 960 indices log as 320 triangles.
            Log.Debug($"Dark-blue shield art loaded ({mesh.sharedMesh.triangles.Length / 3} triangles).");
            return true;
        }
        catch (Exception e)
        {
            // Unload(true) also frees any assets already loaded from the bundle. _attempted stays
            // true, so the fallback persists.
            _prefab = null;
            if (_bundle != null) _bundle.Unload(true);
            _bundle = null;
            Log.Warn($"Dark-blue shield bundle is unavailable; using the built-in dome: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Frees the bundle and its loaded assets, and clears _attempted so that a later TryRaise
    /// reloads from the embedded bytes.
    /// </summary>
    internal static void Shutdown()
    {
        _prefab = null;
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null;
        _attempted = false;
    }
}

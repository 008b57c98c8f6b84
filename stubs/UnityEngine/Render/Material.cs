// Stand-in for UnityEngine's Material, MaterialPropertyBlock and Shader, written from the mod's calls. Properties are kept in dictionaries by name; nothing draws.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();

        public bool isSupported = true;
        internal readonly List<string> propertyNames = new List<string>();
        internal readonly List<ShaderPropertyType> propertyTypes = new List<ShaderPropertyType>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gives a shader, created on first use and reused after that.
            // Unity's Shader.Find returns null for a shader it cannot find.
            if (!Found.TryGetValue(name, out var s) || s == null) Found[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) { id = Names.Count + 1; Ids[name] = id; Names.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => id > 0 && id <= Names.Count ? Names[id - 1] : "";

        public int GetPropertyCount() => propertyNames.Count;
        public string GetPropertyName(int propertyIndex) => propertyNames[propertyIndex];
        public ShaderPropertyType GetPropertyType(int propertyIndex) => propertyTypes[propertyIndex];
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            foreach (var p in source.offsets) offsets[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => offsets.TryGetValue("_MainTex", out var v) ? v : Vector2.zero; set => offsets["_MainTex"] = value; }

        /// <summary>
        /// This is also true for any name set through SetColor, SetFloat or SetTexture. Unity asks
        /// only the material's shader.
        /// </summary>
        public bool HasProperty(string name) =>
            colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name) || (shader != null && shader.propertyNames.Contains(name));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));

        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        public void SetColor(string name, Color value) => _colors[name] = value;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var t) ? t : null;
        public void Clear() { _colors.Clear(); _textures.Clear(); }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other._colors) _colors[p.Key] = p.Value;
            foreach (var p in other._textures) _textures[p.Key] = p.Value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}

// Stand-in for UnityEngine.GameObject and PrimitiveType, written from the mod's calls: components (AddComponent runs Awake/OnEnable),
// GetComponent and its InChildren/InParent forms, SetActive with activeInHierarchy, layer, tag, Find, CreatePrimitive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> _uAll = new List<GameObject>();
        internal readonly List<Component> _uComponents = new List<Component>();
        internal bool _uActiveSelf = true;
        internal bool _uLive;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(new Transform());
            _uAll.Add(this);
            _uLive = true;
            foreach (var t in components) AddComponent(t);
        }
        private GameObject(string name, bool bare) { this.name = name; }

        public Transform transform => (Transform)_uComponents[0];
        public GameObject gameObject => this;
        public bool activeSelf => _uActiveSelf;
        public bool activeInHierarchy => _uActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_uActiveSelf == value) return;
            _uActiveSelf = value;
            Lifecycle.Refresh(this);
        }

        private void Attach(Component c) { c._uGo = this; _uComponents.Add(c); if (c is MonoBehaviour mb) MonoBehaviour._uLive2.Add(mb); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                var nt = new RectTransform();
                nt._uGo = this;
                transform.MoveStateTo(nt);
                _uComponents[0] = nt;
                return nt;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (_uLive && c is MonoBehaviour mb) Lifecycle.Refresh(mb);
            return c;
        }

        internal void RemoveComponent(Component c) { _uComponents.Remove(c); if (c is MonoBehaviour mb) MonoBehaviour._uLive2.Remove(mb); }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) { foreach (var c in _uComponents) if (!IsNull(c) && type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) => _uComponents.FirstOrDefault(c => !IsNull(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && IsNull(o)); }
        public T[] GetComponents<T>() => _uComponents.Where(c => !IsNull(c)).OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => _uComponents.Where(c => !IsNull(c) && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in transform._uChildren.ToArray())
                foreach (var g in ch.gameObject.Tree(includeInactive)) yield return g;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Tree(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        internal IEnumerable<GameObject> Ancestry(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) => Ancestry(includeInactive).Select(g => g.GetComponent(type)).FirstOrDefault(c => c != null);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Ancestry(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();

        public static GameObject Find(string name)
        {
            foreach (var g in _uAll)
            {
                if (IsNull(g) || !g.activeInHierarchy) continue;
                if (name.Contains("/")) { var path = name.TrimStart('/'); var first = path.Split('/')[0]; if (g.transform.parent == null && g.name == first) { var t = path == first ? g.transform : g.transform.Find(path.Substring(first.Length + 1)); if (t != null) return t.gameObject; } }
                else if (g.name == name) return g;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };     // a primitive carries its mesh
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }

        internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags, _uActiveSelf = src._uActiveSelf };
            map[src] = go;
            var st = src.transform;
            var t = (Transform)Activator.CreateInstance(st.GetType(), true);
            st.CopyLocalTo(t);
            go.Attach(t);
            map[st] = t;
            foreach (var c in src._uComponents)
            {
                if (c is Transform || IsNull(c)) continue;
                var copy = c.CloneForInstantiate();
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var ch in st._uChildren) CopyTree(ch.gameObject, map).transform.SetParent(t, false);
            return go;
        }

        internal void Registered()
        {
            foreach (var g in Tree(true)) if (!g._uLive) { g._uLive = true; _uAll.Add(g); }
            Lifecycle.Refresh(this);
        }

        internal override void DestroyNow()
        {
            if (_uDestroyed) return;
            foreach (var ch in transform._uChildren.ToArray()) ch.gameObject.DestroyNow();
            foreach (var c in _uComponents.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.DetachFromParent();
            _uAll.Remove(this);
            _uLive = false;
            transform._uDestroyed = true;
            base.DestroyNow();
        }
    }
}

// Stand-in for UnityEngine.Object (UnityEngine), written from the mod's calls: names, instance ids, Unity's "fake null" after Destroy,
// Instantiate (a copy of the GameObject hierarchy with copied components), FindObjectsOfType and DontDestroyOnLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _uNextId;
        private int _uId = ++_uNextId;
        internal bool _uDestroyed;
        private string _uName = "";
        public HideFlags hideFlags { get; set; }

        public virtual string name { get => _uName; set => _uName = value ?? ""; }
        public int GetInstanceID() => _uId;
        internal void NewInstanceId() => _uId = ++_uNextId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o._uDestroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? ReferenceEquals(this, u) : o == null && IsNull(this);
        public override int GetHashCode() => _uId;

        internal virtual void DestroyNow() { _uDestroyed = true; }

        private static readonly List<(Object obj, float at)> _uDelayed = new List<(Object, float)>();
        /// <summary>
        /// This destroys the object at once, so it reads as null straight after the call, whereas
        /// Unity only destroys it after the current Update loop and before rendering.
        /// </summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void Destroy(Object obj, float t) { if (t <= 0) Destroy(obj); else if (!IsNull(obj)) _uDelayed.Add((obj, Time.time + t)); }
        public static void DestroyImmediate(Object obj) => Destroy(obj);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored here, whereas Unity refuses to destroy an
        /// asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Destroy(obj);
        internal static void RunDelayedDestroys()
        {
            for (int i = _uDelayed.Count - 1; i >= 0; i--)
                if (Time.time >= _uDelayed[i].at) { var o = _uDelayed[i].obj; _uDelayed.RemoveAt(i); Destroy(o); }
        }

        /// <summary>
        /// This does nothing here, whereas Unity marks the object so that loading a new scene does
        /// not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, false, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? place)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // An object that is neither a GameObject nor a Component is copied field by field
                // here, with private and non-serialized fields included, whereas Unity's
                // Instantiate copies only serialized state.
                var copy = (Object)original.MemberwiseClone();
                copy._uId = ++_uNextId;
                copy._uName = original._uName + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = GameObject.CopyTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component c && !(c is Transform)) RemapFields(c, map);
            if (place.HasValue) { root.transform.SetParent(parent, false); root.transform.position = place.Value.pos; root.transform.rotation = place.Value.rot; }
            else
            {
                var t = srcGo.transform;
                Vector3 p = t.position; Quaternion r = t.rotation;
                root.transform.SetParent(parent, false);
                if (worldStays || parent == null) { root.transform.position = p; root.transform.rotation = r; }
            }
            root.Registered();
            return original is GameObject ? root : map[original];
        }

        private static readonly Dictionary<Type, FieldInfo[]> _uFields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] CopyableFields(Type t)
        {
            if (_uFields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(Behaviour) && k != typeof(Component) && k != typeof(Object) && k != typeof(object); k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return _uFields[t] = list.ToArray();
        }

        // After MemberwiseClone: references into the copied hierarchy point at the copies; arrays and lists get their own
        // container; [Serializable] class values in serialized (public or [SerializeField]) fields are copied as Unity's
        // serializer would; UnityEvents start without runtime listeners; a readonly collection Unity does not serialize
        // (a private table of handlers) starts empty, as the copy's own. Other fields stay shallow copies.
        private static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            var seen = new Dictionary<object, object>(RefEq.Instance);
            foreach (var f in CopyableFields(c.GetType()))
                if (!f.IsInitOnly) f.SetValue(c, Copy(f.GetValue(c), IsSerialized(f), map, seen, 0));
                else if (!IsSerialized(f) && f.GetValue(c) is IEnumerable held && held.GetType().GetConstructor(Type.EmptyTypes) != null)
                    f.SetValue(c, Activator.CreateInstance(held.GetType()));
        }

        private sealed class RefEq : IEqualityComparer<object>
        {
            public static readonly RefEq Instance = new RefEq();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        private static bool IsSerialized(FieldInfo f) => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        private static object Copy(object v, bool serialized, Dictionary<Object, Object> map, Dictionary<object, object> seen, int depth)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : v;
            var t = v.GetType();
            if (t.FullName != null && t.FullName.StartsWith("UnityEngine.Events.UnityEvent")) return Activator.CreateInstance(t, true);
            if (t.IsValueType || depth > 10) return v;
            if (seen.TryGetValue(v, out var done)) return done;
            if (v is Array a && a.Rank == 1)
            {
                var na = (Array)a.Clone();
                seen[v] = na;
                for (int i = 0; i < na.Length; i++) na.SetValue(Copy(na.GetValue(i), serialized, map, seen, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                seen[v] = nl;
                foreach (var e in (IList)v) nl.Add(Copy(e, serialized, map, seen, depth + 1));
                return nl;
            }
            if (!serialized || !t.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(t)) return v;
            var copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            seen[v] = copy;
            for (var k = t; k != null && k != typeof(object); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Copy(f.GetValue(v), IsSerialized(f), map, seen, depth + 1));
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static Object[] FindObjectsOfType(Type type) => AllObjects(type, false).ToArray();

        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            foreach (var go in GameObject._uAll.ToArray())
            {
                if (IsNull(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go._uComponents.ToArray())
                    if (!IsNull(c) && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
            foreach (var so in ScriptableObject._uAll.ToArray())
                if (!IsNull(so) && type.IsInstanceOfType(so)) yield return so;
        }
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> _uAll = new List<ScriptableObject>();
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            _uAll.Add(so);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
        internal override void DestroyNow() { if (_uDestroyed) return; Lifecycle.Call(this, "OnDestroy"); _uAll.Remove(this); base.DestroyNow(); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllObjects(typeof(T), true).Cast<T>().ToArray();
        /// <summary>
        /// This always gives null here, whatever the path, whereas Unity loads the asset of type T
        /// stored at that path under a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}

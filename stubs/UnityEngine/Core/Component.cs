// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (with coroutines, Invoke and a per-frame tick the host drives),
// written from the mod's calls. Host: Time.Advance(dt) then MonoBehaviour.TickAll(), or MonoBehaviour.RunFrame(dt).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _uGo;
        public GameObject gameObject => _uGo;
        public Transform transform => _uGo?.transform;
        public override string name { get => _uGo != null ? _uGo.name : base.name; set { if (_uGo != null) _uGo.name = value; else base.name = value; } }
        public string tag { get => _uGo.tag; set => _uGo.tag = value; }
        /// <summary>
        /// Matches any string, whereas Unity logs an error when the tag is not defined in the
        /// project.
        /// </summary>
        public bool CompareTag(string t) => _uGo.tag == t;

        public T GetComponent<T>() => _uGo.GetComponent<T>();
        public Component GetComponent(Type type) => _uGo.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _uGo.TryGetComponent(out component);
        public T[] GetComponents<T>() => _uGo.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _uGo.GetComponents(results);
        public T GetComponentInChildren<T>() => _uGo.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _uGo.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => _uGo.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _uGo.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _uGo.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _uGo.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _uGo.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => _uGo.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _uGo.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _uGo.GetComponentsInParent<T>(includeInactive);

        internal virtual Component CloneForInstantiate()
        {
            // Copies every field shallowly, so reference-typed fields are shared with the source.
            // Unity's Instantiate copies only serialized fields, duplicates serialized lists and
            // arrays, and leaves non-serialized fields at their defaults.
            var c = (Component)MemberwiseClone();
            c.ResetIdentity();
            return c;
        }
        internal virtual void ResetIdentity() { _uGo = null; _uDestroyed = false; NewInstanceId(); }

        internal override void DestroyNow()
        {
            if (_uDestroyed) return;
            // Destroying a Transform here destroys its whole game object. Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform) { _uGo?.DestroyNow(); return; }
            if (this is MonoBehaviour mb) Lifecycle.Teardown(mb);
            _uGo?.RemoveComponent(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _uEnabled = true;
        public bool enabled { get => _uEnabled; set { if (_uEnabled == value) return; _uEnabled = value; if (this is MonoBehaviour mb && _uGo != null && _uGo._uLive) Lifecycle.Refresh(mb); } }
        public bool isActiveAndEnabled => _uEnabled && _uGo != null && _uGo.activeInHierarchy;
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal float m_resumeAt;
        internal Coroutine m_waitFor;
        internal bool m_done;

        internal void Step()
        {
            if (m_done) return;
            if (m_waitFor != null && !m_waitFor.m_done) return;
            if (Time.time < m_resumeAt) return;
            m_waitFor = null;
            while (m_stack.Count > 0)
            {
                var it = m_stack.Peek();
                bool more;
                try { more = it.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!more) { m_stack.Pop(); continue; }
                switch (it.Current)
                {
                    case WaitForSeconds w: m_resumeAt = Time.time + w.m_Seconds; return;
                    case Coroutine c: m_waitFor = c; return;
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    // WaitForEndOfFrame, WaitForFixedUpdate, null and any other value all resume
                    // at the next TickAll. Unity resumes WaitForEndOfFrame later in the same
                    // frame, after rendering.
                    default: return;
                }
            }
            m_done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> _uLive2 = new List<MonoBehaviour>();
        internal bool _uAwoken, _uStarted, _uOnEnableCalled;
        internal List<Coroutine> _uCoroutines = new List<Coroutine>();
        private List<(string method, float at, float repeat)> _uInvokes = new List<(string, float, float)>();

        public static IEnumerable<MonoBehaviour> Live => _uLive2.ToArray();

        internal override void ResetIdentity()
        {
            base.ResetIdentity();
            _uAwoken = _uStarted = _uOnEnableCalled = false;
            _uCoroutines = new List<Coroutine>();
            _uInvokes = new List<(string, float, float)>();
        }

        /// <summary>
        /// Starts even when the game object is inactive, whereas Unity logs an error and does not
        /// start the coroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { m_owner = this };
            c.m_stack.Push(routine);
            _uCoroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.m_done = true; _uCoroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in _uCoroutines.Where(c => c.m_stack.Contains(routine)).ToArray()) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in _uCoroutines.ToArray()) StopCoroutine(c); }

        public void Invoke(string methodName, float time) => _uInvokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => _uInvokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => _uInvokes.Clear();
        public void CancelInvoke(string methodName) => _uInvokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => _uInvokes.Any(i => i.method == methodName);

        private bool Runs => !_uDestroyed && _uAwoken && isActiveAndEnabled;

        public static void RunFrame(float deltaTime) { Time.Advance(deltaTime); TickAll(); }

        public static void TickAll()
        {
            var snap = _uLive2.ToArray();
            // FixedUpdate runs exactly once per tick, whereas Unity runs it zero or more times per
            // frame depending on its fixed timestep.
            foreach (var mb in snap) if (mb.Runs) { mb.EnsureStarted(); if (mb.Runs) Lifecycle.Call(mb, "FixedUpdate"); }
            foreach (var mb in snap) if (mb.Runs) { mb.EnsureStarted(); if (mb.Runs) Lifecycle.Call(mb, "Update"); }
            foreach (var mb in snap)
            {
                if (!mb.Runs || mb._uInvokes.Count == 0) continue;
                foreach (var inv in mb._uInvokes.ToArray())
                {
                    if (Time.time < inv.at || !mb.Runs) continue;
                    int i = mb._uInvokes.IndexOf(inv);
                    if (i < 0) continue;
                    if (inv.repeat > 0) mb._uInvokes[i] = (inv.method, inv.at + inv.repeat, inv.repeat); else mb._uInvokes.RemoveAt(i);
                    Lifecycle.Call(mb, inv.method);
                }
            }
            foreach (var mb in snap)
                if (!mb._uDestroyed && mb._uGo != null && mb._uGo.activeInHierarchy)
                    foreach (var c in mb._uCoroutines.ToArray()) { c.Step(); if (c.m_done) mb._uCoroutines.Remove(c); }
            foreach (var mb in snap) if (mb.Runs) Lifecycle.Call(mb, "LateUpdate");
            Object.RunDelayedDestroys();
            Input.NextFrame();
        }

        private void EnsureStarted() { if (_uStarted) return; _uStarted = true; Lifecycle.Call(this, "Start"); }
    }

    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type t, string name)
        {
            if (s_methods.TryGetValue((t, name), out var m)) return m;
            for (var k = t; k != null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject) && m == null; k = k.BaseType)
                m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(t, name)] = m;
        }

        internal static void Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { var r = m.Invoke(target, null); if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Refresh(GameObject go) { foreach (var g in go.Tree(true).ToArray()) foreach (var c in g._uComponents.ToArray()) if (c is MonoBehaviour mb) Refresh(mb); }

        internal static void Refresh(MonoBehaviour mb)
        {
            if (mb._uDestroyed || mb._uGo == null || !mb._uGo._uLive) return;
            bool active = mb._uGo.activeInHierarchy;
            if (active && !mb._uAwoken) { mb._uAwoken = true; Call(mb, "Awake"); if (mb._uDestroyed) return; }
            bool run = active && mb.enabled && mb._uAwoken;
            if (run && !mb._uOnEnableCalled) { mb._uOnEnableCalled = true; Call(mb, "OnEnable"); }
            else if (!run && mb._uOnEnableCalled) { mb._uOnEnableCalled = false; Call(mb, "OnDisable"); }
            if (!active) mb.StopAllCoroutines();
        }

        internal static void Teardown(MonoBehaviour mb)
        {
            if (mb._uOnEnableCalled) { mb._uOnEnableCalled = false; Call(mb, "OnDisable"); }
            mb.StopAllCoroutines();
            mb.CancelInvoke();
            if (mb._uAwoken) Call(mb, "OnDestroy");
        }
    }
}

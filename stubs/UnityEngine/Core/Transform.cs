// Stand-in for UnityEngine.Transform, RectTransform and Space, written from the mod's calls: parent and children, sibling order,
// local and world position/rotation/scale derived through the parent chain, Find by name or path; RectTransform's anchors and rect.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform _uParent;
        internal readonly List<Transform> _uChildren = new List<Transform>();
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// A plain flag here that no transform change sets; Unity sets it to true whenever the
        /// transform changes.
        /// </summary>
        public bool hasChanged { get; set; }

        public Transform parent { get => _uParent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._uParent != null) t = t._uParent; return t; } }
        public int childCount => _uChildren.Count;
        public Transform GetChild(int index) => _uChildren[index];
        public IEnumerator GetEnumerator() => _uChildren.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _uParent)) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            DetachFromParent();
            _uParent = p;
            p?._uChildren.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (_uGo != null && _uGo._uLive) Lifecycle.Refresh(_uGo);
        }
        private static float Div(float a, float b) => b == 0 ? a : a / b;
        internal void DetachFromParent() { _uParent?._uChildren.Remove(this); _uParent = null; }
        public void DetachChildren() { foreach (var c in _uChildren.ToArray()) c.SetParent(null, true); }

        /// <summary>
        /// A transform with no parent always reports 0 here. Unity gives its place among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _uParent != null ? _uParent._uChildren.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // With no parent nothing is reordered, unlike Unity, which moves the object among the
            // scene's root objects.
            if (_uParent == null) return;
            var l = _uParent._uChildren; l.Remove(this);
            l.Insert(index < 0 ? 0 : index > l.Count ? l.Count : index, this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._uParent) if (t == p) return true; return false; }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t._uChildren) if (c.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        public Vector3 position
        {
            get => _uParent != null ? _uParent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _uParent != null ? _uParent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => _uParent != null ? _uParent.rotation * localRotation : localRotation;
            set => localRotation = _uParent != null ? Quaternion.Inverse(_uParent.rotation) * value : value;
        }
        public Vector3 lossyScale => _uParent != null ? Vector3.Scale(_uParent.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Matrix4x4 localToWorldMatrix => _uParent != null ? _uParent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => _uParent != null ? Matrix4x4.InverseTRS(localPosition, localRotation, localScale) * _uParent.worldToLocalMatrix : Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = localRotation * q; else rotation = q * rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _uParent != null ? _uParent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = _uParent != null ? _uParent.InverseTransformPoint(p) : p;
            var v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        internal virtual void CopyLocalTo(Transform t) { t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale; }
        internal void MoveStateTo(Transform t)
        {
            CopyLocalTo(t);
            t._uParent = _uParent;
            if (_uParent != null) _uParent._uChildren[_uParent._uChildren.IndexOf(this)] = t;
            foreach (var c in _uChildren) { c._uParent = t; t._uChildren.Add(c); }
            _uChildren.Clear(); _uParent = null; _uDestroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        private Rect ParentRect => _uParent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        private Vector2 AnchorRef { get { var pr = ParentRect; var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot); return pr.min + Vector2.Scale(pr.size, a); } }

        private Vector2 _anchored;
        private float _z;
        public Vector2 anchoredPosition { get => _anchored; set => _anchored = value; }
        public override Vector3 localPosition
        {
            get { var r = AnchorRef; return new Vector3(r.x + _anchored.x, r.y + _anchored.y, _z); }
            set { var r = AnchorRef; _anchored = new Vector2(value.x - r.x, value.y - r.y); _z = value.z; }
        }
        public Rect rect
        {
            get
            {
                var size = sizeDelta + Vector2.Scale(ParentRect.size, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var s = sizeDelta; var ps = ParentRect.size;
            if (i == 0) s.x = size - ps.x * (anchorMax.x - anchorMin.x); else s.y = size - ps.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
        internal override void CopyLocalTo(Transform t)
        {
            base.CopyLocalTo(t);
            if (t is RectTransform r) { r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta; r._anchored = _anchored; r._z = _z; }
        }
    }
}

// Stand-in for UnityEngine.Transform: the hierarchy with local and world poses, written from the parts' calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform ParentRef;
        internal List<Transform> Children = new List<Transform>();
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }

        public Transform parent { get { return ParentRef; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.ParentRef != null) t = t.ParentRef; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// A root transform always gives 0 here, whereas in Unity it gives its position among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => ParentRef != null ? ParentRef.Children.IndexOf(this) : 0;
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get { return ParentRef != null ? ParentRef.TransformPoint(_localPosition) : _localPosition; }
            set { _localPosition = ParentRef != null ? ParentRef.InverseTransformPoint(value) : value; }
        }
        public Quaternion rotation
        {
            get { return ParentRef != null ? ParentRef.rotation * _localRotation : _localRotation; }
            set { localRotation = ParentRef != null ? Quaternion.Inverse(ParentRef.rotation) * value : value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        /// <summary>
        /// Scales are multiplied axis by axis and rotation is ignored. A child turned 90° about z,
        /// with local scale (2,1,1), under a parent of scale (1,3,1) gets (2,3,1) here, whereas
        /// Unity reads the world matrix and gives about (6,1,1).
        /// </summary>
        public Vector3 lossyScale => ParentRef != null ? Vector3.Scale(ParentRef.lossyScale, _localScale) : _localScale;

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return ParentRef != null ? ParentRef.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return ParentRef != null ? ParentRef.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = ParentRef != null ? ParentRef.InverseTransformPoint(p) : p;
            return Divide(Quaternion.Inverse(_localRotation) * (local - _localPosition), _localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static Vector3 Divide(Vector3 v, Vector3 s)
            => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { _localPosition = p; localRotation = r; }
        public void Translate(Vector3 translation) { position += rotation * translation; }
        public void Translate(Vector3 translation, Space relativeTo)
        { position += relativeTo == Space.World ? translation : rotation * translation; }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            if (p == null && ParentRef != null) gameObject.SceneRef = ParentRef.root.gameObject.SceneRef;
            if (ParentRef != null) ParentRef.Children.Remove(this);
            ParentRef = p;
            if (p != null) p.Children.Add(this);
            if (worldPositionStays)
            {
                rotation = rot;
                position = pos;
                _localScale = p != null ? Divide(scale, p.lossyScale) : scale;
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) StandIn.Engine.ActiveChanged(gameObject, isActive);
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.ParentRef) if (t == p) return true;
            return false;
        }

        // A name, or a path of names separated by '/', below this transform.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        internal override Component CopyFor(GameObject owner)
        {
            var copy = (Transform)base.CopyFor(owner);
            copy.Children = new List<Transform>();
            copy.ParentRef = null;
            return copy;
        }
    }

    public enum Space { World, Self }
}

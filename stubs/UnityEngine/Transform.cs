// Stand-in for Unity's Transform: a local position, rotation and scale under an optional parent.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();
        private Vector3 lp = Vector3.zero, ls = Vector3.one;
        private Quaternion lr = Quaternion.identity;

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent => parentT;
        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, where Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int i) => children[i];

        public Matrix4x4 localToWorldMatrix =>
            parentT == null ? Matrix4x4.TRS(lp, lr, ls) : parentT.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentT == null ? lp : parentT.localToWorldMatrix.MultiplyPoint3x4(lp);
            set => lp = parentT == null ? value : parentT.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? lr : parentT.rotation * lr;
            set => lr = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT == null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            var s = p != null ? p.lossyScale : Vector3.one;
            ls = new Vector3(ws.x / NonZero(s.x), ws.y / NonZero(s.y), ws.z / NonZero(s.z));
        }

        private static float NonZero(float v) => v == 0f ? 1f : v;

        public bool IsChildOf(Transform t)
        {
            for (var x = this; x != null; x = x.parentT) if (x == t) return true;
            return false;
        }

        // A name, or a path of names split by '/', below this transform.
        public Transform Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
            {
                at = at.children.Find(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }
    }
}

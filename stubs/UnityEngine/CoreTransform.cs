// Stand-in for UnityEngine's Transform and RectTransform: a parent/children hierarchy holding local position,
// rotation and scale; world values are worked out through the parents. No rendering or layout.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = new Quaternion(0f, 0f, 0f, 1f);
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// With worldPositionStays true, this stub keeps only the world position and rotation and
        /// leaves localScale as it was; Unity also adjusts localScale so that the world scale stays
        /// the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
            }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        // Number of transforms in this transform's whole hierarchy (its root and all below it).
        public int hierarchyCount => Count(root);

        private static int Count(Transform t)
        {
            int n = 1;
            foreach (Transform c in t.Children) n += Count(c);
            return n;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == p) return true;
            return false;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : Mul(_parent.rotation, localRotation);
            set => localRotation = _parent == null ? value : Mul(Inverse(_parent.rotation), value);
        }

        /// <summary>
        /// Multiplies the local scales axis by axis up the parent chain and ignores rotation;
        /// Unity's lossyScale also takes the parents' rotations into account, so the two can differ
        /// under rotated parents.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform t = _parent; t != null; t = t._parent)
                    s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
                return s;
            }
        }

        public Vector3 forward => Rotate(rotation, new Vector3(0f, 0f, 1f));
        public Vector3 up => Rotate(rotation, new Vector3(0f, 1f, 0f));

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 s = localScale;
            Vector3 r = Rotate(localRotation, new Vector3(point.x * s.x, point.y * s.y, point.z * s.z));
            Vector3 p = new Vector3(r.x + localPosition.x, r.y + localPosition.y, r.z + localPosition.z);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 d = new Vector3(p.x - localPosition.x, p.y - localPosition.y, p.z - localPosition.z);
            Vector3 r = Rotate(Inverse(localRotation), d);
            Vector3 s = localScale;
            return new Vector3(Div(r.x, s.x), Div(r.y, s.y), Div(r.z, s.z));
        }

        /// <summary>
        /// Walks a copy of the children taken at the call, so reparenting during the loop does not
        /// change which transforms are visited; Unity's enumerator reads the live child list by
        /// index.
        /// </summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            _parent = other._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(other)] = this;
            foreach (Transform c in other.Children)
            {
                Children.Add(c);
                c._parent = this;
            }
            other.Children.Clear();
            other._parent = null;
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        private static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        private static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            Quaternion r = Mul(Mul(q, new Quaternion(v.x, v.y, v.z, 0f)), Inverse(q));
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // The rectangle in local space: the parent's size between the anchors plus sizeDelta, centred on the pivot,
        // which is the middle here.
        public Rect rect
        {
            get
            {
                float pw = 0f, ph = 0f;
                if (parent is RectTransform p)
                {
                    Rect pr = p.rect;
                    pw = pr.width;
                    ph = pr.height;
                }
                float w = pw * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = ph * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-0.5f * w, -0.5f * h, w, h);
            }
        }
    }
}

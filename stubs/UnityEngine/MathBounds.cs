// Stand-in for UnityEngine's Bounds: a plain axis-aligned box (centre and half size) that can grow to take in another.
using System;

namespace UnityEngine
{
    public struct Bounds
    {
        private Vector3 _center;
        private Vector3 _halfSize;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _halfSize = size * 0.5f;
        }

        public Vector3 center => _center;
        public Vector3 size => _halfSize * 2f;
        public Vector3 min => _center - _halfSize;
        public Vector3 max => _center + _halfSize;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 lo = min, hi = max, otherLo = bounds.min, otherHi = bounds.max;
            lo = new Vector3(Math.Min(lo.x, otherLo.x), Math.Min(lo.y, otherLo.y), Math.Min(lo.z, otherLo.z));
            hi = new Vector3(Math.Max(hi.x, otherHi.x), Math.Max(hi.y, otherHi.y), Math.Max(hi.z, otherHi.z));
            _halfSize = (hi - lo) * 0.5f;
            _center = lo + _halfSize;
        }
    }
}

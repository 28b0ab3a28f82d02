// Stand-in for UnityEngine's AnimationCurve, Keyframe, Gradient and their keys and enums: plain keys and
// settings, with Unity's evaluation (Hermite curve segments, blended or fixed gradient keys).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8,
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2,
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1,
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new List<Keyframe>();

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set
            {
                _keys.Clear();
                if (value != null) _keys.AddRange(value);
                _keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => _keys.Count;
        public Keyframe this[int index] => _keys[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (_keys.Count == 1) return _keys[0].value;
            float start = _keys[0].time, end = _keys[_keys.Count - 1].time, span = end - start;
            if (time < start) time = Wrap(time, start, span, preWrapMode);
            else if (time > end) time = Wrap(time, start, span, postWrapMode);
            if (time <= start) return _keys[0].value;
            if (time >= end) return _keys[_keys.Count - 1].value;
            int i = 1;
            while (_keys[i].time < time) i++;
            Keyframe k0 = _keys[i - 1], k1 = _keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f) return k1.value;
            // A key with an infinite tangent holds its value until the next key (a stepped segment).
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
            float s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * dt * k0.outTangent
                   + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * dt * k1.inTangent;
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f) return start;
            float offset = time - start;
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + (float)(offset - Math.Floor(offset / span) * span);
                case WrapMode.PingPong:
                {
                    double p = offset - Math.Floor(offset / (2.0 * span)) * 2.0 * span;
                    return start + (float)(p <= span ? p : 2.0 * span - p);
                }
                default:
                    return time;
            }
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; } = GradientMode.Blend;
        public ColorSpace colorSpace { get; set; } = ColorSpace.Uninitialized;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])_colorKeys.Clone();
            set => _colorKeys = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])_alphaKeys.Clone();
            set => _alphaKeys = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        // Perceptual blending is evaluated as a plain blend here.
        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color c = Color.white;
            if (_colorKeys.Length > 0)
            {
                int i = Segment(_colorKeys.Length, j => _colorKeys[j].time, time, out float s);
                c = i < 0 ? _colorKeys[0].color
                    : i >= _colorKeys.Length - 1 ? _colorKeys[_colorKeys.Length - 1].color
                    : mode == GradientMode.Fixed ? _colorKeys[i + 1].color
                    : Color.Lerp(_colorKeys[i].color, _colorKeys[i + 1].color, s);
            }
            float a = 1f;
            if (_alphaKeys.Length > 0)
            {
                int i = Segment(_alphaKeys.Length, j => _alphaKeys[j].time, time, out float s);
                a = i < 0 ? _alphaKeys[0].alpha
                    : i >= _alphaKeys.Length - 1 ? _alphaKeys[_alphaKeys.Length - 1].alpha
                    : mode == GradientMode.Fixed ? _alphaKeys[i + 1].alpha
                    : Mathf.Lerp(_alphaKeys[i].alpha, _alphaKeys[i + 1].alpha, s);
            }
            c.a = a;
            return c;
        }

        // The key a time falls after (-1 before the first, the last index past the last) and the fraction
        // of the way to the next key.
        private static int Segment(int count, Func<int, float> timeOf, float time, out float fraction)
        {
            fraction = 0f;
            if (time <= timeOf(0)) return -1;
            for (int i = 0; i < count - 1; i++)
            {
                float t0 = timeOf(i), t1 = timeOf(i + 1);
                if (time <= t1)
                {
                    fraction = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return i;
                }
            }
            return count - 1;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> timeOf)
        {
            var list = new List<T>(keys ?? new T[0]);
            list.Sort((a, b) => timeOf(a).CompareTo(timeOf(b)));
            return list.ToArray();
        }
    }
}

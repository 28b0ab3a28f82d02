// Stand-in for UnityEngine's Mathf: the float helpers the plugin calls, with Unity's semantics.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Log(float f) => (float)Math.Log(f);
        public static float Log(float f, float p) => (float)Math.Log(f, p);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        // Unity rounds halves to the even number, as Math.Round does.
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static float Abs(float f) => Math.Abs(f);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;

        // Eases from one value to the other, slowly at both ends; t is clamped to 0..1.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return from + (to - from) * (t * t * (3f - 2f * t));
        }

        // A step of at most maxDelta from current toward target; target itself once it is that near.
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            float gap = target - current;
            if (Math.Abs(gap) <= maxDelta) return target;
            return gap > 0f ? current + maxDelta : current - maxDelta;
        }

        // Equal, or apart by less than a millionth of the larger of the two.
        public static bool Approximately(float a, float b) =>
            a == b || Math.Abs(a - b) < 1e-6f * Math.Max(Math.Abs(a), Math.Abs(b));

        // The smallest power of two that is at least value.
        public static int NextPowerOfTwo(int value)
        {
            int power = 1;
            while (power < value) power *= 2;
            return power;
        }
    }
}

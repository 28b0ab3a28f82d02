// Stand-in for UnityEngine.Rendering.SphericalHarmonicsL2: 27 coefficients (3 colour rows of 9) with Unity's indexer and operators.
using System;

namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
    {
        float shr0, shr1, shr2, shr3, shr4, shr5, shr6, shr7, shr8;
        float shg0, shg1, shg2, shg3, shg4, shg5, shg6, shg7, shg8;
        float shb0, shb1, shb2, shb3, shb4, shb5, shb6, shb7, shb8;

        // [rgb, coefficient]: rows 0..2 are red, green and blue; coefficients 0..8 run L0, then L1 (y, z, x), then L2.
        public float this[int rgb, int coefficient]
        {
            get
            {
                switch (Index(rgb, coefficient))
                {
                    case 0: return shr0;
                    case 1: return shr1;
                    case 2: return shr2;
                    case 3: return shr3;
                    case 4: return shr4;
                    case 5: return shr5;
                    case 6: return shr6;
                    case 7: return shr7;
                    case 8: return shr8;
                    case 9: return shg0;
                    case 10: return shg1;
                    case 11: return shg2;
                    case 12: return shg3;
                    case 13: return shg4;
                    case 14: return shg5;
                    case 15: return shg6;
                    case 16: return shg7;
                    case 17: return shg8;
                    case 18: return shb0;
                    case 19: return shb1;
                    case 20: return shb2;
                    case 21: return shb3;
                    case 22: return shb4;
                    case 23: return shb5;
                    case 24: return shb6;
                    case 25: return shb7;
                    case 26: return shb8;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (Index(rgb, coefficient))
                {
                    case 0: shr0 = value; break;
                    case 1: shr1 = value; break;
                    case 2: shr2 = value; break;
                    case 3: shr3 = value; break;
                    case 4: shr4 = value; break;
                    case 5: shr5 = value; break;
                    case 6: shr6 = value; break;
                    case 7: shr7 = value; break;
                    case 8: shr8 = value; break;
                    case 9: shg0 = value; break;
                    case 10: shg1 = value; break;
                    case 11: shg2 = value; break;
                    case 12: shg3 = value; break;
                    case 13: shg4 = value; break;
                    case 14: shg5 = value; break;
                    case 15: shg6 = value; break;
                    case 16: shg7 = value; break;
                    case 17: shg8 = value; break;
                    case 18: shb0 = value; break;
                    case 19: shb1 = value; break;
                    case 20: shb2 = value; break;
                    case 21: shb3 = value; break;
                    case 22: shb4 = value; break;
                    case 23: shb5 = value; break;
                    case 24: shb6 = value; break;
                    case 25: shb7 = value; break;
                    case 26: shb8 = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        static int Index(int rgb, int coefficient)
        {
            if (rgb < 0 || rgb > 2 || coefficient < 0 || coefficient > 8) throw new IndexOutOfRangeException("Invalid index " + rgb + ", " + coefficient);
            return rgb * 9 + coefficient;
        }

        public void Clear() => this = default;

        // An ambient light raises the constant (L0) term of each colour.
        public void AddAmbientLight(Color color)
        {
            shr0 += color.r;
            shg0 += color.g;
            shb0 += color.b;
        }

        // A directional light: the real SH basis at the direction, times the clamped-cosine lobe's band weights
        // (1, 2/3, 1/4), times the colour and intensity.
        public void AddDirectionalLight(Vector3 direction, Color color, float intensity)
        {
            Vector3 d = direction.normalized;
            float x = d.x, y = d.y, z = d.z;
            float[] basis =
            {
                0.282095f,
                0.488603f * y * (2f / 3f),
                0.488603f * z * (2f / 3f),
                0.488603f * x * (2f / 3f),
                1.092548f * x * y * 0.25f,
                1.092548f * y * z * 0.25f,
                0.315392f * (3f * z * z - 1f) * 0.25f,
                1.092548f * x * z * 0.25f,
                0.546274f * (x * x - y * y) * 0.25f
            };
            for (int i = 0; i < 9; i++)
            {
                this[0, i] += color.r * intensity * basis[i];
                this[1, i] += color.g * intensity * basis[i];
                this[2, i] += color.b * intensity * basis[i];
            }
        }

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
        {
            SphericalHarmonicsL2 r = default;
            r.shr0 = a.shr0 + b.shr0;
            r.shr1 = a.shr1 + b.shr1;
            r.shr2 = a.shr2 + b.shr2;
            r.shr3 = a.shr3 + b.shr3;
            r.shr4 = a.shr4 + b.shr4;
            r.shr5 = a.shr5 + b.shr5;
            r.shr6 = a.shr6 + b.shr6;
            r.shr7 = a.shr7 + b.shr7;
            r.shr8 = a.shr8 + b.shr8;
            r.shg0 = a.shg0 + b.shg0;
            r.shg1 = a.shg1 + b.shg1;
            r.shg2 = a.shg2 + b.shg2;
            r.shg3 = a.shg3 + b.shg3;
            r.shg4 = a.shg4 + b.shg4;
            r.shg5 = a.shg5 + b.shg5;
            r.shg6 = a.shg6 + b.shg6;
            r.shg7 = a.shg7 + b.shg7;
            r.shg8 = a.shg8 + b.shg8;
            r.shb0 = a.shb0 + b.shb0;
            r.shb1 = a.shb1 + b.shb1;
            r.shb2 = a.shb2 + b.shb2;
            r.shb3 = a.shb3 + b.shb3;
            r.shb4 = a.shb4 + b.shb4;
            r.shb5 = a.shb5 + b.shb5;
            r.shb6 = a.shb6 + b.shb6;
            r.shb7 = a.shb7 + b.shb7;
            r.shb8 = a.shb8 + b.shb8;
            return r;
        }

        public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 a, float s)
        {
            SphericalHarmonicsL2 r = default;
            r.shr0 = a.shr0 * s;
            r.shr1 = a.shr1 * s;
            r.shr2 = a.shr2 * s;
            r.shr3 = a.shr3 * s;
            r.shr4 = a.shr4 * s;
            r.shr5 = a.shr5 * s;
            r.shr6 = a.shr6 * s;
            r.shr7 = a.shr7 * s;
            r.shr8 = a.shr8 * s;
            r.shg0 = a.shg0 * s;
            r.shg1 = a.shg1 * s;
            r.shg2 = a.shg2 * s;
            r.shg3 = a.shg3 * s;
            r.shg4 = a.shg4 * s;
            r.shg5 = a.shg5 * s;
            r.shg6 = a.shg6 * s;
            r.shg7 = a.shg7 * s;
            r.shg8 = a.shg8 * s;
            r.shb0 = a.shb0 * s;
            r.shb1 = a.shb1 * s;
            r.shb2 = a.shb2 * s;
            r.shb3 = a.shb3 * s;
            r.shb4 = a.shb4 * s;
            r.shb5 = a.shb5 * s;
            r.shb6 = a.shb6 * s;
            r.shb7 = a.shb7 * s;
            r.shb8 = a.shb8 * s;
            return r;
        }

        public static SphericalHarmonicsL2 operator *(float s, SphericalHarmonicsL2 a) => a * s;

        public bool Equals(SphericalHarmonicsL2 o) => shr0 == o.shr0 && shr1 == o.shr1 && shr2 == o.shr2 && shr3 == o.shr3 && shr4 == o.shr4 && shr5 == o.shr5 && shr6 == o.shr6 && shr7 == o.shr7 && shr8 == o.shr8 && shg0 == o.shg0 && shg1 == o.shg1 && shg2 == o.shg2 && shg3 == o.shg3 && shg4 == o.shg4 && shg5 == o.shg5 && shg6 == o.shg6 && shg7 == o.shg7 && shg8 == o.shg8 && shb0 == o.shb0 && shb1 == o.shb1 && shb2 == o.shb2 && shb3 == o.shb3 && shb4 == o.shb4 && shb5 == o.shb5 && shb6 == o.shb6 && shb7 == o.shb7 && shb8 == o.shb8;

        public override bool Equals(object obj) => obj is SphericalHarmonicsL2 o && Equals(o);

        public override int GetHashCode() => HashCode.Combine(shr0, shg0, shb0, shr1, shg1, shb1, shr2, shb2);

        public static bool operator ==(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => a.Equals(b);

        public static bool operator !=(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b) => !a.Equals(b);
    }
}

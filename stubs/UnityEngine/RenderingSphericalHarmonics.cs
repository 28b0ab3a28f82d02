// Stand-in for UnityEngine.Rendering.SphericalHarmonicsL2: 27 coefficients (3 colour rows of 9), read and
// written by [row, coefficient], added together and lit by an ambient or a directional light.
namespace UnityEngine.Rendering
{
    public struct SphericalHarmonicsL2
    {
        // Row after row; null while all are 0. A change works on a copy, so copies of the struct stay apart.
        float[] _coefficients;

        float Get(int index) => _coefficients == null ? 0f : _coefficients[index];

        float[] Copy() => _coefficients == null ? new float[27] : (float[])_coefficients.Clone();

        // [rgb, coefficient]: rows 0..2 are red, green and blue; coefficients 0..8 run L0, then L1 (y, z, x), then L2.
        public float this[int rgb, int coefficient]
        {
            get => Get(rgb * 9 + coefficient);
            set
            {
                float[] c = Copy();
                c[rgb * 9 + coefficient] = value;
                _coefficients = c;
            }
        }

        public void Clear() => this = default;

        // An ambient light raises the constant (L0) term of each colour.
        public void AddAmbientLight(Color color)
        {
            float[] c = Copy();
            c[0] += color.r;
            c[9] += color.g;
            c[18] += color.b;
            _coefficients = c;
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
            float[] c = Copy();
            for (int i = 0; i < 9; i++)
            {
                c[i] += color.r * intensity * basis[i];
                c[9 + i] += color.g * intensity * basis[i];
                c[18 + i] += color.b * intensity * basis[i];
            }
            _coefficients = c;
        }

        public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
        {
            float[] sum = a.Copy();
            for (int i = 0; i < 27; i++) sum[i] += b.Get(i);
            return new SphericalHarmonicsL2 { _coefficients = sum };
        }
    }
}

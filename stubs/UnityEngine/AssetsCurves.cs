// Stand-in for UnityEngine's AnimationCurve, Keyframe, Gradient and their keys and enums: plain keys and
// settings that the plugin copies from one curve or gradient to another; nothing evaluates them.
namespace UnityEngine
{
    // The plugin copies these settings as they are and names no value.
    public enum WrapMode { }

    public enum GradientMode { }

    public enum ColorSpace { }

    // A curve's keys are only copied whole.
    public struct Keyframe
    {
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys { get; set; }
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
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
        public GradientMode mode { get; set; }
        public ColorSpace colorSpace { get; set; }
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}

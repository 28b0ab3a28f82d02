// Stand-in for URP's post-processing volume components (UnityEngine.Rendering.Universal): the parameters the plugin reads and
// overrides, with Unity's names. Plain state only, no post-processing. No default or range of Unity's is kept, since no result
// depends on one: the plugin reads a course's parameter only where the course overrode it, the host shows only overridden
// parameters, and the plugin clamps every value it writes into the parameter's range itself.
namespace UnityEngine.Rendering.Universal
{
    public sealed class Bloom : VolumeComponent
    {
        public FloatParameter threshold = new FloatParameter(0f);
        public FloatParameter intensity = new FloatParameter(0f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public FloatParameter contrast = new FloatParameter(0f);
        public FloatParameter saturation = new FloatParameter(0f);
    }

    public sealed class ColorLookup : VolumeComponent
    {
        public VolumeParameter<Texture> texture = new VolumeParameter<Texture>();
        public FloatParameter contribution = new FloatParameter(0f);
    }

    public enum DepthOfFieldMode
    {
        Bokeh
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>();
        public FloatParameter focusDistance = new FloatParameter(0f);
        public FloatParameter aperture = new FloatParameter(0f);
        public FloatParameter focalLength = new FloatParameter(0f);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0f);
        public FloatParameter scale = new FloatParameter(0f);
    }

    public sealed class ScreenSpaceLensFlare : VolumeComponent
    {
        public FloatParameter intensity = new FloatParameter(0f);
        public ColorParameter tintColor = new ColorParameter(default);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(default);
        public FloatParameter intensity = new FloatParameter(0f);
        public FloatParameter smoothness = new FloatParameter(0f);
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public FloatParameter temperature = new FloatParameter(0f);
        public FloatParameter tint = new FloatParameter(0f);
    }
}

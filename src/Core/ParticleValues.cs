/*
 * Each Copy builds a new curve or gradient through constructors, choosing the branch by mode. Any
 * AnimationCurve or Gradient inside it is rebuilt too, from its keys and settings. Null inputs
 * give an empty curve or gradient instead of null.
 */
namespace LightGreen.Core;

using UnityEngine;

// A copy of a particle system's curves. Returning the module structs directly exposes the game object's
// internal arrays, so a mutated copy would also change the game's curve.
internal static class ParticleValues
{
    internal static ParticleSystem.MinMaxCurve Copy(ParticleSystem.MinMaxCurve c)
    {
        switch (c.mode)
        {
            // A single-curve value carries curveMax and the multiplier; curveMin is not used.
            case ParticleSystemCurveMode.Curve: return new ParticleSystem.MinMaxCurve(c.curveMultiplier, Copy(c.curveMax));
            case ParticleSystemCurveMode.TwoCurves: return new ParticleSystem.MinMaxCurve(c.curveMultiplier, Copy(c.curveMin), Copy(c.curveMax));
            case ParticleSystemCurveMode.TwoConstants: return new ParticleSystem.MinMaxCurve(c.constantMin, c.constantMax);
            // Every other mode, including a single constant, keeps only constantMax.
            default: return new ParticleSystem.MinMaxCurve(c.constantMax);
        }
    }

    internal static ParticleSystem.MinMaxGradient Copy(ParticleSystem.MinMaxGradient g)
    {
        var mode = g.mode;
        switch (mode)
        {
            case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Copy(g.gradientMax));
            case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Copy(g.gradientMin), Copy(g.gradientMax));
            case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(g.colorMin, g.colorMax);
            case ParticleSystemGradientMode.RandomColor:
            {
                // RandomColor is built from gradientMax, and its mode is then set back to
                // RandomColor.
                var copied = new ParticleSystem.MinMaxGradient(Copy(g.gradientMax));
                copied.mode = mode;
                return copied;
            }
            // Every other mode, including a single colour, keeps only colorMax.
            default: return new ParticleSystem.MinMaxGradient(g.colorMax);
        }
    }

    internal static AnimationCurve Copy(AnimationCurve a)
    {
        if (a == null) return new AnimationCurve();
        // The copy keeps the keys and both wrap modes.
        return new AnimationCurve(a.keys) { preWrapMode = a.preWrapMode, postWrapMode = a.postWrapMode };
    }

    internal static Gradient Copy(Gradient g)
    {
        var copy = new Gradient();
        if (g == null) return copy;
        // Mode and colour space are set before the keys are set.
        copy.mode = g.mode;
        copy.colorSpace = g.colorSpace;
        copy.SetKeys(g.colorKeys, g.alphaKeys);
        return copy;
    }
}

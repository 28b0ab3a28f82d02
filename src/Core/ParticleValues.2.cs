/*
 * Builds fresh copies of Unity's particle curve and gradient values, so that a module can be given
 * a value sharing no AnimationCurve or Gradient object with the game's. The two MinMax overloads
 * switch on the mode and pass each curve or gradient it holds to the AnimationCurve and Gradient
 * overloads, which rebuild it from its keys.
 */
namespace LightGreen.Core
{
    using UnityEngine;

    /// <summary>
    /// Copies of Unity's particle value types. A MinMaxCurve and a Gradient are structs holding
    /// references: assigning one to a module wires the module to live data that the game still has.
    /// </summary>
    internal static class ParticleValues
    {
        internal static ParticleSystem.MinMaxCurve Copy(ParticleSystem.MinMaxCurve c)
        {
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Curve:
                    // Only curveMax is read in single-curve mode; the multiplier scales the copied
                    // curve as it did the source.
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier, Copy(c.curveMax));
                case ParticleSystemCurveMode.TwoCurves:
                    return new ParticleSystem.MinMaxCurve(c.curveMultiplier, Copy(c.curveMin), Copy(c.curveMax));
                case ParticleSystemCurveMode.TwoConstants:
                    return new ParticleSystem.MinMaxCurve(c.constantMin, c.constantMax);
                default:
                    // The remaining mode, Constant, keeps just constantMax.
                    return new ParticleSystem.MinMaxCurve(c.constantMax);
            }
        }

        internal static ParticleSystem.MinMaxGradient Copy(ParticleSystem.MinMaxGradient g)
        {
            // mode is read once: the gradient modes must not touch colorMax.
            ParticleSystemGradientMode mode = g.mode;
            switch (mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(Copy(g.gradientMax));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Copy(g.gradientMin), Copy(g.gradientMax));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(g.colorMin, g.colorMax);
                case ParticleSystemGradientMode.RandomColor:
                    // The one-gradient constructor sets Gradient mode, so the initializer puts
                    // back RandomColor, which picks from gradientMax.
                    return new ParticleSystem.MinMaxGradient(Copy(g.gradientMax)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    // The remaining mode, Color, keeps just colorMax.
                    return new ParticleSystem.MinMaxGradient(g.colorMax);
            }
        }

        internal static AnimationCurve Copy(AnimationCurve a)
        {
            // A null curve becomes an empty curve, so callers always get an object back.
            if (a == null) return new AnimationCurve();
            // The constructor takes only the keys, so the wrap modes are copied separately.
            return new AnimationCurve(a.keys) { preWrapMode = a.preWrapMode, postWrapMode = a.postWrapMode };
        }

        internal static Gradient Copy(Gradient g)
        {
            Gradient copy = new Gradient();
            // A null source gives an empty gradient rather than null.
            if (g == null) return copy;
            copy.mode = g.mode;
            copy.colorSpace = g.colorSpace;
            copy.SetKeys(g.colorKeys, g.alphaKeys);
            return copy;
        }
    }
}

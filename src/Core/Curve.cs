/*
 * A tone curve read from a filter's flat x0, y0, x1, y1 ... list. Between two points the curve is a
 * straight line, so a bend such as Solarize's fall after 0.55 or GameBoy's flat bands comes out as
 * written. Before the first x it holds the first y and after the last x the last y. A list that
 * cannot make a curve gives no curve at all, and the filter then skips that stage.
 */
namespace LightGreen.Core;

/// <summary>
/// A piecewise linear curve over 0 to 1, built by <see cref="FromPairs"/>.
/// </summary>
internal sealed class Curve
{
    private readonly float[] _x;
    private readonly float[] _y;

    private Curve(float[] x, float[] y)
    {
        _x = x;
        _y = y;
    }

    /// <summary>
    /// The curve through the pairs, each value clamped to 0 to 1; null for a list that is null,
    /// shorter than two pairs, of odd length, holding a value that is not a finite number, or with
    /// an x below the one before it. Equal x values are kept and make a step.
    /// </summary>
    internal static Curve FromPairs(float[] pairs)
    {
        if (pairs == null || pairs.Length < 4 || pairs.Length % 2 != 0) return null;
        int count = pairs.Length / 2;
        float[] x = new float[count];
        float[] y = new float[count];
        for (int i = 0; i < count; i++)
        {
            float px = pairs[2 * i], py = pairs[2 * i + 1];
            if (float.IsNaN(px) || float.IsInfinity(px) || float.IsNaN(py) || float.IsInfinity(py)) return null;
            x[i] = Rgb.Clamp01(px);
            y[i] = Rgb.Clamp01(py);
            // [0, 0, 0.6, 1, 0.4, 0.5] goes back from 0.6 to 0.4, and no single y can be read
            // there.
            if (i > 0 && x[i] < x[i - 1]) return null;
        }
        return new Curve(x, y);
    }

    /// <summary>
    /// The curve's y at v. For [0, 0.2, 1, 0.8], v = 0.5 gives 0.5, halfway between 0.2 and 0.8;
    /// for [0.25, 0.5, 0.75, 1], v = 0.1 gives 0.5. At a step, where two points share an x, v at
    /// that x gets the later point's y.
    /// </summary>
    internal float Evaluate(float v)
    {
        int last = _x.Length - 1;
        // Written so that NaN also gives the first y.
        if (!(v >= _x[0])) return _y[0];
        if (v >= _x[last]) return _y[last];
        // The first x above v ends the segment; the points are few, so a scan is enough.
        int j = 1;
        while (_x[j] <= v) j++;
        float t = (v - _x[j - 1]) / (_x[j] - _x[j - 1]);
        return _y[j - 1] + (_y[j] - _y[j - 1]) * t;
    }
}

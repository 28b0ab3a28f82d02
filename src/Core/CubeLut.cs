/*
 * Reads a 3D colour table in the .cube text format and looks colours up in it. The header holds
 * LUT_3D_SIZE N and may hold TITLE, DOMAIN_MIN r g b and DOMAIN_MAX r g b; lines starting with #
 * and blank lines are skipped anywhere, and so are keywords this reader has no use for. Then come
 * N³ rows of "r g b", red changing fastest, then green, then blue. Anything else fails the read
 * with an InvalidDataException whose message names the line and what is wrong with it. Sample
 * maps a colour from the domain onto the table and blends the eight points around it.
 */
namespace LightGreen.Core;

using System;
using System.Globalization;
using System.IO;

/// <summary>
/// A parsed .cube file: its size, its domain and its N³ output colours.
/// </summary>
internal sealed class CubeLut
{
    /// <summary>The sizes the .cube format allows.</summary>
    private const int MinSize = 2;
    private const int MaxSize = 256;

    private readonly int _size;
    /// <summary>
    /// Three floats per point, the point (r, g, b) at index 3 * (r + g * N + b * N²), the order
    /// the file lists them in.
    /// </summary>
    private readonly float[] _table;
    private readonly Rgb _domainMin;
    private readonly Rgb _domainMax;

    private CubeLut(int size, float[] table, Rgb domainMin, Rgb domainMax)
    {
        _size = size;
        _table = table;
        _domainMin = domainMin;
        _domainMax = domainMax;
    }

    /// <summary>
    /// The table the reader holds, read to its end. Throws InvalidDataException when the text is
    /// not a 3D .cube.
    /// </summary>
    internal static CubeLut Parse(StreamReader reader)
    {
        int size = 0;
        Rgb domainMin = new Rgb(0f, 0f, 0f), domainMax = new Rgb(1f, 1f, 1f);
        float[] table = null;
        // Rows past N³ are only counted, so the message can say how many there were.
        long rows = 0, expected = 0;
        float[] values = new float[3];
        int lineNumber = 0;
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            lineNumber++;
            string text = line.Trim();
            if (text.Length == 0 || text[0] == '#') continue;
            // A row starts with a digit, a sign or a point; a keyword starts with a letter.
            if (!IsKeyword(text))
            {
                if (size == 0) throw Bad(lineNumber, "colour values come before LUT_3D_SIZE");
                if (!ReadThree(text, values)) throw Bad(lineNumber, "expected three numbers (r g b), found \"" + Shorten(text) + "\"");
                if (rows < expected) Array.Copy(values, 0, table, rows * 3, 3);
                rows++;
                continue;
            }
            string keyword = FirstWord(text);
            string rest = text.Substring(keyword.Length).Trim();
            switch (keyword)
            {
                case "LUT_3D_SIZE":
                    if (size != 0) throw Bad(lineNumber, "a second LUT_3D_SIZE");
                    if (!int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < MinSize || size > MaxSize)
                        throw Bad(lineNumber, "LUT_3D_SIZE has to be a whole number from " + MinSize + " to " + MaxSize + ", not \"" + Shorten(rest) + "\"");
                    expected = (long)size * size * size;
                    table = new float[expected * 3];
                    break;
                case "DOMAIN_MIN":
                case "DOMAIN_MAX":
                    if (!ReadThree(rest, values)) throw Bad(lineNumber, keyword + " needs three numbers (r g b)");
                    if (keyword == "DOMAIN_MIN") domainMin = new Rgb(values[0], values[1], values[2]);
                    else domainMax = new Rgb(values[0], values[1], values[2]);
                    break;
                // TITLE, and any keyword a tool adds, tells the lookup nothing.
            }
        }
        if (size == 0) throw new InvalidDataException("there's no LUT_3D_SIZE line, so this isn't a 3D .cube table");
        if (rows != expected)
            throw new InvalidDataException("LUT_3D_SIZE " + size + " needs " + expected + " rows of colour values, and the file has " + rows);
        return new CubeLut(size, table, domainMin, domainMax);
    }

    /// <summary>
    /// The table's colour for c. c is placed in the domain, each channel clamped to its ends, and
    /// the eight surrounding points are blended by how near c lies to each. In a 2³ table running
    /// from black to white, (0.25, 0.5, 1) falls a quarter of the way along red, halfway along
    /// green and at the end of blue.
    /// </summary>
    internal Rgb Sample(Rgb c)
    {
        int last = _size - 1;
        float r = Rgb.Clamp01((c.R - _domainMin.R) / (_domainMax.R - _domainMin.R)) * last;
        float g = Rgb.Clamp01((c.G - _domainMin.G) / (_domainMax.G - _domainMin.G)) * last;
        float b = Rgb.Clamp01((c.B - _domainMin.B) / (_domainMax.B - _domainMin.B)) * last;
        // The lower corner is capped one short of the end, so a channel at 1 blends the last two
        // points with a fraction of 1 and reads the last point exactly.
        int r0 = Math.Min((int)r, last - 1), g0 = Math.Min((int)g, last - 1), b0 = Math.Min((int)b, last - 1);
        float fr = r - r0, fg = g - g0, fb = b - b0;
        Rgb lowBlue = Rgb.Lerp(
            Rgb.Lerp(Point(r0, g0, b0), Point(r0 + 1, g0, b0), fr),
            Rgb.Lerp(Point(r0, g0 + 1, b0), Point(r0 + 1, g0 + 1, b0), fr), fg);
        Rgb highBlue = Rgb.Lerp(
            Rgb.Lerp(Point(r0, g0, b0 + 1), Point(r0 + 1, g0, b0 + 1), fr),
            Rgb.Lerp(Point(r0, g0 + 1, b0 + 1), Point(r0 + 1, g0 + 1, b0 + 1), fr), fg);
        return Rgb.Lerp(lowBlue, highBlue, fb);
    }

    private Rgb Point(int r, int g, int b)
    {
        int at = 3 * (r + _size * (g + _size * b));
        return new Rgb(_table[at], _table[at + 1], _table[at + 2]);
    }

    private static bool IsKeyword(string text) => char.IsLetter(text[0]) || text[0] == '_';

    private static string FirstWord(string text)
    {
        int end = 0;
        while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
        return text.Substring(0, end);
    }

    /// <summary>
    /// Whether text is exactly three numbers split by spaces or tabs; they go into values.
    /// </summary>
    private static bool ReadThree(string text, float[] values)
    {
        int found = 0, i = 0;
        while (true)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i == text.Length) return found == 3;
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
            if (found == 3) return false;
            if (!float.TryParse(text.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return false;
            values[found++] = v;
        }
    }

    private static InvalidDataException Bad(int lineNumber, string what) =>
        new InvalidDataException("line " + lineNumber + ": " + what);

    /// <summary>At most 40 characters of a line, so a message stays one readable line.</summary>
    private static string Shorten(string text) => text.Length <= 40 ? text : text.Substring(0, 40) + "...";
}

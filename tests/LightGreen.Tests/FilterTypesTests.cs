// The rules the photo filter's value types carry: tone curves, .cube parsing and its errors, and
// sampling a parsed table.
using System;
using System.Globalization;
using System.IO;
using System.Text;
using LightGreen.Core;
using Xunit;

namespace LightGreen.Tests;

public class FilterTypesTests
{
    // ---- Curve ----

    public static TheoryData<float[]> UnusableCurves => new TheoryData<float[]>
    {
        Array.Empty<float>(),                        // the preset's default: no curve
        new[] { 0f, 0f, 1f },                        // an x without its y
        new[] { 0f, 0f, float.NaN, 1f },             // not a number
        new[] { 0f, 0f, 0.6f, 1f, 0.4f, 0.5f },      // x goes back
    };

    [Theory]
    [MemberData(nameof(UnusableCurves))]
    public void Curve_from_an_unusable_list_is_null(float[] pairs)
    {
        Assert.Null(Curve.FromPairs(pairs));
    }

    [Theory]
    [InlineData(new[] { 0f, 0f, 0.55f, 0.9f, 1f, 0.2f }, 0.775f, 0.55f)]      // straight between points, falling too
    [InlineData(new[] { 0.25f, 0.5f, 0.75f, 1f }, 0.1f, 0.5f)]                // before the first x: the first y
    [InlineData(new[] { 0.25f, 0.5f, 0.75f, 0.9f }, 0.8f, 0.9f)]              // after the last x: the last y
    [InlineData(new[] { 0f, -1f, 1f, 2f }, 0.25f, 0.25f)]                     // values clamped to 0 to 1 first
    [InlineData(new[] { 0f, 0f, 0.5f, 0f, 0.5f, 1f, 1f, 1f }, 0.5f, 1f)]      // a step: the later point
    public void Curve_evaluates_between_its_points(float[] pairs, float v, float expected)
    {
        Assert.Equal(expected, Curve.FromPairs(pairs).Evaluate(v), 4);
    }

    // ---- CubeLut: parsing ----

    [Fact]
    public void Cube_reads_header_comments_and_rows_red_fastest()
    {
        // Row i holds (i / 10, 0, 0), so a corner's output names its row.
        var text = new StringBuilder()
            .AppendLine("# made by hand")
            .AppendLine("TITLE \"Eight corners\"")
            .AppendLine("LUT_3D_SIZE 2")
            .AppendLine("DOMAIN_MIN 0 0 0")
            .AppendLine("DOMAIN_MAX 2 2 2")
            .AppendLine()
            .AppendLine("SOME_TOOLS_KEYWORD 1");
        for (int i = 0; i < 8; i++)
        {
            if (i == 4) text.AppendLine("# blue 1 from here");
            text.Append((i / 10f).ToString(CultureInfo.InvariantCulture)).AppendLine(" 0 0");
        }
        CubeLut lut = Parse(text.ToString());

        // The domain runs to 2, so 2 is a table's far end.
        Assert.Equal(0.1f, lut.Sample(new Rgb(2f, 0f, 0f)).R, 4);
        Assert.Equal(0.2f, lut.Sample(new Rgb(0f, 2f, 0f)).R, 4);
        Assert.Equal(0.4f, lut.Sample(new Rgb(0f, 0f, 2f)).R, 4);
        Assert.Equal(0.7f, lut.Sample(new Rgb(2f, 2f, 2f)).R, 4);
    }

    [Theory]
    [InlineData("LUT_3D_SIZE 2\n0 0 0\n", "needs 8 rows")]
    [InlineData("TITLE \"x\"\n", "no LUT_3D_SIZE")]
    [InlineData("0 0 0\nLUT_3D_SIZE 2\n", "line 1: colour values come before LUT_3D_SIZE")]
    [InlineData("LUT_3D_SIZE 2\n0 0 x\n", "line 2: expected three numbers")]
    [InlineData("LUT_3D_SIZE 1\n", "line 1: LUT_3D_SIZE has to be a whole number from 2 to 256")]
    [InlineData("LUT_3D_SIZE 2\nLUT_3D_SIZE 3\n", "line 2: a second LUT_3D_SIZE")]
    [InlineData("LUT_3D_SIZE 2\nDOMAIN_MIN 0 0\n", "line 2: DOMAIN_MIN needs three numbers")]
    public void Cube_errors_say_what_is_wrong(string text, string message)
    {
        var e = Assert.Throws<InvalidDataException>(() => Parse(text));
        Assert.Contains(message, e.Message);
    }

    // ---- CubeLut: sampling ----

    [Theory]
    [InlineData(0.75f, 0.5f, 0.25f, 0.625f, 0.5f, 0.25f)]   // between points: (0.25 + 1) / 2 on red, not 0.75²
    [InlineData(1f, 1f, 1f, 1f, 1f, 1f)]                     // the far end reads the last point exactly
    [InlineData(-1f, 2f, 0.5f, 0f, 1f, 0.5f)]                // outside the domain: its ends
    public void Cube_sample_blends_the_points_around_a_colour(float r, float g, float b, float er, float eg, float eb)
    {
        // Three points per channel; red's output is r² at them (0, 0.25, 1), green and blue pass through.
        var text = new StringBuilder().AppendLine("LUT_3D_SIZE 3");
        for (int bi = 0; bi < 3; bi++)
            for (int gi = 0; gi < 3; gi++)
                for (int ri = 0; ri < 3; ri++)
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", ri * ri / 4f, gi / 2f, bi / 2f));
        Rgb c = Parse(text.ToString()).Sample(new Rgb(r, g, b));
        Assert.Equal(er, c.R, 4);
        Assert.Equal(eg, c.G, 4);
        Assert.Equal(eb, c.B, 4);
    }

    private static CubeLut Parse(string text)
    {
        using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
        return CubeLut.Parse(reader);
    }
}

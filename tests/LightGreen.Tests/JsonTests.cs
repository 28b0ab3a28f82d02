// The rules Json keeps for the presets and filters files: what it writes and reads back, what a
// file may leave out, how a colour looks, and where its errors point.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using LightGreen.Core;
using LightGreen.Presets;
using UnityEngine;
using Xunit;

namespace LightGreen.Tests;

/// <summary>
/// Pins down Json as the presets and filters files use it. Serialize writes text, Parse turns text
/// into a tree, and FromTree maps that tree onto a type, carrying a path prefix for its messages.
/// The tests write files and read them back, then compare the text written a second time. They
/// check that floats ignore the current culture, how the output is laid out, that fields a file
/// leaves out keep their initial values, how colours read, and the exact wording of errors, named
/// by field path for wrong values and by line and column for malformed text.
/// </summary>
public class JsonTests
{
    /// <summary>
    /// Parsing and mapping are two steps; the empty prefix makes error paths start at the root
    /// field name, as in "times[2].sunColor.r".
    /// </summary>
    private static T Read<T>(string text) => (T)Json.FromTree(typeof(T), Json.Parse(text), "");

    // ---- Writing and reading back ----

    [Fact]
    public void The_default_files_read_back_to_the_same_values()
    {
        string presets = Json.Serialize(DefaultPresets.Create());
        string filters = Json.Serialize(DefaultFilters.Create());

        PresetFile file = Read<PresetFile>(presets);
        // Writing the read-back file again must give identical text, which catches any field that
        // is lost or written differently, not only the fields spot-checked below.
        Assert.Equal(presets, Json.Serialize(file));
        Assert.Equal(filters, Json.Serialize(Read<FilterFile>(filters)));
        Assert.Equal(2f, file.biomes.Single(b => b.biome == "Snow").saturation);
        Assert.Equal(new Color(0.03f, 0.06f, 0.18f), file.times.Single(t => t.name == "Night").skyColor);
    }

    [Fact]
    public void Floats_come_back_exactly_and_are_written_the_same_in_any_culture()
    {
        // 0.1 and 1/3 have no exact float form, Epsilon is the smallest subnormal, and 16777217
        // rounds to 16777216 as a float, so each one tests that the written digits read back to
        // the same bits.
        float[] awkward = { 0.1f, 1f / 3f, float.Epsilon, float.MaxValue, -1e-7f, 16777217f };
        CultureInfo before = CultureInfo.CurrentCulture;
        // German formatting uses a comma as the decimal separator, so culture-dependent writing
        // would give "0,5" and break both the text check and the read-back.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string text = Json.Serialize(new PhotoFilterPreset { curve = awkward, warmth = 0.5f });
            Assert.Contains("\"warmth\": 0.5,", text);
            Assert.Equal(awkward, Read<PhotoFilterPreset>(text).curve);
        }
        finally { CultureInfo.CurrentCulture = before; }
    }

    [Fact]
    public void Text_is_indented_one_field_a_line_with_colours_and_number_lists_on_one()
    {
        // The name holds quotes so the output must escape them.
        string text = Json.Serialize(new FilterFile { version = 4, filters = new[] { new PhotoFilterPreset { name = "Say \"hi\"", curve = new[] { 0f, 0.5f } } } });
        // Splitting on Environment.NewLine expects the writer to end its lines with the platform's
        // newline.
        string[] lines = text.Split(Environment.NewLine);

        Assert.Equal("{", lines[0]);
        // Each nesting level adds four spaces, so a field of a filter inside the filters list sits
        // twelve spaces in.
        Assert.Equal("    \"version\": 4,", lines[1]);
        Assert.Contains("            \"name\": \"Say \\\"hi\\\"\",", lines);
        Assert.Contains("            \"curve\": [0, 0.5],", lines);
        // The default split shadows are mid grey, written on one line with all four channels,
        // alpha included.
        Assert.Contains("            \"splitShadows\": { \"r\": 0.5, \"g\": 0.5, \"b\": 0.5, \"a\": 1 },", lines);
        // An empty list is written as [] on the field's own line.
        Assert.Contains("            \"gradient\": [],", lines);
    }

    // ---- Reading what a player wrote ----

    [Fact]
    public void A_field_the_file_leaves_out_keeps_its_initial_value()
    {
        // The unknown key is skipped without error, and the colour omits "a".
        TimePreset p = Read<TimePreset>("{ \"name\": \"Dusk\", \"sunIntensity\": 0.5, \"unknownKey\": [1], \"sunColor\": { \"r\": 1, \"g\": 0.5, \"b\": 0.25 } }");

        Assert.Equal("Dusk", p.name);
        Assert.Equal(0.5f, p.sunIntensity);
        // Neither sunElevation nor moonColor appears in the text, so both keep their initial
        // values.
        Assert.Equal(45f, p.sunElevation);
        Assert.Equal(new Color(0.36f, 0.48f, 0.62f), p.moonColor);
        // The colour's missing alpha keeps the 1 of Color.white, the field's initial value.
        Assert.Equal(new Color(1f, 0.5f, 0.25f, 1f), p.sunColor);
    }

    [Fact]
    public void Colours_read_from_r_g_b_a_in_lists_too()
    {
        PhotoFilterPreset p = Read<PhotoFilterPreset>("{ \"gradient\": [ { \"r\": 0.1, \"g\": 0.2, \"b\": 0.3, \"a\": 0.4 }, { \"r\": 1, \"g\": 1, \"b\": 1, \"a\": 1 } ] }");

        Assert.Equal(new[] { new Color(0.1f, 0.2f, 0.3f, 0.4f), Color.white }, p.gradient);
    }

    // ---- Errors ----

    public static TheoryData<Type, string, string> WrongValues => new TheoryData<Type, string, string>
    {
        { typeof(PresetFile), "{\"times\": [{}, {}, {\"sunColor\": {\"r\": \"red\"}}]}", "times[2].sunColor.r: expected a number, found \"red\"" },
        { typeof(PresetFile), "{\"biomes\": [{\"biome\": 3}]}", "biomes[0].biome: expected text in quotes, found 3" },
        { typeof(PresetFile), "{\"biomes\": {}}", "biomes: expected a list in [ ], found an object in { }" },
        { typeof(FilterFile), "{\"version\": 4.5}", "version: expected a whole number, found 4.5" },
        { typeof(FilterFile), "[]", "expected an object in { }, found a list in [ ]" },
    };

    [Theory]
    [MemberData(nameof(WrongValues))]
    public void A_wrong_value_is_named_by_its_path(Type type, string text, string message)
    {
        // Each text is well-formed, so Parse succeeds and the error can only come from FromTree.
        object tree = Json.Parse(text);

        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Json.FromTree(type, tree, "")).Message);
    }

    /// <summary>
    /// Lines and columns count from 1. For example, "[0.5, 1," is eight characters long, so the end
    /// of the text is reported at column 9, and the second "{" of "{} {}" is at column 4.
    /// </summary>
    [Theory]
    [InlineData("{\n    \"version\": 6,\n}", "line 3, column 1: expected a key in quotes, found '}'")]
    [InlineData("{ \"version\": 6 \"times\": [] }", "line 1, column 16: expected ',' or '}' after the value of \"version\", found '\"'")]
    [InlineData("{ \"name\": \"Dusk,\n  \"night\": 1 }", "line 1, column 17: expected a closing '\"' before the end of the line")]
    [InlineData("[0.5, 1,", "line 1, column 9: expected a value, found the end of the text")]
    [InlineData("{ \"night\": -.5 }", "line 1, column 13: expected a digit, found '.'")]
    [InlineData("{ \"night\": True }", "line 1, column 12: expected a value, found 'True'")]
    [InlineData("{} {}", "line 1, column 4: expected the end of the text, found '{'")]
    public void Malformed_text_is_named_by_line_and_column(string text, string message)
    {
        // These errors come from Parse alone, before any mapping onto a type.
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Json.Parse(text)).Message);
    }
}

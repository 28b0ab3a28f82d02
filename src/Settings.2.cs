/*
 * Holds every LightGreen setting as a static ConfigEntry and binds them to a BepInEx ConfigFile in
 * Bind, which has to run before any entry is read, since each field is null until then. Bind works
 * section by section, giving each entry a description and, where one is set, an acceptable-value
 * range or list that BepInEx uses to clamp what the file holds; Filters.Filter takes FilterChoices
 * so its list follows the filters found. Effect builds the shared [0, most] effect entries, the
 * HUD sizes go into an array indexed by HudPart, and DropRemovedSettings then clears retired keys
 * from the file.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LightGreen.Presets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LightGreen;

/// <summary>
/// One config entry per setting, each with its description and, where it has one, its range.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Assigned only in Bind; null! just quiets the nullable check, so a read before Bind gets null
    /// and the first member access throws.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    /// <summary>
    /// Stored in the config file by enum name, like the other enum entries: the keys, Time and
    /// AmbientOcclusionQuality.
    /// </summary>
    internal static ConfigEntry<NoticeTarget> Notices = null!;
    internal static ConfigEntry<float> NoticeDelay = null!;
    internal static ConfigEntry<bool> TimingLog = null!;

    // [Keys]
    internal static ConfigEntry<Key> ToggleKey = null!;
    /// <summary>
    /// Key values come from Unity's Input System, so the file holds names such as F9.
    /// </summary>
    internal static ConfigEntry<Key> TimeKey = null!;
    internal static ConfigEntry<Key> RainKey = null!;
    internal static ConfigEntry<Key> FilterKey = null!;

    // [TimeOfDay]: how the lighting and the sky should look.
    internal static ConfigEntry<TimeOfDay> Time = null!;
    internal static ConfigEntry<float> ProgressionMinutes = null!;
    internal static ConfigEntry<float> TransitionSeconds = null!;

    // [Brightness]: how bright daylight and night are, everywhere.
    internal static ConfigEntry<float> DayBrightness = null!;
    /// <summary>
    /// Day's range runs 0.5 to 1.5 but Night's reaches down to 0.25, so night can be made darker
    /// than day can.
    /// </summary>
    internal static ConfigEntry<float> NightBrightness = null!;

    // [Filters]: a photo filter on top of LightGreen's look.
    internal static ConfigEntry<string> Filter = null!;
    /// <summary>
    /// A 0 to 1 share of the chosen filter; at 0 nothing of it shows even with a Filter set.
    /// </summary>
    internal static ConfigEntry<float> FilterStrength = null!;

    // [Effects]: atmosphere and the photo modes.
    internal static ConfigEntry<float> ShadowTint = null!;
    /// <summary>
    /// Like the other floats bound through Effect, a multiplier where 1 is the tuned look and 0 is
    /// off.
    /// </summary>
    internal static ConfigEntry<float> ColorGrading = null!;
    internal static ConfigEntry<float> DistanceHaze = null!;
    internal static ConfigEntry<float> LensFlare = null!;
    internal static ConfigEntry<float> WaterTuning = null!;
    /// <summary>
    /// Stops at 3 rather than 4; each effect's top value is the most passed to Effect in Bind.
    /// </summary>
    internal static ConfigEntry<float> IceGlints = null!;
    internal static ConfigEntry<float> TiltShift = null!;
    internal static ConfigEntry<float> PhotoDepthOfField = null!;
    internal static ConfigEntry<float> Vignette = null!;
    internal static ConfigEntry<float> ChromaticAberration = null!;
    internal static ConfigEntry<float> AmbientOcclusion = null!;
    internal static ConfigEntry<float> EffectLights = null!;
    internal static ConfigEntry<float> BallGlow = null!;
    /// <summary>
    /// A bool beside BallGlow, bound directly because Effect only makes float entries.
    /// </summary>
    internal static ConfigEntry<bool> BallGlowOwnOnly = null!;
    internal static ConfigEntry<float> Lightning = null!;
    internal static ConfigEntry<float> CityNight = null!;
    /// <summary>
    /// Bound through Effect with its own scale text; 2, not 1, is its default.
    /// </summary>
    internal static ConfigEntry<float> Stars = null!;
    /// <summary>
    /// Rain, CartoonRain and Snow each default to 0; Bind only sets their ranges and doesn't itself
    /// keep them to one at a time.
    /// </summary>
    internal static ConfigEntry<float> Rain = null!;
    internal static ConfigEntry<float> Snow = null!;
    internal static ConfigEntry<float> CartoonRain = null!;
    internal static ConfigEntry<float> Footprints = null!;
    internal static ConfigEntry<float> FootprintSeconds = null!;
    /// <summary>
    /// An int range, unlike the float effects around it.
    /// </summary>
    internal static ConfigEntry<int> FootprintMax = null!;

    // [Shading]: what gets drawn at all.
    internal static ConfigEntry<bool> Grass = null!;

    // [Quality]: the cost-vs-sharpness trades.
    internal static ConfigEntry<int> SunShadowResolution = null!;
    /// <summary>
    /// 0 here selects the game's own shadow distance, not a zero shadow range.
    /// </summary>
    internal static ConfigEntry<float> SunShadowDistance = null!;
    /// <summary>
    /// Default Medium; with no acceptable-value list, the enum's own names bound the choices.
    /// </summary>
    internal static ConfigEntry<AOQuality> AmbientOcclusionQuality = null!;

    // [HUD]: per-element sizes in percent for the gameplay HUD: 100 is the game's size, 0 hides it.
    // Indexed by HudPart; one BepInEx entry per part makes each a slider in ConfigurationManager.
    internal static ConfigEntry<int>[] Hud = null!;

    // One line each, in HudPart's order.
    private static readonly string[] HudDescriptions =
    {
        "The top-left corner, all together: the hole progress bar (the bar, the flag and the players' portraits), the wind readout and the stroke count.",
        "The marker over the hole: its distance, the flag ring, and its arrow at the screen's edge when the hole is out of view.",
        "The marker over your ball: its distance, the ball ring, and its arrow at the screen's edge.",
        "\"Hold R to restart\".",
        "The item bar, bottom right: the four slots, the item's name and the angle badge (in a golf cart, its seats).",
        "The swing power meter beside the player.",
        "The wind readout beside the power meter while you swing.",
        "The swing angle, bottom right while you swing (the angle and its steps 1 to 4), and the angle arc shown while you change it.",
        "Control prompts in the bottom-left corner (\"Adjust Angle\") and in the middle of the screen.",
        "The names over other players.",
        "The team icons over your teammates (team modes).",
        "The objective, ball dispenser and homing-missile warning icons.",
        "The words that pop up over players (hits, knockouts and the like).",
        "The chat box: new lines, history, the typing field and \"to open chat\". While it's at 0, LightGreen's own messages show in the top-left corner instead.",
        "The game's event messages (knockouts, chip-ins, players finishing).",
        "The scoreboard (Tab).",
        "The icons of players speaking on voice chat.",
        "The hole's name, number and par at the start of a hole.",
        "The title at the start of a match.",
        "The red and blue team scores and pips (team modes).",
        "The stamina wheel while sprinting.",
        "The previous and next prompts while spectating.",
        "The quick chat wheel.",
        "Item crosshairs (railgun, rocket launcher, pistols and the like), the interact marker and lock-on markers. At 0 you aim those items without a crosshair.",
        "The Jumbo Burger giant-form countdown.",
        "The game's tip pop-ups (\"Cancel Swing: press F to cancel a charged swing\") and the tutorial's objective box.",
    };

    // Entries LightGreen no longer uses: dropped from the config file's orphaned entries.
    private static readonly ConfigDefinition[] Removed =
    {
        new("Effects", "FilmGrain"),
        new("Quality", "AmbientOcclusionIgnoresGrass"),
        new("Effects", "Snowfall"),
        new("HUD", "Strokes"),
        new("HUD", "Wind"),
    };

    /// <summary>
    /// Called with the plugin's ConfigFile; each Bind call returns the value saved in the file when
    /// there is one and the default given here otherwise, and the returned entry is what the fields
    /// keep.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // General first: the two global switches, then where a message is shown and how long a
        // burst of changes waits before posting.
        Enabled = config.Bind("General", "Enabled", true,
            "Turns LightGreen on. Off: the game looks exactly as it does without the mod.");
        Notices = config.Bind("General", "Notices", NoticeTarget.Chat,
            "Where LightGreen says what a key or a config edit changed (\"Filter: Noir\"). " +
            "Chat: a line in the game's chat box, seen only by you (the top-left corner when there " +
            "is no chat box). Screen: the top-left corner. Off: nowhere.");
        // A range clamps what the file holds: NoticeDelay = 5 reads back as 2, and -1 as 0.
        NoticeDelay = config.Bind("General", "NoticeDelay", 0.5f,
            new ConfigDescription(
                "Chat only: seconds to wait after the last key press before posting, so stepping " +
                "through filters posts one line, not one per press. 0 posts every change at once.",
                new AcceptableValueRange<float>(0f, 2f)));
        TimingLog = config.Bind("General", "TimingLog", false,
            "For finding hitches: every 10 s, logs the frames that took much longer than usual " +
            "(whatever the cause) and how much of each was LightGreen's own work, the garbage " +
            "collections (and whether one fell in that frame) and the managed heap's size. " +
            "Frames where LightGreen's work took over 2 ms are logged even when this is off.");

        // Keys: what steps through the looks while playing.
        ToggleKey = config.Bind("Keys", "ToggleKey", Key.F8,
            "Steps LightGreen while playing, to compare with the game's own look: on, then HUD only " +
            "(the game's own look with the [HUD] sizes), then off (the game's own look and HUD), " +
            "then on again.");
        // Defaults F9, F10 and F11 run on from ToggleKey's F8, so the four keys sit side by side.
        TimeKey = config.Bind("Keys", "TimeKey", Key.F9,
            "Steps through the times of day (it changes TimeOfDay.Time).");
        // The cycle it describes changes three Effects entries, Rain, CartoonRain and Snow, all
        // bound further down in this method.
        RainKey = config.Bind("Keys", "RainKey", Key.F10,
            "Steps the weather: clear, rain, cartoon rain, snow, then clear again (it changes " +
            "Effects.Rain, Effects.CartoonRain and Effects.Snow). Each comes back as heavy as it " +
            "last was, or 1.");
        FilterKey = config.Bind("Keys", "FilterKey", Key.F11,
            "Steps to the next photo filter (it changes Filters.Filter); with Shift, the previous one.");

        // TimeOfDay: how the sun, the sky and the weather should look.
        Time = config.Bind("TimeOfDay", "Time", TimeOfDay.HoleDefault,
            "HoleDefault keeps each hole's own sun and sky. Dawn, Morning, Noon, GoldenHour, Sunset, " +
            "BlueHour and Night move the sun and recolour the sky, light, haze and water. " +
            "Only you see it; nothing is sent to other players.");
        // Capped at 240 minutes, so a full day takes at most four hours when the time is set to
        // move.
        ProgressionMinutes = config.Bind("TimeOfDay", "ProgressionMinutes", 0f,
            new ConfigDescription(
                "Minutes for a full day (Dawn through Night and round again). 0 = the time stays put.",
                new AcceptableValueRange<float>(0f, 240f)));
        // Capped at 30 seconds, with 3 as the default blend length.
        TransitionSeconds = config.Bind("TimeOfDay", "TransitionSeconds", 3f,
            new ConfigDescription(
                "How long a change of time of day takes to blend in.",
                new AcceptableValueRange<float>(0f, 30f)));

        // Brightness: how bright daylight and night are, everywhere.
        DayBrightness = config.Bind("Brightness", "Day", 1f,
            new ConfigDescription(
                "How bright daylight is, on every hole and at every time of day: the sun, the fill " +
                "light, the sky and the haze together. 1 = as LightGreen and the hole have it. " +
                "Lights and glows aren't changed.",
                new AcceptableValueRange<float>(0.5f, 1.5f)));
        // Night floors at 0.25 against Day's 0.5, so nights can go darker than days; 1 on both
        // leaves them as tuned.
        NightBrightness = config.Bind("Brightness", "Night", 1f,
            new ConfigDescription(
                "How bright night is (lower = darker), at Night and on holes the game sets at night; " +
                "dusk falls between Day and Night. Lit windows, lampposts, glowing balls and explosions " +
                "keep their brightness, so they stand out more in a darker night.",
                new AcceptableValueRange<float>(0.25f, 1.5f)));

        // Filters: a photo filter on top of LightGreen's look; the list of values is every filter
        // LightGreen has found.
        Filter = config.Bind("Filters", "Filter", "None",
            new ConfigDescription(
                "A photo filter on top of LightGreen's look, like a photo editor's: None, a filter " +
                "from LightGreen.filters.json, or a .cube file in the LightGreen.filters folder (its " +
                "name without .cube). The list below is every filter LightGreen has found, kept up to " +
                "date as filters are added or removed. The HUD isn't filtered. Keys.FilterKey steps " +
                "through them.",
                new FilterChoices()));
        // Filters.Filter just above uses FilterChoices instead of a range: any non-blank string
        // passes and a blank one clamps to None, so a name for a filter not yet found still binds.
        FilterStrength = config.Bind("Filters", "Strength", 1f,
            new ConfigDescription(
                "How much of the photo filter shows: 0 = none, 1 = all of it.",
                new AcceptableValueRange<float>(0f, 1f)));

        // Effects: the look of the picture, and the photo modes.
        ShadowTint = Effect(config, "ShadowTint", 1f, 4f,
            "Shadows lean toward the biome's hue (cool in Snow, warm in Desert).");
        // With most at 3, over 2, Effect's default text here ends ' 0 = off, 1 = tuned, 2 =
        // double, up to 3.'; the {most:0} format prints 3f as 3.
        ColorGrading = Effect(config, "ColorGrading", 1f, 3f,
            "Per-biome and time-of-day white balance, saturation and contrast.");
        DistanceHaze = Effect(config, "DistanceHaze", 1f, 4f,
            "Distant terrain fades toward the horizon colour.");
        LensFlare = Effect(config, "LensFlare", 1f, 4f,
            "Streaks and ghosts when looking toward a low sun. Off in VR.");
        WaterTuning = Effect(config, "WaterTuning", 1f, 3f,
            "Sun highlights on water, and water that follows the time of day.");
        IceGlints = Effect(config, "IceGlints", 1f, 3f,
            "Sparkle on snow terrain. Halved in VR.");
        // With most at 2 the other wording is used, ' 0 = off, 1 = tuned, 2 = double (the most).',
        // and the range stops at 2.
        TiltShift = Effect(config, "TiltShift", 1f, 2f,
            "The hole-overview flyover looks like a miniature. Off in VR.");
        PhotoDepthOfField = Effect(config, "PhotoDepthOfField", 1f, 4f,
            "Photo mode focuses on what's in the middle of the frame and softens the rest. Off in VR.");
        // Vignette and ChromaticAberration default to 0, so these two start off while the effects
        // above start at their tuned 1.
        Vignette = Effect(config, "Vignette", 0f, 4f,
            "Darker screen corners, on top of the course's own. Off in VR.");
        ChromaticAberration = Effect(config, "ChromaticAberration", 0f, 4f,
            "Colour fringes at the screen edges. Off in VR.");
        AmbientOcclusion = Effect(config, "AmbientOcclusion", 1f, 4f,
            "Soft darkening where surfaces meet: under and around objects, in corners and crevices. " +
            "Uses the game's own ambient occlusion (HTrace AO), turned on for every course, with the " +
            "grass blades left out so open grass stays even. Off in VR.");
        EffectLights = Effect(config, "EffectLights", 1f, 4f,
            "Explosions light the ground and players around them for a moment (the big ones with " +
            "shadows), muzzle flashes pop, and rocket and freeze-bomb trails carry a light. Gentler " +
            "with the game's Explosion flashes option off. Needs the game's Dynamic Lighting setting on.");
        BallGlow = Effect(config, "BallGlow", 1f, 3f,
            "Balls glow evenly all over in the dark, your own the brightest, so they stay easy to find " +
            "at night. Off in daylight.");
        // Bound directly because it is a bool; Effect only makes float entries in [0, most].
        BallGlowOwnOnly = config.Bind("Effects", "BallGlowOwnOnly", false,
            "Only your own ball glows (a calmer scene in a crowded lobby).");
        Lightning = Effect(config, "Lightning", 1f, 3f,
            "The Thunderstorm item's lightning lights where it lands (with a shadow) and the ground " +
            "for a long way round, flickering two or three times. With the game's Explosion flashes " +
            "option off, and in VR, it is one gentle pulse instead. Needs the game's Dynamic Lighting " +
            "setting on.");
        // Stars has its own scale: 2 is the default, not double the tuned value.
        Stars = Effect(config, "Stars", 2f, 4f,
            "How bright the stars are at night: higher also brings out fainter ones. They come out " +
            "late at dusk and hide behind rain, snow and cartoon rain's cloud. Also on holes the game " +
            "sets at night.",
            scale: " 0 = no stars, 1 = the sky's own, 2 = double (the default), up to 4.");

        // The City holes' lit windows, headlights and lampposts at night.
        CityNight = Effect(config, "CityNight", 1f, 4f,
            "City holes at night, as the game's own night City holes look: building windows and " +
            "vehicle lights glow, lampposts light the street (the nearest with shadows), and bright " +
            "light blooms. Follows how dark it is; nothing by day. The lampposts need the game's " +
            "Dynamic Lighting setting on.");

        // Rain, cartoon rain and snow: all off by default, and at most one on at a time.
        Rain = Effect(config, "Rain", 0f, 3f,
            "Rain on every course: streaks, splashes where it lands, and a grey overcast sky. Surfaces " +
            "don't get wet. Off by default: it's only a look, and could be mistaken for the Thunderstorm " +
            "item. The value is how heavy. Keys.RainKey steps through clear, rain, cartoon rain and snow " +
            "while playing. Only one weather shows at a time: turning one on turns the others off.");
        // Shares Rain's 0 default and 0 to 3 range, so all three weathers start clear.
        CartoonRain = Effect(config, "CartoonRain", 0f, 3f,
            "Cartoon rain on every course: bold, bright white streaks, easier to see than Effects.Rain " +
            "but still rain, and a soft blue mist that keeps the colours bright. Off by default. The " +
            "value is how heavy. Keys.RainKey steps through clear, rain, cartoon rain and snow. Only one " +
            "weather shows at a time: turning one on turns the others off.");
        // The start-up preference (snow, then cartoon rain) lives only in the description; Bind
        // keeps all three values as the file holds them.
        Snow = Effect(config, "Snow", 0f, 3f,
            "Snow on every course: soft, round cartoon flakes drifting with the wind, a few big ones " +
            "close by, a bright, pale blue sky and slightly colder colours. Nothing settles on the " +
            "ground. Off by default. The value is how heavy. Keys.RainKey steps through clear, rain, " +
            "cartoon rain and snow. Only one weather shows at a time: turning one on turns the others " +
            "off, and if more than one is on when the game starts, snow is kept, then cartoon rain.");

        // Footprints in snow: how dark they are, how long one lasts and how many there can be at once.
        Footprints = Effect(config, "Footprints", 1f, 2f,
            "Footprints in snow last longer (Effects.FootprintSeconds) and show as blue-grey dents that read on " +
            "white, fading out at the end. Sand keeps the game's prints, and so does a player a " +
            "smoke bomb hides from you. The value is how dark the prints are.");
        // Seconds from 2 to 180; the floor of 2 matches the game's own print time the description
        // gives.
        FootprintSeconds = config.Bind("Effects", "FootprintSeconds", 45f,
            new ConfigDescription(
                "How long a footprint in snow lasts, in seconds (the game's last about 2).",
                new AcceptableValueRange<float>(2f, 180f)));
        // An int range: FootprintMax = 5000 in the file reads back as 2000, and 5 as 20.
        FootprintMax = config.Bind("Effects", "FootprintMax", 300,
            new ConfigDescription(
                "How many footprints in snow there can be at once; past it the oldest fade out. Lower " +
                "it for big lobbies on a slower PC.",
                new AcceptableValueRange<int>(20, 2000)));

        // Shading: what gets drawn at all.
        Grass = config.Bind("Shading", "Grass", true,
            "Draws the game's grass blades. false hides them: the terrain's own colour shows instead, " +
            "and drawing the grass costs nothing. The grass comes back with LightGreen off (ToggleKey).");

        // Quality: the cost-vs-sharpness trades; 0 keeps the game's setting.
        SunShadowResolution = config.Bind("Quality", "SunShadowResolution", 4096,
            new ConfigDescription(
                "Sun shadow map size in pixels: sharper shadows. 0 = the game's setting.",
                new AcceptableValueList<int>(0, 2048, 4096, 8192)));
        // Values over 500 clamp to 500; 0 hands the distance back to the game's setting.
        SunShadowDistance = config.Bind("Quality", "SunShadowDistance", 200f,
            new ConfigDescription(
                "How far away (metres) the sun still casts shadows. 0 = the game's setting.",
                new AcceptableValueRange<float>(0f, 500f)));
        // No acceptable-value list here either; AOQuality's names are the choices.
        AmbientOcclusionQuality = config.Bind("Quality", "AmbientOcclusionQuality", AOQuality.Medium,
            "Ambient occlusion detail. Low: quarter resolution, cheapest. Medium: half resolution. " +
            "High: full resolution.");

        // HUD: one size per part, bound in HudPart's order.
        Hud = new ConfigEntry<int>[Enum.GetValues(typeof(HudPart)).Length];
        // Enum.GetValues returns the members in order of value, so parts are bound from the lowest
        // up; indexing both Hud and HudDescriptions by (int)part needs HudPart to run 0 to n-1
        // with one description each, or the lookup throws IndexOutOfRangeException.
        foreach (HudPart part in Enum.GetValues(typeof(HudPart)))
        {
            // Each part's key is its enum name under [HUD], defaulting to 100; a part whose value
            // is 3 gets HudDescriptions[3] followed by the shared size text.
            Hud[(int)part] = config.Bind("HUD", part.ToString(), 100, new ConfigDescription(
                HudDescriptions[(int)part] + " Its size in percent: 100 = the game's size, " +
                "0 = hidden. Only you see it; Keys.ToggleKey's HUD only step keeps these sizes with " +
                "the game's own look.",
                new AcceptableValueRange<int>(0, 100)));
        }

        // Last, once every current entry is bound.
        DropRemovedSettings(config);
    }

    /// <summary>
    /// Removes each Removed definition from the ConfigFile's orphaned entries, the keys read from
    /// the file that no entry has bound, so a retired setting isn't written back on the next save;
    /// Bind calls it last so every current key is claimed first.
    /// </summary>
    private static void DropRemovedSettings(ConfigFile config)
    {
        // Any failure, from the reflection or from Save, is caught and logged, so Bind still
        // returns with every entry bound.
        try
        {
            // BepInEx has no public hook for dropping orphaned entries, hence the reflection.
            var orphans = Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            // A null result ends here quietly and leaves the file as it is.
            if (orphans == null) return;
            // Tracks whether any retired key was actually present.
            var dropped = false;
            // |= rather than || so every removed key is tried even after one succeeds; a
            // short-circuit would stop removing after the first hit.
            foreach (var removed in Removed) dropped |= orphans.Remove(removed);
            // Saves only when something was removed, so a file holding none of the retired keys
            // isn't rewritten on each start.
            if (dropped) config.Save();
        }
        catch (Exception e)
        {
            // Log may be unset, hence ?.; the warning carries only the exception's message, not
            // its stack.
            Plugin.Log?.LogWarning("Couldn't tidy removed settings from the config file: " + e.Message);
        }
    }

    /// <summary>Binds one effect's [0, most] value, with value as its default. By default the
    /// description says "0 = off, 1 = tuned, 2 = double, up to most" (or "... 2 = double (the most)."
    /// for a range topping out at 2); an effect whose values mean something else (Stars) passes scale.</summary>
    private static ConfigEntry<float> Effect(ConfigFile config, string key, float value, float most,
        string description, string scale = null) =>
        config.Bind("Effects", key, value, new ConfigDescription(
            description + (scale ?? (most > 2f
                ? $" 0 = off, 1 = tuned, 2 = double, up to {most:0}."
                : " 0 = off, 1 = tuned, 2 = double (the most).")),
            new AcceptableValueRange<float>(0f, most)));
}

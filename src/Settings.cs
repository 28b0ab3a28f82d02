/*
 * Declares every player-facing option as a static BepInEx config entry and binds them all in one
 * pass from Bind. Each field stays null until Bind runs, so Bind must run before anything reads a
 * setting. Bind groups the entries into sections (General, Keys, TimeOfDay, Brightness, Filters,
 * Effects, Shading, Quality, HUD) and attaches ranges or value lists that bound what the file may
 * hold. Every effect strength goes through the Effect helper, so their limits and range text come
 * out alike. The HUD entries come from a loop over HudPart, one per member. Finally
 * DropRemovedSettings strikes known obsolete keys from the file's orphan list and saves the file
 * if any were there.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LightGreen.Presets;
using UnityEngine.InputSystem;

namespace LightGreen;

/// <summary>
/// Everything the player can change, from the plugin's config file.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// The null! initialisers only satisfy the nullable checker: reading any of these before Bind
    /// has run throws a NullReferenceException.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<NoticeTarget> Notices = null!;
    internal static ConfigEntry<float> NoticeDelay = null!;
    internal static ConfigEntry<bool> TimingLog = null!;

    /// <summary>
    /// Each key is a Unity Input System Key; Key.None is an accepted value, and HudKey's
    /// description makes None mean the key is unused.
    /// </summary>
    internal static ConfigEntry<Key> ToggleKey = null!;
    internal static ConfigEntry<Key> HudKey = null!;
    internal static ConfigEntry<Key> TimeKey = null!;
    internal static ConfigEntry<Key> RainKey = null!;
    internal static ConfigEntry<Key> FilterKey = null!;

    internal static ConfigEntry<TimeOfDay> Time = null!;
    internal static ConfigEntry<float> ProgressionMinutes = null!;
    internal static ConfigEntry<float> TransitionSeconds = null!;

    /// <summary>
    /// Two entries declared in one statement; both are bound under the Brightness section, with
    /// different lower limits.
    /// </summary>
    internal static ConfigEntry<float> DayBrightness = null!, NightBrightness = null!;

    internal static ConfigEntry<string> Filter = null!;
    internal static ConfigEntry<float> FilterStrength = null!;

    /// <summary>
    /// All of these are effect strengths bound through Effect, so each lives in the Effects section
    /// with a range from 0 to that effect's own maximum.
    /// </summary>
    internal static ConfigEntry<float> ShadowTint = null!, ColorGrading = null!, DistanceHaze = null!,
        LensFlare = null!, WaterTuning = null!, IceGlints = null!, TiltShift = null!,
        PhotoDepthOfField = null!, Vignette = null!, ChromaticAberration = null!, AmbientOcclusion = null!;

    /// <summary>
    /// The section comes from Effect, not the field grouping: EffectLights, BallGlow, the weather
    /// and Footprints all land in Effects, and so does BallGlowOwnOnly, which is bound by hand.
    /// </summary>
    internal static ConfigEntry<float> EffectLights = null!;
    internal static ConfigEntry<float> BallGlow = null!;
    internal static ConfigEntry<bool> BallGlowOwnOnly = null!;
    internal static ConfigEntry<float> Lightning = null!, CityNight = null!, Stars = null!, Rain = null!, Snow = null!,
        CartoonRain = null!, Footprints = null!;
    /// <summary>
    /// FootprintSeconds and FootprintMax are bound directly rather than through Effect, because
    /// their ranges are not 0-based strengths.
    /// </summary>
    internal static ConfigEntry<float> FootprintSeconds = null!;
    internal static ConfigEntry<int> FootprintMax = null!;

    /// <summary>
    /// Grass sits in the Shading section while the two sun-shadow entries and
    /// AmbientOcclusionQuality sit in Quality, regardless of field order here.
    /// </summary>
    internal static ConfigEntry<bool> Grass = null!;
    internal static ConfigEntry<int> SunShadowResolution = null!;
    internal static ConfigEntry<float> SunShadowDistance = null!;
    internal static ConfigEntry<AOQuality> AmbientOcclusionQuality = null!;

    /// <summary>One size per piece of the game's own screen (0 to 100 percent; see <see cref="HudPart"/>).</summary>
    internal static ConfigEntry<int>[] Hud = null!;

    /// <summary>What each piece of the screen is, for the config file's comment line.</summary>
    private static readonly string[] HudDescriptions =
    {
        // HudPart order
        "The top-left corner, all together: the hole progress bar (the bar, the flag and the players' portraits), "
            + "the wind readout and the stroke count.",
        "The marker over the hole: its distance, the flag ring, and its arrow at the screen's edge when the hole "
            + "is out of view.",
        "The marker over your ball: its distance, the ball ring, and its arrow at the screen's edge.",
        "\"Hold R to restart\".",
        "The item bar, bottom right: the four slots, the item's name and the angle badge (in a golf cart, its seats).",
        "The swing power meter beside the player.",
        "The wind readout beside the power meter while you swing.",
        "The swing angle, bottom right while you swing (the angle and its steps 1 to 4), and the angle arc shown "
            + "while you change it.",
        "Control prompts in the bottom-left corner (\"Adjust Angle\"), in the middle of the screen, and over nearby "
            + "items and objects (\"[E]\").",
        "The names over other players.",
        "The team icons over your teammates (team modes).",
        "The objective, ball dispenser, homing-missile warning, ball deflection and customization icons.",
        "The words that pop up over players (hits, knockouts and the like).",
        "The chat box: new lines, history, the typing field and \"to open chat\". While it's at 0, LightGreen's own "
            + "messages show in the top-left corner instead.",
        "The game's event messages (knockouts, chip-ins, players finishing).",
        "The scoreboard (Tab).",
        "The icons of players speaking on voice chat.",
        "The hole's name, number and par at the start of a hole, including the flyover banner and \"Waiting for "
            + "players\".",
        "The tee-off countdown (5 to 1, \"GOLF!\") in the middle of the screen at the start of a hole.",
        "The hole countdown and \"Overtime\" at the top of the screen, and the \"Next hole in\" countdown after a "
            + "hole ends.",
        "The title at the start of a match.",
        "Gameplay status warnings and notices: out of bounds, ball returned, ahead of ball and team auto-balance.",
        "The vote-kick prompt.",
        "The red and blue team scores and pips (team modes).",
        "The stamina wheel while sprinting.",
        "The previous and next prompts while spectating.",
        "The quick chat wheel.",
        "Item crosshairs (railgun, rocket launcher, pistols and the like), the interact marker and lock-on markers. "
            + "At 0 you aim those items without a crosshair.",
        "The Jumbo Burger giant-form countdown.",
        "The Wall Staff wall duration countdown.",
        "The game's tip pop-ups (\"Cancel Swing: press F to cancel a charged swing\") and the tutorial's objective box.",
    };

    /// <summary>
    /// Binds every entry against the given file. BepInEx's Bind returns the value already stored
    /// under that section and key when there is one, so the defaults below apply only to keys the
    /// file lacks. Renaming a section or key here therefore starts that setting afresh and leaves
    /// the old line behind as an orphan.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // General first; the order of Bind calls is the order the entries are registered in.
        Enabled = config.Bind("General", "Enabled", true,
            "Turns LightGreen on. Off: the game looks exactly as it does without the mod.");
        Notices = config.Bind("General", "Notices", NoticeTarget.Chat,
            "Where LightGreen says what a key or a config edit changed (\"Filter: Noir\"). "
            + "Chat: a line in the game's chat box, seen only by you (the top-left corner when there is no chat "
            + "box). Screen: the top-left corner. Off: nowhere.");
        // AcceptableValueRange keeps the value between 0 and 2 seconds; an out-of-range value in
        // the file is clamped rather than rejected.
        NoticeDelay = config.Bind("General", "NoticeDelay", 0.5f, new ConfigDescription(
            "Chat only: seconds to wait after the last key press before posting, so stepping through filters "
            + "posts one line, not one per press. 0 posts every change at once.", new AcceptableValueRange<float>(0f, 2f)));
        TimingLog = config.Bind("General", "TimingLog", false,
            "For finding hitches: every 10 s, logs the frames that took much longer than usual (whatever the "
            + "cause) and how much of each was LightGreen's own work, the garbage collections (and whether one "
            + "fell in that frame) and the managed heap's size. Frames where LightGreen's work took over 2 ms "
            + "are logged even when this is off.");

        // Function keys F8 to F11 are the defaults; HudKey alone defaults to Key.None.
        ToggleKey = config.Bind("Keys", "ToggleKey", Key.F8,
            "Steps LightGreen while playing (Shift goes back): on, HUD only (vanilla visuals with [HUD] sizes), off (vanilla visuals "
            + "and HUD), on no HUD (LightGreen with the HUD hidden; chat hides after notices fade), off no HUD (vanilla visuals with the HUD hidden; chat hides after notices fade).");
        HudKey = config.Bind("Keys", "HudKey", Key.None,
            "Toggles between HUD and no HUD while keeping the current look (LightGreen stays LightGreen, vanilla stays vanilla). None disables it.");
        TimeKey = config.Bind("Keys", "TimeKey", Key.F9,
            "Steps through the times of day (it changes TimeOfDay.Time).");
        RainKey = config.Bind("Keys", "RainKey", Key.F10,
            "Steps the weather: clear, rain, cartoon rain, snow, then clear again (it changes Effects.Rain, Effects.CartoonRain and Effects.Snow). "
            + "Each comes back as heavy as it last was, or 1.");
        FilterKey = config.Bind("Keys", "FilterKey", Key.F11,
            "Steps to the next photo filter (it changes Filters.Filter); with Shift, the previous one.");

        // An enum-typed entry: the file stores the member name, so renaming a TimeOfDay member
        // makes a stored value unreadable.
        Time = config.Bind("TimeOfDay", "Time", TimeOfDay.HoleDefault,
            "HoleDefault keeps each hole's own sun and sky. Dawn, Morning, Noon, GoldenHour, Sunset, BlueHour and Night "
            + "move the sun and recolour the sky, light, haze and water. Only you see it; nothing is sent to other players.");
        // 0 to 240 minutes; at 0 the time stays put, and a value near the top means one day takes
        // up to four hours.
        ProgressionMinutes = config.Bind("TimeOfDay", "ProgressionMinutes", 0f,
            new ConfigDescription("Minutes for a full day (Dawn through Night and round again). 0 = the time stays put.",
                new AcceptableValueRange<float>(0f, 240f)));
        TransitionSeconds = config.Bind("TimeOfDay", "TransitionSeconds", 3f,
            new ConfigDescription("How long a change of time of day takes to blend in.", new AcceptableValueRange<float>(0f, 30f)));

        // Day is bounded 0.5 to 1.5, while Night below allows down to 0.25 so night can go darker
        // than day can.
        DayBrightness = config.Bind("Brightness", "Day", 1f, new ConfigDescription(
            "How bright daylight is, on every hole and at every time of day: the sun, the fill light, the sky and the "
            + "haze together. 1 = as LightGreen and the hole have it. Lights and glows aren't changed.",
            new AcceptableValueRange<float>(0.5f, 1.5f)));
        NightBrightness = config.Bind("Brightness", "Night", 1f, new ConfigDescription(
            "How bright night is (lower = darker), at Night and on holes the game sets at night; dusk falls between Day and "
            + "Night. Lit windows, lampposts, glowing balls and explosions keep their brightness, so they stand out more "
            + "in a darker night.",
            new AcceptableValueRange<float>(0.25f, 1.5f)));

        // A string entry whose acceptable values come from a FilterChoices instance, passed where
        // BepInEx takes an AcceptableValueBase, rather than from a fixed range.
        Filter = config.Bind("Filters", "Filter", "None", new ConfigDescription(
            "A photo filter on top of LightGreen's look, like a photo editor's: None, a filter from " +
            "LightGreen.filters.json, or a .cube file in the LightGreen.filters folder (its name without .cube). "
            + "The list below is every filter LightGreen has found, kept up to date as filters are added or "
            + "removed. The HUD isn't filtered. Keys.FilterKey steps through them.",
            new FilterChoices()));
        FilterStrength = config.Bind("Filters", "Strength", 1f,
            new ConfigDescription("How much of the photo filter shows: 0 = none, 1 = all of it.",
                new AcceptableValueRange<float>(0f, 1f)));

        // Example of the helper: ShadowTint with default 1 and maximum 4 gets the text " 0 = off,
        // 1 = tuned, 2 = double, up to 4." appended and a 0 to 4 range.
        ShadowTint = Effect(config, "ShadowTint", 1f, 4f, "Shadows lean toward the biome's hue (cool in Snow, warm in Desert).");
        ColorGrading = Effect(config, "ColorGrading", 1f, 3f, "Per-biome and time-of-day white balance, saturation and contrast.");
        DistanceHaze = Effect(config, "DistanceHaze", 1f, 4f, "Distant terrain fades toward the horizon colour.");
        LensFlare = Effect(config, "LensFlare", 1f, 4f, "Streaks and ghosts when looking toward a low sun. Off in VR.");
        WaterTuning = Effect(config, "WaterTuning", 1f, 3f, "Sun highlights on water, and water that follows the time of day.");
        IceGlints = Effect(config, "IceGlints", 1f, 3f, "Sparkle on snow terrain. Halved in VR.");
        // TiltShift's maximum is 2, which is not above 2, so Effect appends " 0 = off, 1 = tuned,
        // 2 = double (the most)." instead of the "up to" form.
        TiltShift = Effect(config, "TiltShift", 1f, 2f, "The hole-overview flyover looks like a miniature. Off in VR.");
        PhotoDepthOfField = Effect(config, "PhotoDepthOfField", 1f, 4f,
            "Photo mode focuses on what's in the middle of the frame and softens the rest. Off in VR.");
        // Vignette and ChromaticAberration default to 0, so they stay off until a player raises
        // them.
        Vignette = Effect(config, "Vignette", 0f, 4f, "Darker screen corners, on top of the course's own. Off in VR.");
        ChromaticAberration = Effect(config, "ChromaticAberration", 0f, 4f,
            "Colour fringes at the screen edges. Off in VR.");
        // This strength is multiplied by the biome's own ambient occlusion value in
        // AmbientOcclusion.Apply; at 0 the volume is never enabled.
        AmbientOcclusion = Effect(config, "AmbientOcclusion", 1f, 4f,
            "Soft darkening where surfaces meet: under and around objects, in corners and crevices. Uses the game's own "
            + "ambient occlusion (HTrace AO), turned on for every course, with the grass blades left out so open grass "
            + "stays even. Off in VR.");

        EffectLights = Effect(config, "EffectLights", 1f, 4f,
            "Explosions, shield breaks, muzzle flashes, beams, camera flashes, armed mines and item pickups light their "
            + "surroundings (the biggest explosions with shadows); fireballs, trails, burning players, shields, rail"
            + "gun charges, switcheroo tethers, rocket thrusters, lava geysers and golf cart headlights at night carry "
            + "moving lights. Gentler with the game's Explosion flashes option off (camera flashes also soften when "
            + "the game's Camera flashes option is off or in VR). Needs the game's Dynamic Lighting setting on.");
        BallGlow = Effect(config, "BallGlow", 1f, 3f,
            "Balls glow evenly all over in the dark, your own the brightest, so they stay easy to find at night. Off in daylight.");
        // A plain bool bound by hand into the Effects section, since Effect only makes float
        // strengths.
        BallGlowOwnOnly = config.Bind("Effects", "BallGlowOwnOnly", false, "Only your own ball glows (a calmer scene in a crowded lobby).");
        Lightning = Effect(config, "Lightning", 1f, 3f,
            "The Thunderstorm item's lightning lights where it lands (with a shadow) and the ground for a long way "
            + "round, flickering two or three times. With the game's Explosion flashes option off, it is one gentle "
            + "pulse instead; in VR, one gentle pulse at half brightness. Needs the game's Dynamic Lighting setting on.");
        // The only effect that passes its own scale text; it replaces the generic range line, and
        // its default is 2 rather than 1.
        Stars = Effect(config, "Stars", 2f, 4f,
            "How bright the stars are at night: higher also brings out fainter ones. They come out late at dusk and "
            + "hide behind rain, snow and cartoon rain's cloud. Also on holes the game sets at night.",
            " 0 = no stars, 1 = the sky's own, 2 = double (the default), up to 4.");
        CityNight = Effect(config, "CityNight", 1f, 4f,
            "City holes at night, as the game's own night City holes look: building windows and vehicle lights glow, "
            + "lampposts light the street (the nearest with shadows), and bright light blooms. Follows how dark it is; "
            + "nothing by day. The lampposts need the game's Dynamic Lighting setting on.");
        // Rain, CartoonRain and Snow all default to 0, so every course starts clear until a player
        // raises one or steps the weather with RainKey.
        Rain = Effect(config, "Rain", 0f, 3f,
            "Rain on every course: streaks, splashes where it lands, and a grey overcast sky. Surfaces don't get wet. "
            + "Off by default: it's only a look, and could be mistaken for the Thunderstorm item. The value is how "
            + "heavy. Keys.RainKey steps through clear, rain, cartoon rain and snow while playing. Only one weather "
            + "shows at a time: turning one on turns the others off.");
        CartoonRain = Effect(config, "CartoonRain", 0f, 3f,
            "Cartoon rain on every course: bold, bright white streaks, easier to see than Effects.Rain but still rain, and a "
            + "soft blue mist that keeps the colours bright. Off by default. The value is how heavy. Keys.RainKey "
            + "steps through clear, rain, cartoon rain and snow. Only one weather shows at a time: turning one on turns "
            + "the others off.");
        Snow = Effect(config, "Snow", 0f, 3f,
            "Snow on every course: soft, round cartoon flakes drifting with the wind, a few big ones close by, a "
            + "bright, pale blue sky and slightly colder colours. Nothing settles on the ground. Off by default. The value is how heavy. Keys.RainKey "
            + "steps through clear, rain, cartoon rain and snow. Only one weather shows at a time: turning one on turns the others off, "
            + "and if more than one is on when the game starts, snow is kept, then cartoon rain.");
        // Footprints' maximum is 2, so it gets the "(the most)" range text.
        Footprints = Effect(config, "Footprints", 1f, 2f,
            "Footprints in snow last longer (Effects.FootprintSeconds) and show as blue-grey dents that read on white, fading "
            + "out at the end. Sand keeps the game's prints, and so does a player a smoke bomb hides from you. The "
            + "value is how dark the prints are.");
        FootprintSeconds = config.Bind("Effects", "FootprintSeconds", 45f,
            new ConfigDescription("How long a footprint in snow lasts, in seconds (the game's last about 2).", new AcceptableValueRange<float>(2f, 180f)));
        // An int range of 20 to 2000 footprints; values outside it are clamped into that range.
        FootprintMax = config.Bind("Effects", "FootprintMax", 300,
            new ConfigDescription("How many footprints in snow there can be at once; past it the oldest fade out. Lower it for big lobbies on a slower PC.", new AcceptableValueRange<int>(20, 2000)));

        Grass = config.Bind("Shading", "Grass", true,
            "Draws the game's grass blades. false hides them: the terrain's own colour shows instead, and drawing the grass costs nothing. The grass comes back with LightGreen off (ToggleKey).");
        // AcceptableValueList limits the value to the four listed sizes, with 0 standing for the
        // game's own setting.
        SunShadowResolution = config.Bind("Quality", "SunShadowResolution", 4096, new ConfigDescription(
            "Sun shadow map size in pixels: sharper shadows. 0 = the game's setting.", new AcceptableValueList<int>(0, 2048, 4096, 8192)));
        SunShadowDistance = config.Bind("Quality", "SunShadowDistance", 200f, new ConfigDescription(
            "How far away (metres) the sun still casts shadows. 0 = the game's setting.", new AcceptableValueRange<float>(0f, 500f)));

        // Bound without a ConfigDescription range: enum entries accept only the AOQuality member
        // names.
        AmbientOcclusionQuality = config.Bind("Quality", "AmbientOcclusionQuality", AOQuality.Medium,
            "Ambient occlusion detail. Low: quarter resolution, cheapest. Medium: half resolution. High: full resolution.");

        // Enum.GetValues gives every HudPart member. Hud and HudDescriptions are both indexed by
        // each member's numeric value, so HudPart must run 0 to count-1 without gaps, and
        // HudDescriptions must hold one line per member in the same order. A description missing
        // at the end throws IndexOutOfRangeException here.
        var parts = (HudPart[])Enum.GetValues(typeof(HudPart));
        Hud = new ConfigEntry<int>[parts.Length];
        foreach (HudPart part in parts)
        {
            // The key is the member's name, so renaming a HudPart member creates a new key at 100
            // and leaves the old line orphaned unless it is added to Removed. Example: a saved
            // value of 40 under a renamed member's old name is ignored, and the part shows at 100.
            Hud[(int)part] = config.Bind("HUD", part.ToString(), 100, new ConfigDescription(
                HudDescriptions[(int)part] + " Its size in percent: 100 = the game's size, 0 = hidden. Only you see it; "
                + "Keys.ToggleKey's HUD only step keeps these sizes with the game's own look.",
                new AcceptableValueRange<int>(0, 100)));
        }

        // Runs after every entry is bound, so the only entries it strikes are obsolete keys that
        // nothing binds any more.
        DropRemovedSettings(config);
    }

    /// <summary>
    /// Settings LightGreen no longer has, dropped from its file's list of remembered (orphaned) entries, and the file
    /// saved when any was there.
    /// </summary>
    private static void DropRemovedSettings(ConfigFile config)
    {
        // OrphanedEntries is not public on ConfigFile, so it is read through Harmony's Traverse by
        // name. Any failure is only logged as a warning, because every setting is already bound
        // and usable at this point.
        try
        {
            // The orphan dictionary holds lines the file had but nothing has bound; if the
            // property cannot be found, the value comes back null and nothing is touched.
            var orphans = Traverse.Create(config).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
            if (orphans == null) return;

            bool removed = false;
            // |= is used instead of || so every obsolete key is removed, not just the first one
            // found. Example: a file holding only Effects.Snowfall removes that one key, leaves
            // removed true, and saves once.
            foreach (var gone in Removed) removed |= orphans.Remove(gone);
            if (removed) config.Save();
        }
        catch (Exception ex)
        {
            // Log may be null if logging has not been set up, hence the null-conditional call.
            Plugin.Log?.LogWarning("Couldn't tidy removed settings from the config file: " + ex.Message);
        }
    }

    /// <summary>Old setting names: film grain, ambient occlusion ignoring grass, snowfall, the HUD's Strokes and Wind entries.</summary>
    private static readonly ConfigDefinition[] Removed =
    {
        new ConfigDefinition("Effects", "FilmGrain"),
        new ConfigDefinition("Quality", "AmbientOcclusionIgnoresGrass"),
        new ConfigDefinition("Effects", "Snowfall"),
        new ConfigDefinition("HUD", "Strokes"),
        new ConfigDefinition("HUD", "Wind"),
    };

    /// <summary>A 0–<paramref name="most"/> strength in the Effects section.</summary>
    private static ConfigEntry<float> Effect(ConfigFile config, string key, float value, float most, string description, string? scale = null)
    {
        // 0 is off, 1 the tuned look and 2 double; the stronger effects go further up.
        string range = scale ?? (most > 2f
            ? $" 0 = off, 1 = tuned, 2 = double, up to {most:0}."
            : " 0 = off, 1 = tuned, 2 = double (the most).");
        // Every strength is bound in the Effects section with range 0 to most. The value passed in
        // is only the default for a file that lacks the key.
        return config.Bind("Effects", key, value, new ConfigDescription(description + range,
            new AcceptableValueRange<float>(0f, most)));
    }
}

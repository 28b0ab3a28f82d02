/*
 * Lists the selectable times of day in order through the day, with HoleDefault at 0.
 */
namespace LightGreen.Presets;

public enum TimeOfDay {
    HoleDefault = 0,
    Dawn = 1,
    Morning = 2,
    Noon = 3,
    GoldenHour = 4,
    Sunset = 5,
    BlueHour = 6,
    Night = 7,
}

/*
 * Hours of day a preset can pick; HoleDefault, value zero, is default.
 */
namespace LightGreen.Presets;

public enum TimeOfDay
{
    HoleDefault = 0,
    Dawn = 1,
    Morning = 2,
    Noon = 3,
    GoldenHour = 4,
    Sunset = 5,
    BlueHour = 6,
    Night = 7,
}

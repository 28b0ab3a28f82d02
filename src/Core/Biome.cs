/*
 * Lists the course settings, with None at 0 and Unknown at 8 as their own values.
 */
namespace LightGreen.Core;

internal enum Biome {
    None = 0,
    DrivingRange = 1,
    Coast = 2,
    Forest = 3,
    Desert = 4,
    Snow = 5,
    City = 6,
    Lava = 7,
    Unknown = 8,
}

/*
 * Names each biome; City gets night bloom, DrivingRange skips course grading.
 */
namespace LightGreen.Core;

internal enum Biome
{
    None = 0,
    DrivingRange = 1,
    Coast = 2,
    Forest = 3,
    Desert = 4,
    Snow = 5,
    City = 6,
    Unknown = 7,
}

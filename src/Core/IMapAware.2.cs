/*
 * Biome and hole change hooks; WeatherSky then sets running weather instantly.
 */
namespace LightGreen.Core;

internal interface IMapAware
{
    void OnBiomeChanged();
    void OnHoleChanged();
}

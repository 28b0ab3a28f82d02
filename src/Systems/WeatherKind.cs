/*
 * The weather types, from Clear at 0 through Rain and CartoonRain to Snow.
 */
namespace LightGreen.Systems;

internal enum WeatherKind {
    Clear = 0,
    Rain = 1,
    CartoonRain = 2,
    Snow = 3,
}

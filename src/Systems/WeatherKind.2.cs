/*
 * Weather.Next cycles Clear, Rain, CartoonRain, Snow; Clear means nothing falls.
 */
namespace LightGreen.Systems;

internal enum WeatherKind
{
    Clear = 0,
    Rain = 1,
    CartoonRain = 2,
    Snow = 3,
}

/*
 * Declares two callbacks, one for a change of biome and one for a change of hole.
 */
namespace LightGreen.Core;

internal interface IMapAware {
    void OnBiomeChanged();
    void OnHoleChanged();
}

/*
 * A switchable effect: Apply sets it, Restore hands back stock state.
 */
namespace LightGreen.Core;

internal interface IFeature
{
    string Name { get; }
    void Apply();
    void Restore();
}

/*
 * Declares a named unit with Apply and Restore methods, whose work is left to each implementer.
 */
namespace LightGreen.Core;

internal interface IFeature {
    string Name { get; }
    void Apply();
    void Restore();
}

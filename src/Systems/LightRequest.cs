/*
 * Plain data for one requested light: position, colour, intensity, range, shadows and spot angle,
 * a Rotation paired with the HasRotation flag, and Priority and Rank values. As a struct, it is
 * copied on assignment.
 */
namespace LightGreen.Systems;

using Color = UnityEngine.Color;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

internal struct LightRequest {
    internal Vector3 Position;
    internal Color Color;
    internal float Intensity;
    internal float Range;
    internal bool Shadows;
    internal float Priority;
    internal float SpotAngle;
    internal bool HasRotation;
    internal Quaternion Rotation;
    internal float Rank;
}

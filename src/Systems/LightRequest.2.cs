/*
 * A light to place: where, colour, strength, reach, shadowing, cone and ordering values.
 */
using UnityEngine;

namespace LightGreen.Systems;

internal struct LightRequest
{
    internal Vector3 Position;
    internal Color Color;
    internal float Intensity;
    internal float Range;
    internal bool Shadows;
    internal float Priority;
    internal float SpotAngle;
    internal float Rank;
}

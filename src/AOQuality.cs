/*
 * Three quality levels ordered by value, from Low at 0 to High at 2.
 */
namespace LightGreen;

internal enum AOQuality {
    Low = 0,
    Medium = 1,
    High = 2,
}

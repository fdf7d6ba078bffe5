/*
 * Each layer is its own bit, so layers combine with OR, and All sets all five.
 */
namespace TheIsleOverlay.Core;

/// <summary>The large map's optional layers.</summary>
[Flags]
public enum MapLayers
{
    None = 0,
    Friends = 1,
    Sanctuary = 2,
    Migration = 4,
    Patrol = 8,
    Names = 16,
    All = Friends | Sanctuary | Migration | Patrol | Names,
}

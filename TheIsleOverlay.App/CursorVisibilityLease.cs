/*
 * Raises a cursor display counter through the given delegate until it is no longer negative, at
 * most 64 calls, and counts each net raise in Raised so Restore can undo exactly that many.
 */
using System;

namespace TheIsleOverlay.App;

internal sealed class CursorVisibilityLease
{
    private const int MaximumSteps = 64;
    private readonly Func<bool, int> _showCursor;

    internal CursorVisibilityLease(Func<bool, int> showCursor)
    {
        _showCursor = showCursor ?? throw new ArgumentNullException(nameof(showCursor));
    }

    internal int Raised { get; private set; }

    internal void EnsureVisible()
    {
        var counter = _showCursor(true);
        Raised++;
        while (counter < 0 && Raised < MaximumSteps)
        {
            counter = _showCursor(true);
            Raised++;
        }
        // A first call returning 1 means the counter already stood at zero, so one hide is undone
        // and Raised ends at 0.
        if (counter > 0)
        {
            _showCursor(false);
            Raised--;
        }
    }

    internal void Restore()
    {
        while (Raised > 0)
        {
            _showCursor(false);
            Raised--;
        }
    }
}

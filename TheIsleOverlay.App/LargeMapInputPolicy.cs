/*
 * Stateless rules for the large map overlay: whether to make it interactive, retry activation or
 * close it, plus checks on style bits and cursor clipping.
 */
using System;

namespace TheIsleOverlay.App;

internal static class LargeMapInputPolicy
{
    internal const int MaximumActivationAttempts = 4;
    internal static readonly TimeSpan ActivationGrace = TimeSpan.FromMilliseconds(1500);
    internal static readonly TimeSpan RetrySpacing = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Overlay focus is checked before game focus. In the first 1.5 s, retries are 300 ms apart and
    /// capped at four. Example: at 700 ms, 2 attempts retry (700 ≥ 600) and 3 wait (700 &lt; 900).
    /// Later, it closes only if the map was interactive.
    /// </summary>
    internal static LargeMapInputAction Decide(
        bool large,
        bool overlayForeground,
        bool gameForeground,
        bool wasInteractive,
        TimeSpan sinceOpen,
        int attempts)
    {
        if (!large)
        {
            return LargeMapInputAction.None;
        }
        if (overlayForeground)
        {
            return LargeMapInputAction.Interactive;
        }
        if (!gameForeground)
        {
            return LargeMapInputAction.None;
        }
        if (sinceOpen < ActivationGrace)
        {
            if (attempts >= MaximumActivationAttempts
                || sinceOpen < RetrySpacing * Math.Max(0, attempts))
            {
                return LargeMapInputAction.None;
            }
            return LargeMapInputAction.RetryActivation;
        }
        return wasInteractive ? LargeMapInputAction.Close : LargeMapInputAction.None;
    }

    /// <summary>
    /// Either the no-activate or the transparent bit blocks interaction.
    /// </summary>
    internal static bool NeedsInteractiveStyleRepair(int exStyle)
    {
        return (exStyle & (OverlayMapNative.WsExNoActivate | OverlayMapNative.WsExTransparent)) != 0;
    }

    /// <summary>
    /// True when the clip rectangle lies inside the screen edge on any side; a non-positive screen
    /// size counts as confined.
    /// </summary>
    internal static bool IsCursorConfined(
        int left,
        int top,
        int right,
        int bottom,
        int screenLeft,
        int screenTop,
        int screenWidth,
        int screenHeight)
    {
        if (screenWidth <= 0 || screenHeight <= 0)
        {
            return true;
        }
        return left > screenLeft
            || top > screenTop
            || right < screenLeft + screenWidth
            || bottom < screenTop + screenHeight;
    }
}

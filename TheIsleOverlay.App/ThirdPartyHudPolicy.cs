/*
 * Turns process, module and window facts gathered elsewhere into yes/no HUD guard decisions,
 * without reading anything from the OS. Every name comparison runs on the output of
 * `NormalizeProcessName`, with built-in lists and the session's `HudGuardRules` lists checked side
 * by side. A known-HUD match is suppressed when the process is the launcher itself. A window
 * becomes an overlay candidate only after visibility, style, overlap and allowlist checks, and
 * `OverlayPersisted` then requires it to stay for `OverlayPersistence` before it counts.
 */
using System.IO;
using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// Pure HUD Guard policy for the launcher process. Scanner owns OS reads; this
/// class only turns already collected values into deterministic launch signals.
/// </summary>
internal static class ThirdPartyHudPolicy
{
    /// <summary>
    /// `OverlayPersisted` compares the time since an overlay was first seen against this span.
    /// </summary>
    internal static readonly TimeSpan OverlayPersistence = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The entries are already lowercase with ".exe", because lookups compare them ordinally
    /// against normalized names. "tellelia.exe" also appears in `OwnExecutableNames`, so the
    /// launcher itself is excluded only through the `IsOwnLauncher` check.
    /// </summary>
    internal static readonly string[] BuiltInHudProcessNames =
    {
        "tellelia.exe",
        "norvevio.exe",
        "theisleoverlay.exe",
        "theisleradar.exe",
        "isleradar.exe",
        "isleassist.exe",
        "islepilot.exe",
        "theislehud.exe",
        "islehud.exe",
        "islemap.exe",
        "theislemap.exe",
        "isleoverlay.exe",
    };

    internal static readonly string[] OwnExecutableNames =
    {
        "tellelia.exe",
        "cyroviolauncher.exe",
    };

    /// <summary>
    /// These are compared with a module's lowercased file name, with any directory removed.
    /// </summary>
    internal static readonly string[] CaptureModules = { "wpcap.dll", "packet.dll" };

    internal const string OwnDescriptionPrefix = "CyroVio";
    internal const string GameProcessName = "theisleclient-win64-shipping.exe";
    /// <summary>
    /// The shared area must be at least this wide and this tall, in the same units as the
    /// rectangles passed in.
    /// </summary>
    internal const int OverlayMinimumEdge = 32;

    /// <summary>
    /// The sets use ordinal comparison, so entries must stay lowercase with ".exe" to match
    /// normalized names.
    /// </summary>
    private static readonly HashSet<string> CaptureAllowlist = new(StringComparer.Ordinal)
    {
        "npcaphelper.exe",
        "npfinstall.exe",
        "npcap-installer.exe",
    };

    private static readonly HashSet<string> OverlayAllowlist = new(StringComparer.Ordinal)
    {
        "steam.exe",
        "steamwebhelper.exe",
        "gameoverlayui.exe",
        "gameoverlayui64.exe",
        "discord.exe",
        "discordptb.exe",
        "discordcanary.exe",
        "nvidia share.exe",
        "nvidia overlay.exe",
        "nvidia app.exe",
        "nvcontainer.exe",
        "nvsphelper64.exe",
        "nvoawrappercache.exe",
        "radeonsoftware.exe",
        "amdrsserv.exe",
        "amdow.exe",
        "amdrssrcext.exe",
        "amddvr.exe",
        "cncmd.exe",
        "gamebar.exe",
        "gamebarftserver.exe",
        "gamebarpresencewriter.exe",
        "xboxgamebarwidgets.exe",
        "xboxpcapp.exe",
        "obs64.exe",
        "obs32.exe",
        "obs.exe",
        "streamlabs obs.exe",
        "streamlabs desktop.exe",
        "bdcam.exe",
        "bandicam.exe",
        "mumble.exe",
        "explorer.exe",
        "dwm.exe",
        "shellexperiencehost.exe",
        "startmenuexperiencehost.exe",
        "searchhost.exe",
        "searchapp.exe",
        "textinputhost.exe",
        "ctfmon.exe",
        "lockapp.exe",
        "applicationframehost.exe",
        "screenclippinghost.exe",
        "snippingtool.exe",
        "magnify.exe",
        "osk.exe",
        "narrator.exe",
        "taskmgr.exe",
        "sihost.exe",
        "csrss.exe",
        "winlogon.exe",
        "msiafterburner.exe",
        "rtss.exe",
        "rtsshooksloader64.exe",
        "encoderserver.exe",
        "medal.exe",
        "sharex.exe",
        "rainmeter.exe",
        "lghub.exe",
        "lghub_agent.exe",
        "razercortex.exe",
        "armourycrate.exe",
        "easyanticheat.exe",
        "easyanticheat_eos.exe",
        "unrealcefsubprocess.exe",
        "crashreportclient.exe",
    };

    /// <summary>
    /// These are matched with an ordinal `StartsWith` against the normalized name, so, for example,
    /// "razersynapse.exe" passes.
    /// </summary>
    private static readonly string[] OverlayAllowPrefixes =
        { "powertoys", "steelseries", "nvidia", "xboxgamebar", "razer" };

    internal static string NormalizeProcessName(string? name)
    {
        // The directory is stripped and the name lowercased: " C:\Games\IsleMap.EXE " becomes
        // "islemap.exe", and "IsleMap" gets ".exe" appended.
        var value = Path.GetFileName((name ?? string.Empty).Trim()).ToLowerInvariant();
        if (value.Length == 0)
            return string.Empty;
        return value.EndsWith(".exe", StringComparison.Ordinal) ? value : $"{value}.exe";
    }

    internal static bool IsOwnLauncher(
        LauncherProcessIdentity process,
        LauncherSelfIdentity self
    )
    {
        // Runtime identity is checked before file metadata and executable basename.
        if (process.ProcessId == self.ProcessId)
            return true;

        // Matching the launcher's executable path identifies a second instance started from the
        // same file.
        if (SamePath(process.ProcessPath, self.ExecutablePath))
            return true;

        // A blank hash never matches. While the self hash is still null, this step fails and the
        // later checks decide.
        if (
            !string.IsNullOrWhiteSpace(process.Sha256)
            && string.Equals(process.Sha256, self.Sha256, StringComparison.OrdinalIgnoreCase)
        )
        {
            return true;
        }

        // A file description starting with the own prefix, ignoring case and leading whitespace,
        // counts as the launcher.
        var description = process.FileMetadata?.Description;
        if (
            description is not null
            && description
                .Trim()
                .StartsWith(OwnDescriptionPrefix, StringComparison.OrdinalIgnoreCase)
        )
        {
            return true;
        }

        // The bare name is trusted only when neither a hash nor file metadata was collected. A
        // process named like the launcher but with a different hash falls through to false.
        return OwnExecutableNames.Contains(
                NormalizeProcessName(process.ProcessName),
                StringComparer.Ordinal
            )
            && process.Sha256 is null
            && process.FileMetadata is null;
    }

    private static bool SamePath(string? left, string? right)
    {
        // Two missing paths must not count as the same file.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        try
        {
            // `GetFullPath` resolves relative segments, so "a\..\b.exe" and "b.exe" compare equal
            // under the same working directory.
            return string.Equals(
                Path.GetFullPath(left),
                Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase
            );
        }
        catch
        {
            // If a path is invalid and cannot be resolved, the trimmed raw strings are compared
            // instead.
            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static bool IsHudProcessName(string? name, HudGuardRules rules)
    {
        var normalized = NormalizeProcessName(name);
        // An empty name never counts as a HUD.
        return normalized.Length > 0
            && (
                BuiltInHudProcessNames.Contains(normalized, StringComparer.Ordinal)
                || rules.HudProcessNames.Contains(normalized)
            );
    }

    internal static bool IsKnownHud(
        LauncherProcessIdentity process,
        HudGuardRules rules,
        LauncherSelfIdentity self
    )
    {
        // Self check wins over name and hash matches.
        if (IsOwnLauncher(process, self))
            return false;

        // The hash is lowercased because the rule hashes were lowercased in `FromSession`.
        return IsHudProcessName(process.ProcessName, rules)
            || (
                process.Sha256 is not null
                && rules.HudHashes.Contains(process.Sha256.ToLowerInvariant())
            );
    }

    internal static bool IsCaptureAllowlisted(string? name, HudGuardRules rules)
    {
        var normalized = NormalizeProcessName(name);
        // A blank name normalizes to "", which neither list contains, so it is not allowlisted
        // here.
        return CaptureAllowlist.Contains(normalized)
            || rules.CaptureAllowlist.Contains(normalized);
    }

    /// <summary>
    /// A null module entry is treated as an empty name and never matches.
    /// </summary>
    internal static bool LoadsCaptureLibrary(IEnumerable<string> moduleNames) =>
        moduleNames.Any(
            module =>
                CaptureModules.Contains(
                    Path.GetFileName(module ?? string.Empty).ToLowerInvariant(),
                    StringComparer.Ordinal
                )
        );

    internal static bool IsOverlayAllowlisted(string? name, HudGuardRules rules)
    {
        var normalized = NormalizeProcessName(name);
        // An empty name counts as allowlisted, so a window whose owner name could not be read is
        // never flagged.
        return normalized.Length == 0
            || OverlayAllowlist.Contains(normalized)
            || rules.OverlayAllowlist.Contains(normalized)
            || OverlayAllowPrefixes.Any((string prefix) => normalized.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// The constants are the Win32 extended styles `WS_EX_LAYERED`, `WS_EX_TRANSPARENT`,
    /// `WS_EX_NOREDIRECTIONBITMAP` and `WS_EX_TOPMOST`. A window must be topmost and click-through,
    /// plus layered or without a redirection bitmap: 0x00080028 passes, 0x00000028 does not.
    /// </summary>
    internal static bool HasOverlayStyle(int extendedStyle)
    {
        const int layered = 0x00080000;
        const int transparent = 0x00000020;
        const int noRedirectionBitmap = 0x00200000;
        const int topMost = 0x00000008;

        return (extendedStyle & topMost) != 0
            && (extendedStyle & transparent) != 0
            && ((extendedStyle & layered) != 0 || (extendedStyle & noRedirectionBitmap) != 0);
    }

    internal static bool OverlapsGame(
        Rect window,
        Rect game,
        double minimumEdge = OverlayMinimumEdge
    )
    {
        // If either rectangle is empty, there is no game area to cover.
        if (window.IsEmpty || game.IsEmpty)
            return false;
        var intersection = Rect.Intersect(window, game);
        // Both edges must reach the minimum. A 200×20 strip lying fully on the game fails, because
        // its height of 20 is below 32.
        return !intersection.IsEmpty
            && intersection.Width >= minimumEdge
            && intersection.Height >= minimumEdge;
    }

    /// <summary>
    /// Cheap flag checks run first, and the allowlist lookup runs last.
    /// </summary>
    internal static bool IsOverlayCandidate(
        string? processName,
        int extendedStyle,
        bool visible,
        bool cloaked,
        bool minimized,
        Rect window,
        Rect game,
        HudGuardRules rules
    ) =>
        visible
        && !cloaked
        && !minimized
        && HasOverlayStyle(extendedStyle)
        && OverlapsGame(window, game)
        && !IsOverlayAllowlisted(processName, rules);

    /// <summary>
    /// The comparison is inclusive: first seen at 0 s and checked at exactly 5 s counts as
    /// persisted, while 4.9 s does not.
    /// </summary>
    internal static bool OverlayPersisted(DateTimeOffset firstSeen, DateTimeOffset now) =>
        now - firstSeen >= OverlayPersistence;
}

/*
 * Describes one process that the HUD guard flagged, and holds the block rules it checks against. A
 * signal carries a key, one of three kinds, the process identity and when it was first seen. From
 * the kind it derives a machine-readable detection type and a Vietnamese and an English reason,
 * each naming the process. `HudGuardRules` is built from a security session. Its process names and
 * hashes are normalized when it is built, so later lookups can compare lowercase, deduplicated
 * values directly.
 */
using System.Windows;

namespace TheIsleOverlay.App;

internal enum HudGuardSignalKind
{
    KnownHud,
    OverlayWindow,
    PacketCapture,
}

internal sealed record HudGuardSignal(
    string Key,
    HudGuardSignalKind Kind,
    LauncherProcessIdentity Process,
    DateTimeOffset FirstSeenAt
)
{
    /// <summary>
    /// `OverlayWindow` and any unlisted enum value fall through to "overlay_window".
    /// </summary>
    public string DetectionType => Kind switch
    {
        HudGuardSignalKind.KnownHud => "second_hud",
        HudGuardSignalKind.PacketCapture => "packet_capture",
        _ => "overlay_window",
    };

    /// <summary>
    /// A process with no name is shown as "unknown.exe", and the shown name is always lowercase.
    /// </summary>
    public string DisplayName => (Process.ProcessName ?? "unknown.exe").ToLowerInvariant();

    public string ReasonVi =>
        Kind switch
        {
            HudGuardSignalKind.KnownHud => $"Phát hiện HUD khác chạy cùng HUD CyroVio: {DisplayName}",
            HudGuardSignalKind.PacketCapture => $"Phát hiện công cụ bắt gói tin chạy cùng HUD CyroVio: {DisplayName}",
            _ => $"Phát hiện lớp phủ khác đè lên cửa sổ game: {DisplayName}",
        };

    public string ReasonEn =>
        Kind switch
        {
            HudGuardSignalKind.KnownHud => $"Another HUD is running next to the CyroVio HUD: {DisplayName}",
            HudGuardSignalKind.PacketCapture => $"A packet-capture tool is running next to the CyroVio HUD: {DisplayName}",
            _ => $"Another overlay is drawn over the game window: {DisplayName}",
        };
}

/// <summary>Block rules for HUD guard, built from the security session.</summary>
internal sealed record HudGuardRules(
    bool Enabled,
    IReadOnlyCollection<string> HudProcessNames,
    IReadOnlyCollection<string> HudHashes,
    IReadOnlyCollection<string> OverlayAllowlist,
    IReadOnlyCollection<string> CaptureAllowlist
)
{
    /// <summary>
    /// Enabled, with every list empty, so only the policy's built-in lists take effect.
    /// </summary>
    internal static HudGuardRules Default { get; } =
        new(true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// The guard is on only when both session flags are true. Hashes are trimmed and lowercased,
    /// and only 64-character values (hex SHA-256 length) are kept, so a malformed hash is silently
    /// dropped rather than never matching.
    /// </summary>
    internal static HudGuardRules FromSession(LauncherSecuritySession session) =>
        new(
            session.Enabled && session.HudGuardEnabled,
            Normalize(session.ProcessNames.Concat(session.HudProcessNames)),
            session
                .Hashes.Select(hash => hash.Trim().ToLowerInvariant())
                .Where(hash => hash.Length == 64)
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            Normalize(session.OverlayAllowlist),
            Normalize(session.CaptureAllowlist)
        );

    /// <summary>
    /// Normalization can merge duplicates: "IsleMap" and "islemap.exe" both become "islemap.exe"
    /// and are kept once. Blank entries normalize to "" and are removed.
    /// </summary>
    private static string[] Normalize(IEnumerable<string> names) =>
        names.Select(ThirdPartyHudPolicy.NormalizeProcessName)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
}

namespace TheIsleOverlay.App;

/// <summary>
/// The signed-in Steam player as the platform reports it; Role defaults to "user".
/// </summary>
public sealed record LauncherUser(
    string SteamId,
    string DisplayName,
    string? AvatarUrl,
    string? ProfileUrl,
    string Role);

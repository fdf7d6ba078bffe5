namespace TheIsleOverlay.App;

/// <summary>
/// The actual launcher session reference.
/// </summary>
public sealed record LauncherAuthToken(string AccessToken, DateTimeOffset ExpiresAt, LauncherUser User);

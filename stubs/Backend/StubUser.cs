// Part of the stand-in for the project's API server (see Program.cs).
namespace TheIsleOverlay.StubBackend;

/// <summary>A signed-in player as the stand-in's sign-in form named them.</summary>
internal sealed record StubUser(string SteamId, string DisplayName)
{
    internal object ToJson() => new
    {
        steamId = SteamId,
        displayName = DisplayName,
        avatarUrl = (string?)null,
        profileUrl = "https://steamcommunity.com/profiles/" + SteamId,
        role = "user"
    };
}

/*
 * Checks that the Discord presence built from an image URL, a website link, an invite link and a
 * start time has the fixed activity text and arena name and keeps the start time. Only the https
 * image becomes the large image key and only the https website becomes a button, so the plain http
 * invite is dropped.
 */
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class DiscordPresenceTests
{
    [Fact]
    public void PresenceShowsTheArenaAndOnlyHttpsLinks()
    {
        var started = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var presence = DiscordPresenceService.CreatePresence(
            "https://cdn.example/large.png", "https://dalrivik.example", "http://discord.example/invite", started);

        Assert.Equal((DiscordPresenceService.ActivityText, "Dalrivik Arena Survival Network"), (presence.Details, presence.State));
        Assert.Equal(started, presence.Timestamps.Start);
        Assert.Equal("https://cdn.example/large.png", presence.Assets.LargeImageKey);
        var button = Assert.Single(presence.Buttons);
        Assert.Equal(("Website", "https://dalrivik.example"), (button.Label, button.Url));

        // A plain http image, a script scheme and text that is not a URL all fail, which leaves no
        // image key and no buttons.
        var bare = DiscordPresenceService.CreatePresence("http://cdn.example/large.png", "javascript:alert(1)", "not a url", started);
        Assert.Null(bare.Assets.LargeImageKey);
        Assert.Empty(bare.Buttons);
    }
}

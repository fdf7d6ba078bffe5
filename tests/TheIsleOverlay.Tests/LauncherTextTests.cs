/*
 * Checks brand renaming, the localisation of interface text, and the choice of the localised map
 * image.
 */
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class LauncherTextTests
{
    [Fact]
    public void BrandingRenamesEveryOldNameAndOnlyInItsExactCase()
    {
        // Null gives an empty string.
        Assert.Equal("", LauncherBranding.Replace(null));
        // Each old name maps to its new one only in the exact case listed; "norvevio" in lowercase
        // is left as it is.
        Assert.Equal(
            "Dalrivik Arena Launcher · Dalrivik Arena · DALRIVIK ARENA · DALRIVIK ARENA · norvevio",
            LauncherBranding.Replace("TelleLia · NorveVio · NORVEVIO · VN ARENA · norvevio"));
    }

    [Fact]
    public void EnglishTextKeepsItsPaddingAndEveryLanguageIsRebranded()
    {
        // Leading and trailing spaces around the source text survive translation.
        Assert.Equal("  SIGN OUT ", LauncherLocalization.Text("  ĐĂNG XUẤT ", "en"));
        Assert.Equal(" HEALTH", LauncherLocalization.Text(" MÁU", "en"));
        // The language code matches ignoring case. Vietnamese text is not translated, but it is
        // still rebranded.
        Assert.Equal("Signed out of Dalrivik Arena Launcher on this device.",
            LauncherLocalization.Text("Đã đăng xuất khỏi TelleLia trên thiết bị này.", "EN"));
        Assert.Equal("Đã đăng xuất khỏi Dalrivik Arena Launcher trên thiết bị này.",
            LauncherLocalization.Text("Đã đăng xuất khỏi TelleLia trên thiết bị này.", "vi"));
    }

    [Fact]
    public void MapImageFollowsTheLanguageOnlyOnceItWasChosen()
    {
        // No image until a language has been chosen. After that a null language falls back to the
        // Vietnamese PNG, while English gets a JPG.
        Assert.Null(LocalizedMapAsset.ResourceName("en", false));
        Assert.Equal("GatewayMap.en.jpg", LocalizedMapAsset.ResourceName("EN", true));
        Assert.Equal("GatewayMap.vi.png", LocalizedMapAsset.ResourceName(null, true));
    }
}

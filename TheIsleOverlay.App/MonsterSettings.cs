/*
 * An immutable settings record for the overlay. It holds the language choice, hotkeys, minimap
 * look, the on-screen position and size of each HUD panel, feature toggles, team and voice
 * options, and the API base URL. Each init-only property starts from the default written beside
 * it. The private copy constructor copies every property one by one, and `with` expressions use it
 * to clone an instance before they apply their changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

public sealed record MonsterSettings
{
    /// <summary>
    /// SettingsVersion starts at this value, so any instance built without setting that property
    /// reports version 15.
    /// </summary>
    public const int CurrentSettingsVersion = 15;
    public const string DefaultApiBaseUrl = "https://overlay-api.example/";
    /// <summary>
    /// MumbleUrl does not refer to this constant; it starts from its own string.Empty initializer.
    /// </summary>
    public const string DefaultMumbleUrl = "";

    /// <summary>
    /// Init-only, so this can change only during construction or through a `with` copy.
    /// </summary>
    public int SettingsVersion { get; init; } = CurrentSettingsVersion;
    public string Language { get; init; } = string.Empty;
    public bool LanguageSelectionCompleted { get; init; }
    public bool AutoUpdateLauncher { get; init; } = true;
    public string MapHotkey { get; init; } = "CTRL+M";
    public string OverlayEditHotkey { get; init; } = "F9";
    public string MapShape { get; init; } = "Round";
    /// <summary>
    /// Neither zoom level is range-checked here, so zero or negative values pass through unchanged.
    /// </summary>
    public double MapZoom { get; init; } = 2.5;
    public double LargeMapZoom { get; init; } = 1;
    public double PlayerMarkerSize { get; init; } = 11;
    public double BorderOpacity { get; init; } = 0.55;
    public double OverlayWidth { get; init; } = 313;
    public double OverlayHeight { get; init; } = 313;
    /// <summary>
    /// Position values are nullable and can be explicitly set to null. Width and height stay
    /// non-nullable, so a panel always has a size.
    /// </summary>
    public double? OverlayLeft { get; init; } = 1501;
    public double? OverlayTop { get; init; } = 0;
    /// <summary>
    /// Three health HUD layouts each keep their own position and size. HealthHudMode, which
    /// defaults to "Detailed", selects the layout by name.
    /// </summary>
    public double? HealthHudLeft { get; init; } = 1608;
    public double? HealthHudTop { get; init; } = 395;
    public double HealthHudWidth { get; init; } = 330;
    public double HealthHudHeight { get; init; } = 170;
    public double? CompactHealthHudLeft { get; init; } = 1531;
    public double? CompactHealthHudTop { get; init; } = 875;
    public double CompactHealthHudWidth { get; init; } = 183;
    public double CompactHealthHudHeight { get; init; } = 160;
    public double? DetailedHealthHudLeft { get; init; } = 1355;
    public double? DetailedHealthHudTop { get; init; } = 882;
    public double DetailedHealthHudWidth { get; init; } = 330;
    public double DetailedHealthHudHeight { get; init; } = 170;
    public bool ShowMap { get; init; } = true;
    public bool ShowHealthHud { get; init; } = true;
    public bool ShowKillFeed { get; init; } = true;
    public bool ShowDamageNumbers { get; init; } = true;
    public bool ShowPrimeHud { get; init; } = true;
    public bool ShowZonesOnMinimap { get; init; } = true;
    public bool ShowBoss { get; init; } = true;
    /// <summary>
    /// Stored as free text rather than an enum, so any string is accepted here.
    /// </summary>
    public string HealthHudMode { get; init; } = "Detailed";
    public string ApiBaseUrl { get; init; } = DefaultApiBaseUrl;
    public string TeamCode { get; init; } = string.Empty;
    public string TeamDisplayName { get; init; } = string.Empty;
    public bool ShowTeammatesOnMinimap { get; init; } = true;
    public string MumbleUrl { get; init; } = string.Empty;
    public string VoiceMode { get; init; } = "PushToTalk";
    public string VoicePushToTalkHotkey { get; init; } = "V";
    public string VoiceContinuousHotkey { get; init; } = "CTRL+SHIFT+V";
    public string VoiceMuteHotkey { get; init; } = "CTRL+SHIFT+M";
    public string VoiceInputDeviceId { get; init; } = string.Empty;
    public string VoiceOutputDeviceId { get; init; } = string.Empty;
    public bool ShowVoiceHud { get; init; } = true;
    public double? VoiceHudLeft { get; init; } = 1828;
    public double? VoiceHudTop { get; init; } = 741;
    public double VoiceHudWidth { get; init; } = 76;
    public double VoiceHudHeight { get; init; } = 70;
    /// <summary>
    /// A single string rather than a list. The default is "all".
    /// </summary>
    public string MapLayers { get; init; } = "all";
    /// <summary>
    /// These two have no initializer, so the kill feed position is null unless it is set.
    /// </summary>
    public double? KillFeedLeft { get; init; }
    public double? KillFeedTop { get; init; }

    /// <summary>
    /// Declaring the private copy constructor removes the implicit parameterless one. This explicit
    /// constructor keeps `new MonsterSettings()` working, and with it every property initializer
    /// default.
    /// </summary>
    public MonsterSettings()
    {
    }

    /// <summary>
    /// A sealed record may declare its copy constructor private; the compiler calls it for each
    /// `with` expression. Property initializers still run here first. So a property added to the
    /// record but not copied below would silently come back as its default in every copy.
    /// </summary>
    private MonsterSettings(MonsterSettings original)
    {
        // The copy goes member by member in declaration order. Order has no effect, because no
        // assignment reads another property.
        SettingsVersion = original.SettingsVersion;
        Language = original.Language;
        LanguageSelectionCompleted = original.LanguageSelectionCompleted;
        AutoUpdateLauncher = original.AutoUpdateLauncher;
        MapHotkey = original.MapHotkey;
        OverlayEditHotkey = original.OverlayEditHotkey;
        MapShape = original.MapShape;
        MapZoom = original.MapZoom;
        LargeMapZoom = original.LargeMapZoom;
        PlayerMarkerSize = original.PlayerMarkerSize;
        BorderOpacity = original.BorderOpacity;
        OverlayWidth = original.OverlayWidth;
        OverlayHeight = original.OverlayHeight;
        OverlayLeft = original.OverlayLeft;
        OverlayTop = original.OverlayTop;
        HealthHudLeft = original.HealthHudLeft;
        HealthHudTop = original.HealthHudTop;
        HealthHudWidth = original.HealthHudWidth;
        HealthHudHeight = original.HealthHudHeight;
        CompactHealthHudLeft = original.CompactHealthHudLeft;
        CompactHealthHudTop = original.CompactHealthHudTop;
        CompactHealthHudWidth = original.CompactHealthHudWidth;
        CompactHealthHudHeight = original.CompactHealthHudHeight;
        DetailedHealthHudLeft = original.DetailedHealthHudLeft;
        DetailedHealthHudTop = original.DetailedHealthHudTop;
        DetailedHealthHudWidth = original.DetailedHealthHudWidth;
        DetailedHealthHudHeight = original.DetailedHealthHudHeight;
        ShowMap = original.ShowMap;
        ShowHealthHud = original.ShowHealthHud;
        ShowKillFeed = original.ShowKillFeed;
        ShowDamageNumbers = original.ShowDamageNumbers;
        ShowPrimeHud = original.ShowPrimeHud;
        ShowZonesOnMinimap = original.ShowZonesOnMinimap;
        ShowBoss = original.ShowBoss;
        HealthHudMode = original.HealthHudMode;
        ApiBaseUrl = original.ApiBaseUrl;
        TeamCode = original.TeamCode;
        TeamDisplayName = original.TeamDisplayName;
        ShowTeammatesOnMinimap = original.ShowTeammatesOnMinimap;
        MumbleUrl = original.MumbleUrl;
        VoiceMode = original.VoiceMode;
        VoicePushToTalkHotkey = original.VoicePushToTalkHotkey;
        VoiceContinuousHotkey = original.VoiceContinuousHotkey;
        VoiceMuteHotkey = original.VoiceMuteHotkey;
        VoiceInputDeviceId = original.VoiceInputDeviceId;
        VoiceOutputDeviceId = original.VoiceOutputDeviceId;
        ShowVoiceHud = original.ShowVoiceHud;
        VoiceHudLeft = original.VoiceHudLeft;
        VoiceHudTop = original.VoiceHudTop;
        VoiceHudWidth = original.VoiceHudWidth;
        VoiceHudHeight = original.VoiceHudHeight;
        MapLayers = original.MapLayers;
        // The nullable positions are copied as they are, so a null position stays null in the
        // clone.
        KillFeedLeft = original.KillFeedLeft;
        KillFeedTop = original.KillFeedTop;
    }
}

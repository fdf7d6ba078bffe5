/*
 * Immutable positional records that carry launcher settings, HUD voice state, observed dino stats
 * and domain-to-process sightings, all with value equality.
 */
using System;

namespace TheIsleOverlay.App;

/// <summary>
/// Unless the caller passes values, voice is off, with no reason and a 100-meter radius.
/// </summary>
public sealed record LauncherConfig(
    string VoiceUrl,
    string DiscordApplicationId,
    string DiscordLargeImageUrl,
    string WebsiteUrl,
    string DiscordUrl,
    bool VoiceAvailable = false,
    string? VoiceReason = null,
    double VoiceRadiusMeters = 100);

public sealed record LauncherHudState(
    string State,
    bool Live,
    bool VoiceAvailable,
    bool VoiceAllowed,
    string? VoiceReason,
    double VoiceRadiusMeters);

/// <summary>
/// ServerAgeMs defaults to NaN when no age is given, and NaN is never equal under ==, so test it
/// with double.IsNaN.
/// </summary>
public sealed record LauncherDino(
    string SteamId,
    string PlayerName,
    string Gender,
    string Species,
    double Growth,
    double Health,
    double Stamina,
    double Hunger,
    double Thirst,
    bool Online,
    DateTimeOffset ObservedAt,
    double ServerAgeMs = double.NaN);

public sealed record LauncherDomainHit(
    string Domain,
    string ProcessName,
    int ProcessId,
    string Source,
    DateTimeOffset ObservedAt);

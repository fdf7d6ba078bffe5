/*
 * Immutable record of one kill-feed event with source, time, attacker and victim.
 */
using System;

namespace TheIsleOverlay.App;

public sealed record KillFeedRealtimeMessage(
    string SourceId,
    DateTimeOffset OccurredAt,
    CombatRealtimeIdentity Attacker,
    CombatRealtimeIdentity Victim);

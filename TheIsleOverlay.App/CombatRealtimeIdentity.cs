namespace TheIsleOverlay.App;

/// <summary>
/// One combatant in a realtime combat message: the player name and the species.
/// </summary>
public sealed record CombatRealtimeIdentity(string Name, string Species);

namespace TheIsleOverlay.App;

/// <summary>
/// One progress line from the mod engine. Type is "note" for secondary text, otherwise the name
/// of the phase; Progress, when present, is a fraction from 0 to 1.
/// </summary>
internal sealed record DalrivikModEvent(string Type = "", string? Message = null, double? Progress = null);

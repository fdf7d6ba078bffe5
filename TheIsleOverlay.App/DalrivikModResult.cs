namespace TheIsleOverlay.App;

/// <summary>
/// The mod engine's final line: whether the command succeeded and what to show the player.
/// </summary>
internal sealed record DalrivikModResult(bool Ok, string? Message = null);

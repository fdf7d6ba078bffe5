namespace TheIsleOverlay.Core;

/// <summary>
/// A remote creature's species as confirmed from repeated observations. The property names are
/// the on-disk schema of the remote entity session cache.
/// </summary>
public sealed record VerifiedRemoteEntityTelemetry(
    string? SpeciesId,
    bool IsProvisional,
    int ConfirmationHits,
    DateTimeOffset ObservedAt);

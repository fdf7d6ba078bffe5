namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// The replication metadata read from one Iris packet; a packet without a section leaves it null.
/// </summary>
internal sealed record UnrealIrisPacket(
    IReadOnlyList<UnrealIrisNetTokenExport>? TokenExports,
    IReadOnlyList<UnrealIrisObjectReference>? ObjectReferences);

/*
 * Immutable records that carry packet-parse counters, object creation headers, object references
 * and net token exports, with handles held as 64-bit unsigned integers.
 */
namespace TheIsleOverlay.LocalTelemetry;

public readonly record struct DinosaurVitalsTrackerDiagnostics(
    long ParsedPackets,
    long HeartbeatMatches,
    ulong? SelfHandle);

public readonly record struct UnrealIrisCreationHeader(
    ulong ActorNetRefHandle,
    uint ProtocolId,
    ulong ArchetypeNetRefHandle);

public sealed record UnrealIrisObjectReference(
    ulong OwnerHandle,
    ulong? ReferencedHandle,
    uint? PathToken,
    string? Path,
    ulong? OuterHandle,
    bool IsExportedReference);

/// <summary>
/// Record equality compares RawData by array reference, not by its bytes, so two exports holding
/// equal bytes in separate arrays are unequal.
/// </summary>
public sealed record UnrealIrisNetTokenExport(
    uint Token,
    int TypeId,
    string Text,
    byte[] RawData,
    ulong? OwnerHandle = null);

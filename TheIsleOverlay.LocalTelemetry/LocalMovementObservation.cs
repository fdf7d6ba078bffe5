/*
 * Immutable snapshots pairing a timestamped movement candidate with an optional server endpoint
 * and optional vitals that carry their own timestamp and net reference handle.
 */
using System;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.LocalTelemetry;

public readonly record struct LocalMovementObservation(
    DateTimeOffset ObservedAt,
    UnrealMovementCandidate Movement,
    string? ServerEndpoint = null,
    LocalDinosaurVitalsObservation? DinosaurVitals = null);

public readonly record struct LocalDinosaurVitalsObservation(
    DateTimeOffset ObservedAt,
    ExactVitals Vitals,
    ulong NetRefHandle);

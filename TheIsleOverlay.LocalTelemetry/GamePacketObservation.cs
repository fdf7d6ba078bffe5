/*
 * Immutable record of one observed game packet: when, which server, direction, and raw payload
 * bytes.
 */
using System;

namespace TheIsleOverlay.LocalTelemetry;

public readonly record struct GamePacketObservation(
    DateTimeOffset ObservedAt,
    string ServerEndpoint,
    bool Inbound,
    ReadOnlyMemory<byte> Payload);

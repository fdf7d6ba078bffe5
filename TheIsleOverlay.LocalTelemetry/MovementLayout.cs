/*
 * Describes a movement payload's length and where its location bits lie.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace TheIsleOverlay.LocalTelemetry;

internal readonly record struct MovementLayout(
    int PayloadLength,
    int LocationBitOffset,
    int ComponentBitCount);

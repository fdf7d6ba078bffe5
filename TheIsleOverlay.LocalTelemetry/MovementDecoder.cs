using System.Buffers.Binary;
using System.Text.Json;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// Reads the movement layouts file and decodes the own location from payloads a layout matches.
/// </summary>
internal static class MovementDecoder
{
    public const string DefaultFileName = "movement-layouts.json";

    /// <summary>
    /// A missing or unreadable file gives no layouts, and entries that would read past their own
    /// payload are dropped, so a bad file means nothing is decoded rather than a failure.
    /// </summary>
    public static IReadOnlyList<MovementLayout> Load(string path)
    {
        try
        {
            var layouts = JsonSerializer.Deserialize<MovementLayout[]>(File.ReadAllText(path)) ?? [];
            return layouts.Where(IsValid).ToArray();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The first layout whose payload length equals the payload's gives the three location
    /// components, X, Y, Z, one after another from its bit offset.
    /// </summary>
    public static bool TryDecode(
        IReadOnlyList<MovementLayout> layouts,
        ReadOnlySpan<byte> payload,
        out UnrealMovementCandidate candidate)
    {
        foreach (var layout in layouts)
        {
            if (payload.Length != layout.PayloadLength)
            {
                continue;
            }

            var x = ReadComponent(payload, layout, 0);
            var y = ReadComponent(payload, layout, 1);
            var z = ReadComponent(payload, layout, 2);
            // A float field that is not a number is not a location, so the payload is no match.
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            {
                continue;
            }

            candidate = new UnrealMovementCandidate(new WorldLocation { X = x, Y = y, Z = z });
            return true;
        }

        candidate = default;
        return false;
    }

    private static bool IsValid(MovementLayout layout) =>
        layout.PayloadLength > 0 &&
        layout.LocationBitOffset >= 0 &&
        layout.ComponentBitCount is >= 1 and <= 64 &&
        layout.LocationBitOffset + 3L * layout.ComponentBitCount <= layout.PayloadLength * 8L;

    /// <summary>
    /// Unreal's bit streams fill each byte from its lowest bit, so a field is the little-endian word
    /// at its first byte shifted right by its position within that byte. A 32- or 64-bit component
    /// is an IEEE float or double; any other width is a signed whole number of Unreal units.
    /// </summary>
    private static double ReadComponent(ReadOnlySpan<byte> payload, MovementLayout layout, int index)
    {
        var bitCount = layout.ComponentBitCount;
        var bitOffset = layout.LocationBitOffset + index * bitCount;
        var first = bitOffset >> 3;
        var shift = bitOffset & 7;
        // Nine bytes hold any 64-bit field at any shift; bytes past the payload read as zero.
        Span<byte> window = stackalloc byte[9];
        window.Clear();
        payload[first..Math.Min(payload.Length, first + 9)].CopyTo(window);
        var bits = BinaryPrimitives.ReadUInt64LittleEndian(window) >> shift;
        if (shift > 0)
        {
            bits |= (ulong)window[8] << (64 - shift);
        }

        if (bitCount < 64)
        {
            bits &= (1UL << bitCount) - 1;
        }

        return bitCount switch
        {
            32 => BitConverter.UInt32BitsToSingle((uint)bits),
            64 => BitConverter.UInt64BitsToDouble(bits),
            _ => (long)(bits << (64 - bitCount)) >> (64 - bitCount),
        };
    }
}

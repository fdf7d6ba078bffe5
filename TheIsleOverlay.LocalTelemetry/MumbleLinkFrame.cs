/*
 * Builds 5460-byte Mumble Link frames: a positioned frame from a world location and a map heading,
 * or a disconnected frame that carries only version, tick, name and description. Encode and
 * EncodeDisconnected allocate a new buffer and hand it to Write and WriteDisconnected, which also
 * accept a caller-owned buffer for reuse. Both writers clear the frame first and then fill fields
 * at the fixed offsets below, using little-endian integers, float bit patterns and zero-terminated
 * UTF-16 text. The context field holds a SHA-256 digest of a normalised key.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.LocalTelemetry;

public static class MumbleLinkFrame
{
    /// <summary>
    /// Offsets are byte positions in the frame, and each UTF-16 field spans twice its character
    /// capacity. For example, the name at 44 with 256 characters ends at 556, where camera position
    /// begins.
    /// </summary>
    public const int Size = 5460;
    public const int VersionOffset = 0;
    public const int TickOffset = 4;
    public const int AvatarPositionOffset = 8;
    public const int AvatarFrontOffset = 20;
    public const int AvatarTopOffset = 32;
    public const int NameOffset = 44;
    public const int CameraPositionOffset = 556;
    public const int CameraFrontOffset = 568;
    public const int CameraTopOffset = 580;
    public const int IdentityOffset = 592;
    public const int ContextLengthOffset = 1104;
    public const int ContextOffset = 1108;
    public const int DescriptionOffset = 1364;

    // Unreal Engine units are centimetres. Mumble and spatial audio use metres.
    private const double UnrealUnitsPerMetre = 100.0;

    public static byte[] Encode(uint tick, WorldLocation location, double mapHeadingDegrees, string identity, string contextKey)
    {
        var buffer = new byte[Size];
        Write(buffer, tick, location, mapHeadingDegrees, identity, contextKey);
        return buffer;
    }

    public static void Write(
        byte[] buffer,
        uint tick,
        WorldLocation location,
        double mapHeadingDegrees,
        string identity,
        string contextKey)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentNullException.ThrowIfNull(location);
        // Larger buffers are accepted, and only the first Size bytes are touched.
        if (buffer.Length < Size) {
            throw new ArgumentException("Mumble Link buffer is too small.", nameof(buffer));
        }

        // Text and context are written only up to their content length, so without this clear,
        // stale bytes from a reused buffer would remain after them.
        buffer.AsSpan(0, Size).Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(VersionOffset, 4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(TickOffset, 4), tick);

        // X/Y are the map plane in Unreal; Z is vertical. Mumble's left-handed
        // coordinate space uses Y as the vertical axis here.
        WriteVector(
            buffer,
            AvatarPositionOffset,
            (float)(location.Y / UnrealUnitsPerMetre),
            (float)((location.Z ?? 0) / UnrealUnitsPerMetre),
            (float)(location.X / UnrealUnitsPerMetre));

        // Reducing the supplied EvrimaMap heading by 90 degrees yields observed
        // character orientation in the EvrimaMap vector coordinate space.
        var observedHeading = (mapHeadingDegrees - 90.0) * Math.PI / 180.0;
        // Above, X 1000, Y 2000 and a missing Z become (20, 0, 10) metres. Here, a heading of 90
        // gives 0 radians and a front vector of (0, 0, 1), and 180 gives (1, 0, 0).
        var frontX = (float)Math.Sin(observedHeading);
        var frontZ = (float)Math.Cos(observedHeading);
        // Front stays horizontal and top points straight up, so pitch and roll are never conveyed.
        WriteVector(buffer, AvatarFrontOffset, frontX, 0, frontZ);
        WriteVector(buffer, AvatarTopOffset, 0, 1, 0);
        WriteUtf16(buffer, NameOffset, 256, "NorveVioLauncher");

        // Positional audio is disabled. Keep both the avatar and camera at the
        // same location and facing so Mumble applies no directional attenuation.
        buffer.AsSpan(AvatarPositionOffset, 12).CopyTo(buffer.AsSpan(CameraPositionOffset, 12));
        buffer.AsSpan(AvatarFrontOffset, 12).CopyTo(buffer.AsSpan(CameraFrontOffset, 12));
        buffer.AsSpan(AvatarTopOffset, 12).CopyTo(buffer.AsSpan(CameraTopOffset, 12));
        WriteUtf16(buffer, IdentityOffset, 256, identity);

        var context = BuildContext(contextKey);
        // The length is always 32, the SHA-256 digest size, and the rest of the 256-byte slot
        // stays zero from the clear.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(ContextLengthOffset, 4), (uint)context.Length);
        context.CopyTo(buffer.AsSpan(ContextOffset, 256));

        WriteUtf16(buffer, DescriptionOffset, 2048, "The Isle Evrima positional voice supplied by NorveVioLauncher.");
    }

    public static byte[] EncodeDisconnected(uint tick)
    {
        var buffer = new byte[Size];
        WriteDisconnected(buffer, tick);
        return buffer;
    }

    public static void WriteDisconnected(byte[] buffer, uint tick)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        if (buffer.Length < Size) {
            throw new ArgumentException("Mumble Link buffer is too small.", nameof(buffer));
        }

        // Vectors, identity and context are left zero here.
        buffer.AsSpan(0, Size).Clear();
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(VersionOffset, 4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(TickOffset, 4), tick);
        WriteUtf16(buffer, NameOffset, 256, "NorveVioLauncher");
        WriteUtf16(buffer, DescriptionOffset, 2048, "The Isle Evrima positional voice supplied by NorveVioLauncher.");
    }

    private static byte[] BuildContext(string contextKey)
    {
        // Keys that differ only in surrounding whitespace or letter case produce the same digest.
        var normalised = contextKey.Trim().ToLowerInvariant();
        return SHA256.HashData(Encoding.UTF8.GetBytes("norvevio-the-isle|" + normalised));
    }

    private static void WriteVector(byte[] buffer, int offset, float x, float y, float z)
    {
        // Each float is stored by reinterpreting its bits as a little-endian int.
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset, 4), BitConverter.SingleToInt32Bits(x));
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset + 4, 4), BitConverter.SingleToInt32Bits(y));
        BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset + 8, 4), BitConverter.SingleToInt32Bits(z));
    }

    private static void WriteUtf16(byte[] buffer, int offset, int characterCapacity, string value)
    {
        var destination = buffer.AsSpan(offset, characterCapacity * 2);
        // Keeping at most capacity minus one characters leaves a zero terminator. With capacity
        // 256, a 300-character value keeps 255 characters (510 bytes), and the final two bytes
        // stay zero from the clear. Length counts UTF-16 code units, so the encoded bytes fit the
        // destination.
        var clipped = value.Length >= characterCapacity ? value[..(characterCapacity - 1)] : value;
        Encoding.Unicode.GetBytes(clipped, destination);
    }
}

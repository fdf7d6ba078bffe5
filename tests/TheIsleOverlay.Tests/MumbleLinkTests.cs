/*
 * Tests the byte layout that MumbleLinkFrame writes for Mumble's link plugin, the continuity guard
 * that holds back publishing after a position jump, and the context key derived from the API host.
 * Frames are read back as little-endian values at the frame's own offset constants.
 */
using System.Buffers.Binary;
using System.Text;
using TheIsleOverlay.App;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.Tests;

public sealed class MumbleLinkTests
{
    /// <summary>
    /// Reads a little-endian IEEE single-precision value from four bytes at the offset.
    /// </summary>
    private static float Float(byte[] frame, int offset) =>
        BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(frame.AsSpan(offset, 4)));

    [Fact]
    public void FrameCarriesPositionInMetresAndAStableContext()
    {
        // World (300, 100, 200) becomes (1, 2, 3): each value is divided by 100, with world Y
        // first, world Z as the height and world X last. A heading of 180 gives a front vector
        // whose first component is 1.
        var frame = MumbleLinkFrame.Encode(7, new WorldLocation { X = 300, Y = 100, Z = 200 }, 180, "76561198000000001", " Platform:Arena.Example ");

        // The leading version field is 2, and the tick follows at its own offset.
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(frame));
        Assert.Equal(7u, BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(MumbleLinkFrame.TickOffset)));
        // Mumble's vertical axis is the world Z; the map plane becomes its X/Z.
        Assert.Equal(1f, Float(frame, MumbleLinkFrame.AvatarPositionOffset));
        Assert.Equal(2f, Float(frame, MumbleLinkFrame.AvatarPositionOffset + 4));
        Assert.Equal(3f, Float(frame, MumbleLinkFrame.AvatarPositionOffset + 8));
        Assert.Equal(1f, Float(frame, MumbleLinkFrame.AvatarFrontOffset), 5);
        // The camera block repeats the 36 bytes of avatar position, front and top, which is nine
        // floats.
        Assert.Equal(frame.AsSpan(MumbleLinkFrame.AvatarPositionOffset, 36).ToArray(), frame.AsSpan(MumbleLinkFrame.CameraPositionOffset, 36).ToArray());
        // The identity is written as null-terminated UTF-16.
        Assert.StartsWith("76561198000000001\0", Encoding.Unicode.GetString(frame, MumbleLinkFrame.IdentityOffset, 512));
        // Differently spaced and cased spellings of the same context give the same 32 bytes, so
        // the context is normalized before it is written.
        var same = MumbleLinkFrame.Encode(8, new WorldLocation(), 0, "x", "platform:arena.example");
        Assert.Equal(32u, BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(MumbleLinkFrame.ContextLengthOffset)));
        Assert.Equal(same.AsSpan(MumbleLinkFrame.ContextOffset, 32).ToArray(), frame.AsSpan(MumbleLinkFrame.ContextOffset, 32).ToArray());
    }

    [Fact]
    public void DisconnectedFrameHasNoContextAndClearsAnOldFrame()
    {
        var frame = MumbleLinkFrame.Encode(1, new WorldLocation { X = 100 }, 90, "me", "ctx");

        // WriteDisconnected rewrites the frame in place, zeroing the context length and the
        // position. A buffer too short for a frame throws ArgumentException.
        MumbleLinkFrame.WriteDisconnected(frame, 2);

        Assert.Equal(0u, BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(MumbleLinkFrame.ContextLengthOffset)));
        Assert.Equal(0f, Float(frame, MumbleLinkFrame.AvatarPositionOffset + 8));
        Assert.Throws<ArgumentException>(() => MumbleLinkFrame.WriteDisconnected(new byte[10], 1));
    }

    [Fact]
    public void ContinuitySuppressesPublishingBrieflyAfterAJump()
    {
        var continuity = new MumblePositionContinuity();
        var now = DateTimeOffset.UtcNow;

        // Nothing can be published before the first sample. Accept returns true only for a move it
        // treats as a jump: 10,000 units along X is not one, but 13,000 units of height is. A jump
        // blocks publishing until ResetDuration has passed, so it is still blocked at 700 ms.
        Assert.False(continuity.CanPublish(now));
        Assert.False(continuity.Accept(new WorldLocation { X = 0, Y = 0 }, now));
        Assert.False(continuity.Accept(new WorldLocation { X = 10_000, Y = 0 }, now));
        Assert.True(continuity.CanPublish(now));
        Assert.True(continuity.Accept(new WorldLocation { X = 10_000, Y = 0, Z = 13_000 }, now));
        Assert.False(continuity.CanPublish(now.AddMilliseconds(700)));
        Assert.True(continuity.CanPublish(now + MumblePositionContinuity.ResetDuration));
        // The quarantine location depends only on the trimmed identity, not on the instance or its
        // history.
        Assert.Equal(continuity.QuarantineLocation(" me ").X, new MumblePositionContinuity().QuarantineLocation("me").X);
    }

    [Fact]
    public void ContextKeyComesFromTheApiHost() =>
        Assert.Equal("platform:arena.example", MumbleLinkPublisher.PlatformContextKey("https://Arena.Example/api/"));
}

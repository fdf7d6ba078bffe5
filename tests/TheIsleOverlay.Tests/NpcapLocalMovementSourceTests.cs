/*
 * Drives the packet decoder in NpcapLocalMovementSource directly through TryObserve, with no
 * capture device involved, using layout files written to temporary folders. A layout names a
 * payload length, a bit offset and a component width, and three components of that width are read
 * from the offset as X, Y and Z. Further tests show that a bad layout file turns decoding off.
 * They also show that, given an endpoint cache path, the source locks onto the first decoded
 * server for each game session and restores it after a restart.
 */
using System.Buffers.Binary;
using System.Net;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.Tests;

public sealed class NpcapLocalMovementSourceTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// IPv6 loopback on port 7777 and IPv4 loopback on port 7778 give two endpoints whose strings
    /// differ.
    /// </summary>
    private static readonly string Server = new IPEndPoint(IPAddress.IPv6Loopback, 7777).ToString();
    private static readonly string OtherServer = new IPEndPoint(IPAddress.Loopback, 7778).ToString();

    private static string TempDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "isle-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static NpcapLocalMovementSource Source(string layoutsJson, string? cachePath = null)
    {
        var path = Path.Combine(TempDirectory(), "movement-layouts.json");
        File.WriteAllText(path, layoutsJson);
        // The last argument is true exactly when a cache path is given, so sources built without
        // one never lock to a server.
        return new NpcapLocalMovementSource("no-such-game", path, cachePath, false, cachePath is not null);
    }

    /// <summary>
    /// An empty server argument means the default Server endpoint.
    /// </summary>
    private static GamePacketObservation Packet(byte[] payload, string server = "") =>
        new(Now, server.Length == 0 ? Server : server, true, payload);

    // Three little-endian floats from byte 2 of a 20-byte payload.
    private const string FloatLayout = """[{"PayloadLength":20,"LocationBitOffset":16,"ComponentBitCount":32}]""";

    /// <summary>
    /// X, Y and Z go at bytes 2, 6 and 10, which matches bit offset 16. Bytes 0–1 and 14–19 stay
    /// zero.
    /// </summary>
    private static byte[] FloatPayload(float x, float y, float z)
    {
        var payload = new byte[20];
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(2), x);
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(6), y);
        BinaryPrimitives.WriteSingleLittleEndian(payload.AsSpan(10), z);
        return payload;
    }

    [Fact]
    public void MatchingPayloadGivesItsLocationAndOtherLengthsGiveNothing()
    {
        var source = Source(FloatLayout);

        // The floats are widened to doubles, and Z arrives as a nullable value holding 42.
        Assert.True(source.TryObserve(Packet(FloatPayload(-1250.5f, 300_000f, 42f)), out var observation));
        Assert.Equal((-1250.5, 300_000.0, (double?)42), (observation.Movement.Location.X, observation.Movement.Location.Y, observation.Movement.Location.Z));
        Assert.Equal(Server, observation.ServerEndpoint);
        Assert.Equal(Now, observation.ObservedAt);
        Assert.Null(observation.DinosaurVitals);
        // A 21-byte payload matches no layout length, so nothing is decoded.
        Assert.False(source.TryObserve(Packet(new byte[21]), out _));
        // A float that is not a number is no location.
        Assert.False(source.TryObserve(Packet(FloatPayload(float.NaN, 0, 0)), out _));
    }

    [Fact]
    public void UnalignedSignedComponentsAreReadFromTheLowestBitFirst()
    {
        // At offset 13 with 20-bit components, the three values fill bits 13 to 72. That spans
        // bytes 1 to 9 and starts in the middle of a byte.
        var source = Source("""[{"PayloadLength":10,"LocationBitOffset":13,"ComponentBitCount":20}]""");
        var payload = new byte[10];
        payload[0] = 0xFF; // bits before the offset must not leak into X
        long[] values = [-12345, 67890, -1];
        // Packs each value's low 20 bits, lowest first. Stream bit b goes to byte (13 + b) / 8,
        // bit (13 + b) % 8. The two's-complement bits of the negative values must be sign-extended
        // on read.
        for (var bit = 0; bit < 60; bit++)
        {
            if (((values[bit / 20] >> (bit % 20)) & 1) != 0) payload[(13 + bit) >> 3] |= (byte)(1 << ((13 + bit) & 7));
        }

        Assert.True(source.TryObserve(Packet(payload), out var observation));
        Assert.Equal((-12345.0, 67890.0, (double?)-1), (observation.Movement.Location.X, observation.Movement.Location.Y, observation.Movement.Location.Z));
    }

    /// <summary>
    /// One case is not JSON at all. The other puts 96 bits at offset 80 in a 160-bit payload,
    /// ending at bit 176, which runs past the payload's end.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[{\"PayloadLength\":20,\"LocationBitOffset\":80,\"ComponentBitCount\":32}]")]
    public void BadLayoutsFileDecodesNothing(string layoutsJson)
    {
        var source = Source(layoutsJson);

        Assert.False(source.TryObserve(Packet(FloatPayload(1, 2, 3)), out _));
    }

    [Fact]
    public void RemembersTheFirstDecodedServerForItsGameSession()
    {
        // The endpoint cache file lets a second source instance find the server remembered by the
        // first.
        var cachePath = Path.Combine(TempDirectory(), "endpoint.json");
        var first = Source(FloatLayout, cachePath);
        // The game session id keys the remembered server, so it has to be entered before the first
        // decode.
        first.EnterGameSession("4242:1");
        Assert.True(first.TryObserve(Packet(FloatPayload(1, 2, 3)), out _));
        // Once the server is known, other flows are not decoded.
        Assert.False(first.TryObserve(Packet(FloatPayload(1, 2, 3), OtherServer), out _));

        // A restarted overlay in the same game session restores that server.
        var restarted = Source(FloatLayout, cachePath);
        restarted.EnterGameSession("4242:1");
        Assert.False(restarted.TryObserve(Packet(FloatPayload(1, 2, 3), OtherServer), out _));
        Assert.True(restarted.TryObserve(Packet(FloatPayload(1, 2, 3)), out _));

        // Another game session starts without one.
        restarted.EnterGameSession("4243:2");
        // In the new session the other server is accepted and reported as the observation's
        // endpoint.
        Assert.True(restarted.TryObserve(Packet(FloatPayload(1, 2, 3), OtherServer), out var observation));
        Assert.Equal(OtherServer, observation.ServerEndpoint);
    }
}

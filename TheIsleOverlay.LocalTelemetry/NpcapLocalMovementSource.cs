using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;

namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// Captures the UDP datagrams of the named game process (Npcap on Windows, libpcap elsewhere) and
/// yields the own movement the movement layouts decode from them. Payloads no layout matches yield
/// nothing.
/// </summary>
public sealed class NpcapLocalMovementSource : ILocalMovementSource
{
    // The game opens and reopens its sockets while it runs, so its ports are read again this often.
    private static readonly TimeSpan PortRefreshInterval = TimeSpan.FromSeconds(2);
    private const int ReadTimeoutMilliseconds = 100;
    private const int AddressFamilyInet = 2;
    private const int AddressFamilyInet6 = 23;
    private const int UdpTableOwnerPid = 1;

    private readonly string _processName;
    private readonly IReadOnlyList<MovementLayout> _layouts;
    private readonly bool _promiscuous;
    private readonly LocalGameEndpointCache? _endpointCache;
    // A slow reader loses the oldest datagrams rather than holding newer positions back.
    private readonly Channel<GamePacketObservation> _packets = Channel.CreateBounded<GamePacketObservation>(
        new BoundedChannelOptions(4096) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly List<LibPcapLiveDevice> _devices = new();
    // Separate from the session gate: stopping a capture waits for its thread, which may be
    // waiting on the session gate.
    private readonly object _captureGate = new();
    private readonly object _sessionGate = new();
    private IReadOnlySet<int> _gamePorts = new HashSet<int>();
    private DateTimeOffset _portsReadAt = DateTimeOffset.MinValue;
    private string? _gameSessionId;
    private string? _serverEndpoint;

    /// <param name="processName">The game's process name without ".exe".</param>
    /// <param name="layoutsPath">The movement layouts file; null reads movement-layouts.json beside the program.</param>
    /// <param name="endpointCachePath">The server endpoint cache file; null keeps the cache's own default.</param>
    /// <param name="promiscuous">Opens the devices in promiscuous mode.</param>
    /// <param name="rememberServerEndpoint">Keeps the game server endpoint across overlay restarts within one game session.</param>
    public NpcapLocalMovementSource(
        string processName,
        string? layoutsPath,
        string? endpointCachePath,
        bool promiscuous,
        bool rememberServerEndpoint)
    {
        _processName = processName;
        _layouts = MovementDecoder.Load(string.IsNullOrWhiteSpace(layoutsPath)
            ? Path.Combine(AppContext.BaseDirectory, MovementDecoder.DefaultFileName)
            : layoutsPath);
        _promiscuous = promiscuous;
        _endpointCache = rememberServerEndpoint ? new LocalGameEndpointCache(endpointCachePath) : null;
    }

    /// <summary>
    /// Opens and closes one capture device, so a missing capture library or a refused device shows
    /// as unavailable with the reason.
    /// </summary>
    public static NpcapAvailability CheckAvailability()
    {
        try
        {
            var device = SelectDevices().FirstOrDefault();
            if (device is null)
            {
                return new NpcapAvailability(false, "No capture device was found.");
            }

            device.Open(DeviceModes.None, ReadTimeoutMilliseconds);
            device.Close();
            return new NpcapAvailability(true);
        }
        catch (Exception exception)
        {
            // A missing wpcap/libpcap surfaces as a load failure wrapped in a type initializer's.
            return new NpcapAvailability(false, exception.GetBaseException().Message);
        }
    }

    public async IAsyncEnumerable<LocalMovementObservation> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        StartCapture();
        await foreach (var packet in _packets.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (TryObserve(packet, out var observation))
            {
                yield return observation;
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        LibPcapLiveDevice[] devices;
        lock (_captureGate)
        {
            devices = _devices.ToArray();
            _devices.Clear();
        }

        foreach (var device in devices)
        {
            device.OnPacketArrival -= OnPacketArrival;
            device.StopCapture();
            device.Close();
        }

        _packets.Writer.TryComplete();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Once a server endpoint is known (restored or first decoded), datagrams of other flows are
    /// not decoded; the first decoded flow's endpoint is remembered for the game session.
    /// </summary>
    internal bool TryObserve(GamePacketObservation packet, out LocalMovementObservation observation)
    {
        observation = default;
        string? sessionToRemember = null;
        lock (_sessionGate)
        {
            if (_serverEndpoint is not null &&
                !string.Equals(_serverEndpoint, packet.ServerEndpoint, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!MovementDecoder.TryDecode(_layouts, packet.Payload.Span, out var movement))
            {
                return false;
            }

            if (_serverEndpoint is null)
            {
                _serverEndpoint = packet.ServerEndpoint;
                sessionToRemember = _gameSessionId;
            }

            observation = new LocalMovementObservation(packet.ObservedAt, movement, packet.ServerEndpoint);
        }

        if (sessionToRemember is not null)
        {
            _endpointCache?.Remember(sessionToRemember, packet.ServerEndpoint);
        }

        return true;
    }

    /// <summary>
    /// A game session is one run of the game process. A new one talks to its own server, so the old
    /// endpoint no longer applies and the one remembered for the new session, if any, is restored.
    /// </summary>
    internal void EnterGameSession(string? gameSessionId)
    {
        lock (_sessionGate)
        {
            if (gameSessionId == _gameSessionId)
            {
                return;
            }

            _gameSessionId = gameSessionId;
            _serverEndpoint = null;
            if (gameSessionId is not null && _endpointCache?.TryRestore(gameSessionId, out var restored) == true)
            {
                _serverEndpoint = restored;
            }
        }
    }

    /// <summary>
    /// The game's traffic crosses whichever adapter routes to its server, so every device with an
    /// address is captured.
    /// </summary>
    private static List<LibPcapLiveDevice> SelectDevices() =>
        LibPcapLiveDeviceList.New()
            .Where(device => device.Addresses.Any(address => address.Addr?.ipAddress is not null))
            .ToList();

    private void StartCapture()
    {
        lock (_captureGate)
        {
            if (_devices.Count > 0)
            {
                return;
            }

            foreach (var device in SelectDevices())
            {
                try
                {
                    device.Open(_promiscuous ? DeviceModes.Promiscuous : DeviceModes.None, ReadTimeoutMilliseconds);
                }
                catch (PcapException)
                {
                    // An adapter that cannot be opened carries none of the game's traffic.
                    continue;
                }

                device.Filter = "udp";
                device.OnPacketArrival += OnPacketArrival;
                device.StartCapture();
                _devices.Add(device);
            }
        }
    }

    private void OnPacketArrival(object sender, PacketCapture capture)
    {
        var raw = capture.GetPacket();
        if (raw.GetPacket().Extract<UdpPacket>() is not { ParentPacket: IPPacket ip } udp)
        {
            return;
        }

        var ports = GamePorts();
        var inbound = ports.Contains(udp.DestinationPort);
        if (!inbound && !ports.Contains(udp.SourcePort))
        {
            return;
        }

        var server = inbound
            ? new IPEndPoint(ip.SourceAddress, udp.SourcePort)
            : new IPEndPoint(ip.DestinationAddress, udp.DestinationPort);
        _packets.Writer.TryWrite(new GamePacketObservation(
            new DateTimeOffset(raw.Timeval.Date),
            server.ToString(),
            inbound,
            udp.PayloadData));
    }

    private IReadOnlySet<int> GamePorts()
    {
        lock (_sessionGate)
        {
            if (DateTimeOffset.UtcNow - _portsReadAt < PortRefreshInterval)
            {
                return _gamePorts;
            }

            _portsReadAt = DateTimeOffset.UtcNow;
            var processes = Process.GetProcessesByName(_processName);
            try
            {
                var game = processes.FirstOrDefault();
                EnterGameSession(game is null ? null : $"{game.Id}:{game.StartTime.ToUniversalTime().Ticks}");
                _gamePorts = game is null ? new HashSet<int>() : ReadUdpPorts(game.Id);
                return _gamePorts;
            }
            catch (Exception failure) when (failure is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // The game exited between the lookup and StartTime, or its start time is not
                // readable: this runs in the capture callback, so keep the last ports until the
                // next refresh instead of throwing there.
                return _gamePorts;
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// The owning process of each UDP socket comes from the Windows IP helper table; elsewhere the
    /// game's ports stay unknown and nothing is captured.
    /// </summary>
    private static HashSet<int> ReadUdpPorts(int processId)
    {
        var ports = new HashSet<int>();
        if (!OperatingSystem.IsWindows())
        {
            return ports;
        }

        // MIB_UDPROW_OWNER_PID is 12 bytes with the port at 4; MIB_UDP6ROW_OWNER_PID is 28 bytes
        // with the port at 20. Both end with the owning pid; ports are in network byte order.
        foreach (var (family, rowSize, portOffset) in new[] { (AddressFamilyInet, 12, 4), (AddressFamilyInet6, 28, 20) })
        {
            var size = 0;
            GetExtendedUdpTable(null, ref size, false, family, UdpTableOwnerPid, 0);
            var table = new byte[size];
            // A table that grew between the two calls is read again at the next refresh.
            if (size < 4 || GetExtendedUdpTable(table, ref size, false, family, UdpTableOwnerPid, 0) != 0)
            {
                continue;
            }

            var count = BinaryPrimitives.ReadInt32LittleEndian(table);
            for (var row = 0; row < count; row++)
            {
                var offset = 4 + row * rowSize;
                if (BinaryPrimitives.ReadInt32LittleEndian(table.AsSpan(offset + rowSize - 4)) == processId)
                {
                    ports.Add(BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan(offset + portOffset)));
                }
            }
        }

        return ports;
    }

    [DllImport("iphlpapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetExtendedUdpTable(
        byte[]? table,
        ref int size,
        bool order,
        int addressFamily,
        int tableClass,
        uint reserved);
}

/*
 * Drives LauncherSecurityService one flush pass at a time with in-memory fakes. The transport
 * hands out numbered sessions and records reports, answering with scripted acks. The process
 * monitor removes entries once they are acknowledged, and the domain, artifact and module monitors
 * report nothing. The tests cover session reuse and renewal, sequence numbers, retry after a
 * rejected ack, the enforcement lock, a login change during a send, a disabled policy, and the
 * status text for each state.
 */
using System.Reflection;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class LauncherSecurityServiceTests
{
    private static readonly LauncherProcessIdentity Cheat = new("cheatengine.exe", new string('a', 64), "unsigned", null!, 4242, DateTimeOffset.UtcNow, @"C:\t\cheatengine.exe");

    private sealed class Transport : ILauncherSecurityTransport
    {
        /// <summary>
        /// A URL and a token joined by '|'. Tests change this value to stand for a sign-in, a
        /// sign-out or a different account.
        /// </summary>
        public string? AuthenticationKey { get; set; } = "https://host/|token";
        /// <summary>
        /// Receives the 1-based count of sessions begun so far, which gives ids s1, s2 and so on.
        /// </summary>
        public Func<int, LauncherSecuritySession> NextSession = number => Session($"s{number}");
        public Func<LauncherSecurityReport, LauncherSecurityAck> Answer = report => Ack(report);
        public int Sessions;
        public List<LauncherSecurityReport> Reports { get; } = new();

        public Task<LauncherSecuritySession> BeginSecuritySessionAsync(CancellationToken cancellationToken) =>
            Task.FromResult(NextSession(++Sessions));

        public Task<LauncherSecurityAck> ReportSecurityAsync(LauncherSecurityReport report, CancellationToken cancellationToken)
        {
            Reports.Add(report);
            return Task.FromResult(Answer(report));
        }
    }

    private sealed class Processes : ILauncherProcessMonitor
    {
        public List<LauncherProcessIdentity> Running { get; } = new();
        /// <summary>
        /// Changed never fires, so a pass runs only when a test calls Flush.
        /// </summary>
        public event Action? Changed { add { } remove { } }
        public void Start() { }
        public ProcessMonitorSnapshot Snapshot() => new(true, true, 0, Running.ToArray());
        /// <summary>
        /// Removal uses record equality, so a copy with a new pid stays until it is itself sent.
        /// </summary>
        public void Acknowledge(IReadOnlyList<LauncherProcessIdentity> sent) => Running.RemoveAll(sent.Contains);
        public void Dispose() { }
    }

    private sealed class Domains : ILauncherDomainMonitor
    {
        public event Action? Changed { add { } remove { } }
        public void Start() { }
        public void Configure(IReadOnlyList<string> domains) { }
        public DomainMonitorSnapshot Snapshot() => new(true, 0, Array.Empty<LauncherDomainHit>());
        public void Acknowledge(IReadOnlyList<LauncherDomainHit> sent) { }
        public void Dispose() { }
    }

    /// <summary>
    /// Each session starts at sequence 7, and its only process rule is cheatengine.exe.
    /// </summary>
    private static LauncherSecuritySession Session(string id, bool enabled = true, DateTimeOffset? expires = null) =>
        new(id, "nonce-" + id, 7, expires ?? DateTimeOffset.UtcNow.AddMinutes(5), "ed25519", "device", ["cheatengine.exe"], [], [], [], [], Enabled: enabled);

    /// <summary>
    /// The ack echoes the report's session id, and its last flag is true only when web is
    /// "applied".
    /// </summary>
    private static LauncherSecurityAck Ack(LauncherSecurityReport report, string incident = "inc-1", string web = "none", string? kick = null) =>
        new(report.SessionId, true, "recorded", incident, "warn", "high", web, kick!, "ok", 200, web == "applied");

    private static (LauncherSecurityService Service, Transport Transport, Processes Processes) Create()
    {
        var transport = new Transport();
        var processes = new Processes();
        // The artifact check always says no and the module scan returns no modules, so only
        // process hits are reported.
        var service = new LauncherSecurityService(
            transport,
            processes,
            new Domains(),
            new LauncherArtifactMonitor((_, _) => false),
            new LauncherModuleMonitor(_ => new ModuleScan(true, [])));
        return (service, transport, processes);
    }

    // The 2 s debounce and 15 s loop only schedule FlushAsync; the pass itself is what is tested.
    private static Task Flush(LauncherSecurityService service) =>
        (Task)typeof(LauncherSecurityService)
            .GetMethod("FlushAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(service, [CancellationToken.None])!;

    [Fact]
    public async Task SessionIsOpenedOnceAndRenewedWhenItRunsOut()
    {
        var (service, transport, _) = Create();
        // Sessions expire after 300 ms. Two quick flushes share s1, and after a 400 ms wait a
        // second session is opened.
        transport.NextSession = number => Session($"s{number}", expires: DateTimeOffset.UtcNow.AddMilliseconds(300));
        await Flush(service);
        await Flush(service);
        Assert.Equal(1, transport.Sessions);
        Assert.Equal("ANTICHEAT · ĐÃ ĐỒNG BỘ", service.Status);
        await Task.Delay(400);
        await Flush(service);
        Assert.Equal(2, transport.Sessions);
    }

    [Fact]
    public async Task ProcessRuleHitIsReportedOnceWithTheSessionSequence()
    {
        var (service, transport, processes) = Create();
        // notepad.exe has no hash and matches no rule, so only cheatengine.exe is reported, and
        // only its entry is acknowledged.
        processes.Running.Add(Cheat with { ProcessName = "notepad.exe", ProcessId = 1, Sha256 = null! });
        processes.Running.Add(Cheat);
        await Flush(service);
        var report = Assert.Single(transport.Reports);
        Assert.Equal(("s1", "nonce-s1", 7, "cheatengine.exe", "process"), (report.SessionId, report.Nonce, report.Sequence, report.DetectedProcess, report.DetectionType));
        Assert.DoesNotContain(Cheat, processes.Running);
        Assert.Equal("ANTICHEAT · ĐÃ GỬI CẢNH BÁO", service.Status);

        // The same program under a new pid is a fresh hit and gets sequence 8. The flush after it
        // finds nothing left to send.
        processes.Running.Add(Cheat with { ProcessId = 4343 });
        await Flush(service);
        Assert.Equal(8, transport.Reports[1].Sequence);
        await Flush(service);
        Assert.Equal(2, transport.Reports.Count);
    }

    [Fact]
    public async Task InvalidAckKeepsTheEvidenceAndItsSequence()
    {
        var (service, transport, processes) = Create();
        processes.Running.Add(Cheat);
        // An ack for another session is rejected. The evidence stays, and the retry reuses
        // sequence 7 instead of taking 8.
        transport.Answer = report => Ack(report) with { SessionId = "other" };
        await Flush(service);
        Assert.Equal("ANTICHEAT · CHỜ GỬI LẠI BÁO CÁO", service.Status);
        Assert.Contains(Cheat, processes.Running);

        transport.Answer = report => Ack(report);
        await Flush(service);
        Assert.Equal(new[] { 7, 7 }, transport.Reports.Select(report => report.Sequence));
        Assert.Empty(processes.Running);
    }

    [Fact]
    public async Task WebEnforcementShowsTheLockUntilTheNextSignIn()
    {
        var (service, transport, processes) = Create();
        processes.Running.Add(Cheat);
        // Web enforcement applied with a confirmed kick sets a status that survives later passes
        // until the authentication key changes.
        transport.Answer = report => Ack(report, web: "applied", kick: "confirmed");
        await Flush(service);
        Assert.Equal("ANTICHEAT · TẠM KHÓA, ĐÃ NGẮT GAME", service.Status);
        await Flush(service);
        Assert.Equal("ANTICHEAT · TẠM KHÓA, ĐÃ NGẮT GAME", service.Status);

        transport.AuthenticationKey = "https://host/|new-token";
        await Flush(service);
        Assert.Equal("ANTICHEAT · ĐÃ ĐỒNG BỘ", service.Status);
    }

    [Fact]
    public async Task LoginChangeWhileSendingDropsTheReport()
    {
        var (service, transport, processes) = Create();
        processes.Running.Add(Cheat);
        // The key changes while the report is in flight, so its ack is discarded, the evidence
        // stays and the status falls back to checking.
        transport.Answer = report =>
        {
            transport.AuthenticationKey = "https://host/|someone-else";
            return Ack(report);
        };
        await Flush(service);
        Assert.Equal("ANTICHEAT · ĐANG KIỂM TRA", service.Status);
        Assert.Contains(Cheat, processes.Running);

        // The new login gets its own session; the hit is sent again under it, never acknowledged
        // under the old one.
        transport.Answer = report => Ack(report);
        await Flush(service);
        Assert.Equal(new[] { "s1", "s2" }, transport.Reports.Select(report => report.SessionId));
    }

    [Fact]
    public async Task DisabledPolicySendsNothing()
    {
        var (service, transport, processes) = Create();
        processes.Running.Add(Cheat);
        // With the policy disabled on the server, the process hit is never sent.
        transport.NextSession = number => Session($"s{number}", enabled: false);
        await Flush(service);
        Assert.Empty(transport.Reports);
        Assert.Equal("ANTICHEAT · ĐÃ TẮT TRÊN MÁY CHỦ", service.Status);
    }

    [Fact]
    public async Task SignedOutAndUnreachableServerHaveTheirOwnStatus()
    {
        var (service, transport, _) = Create();
        // With no key the service shows a sign-in status. A session request that throws shows a
        // waiting-for-server status instead.
        transport.AuthenticationKey = null;
        await Flush(service);
        Assert.Equal("ANTICHEAT · ĐĂNG NHẬP ĐỂ ĐỒNG BỘ", service.Status);

        transport.AuthenticationKey = "https://host/|token";
        transport.NextSession = _ => throw new HttpRequestException("down");
        await Flush(service);
        Assert.Equal("ANTICHEAT · CHỜ KẾT NỐI MÁY CHỦ", service.Status);
    }
}

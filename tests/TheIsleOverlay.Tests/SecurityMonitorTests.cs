/*
 * Drives the launcher security service and its monitors with in-test fakes. Transport hands out a
 * session whose policy lists one file template and one module name, accepts every report and
 * records it. Quiet stands in for both the process and the domain monitor and always reports a
 * healthy, empty snapshot. The service's non-public FlushAsync is called through reflection, so
 * each call runs one pass of collection and reporting. The other tests call the artifact monitor,
 * module monitor, executable inspector and fingerprint service directly and check normalisation,
 * acknowledgement, health, throttling and caching.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class SecurityMonitorTests
{
    /// <summary>
    /// The module evidence used throughout, targeted at LauncherModuleMonitor.Target so the
    /// game-process check passes.
    /// </summary>
    private static readonly LoadedModuleEvidence Evil = new("evil.dll", "/game/evil.dll", new string('e', 64), "unknown", "",
        LauncherModuleMonitor.Target, 4242, "2026-01-01T00:00:00.000Z", "2026-01-01T00:00:01.000Z");

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the same form the inspector and the fingerprint
    /// produce.
    /// </summary>
    private static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private sealed class Transport : ILauncherSecurityTransport
    {
        /// <summary>
        /// Tests change this key to stand for a sign-in by another user.
        /// </summary>
        public string? AuthenticationKey { get; set; } = "https://host/|token";
        public List<LauncherSecurityReport> Reports { get; } = new();

        public Task<LauncherSecuritySession> BeginSecuritySessionAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new LauncherSecuritySession("s", "n", 1, DateTimeOffset.UtcNow.AddMinutes(5), "ed25519", "d",
                [], [], [], ["%TEMP%\\cheat"], [], ModuleNames: ["EVIL.dll"]));

        public Task<LauncherSecurityAck> ReportSecurityAsync(LauncherSecurityReport report, CancellationToken cancellationToken)
        {
            Reports.Add(report);
            return Task.FromResult(new LauncherSecurityAck(report.SessionId, true, "recorded", "inc", "warn", "high", "none", "", "ok", 200, false));
        }
    }

    /// <summary>
    /// Snapshot has a different return type for each interface, so the domain version is
    /// implemented explicitly.
    /// </summary>
    private sealed class Quiet : ILauncherProcessMonitor, ILauncherDomainMonitor
    {
        public event Action? Changed { add { } remove { } }
        public void Start() { }
        public void Configure(IReadOnlyList<string> domains) { }
        public ProcessMonitorSnapshot Snapshot() => new(true, true, 0, []);
        DomainMonitorSnapshot ILauncherDomainMonitor.Snapshot() => new(true, 0, []);
        public void Acknowledge(IReadOnlyList<LauncherProcessIdentity> sent) { }
        public void Acknowledge(IReadOnlyList<LauncherDomainHit> sent) { }
        public void Dispose() { }
    }

    /// <summary>
    /// GetMethod finds FlushAsync by name, so renaming it would make this helper throw.
    /// </summary>
    private static Task Flush(LauncherSecurityService service) =>
        (Task)typeof(LauncherSecurityService)
            .GetMethod("FlushAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(service, [CancellationToken.None])!;

    [Fact]
    public async Task LoadedModuleAndFileIndicatorAreReportedOnceAndAgainAfterANewSignIn()
    {
        var transport = new Transport();
        using var service = new LauncherSecurityService(transport, new Quiet(), new Quiet(),
            new LauncherArtifactMonitor((path, kind) => kind == "file" && path.EndsWith("cheat", StringComparison.Ordinal)),
            new LauncherModuleMonitor(_ => new ModuleScan(true, [Evil, Evil with { Name = "fine.dll" }])));

        // Three passes produce just two reports, numbered 1 and 2, so findings already reported
        // are not sent again.
        for (var i = 0; i < 3; i++) await Flush(service);
        Assert.Equal(new[] { ("loaded_module", "/game/evil.dll", 1), ("filesystem", "%TEMP%\\cheat", 2) },
            transport.Reports.Select(report => (report.DetectionType, report.ProcessPath, report.Sequence)));
        Assert.Equal(Evil, transport.Reports[0].Module);
        Assert.Equal("ANTICHEAT · ĐÃ ĐỒNG BỘ", service.Status);

        // With a different key, the same two findings are reported again, making four reports in
        // all.
        transport.AuthenticationKey = "https://host/|someone-else";
        for (var i = 0; i < 3; i++) await Flush(service);
        Assert.Equal(["loaded_module", "filesystem", "loaded_module", "filesystem"], transport.Reports.Select(report => report.DetectionType));
    }

    [Fact]
    public void TemplatesNeedOneKnownRootAndAPlainRelativePath()
    {
        // Spaces are trimmed, slashes turn into single backslashes and the root is upper-cased,
        // while the rest keeps its case.
        Assert.Equal("%TEMP%\\Cheat\\x.dll", LauncherArtifactMonitor.NormalizeTemplate(" %temp%/Cheat//x.dll "));
        Assert.Equal("%PROGRAMFILES(X86)%\\a", LauncherArtifactMonitor.NormalizeTemplate("%ProgramFiles(x86)%\\a"));
        // Rejected: a missing separator after the root, an empty or unknown root, an empty rest,
        // dot segments, a colon, a wildcard, an absolute path, a control character and an
        // over-long path.
        string?[] rejected =
        [
            null, "%TEMP%x", "%%\\abc", "%FOO%\\x", "%TEMP%\\", "%TEMP%\\..\\x", "%TEMP%\\.", "%TEMP%\\a:b",
            "%TEMP%\\*.dll", "C:\\x\\y.dll", "%TEMP%\\a\u0001", "%TEMP%\\" + new string('a', 512),
        ];
        Assert.All(rejected, value => Assert.Null(LauncherArtifactMonitor.NormalizeTemplate(value)));
    }

    [Fact]
    public void ArtifactHitWaitsForItsOwnAcknowledgementAndLeavesWithItsIndicator()
    {
        var probes = 0;
        // The probe reports only "file" kinds as present, so the folder check always misses.
        using var monitor = new LauncherArtifactMonitor((_, kind) => { probes++; return kind == "file"; });
        monitor.Configure(["%TEMP%\\cheat.dll"], ["%TEMP%\\cheat.dll"]);

        var hit = Assert.Single(monitor.Snapshot().Artifacts);
        Assert.Equal(("%TEMP%\\cheat.dll", "file"), (hit.IndicatorPath, hit.Kind));
        Assert.Same(hit, Assert.Single(monitor.Snapshot().Artifacts));
        // Only the absent folder is probed again.
        Assert.Equal(3, probes);

        // An acknowledgement with an earlier ObservedAt does not match the hit, so the hit stays.
        monitor.Acknowledge([hit with { ObservedAt = hit.ObservedAt.AddSeconds(-1) }]);
        Assert.Single(monitor.Snapshot().Artifacts);
        monitor.Acknowledge([hit]);
        Assert.Empty(monitor.Snapshot().Artifacts);
        // Replaying the inventory brings back the same hit instance.
        monitor.ReplayInventory();
        Assert.Same(hit, Assert.Single(monitor.Snapshot().Artifacts));

        monitor.Configure([], []);
        Assert.Empty(monitor.Snapshot().Artifacts);
        monitor.Configure(["%TEMP%\\cheat.dll"], []);
        // Configuring again from empty creates a new hit object.
        Assert.NotSame(hit, Assert.Single(monitor.Snapshot().Artifacts));
    }

    [Fact]
    public void BadTemplateOrFailingProbeMakesTheInventoryIncompleteUntilReconfigured()
    {
        var monitor = new LauncherArtifactMonitor((path, _) => path.EndsWith("locked", StringComparison.Ordinal)
            ? throw new UnauthorizedAccessException()
            : true);
        // A wildcard template is rejected, and that alone marks the watcher unhealthy.
        monitor.Configure(["%TEMP%\\*"], []);
        Assert.False(monitor.Snapshot().WatcherHealthy);

        monitor.Configure(["%TEMP%\\locked", "%TEMP%\\found"], []);
        var snapshot = monitor.Snapshot();
        // A probe that throws marks the inventory incomplete, yet the other template's hit is
        // still reported.
        Assert.False(snapshot.WatcherHealthy);
        Assert.Equal("%TEMP%\\found", Assert.Single(snapshot.Artifacts).IndicatorPath);

        monitor.Configure(["%TEMP%\\found"], []);
        Assert.True(monitor.Snapshot().WatcherHealthy);
        monitor.Dispose();
        // After Dispose, snapshots report unhealthy.
        Assert.False(monitor.Snapshot().WatcherHealthy);
    }

    [Fact]
    public void ModulesMatchOnlyInsideTheGameAndAreCollectedAtMostEvery30Seconds()
    {
        var other = Evil with { Name = "other.dll", Path = "/game/other.dll", Sha256 = new string('b', 64) };
        // A name match still fails when the module is in another process.
        Assert.False(LauncherModuleMonitor.Matches(Evil with { TargetProcess = "notepad.exe" }, ["evil.dll"], []));
        // A null hash never matches, while hash comparison ignores case.
        Assert.False(LauncherModuleMonitor.Matches(other with { Sha256 = null! }, [], [new string('B', 64)]));
        Assert.True(LauncherModuleMonitor.Matches(other, [], [new string('B', 64)]));

        var collects = 0;
        var monitor = new LauncherModuleMonitor(_ => { collects++; return new ModuleScan(true, [Evil, other]); });
        // Three scans make one collection in all, which is consistent with the 30-second limit; an
        // acknowledged module is left out of later results.
        Assert.Empty(monitor.Scan([], [], default).Modules);
        Assert.Equal([Evil], monitor.Scan(["Evil.DLL"], [], default).Modules);
        monitor.Acknowledge(Evil);
        Assert.Empty(monitor.Scan(["Evil.DLL"], [], default).Modules);
        Assert.Equal(1, collects);

        // A new policy forgets acknowledgements and collects again.
        Assert.Equal([Evil, other], monitor.Scan(["evil.dll"], [new string('b', 64)], default).Modules);
        Assert.Equal(2, collects);

        // A collector failure gives an incomplete scan, while cancellation is rethrown.
        var failing = new LauncherModuleMonitor(_ => throw new IOException());
        Assert.False(failing.Scan(["x.dll"], [], default).Complete);
        var cancelled = new LauncherModuleMonitor(_ => throw new OperationCanceledException());
        Assert.Throws<OperationCanceledException>(() => cancelled.Scan(["x.dll"], [], default));
    }

    [Fact]
    public void ExecutableIsHashedOnceAndAgainAfterItChanges()
    {
        var path = Path.Combine(Path.GetTempPath(), $"identity-{Guid.NewGuid():N}.exe");
        var inspector = new ExecutableIdentityInspector();
        try
        {
            File.WriteAllText(path, "first");
            var first = inspector.Inspect(path);
            Assert.Equal((Sha("first"), 5L), (first.Sha256, first.FileMetadata!.SizeBytes));
            // While the file is unchanged, the cached identity instance is returned.
            Assert.Same(first, inspector.Inspect(path));
            File.WriteAllText(path, "second!");
            Assert.Equal(Sha("second!"), inspector.Inspect(path).Sha256);
        }
        finally
        {
            File.Delete(path);
        }
        // A missing file gives null hash, "unknown" and null metadata.
        Assert.Equal(new ExecutableIdentity(null, "unknown", null), inspector.Inspect(path));

        // The launcher knows itself by the same hash.
        var self = LauncherSelfIdentity.EnsureComputed();
        // The launcher's own identity carries the current process id and the same hash the
        // inspector gives for the process executable.
        Assert.Equal((Environment.ProcessId, inspector.Inspect(Environment.ProcessPath!).Sha256), (self.ProcessId, self.Sha256));
    }

    [Fact]
    public void DeviceFingerprintIsOneStablePairOfHashes()
    {
        // Current is cached and returns one instance.
        var fingerprint = DeviceFingerprintService.Current;
        Assert.Same(fingerprint, DeviceFingerprintService.Current);
        Assert.Matches("^[0-9a-f]{64}$", fingerprint.HardwareHash);
        Assert.Matches("^[0-9a-f]{64}$", fingerprint.InstallHash);
        // The two hashes are 64 lowercase hex characters each and differ from each other.
        Assert.NotEqual(fingerprint.HardwareHash, fingerprint.InstallHash);
        // Without the registry and WMI the machine name stands in for the hardware.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(Sha("vn-arena-hardware-v1|" + Environment.MachineName.ToUpperInvariant()), fingerprint.HardwareHash);
    }
}

using System.ComponentModel;
using System.Net;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class NpcapSetupServiceTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "npcap-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set by the runner wrapper so a test can show the installer never ran.
    /// </summary>
    private bool _runnerCalled;

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    /// <summary>Serves the installer bytes; finalUri stands for where redirects ended.</summary>
    private sealed class InstallerHandler(string finalUri) : HttpMessageHandler
    {
        /// <summary>
        /// RequestMessage is set to finalUri because the service checks where the download ended,
        /// not where it started.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(new byte[2048]),
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, finalUri),
            });
    }

    /// <summary>
    /// The signature check passes only for an existing file when signed is true. The probe returns
    /// false on its first call and installedAfter on later calls, so the check before installing
    /// always finds capture missing.
    /// </summary>
    private NpcapSetupService Service(Func<string, Task<int>> runner, bool signed = true, bool installedAfter = false,
        string finalUri = "https://npcap.com/dist/npcap-1.88.exe")
    {
        var probes = 0;
        return new NpcapSetupService(
            new HttpClient(new InstallerHandler(finalUri)),
            path => File.Exists(path) && signed,
            path => { _runnerCalled = true; return runner(path); },
            () => probes++ > 0 && installedAfter,
            _directory,
            NpcapSetupService.OfficialInstallerUri);
    }

    [Fact]
    public async Task DownloadEndingOffNpcapComIsRefusedBeforeAnythingRuns()
    {
        // The host starts with npcap.com but belongs to another domain, so it is refused before
        // anything runs. IsOfficialHost also rejects plain http and the www subdomain.
        var result = await Service(_ => Task.FromResult(0), finalUri: "https://npcap.com.mirror.example/npcap-1.88.exe").InstallAsync();

        Assert.Equal(NpcapSetupOutcome.Failed, result.Outcome);
        Assert.StartsWith("Không tải được Npcap", result.Message);
        Assert.False(_runnerCalled);
        Assert.False(NpcapSetupService.IsOfficialHost(new Uri("http://npcap.com/dist/npcap-1.88.exe")));
        Assert.False(NpcapSetupService.IsOfficialHost(new Uri("https://www.npcap.com/dist/npcap-1.88.exe")));
    }

    [Fact]
    public async Task UnsignedInstallerIsDeletedAndNeverRun()
    {
        var result = await Service(_ => Task.FromResult(0), signed: false).InstallAsync();

        // The unsigned download is deleted, so the folder ends up with no files.
        Assert.Equal(new NpcapSetupResult(NpcapSetupOutcome.Failed, "File Npcap tải xuống không hợp lệ và đã bị xóa."), result);
        Assert.False(_runnerCalled);
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Theory]
    [InlineData(1, NpcapSetupOutcome.Cancelled)]
    [InlineData(1618, NpcapSetupOutcome.InstallerBusy)]
    [InlineData(3010, NpcapSetupOutcome.RebootRequired)]
    [InlineData(1633, NpcapSetupOutcome.UnsupportedWindows)]
    [InlineData(0, NpcapSetupOutcome.NotRunning)]
    public async Task InstallerExitCodeDecidesTheOutcomeWhenCaptureStillFails(int exitCode, NpcapSetupOutcome expected)
    {
        var stages = new List<NpcapSetupStage>();
        // Reports are recorded synchronously as they happen, so every stage is captured by the
        // time InstallAsync returns. Distinct collapses a stage that is reported more than once.
        var result = await Service(_ => Task.FromResult(exitCode)).InstallAsync(new SynchronousProgress(p => stages.Add(p.Stage)));

        Assert.Equal(expected, result.Outcome);
        Assert.Equal([NpcapSetupStage.Downloading, NpcapSetupStage.Verifying, NpcapSetupStage.Installing, NpcapSetupStage.Checking], stages.Distinct());
        // Whatever the exit code, the downloaded installer is removed afterwards.
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Fact]
    public async Task WorkingCaptureAfterInstallIsReadyWhateverTheExitCode()
    {
        string? ran = null;
        // Capture working after the run gives Ready even though the exit code was 3010.
        var result = await Service(path => { ran = path; return Task.FromResult(3010); }, installedAfter: true).InstallAsync();

        Assert.Equal(NpcapSetupOutcome.Ready, result.Outcome);
        // Run under the name the HUD guard's capture allowlist knows, from a folder that goes with it.
        Assert.Equal("npcap-installer.exe", Path.GetFileName(ran));
        // Both files and folders are cleared out of the work directory.
        Assert.Empty(Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public async Task DeclinedElevationIsACancel()
    {
        // A Win32Exception with code 1223 from the runner becomes Cancelled, with a message of its
        // own.
        var result = await Service(_ => throw new Win32Exception(1223)).InstallAsync();

        Assert.Equal(new NpcapSetupResult(NpcapSetupOutcome.Cancelled, "Bạn đã từ chối quyền quản trị để cài Npcap."), result);
    }

    private sealed class SynchronousProgress(Action<NpcapSetupProgress> report) : IProgress<NpcapSetupProgress>
    {
        public void Report(NpcapSetupProgress value) => report(value);
    }
}

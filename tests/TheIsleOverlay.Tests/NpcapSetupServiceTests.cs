using System.ComponentModel;
using System.Net;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class NpcapSetupServiceTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "npcap-tests-" + Guid.NewGuid().ToString("N"));
    private bool _runnerCalled;

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    /// <summary>Serves the installer bytes; finalUri stands for where redirects ended.</summary>
    private sealed class InstallerHandler(string finalUri) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new ByteArrayContent(new byte[2048]),
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, finalUri),
            });
    }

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
    public async Task Download_ending_off_npcap_com_is_refused_before_anything_runs()
    {
        var result = await Service(_ => Task.FromResult(0), finalUri: "https://npcap.com.mirror.example/npcap-1.88.exe").InstallAsync();

        Assert.Equal(NpcapSetupOutcome.Failed, result.Outcome);
        Assert.StartsWith("Không tải được Npcap", result.Message);
        Assert.False(_runnerCalled);
        Assert.False(NpcapSetupService.IsOfficialHost(new Uri("http://npcap.com/dist/npcap-1.88.exe")));
        Assert.False(NpcapSetupService.IsOfficialHost(new Uri("https://www.npcap.com/dist/npcap-1.88.exe")));
    }

    [Fact]
    public async Task Unsigned_installer_is_deleted_and_never_run()
    {
        var result = await Service(_ => Task.FromResult(0), signed: false).InstallAsync();

        Assert.Equal(new NpcapSetupResult(NpcapSetupOutcome.Failed, "File Npcap tải xuống không hợp lệ và đã bị xóa."), result);
        Assert.False(_runnerCalled);
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Theory]
    [InlineData(1, NpcapSetupOutcome.Cancelled)]
    [InlineData(1602, NpcapSetupOutcome.Cancelled)]
    [InlineData(1618, NpcapSetupOutcome.InstallerBusy)]
    [InlineData(3010, NpcapSetupOutcome.RebootRequired)]
    [InlineData(1633, NpcapSetupOutcome.UnsupportedWindows)]
    [InlineData(0, NpcapSetupOutcome.NotRunning)]
    public async Task Installer_exit_code_decides_the_outcome_when_capture_still_fails(int exitCode, NpcapSetupOutcome expected)
    {
        var stages = new List<NpcapSetupStage>();
        var result = await Service(_ => Task.FromResult(exitCode)).InstallAsync(new SynchronousProgress(p => stages.Add(p.Stage)));

        Assert.Equal(expected, result.Outcome);
        Assert.Equal([NpcapSetupStage.Downloading, NpcapSetupStage.Verifying, NpcapSetupStage.Installing, NpcapSetupStage.Checking], stages.Distinct());
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Fact]
    public async Task Working_capture_after_install_is_ready_whatever_the_exit_code()
    {
        string? ran = null;
        var result = await Service(path => { ran = path; return Task.FromResult(3010); }, installedAfter: true).InstallAsync();

        Assert.Equal(NpcapSetupOutcome.Ready, result.Outcome);
        // Run under the name the HUD guard's capture allowlist knows, from a folder that goes with it.
        Assert.Equal("npcap-installer.exe", Path.GetFileName(ran));
        Assert.Empty(Directory.GetFileSystemEntries(_directory));
    }

    [Fact]
    public async Task Declined_elevation_is_a_cancel()
    {
        var result = await Service(_ => throw new Win32Exception(1223)).InstallAsync();

        Assert.Equal(new NpcapSetupResult(NpcapSetupOutcome.Cancelled, "Bạn đã từ chối quyền quản trị để cài Npcap."), result);
    }

    [Fact]
    public void Overlay_arguments_carry_the_parent_and_only_a_given_steam_id()
    {
        Assert.Equal(["--overlay", "--parent-pid", "4321", "--steam-id", "76561190000000000"],
            HomeWindow.OverlayArguments(4321, "76561190000000000"));
        Assert.Equal(["--overlay", "--parent-pid", "4321"], HomeWindow.OverlayArguments(4321, null));
    }

    [Fact]
    public void Game_app_id_comes_from_the_manifest_named_The_Isle()
    {
        string Manifest(string id, string name) => $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{id}\"\n\t\"name\"\t\t\"{name}\"\n}}";

        Assert.Equal("200", HomeWindow.FindGameAppId([Manifest("100", "The Isle Tools"), Manifest("200", "The Isle")]));
        Assert.Null(HomeWindow.FindGameAppId([Manifest("100", "Other Game")]));
    }

    private sealed class SynchronousProgress(Action<NpcapSetupProgress> report) : IProgress<NpcapSetupProgress>
    {
        public void Report(NpcapSetupProgress value) => report(value);
    }
}

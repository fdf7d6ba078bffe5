/*
 * Tests voice support: whether voice may connect given the launcher config and the HUD state, how
 * Mumble URLs and mode commands are built, and how MumbleSetupService downloads, checks and runs
 * the installer. Setup wires the service to an in-memory HTTP handler, a runner stub that records
 * being called, an install probe and a per-test temp directory that Dispose removes. Each install
 * test varies one input, such as where redirects end, the expected hash, a dropped body, the
 * runner's exit code or its exception, then checks the outcome, the message, whether the runner
 * ran and whether files remained.
 */
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class VoiceTests : IDisposable
{
    /// <summary>
    /// The installer body every source serves; Setup expects its SHA-256 by default, so an
    /// unchanged download passes verification.
    /// </summary>
    private static readonly byte[] Installer = new byte[4096];
    /// <summary>
    /// The first official source, used as the dropped one to force a fallback to the next.
    /// </summary>
    private static readonly Uri Official = MumbleSetupService.OfficialInstallerUris[0];
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "mumble-tests-" + Guid.NewGuid().ToString("N"));
    private bool _runnerCalled;

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public async Task VoiceConnectsOnlyWithServerVoiceAndALiveAllowedHudState()
    {
        var handler = new FakeHttpHandler()
            .On("GET /api/v1/launcher/config", HttpStatusCode.OK, """{"voiceUrl":"mumble://voice.example:64738/Arena","voice":{"available":true}}""")
            .On("GET /api/v1/hud/state", HttpStatusCode.OK, """{"state":"live","telemetry":{"fresh":true},"voice":{"available":true}}""");
        using var client = new PlatformClient(Path.Combine(_directory, "key.bin"), handler);
        client.Configure("http://127.0.0.1:5055/", "token");
        var config = await client.GetConfigAsync();

        Assert.Null(HomeWindow.VoiceBlockedText(config, await client.GetHudStateAsync()));

        // The test relies on registering the route again to replace the earlier response, so the
        // next state read sees offline.
        handler.On("GET /api/v1/hud/state", HttpStatusCode.OK, """{"state":"offline","telemetry":{"fresh":true},"voice":{"available":true}}""");
        Assert.Equal(HomeWindow.VoiceWaitingText, HomeWindow.VoiceBlockedText(config, await client.GetHudStateAsync()));
        // Without the config route the site fallback has no voice at all.
        handler.On("GET /api/v1/launcher/config", HttpStatusCode.NotFound, "{}").On("GET /api/v1/site", HttpStatusCode.OK, "{}");
        Assert.Equal(HomeWindow.VoiceNotConfiguredText, HomeWindow.VoiceBlockedText(await client.GetConfigAsync(), null));
    }

    [Fact]
    public void MumbleCommandLinesCarryThePlayerNameAndTheModeActions()
    {
        // The user part of the URL is replaced by the player name, with the space and @
        // percent-encoded, and the space in the channel path is encoded as well.
        Assert.Equal("mumble://Rex%20Hunter%40x@voice.example:64738/Arena%20One",
            MumbleVoiceService.BuildConnectUrl("mumble://old@voice.example:64738/Arena One", "Rex Hunter@x"));
        // Only mumble URLs are accepted; another scheme or an empty string gives null.
        Assert.Null(MumbleVoiceService.BuildConnectUrl("https://voice.example/Arena", "Rex"));
        Assert.Null(MumbleVoiceService.BuildConnectUrl("", "Rex"));

        Assert.Equal([["rpc", "unmute"], ["rpc", "stoptalking"]], MumbleVoiceService.ModeCommands("PushToTalk"));
        Assert.Equal([["rpc", "unmute"], ["rpc", "starttalking"]], MumbleVoiceService.ModeCommands("Continuous"));
        Assert.Equal([["rpc", "stoptalking"], ["rpc", "mute"]], MumbleVoiceService.ModeCommands("Muted"));
    }

    /// <summary>
    /// Serves the installer bytes; finalUri stands for where redirects ended, and the body from
    /// dropped loses its connection.
    /// </summary>
    private sealed class InstallerHandler(Uri? finalUri, Uri? dropped) : HttpMessageHandler
    {
        /// <summary>
        /// Answers every request with 200; setting RequestMessage to finalUri makes the service see
        /// the response as coming from there, as if after a redirect.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri == dropped ? new StreamContent(new DroppedStream()) : new ByteArrayContent(Installer),
                RequestMessage = new HttpRequestMessage(HttpMethod.Get, finalUri ?? request.RequestUri),
            });
    }

    private sealed class DroppedStream : MemoryStream
    {
        /// <summary>
        /// Fails on the first read, so the response headers succeed and the body then breaks.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            throw new HttpIOException(HttpRequestError.ResponseEnded);
    }

    private MumbleSetupService Setup(Func<string, Task<int>> runner, Uri? finalUri = null, string? sha256 = null, bool installedAfter = false,
        Uri? dropped = null)
    {
        // The first probe returns false, so the service goes on to install; later probes return
        // installedAfter, which stands for the state after the runner.
        var probes = 0;
        return new MumbleSetupService(
            new HttpClient(new InstallerHandler(finalUri, dropped)),
            File.Exists,
            path => { _runnerCalled = true; return runner(path); },
            () => probes++ > 0 && installedAfter,
            _directory,
            sha256 ?? Convert.ToHexString(SHA256.HashData(Installer)),
            MumbleSetupService.OfficialInstallerUris);
    }

    [Fact]
    public async Task DownloadDroppedMidBodyFallsBackToTheNextSource()
    {
        // The dropped official source fails mid-body, yet a later source still completes the
        // install.
        var result = await Setup(_ => Task.FromResult(0), installedAfter: true, dropped: Official).InstallAsync();

        Assert.Equal(MumbleSetupOutcome.Ready, result.Outcome);
        Assert.True(_runnerCalled);
    }

    [Fact]
    public async Task DownloadEndingOffTheOfficialHostsIsRefusedBeforeAnythingRuns()
    {
        // The final host merely begins with an official name, and the service refuses it before
        // the runner is called.
        var result = await Setup(_ => Task.FromResult(0), new Uri("https://dl.mumble.info.mirror.example/mumble.exe")).InstallAsync();

        Assert.Equal(MumbleSetupOutcome.Failed, result.Outcome);
        Assert.StartsWith("KHÔNG TẢI ĐƯỢC MUMBLE", result.Message);
        Assert.False(_runnerCalled);
        // The official host over plain http is also refused, so the scheme is part of the check.
        Assert.False(MumbleSetupService.IsOfficialHost(new Uri("http://dl.mumble.info/stable/mumble.exe")));
        Assert.False(MumbleSetupService.IsOfficialHost(new Uri("http://127.0.0.1/mumble.exe")));
    }

    [Fact]
    public async Task InstallerWithAnotherHashIsDeletedAndNeverRun()
    {
        // A mismatched expected hash leaves no file in the directory and never reaches the runner.
        var result = await Setup(_ => Task.FromResult(0), sha256: new string('0', 64)).InstallAsync();

        Assert.Equal(new MumbleSetupResult(MumbleSetupOutcome.Failed, "FILE MUMBLE TẢI VỀ KHÔNG HỢP LỆ VÀ ĐÃ BỊ XÓA"), result);
        Assert.False(_runnerCalled);
        Assert.Empty(Directory.GetFiles(_directory));
    }

    /// <summary>
    /// With installedAfter false, Mumble still seems missing after the run, so the exit code alone
    /// picks the outcome, and of these codes only 1603 is reported back.
    /// </summary>
    [Theory]
    [InlineData(1602, MumbleSetupOutcome.Cancelled, null)]
    [InlineData(3010, MumbleSetupOutcome.RebootRequired, null)]
    [InlineData(1618, MumbleSetupOutcome.Failed, null)]
    [InlineData(1603, MumbleSetupOutcome.Failed, 1603)]
    public async Task InstallerExitCodeDecidesTheOutcomeWhileMumbleIsStillMissing(int exitCode, MumbleSetupOutcome expected, int? reported)
    {
        var result = await Setup(_ => Task.FromResult(exitCode)).InstallAsync();

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(reported, result.ExitCode);
        // The downloaded installer is removed whatever the exit code.
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Fact]
    public async Task WorkingMumbleAfterInstallIsReadyAndDeclinedElevationIsACancel()
    {
        // An exit code that alone gives RebootRequired still gives Ready when the probe finds
        // Mumble afterwards.
        Assert.Equal(MumbleSetupOutcome.Ready, (await Setup(_ => Task.FromResult(3010), installedAfter: true).InstallAsync()).Outcome);

        // A runner that throws Win32Exception 1223 maps to Cancelled with the refusal message.
        var declined = await Setup(_ => throw new Win32Exception(1223)).InstallAsync();
        Assert.Equal(new MumbleSetupResult(MumbleSetupOutcome.Cancelled, "BẠN ĐÃ TỪ CHỐI QUYỀN QUẢN TRỊ ĐỂ CÀI MUMBLE"), declined);
    }
}

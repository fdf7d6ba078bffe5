/*
 * Runs LauncherUpdater against FakeHttpHandler with current version 1.0.0, a temporary download
 * directory and a start callback that records installer paths. The offer comes from GET
 * {base}/api/v1/launcher/update. A newer version is fetched from the offer's relative URL under
 * the base, its SHA-256 is compared with the offer's hex value, and only then is it started.
 * Progress reports are kept in order so each test can check the final stage.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class LauncherUpdaterTests : IDisposable
{
    private const string Offer = "GET /base/api/v1/launcher/update";
    private const string Installer = "installer bytes";
    /// <summary>
    /// Each test gets its own directory, which Dispose removes with its contents.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("launcher-update-").FullName;
    private readonly FakeHttpHandler _http = new();
    private readonly List<LauncherUpdateProgress> _reports = new();
    private readonly List<string> _started = new();

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task SameVersionIsUpToDateWithoutDownloading()
    {
        _http.On(Offer, HttpStatusCode.OK, """{"version":"1.0.0.0","url":"files/setup.exe","sha256":"00"}""");

        var result = await RunAsync();

        Assert.False(result.InstallerStarted);
        Assert.Equal(LauncherUpdateStage.UpToDate, _reports[^1].Stage);
        Assert.Single(_http.Requests);
    }

    [Fact]
    public async Task NewerVersionIsDownloadedCheckedAndStarted()
    {
        // Convert.ToHexString gives uppercase hex.
        _http.On(Offer, HttpStatusCode.OK, $$"""{"version":"1.2.0","url":"files/setup.exe","sha256":"{{Hash(Installer)}}"}""")
            .On("GET /base/files/setup.exe", HttpStatusCode.OK, Installer);

        var result = await RunAsync();

        Assert.Equal(new LauncherUpdateResult(true, "1.2.0"), result);
        // The started file holds exactly the downloaded bytes.
        Assert.Equal(Installer, File.ReadAllText(Assert.Single(_started)));
        Assert.Equal(
            [LauncherUpdateStage.Checking, LauncherUpdateStage.Downloading, LauncherUpdateStage.Installing, LauncherUpdateStage.Restarting],
            _reports.Select(report => report.Stage).Distinct());
        Assert.Equal(100, _reports.Last(report => report.Stage == LauncherUpdateStage.Downloading).Percent);
    }

    [Fact]
    public async Task HashMismatchIsRejectedAndDeleted()
    {
        // The mismatching download is deleted and nothing is started.
        _http.On(Offer, HttpStatusCode.OK, $$"""{"version":"1.2.0","url":"files/setup.exe","sha256":"{{Hash("other")}}"}""")
            .On("GET /base/files/setup.exe", HttpStatusCode.OK, Installer);

        var result = await RunAsync();

        Assert.False(result.InstallerStarted);
        Assert.Equal(LauncherUpdateStage.Failed, _reports[^1].Stage);
        Assert.Empty(_started);
        Assert.Empty(Directory.GetFiles(_directory));
    }

    [Fact]
    public async Task ServerErrorIsReportedAsFailure()
    {
        _http.On(Offer, HttpStatusCode.InternalServerError, "{}");

        var result = await RunAsync();

        Assert.False(result.InstallerStarted);
        Assert.Equal(LauncherUpdateStage.Failed, _reports[^1].Stage);
    }

    [Fact]
    public async Task PlainHttpToAnotherHostFailsBeforeAnyRequest()
    {
        var result = await RunAsync("http://updates.invalid/base");

        Assert.False(result.InstallerStarted);
        Assert.Equal(LauncherUpdateStage.Failed, _reports[^1].Stage);
        Assert.Empty(_http.Requests);
    }

    /// <summary>
    /// The updater is built fresh on each call with the shared handler, directory and lists, and
    /// 1.0.0 is the version compared with the offer.
    /// </summary>
    private Task<LauncherUpdateResult> RunAsync(string apiBaseUrl = "http://127.0.0.1/base") =>
        new LauncherUpdater(apiBaseUrl, "1.0.0", _http, _directory, _started.Add)
            .CheckAndInstallAsync(new ListProgress(_reports));

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    // Progress<T> posts to a thread pool without a context, so the order would not be kept.
    private sealed class ListProgress(List<LauncherUpdateProgress> reports) : IProgress<LauncherUpdateProgress>
    {
        public void Report(LauncherUpdateProgress value) => reports.Add(value);
    }
}

/*
 * Downloads, verifies and runs the Mumble client installer, reports each stage through an optional
 * progress sink, and returns a MumbleSetupResult for every expected ending. InstallAsync first
 * probes whether the client is already available. If it is not, it tries each source in turn,
 * streaming the body into a uniquely named temp file under a size limit and an exact-host check on
 * the final redirect target. The file must match a pinned SHA-256 and pass a signer check before
 * it is launched elevated. After that the availability probe is consulted again, and the
 * installer's exit code picks the outcome. The temp file is deleted in a finally block whichever
 * path InstallAsync takes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace TheIsleOverlay.App;

/// <summary>
/// Ready comes from a true availability probe, either before download or after install. Cancelled
/// comes from caller cancellation, exit code 1602 or a declined elevation prompt. RebootRequired
/// comes only from exit code 3010 when the probe is still false.
/// </summary>
public enum MumbleSetupOutcome
{
    Ready,
    Cancelled,
    RebootRequired,
    Failed,
}

/// <summary>
/// ExitCode is set only by the catch-all arm of the exit-code switch; every other result leaves it
/// null.
/// </summary>
public sealed record MumbleSetupResult(
    MumbleSetupOutcome Outcome,
    string Message,
    int? ExitCode = null);

/// <summary>
/// Percent stays null for stage labels and carries 0 to 100 only during a download whose length is
/// known.
/// </summary>
public sealed record MumbleSetupProgress(string Label, int? Percent = null);

public sealed class MumbleSetupService
{
    /// <summary>
    /// Within this class it appears only in the temp file name.
    /// </summary>
    public const string ClientVersion = "1.5.939";
    public const string DownloadingLabel =
        "ĐANG TẢI MUMBLE TỪ TRANG CHÍNH THỨC";
    public const string VerifyingLabel =
        "ĐANG KIỂM TRA FILE VÀ CHỮ KÝ SỐ CỦA MUMBLE";
    public const string InstallingLabel =
        "ĐANG CÀI MUMBLE · BẤM \"CÓ\" Ở HỘP THOẠI CỦA WINDOWS";
    /// <summary>
    /// Decoded to bytes in HasExpectedHashAsync and compared with the computed digest; a pin that
    /// decodes to anything other than 32 bytes can never match.
    /// </summary>
    public const string OfficialInstallerSha256 =
        "A0647C20DB59EEDAA0E3696246C12D5DAF9A2E1F1B15E145341621A9724108FE";

    /// <summary>
    /// Tried in array order, and the first source that downloads completely wins. Each source still
    /// has to end on a host accepted by IsOfficialHost after redirects.
    /// </summary>
    internal static readonly Uri[] OfficialInstallerUris = new[]
    {
        new Uri("https://dl.mumble.info/stable/mumble_client-1.5.939.x64.exe"),
        new Uri("https://github.com/mumble-voip/mumble/releases/download/v1.5.939/mumble_client-1.5.939.x64.exe"),
    };

    private const string OfficialSignerName = "SignPath Foundation";
    /// <summary>
    /// Compared against GetCertHashString ignoring case, so the upper-case hex here matches either
    /// case.
    /// </summary>
    private const string OfficialSignerThumbprint =
        "C3BB3F07389C7A655A1483D041EE64E28EA59A97";
    /// <summary>
    /// 96 MiB, that is 100,663,296 bytes, applied both to the declared Content-Length and to the
    /// running byte count.
    /// </summary>
    private const long MaximumInstallerBytes = 96L * 1024L * 1024L;

    /// <summary>
    /// Exact ASCII host names matched by IsOfficialHost against the final request URI after
    /// redirects.
    /// </summary>
    private static readonly string[] OfficialHosts = new[]
    {
        "dl.mumble.info",
        "github.com",
        "objects.githubusercontent.com",
        "release-assets.githubusercontent.com",
    };
    /// <summary>
    /// Passed unchanged by RunInstallerAsync as the installer's command line.
    /// </summary>
    internal const string InstallerArguments = "/passive /norestart";
    /// <summary>
    /// Static, so every instance built with the public constructor reuses one client and connection
    /// pool.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = CreateHttpClient();

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Takes the installer path; returning false fails the setup, and throwing
    /// CryptographicException fails it with the signature message.
    /// </summary>
    private readonly Func<string, bool> _signerVerifier;
    /// <summary>
    /// Returns the installer's exit code, which InstallAsync maps to an outcome only when the probe
    /// is still false afterwards.
    /// </summary>
    private readonly Func<string, Task<int>> _installerRunner;
    /// <summary>
    /// Called twice per install at most: before any download and after the installer exits.
    /// </summary>
    private readonly Func<bool> _availabilityProbe;
    private readonly string _downloadDirectory;
    private readonly string _expectedSha256;
    private readonly Uri[] _sources;

    /// <summary>
    /// Wires the production pieces: the shared client, the certificate check, the elevated launcher
    /// and a probe based on MumbleVoiceService resolving an executable.
    /// </summary>
    public MumbleSetupService()
        : this(
            SharedHttpClient,
            HasOfficialSigner,
            RunInstallerAsync,
            () => MumbleVoiceService.ResolveClientExecutable() is not null,
            Path.Combine(
                Path.GetTempPath(),
                "VNArenaLauncher",
                "Mumble"),
            OfficialInstallerSha256,
            OfficialInstallerUris)
    {
    }

    /// <summary>
    /// Every dependency can be swapped here; none of the arguments is null-checked.
    /// </summary>
    internal MumbleSetupService(
        HttpClient httpClient,
        Func<string, bool> signerVerifier,
        Func<string, Task<int>> installerRunner,
        Func<bool> availabilityProbe,
        string downloadDirectory,
        string expectedSha256,
        Uri[] sources)
    {
        _httpClient = httpClient;
        _signerVerifier = signerVerifier;
        _installerRunner = installerRunner;
        _availabilityProbe = availabilityProbe;
        _downloadDirectory = downloadDirectory;
        _expectedSha256 = expectedSha256;
        _sources = sources;
    }

    public async Task<MumbleSetupResult> InstallAsync(
        IProgress<MumbleSetupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Skips the download when the client is already resolvable.
        if (_availabilityProbe())
        {
            return new MumbleSetupResult(
                MumbleSetupOutcome.Ready,
                "MUMBLE ĐÃ SẴN SÀNG");
        }

        // The GUID suffix gives each call its own file, so concurrent installs cannot share a
        // path, e.g. mumble_client-1.5.939-<32 hex digits>.exe.
        string installerPath = Path.Combine(
            _downloadDirectory,
            $"mumble_client-{ClientVersion}-{Guid.NewGuid():N}.exe");
        try
        {
            // Does nothing if the folder already exists; a failure lands in the IOException or
            // UnauthorizedAccessException handler.
            Directory.CreateDirectory(_downloadDirectory);
            Exception? lastDownloadError = null;
            bool downloaded = false;
            // An IOException from the file itself, such as CreateNew failing, is not caught here,
            // so it leaves the loop without trying the remaining sources.
            foreach (Uri source in _sources)
            {
                try
                {
                    // A partial file from a failed earlier source must go before CreateNew can
                    // reuse the path.
                    TryDeleteInstaller(installerPath);
                    await DownloadInstallerAsync(
                            source,
                            installerPath,
                            progress,
                            cancellationToken)
                        .ConfigureAwait(false);
                    downloaded = true;
                    break;
                }
                catch (Exception exception) when (exception is HttpRequestException or HttpIOException)
                {
                    // HttpIOException: the connection dropped while the body was read, so the
                    // next source is tried too.
                    lastDownloadError = exception;
                }
                catch (OperationCanceledException exception)
                    when (!cancellationToken.IsCancellationRequested)
                {
                    // Kept so the failure message can report a timeout; real caller cancellation
                    // is not filtered in and reaches the outer handler as Cancelled.
                    lastDownloadError = exception;
                }
            }

            // The message depends only on the last source's error: a timeout on the first source
            // followed by an HTTP error on the second shows the network message.
            if (!downloaded)
            {
                return new MumbleSetupResult(
                    MumbleSetupOutcome.Failed,
                    lastDownloadError is OperationCanceledException
                        ? "TẢI MUMBLE QUÁ THỜI GIAN CHỜ · KIỂM TRA MẠNG RỒI THỬ LẠI"
                        : "KHÔNG TẢI ĐƯỢC MUMBLE TỪ TRANG CHÍNH THỨC · KIỂM TRA MẠNG RỒI THỬ LẠI");
            }

            progress?.Report(new MumbleSetupProgress(VerifyingLabel));
            // Both the SHA-256 pin and the signer check must pass; the finally block deletes the
            // file either way.
            if (!await HasExpectedHashAsync(installerPath, cancellationToken)
                    .ConfigureAwait(false)
                || !_signerVerifier(installerPath))
            {
                return new MumbleSetupResult(
                    MumbleSetupOutcome.Failed,
                    "FILE MUMBLE TẢI VỀ KHÔNG HỢP LỆ VÀ ĐÃ BỊ XÓA");
            }

            // Last cancellation point; once the elevated installer starts it is awaited without a
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new MumbleSetupProgress(InstallingLabel));
            // No token is passed to the runner, so this await lasts until the installer process
            // exits.
            int exitCode = await _installerRunner(installerPath)
                .ConfigureAwait(false);
            // Availability is probed before the exit code, so a working install counts as Ready
            // even with a non-zero code; 3010 only changes the message.
            if (_availabilityProbe())
            {
                return new MumbleSetupResult(
                    MumbleSetupOutcome.Ready,
                    exitCode == 3010
                        ? "ĐÃ CÀI MUMBLE · NÊN KHỞI ĐỘNG LẠI MÁY SAU KHI CHƠI"
                        : "ĐÃ CÀI MUMBLE");
            }

            // Reached only when the client still cannot be resolved after the installer has run.
            return exitCode switch
            {
                1602 => new MumbleSetupResult(
                    MumbleSetupOutcome.Cancelled,
                    "BẠN ĐÃ HỦY CÀI MUMBLE"),
                3010 => new MumbleSetupResult(
                    MumbleSetupOutcome.RebootRequired,
                    "MUMBLE ĐÃ CÀI NHƯNG WINDOWS CẦN KHỞI ĐỘNG LẠI MÁY"),
                1618 => new MumbleSetupResult(
                    MumbleSetupOutcome.Failed,
                    "WINDOWS ĐANG CHẠY MỘT TRÌNH CÀI ĐẶT KHÁC · CHỜ XONG RỒI THỬ LẠI"),
                _ => new MumbleSetupResult(
                    MumbleSetupOutcome.Failed,
                    "CÀI MUMBLE CHƯA XONG · THỬ LẠI HOẶC CÀI TỪ MUMBLE.INFO",
                    exitCode),
            };
        }
        catch (OperationCanceledException) when (
            cancellationToken.IsCancellationRequested)
        {
            // Covers cancellation during download, hashing or the ThrowIfCancellationRequested
            // check, since each of these observes the token.
            return new MumbleSetupResult(
                MumbleSetupOutcome.Cancelled,
                "ĐÃ HỦY TẢI MUMBLE");
        }
        catch (Win32Exception exception)
            when (exception.NativeErrorCode == 1223)
        {
            // Must stay above the unfiltered Win32Exception handler, which would otherwise take
            // this case and make the filter unreachable.
            return new MumbleSetupResult(
                MumbleSetupOutcome.Cancelled,
                "BẠN ĐÃ TỪ CHỐI QUYỀN QUẢN TRỊ ĐỂ CÀI MUMBLE");
        }
        catch (IOException)
        {
            // Covers directory or file creation failures and read errors while hashing;
            // HttpIOException is already handled inside the download loop.
            return new MumbleSetupResult(
                MumbleSetupOutcome.Failed,
                "WINDOWS KHÔNG CHO LƯU HOẶC MỞ BỘ CÀI MUMBLE");
        }
        catch (UnauthorizedAccessException)
        {
            return new MumbleSetupResult(
                MumbleSetupOutcome.Failed,
                "WINDOWS TỪ CHỐI QUYỀN TẠO BỘ CÀI MUMBLE TẠM THỜI");
        }
        catch (CryptographicException)
        {
            // Thrown by X509Certificate.CreateFromSignedFile when the file carries no readable
            // signature.
            return new MumbleSetupResult(
                MumbleSetupOutcome.Failed,
                "KHÔNG XÁC MINH ĐƯỢC CHỮ KÝ SỐ CỦA BỘ CÀI MUMBLE");
        }
        catch (Win32Exception)
        {
            // Any other native error from Process.Start, for example a missing file or a blocked
            // launch.
            return new MumbleSetupResult(
                MumbleSetupOutcome.Failed,
                "WINDOWS KHÔNG KHỞI CHẠY ĐƯỢC BỘ CÀI MUMBLE");
        }
        catch (InvalidOperationException)
        {
            // Catches the explicit throw when Process.Start returns null.
            return new MumbleSetupResult(
                MumbleSetupOutcome.Failed,
                "WINDOWS KHÔNG KHỞI CHẠY ĐƯỢC BỘ CÀI MUMBLE");
        }
        finally
        {
            // Runs on every path, including success and cancellation, so no installer is left in
            // the temp folder.
            TryDeleteInstaller(installerPath);
        }
    }

    /// <summary>
    /// Accepts only HTTPS to an exact host in the list; subdomains of those hosts do not match.
    /// </summary>
    internal static bool IsOfficialHost(Uri? uri)
    {
        // A null URI covers a response with no RequestMessage; plain HTTP fails even for a listed
        // host.
        if (uri is null
            || !string.Equals(
                uri.Scheme,
                Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (string host in OfficialHosts)
        {
            // IdnHost gives the ASCII (punycode) form, so internationalised names are compared in
            // the same form as the list entries.
            if (string.Equals(uri.IdnHost, host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every rejection here is thrown as HttpRequestException, so InstallAsync moves on to the next
    /// source: non-success status, an off-list final host, or too many bytes.
    /// </summary>
    private async Task DownloadInstallerAsync(
        Uri source,
        string installerPath,
        IProgress<MumbleSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Reported again at the start of each source attempt, which clears any percent shown for
        // an earlier failed source.
        progress?.Report(new MumbleSetupProgress(DownloadingLabel));
        using HttpResponseMessage response = await _httpClient.GetAsync(
                source,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // RequestMessage.RequestUri is the final URI after redirects, so a redirect chain ending
        // off the list is rejected as a download error and the next source is tried.
        if (!IsOfficialHost(response.RequestMessage?.RequestUri))
        {
            throw new HttpRequestException(
                "Mumble download redirected outside the official hosts.");
        }
        long? expectedLength = response.Content.Headers.ContentLength;
        // Rejects early on a declared oversize length; a missing or false header is still bounded
        // by the running count below.
        if (expectedLength is > MaximumInstallerBytes)
        {
            throw new HttpRequestException(
                "Mumble installer exceeded the download size limit.");
        }

        await using Stream input = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // CreateNew throws IOException if the path exists, which is why the caller deletes any
        // leftover file before each attempt.
        await using var output = new FileStream(
            installerPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The rented array may be longer than 81920 bytes; ReadAsync fills up to its full length,
        // and only the first read bytes are written.
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            long received = 0;
            int lastPercent = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken)
                       .ConfigureAwait(false)) > 0)
            {
                received += read;
                // Checked before writing, so no more than the limit is ever written to disk.
                if (received > MaximumInstallerBytes)
                {
                    throw new HttpRequestException(
                        "Mumble installer exceeded the download size limit.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
                // Percent reports only when a positive length is known and changes, e.g. 48 MiB of
                // 96 MiB reports 50 once.
                if (expectedLength is > 0)
                {
                    // Math.Min caps the value when the body outruns a smaller declared length. For
                    // example, 50,331,648 of 100,663,296 bytes gives 50.
                    int percent = (int)Math.Min(
                        100,
                        received * 100 / expectedLength.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(
                            new MumbleSetupProgress(DownloadingLabel, percent));
                    }
                }
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Reopens the finished file after DownloadInstallerAsync has closed its write handle, so the
    /// digest covers exactly what is on disk.
    /// </summary>
    private async Task<bool> HasExpectedHashAsync(
        string installerPath,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            installerPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] actual = await SHA256.HashDataAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        // FixedTimeEquals returns false on a length mismatch rather than throwing.
        byte[] expected = Convert.FromHexString(_expectedSha256);
        // Convert.FromHexString accepts either case of the pinned hex.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Checks both the subject name and the exact certificate thumbprint.
    /// </summary>
    private static bool HasOfficialSigner(string installerPath)
    {
        using X509Certificate certificate =
            X509Certificate.CreateFromSignedFile(installerPath);
        // The subject test is a substring match, so the thumbprint equality is what ties
        // acceptance to a single certificate.
        return certificate.Subject.Contains(
                   "CN=SignPath Foundation",
                   StringComparison.OrdinalIgnoreCase)
               && string.Equals(
                   certificate.GetCertHashString(),
                   OfficialSignerThumbprint,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Has no cancellation parameter; the returned value is the process exit code once the process
    /// has ended.
    /// </summary>
    private static async Task<int> RunInstallerAsync(string installerPath)
    {
        // ShellExecute with the runas verb triggers the elevation prompt; declining surfaces as
        // Win32Exception 1223.
        var startInfo = new ProcessStartInfo(installerPath, InstallerArguments)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(
                "Windows did not start the Mumble installer.");
        // Without a token this waits for the installer to exit, however long that takes.
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects are followed automatically up to five hops; the host check in
        // DownloadInstallerAsync runs only on where the chain ends.
        return new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        })
        {
            // Timeout covers the whole download; expiry arrives as an OperationCanceledException
            // without caller cancellation.
            Timeout = TimeSpan.FromMinutes(5),
        };
    }

    /// <summary>
    /// Swallows only IOException and UnauthorizedAccessException, so calling it from InstallAsync's
    /// finally block does not replace the result already chosen with one of these errors.
    /// </summary>
    internal static void TryDeleteInstaller(string installerPath)
    {
        try
        {
            // Checking first makes the call a no-op when nothing was written, such as before the
            // first download attempt.
            if (File.Exists(installerPath))
            {
                File.Delete(installerPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

/// <summary>
/// Downloads the Npcap installer from npcap.com, checks its Authenticode signature, runs it
/// elevated and checks capture again; the same steps and failure handling as MumbleSetupService.
/// </summary>
public sealed class NpcapSetupService
{
    internal const string DownloadingMessage = "ĐANG TẢI NPCAP 1.88 TỪ TRANG CHÍNH THỨC…";
    internal const string VerifyingMessage = "ĐANG KIỂM TRA FILE VÀ CHỮ KÝ SỐ…";
    internal const string InstallingMessage = "HOÀN TẤT CÀI ĐẶT TRONG CỬA SỔ NPCAP…";
    internal const string CheckingMessage = "ĐANG KIỂM TRA NPCAP…";

    internal static readonly Uri OfficialInstallerUri = new("https://npcap.com/dist/npcap-1.88.exe");

    // Unlike Mumble there is no SHA-256 pin, so the installer stands on a signature Windows itself
    // validates (WinVerifyTrust) from one of the Npcap maker's company names.
    private static readonly string[] OfficialSignerNames = { "Insecure.Com LLC", "Nmap Software LLC" };
    private const string OfficialHost = "npcap.com";
    // The installer is about a megabyte; anything far larger is not it.
    private const long MaximumInstallerBytes = 16L * 1024L * 1024L;
    private static readonly HttpClient SharedHttpClient = CreateHttpClient();

    private readonly HttpClient _httpClient;
    private readonly Func<string, bool> _signerVerifier;
    private readonly Func<string, Task<int>> _installerRunner;
    private readonly Func<bool> _availabilityProbe;
    private readonly string _downloadDirectory;
    private readonly Uri _source;

    public NpcapSetupService()
        : this(
            SharedHttpClient,
            HasOfficialSigner,
            RunInstallerAsync,
            () => NpcapLocalMovementSource.CheckAvailability().IsAvailable,
            Path.Combine(Path.GetTempPath(), "VNArenaLauncher", "Npcap"),
            OfficialInstallerUri)
    {
    }

    internal NpcapSetupService(
        HttpClient httpClient,
        Func<string, bool> signerVerifier,
        Func<string, Task<int>> installerRunner,
        Func<bool> availabilityProbe,
        string downloadDirectory,
        Uri source)
    {
        _httpClient = httpClient;
        _signerVerifier = signerVerifier;
        _installerRunner = installerRunner;
        _availabilityProbe = availabilityProbe;
        _downloadDirectory = downloadDirectory;
        _source = source;
    }

    public async Task<NpcapSetupResult> InstallAsync(
        IProgress<NpcapSetupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (_availabilityProbe())
        {
            return Ready();
        }

        // The name the HUD guard's capture allowlist knows, in a folder of its own per download.
        string installerDirectory = Path.Combine(_downloadDirectory, Guid.NewGuid().ToString("N"));
        string installerPath = Path.Combine(installerDirectory, "npcap-installer.exe");
        try
        {
            Directory.CreateDirectory(installerDirectory);
            try
            {
                await DownloadInstallerAsync(installerPath, progress, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpRequestException or HttpIOException)
            {
                // HttpIOException: the connection dropped while the body was read.
                return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                    "Không tải được Npcap từ trang chính thức. Kiểm tra mạng rồi thử lại.");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The HttpClient timeout, not the caller.
                return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                    "Tải Npcap quá thời gian chờ. Kiểm tra mạng rồi thử lại.");
            }

            progress?.Report(new NpcapSetupProgress(NpcapSetupStage.Verifying, null, VerifyingMessage));
            if (!_signerVerifier(installerPath))
            {
                // The finally block deletes it.
                return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                    "File Npcap tải xuống không hợp lệ và đã bị xóa.");
            }

            // Last cancellation point; once the elevated installer starts it is awaited without a
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new NpcapSetupProgress(NpcapSetupStage.Installing, null, InstallingMessage));
            int exitCode = await _installerRunner(installerPath).ConfigureAwait(false);
            progress?.Report(new NpcapSetupProgress(NpcapSetupStage.Checking, null, CheckingMessage));
            // A capture device that opens counts as Ready whatever the exit code said.
            if (_availabilityProbe())
            {
                return Ready();
            }

            return ResultForExitCode(exitCode);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new NpcapSetupResult(NpcapSetupOutcome.Cancelled, "Đã hủy tải Npcap.");
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED from ShellExecute: the UAC prompt was declined.
            return new NpcapSetupResult(NpcapSetupOutcome.Cancelled,
                "Bạn đã từ chối quyền quản trị để cài Npcap.");
        }
        catch (IOException)
        {
            return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                "Windows không cho phép lưu hoặc mở bộ cài Npcap.");
        }
        catch (UnauthorizedAccessException)
        {
            return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                "Windows từ chối quyền tạo bộ cài Npcap tạm thời.");
        }
        catch (CryptographicException)
        {
            return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                "Không xác minh được chữ ký số của bộ cài Npcap.");
        }
        catch (Win32Exception)
        {
            return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                "Windows không khởi chạy được bộ cài Npcap.");
        }
        catch (InvalidOperationException)
        {
            return new NpcapSetupResult(NpcapSetupOutcome.Failed,
                "Không thể khởi chạy bộ cài Npcap. Hãy thử lại.");
        }
        finally
        {
            // Every path, success included, leaves no installer or its folder in the temp folder.
            try { Directory.Delete(installerDirectory, recursive: true); } catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Accepts only HTTPS to npcap.com itself; subdomains and look-alikes do not match.
    /// </summary>
    internal static bool IsOfficialHost(Uri? uri) =>
        uri is not null
        && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
        && string.Equals(uri.IdnHost, OfficialHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reached only when Npcap still does not capture after the installer. The codes are the
    /// Windows installer ones plus NSIS's own cancel (Npcap's installer is an NSIS one, whose
    /// cancel button exits with 1).
    /// </summary>
    private static NpcapSetupResult ResultForExitCode(int exitCode) => exitCode switch
    {
        // NSIS cancel, ERROR_CANCELLED, ERROR_INSTALL_USEREXIT.
        1 or 1223 or 1602 => new NpcapSetupResult(NpcapSetupOutcome.Cancelled, "Bạn đã hủy cài đặt Npcap."),
        // ERROR_SUCCESS_REBOOT_REQUIRED, ERROR_SUCCESS_REBOOT_INITIATED.
        3010 or 1641 => new NpcapSetupResult(NpcapSetupOutcome.RebootRequired,
            "Npcap đã cài nhưng Windows cần khởi động lại máy."),
        // ERROR_INSTALL_ALREADY_RUNNING.
        1618 => new NpcapSetupResult(NpcapSetupOutcome.InstallerBusy,
            "Windows đang chạy một trình cài đặt khác. Hoàn tất nó rồi thử lại."),
        // ERROR_OLD_WIN_VERSION, ERROR_INSTALL_PLATFORM_UNSUPPORTED.
        1150 or 1633 => new NpcapSetupResult(NpcapSetupOutcome.UnsupportedWindows,
            "Phiên bản Windows này không được Npcap hỗ trợ."),
        _ => new NpcapSetupResult(NpcapSetupOutcome.NotRunning,
            "Npcap chưa hoạt động. Hãy thử cài lại hoặc khởi động lại máy."),
    };

    private static NpcapSetupResult Ready() =>
        new(NpcapSetupOutcome.Ready, "Npcap đã sẵn sàng. Đang tiếp tục mở map…");

    private async Task DownloadInstallerAsync(
        string installerPath,
        IProgress<NpcapSetupProgress>? progress,
        CancellationToken cancellationToken)
    {
        progress?.Report(new NpcapSetupProgress(NpcapSetupStage.Downloading, null, DownloadingMessage));
        using HttpResponseMessage response = await _httpClient.GetAsync(
                _source,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // RequestMessage.RequestUri is the final URI after redirects, so a chain ending anywhere
        // but npcap.com is a download error.
        if (!IsOfficialHost(response.RequestMessage?.RequestUri))
        {
            throw new HttpRequestException("Npcap download redirected outside the official host.");
        }
        long? expectedLength = response.Content.Headers.ContentLength;
        if (expectedLength is > MaximumInstallerBytes)
        {
            throw new HttpRequestException("Npcap installer exceeded the download size limit.");
        }

        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new FileStream(
            installerPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            long received = 0;
            int lastPercent = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                received += read;
                // Checked before writing, so no more than the limit ever reaches the disk, whatever
                // the header claimed.
                if (received > MaximumInstallerBytes)
                {
                    throw new HttpRequestException("Npcap installer exceeded the download size limit.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                if (expectedLength is > 0)
                {
                    int percent = (int)Math.Min(100, received * 100 / expectedLength.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        progress?.Report(new NpcapSetupProgress(NpcapSetupStage.Downloading, percent, DownloadingMessage));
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
    /// WinVerifyTrust must call the signature valid and name one of the maker's companies as the
    /// signer; off Windows the check reports "unknown", so the install fails closed.
    /// </summary>
    private static bool HasOfficialSigner(string installerPath)
    {
        using var stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var (status, signer) = WindowsExecutableTrust.Verify(installerPath, stream);
        return status == "valid" && OfficialSignerNames.Contains(signer, StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<int> RunInstallerAsync(string installerPath)
    {
        // No arguments: the free Npcap installer has no silent mode, so the user finishes it in its
        // own window. The runas verb raises the UAC prompt; declining surfaces as Win32Exception
        // 1223.
        var startInfo = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using Process process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Windows did not start the Npcap installer.");
        await process.WaitForExitAsync().ConfigureAwait(false);
        return process.ExitCode;
    }

    private static HttpClient CreateHttpClient() =>
        new(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 5,
        })
        {
            // Covers the whole download; expiry arrives as an OperationCanceledException without
            // caller cancellation.
            Timeout = TimeSpan.FromMinutes(2),
        };
}

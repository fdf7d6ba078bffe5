/*
 * Normalizes a launcher security report into bounded, validated fields, serializes them to a UTF-8
 * JSON payload, and signs that payload with a key store, returning the signature as unpadded
 * base64url. Sign calls Payload, which calls Normalize, so the signature always covers the
 * normalized values even when the caller passes a raw report.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TheIsleOverlay.App;

internal static class LauncherSecuritySigning
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Regex ProcessName = new("^[a-z0-9][a-z0-9 ._-]*\\.exe$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts only lowercase names with at least two dot-separated labels of 1 to 63 characters
    /// that start and end with a letter or digit, so "example.com" passes and "localhost" does not.
    /// </summary>
    private static readonly Regex DomainName = new("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+$", RegexOptions.CultureInvariant);
    internal static readonly string[] LegacyProcessNames = ["tellelia.exe", "norvevio.exe", "theisleradar.exe", "isleradar.exe", "isleassist.exe", "theisleoverlay.exe", "cheatengine-x86_64.exe", "cheatengine.exe", "theislecheat.exe", "wemod.exe", "xenos64.exe", "extremeinjector.exe"];
    /// <summary>
    /// ToString(3) yields major.minor.build, for example "2.4.1".
    /// </summary>
    internal static string Version => typeof(LauncherSecuritySigning).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    internal static LauncherSecurityReport Normalize(LauncherSecurityReport report)
    {
        // Each field that fails validation becomes null instead of causing the report to be
        // rejected.
        var proc = Clean(report.DetectedProcess, 120)?.ToLowerInvariant(); proc = proc is not null && ProcessName.IsMatch(proc) ? proc : null;
        var sha = Clean(report.Sha256, 64)?.ToLowerInvariant(); sha = sha is { Length: 64 } && sha.All(Uri.IsHexDigit) ? sha : null;
        var host = Clean(report.Domain, 253)?.ToLowerInvariant(); host = host is not null && DomainName.IsMatch(host) && !IPAddress.TryParse(host, out _) ? host : null;
        var path = Clean(report.ProcessPath, 512);
        var version = Clean(report.LauncherVersion, 50) ?? Version;
        // The default type is picked from the validated fields: a domain wins, then a path,
        // otherwise "process".
        var type = Clean(report.DetectionType, 40) ?? (host is not null ? "domain" : path is not null ? "filesystem" : "process");
        // When every field is null, concatenating null leaves only the prefix text.
        var reason = Clean(report.Reason, 240) ?? "Phát hiện tín hiệu anti-cheat: " + (proc ?? sha ?? host ?? path);
        return report with { DetectedProcess = proc, Sha256 = sha, Domain = host, ProcessPath = path, LauncherVersion = version, DetectionType = type, Reason = reason };
    }
    internal static byte[] Payload(LauncherSecurityReport report)
    {
        report = Normalize(report);
        var payload = new Dictionary<string, object?>
        {
            ["sessionId"] = report.SessionId,
            ["nonce"] = report.Nonce,
            ["sequence"] = report.Sequence,
            ["detectedProcess"] = report.DetectedProcess,
            ["sha256"] = report.Sha256,
            ["domain"] = report.Domain,
            ["processPath"] = report.ProcessPath,
            ["launcherVersion"] = report.LauncherVersion,
            ["detectionType"] = report.DetectionType,
            ["reason"] = report.Reason
        };
        // Dictionary insertion order fixes the JSON key order, and "module" is added only for this
        // type.
        if (report.DetectionType == "loaded_module") payload["module"] = report.Module;
        return JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
    }
    internal static string Sign(LauncherSecurityReport report, LauncherSecurityKeyStore keys) =>
        Convert.ToBase64String(keys.Sign(Payload(report))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string? Clean(string? value, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Characters below space and DEL are removed before trimming, so "  a\tb " becomes "ab",
        // and the length cap applies to the cleaned text.
        var text = new string([.. value.Where(character => character >= ' ' && character != '\u007f')]).Trim();
        return text.Length == 0 ? null : text[..Math.Min(maximum, text.Length)];
    }
}

public sealed record LauncherSessionCredential(string AccessToken, DateTimeOffset ExpiresAt);

public sealed record LauncherStatus(LauncherUser User, LauncherDino Dino, string Source, int PollAfterMs);

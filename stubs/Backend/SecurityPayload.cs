// Part of the stand-in for the project's API server (see Program.cs).
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// The launcher's canonical evidence payload, as LauncherSecuritySigning.Normalize and Payload
/// build it. The launcher sends the normalised report and signs it normalised once more, so
/// normalising the values as received gives the bytes it signed.
/// </summary>
internal static class SecurityPayload
{
    // Relaxed escaping keeps non-ASCII text (the Vietnamese default reason) as raw UTF-8, as signed.
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Regex ProcessName = new("^[a-z0-9][a-z0-9 ._-]*\\.exe$", RegexOptions.CultureInvariant);
    private static readonly Regex DomainName = new("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?(?:\\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+$", RegexOptions.CultureInvariant);

    internal static byte[] Build(SecurityViolationRequest report)
    {
        var proc = Clean(report.DetectedProcess, 120)?.ToLowerInvariant(); proc = proc is not null && ProcessName.IsMatch(proc) ? proc : null;
        var sha = Clean(report.Sha256, 64)?.ToLowerInvariant(); sha = sha is { Length: 64 } && sha.All(Uri.IsHexDigit) ? sha : null;
        var host = Clean(report.Domain, 253)?.ToLowerInvariant(); host = host is not null && DomainName.IsMatch(host) && !IPAddress.TryParse(host, out _) ? host : null;
        var path = Clean(report.ProcessPath, 512);
        // The launcher fills in its own version before sending, so the fallback is never signed.
        var version = Clean(report.LauncherVersion, 50) ?? "1.0.0";
        var type = Clean(report.DetectionType, 40) ?? (host is not null ? "domain" : path is not null ? "filesystem" : "process");
        var reason = Clean(report.Reason, 240) ?? "Phát hiện tín hiệu anti-cheat: " + (proc ?? sha ?? host ?? path);
        var payload = new Dictionary<string, object?>
        {
            ["sessionId"] = report.SessionId,
            ["nonce"] = report.Nonce,
            ["sequence"] = report.Sequence,
            ["detectedProcess"] = proc,
            ["sha256"] = sha,
            ["domain"] = host,
            ["processPath"] = path,
            ["launcherVersion"] = version,
            ["detectionType"] = type,
            ["reason"] = reason
        };
        if (type == "loaded_module") payload["module"] = report.Module;
        return JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
    }

    private static string? Clean(string? value, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = new string([.. value.Where(character => character >= ' ' && character != '\u007f')]).Trim();
        return text.Length == 0 ? null : text[..Math.Min(maximum, text.Length)];
    }
}

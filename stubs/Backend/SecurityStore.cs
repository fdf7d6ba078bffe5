// Part of the stand-in for the project's API server (see Program.cs).
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// Anti-cheat sessions, each bound to a player and the Ed25519 key the launcher registered, and
/// the evidence reports signed with that key. The stand-in records incidents and enforces none.
/// </summary>
internal sealed class SecurityStore(ILogger<SecurityStore> logger)
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(10);
    private readonly object _gate = new();
    private readonly Dictionary<string, Session> _sessions = new();

    internal IResult Begin(StubUser user, SecuritySessionRequest request)
    {
        Ed25519PublicKeyParameters key;
        byte[] der;
        try
        {
            der = Convert.FromBase64String(request.PublicKey ?? string.Empty);
            key = PublicKeyFactory.CreateKey(der) as Ed25519PublicKeyParameters
                ?? throw new FormatException("Not an Ed25519 key.");
        }
        catch (Exception)
        {
            return ApiError.Result(StatusCodes.Status400BadRequest, "SECURITY_KEY_INVALID", "The public key is not an Ed25519 SubjectPublicKeyInfo.");
        }
        // The launcher's device id is this fingerprint of its key, and it checks the echo.
        var fingerprint = Convert.ToHexString(SHA256.HashData(der)).ToLowerInvariant()[..32];
        if (request.DeviceId != fingerprint)
        {
            return ApiError.Result(StatusCodes.Status400BadRequest, "SECURITY_DEVICE_MISMATCH", "The device id does not match the public key.");
        }
        var now = DateTimeOffset.UtcNow;
        var session = new Session(AccountStore.RandomToken(), user.SteamId, AccountStore.RandomToken(), key, now + SessionLifetime);
        lock (_gate)
        {
            foreach (var expired in _sessions.Where(pair => pair.Value.ExpiresAt <= now).Select(pair => pair.Key).ToList())
            {
                _sessions.Remove(expired);
            }
            _sessions[session.Id] = session;
        }
        string[] none = [];
        // No processNames: the launcher then watches its own built-in list.
        return Results.Json(new
        {
            success = true,
            sessionId = session.Id,
            nonce = session.Nonce,
            nextSequence = 1,
            expiresAt = session.ExpiresAt.ToString("O"),
            attestation = "ed25519",
            publicKeyFingerprint = fingerprint,
            enabled = true,
            hashes = none,
            domains = none,
            fileIndicators = none,
            folderIndicators = none,
            moduleNames = none,
            moduleHashes = none,
            hudGuard = new { enabled = true, processNames = none, overlayAllowlist = none, captureAllowlist = none }
        });
    }

    internal IResult Report(StubUser user, SecurityViolationRequest report)
    {
        string incidentId;
        lock (_gate)
        {
            if (report.SessionId is null
                || !_sessions.TryGetValue(report.SessionId, out var session)
                || session.SteamId != user.SteamId
                || session.ExpiresAt <= DateTimeOffset.UtcNow
                || session.Nonce != report.Nonce)
            {
                return ApiError.Result(StatusCodes.Status409Conflict, "SECURITY_SESSION_INVALID", "The anti-cheat session is unknown or expired.");
            }
            if (!Verify(session.Key, report))
            {
                // 401 with this code keeps the launcher's sign-in; other 401s end it.
                return ApiError.Result(StatusCodes.Status401Unauthorized, "SECURITY_SIGNATURE_INVALID", "The evidence signature is invalid.");
            }
            if (report.Sequence != session.NextSequence)
            {
                return ApiError.Result(StatusCodes.Status409Conflict, "SECURITY_SEQUENCE_INVALID", $"Expected sequence {session.NextSequence}.");
            }
            session.NextSequence++;
            incidentId = "inc_" + Guid.NewGuid().ToString("N");
        }
        logger.LogWarning("Incident {IncidentId} from {SteamId}: {Type} {Process} {Domain} {Path} {Module} - {Reason}",
            incidentId, user.SteamId, report.DetectionType, report.DetectedProcess, report.Domain, report.ProcessPath, report.Module?.Name, report.Reason);
        return Results.Json(new
        {
            success = true,
            status = "recorded",
            incidentId,
            verdict = "warning",
            severity = "low",
            message = "Đã nhận báo cáo anti-cheat.",
            enforcement = new { web = "none", gameKick = "none" }
        });
    }

    private static bool Verify(Ed25519PublicKeyParameters key, SecurityViolationRequest report)
    {
        byte[] signature;
        try
        {
            var text = (report.ProofSignature ?? string.Empty).Replace('-', '+').Replace('_', '/');
            signature = Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
        }
        catch (FormatException)
        {
            return false;
        }
        var payload = SecurityPayload.Build(report);
        var verifier = new Ed25519Signer();
        verifier.Init(false, key);
        verifier.BlockUpdate(payload, 0, payload.Length);
        return verifier.VerifySignature(signature);
    }

    private sealed record Session(string Id, string SteamId, string Nonce, Ed25519PublicKeyParameters Key, DateTimeOffset ExpiresAt)
    {
        public int NextSequence { get; set; } = 1;
    }
}

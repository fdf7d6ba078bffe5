// Part of the stand-in for the project's API server (see Program.cs).
namespace TheIsleOverlay.StubBackend;

// Request bodies as the launcher's clients send them (web JSON defaults, camelCase).

internal sealed record ExchangeRequest(string? Code, string? Verifier);

internal sealed record TeamJoinRequest(string? Code, string? Password);

internal sealed record TeamKickRequest(string? SteamId);

internal sealed record SecuritySessionRequest(string? PublicKey, string? DeviceId, string? LauncherVersion);

internal sealed record SecurityViolationRequest(
    string? SessionId,
    string? Nonce,
    int Sequence,
    string? DetectedProcess,
    string? Sha256,
    string? Domain,
    string? ProcessPath,
    string? LauncherVersion,
    string? DetectionType,
    string? Reason,
    string? ProofSignature,
    ModuleEvidence? Module);

/// <summary>
/// Same property names and order as the launcher's LoadedModuleEvidence, so re-serialising it
/// gives the bytes the launcher signed.
/// </summary>
internal sealed record ModuleEvidence(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("path")] string? Path,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string? Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] string? Signature,
    [property: System.Text.Json.Serialization.JsonPropertyName("signer")] string? Signer,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetProcess")] string? TargetProcess,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetPid")] int TargetPid,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetStartedAt")] string? TargetStartedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("observedAt")] string? ObservedAt);

/*
 * Holds one detection report for a session, with a nonce and sequence number, an optional
 * signature and module evidence.
 */
namespace TheIsleOverlay.App;

public sealed record LauncherSecurityReport(
    string SessionId,
    string Nonce,
    int Sequence,
    string DetectedProcess,
    string Sha256,
    string Domain,
    string ProcessPath,
    string LauncherVersion,
    string DetectionType,
    string Reason,
    string? Signature = null,
    LoadedModuleEvidence? Module = null);

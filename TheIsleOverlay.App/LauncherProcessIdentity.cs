/*
 * Describes one launcher process: its name, hash, signature, signer, id and start time, plus
 * optional path and file metadata.
 */
namespace TheIsleOverlay.App;

public sealed record LauncherProcessIdentity(
    string ProcessName,
    string Sha256,
    string Signature,
    string Signer,
    int ProcessId,
    DateTimeOffset? StartedAt,
    string? ProcessPath = null,
    string? PathStatus = null,
    ExecutableFileMetadata? FileMetadata = null);

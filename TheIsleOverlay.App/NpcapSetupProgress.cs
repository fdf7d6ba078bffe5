/*
 * Value records carrying Npcap setup progress by stage, and the final outcome.
 */
namespace TheIsleOverlay.App;

public readonly record struct NpcapSetupProgress(NpcapSetupStage Stage, int? Percent, string Message);

public sealed record NpcapSetupResult(NpcapSetupOutcome Outcome, string Message);

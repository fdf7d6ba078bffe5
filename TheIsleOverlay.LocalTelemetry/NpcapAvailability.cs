/*
 * Reports whether Npcap capture is available, with an optional error message.
 */
namespace TheIsleOverlay.LocalTelemetry;

public readonly record struct NpcapAvailability(bool IsAvailable, string? ErrorMessage = null);

namespace TheIsleOverlay.App;

/// <summary>
/// One selectable audio endpoint; an empty Id stands for the Windows default device.
/// </summary>
public sealed record AudioDeviceChoice(string Id, string Name);

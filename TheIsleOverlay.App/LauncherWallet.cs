namespace TheIsleOverlay.App;

/// <summary>
/// Display-only coin amounts, already formatted as whole numbers.
/// </summary>
public sealed record LauncherWallet(string Balance, string Pending, string Spent);

/*
 * Holds the signed-in launcher user, when that session expires, and the user's wallet.
 */
namespace TheIsleOverlay.App;
public sealed record LauncherMe(LauncherUser User,DateTimeOffset ExpiresAt,LauncherWallet Wallet);

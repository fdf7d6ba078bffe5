namespace TheIsleOverlay.App;

/// <summary>
/// Where the security service opens its sessions and sends its reports. AuthenticationKey changes
/// whenever the signed-in session or server changes, and is null while signed out.
/// </summary>
public interface ILauncherSecurityTransport
{
    string? AuthenticationKey { get; }
    Task<LauncherSecuritySession> BeginSecuritySessionAsync(CancellationToken cancellationToken);
    Task<LauncherSecurityAck> ReportSecurityAsync(LauncherSecurityReport report, CancellationToken cancellationToken);
}

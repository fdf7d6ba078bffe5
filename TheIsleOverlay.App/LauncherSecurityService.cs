/*
 * Runs the launcher's anti-cheat loop, driven both by change events from the process, domain and
 * optional HUD-guard monitors and by a fixed 15-second timer, with both paths calling FlushAsync.
 * Event bursts are merged into one flush two seconds after the first event. SendPendingAsync sends
 * the evidence held in _pending to the transport. It accepts only an acknowledgement that matches
 * the same session and authentication key, then advances the session sequence, hands each reported
 * item back to the monitor that produced it, and updates Status. Start must run once before
 * anything is flushed, and Dispose unhooks the events and cancels _stop.
 */
namespace TheIsleOverlay.App;

/// <summary>Launcher lifecycle security monitor.</summary>
internal sealed partial class LauncherSecurityService : IDisposable
{
    private const int SessionRenewalSeconds = 30;
    private readonly ILauncherProcessMonitor _processes;
    private readonly ILauncherDomainMonitor _domains;
    private readonly ILauncherArtifactMonitor _artifacts;
    private readonly ILauncherModuleMonitor _modules;
    private readonly ILauncherSecurityTransport _transport;
    private readonly ThirdPartyHudGuard? _hudGuard;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose to end the periodic loop and any pending debounced flush.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private LauncherSecuritySession? _session;
    /// <summary>
    /// Evidence awaiting a valid acknowledgement; it is cleared only after success or when the
    /// authentication key changes.
    /// </summary>
    private PendingEvidence? _pending;
    /// <summary>
    /// Compared with the transport's current key after a send returns, to spot a logout or session
    /// switch that happened while the request was in flight.
    /// </summary>
    private string? _authenticationKey;
    private DateTimeOffset _nextSessionRefresh = DateTimeOffset.MinValue;
    private string? _enforcementStatus;
    /// <summary>
    /// Holds 1 while a debounced flush is queued, so events arriving in the meantime schedule
    /// nothing new.
    /// </summary>
    private int _scheduled;
    private int _started;
    public string Status { get; private set; } = "ANTICHEAT · ĐANG KIỂM TRA";
    public event Action? StatusChanged;

    public LauncherSecurityService(
        ILauncherSecurityTransport transport,
        ILauncherProcessMonitor? monitor = null,
        ILauncherDomainMonitor? domains = null,
        ILauncherArtifactMonitor? artifacts = null,
        ILauncherModuleMonitor? modules = null,
        ThirdPartyHudGuard? hudGuard = null)
    {
        _transport = transport;
        _hudGuard = hudGuard;
        // Monitors that are not injected get default instances; only the process, domain and
        // HUD-guard Changed events are wired to ScheduleFlush.
        _processes = monitor ?? new LauncherProcessMonitor();
        _domains = domains ?? new LauncherDomainMonitor(null, null, null);
        _artifacts = artifacts ?? new LauncherArtifactMonitor(null);
        _modules = modules ?? new LauncherModuleMonitor(null);
        _processes.Changed += ScheduleFlush;
        _domains.Changed += ScheduleFlush;
        if (_hudGuard is not null)
            _hudGuard.Changed += ScheduleFlush;
    }

    public void Start()
    {
        // Exchange returns the previous value, so a second Start sees 1 and returns without
        // starting the monitors again.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _processes.Start();
        _domains.Start();
        // Queues a first check right away instead of waiting out the first 15-second delay.
        ScheduleFlush();
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), _stop.Token).ConfigureAwait(false);
                await FlushAsync(_stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    private void ScheduleFlush()
    {
        // The first event of a burst sets the flag and schedules one flush, and later events in
        // the burst return here because that flush will see their state.
        if (Interlocked.Exchange(ref _scheduled, 1) != 0 || _stop.IsCancellationRequested) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Coalesces file-watcher and process events during the same short burst.
                await Task.Delay(2000, _stop.Token).ConfigureAwait(false);
                await FlushAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Runs in finally so the next burst can schedule again, even if the flush threw or
                // was cancelled.
                Interlocked.Exchange(ref _scheduled, 0);
            }
        });
    }

    private async Task SendPendingAsync(CancellationToken cancellationToken)
    {
        var pending = _pending ?? throw new InvalidOperationException("SECURITY EVIDENCE REQUIRED");
        var ack = await _transport.ReportSecurityAsync(pending.Report, cancellationToken).ConfigureAwait(false);
        // The report was signed under the key that was current before the await, so a different
        // key now means it belongs to a dead session.
        if (_authenticationKey != _transport.AuthenticationKey)
        {
            // A concurrent logout/session change made this report unauthenticated.
            // Never acknowledge or retry it for the next session.
            _session = null;
            _pending = null;
            SetStatus("ANTICHEAT · ĐANG KIỂM TRA");
            return;
        }
        // The ack must echo the report's session and carry an incident id. Otherwise this throws
        // with _pending kept and the sequence unchanged, so the same evidence is sent again on a
        // later flush.
        if (ack.SessionId != pending.Report.SessionId || string.IsNullOrWhiteSpace(ack.IncidentId))
            throw new InvalidOperationException("SECURITY ACK INVALID");
        // The sequence advances before the monitors acknowledge, so the next report gets a fresh
        // number.
        AdvanceSequence(pending.Report);
        if (pending.Process is not null) _processes.Acknowledge(new[] { pending.Process });
        if (pending.Domain is not null) _domains.Acknowledge(new[] { pending.Domain });
        if (pending.Artifact is not null) _artifacts.Acknowledge(new[] { pending.Artifact });
        if (pending.Report.Module is not null) _modules.Acknowledge(pending.Report.Module);
        if (pending.Guard is not null) _hudGuard?.Acknowledge(pending.Guard);
        // Cleared last, only after every source monitor has acknowledged its item.
        _pending = null;
        ApplyAckStatus(ack);
    }

    private LauncherSecurityReport NewReport(
        string processName,
        string sha256,
        string domain,
        string path,
        string type,
        string reason)
    {
        // Callers need a live session, and the report takes its sequence from NextSequence without
        // consuming it.
        if (_session is null) throw new InvalidOperationException("ANTI-CHEAT SESSION REQUIRED");
        return new(
            _session.SessionId,
            _session.Nonce,
            _session.NextSequence,
            processName,
            sha256,
            domain,
            path,
            LauncherVersion(),
            type,
            reason,
            null,
            null);
    }

    private void AdvanceSequence(LauncherSecurityReport report)
    {
        // Advances only if the session is unchanged; for example, a report with Sequence 4 sets
        // NextSequence to 5, while a replaced session keeps its own counter.
        if (_session is not null && _session.SessionId == report.SessionId)
            _session = _session with { NextSequence = report.Sequence + 1 };
    }

    private void ApplyAckStatus(LauncherSecurityAck ack)
    {
        // A web ban or a case-insensitive "applied" enforcement counts as a lock. GameKick must
        // equal "confirmed" exactly for the game-disconnected status.
        if (ack.WebBanned || string.Equals(ack.WebEnforcement, "applied", StringComparison.OrdinalIgnoreCase))
        {
            _enforcementStatus = ack.GameKick == "confirmed"
                ? "ANTICHEAT · TẠM KHÓA, ĐÃ NGẮT GAME"
                : "ANTICHEAT · TẠM KHÓA, GAME CHƯA XÁC NHẬN";
            SetStatus(_enforcementStatus);
            return;
        }
        // An "ignored" verdict means synced, and any other verdict means a warning was sent.
        SetStatus(ack.Verdict == "ignored" ? "ANTICHEAT · ĐÃ ĐỒNG BỘ" : "ANTICHEAT · ĐÃ GỬI CẢNH BÁO");
    }

    /// <summary>Mirrors server validation: configured process names or any matching
    /// rule hash.</summary>
    internal static bool MatchesProcessRule(LauncherProcessIdentity process, LauncherSecuritySession session)
    {
        // The monitoring application can never be its own process-rule evidence.
        // This also prevents the installed launcher executable from being reported
        // if an overly broad bare-process rule is ever configured by mistake.
        if (ThirdPartyHudPolicy.IsOwnLauncher(process, LauncherSelfIdentity.Current))
            return false;
        // A process matches if its name equals any configured name, ignoring case; for example,
        // rule "cheat.exe" matches "CHEAT.EXE".
        var processRule = session.ProcessNames.Any(rule =>
            string.Equals(rule, process.ProcessName, StringComparison.OrdinalIgnoreCase));
        // The hash rule is checked only when the process has a known SHA-256.
        var hashRule = process.Sha256 is not null && session.Hashes.Any(rule =>
            string.Equals(rule, process.Sha256, StringComparison.OrdinalIgnoreCase));
        return processRule || hashRule;
    }

    private static string LauncherVersion() =>
        typeof(LauncherSecurityService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private void SetStatus(string status)
    {
        // Skips the event when the text is unchanged, so subscribers redraw only on real
        // transitions.
        if (Status == status) return;
        Status = status;
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        _processes.Changed -= ScheduleFlush;
        _domains.Changed -= ScheduleFlush;
        if (_hudGuard is not null)
            _hudGuard.Changed -= ScheduleFlush;
        // Unsubscribing first stops new flushes from being scheduled, and cancelling then ends the
        // loop and any queued flush.
        _stop.Cancel();
        _processes.Dispose();
        _domains.Dispose();
        _artifacts.Dispose();
    }

    /// <summary>
    /// Pairs a report with the source item to acknowledge once the server confirms it.
    /// </summary>
    private sealed record PendingEvidence(
        LauncherSecurityReport Report,
        LauncherProcessIdentity? Process = null,
        LauncherDomainHit? Domain = null,
        LauncherArtifactHit? Artifact = null,
        HudGuardSignal? Guard = null);
}

/// <summary>Server-policy scan derived from a fresh authenticated session nonce.</summary>
public sealed record LauncherSecuritySession(
    string SessionId,
    string Nonce,
    int NextSequence,
    DateTimeOffset ExpiresAt,
    string Attestation,
    string PublicKeyFingerprint,
    string[] ProcessNames,
    string[] Hashes,
    string[] Domains,
    string[] FileIndicators,
    string[] FolderIndicators,
    bool PolicyAvailable = true,
    bool Enabled = true,
    string[]? ModuleNames = null,
    string[]? ModuleHashes = null)
{
    /// <summary>
    /// These default to the HUD guard enabled with empty name and allowlists when not set.
    /// </summary>
    public bool HudGuardEnabled { get; init; } = true;
    public string[] HudProcessNames { get; init; } = Array.Empty<string>();
    public string[] OverlayAllowlist { get; init; } = Array.Empty<string>();
    public string[] CaptureAllowlist { get; init; } = Array.Empty<string>();
}

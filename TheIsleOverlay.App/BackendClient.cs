/*
 * Wraps a bearer-authenticated HTTP backend for team membership and the player's HUD state, and
 * caches the latest team and self snapshots in properties that other code reads. Configure sets
 * the base address and device, and SetAccessToken supplies the token. Either one bumps a session
 * version counter when its value really changes. Every request captures that version before
 * sending and checks it again under the session lock before storing anything, so a reply that
 * belongs to a replaced session ends in OperationCanceledException instead of overwriting newer
 * state. Error responses become BackendApiException, and a team read that reports removal becomes
 * TeamRemovedException.
 */
using System.Globalization;
using System.Diagnostics;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// Configure must run before SetAccessToken, because a changed base address or device clears the
/// token; without both, every request fails in EnsureReady.
/// </summary>
public sealed class BackendClient : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Guards the session fields and the cached snapshots below, and makes each session check
    /// atomic with the write that follows it.
    /// </summary>
    private readonly object _sessionLock = new();
    /// <summary>
    /// Incremented only inside the lock; reads outside it use Interlocked.Read so the 64-bit value
    /// is never torn.
    /// </summary>
    private long _sessionVersion;
    private string? _accessToken;
    private string? _deviceId;
    private Uri? _baseUri;
    public TeamState? Team { get; private set; }
    internal TeamMember? SelfPosition { get; private set; }
    internal LauncherDino? SelfDino { get; private set; }
    /// <summary>
    /// The received timestamps are Stopwatch ticks taken when the snapshot was stored; 0 means
    /// there is no snapshot.
    /// </summary>
    internal long SelfDinoReceivedTimestamp { get; private set; }
    internal LauncherPrime? SelfPrime { get; private set; }
    internal long SelfPrimeReceivedTimestamp { get; private set; }
    internal LauncherWorld? World { get; private set; }
    internal long WorldReceivedTimestamp { get; private set; }
    internal LauncherBoss? Boss { get; private set; }
    internal long BossReceivedTimestamp { get; private set; }
    /// <summary>
    /// Raised with the trimmed, upper-cased team code, either when a join is refused with
    /// TEAM_KICKED or when a team read reports removal with a non-blank kickedFrom.
    /// </summary>
    public event Action<string>? TeamKicked;

    internal BackendClient(HttpMessageHandler handler)
    {
        // The 10-second timeout applies to every request; when it elapses, the awaited send throws
        // a TaskCanceledException.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public BackendClient()
        : this(new HttpClientHandler())
    {
    }

    public void ForgetTeam() => Team = null;

    public void SetAccessToken(string? accessToken)
    {
        lock (_sessionLock)
        {
            // A blank or whitespace token is stored as null, so EnsureReady then rejects every
            // request.
            string? normalized = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken;
            // Only an actual change bumps the version and clears the caches; setting the same
            // token again keeps in-flight requests valid.
            if (_accessToken != normalized)
            {
                _sessionVersion++;
                Team = null;
                SelfPosition = null;
                SelfDino = null;
                SelfDinoReceivedTimestamp = 0;
                SelfPrime = null;
                SelfPrimeReceivedTimestamp = 0;
                World = null;
                WorldReceivedTimestamp = 0;
                Boss = null;
                BossReceivedTimestamp = 0;
            }
            _accessToken = normalized;
        }
    }

    public void Configure(string baseUrl, string deviceId)
    {
        // Trimming and re-adding one slash makes relative paths such as "api/v1/hud/team" resolve
        // under the base path; plain HTTP only to a loopback host, checked before the session is touched.
        var baseUri = PlatformClient.ApiBaseUri(baseUrl);
        lock (_sessionLock)
        {
            // World and Boss are not cleared here, unlike in SetAccessToken.
            if (_baseUri != baseUri || _deviceId != deviceId)
            {
                _sessionVersion++;
                _accessToken = null;
                Team = null;
                SelfPosition = null;
                SelfDino = null;
                SelfDinoReceivedTimestamp = 0;
                SelfPrime = null;
                SelfPrimeReceivedTimestamp = 0;
            }
            _baseUri = baseUri;
            _deviceId = deviceId;
        }
    }

    public async Task<TeamState> JoinTeamAsync(
        string code,
        string name,
        string? password,
        CancellationToken cancellationToken = default)
    {
        // One captured version covers both the join POST and the team read that follows, so a
        // session change between them discards the whole join.
        long session = Interlocked.Read(ref _sessionVersion);
        JsonDocument joinedDocument;
        try
        {
            joinedDocument = await PostDocumentAsync(
                "api/v1/hud/team/join",
                new { code = code.Trim(), name, password },
                cancellationToken,
                session).ConfigureAwait(false);
        }
        catch (BackendApiException ex) when (ex.Code == "TEAM_KICKED")
        {
            // The event fires before the rethrow, so subscribers are notified and the caller still
            // receives the exception.
            TeamKicked?.Invoke(code.Trim().ToUpperInvariant());
            throw;
        }
        using var joined = joinedDocument;
        // The server's teamId wins; otherwise the typed code is normalized, for example " abc1 "
        // becomes "ABC1".
        string teamId = StringValue(joined.RootElement, "teamId") ?? code.Trim().ToUpperInvariant();
        // This can throw TeamRemovedException if the read reports that the caller is no longer in
        // a team.
        TeamState team = await ReadTeamAsync(teamId, cancellationToken, session).ConfigureAwait(false);
        lock (_sessionLock)
        {
            CheckSession(session);
            Team = team;
            return team;
        }
    }

    public async Task<string> KickTeamMemberAsync(string steamId, CancellationToken cancellationToken = default)
    {
        long session = Interlocked.Read(ref _sessionVersion);
        using var result = await PostDocumentAsync(
            "api/v1/hud/team/kick",
            new { steamId },
            cancellationToken,
            session).ConfigureAwait(false);
        // A missing message yields an empty string rather than null.
        string message = StringValue(result.RootElement, "message") ?? string.Empty;
        TeamState? current;
        lock (_sessionLock)
        {
            CheckSession(session);
            current = Team;
        }
        // The team is refreshed only when one is cached; otherwise only the server's message is
        // returned.
        if (current is not null)
        {
            TeamState refreshed = await ReadTeamAsync(current.Code, cancellationToken, session).ConfigureAwait(false);
            lock (_sessionLock)
            {
                CheckSession(session);
                Team = refreshed;
            }
        }
        return message;
    }

    public async Task<TeamState> CreateTeamAsync(
        string name,
        string? password,
        CancellationToken cancellationToken = default)
    {
        // The upper bound of GetInt32 is exclusive, so the suffix runs from 1000 to 9998 and is
        // always four digits, for example "DALRIVIK4821".
        string code = "DALRIVIK" + RandomNumberGenerator.GetInt32(1000, 9999);
        TeamState team = await JoinTeamAsync(code, name, password, cancellationToken).ConfigureAwait(false);
        // IsOwner is set only on the returned copy; the Team property keeps the instance stored by
        // JoinTeamAsync.
        return team with { IsOwner = true };
    }

    public Task<TeamState> UpdateTeamNameAsync(string name, CancellationToken cancellationToken = default)
    {
        // No request is sent, and a missing team throws synchronously instead of returning a
        // faulted task.
        TeamState team = Team ?? throw new InvalidOperationException("TEAM REQUIRED");
        return Task.FromResult(team);
    }

    public async Task LeaveTeamAsync(CancellationToken cancellationToken = default)
    {
        // Without a cached team, no leave request is sent at all.
        if (Team is null)
            return;
        // No session is passed, so PostDocumentAsync reads the current version at the moment it is
        // called.
        using var result = await PostDocumentAsync("api/v1/hud/team/leave", new { }, cancellationToken).ConfigureAwait(false);
        Team = null;
    }

    public Task UpdateLocationAsync(
        WorldLocation location,
        double headingDegrees,
        CancellationToken cancellationToken = default)
    {
        return Task.CompletedTask;
    }

    internal async Task RefreshSelfPositionAsync(CancellationToken cancellationToken = default)
    {
        long session = Interlocked.Read(ref _sessionVersion);
        // The time spent on the request is later added to the position's elapsed age.
        long started = Stopwatch.GetTimestamp();
        using var document = await GetDocumentAsync("api/v1/hud/state", cancellationToken, session).ConfigureAwait(false);
        lock (_sessionLock)
        {
            CheckSession(session);
            // Applied under the lock so that readers never see a mix of the old and new HUD
            // snapshots.
            ApplyHudState(
                document.RootElement,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
    }

    public async Task<TeamState> RefreshTeamAsync(CancellationToken cancellationToken = default)
    {
        string code;
        long session;
        lock (_sessionLock)
        {
            // The version and the team code are read together under the lock, so they always
            // describe the same session.
            session = _sessionVersion;
            code = Team?.Code ?? throw new InvalidOperationException("TEAM REQUIRED");
        }
        TeamState refreshed = await ReadTeamAsync(code, cancellationToken, session).ConfigureAwait(false);
        lock (_sessionLock)
        {
            CheckSession(session);
            return Team = refreshed;
        }
    }

    public Task<TeamPing> SendPingAsync(
        WorldLocation location,
        CancellationToken cancellationToken = default)
    {
        // Read and replaced under the session lock, so a concurrent refresh or session change is
        // neither lost nor undone.
        lock (_sessionLock)
        {
            // The ping is created locally and appended to the cached team; no request is made.
            TeamState team = Team ?? throw new InvalidOperationException("TEAM REQUIRED");
            // The first value is the current Unix time in milliseconds, and the last two are the
            // current time and that time plus 15 seconds.
            var ping = new TeamPing(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                "YOU",
                true,
                location.X,
                location.Y,
                location.Z,
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow.AddSeconds(15));
            // A new list is built so that the previous TeamState's ping list is never mutated; a
            // null list starts out empty.
            var pings = new List<TeamPing>(team.Pings ?? Array.Empty<TeamPing>());
            pings.Add(ping);
            Team = team with { Pings = pings.AsReadOnly() };
            return Task.FromResult(ping);
        }
    }

    private async Task<TeamState> ReadTeamAsync(
        string code,
        CancellationToken cancellationToken,
        long session)
    {
        long started = Stopwatch.GetTimestamp();
        // The request always targets the caller's own team; code serves only as the fallback
        // identifier and in the removal exception.
        using var document = await GetDocumentAsync("api/v1/hud/team", cancellationToken, session).ConfigureAwait(false);
        double transitMs = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        JsonElement root = document.RootElement;
        string? kickedFrom;
        // A JSON null teamId means the caller is no longer in a team, even if kickedFrom is
        // absent.
        if (RemovedFromTeam(root, out kickedFrom) is not null)
        {
            lock (_sessionLock)
            {
                CheckSession(session);
                Team = null;
            }
            // The event fires only when the server names the team the caller was kicked from.
            if (!string.IsNullOrWhiteSpace(kickedFrom))
                TeamKicked?.Invoke(kickedFrom.Trim().ToUpperInvariant());
            throw new TeamRemovedException(code, kickedFrom);
        }
        string resolvedCode = StringValue(root, "teamId") ?? code;
        var members = new List<TeamMember>();
        // If members is missing or is not an array, the result is an empty member list.
        if (root.TryGetProperty("members", out JsonElement positions) &&
            positions.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement position in positions.EnumerateArray())
            {
                members.Add(ParsePosition(
                    position,
                    root,
                    BoolValue(position, "isSelf") || BoolValue(position, "self"),
                    transitMs));
            }
        }
        DateTimeOffset? sentAt = DateValue(root, "serverTime");
        string? leaderSteamId = StringValue(root, "leaderSteamId");
        // Leadership comes from the self member's own isLeader flag or from a steamId that matches
        // leaderSteamId, for example a self member with steamId "A" and leaderSteamId "A" yields
        // true.
        bool isCurrentLeader = members.Exists(member => member.IsSelf && (
            member.IsLeader ||
            (leaderSteamId is not null && member.SteamId == leaderSteamId)));
        // Pings are not read from the response; the cached team's list is carried over.
        return new TeamState(
            resolvedCode,
            isCurrentLeader,
            false,
            0,
            false,
            members.AsReadOnly(),
            Team?.Pings,
            sentAt,
            30,
            15,
            leaderSteamId);
    }

    /// <summary>
    /// Returns null when the caller has not been removed, an empty string when removed with no
    /// kickedFrom, and the kickedFrom value otherwise; for example {"teamId":null} gives "", and a
    /// body without teamId gives null.
    /// </summary>
    internal static string? RemovedFromTeam(JsonElement root, out string? kickedFrom)
    {
        kickedFrom = StringValue(root, "kickedFrom");
        return root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("teamId", out _) &&
            root.GetProperty("teamId").ValueKind == JsonValueKind.Null
                ? kickedFrom ?? string.Empty
                : null;
    }

    private void ApplyHudState(JsonElement root, double transitMs)
    {
        // The self snapshot is cleared first, so a response that is not live or not fresh leaves
        // no stale dino, prime or position behind.
        SelfPosition = null;
        SelfDino = null;
        SelfDinoReceivedTimestamp = 0;
        SelfPrime = null;
        SelfPrimeReceivedTimestamp = 0;
        long received = Stopwatch.GetTimestamp();
        // World and Boss are parsed whatever the state is, and their timestamps stay 0 when
        // parsing yields null.
        World = LauncherWorld.Parse(root);
        WorldReceivedTimestamp = World is null ? 0 : received;
        Boss = LauncherBoss.Parse(root);
        BossReceivedTimestamp = Boss is null ? 0 : received;
        // The dino and prime snapshots are taken only when state is "live", telemetry.fresh is
        // literally true, and dino is an object.
        if (StringValue(root, "state") == "live" &&
            root.TryGetProperty("telemetry", out JsonElement telemetry) &&
            BoolValue(telemetry, "fresh") &&
            root.TryGetProperty("dino", out JsonElement dino) &&
            dino.ValueKind == JsonValueKind.Object)
        {
            SelfDino = ParseHudDino(root);
            SelfDinoReceivedTimestamp = SelfDino is null ? 0 : Stopwatch.GetTimestamp();
            if (root.TryGetProperty("prime", out JsonElement prime))
            {
                SelfPrime = LauncherPrime.Parse(prime);
                SelfPrimeReceivedTimestamp = SelfPrime is null ? 0 : Stopwatch.GetTimestamp();
            }
        }
        // The position uses the same live and fresh test as the dino, plus a position object.
        if (StringValue(root, "state") != "live" ||
            !root.TryGetProperty("position", out JsonElement position) ||
            position.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("telemetry", out JsonElement selfTelemetry) ||
            !BoolValue(selfTelemetry, "fresh"))
            return;
        // Passing root as metadata makes the root supply observedAt, ageMs and source, and marks
        // the sample as authoritative.
        SelfPosition = ParsePosition(position, root, true, transitMs, root);
    }

    internal static LauncherDino? ParseHudDino(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("dino", out JsonElement value) ||
            value.ValueKind != JsonValueKind.Object)
            return null;
        LauncherDino? parsed = PlatformClient.ParseDino(value);
        if (parsed is null)
            return null;
        // If the age computed from the dino object is NaN or infinite and the root has observedAt,
        // the age is recomputed against the root; otherwise the value is kept, even if it is not
        // finite.
        double ageMs = PlatformClient.ServerAge(value, root);
        if (!double.IsFinite(ageMs) &&
            root.TryGetProperty("observedAt", out JsonElement observedAt))
            ageMs = PlatformClient.ServerAge(root, root);
        return parsed with { ServerAgeMs = ageMs };
    }

    private static TeamMember ParsePosition(
        JsonElement position,
        JsonElement root,
        bool self,
        double transitMs,
        JsonElement? metadata = null)
    {
        // Timing and source fields come from the metadata when it is given, and from the position
        // itself otherwise.
        JsonElement sample = metadata ?? position;
        DateTimeOffset? observedAt = DateValue(sample, "observedAt");
        DateTimeOffset? serverTime = DateValue(root, "serverTime");
        double? reportedAge = NumberValue(sample, "ageMs");
        string? source = StringValue(sample, "source");
        bool authoritative = metadata.HasValue || BoolValue(sample, "fresh");
        // A position is live only if it is authoritative, has a server time, passes the 30-second
        // freshness policy, reports an age between 0 and 29999 ms, and comes from one of the two
        // listed sources.
        bool live = authoritative &&
            serverTime is not null &&
            MapPositionPolicy.IsFresh(observedAt, serverTime.Value, 30) &&
            reportedAge is >= 0 and < 30000 &&
            source is "ue4ss_bridge" or "evrima_rcon";
        // Live ages take the larger of the reported age and the server-observed gap, for example
        // ageMs 1200 with observedAt 2 s before serverTime gives 2000. Anything that is not live
        // is pinned to 30000. Either way, transit time is added afterwards.
        double elapsedMs = live
            ? Math.Max(reportedAge!.Value, (serverTime!.Value - observedAt!.Value).TotalMilliseconds)
            : 30000;
        elapsedMs += transitMs;
        return new TeamMember(
            StringValue(position, "displayName", "name") ?? "STEAM PLAYER",
            self,
            NumberValue(position, "x"),
            NumberValue(position, "y"),
            NumberValue(position, "z"),
            NumberValue(position, "heading"),
            observedAt,
            source,
            live,
            Stopwatch.GetTimestamp(),
            elapsedMs,
            StringValue(position, "steamId"),
            BoolValue(position, "isLeader"));
    }

    private static DateTimeOffset? DateValue(JsonElement element, string name)
    {
        // A missing or non-string field makes TryParse fail and return null; a timestamp without
        // an offset is read as UTC.
        return DateTimeOffset.TryParse(
            StringValue(element, name),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out DateTimeOffset value)
            ? value
            : null;
    }

    private async Task<JsonDocument> GetDocumentAsync(
        string path,
        CancellationToken cancellationToken,
        long session)
    {
        using HttpRequestMessage request = SessionRequest(HttpMethod.Get, path, session);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read fully inside ReadDocumentAsync before the response is disposed here.
        return await ReadDocumentAsync(response, cancellationToken, session).ConfigureAwait(false);
    }

    private async Task<JsonDocument> PostDocumentAsync(
        string path,
        object body,
        CancellationToken cancellationToken,
        long? expectedSession = null)
    {
        // An explicit version ties this request to an earlier step; otherwise the current version
        // is used.
        long session = expectedSession ?? Interlocked.Read(ref _sessionVersion);
        using HttpRequestMessage request = SessionRequest(HttpMethod.Post, path, session);
        request.Content = JsonContent.Create(body);
        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadDocumentAsync(response, cancellationToken, session).ConfigureAwait(false);
    }

    private void CheckSession(long session)
    {
        // Every caller holds _sessionLock when it calls this; a mismatch surfaces as cancellation,
        // not as a backend error.
        if (session != _sessionVersion)
            throw new OperationCanceledException("Backend session changed.");
    }

    private HttpRequestMessage SessionRequest(HttpMethod method, string path, long session)
    {
        lock (_sessionLock)
        {
            // The session check, the readiness check and the reading of the token happen under one
            // lock, so a request never carries credentials from a session other than the captured
            // one.
            CheckSession(session);
            EnsureReady();
            return Authenticated(method, path);
        }
    }

    private HttpRequestMessage Authenticated(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, new Uri(_baseUri!, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
        return request;
    }

    private async Task<JsonDocument> ReadDocumentAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken,
        long session)
    {
        string value = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The session is checked again after the body arrives, so a reply that finishes after a
        // session change is dropped before it is parsed.
        lock (_sessionLock)
            CheckSession(session);
        // An empty body, or an error status's body that is not JSON, is parsed as an empty object,
        // so error statuses without a JSON body still yield a message.
        JsonDocument document;
        try { document = JsonDocument.Parse(string.IsNullOrWhiteSpace(value) ? "{}" : value); }
        catch (JsonException) when (!response.IsSuccessStatusCode) { document = JsonDocument.Parse("{}"); }
        if (!response.IsSuccessStatusCode)
        {
            // When there is no error object, the default element is used; its kind is Undefined,
            // so StringValue returns null for it.
            JsonElement error = document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("error", out JsonElement errorValue) &&
                errorValue.ValueKind == JsonValueKind.Object
                ? errorValue
                : default;
            // The message comes from the top-level message, then from error.message, then from the
            // status name, for example "API ERROR NotFound".
            string message = StringValue(document.RootElement, "message") ??
                StringValue(error, "message") ??
                $"API ERROR {response.StatusCode}";
            // Unlike the message, the code prefers error.code over a top-level code.
            string? code = StringValue(error, "code") ?? StringValue(document.RootElement, "code");
            // The document is disposed before the throw, because no caller will receive it.
            document.Dispose();
            lock (_sessionLock)
            {
                CheckSession(session);
                // A 401 drops the cached team and the self position, but only if the session is
                // still current.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Team = null;
                    SelfPosition = null;
                }
            }
            throw new BackendApiException(message, code, response.StatusCode);
        }
        return document;
    }

    private void EnsureReady()
    {
        // Both a base address and a non-blank token are required.
        if (_baseUri is null || string.IsNullOrWhiteSpace(_accessToken))
            throw new InvalidOperationException("API CHUA KET NOI");
    }

    /// <summary>
    /// The first name that maps to a JSON string wins; a non-object element always yields null.
    /// </summary>
    private static string? StringValue(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.String)
                return value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Numbers that are not finite, or that cannot be read as a double, are treated as absent.
    /// </summary>
    private static double? NumberValue(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetDouble(out double number) &&
                double.IsFinite(number))
                return number;
        }
        return null;
    }

    /// <summary>
    /// Only a literal JSON true counts; "true" as a string, or 1, yields false.
    /// </summary>
    private static bool BoolValue(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out JsonElement value) &&
        value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// HttpClient disposes the handler it was constructed with, including one passed to the
    /// internal constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Carries the backend's error code, if any, together with the HTTP status, so callers can branch
/// on them, as JoinTeamAsync does for TEAM_KICKED.
/// </summary>
public sealed class BackendApiException : InvalidOperationException
{
    public BackendApiException(string message, string? code, HttpStatusCode status)
        : base(message)
    {
        Code = code;
        Status = status;
    }
    public string? Code { get; }
    public HttpStatusCode Status { get; }
}

public sealed class TeamRemovedException : InvalidOperationException
{
    /// <summary>
    /// One of two messages is chosen depending on whether kickedFrom is blank, and a blank value is
    /// stored as a null KickedFrom.
    /// </summary>
    public TeamRemovedException(string code, string? kickedFrom)
        : base(string.IsNullOrWhiteSpace(kickedFrom)
            ? "Bạn không còn trong đội."
            : $"Bạn đã bị đội trưởng kích khỏi đội {kickedFrom}.")
    {
        Code = code;
        KickedFrom = string.IsNullOrWhiteSpace(kickedFrom) ? null : kickedFrom;
    }

    public string Code { get; }
    public string? KickedFrom { get; }
}

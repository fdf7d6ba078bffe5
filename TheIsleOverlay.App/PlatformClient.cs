/*
 * Connects a game launcher to one configurable platform API. It signs the user in by exchanging a
 * login code for a bearer token, then polls profile, dino, map, HUD and config endpoints and runs
 * an account-bound anti-cheat session. Configure must run first, because every request path checks
 * the base URI through EnsureConfigured, and most paths also need the token. Responses go through
 * ReadDocumentAsync, which turns failing statuses into PlatformClientException and drops the token
 * on 401 or 403. The static readers below return null for absent or mistyped JSON fields, so each
 * parser supplies its own defaults. The token and a cached user profile are shared state, reset on
 * endpoint change, logout and ForgetSession.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TheIsleOverlay.App;

public sealed class PlatformClient : IDisposable, ILauncherSecurityTransport
{
    /// <summary>
    /// One client serves every request; the 12 second timeout set in the constructor covers all of
    /// them, security reports included. It is released in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Supplies the device key pair and device id used to open security sessions and sign reports.
    /// </summary>
    private readonly LauncherSecurityKeyStore _securityKeys;
    /// <summary>
    /// Null until Configure runs; once set it always ends in a single slash, so relative paths
    /// resolve beneath it.
    /// </summary>
    private Uri? _baseUri;
    /// <summary>
    /// Lets GetStatusAsync skip the /api/v1/me call on later polls. It is filled by the code
    /// exchange, GetMeAsync and GetStatusAsync, and emptied when the base URI changes, on logout
    /// and on ForgetSession.
    /// </summary>
    private LauncherUser? _cachedStatusUser;

    public PlatformClient()
        : this(null)
    {
    }

    internal PlatformClient(string? securityKeyPath, HttpMessageHandler? handler = null)
    {
        // A supplied handler carries every request in place of the default network stack.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.Timeout = TimeSpan.FromSeconds(12);
        _securityKeys = new LauncherSecurityKeyStore(securityKeyPath);
    }

    /// <summary>
    /// Set by a successful code exchange or by Configure, and cleared on endpoint change, logout,
    /// ForgetSession and 401/403 responses.
    /// </summary>
    public string? AccessToken { get; private set; }

    /// <summary>
    /// A token made only of whitespace counts as signed out.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(AccessToken);

    string? ILauncherSecurityTransport.AuthenticationKey => IsAuthenticated
        ? _baseUri?.ToString() + "|" + AccessToken
        : null;

    /// <summary>
    /// The API base with one trailing slash, so relative paths resolve under it. Every client of
    /// the API base, the update and mod-engine downloads too, goes through this one rule.
    /// </summary>
    internal static Uri ApiBaseUri(string baseUrl)
    {
        var normalizedBaseUri = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute);
        if (!normalizedBaseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
            !(normalizedBaseUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && normalizedBaseUri.IsLoopback))
        {
            throw new InvalidOperationException("SERVER URL MUST USE HTTPS");
        }
        return normalizedBaseUri;
    }

    /// <summary>
    /// Sets or changes the API base and can seed a token. Uri equality compares values, so
    /// configuring the same URL again keeps the current session.
    /// </summary>
    public void Configure(string baseUrl, string? accessToken = null)
    {
        var normalizedBaseUri = ApiBaseUri(baseUrl);

        // On the first call _baseUri is null, so this branch runs and any earlier token is dropped
        // before a new one can be applied.
        if (_baseUri != normalizedBaseUri)
        {
            // Never replay a token through a changed endpoint.
            AccessToken = null;
        }
        if (_baseUri != normalizedBaseUri)
        {
            _cachedStatusUser = null;
        }
        _baseUri = normalizedBaseUri;
        // A null or blank token leaves the current token as it is. With the same base the session
        // survives; after a base change the client ends up signed out.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            AccessToken = accessToken;
        }
    }

    /// <summary>
    /// Builds the browser login address under the configured base. State and challenge are escaped
    /// so reserved characters survive, and the query is replaced as a whole.
    /// </summary>
    public Uri BuildLoginUri(Uri redirectUri, string challenge, string state)
    {
        EnsureConfigured();
        var builder = new UriBuilder(new Uri(_baseUri!, "api/auth/steam"))
        {
            Query = "mode=launcher&state=" + Uri.EscapeDataString(state) + "&challenge=" + Uri.EscapeDataString(challenge)
        };
        return builder.Uri;
    }

    /// <summary>
    /// Trades a login code and verifier for a session. The expiry returned is computed locally as
    /// now plus seven days, not read from the server.
    /// </summary>
    public async Task<LauncherAuthToken> ExchangeCodeAsync(string code, string verifier, string deviceId, CancellationToken cancellationToken)
    {
        _ = deviceId;
        EnsureConfigured();
        // Posted without an Authorization header, because no session exists yet at this point.
        using var response = await _http.PostAsJsonAsync(new Uri(_baseUri!, "api/auth/launcher/exchange"), new { code, verifier }, cancellationToken).ConfigureAwait(false);
        using var document = await ReadDocumentAsync(response, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // Accepts either "token" or "accessToken"; the first one present as a string wins.
        var token = StringValue(root, "token", "accessToken");
        if (token is null)
        {
            // A body without a token fails without asking callers to clear any session.
            throw new PlatformClientException("SERVER DID NOT RETURN A SESSION", false, null, null);
        }

        AccessToken = token;
        // ParseUser reads a nested "user" object when present and falls back to the root
        // otherwise, so both body shapes fill the cache.
        _cachedStatusUser = ParseUser(root);
        return new LauncherAuthToken(token, DateTimeOffset.UtcNow.AddDays(7), _cachedStatusUser);
    }

    public async Task<LauncherMe> GetMeAsync(CancellationToken cancellationToken = default)
    {
        using var document = await GetDocumentAsync("api/v1/me", cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // Reads "balance" or "coins" and defaults to 0. The "0" format rounds to a whole number,
        // so 12.6 is shown as "13"; the other two wallet fields are fixed at "0".
        var balance = NumberValue(root, "balance", "coins") ?? 0;
        _cachedStatusUser = ParseUser(root);
        return new LauncherMe(_cachedStatusUser, DateTimeOffset.UtcNow.AddDays(7), new LauncherWallet(balance.ToString("0"), "0", "0"));
    }

    public async Task<LauncherStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // The /api/v1/me body is only used for the user profile, never for the dino.
        var dinoTask = GetDocumentAsync("api/v1/me/dino", cancellationToken);
        // The profile is fetched only while no user is cached. When it is, both requests run at
        // the same time.
        Task<JsonDocument>? meTask = _cachedStatusUser is null ? GetDocumentAsync("api/v1/me", cancellationToken) : null;
        if (meTask is not null)
        {
            try
            {
                // WhenAll waits for both requests even if one fails, so the catch below sees the
                // final state of each task.
                await Task.WhenAll(dinoTask, meTask).ConfigureAwait(false);
            }
            catch
            {
                // The request that did succeed still holds a pooled document.
                foreach (var task in new[] { dinoTask, meTask }) if (task.IsCompletedSuccessfully) task.Result.Dispose();
                // Rethrows the failure after releasing whichever document did arrive.
                throw;
            }
        }
        else
        {
            await dinoTask.ConfigureAwait(false);
        }
        // A using declaration on a null value is allowed. meDocument is null when the cached user
        // was used.
        using var meDocument = meTask?.Result;
        using var document = dinoTask.Result;
        var root = document.RootElement;
        // The dino may sit under a "dino" property or be the root object itself.
        var dinoValue = root.TryGetProperty("dino", out var nestedDino) ? nestedDino : root;
        // When the cache was empty, the user is parsed from the /me body fetched above and stored
        // for later polls.
        var user = _cachedStatusUser ?? ParseUser(meDocument!.RootElement);
        _cachedStatusUser = user;
        // A default source label is used when the body names none.
        var source = StringValue(root, "source") ?? "dalrivik_api";
        // Only a JSON number that fits an int is read; a missing, string or fractional value gives
        // 2000. The result is kept within 1000 to 10000, so 500 becomes 1000 and 30000 becomes
        // 10000.
        var pollAfterMs = Math.Clamp(IntegerValue(root, "pollAfterMs") ?? 2000, 1000, 10000);
        return new LauncherStatus(
            user,
            ParseDino(dinoValue),
            source,
            pollAfterMs);
    }

    /// <summary>
    /// GET /api/v1/map/regions: launcher tactical map.
    /// </summary>
    public async Task<LauncherMapRegions> GetMapRegionsAsync(CancellationToken cancellationToken = default)
    {
        using var document = await GetDocumentAsync("api/v1/map/regions", cancellationToken).ConfigureAwait(false);
        return ParseMapRegions(document.RootElement);
    }

    /// <summary>
    /// Uses the current UTC time as the receive moment. The overload below takes that moment as a
    /// parameter instead.
    /// </summary>
    internal static LauncherMapRegions ParseMapRegions(JsonElement root)
        => ParseMapRegions(root, DateTimeOffset.UtcNow);

    internal static LauncherMapRegions ParseMapRegions(JsonElement root, DateTimeOffset receivedAt)
    {
        // MinValue marks a missing or unparseable generatedAt and turns off the clock adjustment
        // below.
        var generatedAt = DateTimeValue(root, "generatedAt") ?? DateTimeOffset.MinValue;
        var serverTime = DateTimeValue(root, "serverTime");
        // A map may be generated before the envelope is serialised. Carry that
        // delta onto the local receive clock; a negative delta counts as zero.
        if (serverTime is not null && generatedAt != DateTimeOffset.MinValue)
        {
            // Example: generatedAt T and serverTime T+3s give a 3 second delta, so generatedAt
            // becomes receivedAt minus 3 seconds. The map's age is then measured on the local
            // clock.
            var serverElapsed = serverTime.Value - generatedAt;
            if (serverElapsed < TimeSpan.Zero)
            {
                serverElapsed = TimeSpan.Zero;
            }
            generatedAt = receivedAt - serverElapsed;
        }
        var regions = new List<LauncherMapRegion>();
        // A missing or non-array "regions" value leaves the list empty. Regions have no count cap,
        // unlike zones and labels.
        if (root.TryGetProperty("regions", out var rawRegions) && rawRegions.ValueKind == JsonValueKind.Array)
        {
            foreach (var rawRegion in rawRegions.EnumerateArray())
            {
                var id = StringValue(rawRegion, "id");
                var level = StringValue(rawRegion, "level");
                var minX = NumberValue(rawRegion, "minX");
                var minY = NumberValue(rawRegion, "minY");
                var maxX = NumberValue(rawRegion, "maxX");
                var maxY = NumberValue(rawRegion, "maxY");
                // Optional shape values stay NaN when absent, so consumers must test them before
                // drawing.
                var intensity = NumberValue(rawRegion, "intensity") ?? double.NaN;
                var centerX = NumberValue(rawRegion, "centerX") ?? double.NaN;
                var centerY = NumberValue(rawRegion, "centerY") ?? double.NaN;
                var outerRadius = NumberValue(rawRegion, "radius") ?? double.NaN;
                // An entry lacking an id, a level or any of the four bounds is dropped without
                // error.
                if (!string.IsNullOrWhiteSpace(id)
                    && !string.IsNullOrWhiteSpace(level)
                    && minX is not null && minY is not null
                    && maxX is not null && maxY is not null)
                {
                    regions.Add(new LauncherMapRegion(
                        id, minX.Value, minY.Value, maxX.Value, maxY.Value,
                        level!, intensity, centerX, centerY, outerRadius));
                }
            }
        }
        var zones = new List<LauncherMapZone>();
        if (root.TryGetProperty("zones", out var rawZones) && rawZones.ValueKind == JsonValueKind.Array)
        {
            foreach (var rawZone in rawZones.EnumerateArray())
            {
                var id = StringValue(rawZone, "id");
                var kind = StringValue(rawZone, "kind");
                // At most 256 zones are kept. The loop still runs over later entries but skips
                // them.
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(kind) || zones.Count >= 256)
                {
                    continue;
                }
                // A default JsonElement has Undefined kind, so NumberValue reads it as null and
                // the normalized coordinates fall back to NaN.
                var normalized = rawZone.TryGetProperty("normalized", out var rawNormalized) && rawNormalized.ValueKind == JsonValueKind.Object
                    ? rawNormalized
                    : default;
                zones.Add(new LauncherMapZone(
                    id,
                    kind,
                    StringValue(rawZone, "labelVi") ?? id,
                    StringValue(rawZone, "labelEn") ?? StringValue(rawZone, "labelVi") ?? id,
                    NumberValue(rawZone, "x") ?? double.NaN,
                    NumberValue(rawZone, "y") ?? double.NaN,
                    NumberValue(normalized, "x") ?? double.NaN,
                    NumberValue(normalized, "y") ?? double.NaN,
                    NumberValue(rawZone, "radius") ?? double.NaN,
                    NumberValue(rawZone, "radiusNormalized") ?? double.NaN,
                    BoolValue(rawZone, "visited") ?? false,
                    BoolValue(rawZone, "validated") ?? false,
                    PolygonValue(rawZone),
                    KindsValue(rawZone, kind)));
            }
        }
        return new LauncherMapRegions(generatedAt, regions)
        {
            Zones = zones,
            RegionLabels = ParseRegionLabels(root)
        };
    }

    /// <summary>
    /// Reads up to 128 map labels. Each one needs a name and normalized coordinates inside the unit
    /// square.
    /// </summary>
    internal static IReadOnlyList<LauncherMapLabel> ParseRegionLabels(JsonElement root)
    {
        var labels = new List<LauncherMapLabel>();
        if (!root.TryGetProperty("regionLabels", out var rawLabels) || rawLabels.ValueKind != JsonValueKind.Array)
        {
            return labels;
        }
        foreach (var rawLabel in rawLabels.EnumerateArray())
        {
            // Non-objects and entries past the 128th are skipped, but enumeration continues.
            if (labels.Count >= 128 || rawLabel.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var id = StringValue(rawLabel, "id");
            var nameVi = StringValue(rawLabel, "nameVi");
            var nameEn = StringValue(rawLabel, "nameEn");
            // The local name wins unless blank, then the English name. For example nameVi "  "
            // with nameEn "North" gives "North"; if both are missing the result is empty and the
            // entry is skipped.
            var fallbackName = string.IsNullOrWhiteSpace(nameVi) ? nameEn ?? string.Empty : nameVi;
            if (string.IsNullOrWhiteSpace(fallbackName))
            {
                continue;
            }
            var normalized = rawLabel.TryGetProperty("normalized", out var rawNormalized) && rawNormalized.ValueKind == JsonValueKind.Object
                ? rawNormalized
                : default;
            var x = NumberValue(normalized, "x");
            var y = NumberValue(normalized, "y");
            // Coordinates must be finite and within 0..1 inclusive. A label whose non-null id was
            // already taken is dropped, so the first one wins. Labels without an id are never
            // treated as duplicates.
            if (x is null || y is null || !double.IsFinite(x.Value) || !double.IsFinite(y.Value)
                || x.Value < 0 || x.Value > 1 || y.Value < 0 || y.Value > 1
                || labels.Any(label => label.Id == id && id is not null))
            {
                continue;
            }
            // A blank id is replaced by the name, and a blank English name by the fallback name.
            labels.Add(new LauncherMapLabel(
                string.IsNullOrWhiteSpace(id) ? fallbackName : id,
                fallbackName,
                string.IsNullOrWhiteSpace(nameEn) ? fallbackName : nameEn,
                x.Value,
                y.Value));
        }
        return labels;
    }

    /// <summary>
    /// Returns at most 512 finite points, or null when "polygon" is missing, is not an array, or
    /// yields fewer than three usable points.
    /// </summary>
    private static IReadOnlyList<TheIsleOverlay.Core.MapPoint>? PolygonValue(JsonElement zone)
    {
        if (!zone.TryGetProperty("polygon", out var polygon) || polygon.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var points = new List<TheIsleOverlay.Core.MapPoint>();
        foreach (var raw in polygon.EnumerateArray())
        {
            if (points.Count >= 512 || raw.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var x = NumberValue(raw, "x");
            var y = NumberValue(raw, "y");
            if (x is not null && y is not null && double.IsFinite(x.Value) && double.IsFinite(y.Value))
            {
                points.Add(new TheIsleOverlay.Core.MapPoint(x.Value, y.Value));
            }
        }
        // Fewer than three valid points cannot describe an area.
        return points.Count >= 3 ? points : null;
    }

    /// <summary>
    /// The primary kind always comes first. Distinct non-blank strings from "kinds" are added until
    /// the list holds 8. Matching is case-sensitive, so "nest" with ["nest","water","Water"] gives
    /// nest, water, Water.
    /// </summary>
    private static IReadOnlyList<string> KindsValue(JsonElement zone, string primary)
    {
        var kinds = new List<string> { primary };
        if (zone.TryGetProperty("kinds", out var rawKinds) && rawKinds.ValueKind == JsonValueKind.Array)
        {
            foreach (var raw in rawKinds.EnumerateArray())
            {
                var value = raw.ValueKind == JsonValueKind.String ? raw.GetString() : null;
                if (!string.IsNullOrWhiteSpace(value) && !kinds.Contains(value!) && kinds.Count < 8)
                {
                    kinds.Add(value!);
                }
            }
        }
        return kinds;
    }

    /// <summary>
    /// Returns false and leaves the defaults set when the base is missing or the client is signed
    /// out. The token is handed back separately and never put into the URL.
    /// </summary>
    public bool TryGetRealtimeEndpoint(out Uri? endpoint, out string accessToken)
    {
        endpoint = null;
        accessToken = string.Empty;
        if (_baseUri is null || !IsAuthenticated) return false;
        var builder = new UriBuilder(new Uri(_baseUri, "api/v1/launcher/combat/ws"));
        var wasHttps = builder.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        var defaultPort = builder.Uri.IsDefaultPort;
        builder.Scheme = wasHttps ? "wss" : "ws";
        if (defaultPort) builder.Port = -1;
        builder.Query = "proto=2";
        endpoint = builder.Uri;
        accessToken = AccessToken!;
        return true;
    }

    /// <summary>
    /// Liveness path. Pings the authenticated `/api/v1/me`; a network or
    /// authentication failure surfaces as an exception so the polling
    /// loop's catch branch can react. Only an authenticated 200 counts as
    /// success.
    /// </summary>
    public async Task<LauncherHeartbeat> SendHeartbeatAsync(CancellationToken cancellationToken = default)
    {
        // The body is discarded; reaching this line means the request was authenticated and
        // succeeded. The 15000 value passed on is fixed, not read from the server.
        using var document = await GetDocumentAsync("api/v1/me", cancellationToken).ConfigureAwait(false);
        return new LauncherHeartbeat(true, 15000);
    }

    /// <summary>
    /// Opens a short-lived, account-bound launcher security session.
    /// </summary>
    public async Task<LauncherSecuritySession> BeginSecuritySessionAsync(CancellationToken cancellationToken)
    {
        EnsureConfigured();
        if (!IsAuthenticated)
        {
            throw new PlatformClientException("Đăng nhập Steam để tiếp tục", true, null, null);
        }

        // The device id serves both as the id sent to the server and as the fingerprint checked in
        // the reply below.
        var key = _securityKeys.GetOrCreate();
        using var document = await PostDocumentAsync("api/v1/security/session", new
        {
            publicKey = key.PublicKey,
            deviceId = key.DeviceId,
            launcherVersion = LauncherVersion()
        }, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        var sessionId = StringValue(root, "sessionId");
        var nonce = StringValue(root, "nonce");
        var nextSequence = IntegerValue(root, "nextSequence");
        var expiresAt = DateTimeValue(root, "expiresAt");
        // Any failed check throws with code SECURITY_SESSION_INVALID and keeps the login: success
        // must be true, session id and nonce non-blank, sequence at least 1, expiry in the future,
        // attestation exactly "ed25519", and the fingerprint equal to this device's id.
        if (BoolValue(root, "success") != true
            || string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(nonce)
            || nextSequence is null
            || nextSequence.Value < 1
            || expiresAt is null
            || expiresAt.Value <= DateTimeOffset.UtcNow
            || StringValue(root, "attestation") != "ed25519"
            || StringValue(root, "publicKeyFingerprint") != key.DeviceId)
        {
            throw new PlatformClientException("Phản hồi phiên anti-cheat không hợp lệ", false, null, "SECURITY_SESSION_INVALID");
        }
        // An empty "processNames" array still counts as a policy and gives an empty list. Only a
        // missing or non-array value selects the legacy names.
        var hasProcessPolicy = root.TryGetProperty("processNames", out var processNames) &&
                               processNames.ValueKind == JsonValueKind.Array;
        // Without a "hudGuard" object, the HUD guard counts as enabled and its three lists come
        // back empty.
        var hudGuard = root.TryGetProperty("hudGuard", out var rawHudGuard) &&
                       rawHudGuard.ValueKind == JsonValueKind.Object
            ? rawHudGuard
            : default;
        return new LauncherSecuritySession(
            sessionId,
            nonce,
            nextSequence.Value,
            expiresAt.Value,
            "ed25519",
            key.DeviceId,
            hasProcessPolicy ? StringArray(root, "processNames") : [.. LauncherSecuritySigning.LegacyProcessNames],
            StringArray(root, "hashes"),
            StringArray(root, "domains"),
            StringArray(root, "fileIndicators"),
            StringArray(root, "folderIndicators"),
            hasProcessPolicy,
            BoolValue(root, "enabled") ?? true,
            StringArray(root, "moduleNames"),
            StringArray(root, "moduleHashes"))
        {
            HudGuardEnabled = BoolValue(hudGuard, "enabled") ?? true,
            HudProcessNames = StringArray(hudGuard, "processNames"),
            OverlayAllowlist = StringArray(hudGuard, "overlayAllowlist"),
            CaptureAllowlist = StringArray(hudGuard, "captureAllowlist")
        };
    }

    /// <summary>
    /// Sends one signed evidence record. HTTP 200, 202 and 502 bodies are
    /// read as the server's result; a missing incident id or web enforcement
    /// status is rejected.
    /// </summary>
    public async Task<LauncherSecurityAck> ReportSecurityAsync(LauncherSecurityReport report, CancellationToken cancellationToken)
    {
        // The report is normalized before signing, and every body field is taken from that same
        // normalized report. The signature therefore covers exactly the values sent.
        report = LauncherSecuritySigning.Normalize(report);
        var signature = LauncherSecuritySigning.Sign(report, _securityKeys);
        var (document, statusCode) = await SendSecurityReportAsync(new
        {
            sessionId = report.SessionId,
            nonce = report.Nonce,
            sequence = report.Sequence,
            detectedProcess = report.DetectedProcess,
            sha256 = report.Sha256,
            domain = report.Domain,
            processPath = report.ProcessPath,
            launcherVersion = report.LauncherVersion,
            detectionType = report.DetectionType,
            reason = report.Reason,
            proofSignature = signature,
            module = report.Module
        }, cancellationToken).ConfigureAwait(false);
        // Disposes the document on both the return path and the throw below.
        using (document)
        {
            var root = document.RootElement;
            var enforcement = root.TryGetProperty("enforcement", out var value) && value.ValueKind == JsonValueKind.Object
                ? value
                : default;
            var incidentId = StringValue(root, "incidentId");
            var webStatus = StringValue(enforcement, "web");
            // A reply without an incident id or a web enforcement status is treated as
            // unacknowledged, whatever its HTTP status.
            if (string.IsNullOrWhiteSpace(incidentId) || string.IsNullOrWhiteSpace(webStatus))
            {
                throw new PlatformClientException("Máy chủ chưa xác nhận báo cáo anti-cheat", false, statusCode, null);
            }
            // success defaults to false when absent. The final flag is true only when the web
            // status is exactly "applied".
            return new LauncherSecurityAck(
                report.SessionId,
                BoolValue(root, "success") ?? false,
                StringValue(root, "status") ?? "unknown",
                incidentId,
                StringValue(root, "verdict"),
                StringValue(root, "severity"),
                webStatus,
                StringValue(enforcement, "gameKick"),
                StringValue(root, "message") ?? "Đã nhận báo cáo anti-cheat.",
                statusCode,
                webStatus == "applied");
        }
    }

    /// <summary>
    /// GET /api/v1/launcher/config: one-shot runtime bundle with the voice
    /// URL, Discord invite, web origin and voice availability. A 404 here
    /// triggers an immediate /api/v1/site fallback for deployments that
    /// lack the configuration route.
    /// </summary>
    public async Task<LauncherConfig> GetConfigAsync(CancellationToken cancellationToken = default)
    {
        // A signed-out client goes straight to the public site endpoint. Errors other than 404 on
        // the config route propagate to the caller.
        if (IsAuthenticated)
        {
            try
            {
                using var document = await GetDocumentAsync("api/v1/launcher/config", cancellationToken).ConfigureAwait(false);
                var root = document.RootElement;
                var voice = root.TryGetProperty("voice", out var rawVoice) && rawVoice.ValueKind == JsonValueKind.Object
                    ? rawVoice
                    : default;
                return new LauncherConfig(
                    StringValue(root, "voiceUrl") ?? string.Empty,
                    null,
                    null,
                    _baseUri!.GetLeftPart(UriPartial.Authority),
                    StringValue(root, "discordUrl"),
                    BoolValue(voice, "available") == true,
                    StringValue(voice, "reason"),
                    NumberValue(voice, "radiusMeters") ?? 100d);
            }
            catch (PlatformClientException exception) when (exception.StatusCode == 404)
            {
                // Fall through to the lighter site endpoint below.
            }
        }

        // Sent with no bearer header. Voice is always reported unavailable on this path, with a
        // fixed reason and a 100 meter radius.
        using var site = await GetPublicDocumentAsync("api/v1/site", cancellationToken).ConfigureAwait(false);
        return new LauncherConfig(
            string.Empty,
            null,
            null,
            _baseUri!.GetLeftPart(UriPartial.Authority),
            StringValue(site.RootElement, "discordInviteUrl"),
            false,
            "AUDIO_TRANSPORT_NOT_CONFIGURED",
            100d);
    }

    /// <summary>
    /// GET /api/v1/hud/state: consolidated in-game HUD projection. Transport
    /// and authentication failures surface as exceptions.
    /// </summary>
    public async Task<LauncherHudState> GetHudStateAsync(CancellationToken cancellationToken = default)
    {
        using var document = await GetDocumentAsync("api/v1/hud/state", cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // A missing state reads as "offline", which then makes fresh false.
        var state = StringValue(root, "state") ?? "offline";
        var telemetry = root.TryGetProperty("telemetry", out var rawTelemetry) && rawTelemetry.ValueKind == JsonValueKind.Object
            ? rawTelemetry
            : default;
        var voice = root.TryGetProperty("voice", out var rawVoice) && rawVoice.ValueKind == JsonValueKind.Object
            ? rawVoice
            : default;
        // Telemetry counts as fresh only when the state is "live" and telemetry.fresh is exactly
        // true.
        var fresh = state == "live" && BoolValue(telemetry, "fresh") == true;
        var voiceAvailable = BoolValue(voice, "available") == true;
        // An absent "allowed" flag does not block voice; only an explicit false does.
        var voiceAllowed = voiceAvailable && fresh && BoolValue(voice, "allowed") != false;
        // Examples: available, fresh and no "allowed" field gives allowed true; "allowed": false
        // gives false; stale telemetry gives false whatever the flag says.
        return new LauncherHudState(
            state,
            fresh,
            voiceAvailable,
            voiceAllowed,
            StringValue(voice, "reason"),
            NumberValue(voice, "radiusMeters") ?? 100d);
    }

    /// <summary>
    /// Does nothing when signed out. Otherwise it notifies the server and then forgets the session
    /// locally.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        if (!IsAuthenticated)
        {
            return;
        }
        try
        {
            using var request = Authenticated(HttpMethod.Post, "api/auth/logout");
            // The response status is never checked, so a server-side failure does not keep the
            // user signed in.
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            _ = response;
        }
        finally
        {
            // Runs even when the request throws or is cancelled, so the local session always ends.
            AccessToken = null;
            _cachedStatusUser = null;
        }
    }

    /// <summary>
    /// Ends the session locally without contacting the server.
    /// </summary>
    public void ForgetSession()
    {
        AccessToken = null;
        _cachedStatusUser = null;
    }

    /// <summary>
    /// Authenticated GET returning a parsed body that the caller must dispose. A missing token
    /// throws with clearSession set.
    /// </summary>
    private async Task<JsonDocument> GetDocumentAsync(string path, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        if (!IsAuthenticated)
        {
            throw new PlatformClientException("STEAM LOGIN REQUIRED", true, null, null);
        }
        using var request = Authenticated(HttpMethod.Get, path);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadDocumentAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Issues a GET without an Authorization header. Used by the
    /// config-bootstrap fallback so a stale token cannot 401 a probe that
    /// only wants to discover discord/web URLs.
    /// </summary>
    private async Task<JsonDocument> GetPublicDocumentAsync(string path, CancellationToken cancellationToken)
    {
        // Resolves the path under the base like the other helpers but never attaches the token.
        EnsureConfigured();
        using var response = await _http.GetAsync(new Uri(_baseUri!, path), cancellationToken).ConfigureAwait(false);
        return await ReadDocumentAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Authenticated POST with a JSON body; otherwise the same as GetDocumentAsync.
    /// </summary>
    private async Task<JsonDocument> PostDocumentAsync(string path, object body, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        if (!IsAuthenticated)
        {
            throw new PlatformClientException("Đăng nhập Steam để tiếp tục", true, null, null);
        }

        using var request = Authenticated(HttpMethod.Post, path);
        request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadDocumentAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts a signed violation report and returns the parsed body together with the HTTP status.
    /// </summary>
    private async Task<(JsonDocument Document, int StatusCode)> SendSecurityReportAsync(object body, CancellationToken cancellationToken)
    {
        EnsureConfigured();
        if (!IsAuthenticated)
        {
            throw new PlatformClientException("Đăng nhập Steam để tiếp tục", true, null, null);
        }
        using var request = Authenticated(HttpMethod.Post, "api/v1/security/violation");
        request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // These three statuses are read as the server's verdict, even 502, which would otherwise
        // be an error. An empty body becomes {}, and an unparseable one throws with the status
        // attached.
        if (response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Accepted or HttpStatusCode.BadGateway)
        {
            var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return (JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw), (int)response.StatusCode);
            }
            catch
            {
                throw new PlatformClientException("Phản hồi anti-cheat không hợp lệ", false, (int)response.StatusCode, null);
            }
        }
        // Any other status goes through the shared reader: failures throw there, and other success
        // codes such as 201 return normally.
        return (await ReadDocumentAsync(response, cancellationToken).ConfigureAwait(false), (int)response.StatusCode);
    }

    /// <summary>
    /// Adds the bearer header only when a token exists; the calling helpers check for one
    /// beforehand.
    /// </summary>
    private HttpRequestMessage Authenticated(HttpMethod method, string path)
    {
        EnsureConfigured();
        var request = new HttpRequestMessage(method, new Uri(_baseUri!, path));
        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }
        return request;
    }

    /// <summary>
    /// Turns a response into a JsonDocument or a PlatformClientException, and is the one place
    /// where an auth failure drops the token.
    /// </summary>
    private async Task<JsonDocument> ReadDocumentAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonDocument? document = null;
        try
        {
            // An empty or whitespace body parses as {}, so success responses with no content still
            // yield an object.
            document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
        }
        catch
        {
            // A non-JSON body (e.g. an HTML error page) leaves the document empty.
        }
        if (!response.IsSuccessStatusCode)
        {
            // The message is chosen in this order: a generic "SERVER ERROR <status>", then root
            // "message", then error.message or an error given as a plain string. For example
            // {"error":{"code":"X","message":"m"}} gives message "m" and code "X".
            var message = "SERVER ERROR " + (int)response.StatusCode;
            string? code = null;
            if (document is not null)
            {
                var root = document.RootElement;
                message = StringValue(root, "message") ?? message;
                if (root.TryGetProperty("error", out var error))
                {
                    message = StringValue(error, "message") ?? (error.ValueKind == JsonValueKind.String ? error.GetString() : message) ?? message;
                    code = StringValue(error, "code");
                }
            }
            // The document is released here because the caller never receives it on this path.
            document?.Dispose();
            // 401 and 403 end the session, except when the error code is
            // SECURITY_SIGNATURE_INVALID, which keeps the login.
            var clearSession = (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                && code != "SECURITY_SIGNATURE_INVALID";
            if (clearSession)
            {
                AccessToken = null;
            }
            throw new PlatformClientException(message, clearSession, (int)response.StatusCode, code);
        }
        // A success body that failed to parse still returns an empty object, so callers see
        // defaults rather than an exception.
        return document ?? JsonDocument.Parse("{}");
    }

    private static LauncherUser ParseUser(JsonElement root)
    {
        // Each field tries several spellings. A missing Steam id becomes empty, a missing name
        // "STEAM PLAYER", and a missing role "user".
        var userElement = root.TryGetProperty("user", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
        return new LauncherUser(
            StringValue(userElement, "steamId", "steamID", "steam_id") ?? string.Empty,
            StringValue(userElement, "displayName", "personaName", "name") ?? "STEAM PLAYER",
            StringValue(userElement, "avatarUrl", "avatar"),
            StringValue(userElement, "profileUrl", "profile"),
            StringValue(userElement, "role") ?? "user");
    }

    /// <summary>
    /// Projects one dino snapshot element with tolerant field fallbacks.
    /// Vitals that cannot be read stay NaN.
    /// </summary>
    internal static LauncherDino? ParseDino(JsonElement dino)
    {
        // Only an object with a "species" property counts as a reading; the property's value may
        // be of any kind.
        if (dino.ValueKind != JsonValueKind.Object || !dino.TryGetProperty("species", out _))
        {
            // No active reading from the game telemetry yet. Surface
            // null so renderers can show their intended placeholder rather
            // than a synthetic species / vital set.
            return null;
        }

        // MinValue stands for an unknown observation time.
        var observedAt = ReadObservedAt(dino) ?? DateTimeOffset.MinValue;
        var vitals = dino.TryGetProperty("vitals", out var rawVitals) && rawVitals.ValueKind == JsonValueKind.Object
            ? rawVitals
            : default;
        // Growth reads only top-level fields and has no vitals object or raw pair. The other
        // vitals first try the "vitals" object and then the top-level fallbacks. A missing
        // "online" flag reads as true.
        return new LauncherDino(
            StringValue(dino, "steamId") ?? string.Empty,
            StringValue(dino, "playerName", "displayName") ?? string.Empty,
            StringValue(dino, "gender") ?? string.Empty,
            StringValue(dino, "species") ?? string.Empty,
            VitalValue(dino, "growth", "growth", null, null, null, null, default),
            VitalValue(dino, "health", "healthPercent", ("health", "maxHealth"), null, null, null, vitals),
            VitalValue(dino, "stamina", "staminaPercent", ("stamina", "maxStamina"), null, null, null, vitals),
            VitalValue(dino, "hunger", "foodPercent", ("foodValue", "maxFoodValue"), "hungerPercent", "hunger", "maxHunger", vitals),
            VitalValue(dino, "thirst", "thirstPercent", ("thirstValue", "maxThirst"), "thirstPercent", "thirst", "maxThirst", vitals),
            BoolValue(dino, "online") ?? true,
            observedAt,
            ServerAge(dino));
    }

    /// <summary>
    /// Returns the age of a reading in milliseconds, or NaN when it cannot be worked out.
    /// </summary>
    internal static double ServerAge(JsonElement element, JsonElement? root = null)
    {
        // First preference: explicit `ageMs` on the row, then on the envelope.
        var explicitAge = NumberValue(element, "ageMs");
        // The envelope's ageMs is tried only when the row has no finite one and an envelope was
        // passed in.
        if ((explicitAge is null || !double.IsFinite(explicitAge.Value)) && root is { } rootBody)
        {
            explicitAge = NumberValue(rootBody, "ageMs");
        }
        // A negative explicit age is ignored and the timestamp method below is used instead.
        if (explicitAge is { } ageValue && double.IsFinite(ageValue) && ageValue >= 0)
        {
            return ageValue;
        }

        // Second preference: the envelope `serverTime` minus the row's own
        // `observedAt` / `lastSeenAt` / `lastHeartbeat` timestamp. A small
        // negative clock skew is clamped to zero; a larger one is rejected.
        var producerTime = root is { } rootBodyForTime
            ? DateTimeValue(rootBodyForTime, "serverTime")
            : DateTimeValue(element, "serverTime");
        // With an envelope, serverTime comes only from the envelope; otherwise from the row
        // itself.
        var rowTime = ReadObservedAt(element);
        if (producerTime is { } serverTime && rowTime is { } producedAt)
        {
            // Example: serverTime T with observedAt T+1.5s gives -1500, clamped to 0. With T+3s it
            // gives -3000, which is rejected and ends as NaN.
            var candidate = (serverTime - producedAt).TotalMilliseconds;
            if (double.IsFinite(candidate) && candidate >= -2000d)
            {
                return Math.Max(0, candidate);
            }
        }

        return double.NaN;
    }

    private static DateTimeOffset? ReadObservedAt(JsonElement element)
    {
        // Timestamp strings are tried first in this name order. The numeric fallback below checks
        // a different set and order of names.
        var dateValue = DateTimeValue(element, "observedAt", "lastSeenAt", "lastHeartbeat", "telemetryHeartbeat");
        if (dateValue is not null)
        {
            return dateValue;
        }
        var numericValue = NumberValue(element, "observedAt", "telemetryHeartbeat", "lastHeartbeat");
        // Zero, negative and non-finite numbers are treated as no timestamp.
        if (numericValue is not { } number || !double.IsFinite(number) || number <= 0)
        {
            return null;
        }
        try
        {
            // Values below 100,000,000,000 are read as Unix seconds and multiplied by 1000, so
            // 1,000,000 becomes 1,000,000,000 ms. Larger values are taken as milliseconds already.
            return DateTimeOffset.FromUnixTimeMilliseconds(number < 100_000_000_000 ? checked((long)(number * 1_000)) : checked((long)number));
        }
        catch (ArgumentOutOfRangeException)
        {
            // A millisecond value outside the supported range gives null instead of throwing.
            return null;
        }
    }

    /// <summary>
    /// Finds a vital as a percentage by trying sources in order: the vitals object's "percent", a
    /// direct percent field, a current/maximum pair, an alternate raw field, and for hunger and
    /// thirst the bare name. If none works the result is NaN.
    /// </summary>
    private static double VitalValue(
        JsonElement element,
        string name,
        string preferredPercent,
        (string CurrentName, string MaximumName)? rawPair,
        string? alternatePercent = null,
        string? alternateRaw = null,
        string? alternateMax = null,
        JsonElement vitalContract = default)
    {
        if (vitalContract.ValueKind == JsonValueKind.Object
            && vitalContract.TryGetProperty(name, out var contractVital)
            && contractVital.ValueKind == JsonValueKind.Object
            && NumberValue(contractVital, "percent") is { } contractPercent)
        {
            // Example: vitals {"health":{"percent":0.8}} gives 80.
            return NormalizePercent(contractPercent);
        }
        // The alternate percent name is tried only when the preferred one is absent.
        var preferred = NumberValue(element, preferredPercent) ?? (alternatePercent is null ? null : NumberValue(element, alternatePercent));
        if (preferred is { } directPercent)
        {
            return NormalizePercent(directPercent);
        }
        if (rawPair is { } pair)
        {
            var current = NumberValue(element, pair.CurrentName);
            var maximum = NumberValue(element, pair.MaximumName);
            if (current is { } value && maximum is { } max && max > 0)
            {
                // Example: health 30 with maxHealth 60 gives 50. A maximum of zero or below skips
                // this source.
                return value / max * 100;
            }
        }
        if (alternateRaw is not null)
        {
            var current = NumberValue(element, alternateRaw);
            var maximum = alternateMax is null ? null : NumberValue(element, alternateMax);
            if (current is { } value && maximum is { } max && max > 0)
            {
                return value / max * 100;
            }
            // Without a usable maximum, the raw value itself counts as a percent only within
            // 0..100.
            if (current is { } percent && percent is >= 0 and <= 100)
            {
                return NormalizePercent(percent);
            }
        }
        // The bare field is used only for hunger and thirst, and only within 0..100.
        if (name is "hunger" or "thirst")
        {
            var unqualified = NumberValue(element, name);
            if (unqualified is { } rawPercent && rawPercent is >= 0 and <= 100)
            {
                return NormalizePercent(rawPercent);
            }
        }
        return double.NaN;
    }

    /// <summary>
    /// Finite values up to 1.00001 are taken as fractions and scaled. 0.75 becomes 75 and an input
    /// of exactly 1 becomes 100, while 42 stays 42 and NaN is returned unchanged.
    /// </summary>
    private static double NormalizePercent(double value)
        => double.IsFinite(value) && value <= 1.00001 ? value * 100 : value;

    /// <summary>
    /// Returns the first listed name whose value is a JSON string. A present value of another type
    /// falls through to the next name, and a non-object element always gives null.
    /// </summary>
    private static string? StringValue(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings parsed with invariant culture, so "1e3" gives 1000
    /// and "1,5" fails to parse.
    /// </summary>
    private static double? NumberValue(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
            {
                continue;
            }
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            {
                return number;
            }
            if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
            {
                return number;
            }
        }
        return null;
    }

    /// <summary>
    /// Only JSON true or false count; the string "true" gives null.
    /// </summary>
    private static bool? BoolValue(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value))
            {
                if (value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False)
                {
                    return value.GetBoolean();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only JSON numbers that fit an Int32 without a fraction are read; 2000.5 or a numeric string
    /// gives null.
    /// </summary>
    private static int? IntegerValue(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.ValueKind == JsonValueKind.Object
                && element.TryGetProperty(name, out var value)
                && value.ValueKind == JsonValueKind.Number
                && value.TryGetInt32(out var number))
            {
                return number;
            }
        }
        return null;
    }

    /// <summary>
    /// A null text just fails to parse. A string without an offset takes the local offset, as
    /// DateTimeOffset.TryParse does.
    /// </summary>
    private static DateTimeOffset? DateTimeValue(JsonElement element, params string[] names)
    {
        var text = StringValue(element, names);
        return DateTimeOffset.TryParse(text, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Keeps string items only and drops empty ones; whitespace-only strings remain. A missing or
    /// non-array property gives an empty array.
    /// </summary>
    private static string[] StringArray(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString() ?? string.Empty)
            .Where(item => item.Length > 0)
            .ToArray();
    }

    private static string LauncherVersion()
    {
        return typeof(PlatformClient).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    private void EnsureConfigured()
    {
        // This failure does not ask callers to clear the session, since no request was made.
        if (_baseUri is null)
        {
            throw new PlatformClientException("SERVER URL IS NOT CONFIGURED", false, null, null);
        }
    }

    public void Dispose()
    {
        // Releases the shared HTTP client; the client instance should not be used after this.
        _http.Dispose();
    }
}

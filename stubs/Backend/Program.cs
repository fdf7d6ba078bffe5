// Stand-in for the project's API server (default https://overlay-api.example/), which cannot be had
// here. It serves the HTTP endpoints the launcher and the overlay call from in-memory state that
// lasts as long as the process. There is no Steam: sign-in is a form asking for a Steam id and a
// display name. Game-side data is set through POST /stub/game/{steamId} (a body shaped like
// hud/state's position, dino, prime, world and boss), the map's contents through POST /stub/map,
// and POST /stub/combat/{steamId} sends its body as one message on that player's combat sockets.
// Settings, as --Name value or an environment variable Name: VoiceUrl, DiscordUrl, ModEnginePack
// (a pack file or an engine folder; the pack is offered only when one is given), UpdateInstaller
// and UpdateVersion (the launcher update is offered only when both are given).
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using TheIsleOverlay.StubBackend;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var accounts = new AccountStore();
var game = new GameStore();
var teams = new TeamStore();
var security = new SecurityStore(app.Services.GetRequiredService<ILogger<SecurityStore>>());
var voiceUrl = app.Configuration["VoiceUrl"];
var voiceConfigured = !string.IsNullOrWhiteSpace(voiceUrl);
var discordUrl = app.Configuration["DiscordUrl"];
var enginePack = EnginePack.Load(app.Configuration["ModEnginePack"]);
var updateVersion = app.Configuration["UpdateVersion"];
// Read once like the pack, so the offered SHA-256 always matches the installer served.
var update = string.IsNullOrWhiteSpace(updateVersion) ? null : EnginePack.Load(app.Configuration["UpdateInstaller"]);
var combat = new CombatChannel();
var steamIdPattern = new Regex("^[0-9]{17}$");

// BackendClient throws on a body that is not JSON, so framework errors get the envelope too.
app.UseExceptionHandler(handler => handler.Run(context => ApiError.Write(context, "SERVER_ERROR", "The stand-in server failed; see its console.")));
app.UseStatusCodePages(context =>
{
    var phrase = ReasonPhrases.GetReasonPhrase(context.HttpContext.Response.StatusCode);
    return ApiError.Write(context.HttpContext, phrase.ToUpperInvariant().Replace(' ', '_'), phrase);
});
app.UseWebSockets();

app.MapGet("api/auth/steam", (string? state, string? challenge) => SignInPage(state, challenge, null));
app.MapPost("api/auth/steam", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string state = form["state"].ToString(), challenge = form["challenge"].ToString();
    string steamId = form["steamId"].ToString().Trim(), displayName = form["displayName"].ToString().Trim();
    if (state.Length == 0 || challenge.Length == 0 || !steamIdPattern.IsMatch(steamId) || displayName.Length == 0)
    {
        return SignInPage(state, challenge, "Enter a 17-digit Steam id and a display name.");
    }
    var code = accounts.IssueCode(steamId, displayName, challenge);
    // The launcher's sign-in reads exactly this callback.
    return Results.Redirect("juraarena://auth/callback?code=" + Uri.EscapeDataString(code) + "&state=" + Uri.EscapeDataString(state));
});
app.MapPost("api/auth/launcher/exchange", (ExchangeRequest body) =>
    accounts.Exchange(body.Code ?? string.Empty, body.Verifier ?? string.Empty) is { } session
        ? Results.Json(new { token = session.Token, user = session.User.ToJson() })
        : ApiError.Result(StatusCodes.Status400BadRequest, "AUTH_CODE_INVALID", "The sign-in code is unknown, spent or expired, or the verifier does not match."));
app.MapPost("api/auth/logout", async (HttpContext context) =>
{
    var user = accounts.Authenticate(context);
    accounts.Logout(context);
    if (user is not null) await combat.Close(user.SteamId);
    return Results.Json(new { success = true });
});

var api = app.MapGroup("api/v1");
api.MapGet("site", () => Results.Json(new { discordInviteUrl = discordUrl }));
// DalrivikEnginePack asks without a token and keeps its installed pack on a 404.
api.MapGet("launcher/mod-engine", () => enginePack is null
    ? ApiError.Result(StatusCodes.Status404NotFound, "NOT_FOUND", "No mod engine pack is offered.")
    : Results.Json(new { url = "api/v1/launcher/mod-engine/pack", sha256 = enginePack.Sha256 }));
if (enginePack is not null)
{
    api.MapGet("launcher/mod-engine/pack", () => Results.Bytes(enginePack.Bytes, "application/zip", "dalrivik-engine.pack"));
}
// LauncherUpdater asks without a token; a 404 leaves the running launcher current.
api.MapGet("launcher/update", () => update is null
    ? ApiError.Result(StatusCodes.Status404NotFound, "NOT_FOUND", "No launcher update is offered.")
    : Results.Json(new { version = updateVersion, url = "api/v1/launcher/update/installer", sha256 = update.Sha256 }));
if (update is not null)
{
    api.MapGet("launcher/update/installer", () => Results.Bytes(update.Bytes, "application/octet-stream", "VNArenaLauncherSetup.exe"));
}

var signedIn = api.MapGroup(string.Empty).AddEndpointFilter(async (context, next) =>
{
    if (accounts.Authenticate(context.HttpContext) is not { } user) return ApiError.AuthRequired();
    context.HttpContext.Items[nameof(StubUser)] = user;
    return await next(context);
});
signedIn.MapGet("me", (HttpContext context) => Results.Json(new { balance = 0, user = Me(context).ToJson() }));
signedIn.MapGet("me/dino", (HttpContext context) =>
    Results.Json(HudDocuments.DinoStatus(Me(context), game.Get(Me(context).SteamId), DateTimeOffset.UtcNow)));
signedIn.MapGet("hud/state", (HttpContext context) =>
{
    var user = Me(context);
    var leader = teams.TeamOf(user.SteamId)?.LeaderSteamId == user.SteamId;
    return Results.Json(HudDocuments.HudState(user, game.Get(user.SteamId), leader, voiceConfigured, DateTimeOffset.UtcNow));
});
signedIn.MapGet("hud/team", (HttpContext context) =>
{
    var user = Me(context);
    var now = DateTimeOffset.UtcNow;
    // JSON null as teamId tells the launcher it is no longer in a team.
    if (teams.TeamOf(user.SteamId) is not { } team)
    {
        return Results.Json(new { teamId = (string?)null, kickedFrom = teams.KickedFrom(user.SteamId), serverTime = now.ToString("O") });
    }
    var members = new JsonArray();
    foreach (var steamId in team.Members)
    {
        members.Add(HudDocuments.Member(accounts.Find(steamId)!, game.Get(steamId), steamId == team.LeaderSteamId, steamId == user.SteamId, now));
    }
    return Results.Json(new JsonObject
    {
        ["teamId"] = team.Id,
        ["serverTime"] = now.ToString("O"),
        ["leaderSteamId"] = team.LeaderSteamId,
        ["members"] = members
    });
});
signedIn.MapPost("hud/team/join", (HttpContext context, TeamJoinRequest body) => teams.Join(Me(context).SteamId, body.Code ?? string.Empty, body.Password) switch
{
    (var teamId, null) => Results.Json(new { teamId }),
    (_, "TEAM_KICKED") => ApiError.Result(StatusCodes.Status403Forbidden, "TEAM_KICKED", "You were kicked from this team."),
    (_, "TEAM_FULL") => ApiError.Result(StatusCodes.Status409Conflict, "TEAM_FULL", $"This team already has {TeamStore.MaximumMembers} members."),
    (_, var error) => ApiError.Result(StatusCodes.Status404NotFound, error, "Team not found or the password is incorrect.")
});
signedIn.MapPost("hud/team/leave", (HttpContext context) => teams.Leave(Me(context).SteamId)
    ? Results.Json(new { success = true })
    : ApiError.Result(StatusCodes.Status409Conflict, "NOT_TEAM_MEMBER", "You are not in a team."));
signedIn.MapPost("hud/team/kick", (HttpContext context, TeamKickRequest body) =>
{
    var target = body.SteamId ?? string.Empty;
    return teams.Kick(Me(context).SteamId, target) switch
    {
        null => Results.Json(new { message = (accounts.Find(target)?.DisplayName ?? target) + " was removed from the team." }),
        "NOT_TEAM_MEMBER" => ApiError.Result(StatusCodes.Status409Conflict, "NOT_TEAM_MEMBER", "You are not in a team."),
        "NOT_TEAM_LEADER" => ApiError.Result(StatusCodes.Status403Forbidden, "NOT_TEAM_LEADER", "Only the team leader can kick members."),
        var error => ApiError.Result(StatusCodes.Status404NotFound, error, "That player is not another member of your team.")
    };
});
signedIn.MapGet("launcher/config", () => Results.Json(new
{
    voiceUrl,
    discordUrl,
    voice = new
    {
        available = voiceConfigured,
        reason = voiceConfigured ? null : "AUDIO_TRANSPORT_NOT_CONFIGURED",
        radiusMeters = HudDocuments.VoiceRadiusMeters
    }
}));
signedIn.MapGet("launcher/combat/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await combat.Hold(Me(context).SteamId, socket, context.RequestAborted);
    return Results.Empty;
});
signedIn.MapGet("map/regions", () => Results.Json(game.Map(DateTimeOffset.UtcNow)));
signedIn.MapPost("security/session", (HttpContext context, SecuritySessionRequest body) => security.Begin(Me(context), body));
signedIn.MapPost("security/violation", (HttpContext context, SecurityViolationRequest body) => security.Report(Me(context), body));

// Stand-in only: what the game server would feed the real one.
app.MapPost("stub/game/{steamId}", (string steamId, JsonObject body) =>
{
    game.Set(steamId, body);
    return Results.Json(new { success = true });
});
app.MapPost("stub/map", (JsonObject body) =>
{
    game.SetMap(body);
    return Results.Json(new { success = true });
});
// The body goes out as it came, so messages the overlay skips can be tried too.
app.MapPost("stub/combat/{steamId}", async (string steamId, HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    return Results.Json(new { success = true, sent = await combat.Send(steamId, await reader.ReadToEndAsync()) });
});

app.Run();

static StubUser Me(HttpContext context) => (StubUser)context.Items[nameof(StubUser)]!;

static IResult SignInPage(string? state, string? challenge, string? problem)
{
    if (string.IsNullOrEmpty(state) || string.IsNullOrEmpty(challenge))
    {
        return ApiError.Result(StatusCodes.Status400BadRequest, "BAD_REQUEST", "state and challenge are required.");
    }
    var html = $$"""
        <!doctype html>
        <html><head><meta charset="utf-8"><title>Sign in (stand-in)</title></head>
        <body>
        <h1>Sign in</h1>
        <p>Stand-in for the Steam sign-in: name the Steam account to sign in as.</p>
        <p style="color:#b00">{{WebUtility.HtmlEncode(problem)}}</p>
        <form method="post" action="steam">
        <input type="hidden" name="state" value="{{WebUtility.HtmlEncode(state)}}">
        <input type="hidden" name="challenge" value="{{WebUtility.HtmlEncode(challenge)}}">
        <p><label>Steam id (17 digits) <input name="steamId" pattern="[0-9]{17}" required></label></p>
        <p><label>Display name <input name="displayName" required></label></p>
        <p><button type="submit">Sign in</button></p>
        </form>
        </body></html>
        """;
    return Results.Content(html, "text/html; charset=utf-8");
}

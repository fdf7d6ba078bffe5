// Part of the stand-in for the project's API server (see Program.cs).
using System.Security.Cryptography;
using System.Text;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// Players, one-time sign-in codes (each bound to the PKCE challenge of the browser sign-in that
/// issued it) and the bearer tokens handed out by the exchange.
/// </summary>
internal sealed class AccountStore
{
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private readonly object _gate = new();
    private readonly Dictionary<string, StubUser> _users = new();
    private readonly Dictionary<string, (string SteamId, string Challenge, DateTimeOffset ExpiresAt)> _codes = new();
    private readonly Dictionary<string, string> _tokens = new();

    internal string IssueCode(string steamId, string displayName, string challenge)
    {
        var code = RandomToken();
        lock (_gate)
        {
            _users[steamId] = new StubUser(steamId, displayName);
            _codes[code] = (steamId, challenge, DateTimeOffset.UtcNow + CodeLifetime);
        }
        return code;
    }

    /// <summary>
    /// PKCE S256: the verifier must hash to the challenge the sign-in started with. The code is
    /// spent by the first attempt, right or wrong, so it cannot be guessed at.
    /// </summary>
    internal (StubUser User, string Token)? Exchange(string code, string verifier)
    {
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        lock (_gate)
        {
            if (!_codes.Remove(code, out var pending)
                || pending.ExpiresAt < DateTimeOffset.UtcNow
                || pending.Challenge != challenge)
            {
                return null;
            }
            var token = RandomToken();
            _tokens[token] = pending.SteamId;
            return (_users[pending.SteamId], token);
        }
    }

    internal StubUser? Authenticate(HttpContext context)
    {
        var token = BearerToken(context);
        lock (_gate)
        {
            return token is not null && _tokens.TryGetValue(token, out var steamId) ? _users[steamId] : null;
        }
    }

    internal StubUser? Find(string steamId)
    {
        lock (_gate)
        {
            return _users.GetValueOrDefault(steamId);
        }
    }

    internal void Logout(HttpContext context)
    {
        var token = BearerToken(context);
        lock (_gate)
        {
            if (token is not null) _tokens.Remove(token);
        }
    }

    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7 ? header[7..].Trim() : null;
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace TheIsleOverlay.App;

/// <summary>
/// The account page's sign-in steps without the window: one browser login at a time, bound by its
/// state and its verifier/challenge pair; the exchange, the stored session and its restore; and
/// sign-out. The platform client holds the token, the store keeps it across starts.
/// </summary>
internal sealed class LauncherSignIn
{
    /// <summary>Where the backend sends the browser back; AuthBroker hands the URL to the launcher.</summary>
    internal static readonly Uri CallbackUri = new("juraarena://auth/callback");

    private readonly PlatformClient _platform;
    private readonly LauncherSessionStore _store;
    private string? _state;
    private string? _verifier;

    public LauncherSignIn(PlatformClient platform, LauncherSessionStore store)
    {
        _platform = platform;
        _store = store;
    }

    /// <summary>
    /// Starts a login and gives the browser URL. A new login replaces an earlier one, whose
    /// callback then no longer matches.
    /// </summary>
    public Uri Begin()
    {
        var state = RandomText();
        var verifier = RandomText();
        var uri = _platform.BuildLoginUri(CallbackUri, Challenge(verifier), state);
        _state = state;
        _verifier = verifier;
        return uri;
    }

    /// <summary>S256: the base64url SHA-256 of the verifier, so only this launcher can redeem the code.</summary>
    internal static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Reads `juraarena://auth/callback?code=…&amp;state=…`. Only the state of the login this launcher
    /// started is accepted; error is the Vietnamese text for the account page otherwise.
    /// </summary>
    public bool TryAccept(string authorizationUri, out string code, out string verifier, out string error)
    {
        code = string.Empty;
        verifier = string.Empty;
        if (!Uri.TryCreate(authorizationUri.Trim(), UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(CallbackUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !uri.Host.Equals(CallbackUri.Host, StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals(CallbackUri.AbsolutePath, StringComparison.OrdinalIgnoreCase))
        {
            error = "Steam callback không hợp lệ";
            return false;
        }
        var query = HttpUtility.ParseQueryString(uri.Query);
        if (_state is null || _verifier is null || !string.Equals(query["state"], _state, StringComparison.Ordinal))
        {
            error = "Steam login state không hợp lệ";
            return false;
        }
        if (string.IsNullOrWhiteSpace(query["code"]))
        {
            error = "Không nhận được mã đăng nhập Steam";
            return false;
        }
        code = query["code"]!;
        verifier = _verifier;
        // The code is redeemed once; a replayed callback finds no login waiting.
        _state = null;
        _verifier = null;
        error = string.Empty;
        return true;
    }

    /// <summary>Exchange, then the profile; the session is stored only once both succeeded.</summary>
    public async Task<(LauncherAuthToken Session, LauncherMe Me)> CompleteAsync(string code, string verifier, string deviceId, CancellationToken cancellationToken)
    {
        try
        {
            var token = await _platform.ExchangeCodeAsync(code, verifier, deviceId, cancellationToken).ConfigureAwait(false);
            var me = await _platform.GetMeAsync(cancellationToken).ConfigureAwait(false);
            var session = token with { User = me.User };
            _store.Save(session);
            return (session, me);
        }
        catch
        {
            // A token without a profile is no sign-in; the client must not keep it either.
            _platform.ForgetSession();
            throw;
        }
    }

    /// <summary>The stored session, handed to the platform client; null when none is stored or it expired.</summary>
    public LauncherAuthToken? Restore(string apiBaseUrl)
    {
        var session = _store.Load();
        if (session is not null) _platform.Configure(apiBaseUrl, session.AccessToken);
        return session;
    }

    /// <summary>
    /// Asks the server for the profile of a held session and keeps the stored copy current. A
    /// rejected session is forgotten before the failure is passed on; other failures keep it.
    /// </summary>
    public async Task<(LauncherAuthToken Session, LauncherMe Me)> RefreshAsync(LauncherAuthToken session, CancellationToken cancellationToken)
    {
        try
        {
            var me = await _platform.GetMeAsync(cancellationToken).ConfigureAwait(false);
            session = session with { User = me.User };
            _store.Save(session);
            return (session, me);
        }
        catch (Exception failure) when (Rejected(failure))
        {
            Forget();
            throw;
        }
    }

    /// <summary>
    /// True when the server refused the session (401/403 clear the client's token) rather than
    /// being unreachable.
    /// </summary>
    public bool Rejected(Exception failure) =>
        failure is PlatformClientException { Unauthorized: true } || !_platform.IsAuthenticated;

    /// <summary>Drops the session here without asking the server: it expired or was refused.</summary>
    public void Forget()
    {
        _platform.ForgetSession();
        _store.Clear();
    }

    /// <summary>Tells the server, but the session is gone from this device whatever it answers.</summary>
    public async Task SignOutAsync()
    {
        try
        {
            await _platform.LogoutAsync().ConfigureAwait(false);
        }
        catch
        {
            // LogoutAsync has already dropped the token; an unreachable server changes nothing here.
        }
        finally
        {
            Forget();
        }
    }

    private static string RandomText() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

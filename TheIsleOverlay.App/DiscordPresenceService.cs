/*
 * Publishes a Discord Rich Presence for the overlay through one DiscordRpcClient held by the
 * instance. Start either refreshes the presence on the current client, when the application id is
 * unchanged, or disposes that client and creates a new one. Every access to the client is made
 * under _sync. A failed start leaves no client and no stored id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiscordRPC;

namespace TheIsleOverlay.App;

public sealed class DiscordPresenceService : IDisposable
{
    public const string ActivityText = "Đang chơi VN ARENA - THE ISLE EVRIMA";
    private readonly object _sync = new();
    /// <summary>
    /// Captured once per instance, so the elapsed-time display keeps running across client
    /// restarts.
    /// </summary>
    private readonly DateTime _startedAt = DateTime.UtcNow;
    private DiscordRpcClient? _client;
    private string? _applicationId;

    public void Start(string applicationId, string? largeImageUrl, string? websiteUrl, string? discordUrl)
    {
        // Only ids of 17 to 20 ASCII digits are accepted. Anything else makes Start return without
        // changing the current client.
        if (!IsApplicationId(applicationId)) return;
        lock (_sync)
        {
            // When the id matches, only the presence is resent, and SkipIdenticalPresence lets the
            // client skip an unchanged one.
            if (_client is not null && string.Equals(_applicationId, applicationId, StringComparison.Ordinal)) { _client.SetPresence(CreatePresence(largeImageUrl, websiteUrl, discordUrl, _startedAt)); return; }
            DisposeClient();
            try
            {
                // Held in the field from the start, so DisposeClient also frees a client whose
                // first steps throw.
                var client = _client = new DiscordRpcClient(applicationId) { SkipIdenticalPresence = true };
                client.Initialize();
                client.SetPresence(CreatePresence(largeImageUrl, websiteUrl, discordUrl, _startedAt));
                // The id is stored only after initialization and the first presence both succeed,
                // so a failed start never matches on the next call.
                _applicationId = applicationId;
            }
            catch { DisposeClient(); }
        }
    }

    public static RichPresence CreatePresence(string? largeImageUrl, string? websiteUrl, string? discordUrl, DateTime startedAt)
    {
        // A button is added only for an HTTPS URL, so the array holds zero, one or two buttons.
        var buttons = new List<Button>(2);
        if (IsHttpsUrl(websiteUrl)) buttons.Add(new Button { Label = "Website", Url = websiteUrl });
        if (IsHttpsUrl(discordUrl)) buttons.Add(new Button { Label = "Discord", Url = discordUrl });
        return new RichPresence
        {
            Details = ActivityText,
            State = "Dalrivik Arena Survival Network",
            Timestamps = new Timestamps(startedAt),
            Assets = new Assets
            {
                LargeImageKey = IsHttpsUrl(largeImageUrl) ? largeImageUrl : null,
                LargeImageText = "VN ARENA",
            },
            Buttons = buttons.ToArray(),
        };
    }

    private static bool IsApplicationId(string? value) => value is { Length: >= 17 and <= 20 } && value.All(char.IsAsciiDigit);
    private static bool IsHttpsUrl(string? value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The presence is cleared before the client is disposed. Each step swallows its own exception,
    /// so the fields are always reset.
    /// </summary>
    private void DisposeClient() { try { _client?.ClearPresence(); } catch { } try { _client?.Dispose(); } catch { } _client = null; _applicationId = null; }
    public void Dispose() { lock (_sync) DisposeClient(); }
}

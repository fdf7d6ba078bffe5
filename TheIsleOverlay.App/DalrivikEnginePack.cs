using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace TheIsleOverlay.App;

/// <summary>
/// Keeps the mod engine pack beside the program current. The API server describes its pack at
/// GET api/v1/launcher/mod-engine as {"url", "sha256"} (url absolute or relative to the API base;
/// other fields such as a version are not read). A pack whose SHA-256 differs from the local one
/// is downloaded and swapped in whole.
/// </summary>
internal static class DalrivikEnginePack
{
    private const string OfferPath = "api/v1/launcher/mod-engine";

    // The timeout covers the whole pack download (a Node runtime is tens of megabytes).
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    // The pack is asked for at the API server the settings point at.
    internal static Task EnsureLatestAsync(CancellationToken cancellationToken) =>
        EnsureLatestAsync(new MonsterSettingsStore().Load().ApiBaseUrl, cancellationToken);

    internal static async Task EnsureLatestAsync(string apiBaseUrl, CancellationToken cancellationToken)
    {
        var baseUri = PlatformClient.ApiBaseUri(apiBaseUrl);
        var offerUri = new Uri(baseUri, OfferPath);
        using var response = await Http.GetAsync(offerUri, cancellationToken).ConfigureAwait(false);
        // A server that offers no pack keeps whatever pack is installed.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NoContent) return;
        response.EnsureSuccessStatusCode();
        var offer = await response.Content.ReadFromJsonAsync<PackOffer>(cancellationToken).ConfigureAwait(false);
        if (offer is null || string.IsNullOrWhiteSpace(offer.Url) || string.IsNullOrWhiteSpace(offer.Sha256)) return;

        var target = Path.Combine(DalrivikModEngine.ProgramDirectory, DalrivikModEngine.PackFileName);
        if (File.Exists(target) && await HashAsync(target, cancellationToken).ConfigureAwait(false)
            == offer.Sha256.Trim().ToLowerInvariant()) return;

        // Downloading beside the target keeps the final move on one volume, so the swap is a
        // rename and the engine never sees a half-written pack.
        var partial = target + ".download";
        try
        {
            using (var download = await Http.GetAsync(new Uri(baseUri, offer.Url), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                download.EnsureSuccessStatusCode();
                await using var source = await download.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using var file = File.Create(partial);
                await source.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            }
            if (await HashAsync(partial, cancellationToken).ConfigureAwait(false) != offer.Sha256.Trim().ToLowerInvariant())
                throw new InvalidDataException("The downloaded mod engine pack does not match its SHA-256.");
            File.Move(partial, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
    }

    private sealed record PackOffer(string? Url, string? Sha256);
}

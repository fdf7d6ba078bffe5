/*
 * Chooses the map image resource: none until selection completes, the JPEG for "en", otherwise the
 * "vi" PNG.
 */
namespace TheIsleOverlay.App;

internal static class LocalizedMapAsset
{
    public const int PixelWidth = 3900;
    public const int PixelHeight = 3908;

    public static string? ResourceName(string? language, bool selectionCompleted) =>
        !selectionCompleted
            ? null
            : string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
                ? "GatewayMap.en.jpg"
                : "GatewayMap.vi.png";
}

/*
 * Reads a JSON telemetry document into records. LauncherWorld.Parse reads the "world" object and
 * LauncherBoss.Parse reads the "boss" object, both through JsonNumbers, which accepts numbers or
 * numeric strings and treats blank text as absent. Bad or missing fields fall back to defaults
 * instead of failing. World parsing returns null only when the root or "world" is not an object;
 * boss parsing also returns null when x or y is missing or not finite. LoadedModuleEvidence maps
 * its properties to lowercase JSON names.
 */
using System.Globalization;
using System.Text.Json;

namespace TheIsleOverlay.App;

public sealed record LauncherWorld(bool NightDark, double Darkness, double? GameTime)
{
    internal const double MaximumDarkness = 0.95;

    internal static LauncherWorld? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("world", out var world) ||
            world.ValueKind != JsonValueKind.Object)
            return null;

        // Only a JSON literal true counts, so a string such as "true" reads as false.
        var nightDark =
            world.TryGetProperty("nightDark", out var nightDarkProperty) &&
            nightDarkProperty.ValueKind == JsonValueKind.True;
        var darkness = JsonNumbers.Number(world, "darkness") ?? 0;
        // Numeric strings like "NaN" or "Infinity" parse successfully, so non-finite values are
        // reset to 0 here.
        if (!double.IsFinite(darkness))
            darkness = 0;
        // For example, 1.3 becomes 0.95 and -0.2 becomes 0.
        darkness = Math.Clamp(darkness, 0, MaximumDarkness);
        var gameTime = JsonNumbers.Number(world, "gameTime");
        // NightDark needs both the flag and some darkness, so nightDark true with darkness 0 gives
        // false.
        return new LauncherWorld(
            nightDark && darkness > 0,
            darkness,
            gameTime is { } value && double.IsFinite(value) ? value : null);
    }
}

public sealed record LauncherBoss(
    string SteamId,
    string Name,
    string Species,
    double? Growth,
    double? Health,
    double? MaxHealth,
    double? HealthPercent,
    double X,
    double Y,
    double Z,
    DateTimeOffset ObservedAt,
    bool IsSelf)
{
    internal static LauncherBoss? Parse(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("boss", out var boss) ||
            boss.ValueKind != JsonValueKind.Object)
            return null;

        var x = JsonNumbers.Number(boss, "x");
        var y = JsonNumbers.Number(boss, "y");
        // Position is the only required data: no usable x/y means no boss at all.
        if (x is not { } bossX || y is not { } bossY ||
            !double.IsFinite(bossX) || !double.IsFinite(bossY))
            return null;

        var species = JsonNumbers.Text(boss, "species") ?? "Dinosaur";
        var health = JsonNumbers.Number(boss, "health");
        var maximumHealth = JsonNumbers.Number(boss, "maxHealth");
        var healthPercent = JsonNumbers.Number(boss, "healthPercent");
        // A missing or non-finite percent is derived from health and maxHealth, for example 30 of
        // 120 gives 25; a maximum of 0 or less leaves it null.
        if (healthPercent is not { } percent || !double.IsFinite(percent))
            healthPercent = health is { } current &&
                maximumHealth is { } maximum &&
                maximum > 0
                    ? current / maximum * 100
                    : null;
        // A reported or derived value of 130 becomes 100.
        if (healthPercent is { } normalized)
            healthPercent = Math.Clamp(normalized, 0, 100);
        // Missing or unparseable timestamps become MinValue, and timestamps without an offset are
        // read as UTC.
        var observedAt = DateTimeOffset.TryParse(JsonNumbers.Text(boss,
                "observedAt"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var parsedObservedAt)
            ? parsedObservedAt
            : DateTimeOffset.MinValue;
        // z defaults to 0, while growth and the health fields stay null when absent.
        return new LauncherBoss(
            JsonNumbers.Text(boss, "steamId") ?? string.Empty,
            JsonNumbers.Text(boss, "name") ?? string.Empty,
            species,
            JsonNumbers.Number(boss, "growth"),
            health,
            maximumHealth,
            healthPercent,
            bossX,
            bossY,
            JsonNumbers.Number(boss, "z") ?? 0,
            observedAt,
            boss.TryGetProperty("isSelf", out var isSelf) &&
            isSelf.ValueKind == JsonValueKind.True);
    }

    /// <summary>
    /// Trims a case-insensitive "BP_" prefix and "_C" suffix, so "BP_Carno_C" gives "Carno"; an
    /// empty result falls back to "Dinosaur".
    /// </summary>
    internal string ShortSpecies
    {
        get
        {
            var value = Species ?? string.Empty;
            if (value.StartsWith("BP_", StringComparison.OrdinalIgnoreCase))
                value = value[3..];
            if (value.EndsWith("_C", StringComparison.OrdinalIgnoreCase))
                value = value[..^2];
            return string.IsNullOrWhiteSpace(value) ? "Dinosaur" : value;
        }
    }
}

public sealed record LoadedModuleEvidence(
    [property: System.Text.Json.Serialization.JsonPropertyName("name")]
    string Name,
    [property: System.Text.Json.Serialization.JsonPropertyName("path")]
    string Path,
    [property: System.Text.Json.Serialization.JsonPropertyName("sha256")]
    string Sha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")]
    string Signature,
    [property: System.Text.Json.Serialization.JsonPropertyName("signer")]
    string Signer,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetProcess")]
    string TargetProcess,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetPid")]
    int TargetPid,
    [property: System.Text.Json.Serialization.JsonPropertyName("targetStartedAt")]
    string TargetStartedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("observedAt")]
    string ObservedAt);

internal static class JsonNumbers
{
    /// <summary>
    /// JSON numbers are read directly. Strings are parsed with invariant culture, so "1.5" and
    /// "1e3" work but "1,5" gives null, as do all other value kinds.
    /// </summary>
    internal static double? Number(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value))
            return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        return value.ValueKind == JsonValueKind.String &&
               double.TryParse(value.GetString(), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out number)
            ? number : null;
    }

    /// <summary>
    /// Only string values count, and empty or whitespace strings give null so that callers'
    /// fallbacks apply.
    /// </summary>
    internal static string? Text(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty(name, out var value))
            return null;
        var result = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }
}

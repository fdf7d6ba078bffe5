using System.Windows;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

internal static class MapLayerPolicy
{
    internal const string SettingAll = "all";
    internal const string SettingNone = "none";

    private static readonly (string Key, MapLayers Flag)[] Keys =
    {
        ("friends", MapLayers.Friends),
        ("sanctuary", MapLayers.Sanctuary),
        ("migration", MapLayers.Migration),
        ("patrol", MapLayers.Patrol),
        ("names", MapLayers.Names),
    };

    /// <summary>Parses the persisted layer setting: an empty setting or an "all" token means
    /// every layer; other tokens add their layer and unknown tokens are ignored.</summary>
    internal static MapLayers Parse(string? setting)
    {
        // An empty setting means every layer. An "all" token anywhere returns All at once, even
        // after other tokens.
        if (string.IsNullOrWhiteSpace(setting)) return MapLayers.All;
        var layers = MapLayers.None;
        foreach (var token in setting.Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var key = token.Trim().ToLowerInvariant();
            if (key == SettingAll) return MapLayers.All;
            foreach (var (name, flag) in Keys)
                if (name == key) layers |= flag;
        }
        return layers;
    }

    internal static string Serialize(MapLayers layers)
    {
        // Bits outside All are dropped so they cannot make a known set fail to match "all" or
        // "none".
        layers &= MapLayers.All;
        if (layers == MapLayers.All) return SettingAll;
        // "none" is written explicitly because an empty string would parse back as All.
        if (layers == MapLayers.None) return SettingNone;
        return string.Join(",", Keys.Where(k => layers.HasFlag(k.Flag)).Select(k => k.Key));
    }

    internal static MapLayers LayerOfKind(string kind) => kind switch
    {
        "sanctuary" => MapLayers.Sanctuary,
        "migration" or "mass_migration" => MapLayers.Migration,
        "patrol" => MapLayers.Patrol,
        _ => MapLayers.None,
    };

    // A spot belongs to every layer it participates in; a kind-less spot belongs
    // to all three zone layers.
    internal const MapLayers ZoneLayers = MapLayers.Sanctuary | MapLayers.Migration | MapLayers.Patrol;

    internal static bool ZoneVisible(LauncherMapZone zone, MapLayers layers)
    {
        // A union spot is shown while ANY participating layer is on.
        var flag = MapLayers.None;
        foreach (var kind in MapZonePolicy.AllKinds(zone)) flag |= LayerOfKind(kind);
        // Kinds with no layer contribute nothing, so a zone made only of salt or unknown kinds is
        // treated as kind-less and shown when any zone layer is on.
        return flag == MapLayers.None ? (layers & ZoneLayers) != 0 : (layers & flag) != 0;
    }

    /// <summary>Counter-scale applied to map glyphs and people icons. It grows gently with
    /// zoom but far less than the zoom itself, so marks shrink relative to the map they
    /// annotate while staying readable.</summary>
    internal static double LabelScale(double zoom)
    {
        // Example: zoom 4 gives 1.2/4 = 0.3; zoom 1 gives 0.9. The numerator is capped at 1.4 from
        // zoom 6 on.
        var amplification = double.IsFinite(zoom) ? Math.Max(1, zoom) : 1;
        return Math.Clamp(0.9 + 0.1 * (amplification - 1), 0.9, 1.4) / amplification;
    }

    /// <summary>English when the toggle asks for it and it is present, Vietnamese otherwise.</summary>
    internal static string LabelText(LauncherMapLabel label, bool english) =>
        english && !string.IsNullOrWhiteSpace(label.NameEn) ? label.NameEn : label.NameVi;
}

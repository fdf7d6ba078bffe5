using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// What the overlay map draws: the pan and zoom, the player arrow, the route, teammates, pings,
/// the boss, crowd heat, Prime zones and labels, and the layer chips' state.
/// </summary>
public partial class MainWindow
{
    private const string WaypointColor = "#F1C66D";
    private const string TeammateColor = "#4FC3F7";

    private readonly BitmapCache _mapRasterCache = new() { SnapsToDevicePixels = true };
    // One counter-scale shared by every glyph and caption inside the zoomed map content.
    private readonly ScaleTransform _glyphScale = new(1, 1);
    private readonly List<MapPoint> _waypoints = new();
    private readonly List<UIElement> _waypointMarkers = new();
    private LauncherMapRegions? _mapRegions;

    /// <summary>The viewport inside the map border, in the pan's screen pixels.</summary>
    private (double Width, double Height) MapViewportSize()
    {
        var border = MapViewport.BorderThickness;
        return (Math.Max(1, MapShell.Width - border.Left - border.Right), Math.Max(1, MapShell.Height - border.Top - border.Bottom));
    }

    private double MapViewScale()
    {
        var (width, height) = MapViewportSize();
        return OverlayMapGeometry.ViewScale(_largeMap ? _largeMapZoom : _miniMapZoom, width, height);
    }

    /// <summary>
    /// Applies the zoom and pan: the minimap keeps the player in its middle, the large map keeps
    /// the player's own pan. Then the player arrow (outside the transform) and the route.
    /// </summary>
    private void UpdateMapView()
    {
        var (width, height) = MapViewportSize();
        var scale = MapViewScale();
        MapPoint? own = OwnPosition is { } position ? GatewayMapProjection.Project(position.Location) : null;
        var pan = _largeMap ? _largeMapPan : OverlayMapGeometry.CenterPan(own ?? new MapPoint(.5, .5), scale, width, height);
        MapScale.ScaleX = MapScale.ScaleY = scale;
        MapPan.X = pan.X;
        MapPan.Y = pan.Y;
        _glyphScale.ScaleX = _glyphScale.ScaleY = MapLayerPolicy.LabelScale(scale);
        _mapRasterCache.RenderAtScale = MapRasterCachePolicy.RenderAtScale(scale, MapContent.Width, MapContent.Height);
        if (own is { } point)
        {
            PlayerMarker.Visibility = Visibility.Visible;
            var surface = OverlayMapGeometry.ToSurface(point);
            Canvas.SetLeft(PlayerMarker, surface.X * scale + pan.X - PlayerMarker.Width / 2);
            Canvas.SetTop(PlayerMarker, surface.Y * scale + pan.Y - PlayerMarker.Height / 2);
            // An unknown heading leaves the arrow as it last pointed.
            if (OwnPosition!.HeadingDegrees is { } heading && double.IsFinite(heading)) HeadingTransform.Angle = heading;
        }
        else
        {
            PlayerMarker.Visibility = Visibility.Collapsed;
        }
        DrawRoute(own);
    }

    /// <summary>The dashed line from the player through the waypoints in the order they were set.</summary>
    private void DrawRoute(MapPoint? own)
    {
        var points = new PointCollection();
        if (own is { } start) points.Add(OverlayMapGeometry.ToSurface(start));
        foreach (var waypoint in _waypoints) points.Add(OverlayMapGeometry.ToSurface(waypoint));
        RoutePath.Points = points;
        // The route lives in map units, so its width is counter-scaled like the glyphs.
        RoutePath.StrokeThickness = 3 * _glyphScale.ScaleX;
        RoutePath.Visibility = _waypoints.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DrawWaypoints()
    {
        foreach (var marker in _waypointMarkers) MapCanvas.Children.Remove(marker);
        _waypointMarkers.Clear();
        foreach (var waypoint in _waypoints)
        {
            var marker = Glyph(new Ellipse { Fill = DalrivikUi.Brush(WaypointColor), Stroke = DalrivikUi.Brush("#18201E"), StrokeThickness = 1.5, IsHitTestVisible = false }, OverlayMapGeometry.ToSurface(waypoint), 10, 10);
            Panel.SetZIndex(marker, 11);
            _waypointMarkers.Add(marker);
            MapCanvas.Children.Add(marker);
        }
    }

    /// <summary>Teammates (minimap: ShowTeammatesOnMinimap; large map: the Friends layer) and live pings.</summary>
    private void DrawTeam()
    {
        TeamPingCanvas.Children.Clear();
        if (Backend.Team is not { } team) return;
        var showTeammates = _largeMap ? (_mapLayers & MapLayers.Friends) != 0 : _settings.ShowTeammatesOnMinimap;
        if (showTeammates)
        {
            var nowTimestamp = Stopwatch.GetTimestamp();
            foreach (var member in team.Members ?? [])
            {
                if (member.IsSelf || !MapPositionPolicy.IsFresh(member, nowTimestamp)) continue;
                var at = OverlayMapGeometry.ToSurface(GatewayMapProjection.Project(new WorldLocation { X = member.X!.Value, Y = member.Y!.Value, Z = member.Z }));
                TeamPingCanvas.Children.Add(Glyph(new Ellipse { Fill = DalrivikUi.Brush(TeammateColor), Stroke = DalrivikUi.Brush("#18201E"), StrokeThickness = 1.5 }, at, 9, 9));
                TeamPingCanvas.Children.Add(Caption(member.Name, new Point(at.X, at.Y + 10), "#F4F8F3"));
            }
        }
        var now = DateTimeOffset.UtcNow;
        foreach (var ping in team.Pings ?? [])
        {
            if (ping.ExpiresAt <= now) continue;
            var at = OverlayMapGeometry.ToSurface(GatewayMapProjection.Project(new WorldLocation { X = ping.X, Y = ping.Y, Z = ping.Z }));
            TeamPingCanvas.Children.Add(Glyph(new Ellipse { Stroke = DalrivikUi.Brush(WaypointColor), StrokeThickness = 2.5, Fill = DalrivikUi.Brush("#40F1C66D") }, at, 16, 16));
        }
    }

    private void DrawBoss()
    {
        BossCanvas.Children.Clear();
        // When the player is the boss, the player arrow already marks it.
        if (!_settings.ShowBoss || Received(Backend.Boss, Backend.BossReceivedTimestamp) is not { IsSelf: false } boss)
        {
            BossCanvas.Visibility = Visibility.Collapsed;
            return;
        }
        var at = OverlayMapGeometry.ToSurface(GatewayMapProjection.Project(new WorldLocation { X = boss.X, Y = boss.Y, Z = boss.Z }));
        BossCanvas.Children.Add(Glyph(new Ellipse { Fill = DalrivikUi.Brush(BossBarWindow.BossRed), Stroke = DalrivikUi.Brush("#18201E"), StrokeThickness = 1.5 }, at, 12, 12));
        BossCanvas.Children.Add(Caption(boss.ShortSpecies, new Point(at.X, at.Y + 12), BossBarWindow.BossRed));
        BossCanvas.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Crowd heat (large map, fresh snapshot only), the Prime zones the layers and toggles allow,
    /// and the captions: zone names with their zones, region names with the Names layer.
    /// </summary>
    private void DrawRegions()
    {
        MapHeatCanvas.Children.Clear();
        MapZoneCanvas.Children.Clear();
        MapLabelCanvas.Children.Clear();
        var regions = _mapRegions;
        if (regions is null) return;
        if (MapHeatPolicy.ShouldRender(_largeMap, regions, DateTimeOffset.UtcNow))
        {
            foreach (var region in regions.Regions)
            {
                var disc = MapHeatPolicy.ProjectDisc(region, OverlayMapGeometry.Surface, OverlayMapGeometry.Surface);
                if (disc.IsEmpty) continue;
                var heat = new Ellipse
                {
                    Width = disc.Width,
                    Height = disc.Height,
                    Fill = new RadialGradientBrush(DalrivikUi.Brush("#C8E53935").Color, DalrivikUi.Brush("#10E53935").Color),
                    Opacity = MapHeatPolicy.Opacity(region),
                };
                Canvas.SetLeft(heat, disc.X);
                Canvas.SetTop(heat, disc.Y);
                MapHeatCanvas.Children.Add(heat);
            }
        }
        var scale = MapViewScale();
        var english = LauncherLocalization.IsEnglish;
        if (_largeMap ? _primeZonesShown : _settings.ShowZonesOnMinimap)
        {
            foreach (var zone in regions.Zones)
            {
                if (!MapZonePolicy.IsPrimeZone(zone) || !MapLayerPolicy.ZoneVisible(zone, _mapLayers)) continue;
                // A spot in several kinds takes the colour of the first one in legend order.
                var color = MapZonePolicy.Color(MapZonePolicy.KindOrder.FirstOrDefault(kind => MapZonePolicy.BelongsToLayer(zone, kind)) ?? zone.Kind);
                var fill = DalrivikUi.Brush("#40" + color[1..]);
                var polygon = MapZonePolicy.ScreenPolygon(zone, OverlayMapGeometry.Surface, OverlayMapGeometry.Surface);
                var centre = MapZonePolicy.Project(zone);
                if (polygon is not null)
                {
                    MapZoneCanvas.Children.Add(new Polygon { Points = new PointCollection(polygon), Fill = fill, Stroke = DalrivikUi.Brush(color), StrokeThickness = 1.5 * _glyphScale.ScaleX });
                }
                else if (centre is { } point)
                {
                    var radius = MapZonePolicy.RadiusPixels(zone, OverlayMapGeometry.Surface);
                    var ring = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = fill, Stroke = DalrivikUi.Brush(color), StrokeThickness = 1.5 * _glyphScale.ScaleX };
                    var at = OverlayMapGeometry.ToSurface(point);
                    Canvas.SetLeft(ring, at.X - radius);
                    Canvas.SetTop(ring, at.Y - radius);
                    MapZoneCanvas.Children.Add(ring);
                }
                if (centre is { } labelAt) MapLabelCanvas.Children.Add(Caption(MapZonePolicy.Label(zone, scale, english), OverlayMapGeometry.ToSurface(labelAt), color));
            }
        }
        if ((_mapLayers & MapLayers.Names) != 0)
        {
            foreach (var label in regions.RegionLabels)
                MapLabelCanvas.Children.Add(Caption(MapLayerPolicy.LabelText(label, english), OverlayMapGeometry.ToSurface(new MapPoint(label.X, label.Y)), "#F4F8F3"));
        }
        MapHeatCanvas.Visibility = MapHeatCanvas.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MapZoneCanvas.Visibility = MapZoneCanvas.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MapLabelCanvas.Visibility = MapLabelCanvas.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>An active chip is filled with the accent, an inactive one is light and dimmed.</summary>
    private void ShowLayerChips()
    {
        foreach (var (layer, chip) in MapLayerChips)
        {
            var on = (_mapLayers & layer) == layer;
            chip.Background = DalrivikUi.Brush(on ? "#126645" : "#FFFFFF");
            chip.BorderBrush = DalrivikUi.Brush(on ? "#67D6A2" : "#D5E0D6");
            chip.Foreground = DalrivikUi.Brush(on ? "#FFFFFF" : "#1C3028");
            chip.Opacity = on ? 1 : 0.7;
        }
    }

    /// <summary>A fixed-size mark centred on a map point, counter-scaled about its centre.</summary>
    private FrameworkElement Glyph(FrameworkElement element, Point at, double width, double height)
    {
        element.Width = width;
        element.Height = height;
        element.RenderTransformOrigin = new Point(.5, .5);
        element.RenderTransform = _glyphScale;
        Canvas.SetLeft(element, at.X - width / 2);
        Canvas.SetTop(element, at.Y - height / 2);
        return element;
    }

    private FrameworkElement Caption(string text, Point at, string color) =>
        Glyph(new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = DalrivikUi.Brush(color),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        }, at, 160, 14);
}

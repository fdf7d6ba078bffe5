using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// The large tactical map: the map hotkey grows the overlay over the monitor and makes it take
/// input (LargeMapInputPolicy, CursorVisibilityLease); wheel zooms, left-drag pans, right-click
/// adds or removes a waypoint, middle-click pings, M or Esc closes; plus the toolbar.
/// </summary>
public partial class MainWindow
{
    // The game process whose focus the large map competes with (the one Program captures).
    private const string GameProcessName = "TheIsleClient-Win64-Shipping";
    // How close, in screen pixels, a right click must be to a waypoint to remove it.
    private const double WaypointHitPixels = 12;

    private readonly DispatcherTimer _largeMapInputTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly CursorVisibilityLease _cursorLease = new(show => OverlayMapNative.ShowCursor(show));
    private bool _largeMap;
    private double _largeMapZoom = 1;
    private Vector _largeMapPan;
    private Rect _miniMapBounds;
    private long _largeMapOpenedAt;
    private int _activationAttempts;
    private bool _largeMapWasInteractive;
    private bool _primeZonesShown = true;
    private Point? _panDragStart;
    private Vector _panAtDragStart;

    private static string LargeMapHelpText() =>
        LauncherLocalization.Text("Wheel: Zoom  •  Giữ chuột trái: Kéo map  •  Chuột phải: Thêm/Xóa điểm  •  Chuột giữa: Ping  •  M/Esc: Đóng");

    /// <summary>The builder puts the toolbar, layer chips and status all at the top centre; they are stacked here.</summary>
    private void ArrangeLargeMapPanels()
    {
        LargeMapHelp.Margin = new Thickness(16, 16, 16, 0);
        MapLayerBar.Margin = new Thickness(16, 76, 16, 0);
        LargeMapStatus.Margin = new Thickness(16, 124, 16, 0);
        _largeMapInputTimer.Tick += LargeMapInput_Tick;
    }

    private void ToggleLargeMap()
    {
        if (_mapEditing) return;
        if (_largeMap) CloseLargeMap();
        else OpenLargeMap();
    }

    private void OpenLargeMap()
    {
        _miniMapBounds = new Rect(Left, Top, Width, Height);
        var monitor = PrimeHudPlacementPolicy.MonitorFor(_miniMapBounds, OverlayPlacementPolicy.Monitors());
        _largeMap = true;
        Left = monitor.Left;
        Top = monitor.Top;
        Width = monitor.Width;
        Height = monitor.Height;
        MapShell.Width = monitor.Width;
        MapShell.Height = monitor.Height;
        LargeMapBackdrop.Visibility = LargeMapHelp.Visibility = LargeMapStatus.Visibility = MapLayerBar.Visibility = Visibility.Visible;
        MapLegend.Visibility = _primeZonesShown ? Visibility.Visible : Visibility.Collapsed;
        CoordinatePanel.Visibility = Visibility.Collapsed;
        ApplyMapShape();
        ShowMiniMapChrome();
        CenterLargeMapOn(OwnPosition is { } own ? GatewayMapProjection.Project(own.Location) : new MapPoint(.5, .5));
        DrawRegions();
        DrawTeam();
        var handle = new WindowInteropHelper(this).Handle;
        OverlayMapNative.SetClickThrough(handle, false);
        Activate();
        OverlayMapNative.SetForegroundWindow(handle);
        _largeMapOpenedAt = Stopwatch.GetTimestamp();
        _activationAttempts = 0;
        _largeMapWasInteractive = false;
        _largeMapInputTimer.Start();
    }

    private void CloseLargeMap()
    {
        if (!_largeMap) return;
        _largeMapInputTimer.Stop();
        _cursorLease.Restore();
        _panDragStart = null;
        MapCanvas.ReleaseMouseCapture();
        _largeMap = false;
        LargeMapBackdrop.Visibility = LargeMapHelp.Visibility = LargeMapStatus.Visibility = MapLayerBar.Visibility = Visibility.Collapsed;
        MapLegend.Visibility = CoordinatePanel.Visibility = Visibility.Collapsed;
        ApplyMiniMapBounds(_miniMapBounds);
        DrawRegions();
        DrawTeam();
        OverlayMapNative.SetClickThrough(new WindowInteropHelper(this).Handle, !_mapEditing);
        // Re-read first: the launcher saves its own settings to the same file.
        _settings = _settingsStore.Load() with { LargeMapZoom = _largeMapZoom };
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Keeps the open large map usable while the game fights for focus: take the foreground back
    /// a few times right after opening, then close once the player clicks back into the game.
    /// </summary>
    private void LargeMapInput_Tick(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        var foreground = OverlayMapNative.GetForegroundWindow();
        var action = LargeMapInputPolicy.Decide(
            _largeMap,
            foreground == handle,
            OverlayMapNative.IsProcessWindow(foreground, GameProcessName),
            _largeMapWasInteractive,
            Stopwatch.GetElapsedTime(_largeMapOpenedAt),
            _activationAttempts);
        switch (action)
        {
            case LargeMapInputAction.Interactive:
                _largeMapWasInteractive = true;
                if (LargeMapInputPolicy.NeedsInteractiveStyleRepair(OverlayMapNative.GetWindowLong(handle, OverlayMapNative.GwlExStyle)))
                    OverlayMapNative.SetClickThrough(handle, false);
                _cursorLease.EnsureVisible();
                OverlayMapNative.ReleaseCursorConfinement();
                break;
            case LargeMapInputAction.RetryActivation:
                _activationAttempts++;
                Activate();
                OverlayMapNative.SetForegroundWindow(handle);
                break;
            case LargeMapInputAction.Close:
                CloseLargeMap();
                break;
        }
    }

    private void LargeMap_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!_largeMap) return;
        // M typed into the coordinate boxes is text, not a close.
        if (e.Key == Key.Escape || (e.Key == Key.M && e.OriginalSource is not TextBox))
        {
            CloseLargeMap();
            e.Handled = true;
        }
    }

    private void CenterLargeMapOn(MapPoint point)
    {
        var (width, height) = MapViewportSize();
        _largeMapPan = OverlayMapGeometry.CenterPan(point, OverlayMapGeometry.ViewScale(_largeMapZoom, width, height), width, height);
        UpdateMapView();
    }

    /// <summary>Zooms about a point of the viewport (the cursor, or the middle for the buttons).</summary>
    private void ZoomLargeMap(double zoom, Point anchor)
    {
        _largeMapPan = new Vector(
            MapZoomPolicy.AnchoredPan(_largeMapPan.X, anchor.X, _largeMapZoom, zoom),
            MapZoomPolicy.AnchoredPan(_largeMapPan.Y, anchor.Y, _largeMapZoom, zoom));
        _largeMapZoom = zoom;
        DrawRegions();
        UpdateMapView();
    }

    /// <summary>Zoom In / Zoom Out (ids 28/29): the large map when it is open, else the minimap.</summary>
    private void StepMapZoom(int delta)
    {
        if (_largeMap)
        {
            var (width, height) = MapViewportSize();
            ZoomLargeMap(MapZoomPolicy.WheelZoom(_largeMapZoom, delta, true), new Point(width / 2, height / 2));
            return;
        }
        _miniMapZoom = MapZoomPolicy.WheelZoom(_miniMapZoom, delta, false);
        DrawRegions();
        UpdateMapView();
    }

    private void MapZoomIn_Click(object sender, RoutedEventArgs e) => StepMapZoom(120);

    private void MapZoomOut_Click(object sender, RoutedEventArgs e) => StepMapZoom(-120);

    private void MapCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!_largeMap) return;
        // PlayerOverlay fills the viewport untransformed, so its coordinates are the pan's.
        ZoomLargeMap(MapZoomPolicy.WheelZoom(_largeMapZoom, e.Delta, true), e.GetPosition(PlayerOverlay));
        e.Handled = true;
    }

    private void MapCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_largeMap) return;
        switch (e.ChangedButton)
        {
            case MouseButton.Left:
                _panDragStart = e.GetPosition(PlayerOverlay);
                _panAtDragStart = _largeMapPan;
                MapCanvas.CaptureMouse();
                break;
            case MouseButton.Right:
                var (width, height) = MapViewportSize();
                var hitRadius = WaypointHitPixels / OverlayMapGeometry.ViewScale(_largeMapZoom, width, height) / OverlayMapGeometry.Surface;
                OverlayMapGeometry.ToggleWaypoint(_waypoints, OverlayMapGeometry.FromSurface(e.GetPosition(MapContent)), hitRadius);
                DrawWaypoints();
                UpdateMapView();
                break;
            case MouseButton.Middle:
                SendMapPing(OverlayMapGeometry.FromSurface(e.GetPosition(MapContent)));
                break;
        }
        e.Handled = true;
    }

    private void MapCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_panDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        _largeMapPan = _panAtDragStart + (e.GetPosition(PlayerOverlay) - start);
        UpdateMapView();
    }

    private void MapCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || _panDragStart is null) return;
        _panDragStart = null;
        MapCanvas.ReleaseMouseCapture();
    }

    private void SendMapPing(MapPoint point)
    {
        try
        {
            // Pings live in the team state; a ping without a team has nobody to reach.
            _ = Backend.SendPingAsync(OverlayMapGeometry.ToWorld(point));
            DrawTeam();
        }
        catch (InvalidOperationException)
        {
            LargeMapStatusText.Text = DalrivikUi.String("Hãy vào team để gửi ping", "Join a team to send pings");
        }
    }

    private void MarkCoordinates_Click(object sender, RoutedEventArgs e)
    {
        if (!OverlayMapGeometry.TryParseDestination(DestinationXInput.Text, DestinationYInput.Text, out var destination))
        {
            LargeMapStatusText.Text = DalrivikUi.String("Tọa độ không hợp lệ", "Invalid coordinates");
            return;
        }
        _waypoints.Add(destination);
        DrawWaypoints();
        CenterLargeMapOn(destination);
    }

    private void MapCoordinates_Click(object sender, RoutedEventArgs e)
    {
        var show = CoordinatePanel.Visibility != Visibility.Visible;
        CoordinatePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) DestinationXInput.Focus();
    }

    private void ClearWaypoints_Click(object sender, RoutedEventArgs e)
    {
        _waypoints.Clear();
        DrawWaypoints();
        UpdateMapView();
    }

    private void MyLocation_Click(object sender, RoutedEventArgs e)
    {
        if (OwnPosition is { } own) CenterLargeMapOn(GatewayMapProjection.Project(own.Location));
    }

    private void CloseMap_Click(object sender, RoutedEventArgs e) => CloseLargeMap();

    private void PrimeZones_Click(object sender, RoutedEventArgs e)
    {
        _primeZonesShown = !_primeZonesShown;
        MapLegend.Visibility = _largeMap && _primeZonesShown ? Visibility.Visible : Visibility.Collapsed;
        DrawRegions();
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

/// <summary>
/// The in-game overlay (the `--overlay` role): the minimap and the large map. DalrivikOverlayView
/// builds the tree and connects every element under the ids in Connect, as a compiled XAML file
/// would; LauncherTheme then styles it.
/// </summary>
public partial class MainWindow : Window, IComponentConnector
{
    internal Grid OverlayRoot = null!;
    internal Grid MapOverlayLayer = null!;
    internal Border LargeMapBackdrop = null!;
    internal Grid MapShell = null!;
    internal Border MapViewport = null!;
    internal RectangleGeometry MapClip = null!;
    internal Grid MapContent = null!;
    internal ScaleTransform MapScale = null!;
    internal TranslateTransform MapPan = null!;
    internal Image MapImage = null!;
    internal Canvas MapCanvas = null!;
    internal Polyline RoutePath = null!;
    internal Canvas TeamPingCanvas = null!;
    internal Canvas PlayerOverlay = null!;
    internal Grid PlayerMarker = null!;
    internal RotateTransform HeadingTransform = null!;
    internal Thumb MoveGrip = null!;
    internal Thumb ResizeGrip = null!;
    internal Border LargeMapStatus = null!;
    internal TextBlock LargeMapStatusText = null!;
    internal Border LargeMapHelp = null!;
    internal Border CoordinatePanel = null!;
    internal TextBox DestinationXInput = null!;
    internal TextBox DestinationYInput = null!;
    internal Border EditPanel = null!;
    internal Border EditHint = null!;
    internal TextBlock EditHintText = null!;
    // Assigned by the builder directly, not through Connect.
    internal Canvas MapHeatCanvas = null!;
    internal Canvas MapZoneCanvas = null!;
    internal Canvas MapLabelCanvas = null!;
    internal Canvas BossCanvas = null!;
    internal StackPanel MiniMapZoomTools = null!;
    internal Border MapLegend = null!;
    internal Border MapLayerBar = null!;
    internal readonly Dictionary<MapLayers, Button> MapLayerChips = new();

    private readonly ILocalMovementSource _movementSource;
    private readonly MonsterSettingsStore _settingsStore;
    private readonly bool _ownsMovementSource;
    private MonsterSettings _settings;
    private MapLayers _mapLayers;
    private bool _contentLoaded;

    /// <param name="movementSource">The own creature's movement read from the game client.</param>
    /// <param name="settingsStore">Null for the user's settings file, which the launcher shares.</param>
    /// <param name="ownsMovementSource">True when closing the overlay should dispose the source.</param>
    internal MainWindow(ILocalMovementSource movementSource, MonsterSettingsStore? settingsStore, bool ownsMovementSource)
    {
        _movementSource = movementSource;
        _settingsStore = settingsStore ?? new MonsterSettingsStore();
        _ownsMovementSource = ownsMovementSource;
        _settings = _settingsStore.Load();
        _mapLayers = MapLayerPolicy.Parse(_settings.MapLayers);
        // The builder picks each label's language as it creates it, so the launcher's choice goes first.
        LauncherLocalization.SetLanguage(_settings.Language);
        InitializeComponent();
    }

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        DalrivikOverlayView.Build(this);
        LauncherTheme.ApplyOverlay(this);
    }

    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1:
                Closed += MainWindow_Closed;
                SourceInitialized += Map_SourceInitialized;
                SourceInitialized += Combat_SourceInitialized;
                SourceInitialized += Hud_SourceInitialized;
                SourceInitialized += Voice_SourceInitialized;
                break;
            case 2: OverlayRoot = (Grid)target; break;
            case 3: MapOverlayLayer = (Grid)target; break;
            case 4: LargeMapBackdrop = (Border)target; break;
            case 5: MapShell = (Grid)target; break;
            case 6: MapViewport = (Border)target; break;
            case 7: MapClip = (RectangleGeometry)target; break;
            case 8: MapContent = (Grid)target; break;
            case 9: MapScale = (ScaleTransform)target; break;
            case 10: MapPan = (TranslateTransform)target; break;
            case 11: MapImage = (Image)target; break;
            case 12: MapCanvas = (Canvas)target; MapCanvas.MouseWheel += MapCanvas_MouseWheel; MapCanvas.MouseDown += MapCanvas_MouseDown; MapCanvas.MouseMove += MapCanvas_MouseMove; MapCanvas.MouseUp += MapCanvas_MouseUp; break;
            case 13: RoutePath = (Polyline)target; break;
            case 14: TeamPingCanvas = (Canvas)target; break;
            case 15: PlayerOverlay = (Canvas)target; break;
            case 16: PlayerMarker = (Grid)target; break;
            case 17: HeadingTransform = (RotateTransform)target; break;
            case 18: MoveGrip = (Thumb)target; MoveGrip.DragDelta += MoveGrip_DragDelta; MoveGrip.DragCompleted += MoveGrip_DragCompleted; break;
            case 19: ResizeGrip = (Thumb)target; ResizeGrip.DragDelta += ResizeGrip_DragDelta; break;
            case 20: LargeMapStatus = (Border)target; break;
            case 21: LargeMapStatusText = (TextBlock)target; break;
            case 22: LargeMapHelp = (Border)target; break;
            case 23: CoordinatePanel = (Border)target; break;
            case 24: DestinationXInput = (TextBox)target; break;
            case 25: DestinationYInput = (TextBox)target; break;
            case 27: EditPanel = (Border)target; break;
            case 31: EditHint = (Border)target; break;
            case 32: EditHintText = (TextBlock)target; break;
            // Toolbar buttons with no field: 26 mark coordinates, 28/29 zoom, 30 save, 33-37 the
            // large-map tools. 28 and 29 arrive three times (minimap, large-map toolbar, edit
            // panel), so whatever one id gets, every copy of that button gets.
            case 26: ((Button)target).Click += MarkCoordinates_Click; break;
            case 28: ((Button)target).Click += MapZoomIn_Click; break;
            case 29: ((Button)target).Click += MapZoomOut_Click; break;
            case 30: ((Button)target).Click += SaveHud_Click; break;
            case 33: ((Button)target).Click += MapCoordinates_Click; break;
            case 34: ((Button)target).Click += ClearWaypoints_Click; break;
            case 35: ((Button)target).Click += MyLocation_Click; break;
            case 36: ((Button)target).Click += CloseMap_Click; break;
            case 37: ((Button)target).Click += PrimeZones_Click; break;
        }
    }

    /// <summary>A layer chip's click: flips that layer and keeps the choice in the settings file.</summary>
    internal void ToggleMapLayer(MapLayers layer)
    {
        _mapLayers ^= layer;
        // Re-read first: the launcher saves its own settings to the same file.
        _settings = _settingsStore.Load() with { MapLayers = MapLayerPolicy.Serialize(_mapLayers) };
        _settingsStore.Save(_settings);
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Stops the packet capture behind the source; the process exits right after.
        if (_ownsMovementSource) _ = _movementSource.DisposeAsync().AsTask();
    }
}

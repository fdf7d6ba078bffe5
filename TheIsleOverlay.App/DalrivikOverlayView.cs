/*
 * Builds the overlay window's whole WPF element tree in code and stores each important element on
 * a field of the passed MainWindow, so other code can show, hide, move and fill those elements
 * later. Build sets up the window and the map stack, where a scaled and panned map surface holds
 * the image, several canvas layers, the route and pings, with the player marker laid over it
 * unscaled. BuildTools then adds the large-map panels, the coordinate entry, the layer chip bar
 * and the HUD edit panel to the same overlay layer. Nearly every element goes through
 * DalrivikUi.Connect together with an id and, in most calls, a field name. Every visible label is
 * given as a Vietnamese and an English string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

internal static class DalrivikOverlayView
{
    /// <summary>
    /// Order matters here: children of a Grid or Canvas are drawn in the order they are added when
    /// their ZIndex is equal, so later layers draw over earlier ones. The window's Content is only
    /// set at the very end, after BuildTools has attached every panel.
    /// </summary>
    internal static void Build(MainWindow w)
    {
        DalrivikUi.Install(w, true);
        w.Title = "Dalrivik Arena HUD";
        // ShowActivated = false keeps the window from taking focus when it first appears, and the
        // manual startup location leaves placement to code that sets Left and Top.
        w.ShowActivated = false;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // 360 by 360 matches the fixed size given to MapShell below.
        w.Width = w.Height = 360;
        w.MinWidth = w.MinHeight = 220;
        DalrivikUi.Connect(w, 1, w, null);
        w.OverlayRoot = DalrivikUi.Connect(w, 2, new Grid(), nameof(w.OverlayRoot));
        w.MapOverlayLayer = DalrivikUi.Connect(w, 3, new Grid(), nameof(w.MapOverlayLayer));
        w.OverlayRoot.Children.Add(w.MapOverlayLayer);
        // The backdrop is the first child of MapOverlayLayer, so it draws under the map shell and
        // every panel. Its colour string leads with an alpha byte, making it slightly translucent.
        w.LargeMapBackdrop = DalrivikUi.Connect(w, 4, new Border { Background = DalrivikUi.Brush("#ED131A17"), Visibility = Visibility.Collapsed }, nameof(w.LargeMapBackdrop));
        w.MapOverlayLayer.Children.Add(w.LargeMapBackdrop);
        w.MapShell = DalrivikUi.Connect(w, 5, new Grid { Width = 360, Height = 360, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }, nameof(w.MapShell));
        w.MapOverlayLayer.Children.Add(w.MapShell);
        w.MapViewport = DalrivikUi.Connect(w, 6, new Border { Background = DalrivikUi.Brush("#ED161B1C"), BorderBrush = DalrivikUi.Brush("#67D6A2"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(6), ClipToBounds = true }, nameof(w.MapViewport));
        // MapClip is stored on the window and used as the viewport's clip geometry, so code
        // elsewhere can change its rectangle without rebuilding the border.
        w.MapClip = DalrivikUi.Connect(w, 7, new RectangleGeometry(), null);
        w.MapViewport.Clip = w.MapClip;
        w.MapShell.Children.Add(w.MapViewport);
        var content = new Grid { ClipToBounds = true };
        w.MapViewport.Child = content;
        // The scale and pan transforms are created before MapContent because the TransformGroup
        // must hold them when MapContent is built. WPF applies group children in order, so the map
        // is scaled first (starting at 2.5x) and then translated, which means MapPan offsets are
        // in scaled, on-screen units.
        w.MapScale = DalrivikUi.Connect(w, 9, new ScaleTransform(2.5, 2.5), null);
        w.MapPan = DalrivikUi.Connect(w, 10, new TranslateTransform(), null);
        var mapTransform = new TransformGroup();
        mapTransform.Children.Add(w.MapScale);
        mapTransform.Children.Add(w.MapPan);
        // MapContent is OverlayMapGeometry.Surface square in unscaled map units, and every layer
        // added to it shares the same scale and pan.
        w.MapContent = DalrivikUi.Connect(w, 8, new Grid { Width = OverlayMapGeometry.Surface, Height = OverlayMapGeometry.Surface, RenderTransform = mapTransform, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }, nameof(w.MapContent));
        content.Children.Add(w.MapContent);
        w.MapImage = DalrivikUi.Connect(w, 11, new Image { Stretch = Stretch.Uniform }, nameof(w.MapImage));
        // High-quality bitmap scaling keeps the map image smooth when the 2.5x or larger scale
        // enlarges it.
        RenderOptions.SetBitmapScalingMode(w.MapImage, BitmapScalingMode.HighQuality);
        w.MapContent.Children.Add(w.MapImage);
        // The heat, zone and label canvases start collapsed and ignore hit testing, so they never
        // catch clicks meant for MapCanvas, which is added after them and so drawn on top of them.
        w.MapHeatCanvas = new Canvas { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        w.MapContent.Children.Add(w.MapHeatCanvas);
        w.MapZoneCanvas = new Canvas { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        w.MapContent.Children.Add(w.MapZoneCanvas);
        w.MapLabelCanvas = new Canvas { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        w.MapContent.Children.Add(w.MapLabelCanvas);
        w.MapCanvas = DalrivikUi.Connect(w, 12, new Canvas { Background = Brushes.Transparent }, nameof(w.MapCanvas));
        w.MapContent.Children.Add(w.MapCanvas);
        w.RoutePath = DalrivikUi.Connect(w, 13, new Polyline
        {
            Stroke = DalrivikUi.Brush("#F1C66D"),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            StrokeLineJoin = PenLineJoin.Round,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        }, nameof(w.RoutePath));
        // ZIndex 10 keeps the dashed route above any other children later added to MapCanvas.
        Panel.SetZIndex(w.RoutePath, 10);
        w.MapCanvas.Children.Add(w.RoutePath);
        w.TeamPingCanvas = DalrivikUi.Connect(w, 14, new Canvas { IsHitTestVisible = false }, nameof(w.TeamPingCanvas));
        w.MapContent.Children.Add(w.TeamPingCanvas);
        // BossCanvas is the last child of MapContent, so while visible it draws above the pings
        // and the route.
        w.BossCanvas = new Canvas { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        w.MapContent.Children.Add(w.BossCanvas);
        w.PlayerOverlay = DalrivikUi.Connect(w, 15, new Canvas { IsHitTestVisible = false }, nameof(w.PlayerOverlay));
        // PlayerOverlay goes into the viewport's content grid, not MapContent, so the scale and
        // pan are not applied to it. The marker keeps a constant size, and its position must be
        // set in viewport coordinates.
        content.Children.Add(w.PlayerOverlay);
        w.HeadingTransform = DalrivikUi.Connect(w, 17, new RotateTransform(), null);
        // The heading rotation uses origin (0.5, 0.5) so the 14 by 18 marker turns about its
        // centre rather than its top-left corner.
        w.PlayerMarker = DalrivikUi.Connect(w, 16, new Grid { Width = 14, Height = 18, Visibility = Visibility.Collapsed, RenderTransformOrigin = new Point(.5, .5), RenderTransform = w.HeadingTransform }, nameof(w.PlayerMarker));
        // The arrow geometry is drawn in a 14 by 18 box matching the marker grid, so Stretch.Fill
        // leaves its shape undistorted.
        w.PlayerMarker.Children.Add(new Path { Data = Geometry.Parse("M 7,0 L 14,18 L 7,13 L 0,18 Z"), Stretch = Stretch.Fill, Fill = Brushes.White, Stroke = DalrivikUi.Brush("#18201E"), StrokeThickness = 1.5 });
        w.PlayerOverlay.Children.Add(w.PlayerMarker);
        var dragHeader = DalrivikHudChrome.DragHeader("Bản đồ", "Map", out var moveGrip);
        w.MoveGrip = DalrivikUi.Connect(w, 18, moveGrip, nameof(w.MoveGrip));
        w.MoveGrip.Visibility = Visibility.Collapsed;
        // The whole drag header is bound to the grip's Visibility, so showing or hiding MoveGrip
        // alone shows or hides the header with it.
        dragHeader.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(UIElement.Visibility)) { Source = w.MoveGrip });
        dragHeader.VerticalAlignment = VerticalAlignment.Top;
        Panel.SetZIndex(dragHeader, 120);
        w.MapShell.Children.Add(dragHeader);
        w.ResizeGrip = DalrivikUi.Connect(w, 19, DalrivikHudChrome.ResizeHandle(), nameof(w.ResizeGrip));
        w.ResizeGrip.HorizontalAlignment = HorizontalAlignment.Right;
        w.ResizeGrip.VerticalAlignment = VerticalAlignment.Bottom;
        w.ResizeGrip.Visibility = Visibility.Collapsed;
        // Within MapShell the legend (110), drag header (120), resize grip (121) and zoom tools
        // (122) sit above the viewport, which keeps the default ZIndex 0.
        Panel.SetZIndex(w.ResizeGrip, 121);
        w.MapShell.Children.Add(w.ResizeGrip);
        // The mini-map zoom row puts zoom-out before zoom-in and reuses ids 29 and 28, the same
        // ids passed for the zoom buttons in the large-map header and the edit panel.
        w.MiniMapZoomTools = DalrivikUi.Row(Tool(w, 29, "minus", "Thu nhỏ", "Zoom Out"), Tool(w, 28, "plus", "Phóng to", "Zoom In"));
        w.MiniMapZoomTools.HorizontalAlignment = HorizontalAlignment.Center;
        w.MiniMapZoomTools.VerticalAlignment = VerticalAlignment.Bottom;
        w.MiniMapZoomTools.Margin = new Thickness(0, 0, 0, 12);
        w.MiniMapZoomTools.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(w.MiniMapZoomTools, 122);
        w.MapShell.Children.Add(w.MiniMapZoomTools);
        w.MapLegend = BuildLegend();
        Panel.SetZIndex(w.MapLegend, 110);
        w.MapShell.Children.Add(w.MapLegend);
        BuildTools(w);
        w.Content = w.OverlayRoot;
    }

    /// <summary>
    /// Adds the full-map and editing panels to MapOverlayLayer, all collapsed at first, so they
    /// overlay the map shell rather than sit inside it.
    /// </summary>
    private static void BuildTools(MainWindow w)
    {
        w.LargeMapStatusText = DalrivikUi.Connect(w, 21, DalrivikUi.Dynamic(12, "#F4F8F3"), nameof(w.LargeMapStatusText));
        // The status text is created and connected first because Surface needs it as the border's
        // child.
        w.LargeMapStatus = DalrivikUi.Connect(w, 20, Surface(w.LargeMapStatusText), nameof(w.LargeMapStatus));
        w.LargeMapStatus.HorizontalAlignment = HorizontalAlignment.Center;
        w.LargeMapStatus.VerticalAlignment = VerticalAlignment.Top;
        w.LargeMapStatus.Margin = new Thickness(16, 6, 16, 0);
        w.LargeMapStatus.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(w.LargeMapStatus, 115);
        w.MapOverlayLayer.Children.Add(w.LargeMapStatus);
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Children[1] is the GATEWAY text that follows the logo, and it gets an 8-pixel gap from
        // the logo.
        var brand = DalrivikUi.Row(DalrivikUi.Logo(24), DalrivikUi.Text("GATEWAY", "GATEWAY", 12, "#F4F8F3", FontWeights.SemiBold));
        brand.Children[1].SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        header.Children.Add(brand);
        // The header grid's star column holds the brand and its auto column holds these action
        // buttons, so the buttons stay right-aligned at their natural width.
        var actions = DalrivikUi.Row(Tool(w, 28, "plus", "Phóng to", "Zoom In"), Tool(w, 29, "minus", "Thu nhỏ", "Zoom Out"), Tool(w, 35, "location", "Vị trí của tôi", "My Location"), Tool(w, 33, "target", "Tọa độ", "Coordinates"), Tool(w, 34, "trash", "Xóa điểm đánh dấu", "Clear Waypoints"), Tool(w, 37, "map", "Bật/tắt vùng nhiệm vụ Prime", "Show/Hide Prime Zones"), Tool(w, 36, "close", "Đóng bản đồ", "Close Map"));
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        w.LargeMapHelp = DalrivikUi.Connect(w, 22, Surface(header), nameof(w.LargeMapHelp));
        w.LargeMapHelp.HorizontalAlignment = HorizontalAlignment.Center;
        w.LargeMapHelp.VerticalAlignment = VerticalAlignment.Top;
        w.LargeMapHelp.Visibility = Visibility.Collapsed;
        w.MapOverlayLayer.Children.Add(w.LargeMapHelp);
        // MaxLength 18 caps how many characters can be typed into each coordinate box. The text
        // itself is read elsewhere.
        w.DestinationXInput = DalrivikUi.Connect(w, 24, DalrivikUi.Input(new TextBox { Width = 100, MaxLength = 18 }), nameof(w.DestinationXInput));
        w.DestinationYInput = DalrivikUi.Connect(w, 25, DalrivikUi.Input(new TextBox { Width = 100, MaxLength = 18 }), nameof(w.DestinationYInput));
        foreach (var input in new[] { w.DestinationXInput, w.DestinationYInput })
        {
            input.Background = DalrivikUi.Brush("#29352F"); input.Foreground = Brushes.White; input.BorderBrush = DalrivikUi.Brush("#53695D"); input.Margin = new Thickness(6, 0, 6, 0);
        }
        var coords = DalrivikUi.Row(DalrivikUi.Text("X", "X", 12, "#BDCDC0"), w.DestinationXInput, DalrivikUi.Text("Y", "Y", 12, "#BDCDC0"), w.DestinationYInput, Tool(w, 26, "check", "Đánh dấu tọa độ", "Mark Coordinates"));
        w.CoordinatePanel = DalrivikUi.Connect(w, 23, Surface(coords), nameof(w.CoordinatePanel));
        w.CoordinatePanel.HorizontalAlignment = HorizontalAlignment.Center;
        w.CoordinatePanel.VerticalAlignment = VerticalAlignment.Bottom;
        w.CoordinatePanel.Visibility = Visibility.Collapsed;
        w.MapOverlayLayer.Children.Add(w.CoordinatePanel);
        // The layer bar is built here so it joins MapOverlayLayer after the coordinate panel and
        // before the edit panel and hint.
        BuildLayerBar(w);
        // Four columns are used: a fixed 32-pixel column for the logo, a star column for the
        // title, and two auto columns for the zoom buttons and the Save button.
        var edit = new Grid();
        edit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        edit.ColumnDefinitions.Add(new ColumnDefinition());
        edit.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        edit.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        edit.Children.Add(DalrivikUi.Logo(24));
        var editTitle = DalrivikUi.Text("Bố trí HUD", "HUD Layout", 12, "#F3F6F4", FontWeights.SemiBold);
        // NoWrap keeps the title on one line inside the star column instead of growing the panel's
        // height.
        editTitle.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(editTitle, 1);
        edit.Children.Add(editTitle);
        var scaleButtons = DalrivikUi.Row(Tool(w, 28, "plus", "Phóng to bản đồ", "Zoom Map In"), Tool(w, 29, "minus", "Thu nhỏ bản đồ", "Zoom Map Out"));
        Grid.SetColumn(scaleButtons, 2);
        edit.Children.Add(scaleButtons);
        // Save has no field on the window, so its name is passed to Connect as a literal string.
        var save = DalrivikUi.Connect(w, 30, DalrivikUi.Button("Lưu", "Save", "save", true), "SaveHudButton");
        save.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(save, 3);
        edit.Children.Add(save);
        w.EditPanel = DalrivikUi.Connect(w, 27, Surface(edit), nameof(w.EditPanel));
        // At a width of 350 with horizontal margins of 16, the panel is narrower than the default
        // 360-pixel window only by its centring.
        w.EditPanel.Width = 350; w.EditPanel.HorizontalAlignment = HorizontalAlignment.Center; w.EditPanel.VerticalAlignment = VerticalAlignment.Top; w.EditPanel.Margin = new Thickness(16, 20, 16, 0); w.EditPanel.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(w.EditPanel, 125);
        w.MapOverlayLayer.Children.Add(w.EditPanel);
        w.EditHintText = DalrivikUi.Connect(w, 32, DalrivikUi.Dynamic(11, "#F4F8F3"), nameof(w.EditHintText));
        w.EditHint = DalrivikUi.Connect(w, 31, Surface(w.EditHintText), nameof(w.EditHint));
        // The hint ignores hit testing, so clicks land on the map beneath it.
        w.EditHint.IsHitTestVisible = false;
        w.EditHint.Visibility = Visibility.Collapsed;
        w.EditHint.HorizontalAlignment = HorizontalAlignment.Right;
        w.EditHint.VerticalAlignment = VerticalAlignment.Bottom;
        w.EditHint.Margin = new Thickness(8);
        w.MapOverlayLayer.Children.Add(w.EditHint);
    }

    /// <summary>Top-centre chip bar toggling each map layer's visibility.</summary>
    private static void BuildLayerBar(MainWindow w)
    {
        // Each chip's Click handler calls ToggleMapLayer with its own layer. A foreach variable is
        // fresh on each pass, so every lambda captures the def of its own iteration.
        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        (MapLayers Layer, string Vi, string En, string Icon)[] defs =
        {
            (MapLayers.Friends, "Bạn bè", "Friends", "location"),
            (MapLayers.Sanctuary, "Khu bảo tồn", "Sanctuaries", "map"),
            (MapLayers.Migration, "Di cư", "Migration", "map"),
            (MapLayers.Patrol, "Tuần tra", "Patrol", "target"),
            (MapLayers.Names, "Tên vùng", "Region names", "map")
        };
        foreach (var def in defs)
        {
            var chip = DalrivikUi.Button(def.Vi, def.En, icon: null, dark: false);
            chip.Margin = new Thickness(3, 0, 3, 0);
            chip.Padding = new Thickness(12, 4, 12, 4);
            chip.MinHeight = 28;
            chip.FontSize = 12;
            chip.Tag = def.Layer;
            chip.Click += (_, _) =>
            {
                w.ToggleMapLayer(def.Layer);
            }; w.MapLayerChips[def.Layer] = chip; bar.Children.Add(chip);
        }
        w.MapLayerBar = Surface(bar);
        w.MapLayerBar.Padding = new Thickness(6);
        w.MapLayerBar.HorizontalAlignment = HorizontalAlignment.Center;
        w.MapLayerBar.VerticalAlignment = VerticalAlignment.Top;
        w.MapLayerBar.Visibility = Visibility.Collapsed;
        Panel.SetZIndex(w.MapLayerBar, 118);
        w.MapOverlayLayer.Children.Add(w.MapLayerBar);
    }

    /// <summary>Legend for the prime mission zones, coloured per <see cref="MapZonePolicy"/>, and for dinosaur crowd heat.</summary>
    private static Border BuildLegend()
    {
        var stack = new StackPanel();
        var title = DalrivikUi.Text("Vùng nhiệm vụ Prime", "Prime mission zones", 11, "#F3F6F4", FontWeights.SemiBold);
        title.Margin = new Thickness(0, 0, 0, 4);
        stack.Children.Add(title);
        // One row is added per kind in MapZonePolicy.KindOrder, so the legend follows that order
        // and its colours come from MapZonePolicy.Color.
        foreach (var kind in MapZonePolicy.KindOrder)
        {
            var (vi, en) = MapZonePolicy.KindLabel(kind);
            stack.Children.Add(LegendRow(MapZonePolicy.Color(kind), vi, en, heat: false));
        }
        stack.Children.Add(LegendRow("#E53935", "Khu đông khủng long (5 / 10 / 15+ trong 50 m)", "Dinosaur crowd (5 / 10 / 15+ within 50 m)", heat: true));
        // The 56-pixel bottom margin keeps the bottom-left legend clear of the zoom tools, which
        // sit 12 pixels above the shell's bottom edge. IsHitTestVisible = false lets clicks pass
        // through the legend.
        return new Border { Child = stack, Background = DalrivikUi.Brush("#E0161B1C"), BorderBrush = DalrivikUi.Brush("#52615C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 12, 12, 56), IsHitTestVisible = false, Visibility = Visibility.Collapsed, MaxWidth = 300 };
    }

    private static FrameworkElement LegendRow(string color, string vi, string en, bool heat)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        Shape swatch;
        // Zone rows get a 10-pixel outlined dot, while the heat row gets a 12-pixel radial
        // gradient that fades from a strong red centre to a nearly transparent edge. Both are the
        // same width overall, since the zone dot's 1-pixel side margins bring it to 12, so the
        // labels line up.
        if (!heat)
            swatch = new Ellipse { Width = 10, Height = 10, Fill = DalrivikUi.Brush(color), Stroke = DalrivikUi.Brush("#CC101614"), StrokeThickness = 1, Margin = new Thickness(1, 0, 1, 0) };
        else
            swatch = new Ellipse { Width = 12, Height = 12, Fill = new RadialGradientBrush(DalrivikUi.Brush("#C8E53935").Color, DalrivikUi.Brush("#10E53935").Color) };
        swatch.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(swatch);
        var label = DalrivikUi.Text(vi, en, 10, "#B4C0BB");
        label.Margin = new Thickness(7, 0, 0, 0);
        label.TextWrapping = TextWrapping.Wrap;
        // Wrapping with a 250-pixel cap keeps long labels, like the crowd-heat text, inside the
        // legend's 300-pixel MaxWidth.
        label.MaxWidth = 250;
        row.Children.Add(label);
        return row;
    }

    private static Button Tool(MainWindow w, int id, string icon, string vi, string en)
    {
        // No field name is passed for these buttons, and the 4-pixel left margin spaces them apart
        // when several sit in a row.
        var button = DalrivikUi.Connect(w, id, DalrivikUi.IconButton(icon, vi, en, true), null);
        button.Margin = new Thickness(4, 0, 0, 0);
        button.Background = DalrivikUi.Brush("#293532"); button.BorderBrush = DalrivikUi.Brush("#52615C");
        return button;
    }

    /// <summary>
    /// This is the shared panel style used for every floating surface here. A new Border is
    /// returned on each call, so a single content element must not be passed twice.
    /// </summary>
    private static Border Surface(UIElement content) => new() { Child = content, Background = DalrivikUi.Brush("#ED161B1C"), BorderBrush = DalrivikUi.Brush("#52615C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8) };
}

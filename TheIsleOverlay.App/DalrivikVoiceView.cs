/*
 * Builds the voice HUD's visual tree in code: shared glass styling and size limits, then a header
 * row above a uniformly scaled status capsule and a resize handle. The capsule, glyph, status text
 * and status light are stored on window properties and registered by name. Each element is then
 * handed to the window's connector by a numeric id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TheIsleOverlay.App;

internal static class DalrivikVoiceView
{
    public static void Build(VoiceHudWindow window)
    {
        DalrivikUi.Install(window, glass: true);
        // The window is shown without taking focus, starts at 192 by 64, and cannot shrink below
        // 160 by 64.
        window.ShowActivated = false;
        window.Width = 192;
        window.Height = 64;
        window.MinWidth = 160;
        window.MinHeight = 64;

        var root = new Grid { Background = Brushes.Transparent, Margin = new Thickness(4) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var header = DalrivikHudChrome.DragHeader("Voice", "Voice", out var drag);
        root.Children.Add(header);

        var content = new Grid { Width = 148, Height = 32 };
        // The columns hold a 4-pixel strip for the status light, 32 pixels for the glyph, and the
        // remaining width for the labels.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        var statusLight = new Border { Width = 3, Height = 20, Background = DalrivikUi.Brush("#B4C0BB"), CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(statusLight);
        var glyph = DalrivikUi.Icon("voice", 17, "#B4C0BB");
        glyph.Name = "VoiceGlyph";
        Grid.SetColumn(glyph, 1);
        content.Children.Add(glyph);
        var labels = new StackPanel { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(DalrivikUi.Text("Voice", "Voice", 11, "#F3F6F4", FontWeights.SemiBold));
        var status = DalrivikUi.Dynamic(10, "#B4C0BB");
        DalrivikUi.SetText(status, "Chưa kết nối", "Disconnected");
        status.Name = "VoiceStatusText";
        status.TextWrapping = TextWrapping.NoWrap;
        // Long status text stays on one line and ends in an ellipsis rather than widening the
        // fixed-size content.
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        labels.Children.Add(status);
        Grid.SetColumn(labels, 2);
        content.Children.Add(labels);

        // Uniform scaling keeps the 148 by 32 layout intact and resizes it with the window, so
        // given 296 by 64 of space it draws at double size.
        var scaledContent = new Viewbox { Stretch = Stretch.Uniform, Child = content };
        var capsule = DalrivikHudChrome.Panel(scaledContent, new Thickness(10, 7, 10, 7));
        capsule.Name = "VoiceCapsule";
        Grid.SetRow(capsule, 1);
        root.Children.Add(capsule);
        // The scope must be set before RegisterName so that these three names resolve through
        // root.
        System.Windows.NameScope.SetNameScope(root, new System.Windows.NameScope());
        root.RegisterName(capsule.Name, capsule);
        root.RegisterName(glyph.Name, glyph);
        root.RegisterName(status.Name, status);
        window.VoiceCapsule = capsule;
        window.VoiceGlyph = glyph;
        window.VoiceStatusText = status;
        window.StatusLight = statusLight;
        // These shapes are never added to root and stay collapsed; they only give Connect elements
        // for ids 2 to 5.
        var azimuth = new Path { Visibility = Visibility.Collapsed };
        var micIcon = new Path { Visibility = Visibility.Collapsed };
        var outerHex = new Polygon { Visibility = Visibility.Collapsed };
        var innerHex = new Polygon { Visibility = Visibility.Collapsed };
        var resize = DalrivikHudChrome.ResizeHandle();
        Grid.SetRow(resize, 1);
        Panel.SetZIndex(resize, 2);
        root.Children.Add(resize);
        window.Content = root;
        // The window's own Connect decides what each id wires up, so these ids must match that
        // implementation.
        Connect(window, 1, root);
        Connect(window, 2, outerHex);
        Connect(window, 3, innerHex);
        Connect(window, 4, azimuth);
        Connect(window, 5, micIcon);
        Connect(window, 6, resize);
        Connect(window, 7, header);
        Connect(window, 8, drag);
    }

    private static void Connect(VoiceHudWindow window, int id, object target)
    {
        ((System.Windows.Markup.IComponentConnector)window).Connect(id, target);
    }
}

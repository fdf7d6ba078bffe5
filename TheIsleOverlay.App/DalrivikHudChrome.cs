using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TheIsleOverlay.App;

/// <summary>
/// The shared parts of the in-game HUD windows: the glass panel, and the move header and resize
/// handle that only edit mode shows.
/// </summary>
internal static class DalrivikHudChrome
{
    /// <summary>
    /// A titled strip whose grip moves the window. It starts collapsed, like every edit-mode
    /// affordance, so a HUD never shows it before edit mode is turned on.
    /// </summary>
    public static FrameworkElement DragHeader(string vi, string en, out Thumb drag)
    {
        drag = DalrivikUi.Grip("move", 22, 22);
        var title = DalrivikUi.Text(vi, en, 11, "#F3F6F4", FontWeights.SemiBold);
        title.TextWrapping = TextWrapping.NoWrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Margin = new Thickness(6, 0, 0, 0);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(title, 1);
        row.Children.Add(drag);
        row.Children.Add(title);
        return new Border
        {
            Child = row,
            Background = DalrivikUi.Brush("#ED161B1C"),
            BorderBrush = DalrivikUi.Brush("#67D6A2"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4, 2, 8, 2),
            Margin = new Thickness(0, 0, 0, 4),
            Visibility = Visibility.Collapsed,
        };
    }

    /// <summary>The dark glass surface every HUD draws its content on.</summary>
    public static Border Panel(UIElement content, Thickness padding) => new()
    {
        Child = content,
        Padding = padding,
        Background = DalrivikUi.Brush("#ED161B1C"),
        BorderBrush = DalrivikUi.Brush("#52615C"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
    };

    /// <summary>Bottom-right corner grip; collapsed until edit mode.</summary>
    public static Thumb ResizeHandle()
    {
        var handle = DalrivikUi.Grip("resize", 18, 18);
        handle.HorizontalAlignment = HorizontalAlignment.Right;
        handle.VerticalAlignment = VerticalAlignment.Bottom;
        handle.Margin = new Thickness(2);
        handle.Cursor = Cursors.SizeNWSE;
        handle.Visibility = Visibility.Collapsed;
        return handle;
    }
}

/*
 * Builds the vitals HUD in code for a HealthHudWindow. The layout has a draggable header and a
 * padded section with a resize handle on top. The section holds two uniformly scaled layouts in
 * the same cell: a compact health bar, collapsed at start, and a detailed panel with species,
 * growth and four vital rows. Each bar is a rounded track that clips a left-aligned fill starting
 * at zero width, and each number starts as "--". When the tree is done, Build passes every element
 * to the window through IComponentConnector.Connect with a fixed numeric id. The compact track and
 * bar are also set directly on window properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TheIsleOverlay.App;

internal static class DalrivikHealthView
{
    public static void Build(HealthHudWindow window)
    {
        DalrivikUi.Install(window, true);
        // Showing the HUD does not activate it, so focus stays with whatever window had it.
        window.ShowActivated = false;
        window.Width = 336;
        window.Height = 194;
        // The minimum size is below the starting size. The Viewboxes scale their fixed-size
        // content, so shrinking the window shrinks the content instead of cutting it off.
        window.MinWidth = 280;
        window.MinHeight = 178;

        var root = new Grid { Margin = new Thickness(4) };
        // Row 0 sizes to the header. Row 1 takes the remaining height for the section and the
        // resize handle.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        var header = DalrivikHudChrome.DragHeader("Chỉ số", "Vitals", out var dragThumb);
        root.Children.Add(header);

        var body = new Grid();
        // The section wraps the body grid with padding. Both layouts are added to that grid
        // without rows or columns, so they overlap, and only visibility decides which one shows.
        var section = DalrivikHudChrome.Panel(body, new Thickness(14, 10, 14, 12));
        Grid.SetRow(section, 1);
        root.Children.Add(section);

        // Collapsed at start, so the detailed layout is the one visible first.
        var compactHost = new Viewbox { Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
        compactHost.Child = BuildCompactPanel(out var compactHealth, out var compactTrack, out var compactBar);
        // These two reach the window only through these properties, not through the Connect ids
        // below.
        window.CompactTrack = compactTrack;
        window.CompactBar = compactBar;
        body.Children.Add(compactHost);

        var detailedHost = new Viewbox { Stretch = Stretch.Uniform };
        detailedHost.Child = BuildDetailedPanel(out var species, out var growth,
            out var healthTrack, out var healthBar, out var healthText,
            out var staminaTrack, out var staminaBar, out var staminaText,
            out var hungerTrack, out var hungerBar, out var hungerText,
            out var thirstTrack, out var thirstBar, out var thirstText);
        body.Children.Add(detailedHost);

        // This 58 by 53 clip and the collapsed path are not placed in the layout here. They reach
        // the window only through Connect ids 4 and 5.
        var glyphClip = new RectangleGeometry(new Rect(0, 0, 58, 53));
        var glyphFill = new Path { Visibility = Visibility.Collapsed, Clip = glyphClip };

        var resize = DalrivikHudChrome.ResizeHandle();
        Grid.SetRow(resize, 1);
        // The handle shares row 1 with the section. Z-index 2 draws it above the section so it
        // stays clickable.
        Panel.SetZIndex(resize, 2);
        root.Children.Add(resize);
        window.Content = root;

        // Each id must match the numbering the window's Connect implementation expects.
        // Renumbering or swapping ids would route an element to the wrong target.
        Connect(window, 1, root);
        Connect(window, 2, section);
        Connect(window, 3, compactHost);
        Connect(window, 4, glyphFill);
        Connect(window, 5, glyphClip);
        Connect(window, 6, compactHealth);
        Connect(window, 7, detailedHost);
        Connect(window, 8, species);
        Connect(window, 9, growth);
        Connect(window, 10, healthTrack);
        Connect(window, 11, healthBar);
        Connect(window, 12, healthText);
        Connect(window, 13, staminaTrack);
        Connect(window, 14, staminaBar);
        Connect(window, 15, staminaText);
        Connect(window, 16, hungerTrack);
        Connect(window, 17, hungerBar);
        Connect(window, 18, hungerText);
        Connect(window, 19, thirstTrack);
        Connect(window, 20, thirstBar);
        Connect(window, 21, thirstText);
        Connect(window, 22, resize);
        Connect(window, 23, header);
        Connect(window, 24, dragThumb);
    }

    /// <summary>
    /// Fixed 258 by 32 grid with a 28-wide icon column, a 64-wide number column and a star column
    /// for a 10-high bar. The outer Viewbox scales the whole grid uniformly.
    /// </summary>
    private static Grid BuildCompactPanel(out TextBlock health, out Border track, out Border bar)
    {
        var grid = new Grid { Width = 258, Height = 32 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(DalrivikUi.Icon("heart-pulse", 18, "#F07B88"));
        health = Value(22);
        health.FontWeight = FontWeights.SemiBold;
        health.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(health, 1);
        grid.Children.Add(health);
        track = Track(10, "#F07B88", out bar);
        track.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(track, 2);
        grid.Children.Add(track);
        return grid;
    }

    /// <summary>
    /// Fixed-width 280 stack. It holds a header row with species and growth, then a health row with
    /// a larger number and its own 10-high bar, then three 6-high rows added by AddVital.
    /// </summary>
    private static StackPanel BuildDetailedPanel(out TextBlock species, out TextBlock growth,
        out Border healthTrack, out Border healthBar, out TextBlock healthText,
        out Border staminaTrack, out Border staminaBar, out TextBlock staminaText,
        out Border hungerTrack, out Border hungerBar, out TextBlock hungerText,
        out Border thirstTrack, out Border thirstBar, out TextBlock thirstText)
    {
        var panel = new StackPanel { Width = 280 };
        var headerRow = new Grid { Height = 24, Margin = new Thickness(0, 0, 0, 5) };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition());
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(106) });
        species = DalrivikUi.Dynamic(13, "#F3F6F4");
        DalrivikUi.SetText(species, "Khủng long", "Dinosaur");
        species.FontWeight = FontWeights.SemiBold;
        species.TextWrapping = TextWrapping.NoWrap;
        // A long species name is cut with an ellipsis so it never pushes the 106-wide growth
        // column.
        species.TextTrimming = TextTrimming.CharacterEllipsis;
        species.Margin = new Thickness(0, 0, 10, 0);
        growth = DalrivikUi.Dynamic(10, "#B4C0BB");
        growth.Text = "--";
        growth.TextWrapping = TextWrapping.NoWrap;
        growth.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(growth, 1);
        headerRow.Children.Add(species);
        headerRow.Children.Add(growth);
        panel.Children.Add(headerRow);

        var healthRow = new Grid { Height = 28 };
        healthRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        healthRow.ColumnDefinitions.Add(new ColumnDefinition());
        healthRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        healthRow.Children.Add(DalrivikUi.Icon("heart-pulse", 16, "#F07B88"));
        var healthLabel = DalrivikUi.Text("Máu", "Health", 12, "#F3F6F4", FontWeights.SemiBold);
        Grid.SetColumn(healthLabel, 1);
        healthRow.Children.Add(healthLabel);
        healthText = Value(20);
        healthText.FontWeight = FontWeights.SemiBold;
        Grid.SetColumn(healthText, 2);
        healthRow.Children.Add(healthText);
        panel.Children.Add(healthRow);

        // The health bar sits on its own line under the health row, unlike the other vitals, whose
        // bars share the row with their labels.
        healthTrack = Track(10, "#F07B88", out healthBar);
        healthTrack.Margin = new Thickness(0, 3, 0, 9);
        panel.Children.Add(healthTrack);
        AddVital(panel, "bolt", "Th\u1ec3 l\u1ef1c", "Stamina", "#EBD17A", out staminaTrack, out staminaBar, out staminaText);
        AddVital(panel, "food", "\u0110\u00f3i", "Hunger", "#8AD4B1", out hungerTrack, out hungerBar, out hungerText);
        AddVital(panel, "water", "Kh\u00e1t", "Thirst", "#82BFFD", out thirstTrack, out thirstBar, out thirstText);
        return panel;
    }

    /// <summary>
    /// Appends one 24-high row with four columns: a 22-wide icon, a 64-wide label, a star-width bar
    /// and a 40-wide value. The track, fill and value come back through out parameters for Build to
    /// connect.
    /// </summary>
    private static void AddVital(StackPanel panel, string icon, string vi, string en, string color,
        out Border track, out Border bar, out TextBlock value)
    {
        var grid = new Grid { Height = 24 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        var glyph = DalrivikUi.Icon(icon, 12, color);
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(glyph);
        var label = DalrivikUi.Text(vi, en, 10, "#B4C0BB");
        label.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        track = Track(6, color, out bar);
        Grid.SetColumn(track, 2);
        grid.Children.Add(track);
        value = Value(11);
        Grid.SetColumn(value, 3);
        grid.Children.Add(value);
        panel.Children.Add(grid);
    }

    /// <summary>
    /// The fill's Width is the only thing that shows the level, and it starts at 0 so the bar reads
    /// empty. The track clips its child, so a fill set wider than the track is cut at the track's
    /// edge.
    /// </summary>
    private static Border Track(double height, string color, out Border fill)
    {
        fill = new Border { Width = 0, Height = height, HorizontalAlignment = HorizontalAlignment.Left, Background = DalrivikUi.Brush(color), CornerRadius = new CornerRadius(2) };
        return new Border { Height = height, VerticalAlignment = VerticalAlignment.Center, Background = DalrivikUi.Brush("#35403F"), CornerRadius = new CornerRadius(2), ClipToBounds = true, Child = fill };
    }

    /// <summary>
    /// The shared number style: right-aligned, no wrapping, Bahnschrift font, with "--" shown until
    /// a real value is written.
    /// </summary>
    private static TextBlock Value(double size)
    {
        var text = DalrivikUi.Dynamic(size, "#F3F6F4");
        text.Text = "--";
        text.FontFamily = new FontFamily("Bahnschrift");
        text.TextWrapping = TextWrapping.NoWrap;
        text.HorizontalAlignment = HorizontalAlignment.Right;
        return text;
    }

    /// <summary>
    /// The cast throws InvalidCastException if the window does not implement IComponentConnector.
    /// </summary>
    private static void Connect(HealthHudWindow window, int id, object target) =>
        ((System.Windows.Markup.IComponentConnector)window).Connect(id, target);
}

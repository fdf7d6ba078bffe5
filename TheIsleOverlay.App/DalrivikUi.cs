using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TheIsleOverlay.App;

/// <summary>
/// The element factory every code-built window uses in place of XAML: window chrome, the light
/// launcher palette, bilingual labels that <see cref="Localize"/> can switch later, and the
/// connector hand-off a loaded markup file would do.
/// </summary>
internal static class DalrivikUi
{
    private const string Ink = "#1C3028";
    private const string Muted = "#687E72";
    private const string Accent = "#16845C";
    private const string AccentDark = "#126645";
    private const string Stroke = "#D5E0D6";
    private const string PageBackground = "#F3F7F2";
    private const string HudText = "#F3F6F4";
    private const string HudMuted = "#B4C0BB";
    private const string HudRaised = "#293532";

    // Fluent Icons (Windows 11) keeps the code points of MDL2 Assets (Windows 10), so the list
    // falls back cleanly on either system.
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Every icon name the builders pass; an unknown name is a builder typo and throws
    /// where the element is made.
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["account"] = "\uE77B",
        ["arrow"] = "\uE72A",
        ["bolt"] = "\uE945",
        ["check"] = "\uE73E",
        ["circle"] = "\uEA3A",
        ["close"] = "\uE711",
        ["combat"] = "\uE7FC",
        ["copy"] = "\uE8C8",
        ["download"] = "\uE896",
        ["edit"] = "\uE70F",
        ["folder"] = "\uE8B7",
        ["food"] = "\uE807",
        ["heart-pulse"] = "\uE95E",
        ["info"] = "\uE946",
        ["join"] = "\uE8FA",
        ["leave"] = "\uE89B",
        ["link"] = "\uE71B",
        ["location"] = "\uE81D",
        ["map"] = "\uE81E",
        ["minus"] = "\uE738",
        ["move"] = "\uE7C2",
        ["play"] = "\uE768",
        ["plus"] = "\uE710",
        ["refresh"] = "\uE72C",
        ["resize"] = "\uE740",
        ["save"] = "\uE74E",
        ["settings"] = "\uE713",
        ["shield"] = "\uEA18",
        ["target"] = "\uE707",
        ["team"] = "\uE716",
        ["trash"] = "\uE74D",
        ["voice"] = "\uE720",
        ["water"] = "\uEB42",
    };

    /// <summary>The Vietnamese and English form of a label, kept on the element for Localize.</summary>
    private sealed record Bilingual(string Vi, string En);

    private static readonly DependencyProperty TextPairProperty =
        DependencyProperty.RegisterAttached("TextPair", typeof(Bilingual), typeof(DalrivikUi));

    private static readonly DependencyProperty ToolTipPairProperty =
        DependencyProperty.RegisterAttached("ToolTipPair", typeof(Bilingual), typeof(DalrivikUi));

    /// <summary>
    /// Must run before the window gets its handle. HUD windows (glass) and windows that fade their
    /// own Opacity (animated) become layered, because a top-level window only honours per-pixel
    /// alpha and Opacity when AllowsTransparency is set. Glass HUDs also stay above the game and
    /// out of the taskbar. Anything else gets the light launcher look.
    /// </summary>
    public static void Install(Window window, bool glass = false, bool animated = false)
    {
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        if (!glass && !animated)
        {
            window.Background = Brush(PageBackground);
            window.Foreground = Brush(Ink);
            return;
        }

        window.WindowStyle = WindowStyle.None;
        window.AllowsTransparency = true;
        window.ResizeMode = ResizeMode.NoResize;
        window.Background = Brushes.Transparent;
        window.Foreground = Brush(HudText);
        if (glass)
        {
            window.Topmost = true;
            window.ShowInTaskbar = false;
        }
    }

    /// <summary>
    /// Re-applies the current language to every label this kit made under root. A label whose
    /// text was since overwritten by plain assignment (a status or waiting message) shows neither
    /// of its pair and is left alone.
    /// </summary>
    public static void Localize(DependencyObject root) => Localize(root, []);

    private static void Localize(DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node)) return;
        if (node.GetValue(TextPairProperty) is Bilingual text)
        {
            if (node is TextBlock block && (block.Text == text.Vi || block.Text == text.En))
                block.Text = String(text.Vi, text.En);
            else if (node is ContentControl { Content: string content } control && (content == text.Vi || content == text.En))
                control.Content = String(text.Vi, text.En);
        }
        if (node.GetValue(ToolTipPairProperty) is Bilingual tip && node is FrameworkElement element)
        {
            element.ToolTip = String(tip.Vi, tip.En);
            AutomationProperties.SetName(element, (string)element.ToolTip);
        }
        if (node is HotkeyCaptureBox hotkey) hotkey.ShowHotkey();

        // Windows built in code are localised before they are shown, when only the logical tree
        // exists; the visual pass reaches template parts once they do.
        if (node is Visual)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++)
                Localize(VisualTreeHelper.GetChild(node, index), visited);
        }
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject dependencyObject) Localize(dependencyObject, visited);
        }
    }

    /// <summary>"#RRGGBB" or "#AARRGGBB"; the brush is left unfrozen so callers may still change or freeze it.</summary>
    public static SolidColorBrush Brush(string color) => new((Color)ColorConverter.ConvertFromString(color));

    public static string String(string vi, string en) => LauncherLocalization.IsEnglish ? en : vi;

    public static void SetText(TextBlock block, string vi, string en)
    {
        block.SetValue(TextPairProperty, new Bilingual(vi, en));
        block.Text = String(vi, en);
    }

    /// <summary>An entry of the localisation table, named by its Vietnamese text, in both its languages.</summary>
    public static void SetText(TextBlock block, string vietnamese) =>
        SetText(block, LauncherLocalization.Text(vietnamese, "vi"), LauncherLocalization.Text(vietnamese, "en"));

    public static TextBlock Text(string vi, string en, double size, string color, FontWeight? weight = null)
    {
        var block = Dynamic(size, color);
        block.FontWeight = weight ?? FontWeights.Normal;
        SetText(block, vi, en);
        return block;
    }

    /// <summary>A label whose text code sets later, so Localize never touches it.</summary>
    public static TextBlock Dynamic(double size, string color = Ink) => new()
    {
        FontSize = size,
        Foreground = Brush(color),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static TextBlock Icon(string name, double size, string color = Accent)
    {
        var glyph = Glyph(name, size);
        glyph.Foreground = Brush(color);
        return glyph;
    }

    /// <summary>
    /// No colour of its own, so a glyph inside a button follows the button's Foreground when a
    /// theme or a navigation highlight recolours it.
    /// </summary>
    private static TextBlock Glyph(string name, double size) => new()
    {
        Text = Glyphs[name],
        FontFamily = IconFont,
        FontSize = size,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Optional icon before the label. Dark is the filled accent button for the main action of a
    /// group; the label inherits size and colour from the button, so callers restyle the button
    /// alone.
    /// </summary>
    public static Button Button(string vi, string en, string? icon = null, bool dark = false)
    {
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetText(label, vi, en);
        var button = new Button
        {
            Padding = new Thickness(14, 7, 14, 7),
            MinHeight = 36,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            Background = Brush(dark ? AccentDark : "#FFFFFF"),
            Foreground = Brush(dark ? "#FFFFFF" : Ink),
            BorderBrush = Brush(dark ? AccentDark : Stroke),
        };
        if (icon is null)
        {
            button.Content = label;
            return button;
        }
        label.Margin = new Thickness(8, 0, 0, 0);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Glyph(icon, 14));
        content.Children.Add(label);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Glyph only; the label becomes the tooltip and the accessible name. Dark suits the HUD
    /// surfaces, light the launcher.
    /// </summary>
    public static Button IconButton(string icon, string vi, string en, bool dark = false)
    {
        var button = new Button
        {
            Content = Glyph(icon, 14),
            Padding = new Thickness(8),
            MinWidth = 36,
            MinHeight = 36,
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            Background = Brush(dark ? HudRaised : "#FFFFFF"),
            Foreground = Brush(dark ? HudText : Ink),
            BorderBrush = Brush(dark ? "#52615C" : Stroke),
            ToolTip = String(vi, en),
        };
        button.SetValue(ToolTipPairProperty, new Bilingual(vi, en));
        AutomationProperties.SetName(button, (string)button.ToolTip);
        return button;
    }

    /// <summary>
    /// A Thumb drawn as a glyph on a transparent pad, so the whole pad takes the drag while the
    /// game shows through it.
    /// </summary>
    public static Thumb Grip(string icon, double width, double height)
    {
        var pad = new FrameworkElementFactory(typeof(Border));
        pad.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        pad.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetValue(TextBlock.TextProperty, Glyphs[icon]);
        glyph.SetValue(TextBlock.FontFamilyProperty, IconFont);
        glyph.SetValue(TextBlock.FontSizeProperty, Math.Min(width, height) * 0.6);
        glyph.SetValue(TextBlock.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
        glyph.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        glyph.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        pad.AppendChild(glyph);
        return new Thumb
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            Foreground = Brush(HudMuted),
            Cursor = Cursors.SizeAll,
            Template = new ControlTemplate(typeof(Thumb)) { VisualTree = pad },
        };
    }

    /// <summary>Horizontal, children in argument order (callers index Children).</summary>
    public static StackPanel Row(params UIElement[] children) => Arrange(Orientation.Horizontal, children);

    /// <summary>Vertical, children in argument order (callers index Children).</summary>
    public static StackPanel Stack(params UIElement[] children) => Arrange(Orientation.Vertical, children);

    private static StackPanel Arrange(Orientation orientation, UIElement[] children)
    {
        var panel = new StackPanel { Orientation = orientation };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static FrameworkElement Logo(double size)
    {
        var logo = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/VNArenaLauncher;component/Assets/DalrivikLogo.png")),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        return logo;
    }

    /// <summary>Light launcher field look; the overlay restyles its inputs afterwards.</summary>
    public static T Input<T>(T control) where T : Control
    {
        control.FontSize = 13;
        control.MinHeight = 36;
        control.Padding = new Thickness(10, 7, 10, 7);
        control.VerticalContentAlignment = VerticalAlignment.Center;
        control.Background = Brush("#FFFFFF");
        control.Foreground = Brush(Ink);
        control.BorderBrush = Brush(Stroke);
        control.BorderThickness = new Thickness(1);
        return control;
    }

    public static UIElement Line() => new Border { Height = 1, Background = Brush(Stroke), Margin = new Thickness(0, 16, 0, 16) };

    public static CheckBox Toggle(string vi, string en)
    {
        var check = new CheckBox
        {
            Content = String(vi, en),
            Foreground = Brush(Ink),
            Margin = new Thickness(0, 5, 0, 5),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        check.SetValue(TextPairProperty, new Bilingual(vi, en));
        return check;
    }

    /// <summary>
    /// Each item shows its label and carries the stored settings value in Tag, so SelectedValue
    /// reads and writes the value MonsterSettings keeps. The first item starts selected.
    /// </summary>
    public static ComboBox Choice(params (string Value, string Vi, string En)[] items)
    {
        var combo = new ComboBox { SelectedValuePath = nameof(FrameworkElement.Tag) };
        foreach (var item in items)
        {
            var entry = new ComboBoxItem { Content = String(item.Vi, item.En), Tag = item.Value };
            entry.SetValue(TextPairProperty, new Bilingual(item.Vi, item.En));
            combo.Items.Add(entry);
        }
        combo.SelectedIndex = 0;
        return combo;
    }

    /// <summary>A small muted caption above its input.</summary>
    public static UIElement Field(string vi, string en, UIElement input)
    {
        var label = Text(vi, en, 12, Muted, FontWeights.SemiBold);
        label.Margin = new Thickness(0, 0, 0, 6);
        return Stack(label, input);
    }

    /// <summary>Radio buttons that share a parent form one group, so Row(...) of modes needs no GroupName.</summary>
    public static RadioButton Mode(string vi, string en)
    {
        var radio = new RadioButton
        {
            Content = String(vi, en),
            Foreground = Brush(Ink),
            Margin = new Thickness(0, 0, 18, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        radio.SetValue(TextPairProperty, new Bilingual(vi, en));
        return radio;
    }

    /// <summary>0 to 100, matching the percent texts shown beside it.</summary>
    public static ProgressBar Progress() => new()
    {
        Height = 6,
        Minimum = 0,
        Maximum = 100,
        Foreground = Brush(Accent),
        Background = Brush("#E1ECE3"),
        BorderThickness = new Thickness(0),
    };

    /// <summary>
    /// Pages share one cell and start collapsed; navigation shows one at a time. Scrolling keeps
    /// long pages usable at the window's minimum height.
    /// </summary>
    public static FrameworkElement Page(UIElement content) => new ScrollViewer
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>A fixed-width left column and a right column taking the rest.</summary>
    public static UIElement Columns(double leftWidth, UIElement left, UIElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>A card around content.</summary>
    public static Border Frame(UIElement content, string background, double padding) => new()
    {
        Child = content,
        Background = Brush(background),
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(8),
        BorderBrush = Brush(Stroke),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Hands target to the window's connector under id, as a loaded markup file would, and gives a
    /// non-null name the x:Name treatment: the element's Name and an entry in the window's name
    /// scope, so FindName resolves it.
    /// </summary>
    public static T Connect<T>(Window window, int id, T target, string? name) where T : class
    {
        ((IComponentConnector)window).Connect(id, target);
        if (name is null) return target;
        if (target is FrameworkElement element) element.Name = name;
        var scope = NameScope.GetNameScope(window);
        if (scope is null)
        {
            scope = new NameScope();
            NameScope.SetNameScope(window, scope);
        }
        scope.RegisterName(name, target);
        return target;
    }
}

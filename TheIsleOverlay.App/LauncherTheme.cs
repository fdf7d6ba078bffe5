/*
 * Applies one dark charcoal and green palette to the launcher, overlay, setup and HUD windows in
 * code. Most Apply methods set window-level font and colours, walk every element returned by
 * Descendants and restyle it by control type, then override specific named controls. Order inside
 * each method matters, because a later step overwrites whatever an earlier one set on the same
 * element. Colour constants are hex strings that Brush turns into a new brush on every use. The
 * overlay, setup and HUD paths null-check their named controls, while StyleHomeFields does not.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TheIsleOverlay.App;

/// <summary>
/// Production launcher presentation contract.
/// </summary>
internal static class LauncherTheme
{
    // Brand — cool dark charcoal with a logic-green accent.
    private const string Ink = "#0A1010";
    private const string Shell = "#0F1917";
    /// <summary>
    /// Six-digit values are opaque RGB. The eight-digit literals used further down put alpha first,
    /// so "#E614231F" is Surface with alpha 0xE6 (230 of 255).
    /// </summary>
    private const string Surface = "#14231F";
    private const string SurfaceRaised = "#1A2D27";
    private const string SurfaceStrong = "#20382F";
    private const string Stroke = "#365145";
    private const string Text = "#ECF4E9";
    private const string Muted = "#91A69A";
    private const string Accent = "#C6F36B";       // logic green
    private const string AccentDark = "#7DA646";   // logic green dim
    private const string AccentSoft = "#315038";   // logic green soft
    private const string Teal = "#8BD7D0";         // secondary check teal
    private const string Amber = "#F6BE62";        // warning / route
    private const string Danger = "#FF7770";       // error red

    private static readonly FontFamily UiFont = new("Segoe UI");
    private static readonly FontFamily UiStrongFont = new("Segoe UI Semibold");

    /// <summary>
    /// Parses the hex string through ColorConverter and builds a new SolidColorBrush on every call,
    /// so no brush instance is shared between controls; a string the converter cannot parse throws.
    /// </summary>
    internal static SolidColorBrush Brush(string value) => new((Color)ColorConverter.ConvertFromString(value));
    internal static Color Color(string value) => (Color)ColorConverter.ConvertFromString(value);

    internal static void ApplyHome(HomeWindow window)
    {
        ConfigureWindow(window, Shell);
        // The shell panel is painted only when the window's Content is a Panel; otherwise only the
        // window background from ConfigureWindow applies.
        if (window.Content is Panel shell) shell.Background = Brush(Shell);
        foreach (var element in Descendants(window))
        {
            // The else-if chain stops at the first matching type. Exactly four named buttons get
            // the primary accent look, and any other button is a navigation or plain button
            // depending on its Tag.
            if (element is TextBlock text) StyleText(text);
            else if (element is Button button)
                StyleButton(button, IsNavigationButton(button),
                    button == window.SteamLoginButton
                    || button == window.OpenMapButton
                    || button == window.JoinVoiceButton
                    || button == window.CreateTeamButton);
            else if (element is TextBox input) StyleInput(input);
            else if (element is PasswordBox password) StyleInput(password);
            else if (element is ComboBox combo) StyleInput(combo);
            else if (element is ProgressBar progress)
            {
                progress.Foreground = Brush(Accent);
                progress.Background = Brush(AccentSoft);
            }
            else if (element is CheckBox check)
            {
                check.Foreground = Brush(Text);
                check.FontFamily = UiFont;
                check.Margin = new Thickness(3, 4, 3, 4);
            }
            else if (element is RadioButton radio)
            {
                radio.Foreground = Brush(Text);
                radio.FontFamily = UiFont;
                radio.Margin = new Thickness(3, 4, 3, 4);
            }
            else if (element is Border border)
            {
                // Descendants also walks the visual tree, so borders inside control templates can
                // reach StyleBorder here as well as borders declared in the window.
                StyleBorder(border);
            }
        }

        // StyleText reaches a navigation icon after its button, so the icons are styled again.
        foreach (var button in Descendants(window).OfType<Button>().Where(IsNavigationButton).ToList())
            StyleNavigationIcon(button);
        // This runs after the generic pass so that StyleText does not reset the larger fonts and
        // the muted or accent colours chosen for these named fields.
        StyleHomeFields(window);
        // The initial highlight is "Map" only while MapPage is visible, and "Account" in every
        // other case.
        ApplyNavigationState(window, window.MapPage.Visibility == Visibility.Visible ? "Map" : "Account");
    }

    /// <summary>
    /// Recolours the navigation buttons so that the one whose Tag matches activePage looks
    /// selected. It overwrites the background, border and foreground that StyleButton gave the same
    /// buttons, so it can be called again on every page switch.
    /// </summary>
    internal static void ApplyNavigationState(HomeWindow window, string activePage)
    {
        foreach (var element in Descendants(window))
        {
            if (element is not Button button || !IsNavigationButton(button)) continue;
            // A null Tag yields null, which never equals activePage. The comparison ignores case,
            // so "map" still selects the button tagged "Map".
            var active = string.Equals(button.Tag?.ToString(), activePage, StringComparison.OrdinalIgnoreCase);
            button.Background = Brush(active ? AccentSoft : Surface);
            button.BorderBrush = Brush(active ? Accent : Stroke);
            button.BorderThickness = new Thickness(active ? 1.2 : 1);
            button.Foreground = Brush(active ? Accent : Text);
        }
    }

    /// <summary>
    /// Gives the overlay window a transparent background. It styles the map viewport, backdrop,
    /// route and named panels first, then runs a generic pass over all texts, text boxes and
    /// bordered elements.
    /// </summary>
    internal static void ApplyOverlay(MainWindow window)
    {
        // MainWindow is a transparent surface; only the floating map gets styling,
        // and the player-position panels float above it as translucent glass badges.
        window.Background = Brushes.Transparent;
        window.Foreground = Brush(Text);
        window.FontFamily = UiFont;
        window.FontSize = 13;
        if (window.MapViewport is not null)
        {
            // Alpha 0x22 leaves the viewport fill mostly see-through, and the accent border frames
            // the map.
            window.MapViewport.Background = Brush("#2215221D");
            window.MapViewport.BorderBrush = Brush(Accent);
            window.MapViewport.BorderThickness = new Thickness(1.5);
        }
        if (window.LargeMapBackdrop is not null)
        {
            window.LargeMapBackdrop.Background = Brush("#D9081110");
        }
        if (window.MapImage is not null) window.MapImage.Opacity = 0.96;
        if (window.RoutePath is not null)
        {
            window.RoutePath.Stroke = Brush(Amber);
            window.RoutePath.StrokeThickness = 3;
        }
        // StyleOverlayPanel returns on null itself, so these named panels need no null checks
        // here.
        StyleOverlayPanel(window.LargeMapStatus);
        StyleOverlayPanel(window.LargeMapHelp);
        StyleOverlayPanel(window.CoordinatePanel);
        StyleOverlayPanel(window.EditPanel);
        StyleOverlayPanel(window.EditHint);
        if (window.LargeMapStatusText is not null)
        {
            window.LargeMapStatusText.Foreground = Brush(Text);
            window.LargeMapStatusText.FontFamily = UiStrongFont;
        }
        if (window.EditHintText is not null)
        {
            window.EditHintText.Foreground = Brush(Accent);
            window.EditHintText.FontFamily = UiStrongFont;
        }
        // The generic pass runs after the named panels are styled, so it leaves the status and
        // edit hint texts with their own font and colour.
        foreach (var element in Descendants(window))
        {
            if (element is TextBlock text)
            {
                // Skipping these two keeps the strong font and accent colour set on them just
                // above.
                if (text == window.LargeMapStatusText || text == window.EditHintText) continue;
                text.FontFamily = UiFont;
                text.Foreground = Brush(Text);
            }
            else if (element is TextBox input)
            {
                StyleInput(input);
            }
            else if (element is Border border && border != window.MapViewport
                && border != window.LargeMapBackdrop && border.BorderThickness != new Thickness(0))
            {
                // The viewport and backdrop are excluded so they keep their accent styling.
                // Borders with zero thickness are left alone.
                border.BorderBrush = Brush(Stroke);
            }
        }
    }

    /// <summary>
    /// Setup window variant of the home styling. Its only primary button is InstallButton, and no
    /// button here is treated as navigation.
    /// </summary>
    internal static void ApplyNpcap(NpcapRequiredWindow window)
    {
        ConfigureWindow(window, Shell);
        if (window.Content is Panel shell) shell.Background = Brush(Shell);
        foreach (var element in Descendants(window))
        {
            if (element is TextBlock text) StyleText(text);
            else if (element is Button button) StyleButton(button, false, button == window.InstallButton);
            else if (element is Border border) StyleBorder(border);
            else if (element is ProgressBar progress)
            {
                progress.Foreground = Brush(Accent);
                progress.Background = Brush(AccentSoft);
            }
        }
        // These overrides come after the generic pass, which had already set every TextBlock to
        // the plain text colour and font.
        if (window.SetupStatusLabel is not null)
        {
            window.SetupStatusLabel.Foreground = Brush(Accent);
            window.SetupStatusLabel.FontFamily = UiStrongFont;
        }
        if (window.SetupDetailLabel is not null)
            window.SetupDetailLabel.Foreground = Brush(Muted);
    }

    /// <summary>
    /// Each stat has a track, the background, and a bar, the fill, in separate colours. Example:
    /// health is an Accent bar on an AccentSoft track. The final pass sets every TextBlock to the
    /// plain text colour and font.
    /// </summary>
    internal static void ApplyHealthHud(HealthHudWindow window)
    {
        window.FontFamily = UiFont;
        window.Foreground = Brush(Text);
        if (window.HudSurface is not null)
        {
            window.HudSurface.BorderBrush = Brush(Accent);
            window.HudSurface.Background = Brush("#E6101917");
            window.HudSurface.CornerRadius = new CornerRadius(12);
            window.HudSurface.Padding = new Thickness(12);
        }
        if (window.HealthTrack is not null) window.HealthTrack.Background = Brush(AccentSoft);
        if (window.StaminaTrack is not null) window.StaminaTrack.Background = Brush("#253B4A");
        if (window.HungerTrack is not null) window.HungerTrack.Background = Brush("#4A3824");
        if (window.ThirstTrack is not null) window.ThirstTrack.Background = Brush("#253D46");
        if (window.HealthBar is not null) window.HealthBar.Background = Brush(Accent);
        if (window.StaminaBar is not null) window.StaminaBar.Background = Brush(Teal);
        if (window.HungerBar is not null) window.HungerBar.Background = Brush(Amber);
        if (window.ThirstBar is not null) window.ThirstBar.Background = Brush("#73C7EF");
        if (window.CompactHeartFill is not null) window.CompactHeartFill.Fill = Brush(Accent);
        foreach (var element in Descendants(window))
        {
            if (element is TextBlock text)
            {
                text.Foreground = Brush(Text);
                text.FontFamily = UiFont;
            }
        }
    }

    /// <summary>
    /// Styles only the window font and four named shapes, and walks no descendants.
    /// </summary>
    internal static void ApplyVoiceHud(VoiceHudWindow window)
    {
        window.FontFamily = UiFont;
        if (window.HudSurface is not null)
            window.HudSurface.Background = Brushes.Transparent;
        if (window.OuterHex is not null)
            window.OuterHex.Stroke = Brush(Accent);
        if (window.InnerHex is not null)
            window.InnerHex.Fill = Brush("#A6243A2F");
        if (window.MicIcon is not null)
            window.MicIcon.Fill = Brush(Text);
    }

    internal static void ApplyKillFeed(KillFeedWindow window)
    {
        window.FontFamily = UiFont;
        window.Foreground = Brush(Text);
        StyleOverlayPanel(window.EditSurface);
        // Passes the Border that directly contains Root. If Root is null or its parent is not a
        // Border, the argument is null and nothing is styled.
        StyleOverlayPanel(window.Root?.Parent as Border);
    }

    internal static void ApplyDamageNumbers(DamageNumberWindow window)
    {
        window.FontFamily = UiStrongFont;
    }

    /// <summary>
    /// Shared by the home and setup windows. The overlay and HUD windows set their own backgrounds
    /// instead.
    /// </summary>
    private static void ConfigureWindow(Window window, string background)
    {
        window.Background = Brush(background);
        window.Foreground = Brush(Text);
        window.FontFamily = UiFont;
        window.FontSize = 13;
    }

    /// <summary>
    /// Accesses every named field directly without null checks, so each of these controls must
    /// exist on the window before ApplyHome runs.
    /// </summary>
    private static void StyleHomeFields(HomeWindow window)
    {
        window.PageTitle.FontFamily = UiStrongFont;
        window.PageTitle.FontSize = 24;
        window.PageTitle.FontWeight = FontWeights.SemiBold;
        window.PageTitle.Foreground = Brush(Text);

        window.SteamSidebarName.FontFamily = UiStrongFont;
        window.SteamSidebarName.FontSize = 14;
        window.SteamSidebarName.Foreground = Brush(Text);
        window.SteamSidebarId.FontSize = 11;
        window.SteamSidebarId.Foreground = Brush(Muted);
        window.SteamPersonaName.FontFamily = UiStrongFont;
        window.SteamPersonaName.FontSize = 20;
        window.SteamPersonaName.Foreground = Brush(Text);
        window.SteamIdText.FontSize = 11;
        window.SteamIdText.Foreground = Brush(Muted);
        window.SteamRoleText.Foreground = Brush(Accent);
        window.LauncherVersionText.Foreground = Brush(Muted);
        window.LauncherUpdateStatus.Foreground = Brush(Muted);
        window.OverlayProcessStatus.Foreground = Brush(Muted);
        window.GlobalStatus.Foreground = Brush(Accent);
        window.AccountStatus.Foreground = Brush(Muted);
        window.TeamStatus.Foreground = Brush(Muted);
        window.MumbleBridgeStatus.Foreground = Brush(Muted);
        window.SecurityMonitorStatus.Foreground = Brush(Muted);
        window.LauncherUpdateTitle.FontFamily = UiStrongFont;
        window.LauncherUpdateTitle.FontSize = 20;
        window.LauncherUpdateTitle.Foreground = Brush(Text);
        window.LauncherUpdateDetail.Foreground = Brush(Muted);
        window.LauncherUpdateStageText.Foreground = Brush(Accent);
        window.LauncherUpdatePercentText.Foreground = Brush(Accent);
        StyleOverlayPanel(window.TeamCreatedCard);
        StyleOverlayPanel(window.TeamMembersCard);
        StyleOverlayPanel(window.LanguageWelcomeOverlay);
        StyleOverlayPanel(window.LauncherUpdateOverlay);
    }

    /// <summary>
    /// A button counts as navigation only if its Tag text exactly matches one of the five page
    /// names. This match is case-sensitive, unlike the page comparison in ApplyNavigationState.
    /// </summary>
    private static bool IsNavigationButton(Button button)
    {
        var tag = button.Tag?.ToString();
        return tag is "Account" or "Map" or "Team" or "Voice" or "Settings";
    }

    private static void StyleText(TextBlock textBlock)
    {
        textBlock.FontFamily = UiFont;
        // Only very small text is raised: a size of 9 becomes 12, while 10 and above is kept.
        if (textBlock.FontSize < 10) textBlock.FontSize = 12;
        textBlock.Foreground = Brush(Text);
    }

    /// <summary>
    /// Example: a navigation button that is not primary gets size 12, a Surface background, a
    /// Stroke border and 14/10 padding. A primary button gets dark Ink text on an Accent background
    /// and border.
    /// </summary>
    private static void StyleButton(Button button, bool navigation, bool primary)
    {
        button.FontFamily = UiStrongFont;
        button.FontSize = navigation ? 12 : 13;
        button.Foreground = Brush(primary ? Ink : Text);
        button.Background = Brush(primary ? Accent : (navigation ? Surface : SurfaceRaised));
        button.BorderBrush = Brush(primary ? Accent : Stroke);
        button.BorderThickness = new Thickness(1);
        button.Cursor = System.Windows.Input.Cursors.Hand;
        button.Padding = navigation ? new Thickness(14, 10, 14, 10) : new Thickness(12, 8, 12, 8);
        if (navigation)
        {
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Margin = new Thickness(8, 3, 8, 3);
            StyleNavigationIcon(button);
        }
    }

    private static void StyleNavigationIcon(Button button)
    {
        // Replace the emoji glyph in nav buttons with a UI-consistent icon for the destination.
        var glyph = button.Tag?.ToString() switch
        {
            "Account" => "●",   // profile crest
            "Map" => "⌖",       // map position
            "Team" => "◆",      // squad diamond
            "Voice" => "◉",     // mumble bridge target
            "Settings" => "⚙",  // settings gear
            _ => "•"
        };
        // Only the first TextBlock whose text is one or two UTF-16 characters long is replaced,
        // which covers emoji made of a surrogate pair; longer label text is left as it is.
        foreach (var element in Descendants(button))
        {
            if (element is TextBlock text && text.Text.Length <= 2 && text.Text != "")
            {
                text.Text = glyph;
                text.FontFamily = new FontFamily("Segoe UI Symbol");
                text.FontSize = 15;
                text.Foreground = Brush(Accent);
                text.Margin = new Thickness(0, 0, 8, 0);
                return;
            }
        }
    }

    /// <summary>
    /// Takes Control so that TextBox, PasswordBox and ComboBox all share the same font, colours,
    /// border and padding.
    /// </summary>
    private static void StyleInput(Control control)
    {
        control.FontFamily = UiFont;
        control.FontSize = 13;
        control.Foreground = Brush(Text);
        control.Background = Brush(Surface);
        control.BorderBrush = Brush(Stroke);
        control.BorderThickness = new Thickness(1);
        control.Padding = new Thickness(10, 7, 10, 7);
    }

    private static void StyleBorder(Border border)
    {
        if (border.BorderThickness != new Thickness(0)) border.BorderBrush = Brush(Stroke);
        // Only opaque or partly opaque solid backgrounds are replaced, so transparent, gradient or
        // image backgrounds keep their look.
        if (border.Background is SolidColorBrush brush && brush.Color.A > 0)
            border.Background = Brush(Surface);
        // Rounds only borders that are visible and still square-cornered, so radii already set
        // elsewhere are kept.
        if (border.CornerRadius == new CornerRadius(0) && border.BorderThickness != new Thickness(0))
            border.CornerRadius = new CornerRadius(8);
    }

    /// <summary>A floating position badge: translucent glass with a hairline border.</summary>
    private static void StyleOverlayPanel(FrameworkElement? panel)
    {
        if (panel is null) return;
        if (panel is Border border)
        {
            border.Background = Brush("#E614231F");
            border.BorderBrush = Brush(Stroke);
            border.BorderThickness = new Thickness(1);
            border.CornerRadius = new CornerRadius(10);
        }
        else if (panel is Panel container)
        {
            // A Panel has no border properties, so it gets only the glass background, and any
            // other element type is left unchanged.
            container.Background = Brush("#E614231F");
        }
    }

    // Visited-set guarded traversal over the visual and logical trees, so no node is yielded twice.
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // A single visited set serves the whole traversal. The walk is lazy, so elements are
        // produced as the caller iterates.
        return Walk(root, new HashSet<DependencyObject>());

        static IEnumerable<DependencyObject> Walk(DependencyObject root, HashSet<DependencyObject> visited)
        {
            // HashSet.Add returns false for a node already seen, which ends this branch and
            // prevents infinite recursion where the visual and logical trees overlap.
            if (!visited.Add(root)) yield break;
            yield return root;
            // Visual children are walked before logical ones, so a node that belongs to both trees
            // is yielded under whichever path reaches it first.
            if (root is System.Windows.Media.Visual)
            {
                var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (var i = 0; i < childCount; i++)
                    foreach (var child in Walk(System.Windows.Media.VisualTreeHelper.GetChild(root, i), visited))
                        yield return child;
            }
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                // Logical children can be plain objects such as strings, which are skipped because
                // only DependencyObjects can be walked.
                if (child is DependencyObject dependencyObject)
                    foreach (var descendant in Walk(dependencyObject, visited))
                        yield return descendant;
            }
        }
    }
}

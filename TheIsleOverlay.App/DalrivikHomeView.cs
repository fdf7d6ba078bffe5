/*
 * Builds the whole Dalrivik Arena launcher screen in code on a HomeWindow and keeps two per-window
 * lookups for later updates. Build sets up the borderless window frame and lays out a four-row
 * shell: title bar, navigation bar, page content and status bar. It fills the five pages through
 * the Build* helpers, stacks two hidden modal overlays on top and finally highlights the Map tab.
 * Most controls pass through DalrivikUi.Connect with a numeric id and are stored on the window's
 * fields, so other code reaches them there. SetNavigation and ApplyLanguage are meant to run after
 * Build; they read the navigation buttons and map preview that Build saved in weak tables keyed by
 * the window, and return without effect for a window Build never saw.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace TheIsleOverlay.App;

/// <summary>
/// Holds no state besides the two weak tables below. Every method except PasswordField takes the
/// window as its first argument and works only on that window.
/// </summary>
internal static class DalrivikHomeView
{
    /// <summary>
    /// Maps each window to its navigation buttons, keyed by page name ("Map", "Team", "Voice",
    /// "Account", "Settings"). ConditionalWeakTable holds the window weakly, so an entry lives only
    /// as long as its window and the table never keeps a closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<HomeWindow, Dictionary<string, System.Windows.Controls.Button>> Navigation = new();
    /// <summary>
    /// Keeps the map preview Image of each window so ApplyLanguage can swap its bitmap without
    /// searching the visual tree; keyed weakly in the same way as Navigation.
    /// </summary>
    private static readonly ConditionalWeakTable<HomeWindow, System.Windows.Controls.Image> MapPreviews = new();

    /// <summary>
    /// Must run once per window, before SetNavigation or ApplyLanguage. ConditionalWeakTable.Add
    /// throws ArgumentException when the key is already present, so a second Build on the same
    /// window stops at Navigation.Add. The steps run in this order: window chrome, shell rows,
    /// title bar, navigation, header, pages, status bar and then the modals, which come last so
    /// they draw above the rest. Content is assigned only once the tree is complete.
    /// </summary>
    internal static void Build(HomeWindow w)
    {
        DalrivikUi.Install(w);
        w.Title = "Dalrivik Arena Launcher";
        w.Width = 1140;
        w.Height = 780;
        // The 930 by 640 minimum sits below the 1140 by 780 opening size. The three fixed rows
        // take 66 + 56 + 36 = 158 px, so at minimum height the page row keeps roughly 640 - 158 =
        // 482 px.
        w.MinWidth = 930;
        w.MinHeight = 640;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.ResizeMode = ResizeMode.CanResizeWithGrip;
        // With CaptionHeight 0, no part of the client area acts as a draggable caption by default,
        // and a zero glass frame draws no system frame. The 6 px ResizeBorderThickness still lets
        // the edges resize the window. The title bar and the window buttons below are therefore
        // drawn by this method.
        System.Windows.Shell.WindowChrome.SetWindowChrome(w, new System.Windows.Shell.WindowChrome
        {
            CaptionHeight = 0,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(6),
            CornerRadius = new CornerRadius(0),
        });
        ((System.Windows.Markup.IComponentConnector)w).Connect(1, w);

        // Root holds the shell and, later, the two modal overlays, all in one cell. Children added
        // later draw on top, which is why BuildModals runs after the shell is filled.
        var root = new Grid();
        var shell = new Grid();
        root.Children.Add(shell);
        // Row heights are 66 for the title bar, 56 for navigation, star for the page content and
        // 36 for the status bar. Only the third row grows or shrinks with the window.
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(66) });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56) });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });

        var titleBar = new Grid { Background = DalrivikUi.Brush("#FFFFFF"), Margin = new Thickness(0) };
        ((System.Windows.Markup.IComponentConnector)w).Connect(2, titleBar);
        // The star column gives the brand the spare width on the left. The auto column keeps the
        // window controls at their natural width on the right.
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The cast on brand.Children[1] just below assumes that Row keeps its arguments in order
        // and that Text returns a TextBlock. Swapping the Row arguments would make that cast throw
        // InvalidCastException.
        var brand = DalrivikUi.Row(DalrivikUi.Logo(42), DalrivikUi.Text("DALRIVIK ARENA", "DALRIVIK ARENA", 20, "#1C3028", FontWeights.Bold));
        brand.Margin = new Thickness(24, 0, 0, 0);
        ((TextBlock)brand.Children[1]).Margin = new Thickness(12, 0, 0, 0);
        titleBar.Children.Add(brand);
        w.SteamSidebarAvatar = DalrivikUi.Connect(w, 14, new System.Windows.Controls.Image { Width = 32, Height = 32, Stretch = System.Windows.Media.Stretch.UniformToFill }, nameof(w.SteamSidebarAvatar));
        // The fallback icon is added first and the avatar image second, in the same cell. The
        // image covers the icon once it has a source, and the icon shows through while it has
        // none.
        var sidebarAvatarHost = new Grid();
        sidebarAvatarHost.Children.Add(DalrivikUi.Icon("account", 16));
        sidebarAvatarHost.Children.Add(w.SteamSidebarAvatar!);
        // ClipToBounds keeps any overflow of the 32 px UniformToFill image inside the 34 by 34
        // box.
        var sidebarAvatar = new Border { Background = DalrivikUi.Brush("#E1ECE3"), Width = 34, Height = 34, CornerRadius = new CornerRadius(4), Child = sidebarAvatarHost, ClipToBounds = true };
        w.SteamSidebarName = DalrivikUi.Connect(w, 15, DalrivikUi.Dynamic(13), nameof(w.SteamSidebarName));
        w.SteamSidebarName.FontWeight = FontWeights.SemiBold;
        // A 145 px cap, a single line and an ellipsis stop a long Steam name from pushing the
        // language and window buttons off the title bar.
        w.SteamSidebarName.MaxWidth = 145;
        w.SteamSidebarName.TextTrimming = TextTrimming.CharacterEllipsis;
        w.SteamSidebarName.TextWrapping = TextWrapping.NoWrap;
        w.SteamSidebarId = DalrivikUi.Connect(w, 16, DalrivikUi.Dynamic(10, "#687E72"), nameof(w.SteamSidebarId));
        var sidebarIdentity = DalrivikUi.Stack(w.SteamSidebarName, w.SteamSidebarId);
        sidebarIdentity.Margin = new Thickness(9, 0, 16, 0);
        sidebarIdentity.VerticalAlignment = VerticalAlignment.Center;
        w.VietnameseLanguageButton = DalrivikUi.Connect(w, 5, DalrivikUi.Button("VI", "VI"), nameof(w.VietnameseLanguageButton));
        // The Tag holds the language code. The welcome overlay's two buttons use the same "vi" and
        // "en" codes.
        w.VietnameseLanguageButton.Tag = "vi";
        w.VietnameseLanguageButton.MinHeight = 32;
        w.VietnameseLanguageButton.Padding = new Thickness(9, 5, 9, 5);
        w.EnglishLanguageButton = DalrivikUi.Connect(w, 6, DalrivikUi.Button("EN", "EN"), nameof(w.EnglishLanguageButton));
        w.EnglishLanguageButton.Tag = "en";
        w.EnglishLanguageButton.MinHeight = 32;
        w.EnglishLanguageButton.Padding = new Thickness(9, 5, 9, 5);
        w.EnglishLanguageButton.Margin = new Thickness(3, 0, 12, 0);
        // Minimize and close go through Connect with no field name, so this method stores neither
        // on the window and attaches no Click handler to them. Maximize skips Connect and gets its
        // handler right here.
        var minimize = DalrivikUi.Connect(w, 7, DalrivikUi.IconButton("minus", "Thu nhỏ", "Minimize"), null);
        var maximize = DalrivikUi.IconButton("resize", "Phóng to / khôi phục", "Maximize / Restore");
        // Maximized goes back to Normal; any other state, in practice Normal, becomes Maximized.
        maximize.Click += (_, _) => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        maximize.Margin = new Thickness(4, 0, 0, 0);
        var close = DalrivikUi.Connect(w, 8, DalrivikUi.IconButton("close", "Đóng", "Close"), null);
        close.Margin = new Thickness(4, 0, 12, 0);
        // Left to right the controls are: avatar, name and id, VI, EN, minimize, maximize, close.
        var windowControls = DalrivikUi.Row(sidebarAvatar, sidebarIdentity, w.VietnameseLanguageButton, w.EnglishLanguageButton, minimize, maximize, close);
        windowControls.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(windowControls, 1);
        titleBar.Children.Add(windowControls);
        shell.Children.Add(titleBar);

        // Only the bottom edge has a 1 px border, which separates the navigation bar from the page
        // content.
        var navBar = new Border { Background = DalrivikUi.Brush("#FFFFFF"), BorderBrush = DalrivikUi.Brush("#D5E0D6"), BorderThickness = new Thickness(0, 0, 0, 1) };
        Grid.SetRow(navBar, 1);
        shell.Children.Add(navBar);
        // The first column takes the page buttons and the auto column pins the Discord link to the
        // right edge.
        var nav = new Grid { Margin = new Thickness(24, 0, 24, 0) };
        nav.ColumnDefinitions.Add(new ColumnDefinition());
        nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navBar.Child = nav;
        var navButtons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
        var navMap = new Dictionary<string, System.Windows.Controls.Button>();
        // Each tuple holds the page key, the Vietnamese label, the English label, the icon name
        // and the Connect id. The key becomes the button name ("Nav" + page, e.g. "NavTeam"), its
        // Tag and its dictionary key. SetNavigation therefore needs these exact strings: "Team"
        // matches, "team" does not. The array order is the on-screen order.
        foreach (var (page, vi, en, icon, connectionId) in new[]
        {
            ("Map", "Trạm HUD", "HUD Station", "map", 10),
            ("Team", "Đồng đội", "Team", "team", 11),
            ("Voice", "Giọng nói", "Voice", "voice", 12),
            ("Account", "Tài khoản", "Account", "account", 9),
            ("Settings", "Cài đặt", "Settings", "settings", 13),
        })
        {
            var button = DalrivikUi.Connect(w, connectionId, DalrivikUi.Button(vi, en, icon), "Nav" + page);
            button.Tag = page;
            button.Margin = new Thickness(0, 8, 8, 8);
            button.Padding = new Thickness(14, 6, 14, 6);
            button.MinHeight = 36;
            // With no border, the active tab shows only through the background and foreground
            // colours that SetNavigation sets.
            button.BorderThickness = new Thickness(0);
            navButtons.Children.Add(button);
            // An indexer write, so a repeated key would replace the earlier button in the map
            // while both buttons stayed on screen.
            navMap[page] = button;
        }
        // This is the first per-window Add in Build and the point where a second Build on the same
        // window throws.
        Navigation.Add(w, navMap);
        nav.Children.Add(navButtons);
        // The Discord link has a transparent background and no border, and sits in the right
        // column. This method gives it no Click handler.
        var discordLink = DalrivikUi.Connect(w, 17, DalrivikUi.IconButton("link", "Discord", "Discord"), null);
        discordLink.Background = Brushes.Transparent;
        discordLink.BorderThickness = new Thickness(0);
        discordLink.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(discordLink, 1);
        nav.Children.Add(discordLink);

        // An auto row holds the header and a star row holds the pages. The bottom margin is zero,
        // so pages run down to the status bar.
        var contentFrame = new Grid { Margin = new Thickness(32, 26, 24, 0) };
        contentFrame.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        contentFrame.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(contentFrame, 2);
        shell.Children.Add(contentFrame);

        var header = new Grid { Margin = new Thickness(0, 0, 0, 26) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The page title sits in the left column of the header. The overlay status dot and text
        // sit in the auto column on the right.
        w.PageTitle = DalrivikUi.Connect(w, 18, DalrivikUi.Dynamic(26), nameof(w.PageTitle));
        w.PageTitle.FontWeight = FontWeights.SemiBold;
        // Uses the same Vietnamese and English pair as the Map tab, so the title and the
        // highlighted tab agree at startup.
        w.PageTitle.Text = DalrivikUi.String("Trạm HUD", "HUD Station");
        header.Children.Add(w.PageTitle);
        // The dot starts in the same grey as the status text beside it. Nothing in this method
        // recolours it.
        w.OverlayStatusDot = DalrivikUi.Connect(w, 19, new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = DalrivikUi.Brush("#687E72"), Margin = new Thickness(0, 0, 8, 0) }, nameof(w.OverlayStatusDot));
        w.OverlayProcessStatus = DalrivikUi.Connect(w, 20, DalrivikUi.Dynamic(12, "#687E72"), nameof(w.OverlayProcessStatus));
        var overlayStatus = DalrivikUi.Row(w.OverlayStatusDot, w.OverlayProcessStatus);
        overlayStatus.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(overlayStatus, 1);
        header.Children.Add(overlayStatus);
        contentFrame.Children.Add(header);

        // All five pages share one cell of contentArea and overlap there. Each page's Visibility
        // decides what shows.
        var contentArea = new Grid();
        Grid.SetRow(contentArea, 1);
        contentFrame.Children.Add(contentArea);
        // These calls must come before the loop below, because the loop reads the page fields they
        // assign.
        BuildMap(w);
        BuildAccount(w);
        BuildTeam(w);
        BuildVoice(w);
        BuildSettings(w);
        foreach (var page in new[] { w.MapPage, w.AccountPage, w.TeamPage, w.VoicePage, w.SettingsPage })
            contentArea.Children.Add(page);
        // Map is the starting page, which matches the SetNavigation(w, "Map") call at the end of
        // Build.
        w.MapPage.Visibility = Visibility.Visible;

        var status = new Grid { Margin = new Thickness(24, 0, 24, 0) };
        status.ColumnDefinitions.Add(new ColumnDefinition());
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetRow(status, 3);
        shell.Children.Add(status);
        // One line with an ellipsis keeps long messages from wrapping out of the 36 px status row.
        w.GlobalStatus = DalrivikUi.Connect(w, 75, DalrivikUi.Dynamic(11, "#687E72"), nameof(w.GlobalStatus));
        w.GlobalStatus.TextWrapping = TextWrapping.NoWrap;
        w.GlobalStatus.TextTrimming = TextTrimming.CharacterEllipsis;
        status.Children.Add(w.GlobalStatus);
        w.LauncherVersionText = DalrivikUi.Connect(w, 3, DalrivikUi.Dynamic(11, "#687E72"), nameof(w.LauncherVersionText));
        w.LauncherUpdateStatus = DalrivikUi.Connect(w, 4, DalrivikUi.Dynamic(11, "#687E72"), nameof(w.LauncherUpdateStatus));
        // Capped at 250 px on a single line, so update messages cannot crowd the version text or
        // GlobalStatus.
        w.LauncherUpdateStatus.MaxWidth = 250;
        w.LauncherUpdateStatus.TextTrimming = TextTrimming.CharacterEllipsis;
        w.LauncherUpdateStatus.TextWrapping = TextWrapping.NoWrap;
        var version = DalrivikUi.Row(w.LauncherVersionText, w.LauncherUpdateStatus);
        Grid.SetColumn(version, 1);
        status.Children.Add(version);

        // Runs after the shell is already in root, so both overlays become later children of root
        // and draw above it.
        BuildModals(w, root);

        w.Content = root;
        // Safe to call here because Navigation already holds this window's buttons. It paints the
        // Map tab as active and the others as inactive.
        SetNavigation(w, "Map");
    }

    /// <summary>
    /// Fills the left column with launch and HUD buttons, a hidden progress bar, seven toggles and
    /// the vitals layout choice. The right column shows the map preview, which is also registered
    /// in MapPreviews for ApplyLanguage.
    /// </summary>
    private static void BuildMap(HomeWindow w)
    {
        var actions = new StackPanel { Margin = new Thickness(0, 0, 30, 0) };
        var inGameTitle = DalrivikUi.Text("Trong game", "In Game", 16, "#1C3028", FontWeights.SemiBold);
        inGameTitle.Margin = new Thickness(0, 0, 0, 16);
        actions.Children.Add(inGameTitle);
        w.LaunchGameButton = DalrivikUi.Connect(w, 86, DalrivikUi.Button("Mở The Isle", "Open The Isle", "play", true), nameof(w.LaunchGameButton));
        actions.Children.Add(w.LaunchGameButton);
        w.OpenMapButton = DalrivikUi.Connect(w, 31, DalrivikUi.Button("Bật HUD", "Start HUD", "play", true), nameof(w.OpenMapButton));
        actions.Children.Add(w.OpenMapButton);
        // Starts indeterminate and collapsed; this method never makes it visible.
        w.OverlayLoadingProgress = DalrivikUi.Connect(w, 32, DalrivikUi.Progress(), nameof(w.OverlayLoadingProgress));
        w.OverlayLoadingProgress.IsIndeterminate = true;
        w.OverlayLoadingProgress.Visibility = Visibility.Collapsed;
        w.OverlayLoadingProgress.Margin = new Thickness(0, 8, 0, 0);
        actions.Children.Add(w.OverlayLoadingProgress);
        w.EditOverlayButton = DalrivikUi.Connect(w, 33, DalrivikUi.Button("Bố trí HUD", "Arrange HUD", "edit"), nameof(w.EditOverlayButton));
        w.EditOverlayButton.Margin = new Thickness(0, 8, 0, 0);
        actions.Children.Add(w.EditOverlayButton);
        actions.Children.Add(DalrivikUi.Line());
        w.ShowMapCheck = DalrivikUi.Connect(w, 34, DalrivikUi.Toggle("Bản đồ", "Map"), nameof(w.ShowMapCheck));
        w.ShowHealthHudCheck = DalrivikUi.Connect(w, 35, DalrivikUi.Toggle("Chỉ số khủng long", "Dinosaur Vitals"), nameof(w.ShowHealthHudCheck));
        w.ShowKillFeedCheck = DalrivikUi.Connect(w, 36, DalrivikUi.Toggle("Hạ gục", "Kill Feed"), nameof(w.ShowKillFeedCheck));
        w.ShowDamageCheck = DalrivikUi.Connect(w, 37, DalrivikUi.Toggle("Sát thương", "Damage Numbers"), nameof(w.ShowDamageCheck));
        // These three toggles skip Connect and get only their Name set. They are still added to
        // the same stack in the loop below.
        w.ShowPrimeHudCheck = DalrivikUi.Toggle("Nhiệm vụ Prime", "Prime Missions");
        w.ShowPrimeHudCheck.Name = nameof(w.ShowPrimeHudCheck);
        w.ShowZonesOnMinimapCheck = DalrivikUi.Toggle("Khu trên minimap", "Zones on Minimap");
        w.ShowZonesOnMinimapCheck.Name = nameof(w.ShowZonesOnMinimapCheck);
        w.ShowBossCheck = DalrivikUi.Toggle("Boss", "Boss");
        w.ShowBossCheck.Name = nameof(w.ShowBossCheck);
        // The array order is the on-screen order of the seven toggles.
        foreach (var check in new[] { w.ShowMapCheck, w.ShowHealthHudCheck, w.ShowKillFeedCheck, w.ShowDamageCheck, w.ShowPrimeHudCheck, w.ShowZonesOnMinimapCheck, w.ShowBossCheck })
            actions.Children.Add(check);
        actions.Children.Add(DalrivikUi.Line());
        // Each tuple holds a key followed by Vietnamese and English text, the same shape as the
        // navigation tuples.
        w.HealthHudModeInput = DalrivikUi.Connect(w, 38, DalrivikUi.Choice(("Detailed", "Chi tiết", "Detailed"), ("Compact", "Tối giản", "Compact")), nameof(w.HealthHudModeInput));
        actions.Children.Add(DalrivikUi.Field("Kiểu chỉ số", "Vitals Layout", w.HealthHudModeInput));

        // The source is a pack URI into the VNArenaLauncher assembly's Assets folder. The file
        // name comes from LocalizedMapAsset.ResourceName with the current language code.
        // ApplyLanguage builds the same expression, so both places must change together.
        var preview = new System.Windows.Controls.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/VNArenaLauncher;component/Assets/" + LocalizedMapAsset.ResourceName(DalrivikUi.String("vi", "en"), true))),
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        // Saves the preview for ApplyLanguage, keyed weakly by this window.
        MapPreviews.Add(w, preview);
        // The height is fixed at 425 px with clipping. Uniform stretch in the image keeps its
        // aspect ratio, so any spare space shows this background colour.
        var previewGrid = new Grid { ClipToBounds = true, Height = 425, Background = DalrivikUi.Brush("#E2EAE1") };
        previewGrid.Children.Add(preview);
        var map = DalrivikUi.Stack(DalrivikUi.Text("GATEWAY", "GATEWAY", 14, "#1C3028", FontWeights.SemiBold), previewGrid);
        previewGrid.Margin = new Thickness(0, 12, 0, 0);
        w.MapPage = DalrivikUi.Connect(w, 30, DalrivikUi.Page(DalrivikUi.Columns(310, actions, map)), nameof(w.MapPage));
    }

    /// <summary>
    /// Lays out the profile (an 88 px avatar over a fallback icon, plus name, id and role), then
    /// the sign-in and sign-out buttons and a status line. It starts in the signed-out state:
    /// sign-in is visible and sign-out is collapsed. This method never swaps them.
    /// </summary>
    private static void BuildAccount(HomeWindow w)
    {
        w.SteamAvatarFallback = DalrivikUi.Connect(w, 22, DalrivikUi.Icon("account", 28), nameof(w.SteamAvatarFallback));
        w.SteamAvatar = DalrivikUi.Connect(w, 23, new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.UniformToFill }, nameof(w.SteamAvatar));
        var avatarHost = new Grid { Width = 88, Height = 88, Background = DalrivikUi.Brush("#DDEFE3") };
        // The fallback icon sits under the image in one cell, as in the title bar avatar, so the
        // icon shows until the image has a source.
        avatarHost.Children.Add(w.SteamAvatarFallback);
        avatarHost.Children.Add(w.SteamAvatar);
        w.SteamPersonaName = DalrivikUi.Connect(w, 24, DalrivikUi.Dynamic(24), nameof(w.SteamPersonaName));
        w.SteamPersonaName.FontWeight = FontWeights.SemiBold;
        w.SteamIdText = DalrivikUi.Connect(w, 25, DalrivikUi.Dynamic(13, "#687E72"), nameof(w.SteamIdText));
        w.SteamIdText.Margin = new Thickness(0, 8, 0, 8);
        w.SteamRoleText = DalrivikUi.Connect(w, 26, DalrivikUi.Dynamic(11, "#16845C"), nameof(w.SteamRoleText));
        var identity = DalrivikUi.Stack(w.SteamPersonaName, w.SteamIdText, w.SteamRoleText);
        identity.Margin = new Thickness(22, 0, 0, 0);
        var profile = DalrivikUi.Row(avatarHost, identity);
        profile.Margin = new Thickness(0, 10, 0, 28);
        w.SteamLoginButton = DalrivikUi.Connect(w, 27, DalrivikUi.Button("Đăng nhập Steam", "Sign In with Steam", "join", true), nameof(w.SteamLoginButton));
        w.SteamLoginButton.HorizontalAlignment = HorizontalAlignment.Left;
        w.LogoutSteamButton = DalrivikUi.Connect(w, 28, DalrivikUi.Button("Đăng xuất", "Sign Out", "leave"), nameof(w.LogoutSteamButton));
        w.LogoutSteamButton.HorizontalAlignment = HorizontalAlignment.Left;
        w.LogoutSteamButton.Visibility = Visibility.Collapsed;
        w.AccountStatus = DalrivikUi.Connect(w, 29, DalrivikUi.Dynamic(13, "#687E72"), nameof(w.AccountStatus));
        w.AccountStatus.Margin = new Thickness(0, 18, 0, 0);
        var stack = DalrivikUi.Stack(profile, DalrivikUi.Line(), w.SteamLoginButton, w.LogoutSteamButton, w.AccountStatus);
        // Keeps the account column from stretching across very wide windows.
        stack.MaxWidth = 850;
        w.AccountPage = DalrivikUi.Connect(w, 21, DalrivikUi.Page(stack), nameof(w.AccountPage));
    }

    /// <summary>
    /// The left column handles the team display name with its save button, joining by code and
    /// password, creating a team with a new password, and a status line. The right pane holds the
    /// minimap toggle, the created-code card, the member card and the empty state. It starts in the
    /// no-team state: both cards are collapsed and the empty state is shown.
    /// </summary>
    private static void BuildTeam(HomeWindow w)
    {
        // TextBox.MaxLength caps only what the user types at 32 characters; text assigned in code
        // is not cut.
        w.TeamNameInput = DalrivikUi.Connect(w, 55, DalrivikUi.Input(new System.Windows.Controls.TextBox { MaxLength = 32 }), nameof(w.TeamNameInput));
        w.SaveTeamNameButton = DalrivikUi.Connect(w, 56, DalrivikUi.IconButton("save", "Lưu tên", "Save Name"), nameof(w.SaveTeamNameButton));
        var teamNameRow = new Grid();
        teamNameRow.ColumnDefinitions.Add(new ColumnDefinition());
        // A fixed 50 px column holds the save icon button and the text box takes the rest of the
        // width.
        teamNameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
        teamNameRow.Children.Add(w.TeamNameInput);
        Grid.SetColumn(w.SaveTeamNameButton, 1);
        teamNameRow.Children.Add(w.SaveTeamNameButton);

        var users = new StackPanel { Margin = new Thickness(0, 0, 30, 0) };
        users.Children.Add(DalrivikUi.Text("Tên trong đội", "Team Display Name", 12, "#687E72"));
        teamNameRow.Margin = new Thickness(0, 8, 0, 0);
        users.Children.Add(teamNameRow);
        users.Children.Add(DalrivikUi.Line());
        w.TeamCodeInput = DalrivikUi.Connect(w, 40, DalrivikUi.Input(new System.Windows.Controls.TextBox { MaxLength = 32 }), nameof(w.TeamCodeInput));
        users.Children.Add(DalrivikUi.Field("Mã đội", "Team Code", w.TeamCodeInput));
        // PasswordBox has no placeholder of its own, so PasswordField lays a hint text over it.
        w.TeamPasswordInput = DalrivikUi.Connect(w, 41, DalrivikUi.Input(new System.Windows.Controls.PasswordBox()), nameof(w.TeamPasswordInput));
        w.TeamPasswordPlaceholder = DalrivikUi.Connect(w, 42, DalrivikUi.Text("Mật khẩu", "Password", 13, "#687E72"), nameof(w.TeamPasswordPlaceholder));
        users.Children.Add(PasswordField(w.TeamPasswordInput, w.TeamPasswordPlaceholder));
        var join = DalrivikUi.Connect(w, 43, DalrivikUi.Button("Vào đội", "Join Team", "join", true), null);
        join.Margin = new Thickness(0, 10, 0, 0);
        users.Children.Add(join);
        users.Children.Add(DalrivikUi.Line());
        w.CreateTeamPasswordInput = DalrivikUi.Connect(w, 45, DalrivikUi.Input(new System.Windows.Controls.PasswordBox()), nameof(w.CreateTeamPasswordInput));
        w.CreateTeamPasswordPlaceholder = DalrivikUi.Connect(w, 46, DalrivikUi.Text("Mật khẩu đội mới", "New Team Password", 13, "#687E72"), nameof(w.CreateTeamPasswordPlaceholder));
        users.Children.Add(PasswordField(w.CreateTeamPasswordInput, w.CreateTeamPasswordPlaceholder));

        w.CreateTeamButton = DalrivikUi.Connect(w, 47, DalrivikUi.Button("Tạo đội", "Create Team", "plus"), nameof(w.CreateTeamButton));
        w.CreateTeamButton.Margin = new Thickness(0, 10, 0, 0);
        users.Children.Add(w.CreateTeamButton);
        w.TeamStatus = DalrivikUi.Connect(w, 57, DalrivikUi.Dynamic(12, "#687E72"), nameof(w.TeamStatus));
        w.TeamStatus.Margin = new Thickness(0, 14, 0, 0);
        users.Children.Add(w.TeamStatus);

        var pane = new StackPanel();
        w.ShowTeammatesOnMinimapCheck = DalrivikUi.Connect(w, 44, DalrivikUi.Toggle("Hiện đồng đội trên bản đồ", "Show Teammates on Map"), nameof(w.ShowTeammatesOnMinimapCheck));
        pane.Children.Add(w.ShowTeammatesOnMinimapCheck);
        pane.Children.Add(DalrivikUi.Line());
        w.CreatedTeamCodeText = DalrivikUi.Connect(w, 49, DalrivikUi.Dynamic(22, "#16845C"), nameof(w.CreatedTeamCodeText));
        var copy = DalrivikUi.Connect(w, 50, DalrivikUi.IconButton("copy", "Sao chép mã đội", "Copy Team Code"), null);
        // The copy button is docked right and added before the code text. The DockPanel's last
        // child fills the remaining width, so the order of the two Add calls matters.
        var code = new DockPanel();
        DockPanel.SetDock(copy, Dock.Right);
        code.Children.Add(copy);
        code.Children.Add(w.CreatedTeamCodeText);
        w.TeamCreatedCard = DalrivikUi.Connect(w, 48, DalrivikUi.Frame(code, "#E7F3E9", 16), nameof(w.TeamCreatedCard));
        w.TeamCreatedCard.Visibility = Visibility.Collapsed;
        w.TeamCreatedCard.Margin = new Thickness(0, 0, 0, 16);
        pane.Children.Add(w.TeamCreatedCard);
        w.TeamMemberCount = DalrivikUi.Connect(w, 52, DalrivikUi.Dynamic(14), nameof(w.TeamMemberCount));
        w.LeaveTeamButton = DalrivikUi.Connect(w, 53, DalrivikUi.IconButton("leave", "Rời đội", "Leave Team"), nameof(w.LeaveTeamButton));
        // This uses the same DockPanel pattern as the code card: the leave button is pinned right
        // and the member count fills the rest.
        var header = new DockPanel();
        DockPanel.SetDock(w.LeaveTeamButton, Dock.Right);
        header.Children.Add(w.LeaveTeamButton);
        header.Children.Add(w.TeamMemberCount);
        w.TeamMembersList = DalrivikUi.Connect(w, 54, new StackPanel { Margin = new Thickness(0, 16, 0, 0) }, nameof(w.TeamMembersList));
        w.TeamMembersCard = DalrivikUi.Connect(w, 51, new Border { Child = DalrivikUi.Stack(header, w.TeamMembersList), Visibility = Visibility.Collapsed }, nameof(w.TeamMembersCard));
        pane.Children.Add(w.TeamMembersCard);
        // The cast on emptyState.Children[1] just below targets the "No team yet" text and relies
        // on Stack keeping its arguments in order.
        var emptyState = DalrivikUi.Stack(DalrivikUi.Icon("team", 28, "#687E72"), DalrivikUi.Text("Chưa vào đội", "No team yet", 15, "#687E72"));
        ((FrameworkElement)emptyState.Children[1]).Margin = new Thickness(0, 12, 0, 0);
        emptyState.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.VerticalAlignment = VerticalAlignment.Center;
        // The fixed 260 px height gives the centred icon and text room inside the pane. This grid
        // skips Connect and is assigned to the window field directly.
        w.TeamEmptyState = new Grid { Height = 260 };
        w.TeamEmptyState.Children.Add(emptyState);
        pane.Children.Add(w.TeamEmptyState);
        w.TeamPage = DalrivikUi.Connect(w, 39, DalrivikUi.Page(DalrivikUi.Columns(340, users, pane)), nameof(w.TeamPage));
    }

    /// <summary>
    /// Puts the hint text over the password box in one grid cell, with a 12 px inset.
    /// IsHitTestVisible false lets clicks pass through the text to the box underneath. Hiding the
    /// hint while the user types is not handled here.
    /// </summary>
    private static FrameworkElement PasswordField(System.Windows.Controls.PasswordBox input, TextBlock placeholder)
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        grid.Children.Add(input);
        placeholder.Margin = new Thickness(12, 0, 0, 0);
        placeholder.IsHitTestVisible = false;
        grid.Children.Add(placeholder);
        return grid;
    }

    /// <summary>
    /// The left column holds the connect button, the bridge status and the input and output device
    /// lists. The right column holds the three microphone mode options, a hotkey field for each
    /// mode and the in-game voice indicator toggle.
    /// </summary>
    private static void BuildVoice(HomeWindow w)
    {
        w.JoinVoiceButton = DalrivikUi.Connect(w, 59, DalrivikUi.Button("Kết nối Voice", "Connect Voice", "voice", true), nameof(w.JoinVoiceButton));
        w.JoinVoiceButton.HorizontalAlignment = HorizontalAlignment.Left;
        w.MumbleBridgeStatus = DalrivikUi.Connect(w, 60, DalrivikUi.Dynamic(12, "#687E72"), nameof(w.MumbleBridgeStatus));
        w.MumbleBridgeStatus.Margin = new Thickness(0, 12, 0, 0);
        w.VoiceInputDeviceInput = DalrivikUi.Connect(w, 61, DalrivikUi.Input(new System.Windows.Controls.ComboBox()), nameof(w.VoiceInputDeviceInput));
        w.VoiceOutputDeviceInput = DalrivikUi.Connect(w, 62, DalrivikUi.Input(new System.Windows.Controls.ComboBox()), nameof(w.VoiceOutputDeviceInput));
        w.PttModeRadio = DalrivikUi.Connect(w, 63, DalrivikUi.Mode("Nhấn để nói", "Push to Talk"), nameof(w.PttModeRadio));
        w.ContinuousModeRadio = DalrivikUi.Connect(w, 64, DalrivikUi.Mode("Luôn bật", "Continuous"), nameof(w.ContinuousModeRadio));
        w.MutedModeRadio = DalrivikUi.Connect(w, 65, DalrivikUi.Mode("Tắt mic", "Muted"), nameof(w.MutedModeRadio));
        w.ShowVoiceHudCheck = DalrivikUi.Connect(w, 66, DalrivikUi.Toggle("Biểu tượng Voice trong game", "Voice Indicator in Game"), nameof(w.ShowVoiceHudCheck));
        w.VoicePttHotkeyInput = DalrivikUi.Connect(w, 67, DalrivikUi.Input(new HotkeyCaptureBox()), nameof(w.VoicePttHotkeyInput));
        w.VoiceContinuousHotkeyInput = DalrivikUi.Connect(w, 68, DalrivikUi.Input(new HotkeyCaptureBox()), nameof(w.VoiceContinuousHotkeyInput));
        w.VoiceMuteHotkeyInput = DalrivikUi.Connect(w, 69, DalrivikUi.Input(new HotkeyCaptureBox()), nameof(w.VoiceMuteHotkeyInput));
        var voice = DalrivikUi.Stack(w.JoinVoiceButton, w.MumbleBridgeStatus, DalrivikUi.Line(), DalrivikUi.Field("Micro", "Microphone", w.VoiceInputDeviceInput), DalrivikUi.Line(), DalrivikUi.Field("Âm thanh", "Output Device", w.VoiceOutputDeviceInput));
        voice.Margin = new Thickness(0, 0, 36, 0);
        // The cast on mode.Children[1] after this call targets the row of mode options, so that
        // row must stay second in this argument list.
        var mode = DalrivikUi.Stack(
            DalrivikUi.Text("Chế độ micro", "Microphone Mode", 16, "#1C3028", FontWeights.SemiBold),
            DalrivikUi.Row(w.PttModeRadio, w.ContinuousModeRadio, w.MutedModeRadio),
            DalrivikUi.Line(),
            DalrivikUi.Field("Nhấn để nói", "Push to Talk", w.VoicePttHotkeyInput),
            DalrivikUi.Line(),
            DalrivikUi.Field("Luôn bật", "Continuous", w.VoiceContinuousHotkeyInput),
            DalrivikUi.Line(),
            DalrivikUi.Field("Tắt mic", "Mute", w.VoiceMuteHotkeyInput),
            DalrivikUi.Line(),
            w.ShowVoiceHudCheck
        );
        ((FrameworkElement)mode.Children[1]).Margin = new Thickness(0, 14, 0, 0);
        w.VoicePage = DalrivikUi.Connect(w, 58, DalrivikUi.Page(DalrivikUi.Columns(390, voice, mode)), nameof(w.VoicePage));
    }

    /// <summary>
    /// The left column holds the map and layout hotkeys, the minimap shape and the account
    /// protection block. The right column holds the launcher version, the install folder and its
    /// open button, auto-update, a manual update check and the update status.
    /// </summary>
    private static void BuildSettings(HomeWindow w)
    {
        w.HotkeyInput = DalrivikUi.Connect(w, 72, DalrivikUi.Input(new HotkeyCaptureBox()), nameof(w.HotkeyInput));
        w.EditHotkeyInput = DalrivikUi.Connect(w, 73, DalrivikUi.Input(new HotkeyCaptureBox()), nameof(w.EditHotkeyInput));
        w.MapShapeInput = DalrivikUi.Connect(w, 74, DalrivikUi.Choice(("Round", "Tròn", "Round"), ("Square", "Vuông", "Square")), nameof(w.MapShapeInput));
        w.SecurityMonitorStatus = DalrivikUi.Connect(w, 71, DalrivikUi.Dynamic(13, "#687E72"), nameof(w.SecurityMonitorStatus));
        w.AutoUpdateLauncherCheck = DalrivikUi.Connect(w, 90, DalrivikUi.Toggle("Tự động cập nhật launcher", "Auto-update launcher"), nameof(w.AutoUpdateLauncherCheck));
        w.SettingsLauncherVersion = DalrivikUi.Connect(w, 91, DalrivikUi.Dynamic(13, "#687E72"), nameof(w.SettingsLauncherVersion));
        w.SettingsLauncherUpdateStatus = DalrivikUi.Connect(w, 92, DalrivikUi.Dynamic(12, "#687E72"), nameof(w.SettingsLauncherUpdateStatus));
        w.SettingsLauncherInstallPath = DalrivikUi.Connect(w, 93, DalrivikUi.Dynamic(11, "#687E72"), nameof(w.SettingsLauncherInstallPath));
        // The shown path and the folder opened by the button below both come from
        // AppContext.BaseDirectory, so they always match. Wrapping keeps long paths readable.
        w.SettingsLauncherInstallPath.Text = AppContext.BaseDirectory;
        w.SettingsLauncherInstallPath.TextWrapping = TextWrapping.Wrap;
        w.SettingsLauncherInstallPath.Margin = new Thickness(0, 6, 0, 10);
        w.OpenLauncherFolderButton = DalrivikUi.Connect(w, 94, DalrivikUi.Button("Mở thư mục cài đặt", "Open installation folder", "folder"), nameof(w.OpenLauncherFolderButton));
        // This handler is attached directly here, unlike the update check button, which gets none
        // in this method.
        w.OpenLauncherFolderButton.Click += (_, _) => w.OpenLauncherFolder(AppContext.BaseDirectory);
        w.CheckLauncherUpdateButton = DalrivikUi.Connect(w, 95, DalrivikUi.Button("Kiểm tra cập nhật", "Check for updates", "refresh"), nameof(w.CheckLauncherUpdateButton));
        w.CheckLauncherUpdateButton.Margin = new Thickness(0, 8, 0, 0);
        // The note is fixed text; SecurityMonitorStatus above it is the part that changes.
        var securityNote = DalrivikUi.Text("Launcher tự tạm ẩn HUD khi phát hiện HUD khác, công cụ bắt gói tin hoặc lớp phủ lạ chạy cùng lúc với game và gửi tín hiệu cho quản trị viên.", "The launcher pauses its HUD when another HUD, packet-capture tool or unknown overlay runs next to the game and reports it to the admins.", 11, "#687E72");
        securityNote.Margin = new Thickness(0, 6, 0, 0);
        w.SecurityMonitorStatus.Margin = new Thickness(0, 8, 0, 0);
        w.SecurityMonitorStatus.TextWrapping = TextWrapping.Wrap;
        // The two leading spaces in the heading strings act as the gap after the icon in the Row.
        var account = DalrivikUi.Stack(
            DalrivikUi.Row(DalrivikUi.Icon("shield", 18), DalrivikUi.Text("  Bảo vệ tài khoản", "  Account protection", 14, "#1C3028", FontWeights.SemiBold)),
            w.SecurityMonitorStatus,
            securityNote
        );
        var keys = DalrivikUi.Stack(
            DalrivikUi.Field("Mở bản đồ", "Open Map", w.HotkeyInput),
            DalrivikUi.Line(),
            DalrivikUi.Field("Chỉnh bố trí HUD", "Edit HUD Layout", w.EditHotkeyInput),
            DalrivikUi.Line(),
            DalrivikUi.Field("Hình dạng bản đồ nhỏ", "Minimap Shape", w.MapShapeInput),
            DalrivikUi.Line(),
            account
        );
        keys.Margin = new Thickness(0, 0, 36, 0);
        var version = DalrivikUi.Stack(DalrivikUi.Row(DalrivikUi.Icon("info", 20), DalrivikUi.Text("  Launcher", "  Launcher", 16, "#1C3028", FontWeights.SemiBold)), DalrivikUi.Line(), DalrivikUi.Text("Phiên bản hiện tại", "Current version", 12, "#687E72", FontWeights.SemiBold), w.SettingsLauncherVersion, DalrivikUi.Text("Thư mục cài đặt", "Installation folder", 12, "#687E72", FontWeights.SemiBold), w.SettingsLauncherInstallPath, w.OpenLauncherFolderButton, w.AutoUpdateLauncherCheck, w.CheckLauncherUpdateButton, w.SettingsLauncherUpdateStatus);
        w.SettingsPage = DalrivikUi.Connect(w, 70, DalrivikUi.Page(DalrivikUi.Columns(390, keys, version)), nameof(w.SettingsPage));
    }

    /// <summary>
    /// Builds two full-window overlays, one for language choice and one for launcher updates. Each
    /// is a tinted grid with a centred card and starts collapsed. Both are added to root after the
    /// shell, and the update overlay goes last, so it is on top when both are visible.
    /// </summary>
    private static void BuildModals(HomeWindow w, Grid root)
    {
        // A Grid with a Background is hit-testable across its whole area. When visible, it
        // therefore blocks clicks to the shell beneath it.
        w.LanguageWelcomeOverlay = DalrivikUi.Connect(w, 76, new Grid { Background = DalrivikUi.Brush("#A6172A21"), Visibility = Visibility.Collapsed }, nameof(w.LanguageWelcomeOverlay));
        // These buttons carry the same "vi" and "en" Tag codes as the title bar language buttons.
        var vi = DalrivikUi.Connect(w, 77, DalrivikUi.Button("Tiếng Việt", "Tiếng Việt", null, true), null); vi.Tag = "vi";
        var en = DalrivikUi.Connect(w, 78, DalrivikUi.Button("English", "English"), null); en.Tag = "en"; en.Margin = new Thickness(8, 0, 0, 0);
        var languageTitle = DalrivikUi.Text("Ngôn ngữ", "Language", 22, "#1C3028", FontWeights.SemiBold);
        languageTitle.Margin = new Thickness(0, 0, 0, 24);
        var languagePanel = DalrivikUi.Stack(languageTitle, DalrivikUi.Row(vi, en));
        var languageCard = DalrivikUi.Frame(languagePanel, "#FFFFFF", 28);
        languageCard.Width = 400;
        languageCard.HorizontalAlignment = HorizontalAlignment.Center;
        languageCard.VerticalAlignment = VerticalAlignment.Center;
        w.LanguageWelcomeOverlay.Children.Add(languageCard);
        root.Children.Add(w.LanguageWelcomeOverlay);

        w.LauncherUpdateOverlay = DalrivikUi.Connect(w, 79, new Grid { Background = DalrivikUi.Brush("#A6172A21"), Visibility = Visibility.Collapsed }, nameof(w.LauncherUpdateOverlay));
        w.LauncherUpdateTitle = DalrivikUi.Connect(w, 80, DalrivikUi.Dynamic(22), nameof(w.LauncherUpdateTitle));
        w.LauncherUpdateTitle.FontWeight = FontWeights.SemiBold;
        w.LauncherUpdateDetail = DalrivikUi.Connect(w, 81, DalrivikUi.Dynamic(13, "#687E72"), nameof(w.LauncherUpdateDetail));
        w.LauncherUpdateDetail.Margin = new Thickness(0, 12, 0, 24);
        w.LauncherUpdateProgressBar = DalrivikUi.Connect(w, 82, DalrivikUi.Progress(), nameof(w.LauncherUpdateProgressBar));
        w.LauncherUpdateStageText = DalrivikUi.Connect(w, 83, DalrivikUi.Dynamic(11, "#687E72"), nameof(w.LauncherUpdateStageText));
        w.LauncherUpdatePercentText = DalrivikUi.Connect(w, 84, DalrivikUi.Dynamic(11, "#16845C"), nameof(w.LauncherUpdatePercentText));
        // The percent text is docked right and added first, so the stage text fills the remaining
        // width.
        var progressLabels = new DockPanel { Margin = new Thickness(0, 8, 0, 18) };
        DockPanel.SetDock(w.LauncherUpdatePercentText, Dock.Right);
        progressLabels.Children.Add(w.LauncherUpdatePercentText);
        progressLabels.Children.Add(w.LauncherUpdateStageText);
        w.LauncherUpdateDismissButton = DalrivikUi.Connect(w, 85, DalrivikUi.Button("Bỏ qua", "Skip", "arrow"), nameof(w.LauncherUpdateDismissButton));
        var updatePanel = DalrivikUi.Stack(DalrivikUi.Icon("download", 28), w.LauncherUpdateTitle, w.LauncherUpdateDetail, w.LauncherUpdateProgressBar, progressLabels, w.LauncherUpdateDismissButton);
        var updateCard = DalrivikUi.Frame(updatePanel, "#FFFFFF", 28);
        updateCard.Width = 450;
        updateCard.HorizontalAlignment = HorizontalAlignment.Center;
        updateCard.VerticalAlignment = VerticalAlignment.Center;
        w.LauncherUpdateOverlay.Children.Add(updateCard);
        root.Children.Add(w.LauncherUpdateOverlay);
    }

    /// <summary>
    /// Recolours the navigation buttons; it does not change page visibility. For example,
    /// SetNavigation(w, "Team") gives the Team button background #DDEFE3 and text #126645, while
    /// the other four get white backgrounds and grey text. A page name that matches no key leaves
    /// all five inactive.
    /// </summary>
    internal static void SetNavigation(HomeWindow w, string page)
    {
        if (!Navigation.TryGetValue(w, out var map)) return;
        foreach (var item in map)
        {
            // String == is an ordinal, case-sensitive comparison.
            var active = item.Key == page;
            item.Value.Background = DalrivikUi.Brush(active ? "#DDEFE3" : "#FFFFFF");
            item.Value.Foreground = DalrivikUi.Brush(active ? "#126645" : "#687E72");
        }
    }

    /// <summary>
    /// Reloads the map preview for the current language. Labels made by DalrivikUi are not touched
    /// here. It does nothing if Build has not run for this window.
    /// </summary>
    internal static void ApplyLanguage(HomeWindow w)
    {
        // Creates a fresh BitmapImage on each call, using the same URI expression as BuildMap. A
        // window missing from MapPreviews is skipped.
        if (MapPreviews.TryGetValue(w, out var preview))
            preview.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/VNArenaLauncher;component/Assets/" + LocalizedMapAsset.ResourceName(DalrivikUi.String("vi", "en"), true)));
    }
}

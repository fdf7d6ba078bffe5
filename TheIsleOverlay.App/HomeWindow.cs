/*
 * The launcher window's shell. The constructor loads the saved settings and language.
 * InitializeComponent then has DalrivikHomeView build the tree, and the builder calls Connect once
 * per numbered element to fill the fields and attach the handlers. Connect's first id chains the
 * start-up and shutdown handlers of the partial page files, so each page initialises after the
 * shell. Navigation swaps pages by visibility. Every settings change goes through SaveSettings,
 * which rereads the file before writing, and changes the overlay uses are followed by a
 * ReloadSettings command to the overlay process.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Shapes;

namespace TheIsleOverlay.App;

/// <summary>
/// The launcher window. DalrivikHomeView builds the tree and connects every element under the ids
/// in Connect, as a compiled XAML file would; LauncherTheme then gives it the production look.
/// </summary>
public partial class HomeWindow : Window, IComponentConnector
{
    // Title bar, navigation and status bar.
    internal TextBlock LauncherVersionText = null!;
    /// <summary>
    /// Holds the same stage text as SettingsLauncherUpdateStatus, because SetLauncherUpdateStatus
    /// writes both. The title bar and the settings page therefore show the same update state.
    /// </summary>
    internal TextBlock LauncherUpdateStatus = null!;
    internal Button VietnameseLanguageButton = null!;
    internal Button EnglishLanguageButton = null!;
    internal Image? SteamSidebarAvatar;
    internal TextBlock SteamSidebarName = null!;
    internal TextBlock SteamSidebarId = null!;
    internal TextBlock PageTitle = null!;
    internal Ellipse OverlayStatusDot = null!;
    internal TextBlock OverlayProcessStatus = null!;
    internal TextBlock GlobalStatus = null!;

    // Account page.
    internal FrameworkElement AccountPage = null!;
    internal TextBlock SteamAvatarFallback = null!;
    internal Image SteamAvatar = null!;
    internal TextBlock SteamPersonaName = null!;
    internal TextBlock SteamIdText = null!;
    internal TextBlock SteamRoleText = null!;
    internal Button SteamLoginButton = null!;
    internal Button LogoutSteamButton = null!;
    internal TextBlock AccountStatus = null!;

    // HUD station page.
    internal FrameworkElement MapPage = null!;
    internal Button LaunchGameButton = null!;
    internal Button OpenMapButton = null!;
    internal ProgressBar OverlayLoadingProgress = null!;
    internal Button EditOverlayButton = null!;
    internal CheckBox ShowMapCheck = null!;
    internal CheckBox ShowHealthHudCheck = null!;
    internal CheckBox ShowKillFeedCheck = null!;
    internal CheckBox ShowDamageCheck = null!;
    // Assigned by the builder directly, not through Connect.
    internal CheckBox ShowPrimeHudCheck = null!;
    internal CheckBox ShowZonesOnMinimapCheck = null!;
    internal CheckBox ShowBossCheck = null!;
    internal ComboBox HealthHudModeInput = null!;

    // Team page.
    internal FrameworkElement TeamPage = null!;
    internal TextBox TeamCodeInput = null!;
    internal PasswordBox TeamPasswordInput = null!;
    internal TextBlock TeamPasswordPlaceholder = null!;
    internal CheckBox ShowTeammatesOnMinimapCheck = null!;
    internal PasswordBox CreateTeamPasswordInput = null!;
    internal TextBlock CreateTeamPasswordPlaceholder = null!;
    internal Button CreateTeamButton = null!;
    internal Border TeamCreatedCard = null!;
    internal TextBlock CreatedTeamCodeText = null!;
    internal Border TeamMembersCard = null!;
    internal TextBlock TeamMemberCount = null!;
    internal Button LeaveTeamButton = null!;
    internal StackPanel TeamMembersList = null!;
    internal TextBox TeamNameInput = null!;
    internal Button SaveTeamNameButton = null!;
    internal TextBlock TeamStatus = null!;
    // Assigned by the builder directly, not through Connect.
    internal Grid TeamEmptyState = null!;

    // Voice page.
    internal FrameworkElement VoicePage = null!;
    internal Button JoinVoiceButton = null!;
    internal TextBlock MumbleBridgeStatus = null!;
    internal ComboBox VoiceInputDeviceInput = null!;
    internal ComboBox VoiceOutputDeviceInput = null!;
    internal RadioButton PttModeRadio = null!;
    internal RadioButton ContinuousModeRadio = null!;
    internal RadioButton MutedModeRadio = null!;
    internal CheckBox ShowVoiceHudCheck = null!;
    internal HotkeyCaptureBox VoicePttHotkeyInput = null!;
    internal HotkeyCaptureBox VoiceContinuousHotkeyInput = null!;
    internal HotkeyCaptureBox VoiceMuteHotkeyInput = null!;

    // Settings page.
    internal FrameworkElement SettingsPage = null!;
    internal TextBlock SecurityMonitorStatus = null!;
    internal HotkeyCaptureBox HotkeyInput = null!;
    internal HotkeyCaptureBox EditHotkeyInput = null!;
    internal ComboBox MapShapeInput = null!;
    internal CheckBox AutoUpdateLauncherCheck = null!;
    internal TextBlock SettingsLauncherVersion = null!;
    internal TextBlock SettingsLauncherUpdateStatus = null!;
    internal TextBlock SettingsLauncherInstallPath = null!;
    internal Button OpenLauncherFolderButton = null!;
    internal Button CheckLauncherUpdateButton = null!;

    // Modals.
    internal Grid LanguageWelcomeOverlay = null!;
    /// <summary>
    /// Its Visibility also serves as state for ShowLauncherUpdate. A Failed report fills the modal
    /// only when the modal is already visible, so a failure during checking stays in the status
    /// texts.
    /// </summary>
    internal Grid LauncherUpdateOverlay = null!;
    internal TextBlock LauncherUpdateTitle = null!;
    internal TextBlock LauncherUpdateDetail = null!;
    /// <summary>
    /// Runs indeterminate while reports carry no percent, and shows a fixed value once a percent
    /// arrives.
    /// </summary>
    internal ProgressBar LauncherUpdateProgressBar = null!;
    internal TextBlock LauncherUpdateStageText = null!;
    internal TextBlock LauncherUpdatePercentText = null!;
    internal Button LauncherUpdateDismissButton = null!;

    /// <summary>Page key (the nav buttons' Tag) to the header title, in the nav labels' words.</summary>
    private static readonly Dictionary<string, (string Vi, string En)> PageTitles = new()
    {
        ["Map"] = ("Trạm HUD", "HUD Station"),
        ["Team"] = ("Đồng đội", "Team"),
        ["Voice"] = ("Giọng nói", "Voice"),
        ["Account"] = ("Tài khoản", "Account"),
        ["Settings"] = ("Cài đặt", "Settings"),
    };

    /// <summary>
    /// Read on every save as well as at start-up, so each change is applied to what the file holds
    /// at that moment.
    /// </summary>
    private readonly MonsterSettingsStore _settingsStore = new();
    /// <summary>
    /// The window's working copy, which the change handlers compare new values against.
    /// SaveSettings replaces it with exactly what it has just written.
    /// </summary>
    private MonsterSettings _settings;
    /// <summary>
    /// Guards InitializeComponent so the tree is built once. The constructor already calls it, so
    /// any later call returns at once.
    /// </summary>
    private bool _contentLoaded;

    public HomeWindow()
    {
        // Loaded first because both the language call and the build below depend on the saved
        // values.
        _settings = _settingsStore.Load();
        // The builder picks each label's language as it creates it, so the saved choice goes first.
        LauncherLocalization.SetLanguage(_settings.Language);
        // Runs after SetLanguage, so every label the builder creates starts in the saved language.
        InitializeComponent();
    }

    /// <summary>
    /// Builds first and styles second: LauncherTheme.ApplyHome needs the fields that Connect filled
    /// during the build.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        DalrivikHomeView.Build(this);
        // The production presentation; its dark navigation highlight (ApplyNavigationState) is
        // the one kept, so DalrivikHomeView.SetNavigation's light colours are never applied again.
        LauncherTheme.ApplyHome(this);
    }

    /// <summary>
    /// The builder passes each element with its id. An id with no case falls through the switch
    /// without a default and is ignored. Field assignments and handler subscriptions happen only
    /// here, except where a comment says otherwise.
    /// </summary>
    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            // Delegates run in subscription order, so HomeWindow_Loaded shows the first page and
            // fills the settings controls before any page handler runs.
            case 1:
                // Each page's start-up runs after the shell's own, in page order; closing stops
                // their background work.
                Loaded += HomeWindow_Loaded;
                Loaded += Account_Loaded;
                Loaded += Station_Loaded;
                Loaded += Team_Loaded;
                Loaded += Voice_Loaded;
                // Subscribed last, so an automatic update check starts only after every page has
                // loaded its state.
                Loaded += Update_Loaded;
                // Account_Closed runs before Voice_Closed. Voice_Closed cancels the voice loop and
                // releases the global hotkeys.
                Closed += Account_Closed;
                Closed += Voice_Closed;
                break;
            // The title bar is a Grid with no field of its own; only its drag handler is needed.
            case 2: ((Grid)target).MouseLeftButtonDown += TitleBar_MouseLeftButtonDown; break;
            case 3: LauncherVersionText = (TextBlock)target; break;
            case 4: LauncherUpdateStatus = (TextBlock)target; break;
            case 5:
                VietnameseLanguageButton = (Button)target;
                // Both title-bar language buttons share one handler, and each button's Tag chooses
                // the language.
                VietnameseLanguageButton.Click += LanguageButton_Click;
                break;
            case 6:
                EnglishLanguageButton = (Button)target;
                EnglishLanguageButton.Click += LanguageButton_Click;
                break;
            case 7: ((Button)target).Click += MinimizeButton_Click; break;
            case 8: ((Button)target).Click += CloseButton_Click; break;
            // The five navigation buttons share one handler. Each Tag must be a string that is
            // also a key of PageTitles, or the handler throws on the cast or the lookup.
            case 9:
            case 10:
            case 11:
            case 12:
            case 13:
                ((Button)target).Click += NavigationButton_Click;
                break;
            // Declared nullable, unlike the other fields, and assigned only if the builder sends
            // id 14.
            case 14: SteamSidebarAvatar = (Image)target; break;
            case 15: SteamSidebarName = (TextBlock)target; break;
            case 16: SteamSidebarId = (TextBlock)target; break;
            case 18: PageTitle = (TextBlock)target; break;
            case 19: OverlayStatusDot = (Ellipse)target; break;
            case 20: OverlayProcessStatus = (TextBlock)target; break;
            case 21: AccountPage = (FrameworkElement)target; break;
            case 22: SteamAvatarFallback = (TextBlock)target; break;
            case 23: SteamAvatar = (Image)target; break;
            case 24: SteamPersonaName = (TextBlock)target; break;
            case 25: SteamIdText = (TextBlock)target; break;
            case 26: SteamRoleText = (TextBlock)target; break;
            // Ids 27 and 28 both keep the button and attach its click, so the account page can
            // enable or disable them later.
            case 27: SteamLoginButton = (Button)target; SteamLoginButton.Click += SteamLoginButton_Click; break;
            case 28: LogoutSteamButton = (Button)target; LogoutSteamButton.Click += LogoutSteamButton_Click; break;
            case 29: AccountStatus = (TextBlock)target; break;
            case 30: MapPage = (FrameworkElement)target; break;
            case 31: OpenMapButton = (Button)target; OpenMapButton.Click += OpenMapButton_Click; break;
            case 32: OverlayLoadingProgress = (ProgressBar)target; break;
            case 33: EditOverlayButton = (Button)target; EditOverlayButton.Click += EditOverlayButton_Click; break;
            case 34: ShowMapCheck = (CheckBox)target; ShowMapCheck.Click += HudToggle_Click; break;
            case 35: ShowHealthHudCheck = (CheckBox)target; ShowHealthHudCheck.Click += HudToggle_Click; break;
            case 36: ShowKillFeedCheck = (CheckBox)target; ShowKillFeedCheck.Click += HudToggle_Click; break;
            case 37: ShowDamageCheck = (CheckBox)target; ShowDamageCheck.Click += HudToggle_Click; break;
            case 38: HealthHudModeInput = (ComboBox)target; HealthHudModeInput.SelectionChanged += HealthHudModeInput_SelectionChanged; break;
            case 39: TeamPage = (FrameworkElement)target; break;
            case 40: TeamCodeInput = (TextBox)target; break;
            case 41: TeamPasswordInput = (PasswordBox)target; TeamPasswordInput.PasswordChanged += TeamPasswordInput_PasswordChanged; break;
            case 42: TeamPasswordPlaceholder = (TextBlock)target; break;
            // Joining a team reads TeamCodeInput and TeamPasswordInput, so this button needs no
            // field.
            case 43: ((Button)target).Click += JoinTeamButton_Click; break;
            case 44: ShowTeammatesOnMinimapCheck = (CheckBox)target; ShowTeammatesOnMinimapCheck.Click += ShowTeammatesOnMinimapCheck_Click; break;
            case 45: CreateTeamPasswordInput = (PasswordBox)target; CreateTeamPasswordInput.PasswordChanged += CreateTeamPasswordInput_PasswordChanged; break;
            case 46: CreateTeamPasswordPlaceholder = (TextBlock)target; break;
            case 47: CreateTeamButton = (Button)target; CreateTeamButton.Click += CreateTeamButton_Click; break;
            case 48: TeamCreatedCard = (Border)target; break;
            case 49: CreatedTeamCodeText = (TextBlock)target; break;
            case 50: ((Button)target).Click += CopyTeamCodeButton_Click; break;
            case 51: TeamMembersCard = (Border)target; break;
            case 52: TeamMemberCount = (TextBlock)target; break;
            case 53: LeaveTeamButton = (Button)target; LeaveTeamButton.Click += LeaveTeamButton_Click; break;
            case 54: TeamMembersList = (StackPanel)target; break;
            case 55: TeamNameInput = (TextBox)target; break;
            case 56: SaveTeamNameButton = (Button)target; SaveTeamNameButton.Click += SaveTeamNameButton_Click; break;
            case 57: TeamStatus = (TextBlock)target; break;
            case 58: VoicePage = (FrameworkElement)target; break;
            case 59: JoinVoiceButton = (Button)target; JoinVoiceButton.Click += JoinVoiceButton_Click; break;
            case 60: MumbleBridgeStatus = (TextBlock)target; break;
            case 61: VoiceInputDeviceInput = (ComboBox)target; VoiceInputDeviceInput.SelectionChanged += VoiceDevice_SelectionChanged; break;
            case 62: VoiceOutputDeviceInput = (ComboBox)target; VoiceOutputDeviceInput.SelectionChanged += VoiceDevice_SelectionChanged; break;
            case 63: PttModeRadio = (RadioButton)target; PttModeRadio.Click += VoiceModeRadio_Click; break;
            case 64: ContinuousModeRadio = (RadioButton)target; ContinuousModeRadio.Click += VoiceModeRadio_Click; break;
            case 65: MutedModeRadio = (RadioButton)target; MutedModeRadio.Click += VoiceModeRadio_Click; break;
            case 66: ShowVoiceHudCheck = (CheckBox)target; ShowVoiceHudCheck.Click += ShowVoiceHudCheck_Click; break;
            // The hotkey boxes report a captured chord through TextChanged.
            // VoiceHotkeyInput_TextChanged identifies which of the three boxes fired by comparing
            // the sender with these fields.
            case 67: VoicePttHotkeyInput = (HotkeyCaptureBox)target; VoicePttHotkeyInput.TextChanged += VoiceHotkeyInput_TextChanged; break;
            case 68: VoiceContinuousHotkeyInput = (HotkeyCaptureBox)target; VoiceContinuousHotkeyInput.TextChanged += VoiceHotkeyInput_TextChanged; break;
            case 69: VoiceMuteHotkeyInput = (HotkeyCaptureBox)target; VoiceMuteHotkeyInput.TextChanged += VoiceHotkeyInput_TextChanged; break;
            case 70: SettingsPage = (FrameworkElement)target; break;
            case 71: SecurityMonitorStatus = (TextBlock)target; break;
            case 72:
                // The map and edit-overlay hotkey boxes use TextChanged for capture in the same
                // way.
                HotkeyInput = (HotkeyCaptureBox)target;
                HotkeyInput.TextChanged += HotkeyInput_TextChanged;
                break;
            case 73:
                EditHotkeyInput = (HotkeyCaptureBox)target;
                EditHotkeyInput.TextChanged += EditHotkeyInput_TextChanged;
                break;
            case 74:
                MapShapeInput = (ComboBox)target;
                MapShapeInput.SelectionChanged += MapShapeInput_SelectionChanged;
                break;
            case 75: GlobalStatus = (TextBlock)target; break;
            case 76: LanguageWelcomeOverlay = (Grid)target; break;
            // The first-run welcome buttons share the title-bar handler, which also hides this
            // modal and marks the language choice as done.
            case 77:
            case 78:
                ((Button)target).Click += LanguageButton_Click;
                break;
            case 79: LauncherUpdateOverlay = (Grid)target; break;
            case 80: LauncherUpdateTitle = (TextBlock)target; break;
            case 81: LauncherUpdateDetail = (TextBlock)target; break;
            case 82: LauncherUpdateProgressBar = (ProgressBar)target; break;
            case 83: LauncherUpdateStageText = (TextBlock)target; break;
            case 84: LauncherUpdatePercentText = (TextBlock)target; break;
            // Dismissing cancels the running update through _updateCancellation as well as hiding
            // the modal.
            case 85: LauncherUpdateDismissButton = (Button)target; LauncherUpdateDismissButton.Click += LauncherUpdateDismissButton_Click; break;
            case 86: LaunchGameButton = (Button)target; LaunchGameButton.Click += LaunchGameButton_Click; break;
            case 90:
                // Subscribed to Click rather than Checked, so setting IsChecked from the saved
                // value in HomeWindow_Loaded saves nothing.
                AutoUpdateLauncherCheck = (CheckBox)target;
                AutoUpdateLauncherCheck.Click += AutoUpdateLauncherCheck_Click;
                break;
            case 91: SettingsLauncherVersion = (TextBlock)target; break;
            case 92: SettingsLauncherUpdateStatus = (TextBlock)target; break;
            case 93: SettingsLauncherInstallPath = (TextBlock)target; break;
            // The builder wires this button's Click itself, to OpenLauncherFolder.
            case 94: OpenLauncherFolderButton = (Button)target; break;
            // The button stays disabled while RunLauncherUpdateAsync runs, and is re-enabled in
            // its finally block.
            case 95: CheckLauncherUpdateButton = (Button)target; CheckLauncherUpdateButton.Click += CheckLauncherUpdateButton_Click; break;
            // No field: 17 the Discord link, 43 join team, 50 copy team code. Their clicks belong
            // to the account and team pages.
            case 17: ((Button)target).Click += DiscordLinkButton_Click; break;
        }
    }

    /// <summary>Shell execution of a folder path opens it in Explorer.</summary>
    internal void OpenLauncherFolder(string path)
    {
        // Process.Start returns null when shell execution starts no new process. The
        // null-conditional Dispose covers that case, and Dispose only releases the handle; it does
        // not close the folder window.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }

    /// <summary>
    /// Fills the shell and settings controls from _settings. Since the values equal the saved ones,
    /// any change handler these assignments raise returns without saving.
    /// </summary>
    private void HomeWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The same version the launcher reports to the server.
        var version = LauncherSecuritySigning.Version;
        // The title bar gets a "v" prefix, while the settings page shows the bare version.
        LauncherVersionText.Text = "v" + version;
        SettingsLauncherVersion.Text = version;
        // If setting Hotkey raises TextChanged, HotkeyInput_TextChanged finds it equal to
        // _settings.MapHotkey and returns.
        HotkeyInput.Hotkey = _settings.MapHotkey;
        EditHotkeyInput.Hotkey = _settings.OverlayEditHotkey;
        // MapShapeInput_SelectionChanged sees the same shape as _settings.MapShape and returns, so
        // loading does not resend ReloadSettings.
        MapShapeInput.SelectedValue = _settings.MapShape;
        AutoUpdateLauncherCheck.IsChecked = _settings.AutoUpdateLauncher;
        // Gives the header title its language pair, so a later language switch relabels it too.
        ShowPage("Map");
        // First run: the language is asked before anything else.
        if (!_settings.LanguageSelectionCompleted) LanguageWelcomeOverlay.Visibility = Visibility.Visible;
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window has no system caption (WindowChrome CaptionHeight 0), so the title bar moves it.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Minimising leaves any voice loop and update running; only closing the window raises Closed.
    /// </summary>
    private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Close raises Closed, which runs Account_Closed and Voice_Closed in the order Connect
    /// subscribed them.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The page key comes from the clicked button's Tag. It is one of Map, Team, Voice, Account or
    /// Settings.
    /// </summary>
    private void NavigationButton_Click(object sender, RoutedEventArgs e) => ShowPage((string)((Button)sender).Tag);

    /// <summary>
    /// Exactly one of the five pages ends visible when page matches a key; the other four collapse.
    /// </summary>
    private void ShowPage(string page)
    {
        MapPage.Visibility = page == "Map" ? Visibility.Visible : Visibility.Collapsed;
        TeamPage.Visibility = page == "Team" ? Visibility.Visible : Visibility.Collapsed;
        VoicePage.Visibility = page == "Voice" ? Visibility.Visible : Visibility.Collapsed;
        AccountPage.Visibility = page == "Account" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "Settings" ? Visibility.Visible : Visibility.Collapsed;
        // Throws KeyNotFoundException for a key outside PageTitles. The page visibilities above
        // have already changed by then.
        var title = PageTitles[page];
        // Passing both words, not only the current one, lets a later language switch relabel the
        // header.
        DalrivikUi.SetText(PageTitle, title.Vi, title.En);
        // Applies the dark highlight that LauncherTheme keeps for the active navigation button.
        LauncherTheme.ApplyNavigationState(this, page);
    }

    /// <summary>The title-bar VI/EN buttons and the first-run welcome buttons; Tag holds "vi" or "en".</summary>
    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        // Set first, so the two relabelling calls that follow use the new language.
        LauncherLocalization.SetLanguage((string)((Button)sender).Tag);
        DalrivikUi.Localize(this);
        DalrivikHomeView.ApplyLanguage(this);
        // Hidden even when the title-bar buttons were clicked; the overlay is already collapsed
        // after the first run.
        LanguageWelcomeOverlay.Visibility = Visibility.Collapsed;
        // Saves LauncherLocalization.Language rather than the Tag itself, so the stored value is
        // the one SetLanguage settled on.
        SaveSettings(settings => settings with { Language = LauncherLocalization.Language, LanguageSelectionCompleted = true });
    }

    private void HotkeyInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The box also changes its text for its prompts; only a newly captured chord is saved.
        var hotkey = HotkeyInput.Hotkey;
        // An empty chord is skipped, and so is a repeat of the saved one. This means a prompt
        // text, or the load in HomeWindow_Loaded, neither writes the file nor reloads the overlay.
        if (hotkey.Length == 0 || hotkey == _settings.MapHotkey) return;
        SaveSettings(settings => settings with { MapHotkey = hotkey });
        // The overlay process reads its own copy of the settings file, so it is told to reload
        // after each save.
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void EditHotkeyInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hotkey = EditHotkeyInput.Hotkey;
        // Same rule as the map hotkey: only a new, non-empty chord is saved and sent to the
        // overlay.
        if (hotkey.Length == 0 || hotkey == _settings.OverlayEditHotkey) return;
        SaveSettings(settings => settings with { OverlayEditHotkey = hotkey });
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void MapShapeInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing or non-string selected value returns, as does the shape already saved.
        if (MapShapeInput.SelectedValue is not string shape || shape == _settings.MapShape) return;
        SaveSettings(settings => settings with { MapShape = shape });
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void AutoUpdateLauncherCheck_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate state counts as off.
        var enabled = AutoUpdateLauncherCheck.IsChecked == true;
        SaveSettings(settings => settings with { AutoUpdateLauncher = enabled });
    }

    /// <summary>
    /// Applies a change to the file's current settings rather than to this window's copy, since
    /// the overlay process saves its panel positions to the same file.
    /// </summary>
    private void SaveSettings(Func<MonsterSettings, MonsterSettings> change)
    {
        // Example: the window loaded positions P1, then the overlay saved P2 to the file. Changing
        // MapShape here applies the change to the freshly loaded P2, so the overlay's positions
        // survive. Changing the window's P1 copy would have overwritten them.
        _settings = change(_settingsStore.Load());
        // After this, _settings matches the file as just written, so later equality checks compare
        // against the saved state.
        _settingsStore.Save(_settings);
    }
}

/*
 * Shows Prime mission progress in a HUD window that never takes focus and lets mouse input pass
 * through. The display has a heading with completed/total, a coloured status summary, and one row
 * per mission. Update is the only entry point. It builds a text signature from the projection and
 * the current language, and stops early when the signature is unchanged. Otherwise it rewrites the
 * heading and summary and rebuilds the rows, unless the panel is folded. The extended window
 * styles are patched once the native handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace TheIsleOverlay.App;

/// <summary>Prime mission progress in its own window, click-through like every other overlay element.</summary>
public sealed class PrimeHudWindow : Window
{
    internal const double PanelWidth = 236;
    /// <summary>
    /// These are the Win32 extended-style index and flags: transparent makes mouse input fall
    /// through to the windows beneath, and no-activate keeps the window from taking focus.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExNoActivate = 0x08000000;

    internal StackPanel Rows { get; private set; } = new();
    internal TextBlock Heading { get; private set; } = new();
    internal TextBlock Summary { get; private set; } = new();
    internal bool Folded { get; private set; }
    /// <summary>
    /// This is the last rendered signature, empty until the first Update. Any real signature
    /// contains at least the language flag and separators, so the first call always paints.
    /// </summary>
    private string _signature = "";

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    public PrimeHudWindow()
    {
        DalrivikUi.Install(this, true);
        Width = PanelWidth;
        SizeToContent = SizeToContent.Height;
        ShowActivated = false;
        ShowInTaskbar = false;
        IsHitTestVisible = false;
        Focusable = false;
        UseLayoutRounding = true;
        Heading = DalrivikUi.Dynamic(11, "#67D6A2");
        Heading.FontWeight = FontWeights.SemiBold;
        Heading.TextWrapping = TextWrapping.Wrap;
        Summary = DalrivikUi.Dynamic(11, "#B4C0BB");
        Summary.Margin = new Thickness(0, 2, 0, 0);
        Rows = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        StackPanel content = new();
        content.Children.Add(Heading);
        content.Children.Add(Summary);
        content.Children.Add(Rows);
        Content = DalrivikHudChrome.Panel(content, new Thickness(10, 8, 10, 8));
        // The native handle exists only from SourceInitialized onward, so the extended styles
        // can't be applied earlier in the constructor.
        SourceInitialized += (_, _) => ApplyClickThrough();
    }

    /// <summary>Repaints only when the projection actually changed.</summary>
    internal void Update(LauncherPrime prime)
    {
        string signature = Signature(prime);
        // When the projection is unchanged, the whole repaint is skipped, including clearing and
        // rebuilding the rows.
        if (signature == _signature) return;
        _signature = signature;
        Folded = prime.Folded;
        Heading.Text = DalrivikUi.String($"NHIỆM VỤ PRIME  {prime.Completed}/{prime.Total}", $"PRIME MISSIONS  {prime.Completed}/{prime.Total}");
        // The summary picks one of three states in order: done (Eligible, or Completed >=
        // Required), locked past 75%, or still needing missions. For example, Completed 3,
        // Required 5, not eligible and not locked gives the "missions needed" line.
        Summary.Text = prime.Eligible || prime.Completed >= prime.Required
            ? DalrivikUi.String($"Đủ {prime.Completed}/{prime.Total}: máu & dame tăng tiếp sau 75%", $"{prime.Completed}/{prime.Total} done: health & damage keep growing past 75%")
            : prime.LockedAt75
                ? DalrivikUi.String("Quá 75%: máu & dame dừng ở mức 75%", "Past 75%: health & damage stop at 75%")
                : DalrivikUi.String($"Cần {prime.Required} nhiệm vụ trước 75% growth", $"{prime.Required} missions needed before 75% growth");
        // The colour mirrors the same three-way choice: green for done, red for locked at 75%, and
        // grey otherwise.
        Summary.Foreground = DalrivikUi.Brush(prime.Eligible || prime.Completed >= prime.Required ? "#67D6A2" : prime.LockedAt75 ? "#F07B88" : "#B4C0BB");
        // Rows are rebuilt from scratch on each repaint; when folded they stay empty and
        // collapsed, so only the heading and summary show.
        Rows.Children.Clear();
        Rows.Visibility = Folded ? Visibility.Collapsed : Visibility.Visible;
        if (Folded) return;
        foreach (LauncherPrimeMission mission in prime.Missions)
        {
            Rows.Children.Add(Row(mission));
        }
    }

    /// <summary>
    /// Builds one three-column row: a fixed 16-unit icon column, a stretching title column that
    /// wraps, and an auto-sized current/target count.
    /// </summary>
    private static Grid Row(LauncherPrimeMission mission)
    {
        Grid grid = new() { Margin = new Thickness(0, 1, 0, 1) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon and the count share one tint: green once completed, yellow when progress has
        // started (Current > 0), and grey when untouched.
        string tint = mission.Completed ? "#67D6A2" : mission.Current > 0 ? "#EBD17A" : "#B4C0BB";
        TextBlock mark = DalrivikUi.Icon(mission.Completed ? "check" : "circle", mission.Completed ? 10 : 6, tint);
        mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        TextBlock title = DalrivikUi.Dynamic(11, mission.Completed ? "#F3F6F4" : "#B4C0BB");
        title.Text = DalrivikUi.String(mission.TitleVi, mission.TitleEn);
        title.TextWrapping = TextWrapping.Wrap;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlock count = DalrivikUi.Dynamic(11, tint);
        count.Text = $"{mission.Current}/{mission.Target}";
        count.FontWeight = FontWeights.SemiBold;
        count.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(title, 1);
        Grid.SetColumn(count, 2);
        grid.Children.Add(mark);
        grid.Children.Add(title);
        grid.Children.Add(count);
        return grid;
    }

    /// <summary>
    /// Keys everything Update renders, including the language flag, the state flags, the fold
    /// state, and each mission's progress, completion and TitleVi. A language switch or any mission
    /// change therefore forces a repaint.
    /// </summary>
    private static string Signature(LauncherPrime prime)
    {
        System.Text.StringBuilder builder = new();
        // Total and Required are part of the key, so a change to either repaints the heading and
        // summary.
        builder.Append(LauncherLocalization.IsEnglish ? 'e' : 'v').Append(prime.Completed).Append('/').Append(prime.Total).Append('/').Append(prime.Required).Append('|').Append(prime.Eligible).Append(prime.LockedAt75).Append(prime.Folded);
        foreach (LauncherPrimeMission mission in prime.Missions)
        {
            builder.Append('|').Append(mission.Current).Append('/').Append(mission.Target).Append(mission.Completed ? '+' : '-').Append(mission.TitleVi);
        }
        return builder.ToString();
    }

    private void ApplyClickThrough()
    {
        // The handle is zero when no native window exists yet; in that case the styles are left
        // unchanged.
        IntPtr handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero) return;
        int style = GetWindowLong(handle, GwlExStyle);
        // The flags are ORed into the current extended style, so the existing style bits are kept.
        SetWindowLong(handle, GwlExStyle, style | WsExTransparent | WsExNoActivate);
    }
}

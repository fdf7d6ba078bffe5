/*
 * Draws a small HUD window for one boss: a label, a percentage, and a horizontal bar whose fill
 * width follows health. The constructor lays out a header row, with a star-width title next to an
 * auto-width percent, above a 6-unit track, and makes the window click-through once its handle
 * exists. Update builds a signature from the header text and the health rounded to one decimal,
 * and returns early when it matches the last one, so unchanged ticks touch no UI. Header is static
 * and formats the label from the species, the self flag and the distance.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace TheIsleOverlay.App;

/// <summary>
/// Thanh máu boss phía trên đầu người: HUD in-world nhỏ, gắn cạnh marker.
/// Click-through và không bao giờ giành activation — giống cách game chen widget
/// vào scene 3D thật, không phải overlay toàn cửa sổ.
/// </summary>
public sealed class BossBarWindow : Window
{
    /// <summary>
    /// Fixed window width; the height follows the content.
    /// </summary>
    internal const double BarWidth = 340;
    internal TextBlock TitleText { get; } = new();
    internal TextBlock PercentText { get; } = new();
    internal System.Windows.Controls.Border Fill { get; } = new();
    internal Grid Track { get; } = new();
    /// <summary>
    /// Fill width at 100% health; Update scales it linearly, so 45% gives 318 × 45 / 100 = 143.1.
    /// </summary>
    internal const double InnerWidth = 318;

    // Đỏ boss dùng riêng cho thanh máu; không bao giờ rơi vào vùng đỏ parser/cảnh báo.
    internal const string BossRed = "#E5484D";
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExNoActivate = 0x8000000;
    /// <summary>
    /// Last signature written to the UI. The header always begins with "BOSS", so no signature
    /// matches the initial empty string and the first Update always draws.
    /// </summary>
    private string _signature = "";

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    public BossBarWindow()
    {
        DalrivikUi.Install(this, animated: true);
        Width = BarWidth;
        SizeToContent = SizeToContent.Height;
        ShowActivated = false;
        ShowInTaskbar = false;
        // These settings only stop WPF input. OS-level click-through comes from the extended style
        // set in ApplyClickThrough.
        IsHitTestVisible = false;
        Focusable = false;
        UseLayoutRounding = true;

        TitleText.FontSize = 12;
        TitleText.FontWeight = FontWeights.SemiBold;
        TitleText.Foreground = DalrivikUi.Brush("#F3F6F4");
        TitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        TitleText.TextWrapping = TextWrapping.NoWrap;
        TitleText.HorizontalAlignment = HorizontalAlignment.Left;
        TitleText.VerticalAlignment = VerticalAlignment.Center;
        PercentText.FontSize = 12;
        PercentText.FontWeight = FontWeights.Bold;
        PercentText.Foreground = DalrivikUi.Brush(BossRed);
        PercentText.HorizontalAlignment = HorizontalAlignment.Right;
        PercentText.VerticalAlignment = VerticalAlignment.Center;
        PercentText.Margin = new Thickness(8, 0, 0, 0);

        var header = new Grid();
        // The star column takes the remaining width, so a long title trims with an ellipsis while
        // the percent column sizes to its text.
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        header.Children.Add(TitleText);
        Grid.SetColumn(PercentText, 1);
        header.Children.Add(PercentText);

        Track.Height = 6;
        Track.Margin = new Thickness(0, 4, 0, 0);
        // The background border fills the whole track. Fill is added after it, so it draws on top,
        // left-aligned from width 0.
        Track.Children.Add(new System.Windows.Controls.Border
        {
            Background = DalrivikUi.Brush("#4A1E24"),
            CornerRadius = new CornerRadius(3)
        });
        Fill.Background = DalrivikUi.Brush(BossRed);
        Fill.CornerRadius = new CornerRadius(3);
        Fill.HorizontalAlignment = HorizontalAlignment.Left;
        Fill.Width = 0;
        Track.Children.Add(Fill);

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(Track);
        Content = DalrivikHudChrome.Panel(stack, new Thickness(10, 4, 10, 6));

        // Extended styles need the HWND, so they are applied on SourceInitialized.
        SourceInitialized += (_, _) => ApplyClickThrough();
    }

    /// <summary>Nhãn boss ngắn gọn, khớp cách game gọi loài boss.</summary>
    internal static string Header(LauncherBoss boss, double? distanceMeters)
    {
        // A missing, NaN or infinite distance drops the range suffix entirely.
        var meters = distanceMeters is { } value && double.IsFinite(value)
            ? value
            : (double?)null;
        // At 1000 m or more the distance shows in km with one decimal (1534 gives "1.5 km"); below
        // that it shows whole metres (87.6 gives "88 m"). Invariant culture keeps the separator a
        // dot.
        var range = meters is null
            ? string.Empty
            : " · " + (meters >= 1000
                ? (meters.Value / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " km"
                : Math.Round(meters.Value).ToString("0", CultureInfo.InvariantCulture) + " m");
        var self = boss.IsSelf ? DalrivikUi.String(" · bạn", " · you") : string.Empty;
        return "BOSS · " + boss.ShortSpecies + self + range;
    }

    /// <summary>
    /// Cập nhật in-place. Khi xây lại UI mỗi tick (Children.Clear trên một cây
    /// in-world có thể gặp frame chưa có máu), bar sẽ nháy giữa
    /// hiện/ẩn — dấu hiệu kinh điển của UI tự tái tạo.
    /// </summary>
    internal void Update(LauncherBoss boss, double? distanceMeters)
    {
        // Missing or non-finite health becomes NaN, which shows "--" and an empty bar; finite
        // values are clamped, so 130 becomes 100 and -5 becomes 0.
        var percent = boss.HealthPercent is { } raw && double.IsFinite(raw)
            ? Math.Clamp(raw, 0, 100)
            : double.NaN;
        var header = Header(boss, distanceMeters);
        // Rounding to one decimal means small changes do not redraw: 42.31 and 42.34 both give
        // "42.3", and the bar keeps the width of the first value in such a run.
        var signature = header + "|" + (double.IsNaN(percent)
            ? "-" : Math.Round(percent, 1).ToString(CultureInfo.InvariantCulture));
        if (signature == _signature)
        {
            return;
        }

        _signature = signature;
        TitleText.Text = header;
        Fill.Width = double.IsNaN(percent) ? 0 : InnerWidth * percent / 100;
        // The label rounds to a whole percent with Math.Round's default half-to-even rule, so 42.5
        // shows as "42%".
        PercentText.Text = double.IsNaN(percent)
            ? "--"
            : Math.Round(percent).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// WS_EX_TRANSPARENT passes mouse input to the windows underneath, and no-activate keeps focus
    /// where it is; the OR preserves the existing style bits.
    /// </summary>
    private void ApplyClickThrough()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var style = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, style | WsExTransparent | WsExNoActivate);
    }
}

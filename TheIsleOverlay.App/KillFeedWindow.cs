/*
 * Shows a click-through overlay window that stacks up to five kill rows, newest on top: each row
 * slides in with an animation, then slides up and is removed about five seconds later. Each row
 * pairs attacker and victim names with species portraits cut from an atlas image, trimmed of
 * transparent margins and cached per atlas cell. SetEditMode swaps the live feed for a header with
 * a move grip and sample rows, and lets the window take the mouse. PositionCommitted is raised
 * when a drag ends. The transparent and no-activate style bits are set through user32 calls once a
 * window handle exists.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using TheIsleOverlay.Core;
using WpfPoint = System.Windows.Point;

namespace TheIsleOverlay.App;

public class KillFeedWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExNoActivate = 0x08000000;
    private const double FrameWidth = 372;
    private const double SlotHeight = 38;
    private const int MaximumVisibleEntries = 5;
    private const int AtlasColumns = 6;
    private const int AtlasCellSize = 256;
    /// <summary>
    /// Loaded on the first portrait request; a failed load gives null, which stays cached, so every
    /// portrait then falls back to an icon.
    /// </summary>
    private static readonly Lazy<BitmapSource?> SpeciesAtlas = new(LoadSpeciesAtlas);
    /// <summary>
    /// Maps species names, ignoring case, to atlas cell indexes counted row by row across a grid
    /// six cells wide.
    /// </summary>
    private static readonly Dictionary<string, int> SpeciesCells = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Hypsilophodon"] = 0, ["Dryosaurus"] = 1, ["Beipiaosaurus"] = 2,
        ["Troodon"] = 3, ["Pteranodon"] = 4, ["Herrerasaurus"] = 5,
        ["Omniraptor"] = 6, ["Austroraptor"] = 7, ["Gallimimus"] = 8,
        ["Pachycephalosaurus"] = 9, ["Dilophosaurus"] = 10, ["Tenontosaurus"] = 11,
        ["Ceratosaurus"] = 12, ["Carnotaurus"] = 13, ["Maiasaura"] = 14,
        ["Diabloceratops"] = 15, ["Kentrosaurus"] = 16, ["Allosaurus"] = 17,
        ["Deinosuchus"] = 18, ["Stegosaurus"] = 19, ["Triceratops"] = 20,
        ["Tyrannosaurus"] = 21
    };
    /// <summary>
    /// Keyed by atlas cell and holding the already trimmed portrait, so each cell is cropped and
    /// scanned only once.
    /// </summary>
    private static readonly Dictionary<int, BitmapSource> PortraitCache = [];

    /// <summary>
    /// Shared by the whole live stack; AddKill animates it so that older rows glide down as a new
    /// row enters.
    /// </summary>
    private readonly TranslateTransform _feedShift = new();
    private bool _editing;
    private bool _contentLoaded;
    private Thumb _moveGrip = null!;
    private Button _previewButton = null!;

    internal Grid Root = null!;
    internal StackPanel FeedItems = null!;
    internal Border EditSurface = null!;
    internal StackPanel PreviewItems = null!;

    public event EventHandler? PositionCommitted;

    public KillFeedWindow()
    {
        InitializeComponent();
        FeedItems.RenderTransform = _feedShift;
        IsHitTestVisible = false;
        // The style bits need a window handle, which only exists from SourceInitialized on, so the
        // current edit state is applied then.
        SourceInitialized += (_, _) => ApplyClickThrough(!_editing);
    }

    /// <summary>
    /// Builds the visual tree in code, once, guarded by _contentLoaded.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }
        BuildContent();
        _contentLoaded = true;
    }

    private void BuildContent()
    {
        DalrivikUi.Install(this, true);
        Width = 396;
        Height = 254;
        ShowActivated = false;
        UseLayoutRounding = true;

        Root = new Grid
        {
            Name = "Root",
            Background = Brushes.Transparent,
            Margin = new Thickness(12, 8, 12, 8)
        };
        FeedItems = new StackPanel
        {
            Name = "FeedItems",
            VerticalAlignment = VerticalAlignment.Top
        };
        PreviewItems = new StackPanel
        {
            Name = "PreviewItems",
            Margin = new Thickness(0, 8, 0, 0)
        };

        var header = new Grid
        {
            Height = 40,
            Background = DalrivikUi.Brush("#ED161B1C"),
            Cursor = Cursors.SizeAll
        };
        // Three columns: the grip sits in column 0 by default, the title fills the star column and
        // the preview button sits on the right.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        _moveGrip = DalrivikUi.Grip("move", 28, 28);
        // Outside edit mode drags are ignored; while editing, the window moves by the change the
        // thumb reports for each delta.
        _moveGrip.DragDelta += (_, args) =>
        {
            if (!_editing)
            {
                return;
            }
            Left += args.HorizontalChange;
            Top += args.VerticalChange;
            args.Handled = true;
        };
        _moveGrip.DragCompleted += (_, args) =>
        {
            if (_editing)
            {
                PositionCommitted?.Invoke(this, EventArgs.Empty);
            }
            args.Handled = true;
        };
        header.Children.Add(_moveGrip);

        var title = DalrivikUi.Text("Nhật ký hạ gục", "Kill feed", 12, "#F3F6F4", FontWeights.SemiBold);
        title.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(title, 1);
        header.Children.Add(title);

        _previewButton = DalrivikUi.IconButton("refresh", "Xem thử", "Preview", true);
        _previewButton.Width = _previewButton.Height = 28;
        _previewButton.MinHeight = 28;
        _previewButton.Background = DalrivikUi.Brush("#ED161B1C");
        _previewButton.Foreground = DalrivikUi.Brush("#67D6A2");
        _previewButton.BorderThickness = new Thickness(0);
        // Clearing first makes each click replace the three sample rows rather than append more.
        _previewButton.Click += (_, args) =>
        {
            PreviewItems.Children.Clear();
            BuildEditPreview();
            args.Handled = true;
        };
        Grid.SetColumn(_previewButton, 2);
        header.Children.Add(_previewButton);

        var editContent = new StackPanel();
        editContent.Children.Add(header);
        editContent.Children.Add(PreviewItems);

        EditSurface = new Border
        {
            Name = "EditSurface",
            CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = editContent
        };
        // Lets the window be dragged from any empty part of the edit surface, not only from the
        // grip.
        EditSurface.MouseLeftButtonDown += EditSurface_MouseLeftButtonDown;

        Root.Children.Add(FeedItems);
        Root.Children.Add(EditSurface);
        Content = Root;
        UpdateEditTooltips();
        DalrivikUi.Localize(this);
    }

    private void UpdateEditTooltips()
    {
        _moveGrip.ToolTip = DalrivikUi.String("Di chuyển nhật ký hạ gục", "Move kill feed");
        _previewButton.ToolTip = DalrivikUi.String("Xem thử", "Preview");
        // The automation names copy the tooltips, and SetEditMode refreshes both after localizing.
        AutomationProperties.SetName(_moveGrip, (string)_moveGrip.ToolTip);
        AutomationProperties.SetName(_previewButton, (string)_previewButton.ToolTip);
    }

    public void AddKill(KillFeedRealtimeMessage message)
    {
        // Removes rows from the bottom until four remain, so the row inserted below keeps the
        // total at five.
        while (FeedItems.Children.Count >= MaximumVisibleEntries)
        {
            FeedItems.Children.RemoveAt(FeedItems.Children.Count - 1);
        }

        // The value is read before the running animation is cleared, because it can be partway
        // through a previous rise.
        var origin = _feedShift.Y;
        _feedShift.BeginAnimation(TranslateTransform.YProperty, null);
        // The stack starts one slot height up, plus up to 3 more when a previous rise was still
        // running. Example: origin 0 gives -38; origin -20 gives -58, clamped to -41.
        var newSlotOffset = Math.Clamp(
            origin - SlotHeight,
            -(SlotHeight + 3),
            -SlotHeight);
        _feedShift.Y = 0;

        var scale = new ScaleTransform(1, 1);
        var frame = BuildFrame(message.Attacker, message.Victim);
        frame.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
        frame.RenderTransform = scale;
        var slot = new Grid
        {
            Height = SlotHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            RenderTransform = new TranslateTransform(),
            ClipToBounds = false
        };
        slot.Children.Add(frame);
        // Inserting at the top pushes older rows down one slot; the negative starting shift
        // cancels that push, so they glide down instead of jumping.
        FeedItems.Children.Insert(0, slot);

        // FillBehavior.Stop drops the animated value at the end and leaves the local Y of 0, which
        // equals the end value, so nothing snaps.
        var rise = new DoubleAnimation(newSlotOffset, 0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        _feedShift.BeginAnimation(TranslateTransform.YProperty, rise);

        // A small pop from 96% to full size around the frame centre; the Y axis gets its own clone
        // of the animation.
        var scaleAnimation = new DoubleAnimation(0.96, 1, TimeSpan.FromMilliseconds(230))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation.Clone());
        // Not awaited: the slot removes itself later, unless trimming has already dropped it.
        _ = RemoveAfterDelayAsync(slot);
    }

    public void SetEditMode(bool editing)
    {
        _editing = editing;
        DalrivikUi.Localize(this);
        UpdateEditTooltips();
        // Sample rows are built only when edit mode opens with none present; later opens reuse the
        // same rows.
        if (editing
            && PreviewItems.Children.Count == 0)
        {
            BuildEditPreview();
        }
        FeedItems.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;
        EditSurface.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        // While editing the window takes the mouse; otherwise it ignores hit tests and clicks pass
        // through to the windows below.
        IsHitTestVisible = editing;
        ApplyClickThrough(!editing);
    }

    private void BuildEditPreview()
    {
        (CombatRealtimeIdentity Attacker, CombatRealtimeIdentity Victim)[] samples =
        [
            (new("RexHunter", "Tyrannosaurus"), new("TrikeGuard", "Triceratops")),
            (new("DeinoPrime", "Deinosuchus"), new("PteraScout", "Pteranodon")),
            (new("CarnoRush", "Carnotaurus"), new("StegoSentinel", "Stegosaurus"))
        ];
        foreach (var sample in samples)
        {
            var slot = new Grid
            {
                Height = SlotHeight
            };
            slot.Children.Add(BuildFrame(sample.Attacker, sample.Victim));
            PreviewItems.Children.Add(slot);
        }
    }

    /// <summary>
    /// The victim portrait is mirrored horizontally, and the attacker portrait is not.
    /// </summary>
    private static Grid BuildFrame(CombatRealtimeIdentity attacker, CombatRealtimeIdentity victim)
    {
        return DalrivikCombatView.KillRow(
            attacker.Name,
            victim.Name,
            BuildPortrait(attacker.Species, false),
            BuildPortrait(victim.Species, true));
    }

    private static FrameworkElement BuildPortrait(string species, bool flip)
    {
        var portrait = GetSpeciesPortrait(species);
        if (portrait is null)
        {
            // With no atlas available, a combat icon takes the place of the portrait.
            return DalrivikUi.Icon("combat", 14, "#EBD17A");
        }

        // UniformToFill fills the 36 by 28 box and keeps the aspect ratio, so parts of the image
        // can overflow; the clipping Grid below cuts them off.
        var image = new Image
        {
            Source = portrait,
            ToolTip = ShortSpecies(species ?? string.Empty),
            Stretch = System.Windows.Media.Stretch.UniformToFill,
            Width = 36,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0),
            RenderTransformOrigin = new WpfPoint(0.5, 0.5),
            RenderTransform = flip
                ? new ScaleTransform(-1, 1)
                : System.Windows.Media.Transform.Identity,
            SnapsToDevicePixels = true
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

        return new Grid
        {
            Width = 36,
            Height = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            ClipToBounds = true,
            Children = { image }
        };
    }

    private static BitmapSource? GetSpeciesPortrait(string species)
    {
        var canonical = ShortSpecies(species ?? string.Empty);
        // Unknown or empty names fall back to cell 22, one past the last named cell.
        var cell = SpeciesCells.TryGetValue(canonical, out var found) ? found : 22;
        if (PortraitCache.TryGetValue(cell, out var cached))
        {
            return cached;
        }

        var atlas = SpeciesAtlas.Value;
        if (atlas is null)
        {
            return null;
        }

        // Example: Tyrannosaurus is cell 21, so x = (21 % 6) * 256 = 768 and y = (21 / 6) * 256 =
        // 768, giving a 256 by 256 square.
        var cropped = new CroppedBitmap(
            atlas,
            new System.Windows.Int32Rect(
                (cell % AtlasColumns) * AtlasCellSize,
                (cell / AtlasColumns) * AtlasCellSize,
                AtlasCellSize,
                AtlasCellSize));
        // Frozen so that the crop can be scanned by TrimTransparentPixels and shared from the
        // static cache.
        cropped.Freeze();
        var trimmed = TrimTransparentPixels(cropped);
        PortraitCache[cell] = trimmed;
        return trimmed;
    }

    private static BitmapSource TrimTransparentPixels(BitmapSource source)
    {
        // Converting to Bgra32 puts alpha in byte 3 of each 4-byte pixel, which is the byte the
        // scan below reads.
        var converted = new FormatConvertedBitmap(
            source,
            PixelFormats.Bgra32,
            null,
            0);
        converted.Freeze();
        var stride = converted.PixelWidth * 4;
        var pixels = new byte[stride * converted.PixelHeight];
        converted.CopyPixels(pixels, stride, 0);
        var minX = converted.PixelWidth;
        var minY = converted.PixelHeight;
        var maxX = -1;
        var maxY = -1;

        for (var y = 0; y < converted.PixelHeight; y++)
        {
            var rowStart = y * stride;
            for (var x = 0; x < converted.PixelWidth; x++)
            {
                // Pixels with alpha of 12 or less count as empty, so faint edge haze does not
                // widen the box.
                if (pixels[rowStart + (x * 4) + 3] <= 12)
                {
                    continue;
                }
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
        }

        // No pixel passed the alpha test, because the maximums stayed below the minimums, so the
        // source is returned uncropped.
        if (maxX < minX || maxY < minY)
        {
            return source;
        }

        // Pads the box by 2 pixels on each side, clamped to the image. Example: opaque columns 40
        // to 200 in a 256-wide cell give x 38 to 202, a width of 165.
        minX = Math.Max(0, minX - 2);
        minY = Math.Max(0, minY - 2);
        maxX = Math.Min(source.PixelWidth - 1, maxX + 2);
        maxY = Math.Min(source.PixelHeight - 1, maxY + 2);
        var cropped = new CroppedBitmap(
            source,
            new System.Windows.Int32Rect(
                minX,
                minY,
                maxX - minX + 1,
                maxY - minY + 1));
        cropped.Freeze();
        return cropped;
    }

    private static BitmapSource? LoadSpeciesAtlas()
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(
                "pack://application:,,,/"
                    + typeof(KillFeedWindow).Assembly.GetName().Name
                    + ";component/Assets/KillFeedSpeciesAtlas.png",
                UriKind.Absolute);
            // OnLoad decodes the whole image during EndInit, so the bitmap can be frozen without
            // keeping the resource stream open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            // Any load or decode failure gives null instead of an exception, and the window then
            // works with icon portraits.
            return null;
        }
    }

    private void EditSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs eventArgs)
    {
        // Only a plain left press in edit mode starts a window drag.
        if (!_editing
            || eventArgs.ChangedButton != MouseButton.Left
            || eventArgs.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        // Walks up from the clicked element to the edit surface. If a button or thumb lies on the
        // way, it keeps its own handling, such as the grip's DragDelta.
        for (DependencyObject? origin = eventArgs.OriginalSource as DependencyObject;
            origin is not null;
            origin = VisualTreeHelper.GetParent(origin))
        {
            if (origin is ButtonBase || origin is Thumb)
            {
                return;
            }
            if (ReferenceEquals(origin, EditSurface))
            {
                break;
            }
        }

        eventArgs.Handled = true;
        // DragMove returns once the button is released, so the position event fires after the move
        // has ended.
        DragMove();
        PositionCommitted?.Invoke(this, EventArgs.Empty);
    }

    private async Task RemoveAfterDelayAsync(UIElement slot)
    {
        // The await resumes on the dispatcher context AddKill ran on, which touching FeedItems
        // requires.
        await Task.Delay(TimeSpan.FromSeconds(5.05));
        // Newer kills may already have trimmed this row, and then there is nothing left to remove.
        if (!FeedItems.Children.Contains(slot))
        {
            return;
        }
        // Slides the row 8 units up over 220 ms and removes it from the stack when the animation
        // completes.
        if (slot.RenderTransform is TranslateTransform transform)
        {
            var exit = new DoubleAnimation(0, -8, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                FillBehavior = FillBehavior.Stop
            };
            exit.Completed += (_, _) => FeedItems.Children.Remove(slot);
            transform.BeginAnimation(TranslateTransform.YProperty, exit);
        }
    }

    /// <summary>
    /// Reduces an asset path to a bare name. Example: "/A/B/BP_Troodon.BP_Troodon_C" keeps the text
    /// after the last '/' and then after the last '.', giving "BP_Troodon_C". Dropping "BP_" and
    /// "_C" then yields "Troodon". Any remaining underscores become spaces.
    /// </summary>
    private static string ShortSpecies(string value)
    {
        return (value.Split('/').LastOrDefault() ?? string.Empty)
            .Split('.').LastOrDefault()
            ?.Replace("BP_", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("_C", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace('_', ' ')
            .Trim() ?? "Unknown";
    }

    /// <summary>
    /// Sets or clears the transparent and no-activate bits together and keeps all other style bits;
    /// before a handle exists it does nothing.
    /// </summary>
    private void ApplyClickThrough(bool enabled)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var style = GetWindowLong(handle, GwlExStyle);
        var desired = enabled
            ? style | WsExTransparent | WsExNoActivate
            : style & ~WsExTransparent & ~WsExNoActivate;
        SetWindowLong(handle, GwlExStyle, desired);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint window, int index, int value);
}

/*
 * Holds the HUD elements that DalrivikHealthView creates, so the rest of HealthHudWindow can reach
 * them by field. InitializeComponent runs the build once, and each element the builder connects
 * arrives in Connect with its id, which picks the field and casts the element to that field's
 * type. The two grips also get their drag handlers at that point.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TheIsleOverlay.App;

/// <summary>
/// The half a XAML compile would generate: named fields and the connector. There is no markup;
/// DalrivikHealthView builds the tree and connects each element under the ids below.
/// </summary>
public partial class HealthHudWindow : IComponentConnector
{
    /// <summary>
    /// Null until Connect fills them during InitializeComponent, so code that reads a field before
    /// then gets a NullReferenceException.
    /// </summary>
    internal Border HudSurface = null!;
    internal Viewbox CompactHud = null!;
    internal Path CompactHeartFill = null!;
    internal RectangleGeometry CompactHeartClip = null!;
    internal TextBlock CompactHealthText = null!;
    internal Viewbox DetailedHud = null!;
    internal TextBlock SpeciesText = null!;
    internal TextBlock GrowthText = null!;
    internal Border HealthTrack = null!;
    internal Border HealthBar = null!;
    internal TextBlock HealthText = null!;
    internal Border StaminaTrack = null!;
    internal Border StaminaBar = null!;
    internal TextBlock StaminaText = null!;
    internal Border HungerTrack = null!;
    internal Border HungerBar = null!;
    internal TextBlock HungerText = null!;
    internal Border ThirstTrack = null!;
    internal Border ThirstBar = null!;
    internal TextBlock ThirstText = null!;
    internal Thumb ResizeGrip = null!;
    internal FrameworkElement EditHeader = null!;
    internal Thumb MoveGrip = null!;
    // Assigned by the builder directly, not through Connect.
    internal Border CompactTrack = null!;
    internal Border CompactBar = null!;

    /// <summary>
    /// Guards against a second call building and connecting a second tree over the first.
    /// </summary>
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        DalrivikHealthView.Build(this);
    }

    /// <summary>
    /// Explicit, so only a caller holding the window as IComponentConnector reaches it, as
    /// DalrivikUi.Connect does. An id not listed is ignored, and an element of the wrong type for
    /// its id throws InvalidCastException.
    /// </summary>
    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            // 1 is the root grid, which needs no field.
            case 2: HudSurface = (Border)target; break;
            case 3: CompactHud = (Viewbox)target; break;
            case 4: CompactHeartFill = (Path)target; break;
            case 5: CompactHeartClip = (RectangleGeometry)target; break;
            case 6: CompactHealthText = (TextBlock)target; break;
            case 7: DetailedHud = (Viewbox)target; break;
            case 8: SpeciesText = (TextBlock)target; break;
            case 9: GrowthText = (TextBlock)target; break;
            case 10: HealthTrack = (Border)target; break;
            case 11: HealthBar = (Border)target; break;
            case 12: HealthText = (TextBlock)target; break;
            case 13: StaminaTrack = (Border)target; break;
            case 14: StaminaBar = (Border)target; break;
            case 15: StaminaText = (TextBlock)target; break;
            case 16: HungerTrack = (Border)target; break;
            case 17: HungerBar = (Border)target; break;
            case 18: HungerText = (TextBlock)target; break;
            case 19: ThirstTrack = (Border)target; break;
            case 20: ThirstBar = (Border)target; break;
            case 21: ThirstText = (TextBlock)target; break;
            // The drag handlers are attached when the grip is connected, so resizing works as soon
            // as the tree is built. A second connect under the same id would attach them again.
            case 22:
                ResizeGrip = (Thumb)target;
                ResizeGrip.DragDelta += ResizeGrip_DragDelta;
                ResizeGrip.DragCompleted += ResizeGrip_DragCompleted;
                break;
            case 23: EditHeader = (FrameworkElement)target; break;
            // Like the resize grip, the move grip gets its drag and drag-completed handlers here.
            case 24:
                MoveGrip = (Thumb)target;
                MoveGrip.DragDelta += MoveGrip_DragDelta;
                MoveGrip.DragCompleted += MoveGrip_DragCompleted;
                break;
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace TheIsleOverlay.App;

/// <summary>
/// Asks for Npcap before the overlay can read the game's traffic. LauncherTheme.ApplyNpcap styles
/// the install button and the two status labels; the labels are optional there.
/// </summary>
public partial class NpcapRequiredWindow : Window
{
    internal Button InstallButton = null!;
    internal TextBlock? SetupStatusLabel;
    internal TextBlock? SetupDetailLabel;
}

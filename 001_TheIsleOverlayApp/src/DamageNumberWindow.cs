using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// The floating damage numbers over the game. LauncherTheme.ApplyDamageNumbers only sets its font.
/// </summary>
public partial class DamageNumberWindow : Window
{
}

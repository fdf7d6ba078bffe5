using System.Windows;
using System.Windows.Controls;

namespace TheIsleOverlay.App;

internal static class DalrivikCombatView
{
    /// <summary>
    /// One kill: attacker portrait and name on the left, the combat mark in the middle, victim name
    /// and portrait on the right. Names trim rather than wrap so every row keeps the feed's slot
    /// height.
    /// </summary>
    public static Grid KillRow(string attackerName, string victimName, FrameworkElement attackerPortrait, FrameworkElement victimPortrait)
    {
        var row = new Grid { Height = 34, VerticalAlignment = VerticalAlignment.Center };
        // Portraits take 40 and the mark 28, and the two name columns split what is left equally:
        // on a 300-wide row each name gets (300 - 108) / 2 = 96.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        var surface = new Border
        {
            Background = DalrivikUi.Brush("#ED161B1C"),
            BorderBrush = DalrivikUi.Brush("#52615C"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        };
        Grid.SetColumnSpan(surface, 5);
        // Added first, so with equal ZIndex it draws beneath every cell added after it.
        row.Children.Add(surface);

        // The portraits go in as given; WPF throws when adding an element that already has a
        // parent, so each call needs two fresh portrait elements.
        Grid.SetColumn(attackerPortrait, 0);
        row.Children.Add(attackerPortrait);
        var attacker = Name(attackerName, "#F3F6F4", HorizontalAlignment.Left);
        Grid.SetColumn(attacker, 1);
        row.Children.Add(attacker);
        var mark = DalrivikUi.Icon("combat", 12, "#EBD17A");
        Grid.SetColumn(mark, 2);
        row.Children.Add(mark);
        var victim = Name(victimName, "#F07B88", HorizontalAlignment.Right);
        Grid.SetColumn(victim, 3);
        row.Children.Add(victim);
        Grid.SetColumn(victimPortrait, 4);
        row.Children.Add(victimPortrait);
        return row;
    }

    private static TextBlock Name(string name, string color, HorizontalAlignment alignment)
    {
        var text = DalrivikUi.Dynamic(12, color);
        text.Text = name;
        text.FontWeight = FontWeights.SemiBold;
        text.TextWrapping = TextWrapping.NoWrap;
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        text.HorizontalAlignment = alignment;
        text.Margin = new Thickness(4, 0, 4, 0);
        return text;
    }
}

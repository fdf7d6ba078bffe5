using System.Windows;
using System.Windows.Controls;

namespace TheIsleOverlay.App;

/// <summary>
/// Builds the Npcap setup window in code. Its words come from the localisation table, so each
/// label keeps both languages of the table entry.
/// </summary>
internal static class DalrivikNpcapView
{
    internal static void Build(NpcapRequiredWindow w)
    {
        DalrivikUi.Install(w);
        w.Title = LauncherLocalization.Text("TelleLia · Cài Npcap");
        w.Width = 560;
        w.SizeToContent = SizeToContent.Height;
        w.ResizeMode = ResizeMode.NoResize;
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.ShowInTaskbar = false;

        var root = new StackPanel { Margin = new Thickness(28, 24, 28, 24) };
        w.Heading = DalrivikUi.Dynamic(20);
        w.Heading.FontWeight = FontWeights.SemiBold;
        w.Heading.Margin = new Thickness(14, 0, 0, 0);
        DalrivikUi.SetText(w.Heading, "CHƯA CÀI NPCAP");
        root.Children.Add(DalrivikUi.Row(DalrivikUi.Logo(40), w.Heading));

        // The four steps share the width equally; the window dims the ones not reached yet.
        var steps = new Grid { Margin = new Thickness(0, 22, 0, 10) };
        w.StepLabels = new TextBlock[4];
        for (var index = 0; index < w.StepLabels.Length; index++)
        {
            steps.ColumnDefinitions.Add(new ColumnDefinition());
            var label = DalrivikUi.Dynamic(12);
            label.FontWeight = FontWeights.SemiBold;
            Grid.SetColumn(label, index);
            steps.Children.Add(label);
            w.StepLabels[index] = label;
        }
        DalrivikUi.SetText(w.StepLabels[0], "01  TẢI");
        // The table has no entry for the verify step, so its two words are given here.
        DalrivikUi.SetText(w.StepLabels[1], "02  XÁC MINH", "02  VERIFY");
        DalrivikUi.SetText(w.StepLabels[2], "03  CÀI");
        DalrivikUi.SetText(w.StepLabels[3], "04  XONG");
        root.Children.Add(steps);

        w.SetupProgress = DalrivikUi.Progress();
        w.SetupProgress.Visibility = Visibility.Collapsed;
        root.Children.Add(w.SetupProgress);

        var status = DalrivikUi.Dynamic(13);
        status.Margin = new Thickness(0, 14, 0, 6);
        DalrivikUi.SetText(status, "SẴN SÀNG CÀI ĐẶT");
        w.SetupStatusLabel = status;
        root.Children.Add(status);
        var detail = DalrivikUi.Dynamic(12);
        DalrivikUi.SetText(detail,
            "HUD cần Npcap để đọc vị trí của bạn từ dữ liệu mạng của game.",
            "The HUD needs Npcap to read your position from the game's network data.");
        w.SetupDetailLabel = detail;
        root.Children.Add(detail);

        w.LaterButton = Button("ĐỂ SAU");
        w.CancelButton = Button("HỦY");
        w.CancelButton.Visibility = Visibility.Collapsed;
        w.InstallButton = Button("TẢI & CÀI NPCAP  →");
        w.CancelButton.Margin = w.InstallButton.Margin = new Thickness(10, 0, 0, 0);
        var actions = DalrivikUi.Row(w.LaterButton, w.CancelButton, w.InstallButton);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Margin = new Thickness(0, 24, 0, 0);
        root.Children.Add(actions);

        w.Content = root;
    }

    /// <summary>The kit's buttons without an icon hold their label as the content.</summary>
    internal static void SetLabel(Button button, string vietnamese) => DalrivikUi.SetText((TextBlock)button.Content, vietnamese);

    private static Button Button(string vietnamese) =>
        DalrivikUi.Button(LauncherLocalization.Text(vietnamese, "vi"), LauncherLocalization.Text(vietnamese, "en"));
}

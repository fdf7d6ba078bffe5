/*
 * Rewrites fixed brand strings in user-visible text across a WPF element tree. The public Apply
 * walks the visual and logical trees once at once, and if the root is not yet loaded it walks
 * again from the Loaded event. That second pass is harmless because the replacement text contains
 * none of the patterns, so rewriting is idempotent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TheIsleOverlay.App;

/// <summary>
/// Bundle-wide launcher-only rebranding.
/// </summary>
internal static class LauncherBranding
{
    public static string Replace(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // Null becomes an empty string; an empty string is returned as is.
            return value ?? string.Empty;
        }

        // Order matters: "TelleLia" is replaced first, and upper-case "NORVEVIO" needs its own
        // rule because matching is ordinal.
        return value
            .Replace("TelleLia", "Dalrivik Arena Launcher", StringComparison.Ordinal)
            .Replace("NorveVio", "Dalrivik Arena", StringComparison.Ordinal)
            .Replace("NORVEVIO", "DALRIVIK ARENA", StringComparison.Ordinal)
            .Replace("VN ARENA", "DALRIVIK ARENA", StringComparison.Ordinal);
    }

    public static void Apply(DependencyObject root)
    {
        // A fresh visited set per pass, because the visual and logical trees overlap and would
        // otherwise be walked twice.
        Apply(root, []);
        if (root is FrameworkElement { IsLoaded: false } element)
        {
            // Realised templates can supply a different effective title
            // only after construction. Rebrand that final object exactly
            // once.
            element.Loaded -= ApplyWhenLoaded;
            // Removing the handler before adding it keeps repeated calls before load from stacking
            // several handlers.
            element.Loaded += ApplyWhenLoaded;
        }
    }

    private static void ApplyWhenLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            // Detaches first; the element is loaded by now, so the nested Apply does not subscribe
            // again.
            element.Loaded -= ApplyWhenLoaded;
            Apply(element);
        }
    }

    private static void Apply(DependencyObject root, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(root))
        {
            return;
        }

        if (root is Window window)
        {
            window.Title = Replace(window.Title);
        }

        if (root is TextBlock textBlock)
        {
            // Setting Text replaces every inline with one plain run, so only a block that is one
            // plain run is rewritten whole; formatted inlines and hyperlinks are rebranded below.
            if (textBlock.Inlines.FirstInline is null or Run { NextInline: null })
            {
                textBlock.Text = Replace(textBlock.Text);
            }
            // This also reaches the run created by setting Text; that run is rewritten again
            // without effect.
            foreach (var inline in textBlock.Inlines)
            {
                ApplyInline(inline, visited);
            }
        }

        if (root is Run run)
        {
            run.Text = Replace(run.Text);
        }

        if (root is ContentControl contentControl)
        {
            // Only string content is replaced; other non-element content is left untouched.
            if (contentControl.Content is string text)
            {
                contentControl.Content = Replace(text);
            }
            else if (contentControl.Content is DependencyObject child)
            {
                Apply(child, visited);
            }
        }

        // Only a plain-string tooltip is rewritten; a tooltip element is not walked.
        if (root is FrameworkElement { ToolTip: string toolTip } element)
        {
            element.ToolTip = Replace(toolTip);
        }

        if (root is Visual)
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                Apply(VisualTreeHelper.GetChild(root, index), visited);
            }
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependencyObject)
            {
                Apply(dependencyObject, visited);
            }
        }
    }

    /// <summary>
    /// Span covers Bold, Italic and Hyperlink, so nested formatted text is reached; other inline
    /// types are skipped.
    /// </summary>
    private static void ApplyInline(Inline inline, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(inline))
        {
            return;
        }

        if (inline is Run run)
        {
            run.Text = Replace(run.Text);
        }

        if (inline is Span span)
        {
            foreach (var child in span.Inlines)
            {
                ApplyInline(child, visited);
            }
        }
    }
}

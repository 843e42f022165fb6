/*
 * Provides a searchable dialog over setting targets, plus helpers that build those targets and
 * show a chosen one. NexusSettingTargets.Add walks a logical tree and records each labeled element
 * with a breadcrumb trail and the TabItems above it. The window scores every target against the
 * query text and lists the best matches. Enter, a double-click or Open stores the selection in
 * SelectedTarget and closes the dialog with DialogResult true. RevealPresentationAncestors,
 * VisibleAnchor and Highlight act on a target's element: they expand its Expanders, find a
 * laid-out ancestor and draw a temporary outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace DS4WinWPF.DS4Forms;

public partial class NexusSettingsSearchWindow : Window
{
    private readonly IReadOnlyList<NexusSettingTarget> targets;

    internal NexusSettingTarget? SelectedTarget { get; private set; }

    internal NexusSettingsSearchWindow(IReadOnlyList<NexusSettingTarget> targets, string scope)
    {
        InitializeComponent();
        this.targets = targets;
        scopeText.Text = scope;
        // Caps the dialog at the desktop work area so it cannot grow past the screen.
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        // Refreshes once the controls are live and focuses the query box so typing filters at
        // once.
        Loaded += (_, _) =>
        {
            Refresh();
            query.Focus();
        };
    }

    private void Refresh()
    {
        // Refresh can run before the constructor assigns targets or before the list exists, and it
        // then returns without doing anything.
        if (targets is null || results is null) return;

        // Targets scoring zero or less are dropped. Equal scores are ordered by Path and then by
        // Title.
        var matches = targets.Select(t => (Target: t, Score: DS4Windows.NexusSettingsSearch.Score(t.Title, t.Path, t.Detail, query.Text)))
            .Where(t => t.Score > 0)
            .OrderByDescending(t => t.Score)
            .ThenBy(t => t.Target.Path)
            .ThenBy(t => t.Target.Title)
            .ToArray();
        // Only the first 100 matches are listed, but the message counts all of them. For example,
        // 250 matches gives "250 matches · showing the first 100".
        results.ItemsSource = matches.Take(100).Select(t => t.Target).ToArray();
        // Preselects the top match so Enter opens it without any arrow key.
        results.SelectedIndex = matches.Length is 0 ? -1 : 0;
        resultCount.Text = matches.Length is 0
            ? "No matching settings. Try fewer words or another name."
            : matches.Length > 100
                ? $"{matches.Length} matches · showing the first 100; type more to narrow the list."
                : $"{matches.Length} settings and help topics";
        openButton.IsEnabled = results.SelectedItem is not null;
    }

    private void Query_Changed(object sender, TextChangedEventArgs e) => Refresh();
    private void Results_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers a selection change raised before openButton is set.
        if (openButton is not null) openButton.IsEnabled = results.SelectedItem is not null;
    }
    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the dialog simply stays open.
        if (results.SelectedItem is NexusSettingTarget target)
        {
            SelectedTarget = target;
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
            return;
        }
    }
    private void Results_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks that land inside a list item open it, not clicks on the scrollbar or
        // empty space.
        if (ItemsControl.ContainerFromElement(results, e.OriginalSource as DependencyObject) is ListBoxItem)
            Open_Click(sender, e);
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is caught at window level, so it works while the query box has focus.
        if (e.Key is Key.Enter)
        {
            Open_Click(sender, e);
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Down or Key.Up && results.Items.Count > 0)
        {
            // The arrow keys move the list selection even while typing. From -1, Down gives 0; at
            // index 0, Up is clamped to 0.
            results.SelectedIndex = Math.Clamp(results.SelectedIndex + (e.Key is Key.Down ? 1 : -1), 0, results.Items.Count - 1);
            results.ScrollIntoView(results.SelectedItem);
            e.Handled = true;
        }
    }
}

internal sealed record NexusSettingTarget(
    string Title,
    string Path,
    string Detail,
    FrameworkElement Element,
    int Section,
    IReadOnlyList<TabItem> Modes)
{
    /// <summary>
    /// Lists the tab headers leading to the element, for example "Mode: A → B. …". Without any tabs
    /// it falls back to the tooltip detail.
    /// </summary>
    public string Hint => Modes.Count > 0
        ? "Mode: " + string.Join(" → ", Modes.Select(t => NexusSettingTargets.Text(t.Header))) + ". Opening a result does not change modes."
        : Detail;
}

internal static class NexusSettingTargets
{
    /// <summary>
    /// Collapses runs of whitespace to single spaces. Panels join the text of their children, and
    /// any other value yields "".
    /// </summary>
    internal static string Text(object? value) => value switch
    {
        string s => System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim(),
        TextBlock b => Text(b.Text),
        Label l => Text(l.Content),
        Panel p => string.Join(" ", p.Children.OfType<DependencyObject>().Select(Text)),
        _ => ""
    };

    /// <summary>
    /// Appends to results rather than replacing them. The trail starts at path and gains " →
    /// header" for each titled TabItem, Expander or GroupBox on the way down.
    /// </summary>
    internal static void Add(List<NexusSettingTarget> results, DependencyObject root, string path, int section)
    {
        var visited = new HashSet<DependencyObject>();
        void Walk(DependencyObject? node, string trail, List<TabItem> modes)
        {
            // Visit each object once, in case the logical tree loops back on itself.
            if (node is null || !visited.Add(node)) return;
            if (node is TabItem tab)
            {
                var title = Text(tab.Header);
                trail += string.IsNullOrEmpty(title) ? "" : " → " + title;
                // Copies the list so sibling branches do not see this tab.
                modes = new(modes) { tab };
            }
            if (node is Expander expander && Text(expander.Header) is { Length: > 0 } expanderHeader)
                trail += " → " + expanderHeader;
            if (node is GroupBox group && Text(group.Header) is { Length: > 0 } groupHeader)
                trail += " → " + groupHeader;
            if (node is FrameworkElement element)
            {
                var title = node switch
                {
                    TextBlock b => Text(b.Text),
                    Label l => Text(l.Content),
                    Expander e => Text(e.Header),
                    ButtonBase b => Text(b.Content),
                    _ => ""
                };
                var detail = Text(element.ToolTip);
                // Keeps titles of 3 to 499 characters that contain a letter, so "OK" and "10%" are
                // skipped.
                if (title.Length is >= 3 and < 500 && Regex.IsMatch(title, @"\p{L}"))
                    results.Add(new(title, trail, detail, element, section, modes.ToArray()));
            }

            // Do not descend into the contents of item controls, buttons and text boxes.
            if (node is ComboBox or ListBox or DataGrid or ButtonBase or TextBoxBase)
                return;

            foreach (var child in LogicalTreeHelper.GetChildren(node))
                if (child is DependencyObject d) Walk(d, trail, modes);
        }
        // The visited set is shared by the whole walk from this root.
        Walk(root, path, new());
    }

    // Expand every Expander above the target so that it can be shown.
    internal static void RevealPresentationAncestors(FrameworkElement target)
    {
        DependencyObject? node = target;
        while (node is not null)
        {
            if (node is Expander expander) expander.IsExpanded = true;
            // Prefers the logical parent and falls back to FrameworkElement.Parent.
            node = LogicalTreeHelper.GetParent(node) ?? (node as FrameworkElement)?.Parent;
        }
    }

    // Walk up from the target to the nearest element that is visible and laid out.
    internal static FrameworkElement? VisibleAnchor(FrameworkElement target)
    {
        DependencyObject? node = target;
        while (node is FrameworkElement fe)
        {
            // Returns the first ancestor, or the element itself, that is visible and has a nonzero
            // height. It returns null if none is.
            if (fe.IsVisible && fe.ActualHeight > 0) return fe;
            node = fe.Parent ?? LogicalTreeHelper.GetParent(node);
        }
        return null;
    }

    internal static void Highlight(FrameworkElement element)
    {
        if (element is null) return;
        element.BringIntoView();
        var layer = AdornerLayer.GetAdornerLayer(element);
        if (layer is null) return;
        var highlight = new SettingHighlight(element);
        layer.Add(highlight);
        // The outline is removed after 3 seconds or when the element unloads, whichever comes
        // first. End detaches both handlers, so the other one cannot fire again.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        EventHandler? tick = null;
        RoutedEventHandler? unloaded = null;
        void End()
        {
            timer.Stop();
            timer.Tick -= tick;
            element.Unloaded -= unloaded;
            layer.Remove(highlight);
        }
        tick = (_, _) => End();
        unloaded = (_, _) => End();
        timer.Tick += tick;
        element.Unloaded += unloaded;
        timer.Start();
    }

    private sealed class SettingHighlight : Adorner
    {
        internal SettingHighlight(UIElement element) : base(element)
        {
            // Clicks pass through the outline to the setting underneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            // Uses the AccentColor resource if it is a Brush, otherwise turquoise.
            var accent = TryFindResource("AccentColor") as Brush ?? Brushes.Turquoise;
            // Draws 4 px outside each edge. A 100×20 element gets a 108×28 rectangle at (-4,-4)
            // with corner radius 6.
            drawing.DrawRoundedRectangle(null, new(accent, 2), new(new(-4, -4), new Size(AdornedElement.RenderSize.Width + 8, AdornedElement.RenderSize.Height + 8)), 6, 6);
        }
    }
}

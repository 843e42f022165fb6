/*
 * Builds utility windows in code with no XAML. Setup applies the dialog style, a heading and a
 * vertical scroller around a StackPanel, and returns that panel for content. Text, Section, Button
 * and Footer add themed pieces through resource references, so later theme changes reach them.
 * Footer requires Setup to have run first, because it casts the window content to the DockPanel
 * that Setup created. NexusProfileReviewWindow combines these helpers to show the differences
 * between two profile documents in a read-only grid, with a risk summary and optional accept and
 * cancel buttons.
 */
using System;
using System.Xml.Linq;
using DS4Windows;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;

namespace DS4WinWPF.DS4Forms
{
    static class NexusWorkspaceUi
    {
        /// <summary>
        /// Uses the Nexus dialog chrome while keeping every feature surface
        /// inside its own keyboard-reachable scroller.
        /// </summary>
        internal static StackPanel Setup(Window window, string title,
            int width = 920, int height = 760)
        {
            window.Title = title;
            window.Width = width;
            window.Height = height;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.SetResourceReference(FrameworkElement.StyleProperty,
                "NexusDialogStyle");
            // Installs window-local implicit styles. A key that the application cannot resolve
            // leaves that control type on its default style.
            foreach ((Type type, string key) in new[] {
                (typeof(TextBox), "NexusTextBoxStyle"),
                (typeof(ComboBox), "NexusEditorComboStyle"),
                (typeof(ListBoxItem), "NexusWorkspaceListStyle")})
            {
                if (Application.Current
                    .TryFindResource(key) is Style resource)
                {
                    window.Resources[type] = resource;
                }
            }

            // The heading is docked to the top, and the scroller is added last so the DockPanel
            // fills the remaining space with it.
            DockPanel root = new();
            TextBlock heading = Text(title, 24);
            heading.Margin = new Thickness(24, 20, 24, 12);
            DockPanel.SetDock(heading, Dock.Top);
            root.Children.Add(heading);
            StackPanel content = new()
            {
                Margin = new Thickness(24, 8, 24, 24)
            };
            // With horizontal scrolling disabled, content is measured to the viewer's width and
            // wraps instead of widening.
            ScrollViewer scrollViewer = new()
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalContentAlignment =
                    System.Windows.HorizontalAlignment.Stretch
            };
            root.Children.Add(scrollViewer);
            window.Content = root;
            // PreviewKeyDown tunnels from the window first, so Escape closes it even when a
            // focused child would consume the key.
            window.PreviewKeyDown += (_, e) =>
            {
                // Escape closes the utility from any focused child control.
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    window.Close();
                    e.Handled = true;
                }
            };
            return content;
        }

        /// <summary>
        /// Sizes of 18 or more give semibold text in the main foreground color. Smaller sizes stay
        /// normal weight and muted; for example, the 24-point heading is semibold and the default
        /// 14 is muted.
        /// </summary>
        internal static TextBlock Text(string text, int size = 14)
        {
            TextBlock block = new()
            {
                Text = text,
                FontSize = size,
                FontWeight = size >= 18 ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, size >= 18
                ? "ForegroundColor" : "MutedForegroundColor");
            return block;
        }

        /// <summary>
        /// Wraps a new panel in a themed card, appends the card to root, and returns the inner
        /// panel under an 18-point title.
        /// </summary>
        internal static StackPanel Section(Panel root, string title)
        {
            StackPanel panel = new();
            Border card = new()
            {
                Child = panel
            };
            card.SetResourceReference(FrameworkElement.StyleProperty,
                "BridgeCardStyle");
            root.Children.Add(card);
            panel.Children.Add(Text(title, 18));
            return panel;
        }

        /// <summary>
        /// Builds the bottom action bar with a top rule and returns its WrapPanel for buttons.
        /// </summary>
        internal static WrapPanel Footer(Window window)
        {
            WrapPanel actions = new()
            {
                HorizontalAlignment =
                    System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(24, 12, 16, 4)
            };
            Border line = new()
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = actions
            };
            line.SetResourceReference(Border.BorderBrushProperty,
                "BorderColor");
            DockPanel root = (DockPanel)window.Content;
            DockPanel.SetDock(line, Dock.Bottom);
            // Inserting at index 1 turns [heading, scroller] into [heading, footer, scroller],
            // which keeps the scroller as the last, filling child.
            root.Children.Insert(1, line);
            return actions;
        }

        internal static Button Button(Panel panel, string text,
            Action action, bool primary = false)
        {
            Button button = new()
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 10),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            button.SetResourceReference(FrameworkElement.StyleProperty,
                primary ? "BridgePrimaryButtonStyle"
                    : "BridgeSecondaryButtonStyle");
            // Exceptions from the action are shown in a warning dialog titled with the button
            // text, instead of escaping the Click handler.
            button.Click += (_, _) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    NexusDialog.Show(Window.GetWindow(button), ex.Message, text,
                        MessageBoxButton.OK, MessageBoxImage.Warning,
                        MessageBoxResult.None);
                }
            };
            panel.Children.Add(button);
            return button;
        }
        /// <summary>
        /// XDocument.Parse throws on malformed XML, and that exception reaches the caller.
        /// </summary>
        internal static XDocument Read(string path)
        {
            return XDocument.Parse(NexusProfileFiles.Read(path));
        }
        /// <summary>
        /// Builds the path Profiles/name.xml under Global.appdatapath, using the name exactly as
        /// given.
        /// </summary>
        internal static string ProfilePath(string name)
        {
            return System.IO.Path.Combine(Global.appdatapath, "Profiles",
                name + ".xml");
        }
    }

    /// <summary>The exact Before/After evidence required before an import.</summary>
    sealed class NexusProfileReviewWindow : Window
    {
        /// <summary>
        /// With accept null, only a Close button appears. Otherwise the accept button sets
        /// DialogResult to true, and Cancel closes without setting it.
        /// </summary>
        internal NexusProfileReviewWindow(XDocument before, XDocument after,
            string context, string accept = null)
        {
            StackPanel panel = NexusWorkspaceUi.Setup(this,
                "Review Profile Changes");
            panel.Children.Add(NexusWorkspaceUi.Text(context));
            // Each difference becomes one grid row with Setting, Before and After properties.
            IReadOnlyList<NexusProfileDifference> changes =
                NexusProfileReview.Compare(before, after);
            panel.Children.Add(NexusWorkspaceUi.Text($"{changes.Count} changed settings. Missing values use the engine's defaults; they are not equivalent to every explicit value."));
            // The risk summary for the incoming profile is shown in the accent color to set it
            // apart from the plain count line.
            TextBlock impact = NexusWorkspaceUi.Text(
                NexusProfileReview.Risks(after));
            impact.SetResourceReference(TextBlock.ForegroundProperty, "AccentColor");
            panel.Children.Add(impact);
            // The fixed 400-pixel height gives the grid its own scroller inside the page's
            // scroller. At its ends, the wheel passes out to the page.
            DataGrid grid = new()
            {
                ItemsSource = changes,
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                Height = 400,
                HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column,
                Margin = new Thickness(0, 8, 0, 18)
            };
            // Columns bind by property name. Star widths of 2:1:1 give Setting half the row, and
            // Before and After a quarter each.
            foreach ((string header, string path) in new[] {
                ("Setting", nameof(NexusProfileDifference.Setting)),
                ("Before", nameof(NexusProfileDifference.Before)),
                ("After", nameof(NexusProfileDifference.After))})
            {
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = new System.Windows.Data.Binding(path),
                    Width = new DataGridLength(header == "Setting" ? 2 : 1,
                        DataGridLengthUnitType.Star),
                    ElementStyle = new Style(typeof(TextBlock))
                    {
                        Setters =
                        {
                            new Setter(TextBlock.TextWrappingProperty,
                                TextWrapping.Wrap),
                            new Setter(TextBlock.PaddingProperty,
                                new Thickness(6))
                        }
                    }
                });
            }
            grid.SetResourceReference(DataGrid.RowBackgroundProperty, "CardBackgroundColor");
            grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "RaisedBackgroundColor");
            grid.GridLinesVisibility = System.Windows.Controls.DataGridGridLinesVisibility.None;
            // Use the engine's themed borders/selection instead of the
            // DataGrid's fixed grid lines.
            grid.BorderThickness = new Thickness(1);
            grid.SetResourceReference(Control.BorderBrushProperty, "BorderColor");
            // Column headers take theme colors through dynamic resources, so they follow theme
            // changes.
            grid.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty,
                        new DynamicResourceExtension("RaisedBackgroundColor")),
                    new Setter(Control.ForegroundProperty,
                        new DynamicResourceExtension("ForegroundColor")),
                    new Setter(Control.PaddingProperty, new Thickness(10)),
                    new Setter(Control.FontWeightProperty, FontWeights.SemiBold)
                }
            };
            // Cells stay transparent so the row colors show through. Selection applies the
            // navigation color, and keyboard focus draws an accent border.
            grid.CellStyle = new Style(typeof(DataGridCell))
            {
                Setters =
                {
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.ForegroundProperty,
                        new DynamicResourceExtension("ForegroundColor")),
                    new Setter(Control.BorderThicknessProperty,
                        new Thickness(1)),
                    new Setter(Control.BorderBrushProperty,
                        Brushes.Transparent)
                },
                Triggers =
                {
                    new Trigger { Property = DataGridCell.IsSelectedProperty,
                        Value = true,
                        Setters =
                        {
                            new Setter(Control.BackgroundProperty,
                                new DynamicResourceExtension("NavigationSelectionColor"))
                        } },
                    new Trigger
                    {
                        Property = UIElement.IsKeyboardFocusWithinProperty,
                        Value = true,
                        Setters =
                        {
                            new Setter(Control.BorderBrushProperty,
                                new DynamicResourceExtension("AccentColor"))
                        }
                    }
                }
            };
            grid.SetResourceReference(Control.BackgroundProperty, "CardBackgroundColor");
            grid.SetResourceReference(Control.ForegroundProperty, "ForegroundColor");
            panel.Children.Add(grid);
            // The footer is added after the grid, so it sits between the heading and the scroller.
            WrapPanel footer = NexusWorkspaceUi.Footer(this);
            if (accept != null)
            {
                // Setting DialogResult to true closes the dialog and returns true from ShowDialog.
                NexusWorkspaceUi.Button(footer, accept, () => DialogResult = true, true);
            }
            NexusWorkspaceUi.Button(footer, accept == null ? "Close" : "Cancel",
                Close);
        }
    }
}

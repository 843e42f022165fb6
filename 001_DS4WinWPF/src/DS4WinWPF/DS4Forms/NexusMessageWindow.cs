/*
 * Shows a modal, borderless message box with its own caption layout. It offers copy, an optional
 * log link and close actions. Show builds the window and centres it on the owner only when that
 * owner is loaded; otherwise it opens centred on the screen. The layout is a DockPanel: caption on
 * top, then the action buttons and a status line docked to the bottom, with the message filling
 * the rest in a read-only, scrollable TextBox.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using DS4Windows;

namespace DS4WinWPF.DS4Forms;

internal sealed class NexusMessageWindow : Window
{
    internal static void Show(Window owner, string title, string message, string logPath = null)
    {
        var window = new NexusMessageWindow(title, message, logPath);
        // An owner that is null or not yet loaded is not attached, so the screen-centred start set
        // in the constructor stays in effect.
        if (owner?.IsLoaded == true) { window.Owner = owner; window.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        window.ShowDialog();
    }

    private NexusMessageWindow(string title, string message, string logPath)
    {
        Title = NexusIdentity.Name + " · " + title; Width = 660; Height = 430; MinWidth = 500; MinHeight = 320;
        MaxHeight = SystemParameters.WorkArea.Height; MaxWidth = SystemParameters.WorkArea.Width;
        WindowStyle = WindowStyle.None; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        SetResourceReference(BackgroundProperty, "SurfaceBackgroundColor");
        SetResourceReference(ForegroundProperty, "ForegroundColor");
        Icon = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/Nexus/nexus.ico"));
        // A 48-pixel caption area keeps the borderless window draggable, and the 6-pixel border
        // keeps it resizable.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 48, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });
        var root = new DockPanel { Margin = new Thickness(24, 0, 24, 20) };
        // The caption text is given the same 48-pixel height so it fills the draggable caption
        // strip.
        var brand = new TextBlock { Text = "NEXUS  /  " + title.ToUpperInvariant(), Height = 48, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0, 15, 0, 0), FontWeight = FontWeights.SemiBold };
        DockPanel.SetDock(brand, Dock.Top);
        root.Children.Add(brand);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        // The copied text is the full window title, a blank line, then the message.
        CreateActionButton("Copy details", () => { System.Windows.Clipboard.SetText(Title + "\n\n" + message); status.Text = "Details copied."; }, primary: false);
        // The log button appears only when a path is given and the file exists when the window is
        // built.
        if (!string.IsNullOrWhiteSpace(logPath) && File.Exists(logPath)) CreateActionButton("Open setup log", () => Util.StartProcessHelper(logPath), primary: false);
        // Close is both default and cancel, so Enter and Escape each dismiss the dialog.
        var close = CreateActionButton("Close", Close, primary: true); close.IsDefault = true; close.IsCancel = true;
        // A read-only TextBox rather than a TextBlock lets the user select the message and scroll
        // through it.
        var text = new TextBox
        {
            Text = message, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent, FontSize = 14, VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        text.SetResourceReference(ForegroundProperty, "ForegroundColor");
        root.Children.Add(text);
        Content = root;
        // The local function captures status and actions. It is called above only after both
        // exist, and buttons appear left to right in call order.
        Button CreateActionButton(string label, System.Action action, bool primary = false)
        {
            var button = new Button { Content = label, Margin = new Thickness(8, 0, 0, 6) };
            button.SetResourceReference(StyleProperty, primary ? "BridgePrimaryButtonStyle" : "BridgeSecondaryButtonStyle");
            // Failures show a generic message in the status line instead of closing the dialog or
            // throwing.
            button.Click += (_, _) => { try { action(); } catch { status.Text = "That action could not finish. Please try again."; } };
            actions.Children.Add(button);
            return button;
        }
    }
}

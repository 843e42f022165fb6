/*
 * Builds, in code, a dialog of maintenance buttons for backups, restores and resets of the files
 * under the app data folder. It does none of the work itself. Each button hands off to
 * NexusMaintenance, or deletes the two queue files, and reports the outcome in one shared status
 * line. Resets and restores are only queued here and take effect at the next launch. Cancelling
 * deletes the queue files, so it must happen before that launch.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using DS4Windows;

namespace DS4WinWPF.DS4Forms;

internal sealed class NexusMaintenanceWindow : Window
{
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
    private readonly ComboBox profiles = new() { MinWidth = 240, Margin = new Thickness(0, 8, 0, 8) };
    /// <summary>
    /// Read again on every access, so each action uses the current Global.appdatapath.
    /// </summary>
    private string Root => Global.appdatapath;

    public NexusMaintenanceWindow()
    {
        Title = "Backups and recovery"; Width = 760; Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(StyleProperty, "NexusDialogStyle");
        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = "Nexus · Backups and recovery", FontSize = 24, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = "Backups contain your settings and profiles, including private paths. Keep them private. Resets and restores are queued for the next launch, before settings load. A backup is taken before queuing and again at startup after the final shutdown save.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 16) });
        // The status shows whatever string NexusMaintenance.Backup returns.
        Button("Create settings backup", () => status.Text = $"Backup created: {NexusMaintenance.Backup(Root)}", panel);
        // The Backups folder is created first, so opening it works even before any backup exists.
        Button("Open backups", () => { var folder = Path.Combine(Root, "Backups"); Directory.CreateDirectory(folder); Util.StartProcessHelper(folder); }, panel);
        Button("Restore a backup…", () =>
        {
            var open = new OpenFileDialog { Filter = "Nexus backup (*.zip)|*.zip", CheckFileExists = true };
            // Returning early on a cancelled file dialog or a "No" answer leaves nothing queued.
            if (open.ShowDialog(this) != true) return;
            if (NexusDialog.Show(this, "Restore settings and profiles from this backup on the next launch? Current settings will be backed up first. Existing files not in the backup are retained.", "Restore backup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            NexusMaintenance.Restore(Root, open.FileName);
            status.Text = "Restore queued. Close Nexus normally, then reopen it.";
        }, panel);
        Button("Reset appearance…", () => Reset("appearance"), panel);
        // Only file names are listed, without folder, and they become the profile argument to
        // QueueReset; a missing Profiles folder gives an empty list.
        profiles.ItemsSource = Directory.Exists(Path.Combine(Root, "Profiles")) ? Directory.GetFiles(Path.Combine(Root, "Profiles"), "*.xml").Select(Path.GetFileName).ToArray() : Array.Empty<string>();
        profiles.SelectedIndex = 0;
        panel.Children.Add(profiles);
        // With no profiles listed, SelectedItem is null and the confirmation reads "Reset no
        // profile selected".
        Button("Reset selected profile…", () => Reset("profile"), panel);
        Button("Reset all settings and profiles…", () => Reset("all"), panel);
        Button("Cancel queued recovery", () =>
        {
            // File.Delete does not throw when the file is absent, so this reports success even
            // when nothing was queued.
            File.Delete(Path.Combine(Root, "nexus-pending-reset.xml"));
            File.Delete(Path.Combine(Root, "nexus-pending-restore.txt"));
            status.Text = "Queued recovery cancelled. Backups are retained.";
        }, panel);
        panel.Children.Add(status);
        // The window is capped to the work area so it fits on small screens; the ScrollViewer
        // holds the overflow.
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
    }

    private void Reset(string scope)
    {
        var profile = profiles.SelectedItem as string;
        // "profile" shows the chosen file name, for example "Pad.xml", and "all" shows its own
        // text. Any other scope, including "appearance", falls through to the appearance text.
        var target = scope == "profile" ? profile ?? "no profile selected" : scope == "all" ? "all settings and profiles" : "appearance and window placement";
        if (NexusDialog.Show(this, $"Reset {target} to defaults on the next launch? A recovery backup will be kept.", $"Reset {target}", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The selected profile is passed for every scope, not only "profile".
        NexusMaintenance.QueueReset(Root, scope, profile);
        status.Text = "Reset queued. Close Nexus normally, then reopen it. You can cancel it here before closing.";
    }

    private void Button(string title, Action action, Panel panel)
    {
        var button = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(14, 9, 14, 9) };
        button.SetResourceReference(StyleProperty, "BridgeSecondaryButtonStyle");
        // Any exception from an action is caught and its message shown in the status line instead
        // of escaping the click handler.
        button.Click += (_, _) => { try { action(); } catch (Exception e) { status.Text = $"Could not finish: {e.Message}"; } };
        panel.Children.Add(button);
    }
}

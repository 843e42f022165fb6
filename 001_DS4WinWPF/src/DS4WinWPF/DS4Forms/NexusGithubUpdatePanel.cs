/*
 * Checks GitHub for a newer release and downloads its ZIP through NexusGithubUpdates. The check
 * and download handlers share one CancellationTokenSource and the busy flag. Begin creates a fresh
 * token and disables the buttons, End turns them back on, and both Cancel and unloading cancel
 * whatever is running. Download fetches the release found by the most recent check.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DS4Windows;
using Microsoft.Win32;

namespace DS4WinWPF.DS4Forms;

internal sealed class NexusGithubUpdatePanel : StackPanel
{
    private readonly NexusGithubUpdates updates = new();
    private readonly TextBlock message = NexusWorkspaceUi.Text("Check the official TelsaLix GitHub repository for a newer Windows x64 release.");
    private readonly Button check, download, cancel;
    /// <summary>
    /// Replaced by Begin for each operation, and the previous one is disposed first.
    /// </summary>
    private CancellationTokenSource operation;
    private NexusGithubRelease release;
    /// <summary>
    /// Stops a second click from starting another operation while an await is still pending.
    /// </summary>
    private bool busy;

    internal NexusGithubUpdatePanel()
    {
        Children.Add(NexusWorkspaceUi.Text("GitHub Updates", 18));
        Children.Add(message);
        var actions = new WrapPanel(); Children.Add(actions);
        check = Button("Check for Updates", actions); download = Button("Download Update", actions);
        download.IsEnabled = false; cancel = Button("Cancel", actions); cancel.Visibility = Visibility.Collapsed;
        // Release is cleared first so a failed check leaves Download disabled. A release counts as
        // available only when newer than NexusIdentity.Version. Bytes / 1048576 gives MB, so 52428800
        // shows as 50.0 MB.
        check.Click += async (_, _) => { if (busy) return; Begin(); release = null; message.Text = "Checking GitHub…"; try { release = await updates.CheckAsync(operation.Token); message.Text = release is null ? "No compatible stable v1 download has been published on GitHub yet. Your installed app has not been changed." : NexusGithubUpdates.IsNewer(release.Version, NexusIdentity.Version) ? $"Version {release.Version} is available · {release.Size / 1048576.0:0.0} MB." : $"You're up to date · installed {NexusIdentity.Version}."; } catch (OperationCanceledException) { message.Text = "Update check cancelled or timed out. You can try again."; } catch (Exception fault) { message.Text = "Could not check GitHub: " + fault.Message; } finally { End(); } };
        // Needs a release from a successful check and no running operation. Closing the save
        // dialog without a file leaves everything unchanged.
        download.Click += async (_, _) =>
        {
            if (release is null || busy) return;
            var dialog = new SaveFileDialog { FileName = NexusGithubUpdates.AssetName, Filter = "Nexus Update (*.zip)|*.zip", OverwritePrompt = true };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            Begin();
            // After a successful download, the folder that holds the saved ZIP is opened.
            try { await updates.DownloadAsync(release, dialog.FileName, new Progress<int>(percent => message.Text = $"Downloading version {release.Version}… {percent}%"), operation.Token); message.Text = "Download verified against GitHub's SHA-256. Close Nexus, extract the ZIP into a new folder, then run DS4Windows.exe. Your profiles are kept separately."; Util.StartProcessHelper(Path.GetDirectoryName(dialog.FileName)); }
            catch (OperationCanceledException) { message.Text = "Download cancelled. The partial file was discarded."; }
            catch (Exception fault) { message.Text = "Download failed: " + fault.Message; }
            finally { End(); }
        };
        // Cancelling the token makes the awaited call throw OperationCanceledException, which each
        // handler turns into a message.
        cancel.Click += (_, _) => operation?.Cancel();
        var releasesButton = Button("View GitHub Releases ↗", actions); releasesButton.Click += (_, _) => Util.StartProcessHelper(NexusGithubUpdates.ReleasesPage);
        // Leaving the visual tree cancels a running check or download.
        Unloaded += (_, _) => operation?.Cancel();
    }
    /// <summary>
    /// Buttons are added to the panel in call order, which sets their order in the WrapPanel.
    /// </summary>
    private static Button Button(string title, Panel parent)
    {
        var button = new Button { Content = title, Margin = new Thickness(0, 0, 8, 10) }; button.SetResourceReference(StyleProperty, "BridgeSecondaryButtonStyle"); parent.Children.Add(button); return button;
    }
    /// <summary>
    /// Must run before each operation, because the handlers pass operation.Token straight into the
    /// awaited call.
    /// </summary>
    private void Begin()
    {
        operation?.Dispose(); operation = new(); busy = true; check.IsEnabled = download.IsEnabled = false; cancel.Visibility = Visibility.Visible;
    }
    private void End()
    {
        // Download is re-enabled only for a known release newer than NexusIdentity.Version.
        busy = false; check.IsEnabled = true; cancel.Visibility = Visibility.Collapsed; download.IsEnabled = release is not null && NexusGithubUpdates.IsNewer(release.Version, NexusIdentity.Version);
    }
}

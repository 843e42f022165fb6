/*
 * Builds the updates and recovery window: it shows the installed version, checks a chosen ZIP
 * package against the embedded publisher key, and lists rollback snapshots found beside the
 * install folder. A successful check on a newer package, in a copy not managed by Windows
 * Installer, stores its path and enables the install button. Installing and rolling back both go
 * through LaunchWorker, which copies the update helper to a temporary folder, starts it with the
 * current process id and then closes the app. The closed flag stops the background check from
 * touching controls after the window has closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DS4WinWPF.DS4Forms;

internal sealed class NexusReleaseWindow : Window
{
    /// <summary>
    /// Install folder with no trailing separator, compared against each snapshot's InstallRoot.
    /// </summary>
    private readonly string install;
    private readonly string key;
    private readonly TextBlock status;
    private readonly ListBox backups;
    private readonly Button apply;
    /// <summary>
    /// Path of the last package that passed the check and is newer; null means the install button
    /// must stay disabled.
    /// </summary>
    private string? package;
    private bool closed;
    private readonly bool installerManaged;
    /// <summary>
    /// Reads the InstallPath value under the current user's registry key and compares full paths,
    /// ignoring a trailing separator and letter case. A missing value gives false; any exception
    /// gives true, which hides in-place install and rollback.
    /// </summary>
    internal static bool InstallerManaged(string folder)
    {
        try
        {
            return Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\TelsaLix\Nexus", "InstallPath", null) is string installPath &&
                string.Equals(Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }
    internal NexusReleaseWindow()
    {
        // Trimming matters for RefreshBackups: for "C:\Apps\Nexus\" the trimmed path's parent is
        // "C:\Apps", so snapshots are looked up in "C:\Apps\Nexus-Rollback". Left untrimmed,
        // GetDirectoryName would return the install folder itself.
        install = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        key = DS4Windows.NexusReleaseTrust.PublicKey;
        status = NexusWorkspaceUi.Text("");
        backups = new ListBox { Height = 140 };
        installerManaged = InstallerManaged(AppContext.BaseDirectory);
        var page = NexusWorkspaceUi.Setup(this, "Updates and Recovery", 880, 800);
        page.Children.Add(NexusWorkspaceUi.Text("Installed: " + DS4Windows.NexusIdentity.DisplayVersion));
        page.Children.Add(new NexusGithubUpdatePanel());
        page.Children.Add(NexusWorkspaceUi.Text("Advanced Update Recovery", 18));
        page.Children.Add(NexusWorkspaceUi.Text("Verified updates use a signed Nexus update package. The publisher key is embedded in the application; packages cannot supply their own trusted key. Signed in-place installation is separate from GitHub download verification."));
        // Shows the first 16 hex characters of the SHA-256 of the key's UTF-8 bytes as a short
        // fingerprint, or a notice when no key is set.
        var pin = NexusWorkspaceUi.Text(string.IsNullOrWhiteSpace(key) ? "Signed in-place installation is not configured yet. Use GitHub Updates above to download a verified ZIP." : "Publisher key pin: " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16]);
        pin.SetResourceReference(TextBlock.ForegroundProperty, "AccentColor");
        page.Children.Add(pin);
        if (installerManaged) page.Children.Add(NexusWorkspaceUi.Text("Windows Installer manages this copy. Use a newer signed Nexus MSI. In-place ZIP updates and application-file rollback are reserved for portable copies."));
        // Checking packages is impossible without a key, so the button starts disabled in that
        // case.
        var verify = new Button { Content = "Verify Signed Update Package…", Margin = new Thickness(0, 0, 8, 12), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !string.IsNullOrWhiteSpace(key) };
        verify.SetResourceReference(StyleProperty, "BridgeSecondaryButtonStyle");
        page.Children.Add(verify);
        apply = NexusWorkspaceUi.Button(page, "Install Verified Update and Restart", () =>
        {
            // The worker receives the package path and checks it again before installing.
            if (package is null) throw new InvalidOperationException("Verify a newer release first.");
            if (NexusDialog.Show(this, "Close games and other controller tools before updating. Nexus will close normally, verify the package again, back up managed application files and install the update. Your settings are stored separately. Continue?", "Install Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            LaunchWorker("apply", package, install);
        }, true);
        apply.IsEnabled = false;
        verify.Click += async (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "Signed Nexus Update (*.zip)|*.zip" };
            if (dialog.ShowDialog(this) != true) return;
            // Clearing package before the check means a failed or older package leaves nothing
            // that can be installed.
            verify.IsEnabled = false; apply.IsEnabled = false; package = null;
            status.Text = "Verifying publisher signature and payload hashes…";
            try
            {
                var path = dialog.FileName;
                // The check runs off the UI thread; any exception it throws ends up as the status
                // text.
                var release = await Task.Run(() => DS4Windows.NexusReleaseTools.Verify(path, key));
                // The window may have closed while the check was running; in that case the
                // controls are left untouched.
                if (closed) return;
                // Compares against NexusIdentity.Version, not the "v1" label shown above.
                var newer = DS4Windows.NexusReleaseTools.IsNewer(release.Manifest.Version, DS4Windows.NexusIdentity.Version);
                status.Text = $"Verified publisher and {release.Manifest.Files.Length} files · {release.Manifest.Version}. " + (newer ? "Ready to install." : "This package is not newer than the current build. Use rollback for an earlier installed version.");
                // Older, equal or installer-managed packages are reported but never made
                // installable.
                if (newer && !installerManaged) { package = path; apply.IsEnabled = true; }
            }
            catch (Exception exception) { if (!closed) status.Text = exception.Message; }
            finally { if (!closed) verify.IsEnabled = true; }
        };
        page.Children.Add(status);
        page.Children.Add(NexusWorkspaceUi.Text("Previous Application Files", 18));
        page.Children.Add(NexusWorkspaceUi.Text("Verified update transactions keep a managed-file snapshot beside the installation, in Nexus-Rollback. Rollback restores those files and leaves your separate settings/profile directory untouched. This cannot recover from every power-loss or disk failure; retain settings backups."));
        page.Children.Add(backups);
        NexusWorkspaceUi.Button(page, "Refresh Rollback Backups", RefreshBackups);
        NexusWorkspaceUi.Button(page, "Restore Selected Application Backup", () =>
        {
            if (installerManaged) throw new InvalidOperationException("Use Windows Installer to manage this installed copy.");
            if (backups.SelectedItem is not Backup selected) throw new InvalidOperationException("Select a backup for this installation.");
            if (NexusDialog.Show(this, "Close Nexus and restore the selected application snapshot? Current profile/settings files are retained.", "Roll Back Application", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            LaunchWorker("rollback", install, selected.Path);
        });
        NexusWorkspaceUi.Button(page, "Open Latest Update Error", () =>
        {
            var latest = Directory.EnumerateFiles(Path.GetTempPath(), "Nexus-update-error-*.txt").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() ?? throw new IOException("No update error report is available.");
            DS4Windows.Util.StartProcessHelper(latest);
        });
        NexusWorkspaceUi.Button(page, "Controller Support Matrix", () => new NexusSupportMatrixWindow { Owner = this }.ShowDialog());
        // Raised once the window closes; the async click handler reads this flag.
        Closed += (_, _) => closed = true;
        RefreshBackups();
    }
    /// <summary>
    /// Scans each subfolder of the sibling Nexus-Rollback folder for a rollback.json that names
    /// this install folder and whose state is not "RolledBack". Unreadable or mismatched folders
    /// are dropped. Items are sorted by label in descending order, and the first one is selected,
    /// if any.
    /// </summary>
    private void RefreshBackups()
    {
        var root = Path.Combine(Path.GetDirectoryName(install)!, "Nexus-Rollback");
        var items = Directory.Exists(root) ? Directory.EnumerateDirectories(root).Select(folder =>
        {
            try
            {
                var state = System.Text.Json.JsonSerializer.Deserialize<DS4Windows.NexusRollbackState>(File.ReadAllText(Path.Combine(folder, "rollback.json")));
                return state is not null && string.Equals(state.InstallRoot, install, StringComparison.OrdinalIgnoreCase) && state.State != "RolledBack"
                    ? new Backup(folder, Path.GetFileName(folder) + " · " + state.State) : null;
            }
            catch { return null; }
        }).Where(x => x is not null).Select(x => x!).OrderByDescending(x => x.Label).ToArray() : Array.Empty<Backup>();
        backups.ItemsSource = items;
        backups.SelectedIndex = items.Length != 0 ? 0 : -1;
    }
    /// <summary>
    /// Copies every file from the update folder to a new unique temporary folder and runs the
    /// helper from there, so it is not inside the folder it replaces. The helper's arguments are
    /// the command, two paths, this process id and "restart". Then this window and the main window
    /// are closed.
    /// </summary>
    private void LaunchWorker(string command, string first, string second)
    {
        var source = Path.Combine(install, "update");
        if (!File.Exists(Path.Combine(source, "Nexus.UpdateWorker.exe"))) throw new IOException("The update helper is missing. Extract the complete Nexus package.");
        var temporary = Path.Combine(Path.GetTempPath(), "Nexus-update-worker-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temporary);
        foreach (var file in Directory.EnumerateFiles(source)) File.Copy(file, Path.Combine(temporary, Path.GetFileName(file)));
        var info = new System.Diagnostics.ProcessStartInfo(Path.Combine(temporary, "Nexus.UpdateWorker.exe")) { UseShellExecute = true, WorkingDirectory = temporary };
        info.ArgumentList.Add(command); info.ArgumentList.Add(first); info.ArgumentList.Add(second); info.ArgumentList.Add(System.Environment.ProcessId.ToString()); info.ArgumentList.Add("restart");
        if (System.Diagnostics.Process.Start(info) is null) throw new IOException("The update helper could not start.");
        var main = Application.Current.MainWindow; Close(); main?.Close();
    }
    /// <summary>
    /// ToString returns Label, so the list box shows "folder · state" text.
    /// </summary>
    private sealed record Backup(string Path, string Label)
    {
        public override string ToString() => Label;
    }
}

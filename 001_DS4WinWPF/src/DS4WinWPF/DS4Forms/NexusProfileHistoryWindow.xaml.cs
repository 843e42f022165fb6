/*
 * Lists the saved history versions of one profile file and restores a chosen one after a
 * side-by-side review. The file path is built from the profile name, and Refresh reloads the list
 * after each restore.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DS4Windows;

namespace DS4WinWPF.DS4Forms
{
    public partial class NexusProfileHistoryWindow : Window
    {
        private readonly ProfileEntity profile;
        private readonly string path;

        public NexusProfileHistoryWindow(ProfileEntity profile)
        {
            InitializeComponent();
            // The path is the profile's XML file under the Profiles folder of the app data path.
            this.profile = profile; path = Path.Combine(Global.appdatapath, "Profiles", profile.Name + ".xml");
            titleText.Text = profile.Name + " · History"; MaxHeight = SystemParameters.WorkArea.Height; Refresh();
        }

        private void Refresh()
        {
            try
            {
                var versions = NexusProfileHistory.List(path);
                // The empty-history note shows only when the list has no versions.
                versionsList.ItemsSource = versions; emptyText.Visibility = versions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception e) { statusText.Text = "History could not be read: " + e.Message; }
        }

        /// <summary>
        /// Restore is enabled only while a NexusProfileVersion is selected; the null check skips
        /// this when restoreButton is not yet set.
        /// </summary>
        private void VersionsList_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (restoreButton != null) restoreButton.IsEnabled = versionsList.SelectedItem is NexusProfileVersion; }
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (!(versionsList.SelectedItem is NexusProfileVersion version)) return;
            try
            {
                // Both file contents are captured before the review so that changes made during it
                // can be detected.
                var currentSource = NexusProfileFiles.ReadSource(path); var selectedSource = NexusProfileFiles.ReadSource(version.Path);
                if (!new NexusProfileReviewWindow(NexusWorkspaceUi.Read(path), NexusWorkspaceUi.Read(version.Path), profile.Name + " · Saved History Version", "Restore This Version") { Owner = this }.ShowDialog().GetValueOrDefault()) return;
                // If either file changed while the modal review was open, the exception is shown
                // in the status line and nothing is restored.
                if (NexusProfileFiles.ReadSource(path) != currentSource || NexusProfileFiles.ReadSource(version.Path) != selectedSource) throw new IOException("The profile changed during review. Close the review and try again.");
                NexusProfileHistory.Restore(path, version.Path);
                // FireSaved runs before Refresh, so listeners learn of the change and the list
                // then shows the new history.
                profile.FireSaved(); Refresh(); statusText.Text = "Saved version restored. The replaced version is now in history.";
            }
            catch (Exception ex) { statusText.Text = "The profile could not be restored: " + ex.Message; }
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}

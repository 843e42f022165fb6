/*
 * Startup failure dialog: it shows the innermost exception message, the settings folder and the
 * log path. It also builds a text block that users can copy, with version, paths and the full
 * exception. Failures when copying or opening the folder are reported in the status line instead
 * of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DS4Windows;

namespace DS4WinWPF.DS4Forms
{
    public partial class NexusStartupErrorWindow : Window
    {
        readonly string diagnosticText;
        readonly string logPath;

        public NexusStartupErrorWindow(
            Exception error,
            string logPath,
            string settingsPath)
        {
            InitializeComponent();
            this.logPath = logPath;
            // GetBaseException reports the innermost cause; a null error falls back to the generic
            // sentence.
            reasonText.Text = error?.GetBaseException().Message
                ?? "An unexpected startup error occurred.";
            settingsFolderText.Text = string.IsNullOrWhiteSpace(settingsPath)
                ? NexusIdentity.ConfigDirectory : settingsPath;
            logPathText.Text = string.IsNullOrWhiteSpace(logPath)
                ? "A diagnostic log could not be written."
                : logPath;
            // Enabled only when the log path is non-blank and the file exists, so OpenLog_Click
            // always has a real directory to open.
            openLogButton.IsEnabled = !string.IsNullOrWhiteSpace(logPath)
                && File.Exists(logPath);
            // Uses the displayed texts, so fallback wording appears here too. The exception's
            // string form adds type and stack trace, and a null error adds nothing.
            diagnosticText = $"{NexusIdentity.Name} {NexusIdentity.DisplayVersion}\n" +
                $"Settings: {settingsFolderText.Text}\n" +
                $"Log: {logPathText.Text}\n\n" +
                error;
            // Caps the window to the work area so long messages cannot push it off screen.
            MaxHeight = SystemParameters.WorkArea.Height;
            MaxWidth = SystemParameters.WorkArea.Width;
        }

        private void CopyDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard.SetText can throw while another process holds the clipboard.
                Clipboard.SetText(diagnosticText);
                actionStatusText.Text = "Details copied.";
            }
            catch
            {
                actionStatusText.Text = "The clipboard is busy. Try again or open the log folder.";
            }
        }

        private void OpenLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution opens the log's folder in the default file browser.
                Process.Start(new ProcessStartInfo(
                    Path.GetDirectoryName(logPath))
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                actionStatusText.Text =
                    "The folder could not be opened. You can copy its path above.";
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window when it was shown with ShowDialog.
            DialogResult = false;
        }
    }
}

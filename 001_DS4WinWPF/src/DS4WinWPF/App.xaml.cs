using System.Windows;
using DS4Windows;
using DS4WinWPF.DS4Forms;

namespace DS4WinWPF
{
    public partial class App : Application
    {
        /// <summary>
        /// The controller service, created and started once settings are loaded.
        /// </summary>
        internal static ControlService rootHub;

        /// <summary>
        /// A queued restore or reset is applied before settings load; a first run creates the
        /// settings and the default profile. Any failure is logged and shown, then the app exits.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                NexusMaintenance.ApplyPending(Global.appdatapath);
                if (!File.Exists(Global.SettingsPath))
                {
                    NexusFirstRunSetup.Initialize(Global.appdatapath, Global.Save, CreateDefaultProfile);
                }

                Global.Load();
                NexusInterfacePreferences.Load();
                NexusSmoothScroll.Install();
                rootHub = new ControlService();
                rootHub.Start();
                MainWindow = new MainWindow();
                MainWindow.Show();
            }
            catch (Exception error)
            {
                rootHub?.Stop();
                new NexusStartupErrorWindow(error, WriteStartupLog(error), Global.appdatapath).ShowDialog();
                Shutdown(1);
            }
        }

        /// <summary>
        /// The default profile is the "Controller Compatibility" preset.
        /// </summary>
        private static bool CreateDefaultProfile()
        {
            NexusPresetLibrary.All.First(preset => preset.Id == "compatibility").Create()
                .Save(Path.Combine(Global.appdatapath, "Profiles", "Default.xml"));
            return true;
        }

        /// <summary>
        /// Writes the error under appdatapath/Logs, or the temp folder when that fails; null when
        /// neither can be written.
        /// </summary>
        private static string WriteStartupLog(Exception error)
        {
            var name = $"Nexus-startup-error-{DateTime.Now:yyyyMMdd-HHmmss}.log";
            var text = $"{NexusIdentity.DisplayVersion}\n{DateTimeOffset.Now:O}\n{error}\n";
            foreach (var folder in new[] { Path.Combine(Global.appdatapath, "Logs"), Path.GetTempPath() })
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, name);
                    File.WriteAllText(path, text);
                    return path;
                }
                catch
                {
                }
            }

            return null;
        }
    }
}

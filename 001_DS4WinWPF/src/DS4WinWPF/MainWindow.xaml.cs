/*
 * Shows one row per controller slot, refreshed every second from App.rootHub, and lets the user
 * start or stop the service, assign profiles, create profiles from presets and open the tool
 * windows. Button handlers go through Run, so an exception becomes a warning dialog instead of
 * escaping the handler. Assigning a profile writes Global.ProfilePath, saves the settings and only
 * then asks the service to reload the slot. Log messages arrive through AppLogger.GuiLog, are
 * moved to the UI thread, kept in logEntries and shown through the current filter. Closing can be
 * cancelled while controllers are connected; otherwise the window size is saved and the service
 * stopped.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DS4Windows;
using DS4Windows.InputDevices;
using DS4WinWPF.DS4Forms;

namespace DS4WinWPF
{
    /// <summary>
    /// The hub: the controller slots, the profiles and every Nexus tool window.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ProfileList profileList = new();
        /// <summary>
        /// Every message received while the window is open is kept here, so a changed filter can be
        /// reapplied to the full history.
        /// </summary>
        private readonly List<(string Message, bool Warning)> logEntries = new();
        /// <summary>
        /// Drives RefreshSlots once a second; it is started on Loaded and stopped on Closed.
        /// </summary>
        private readonly DispatcherTimer slotTimer = new() { Interval = TimeSpan.FromSeconds(1) };

        public MainWindow()
        {
            InitializeComponent();
            // A stored size of zero or less keeps the size set by the XAML.
            if (Global.FormWidth > 0) Width = Global.FormWidth;
            if (Global.FormHeight > 0) Height = Global.FormHeight;
            // One row per possible slot, each holding a TextBlock that RefreshSlots rewrites;
            // RefreshSlots reads DS4Controllers by row index, so the row count matches that
            // array's length.
            for (int i = 0; i < ControlService.CURRENT_DS4_CONTROLLER_LIMIT; i++)
                slots.Items.Add(new ListBoxItem { Content = new TextBlock() });
            slots.SelectedIndex = 0;
            profiles.ItemsSource = profileList.ProfileListCol;
            presets.ItemsSource = NexusPresetLibrary.All;
            presets.SelectedIndex = 0;
            compactCheck.IsChecked = NexusInterfacePreferences.Compact;
            foreach (var topic in NexusHelpCatalog.All)
                help.Children.Add(new Expander
                {
                    Header = topic.Title,
                    Margin = new Thickness(0, 0, 0, 6),
                    Content = new TextBlock { Text = topic.Detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 6, 0, 6) },
                });

            // Ctrl+K opens the same settings search as the Find button.
            var find = new RoutedCommand();
            find.InputGestures.Add(new KeyGesture(Key.K, ModifierKeys.Control));
            CommandBindings.Add(new CommandBinding(find, (_, _) => FindSettings()));
            CommandBindings.Add(new CommandBinding(NexusExternalLinks.ControllerTester, (_, _) => Run(() => new NexusHealthWindow(Slot) { Owner = this }.ShowDialog())));

            // The static event is unsubscribed on Closed, so it stops calling into a closed
            // window.
            AppLogger.GuiLog += OnGuiLog;
            slotTimer.Tick += (_, _) => RefreshSlots();
            Loaded += (_, _) => { RefreshSlots(); slotTimer.Start(); };
            Closed += (_, _) => { slotTimer.Stop(); AppLogger.GuiLog -= OnGuiLog; };
        }

        /// <summary>
        /// With nothing selected SelectedIndex is -1, which becomes slot 0.
        /// </summary>
        private int Slot => Math.Max(0, slots.SelectedIndex);

        /// <summary>
        /// Null when the slot holds no controller.
        /// </summary>
        private DS4Device SlotDevice => App.rootHub.DS4Controllers[Slot];

        /// <summary>
        /// Runs a button's action; a failure is shown instead of escaping the handler.
        /// </summary>
        private void Run(Action action)
        {
            try
            {
                // Exceptions from dialogs opened inside the action are caught here too.
                action();
            }
            catch (Exception error)
            {
                NexusDialog.Show(this, error.Message, "Nexus", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RefreshSlots()
        {
            // Start and Stop are enabled opposite to each other from the service's running flag.
            // An empty slot with no profile reads, for example, "Controller 2 · No controller ·
            // Profile: none".
            serviceText.Text = App.rootHub.running ? "Controller service running." : "Controller service stopped.";
            startButton.IsEnabled = !App.rootHub.running;
            stopButton.IsEnabled = App.rootHub.running;
            for (int i = 0; i < slots.Items.Count; i++)
            {
                var device = App.rootHub.DS4Controllers[i];
                ((TextBlock)((ListBoxItem)slots.Items[i]).Content).Text =
                    $"Controller {i + 1} · {(device is null ? "No controller" : $"{device.DisplayName} · {device.ConnectionType}")} · Profile: {(string.IsNullOrEmpty(Global.ProfilePath[i]) ? "none" : Global.ProfilePath[i])}";
            }
        }

        private void Start_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            App.rootHub.Start();
            RefreshSlots();
        });

        private void Stop_Click(object sender, RoutedEventArgs e) => Run(() => { App.rootHub.Stop(); RefreshSlots(); });

        private void Compact_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            try
            {
                // The stored preference is read back into the checkbox even when Set throws, so
                // the box shows the value actually in force.
                NexusInterfacePreferences.Set(compactCheck.IsChecked == true);
            }
            finally
            {
                compactCheck.IsChecked = NexusInterfacePreferences.Compact;
            }
        });

        /// <summary>
        /// Throws when no profile is selected; inside Run this appears as the "Select a profile
        /// first." message.
        /// </summary>
        private ProfileEntity SelectedProfile =>
            profiles.SelectedItem as ProfileEntity ?? throw new InvalidOperationException("Select a profile first.");

        private void Use_Click(object sender, RoutedEventArgs e) => Run(() => UseProfile(Slot, SelectedProfile.Name));

        /// <summary>
        /// Assigns the profile to the slot, saves the settings and loads it into the slot.
        /// </summary>
        private void UseProfile(int slot, string name)
        {
            // LoadProfile reads Global.ProfilePath[slot], so the path is set first; a failed save
            // throws before the service loads anything.
            Global.ProfilePath[slot] = name;
            if (!Global.Save()) throw new IOException("The settings could not be saved.");
            App.rootHub.LoadProfile(slot);
            RefreshSlots();
        }

        private void History_Click(object sender, RoutedEventArgs e) =>
            Run(() => { new NexusProfileHistoryWindow(SelectedProfile) { Owner = this }.ShowDialog(); profileList.Refresh(); });

        /// <summary>
        /// The new profile is named after the preset, with a number added when that name is taken.
        /// </summary>
        private void Preset_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            var preset = presets.SelectedItem as NexusLibraryPreset ?? throw new InvalidOperationException("Select a preset first.");
            var folder = Path.Combine(Global.appdatapath, "Profiles");
            var name = preset.Name;
            // With "Racing" and "Racing 2" already present, the loop tries "Racing 2", then
            // "Racing 3", and stops at the first name that does not exist.
            for (int number = 2; NexusProfileFiles.Exists(folder, name); number++) name = $"{preset.Name} {number}";
            // The preset goes to a temp file that Duplicate copies into the profiles folder; the
            // name Duplicate returns is the one logged, and the temp file is deleted whether or
            // not that succeeds.
            var temp = Path.GetTempFileName();
            try
            {
                preset.Create().Save(temp);
                name = NexusProfileFiles.Duplicate(temp, folder, name);
            }
            finally
            {
                File.Delete(temp);
            }

            profileList.Refresh();
            AppLogger.LogToGui($"Created profile {name} from the {preset.Name} preset.", false);
        });

        private void DualSense_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            // The slot is captured now so the callback, which runs later from the feedback window,
            // targets this slot even if the selection changes.
            int slot = Slot;
            if (SlotDevice is not DualSenseDevice device) throw new InvalidOperationException("Select the slot of a connected DualSense first.");
            new NexusFeedbackSetupWindow(slot, device, native =>
            {
                // The callback builds a DualSense profile from the slot's current profile,
                // refreshes the list, assigns the new profile to the slot and returns its name to
                // the window.
                var source = NexusWorkspaceUi.Read(NexusWorkspaceUi.ProfilePath(Global.ProfilePath[slot]));
                var name = NexusDualSenseSetup.Create(Path.Combine(Global.appdatapath, "Profiles"), source,
                    device.SubType == DualSenseDevice.DeviceSubType.DSEdge, native);
                profileList.Refresh();
                UseProfile(slot, name);
                return name;
            }) { Owner = this }.ShowDialog();
        });

        private void Guided_Click(object sender, RoutedEventArgs e) => Run(() =>
        {
            var window = new NexusGuidedSetupWindow(Slot, SlotDevice, Global.ProfilePath[Slot]) { Owner = this };
            // The profile list is refreshed only when the guided setup reports success.
            if (window.ShowDialog() == true) profileList.Refresh();
        });

        private void Library_Click(object sender, RoutedEventArgs e) => Run(() => new NexusGameLibraryWindow(this) { Owner = this }.ShowDialog());

        private void Wizard_Click(object sender, RoutedEventArgs e) => OpenNexusGameWizard(null);

        /// <summary>
        /// Opens the game profile wizard for the selected slot, with the executable filled in when
        /// one is given.
        /// </summary>
        public void OpenNexusGameWizard(string executable) => Run(() =>
        {
            // The wizard gets its own ProfileList and AutoProfileHolder; this window's list is
            // refreshed only after the wizard returns true.
            var wizard = new NexusGameWizard(new ProfileList(), new AutoProfileHolder(), Slot) { Owner = this };
            if (!string.IsNullOrEmpty(executable)) wizard.SelectExecutable(executable);
            if (wizard.ShowDialog() != true) return;
            profileList.Refresh();
            AppLogger.LogToGui($"Created game profile {wizard.CreatedName} for {wizard.GamePath}.", false);
        });

        private void Updates_Click(object sender, RoutedEventArgs e) => Run(() => new NexusReleaseWindow { Owner = this }.ShowDialog());

        private void Backups_Click(object sender, RoutedEventArgs e) => Run(() => new NexusMaintenanceWindow { Owner = this }.ShowDialog());

        private void Matrix_Click(object sender, RoutedEventArgs e) => Run(() => new NexusSupportMatrixWindow { Owner = this }.ShowDialog());

        private void Find_Click(object sender, RoutedEventArgs e) => FindSettings();

        /// <summary>
        /// Searches this window's controls and the help topics; the chosen result is revealed and
        /// highlighted once laid out.
        /// </summary>
        private void FindSettings() => Run(() =>
        {
            var targets = new List<NexusSettingTarget>();
            // The search covers the toolbar, the hub panel and each help expander, whose text
            // becomes the searchable detail.
            NexusSettingTargets.Add(targets, toolbar, "Nexus", 0);
            NexusSettingTargets.Add(targets, hub, "Nexus", 0);
            foreach (var expander in help.Children.OfType<Expander>())
                targets.Add(new(expander.Header.ToString(), "Nexus → Help", ((TextBlock)expander.Content).Text, expander, 1, Array.Empty<TabItem>()));
            var search = new NexusSettingsSearchWindow(targets, "Search the controls and help topics of this window.") { Owner = this };
            if (search.ShowDialog() != true || search.SelectedTarget is not { } target) return;
            // The target's containers are revealed first; the highlight is queued at Loaded
            // priority so it runs after layout has placed the revealed element.
            NexusSettingTargets.RevealPresentationAncestors(target.Element);
            Dispatcher.InvokeAsync(() => NexusSettingTargets.Highlight(NexusSettingTargets.VisibleAnchor(target.Element)), DispatcherPriority.Loaded);
        });

        /// <summary>
        /// GuiLog can be raised off the UI thread, so the entry is added and the list rebuilt on
        /// the dispatcher.
        /// </summary>
        private void OnGuiLog(string message, bool warning) => Dispatcher.InvokeAsync(() =>
        {
            logEntries.Add((message, warning));
            RefreshLog();
        });

        private void LogFilter_Changed(object sender, RoutedEventArgs e) => RefreshLog();

        private void RefreshLog()
        {
            // logList is null until the XAML has created it; the check covers calls made before
            // then.
            if (logList is null) return;
            // The shown list is rebuilt from every stored entry each time; warnings get a
            // "Warning: " prefix.
            logList.ItemsSource = logEntries
                .Where(entry => NexusLogFilter.Matches(entry.Message, entry.Warning, logQuery.Text, warningsOnly.IsChecked == true, false))
                .Select(entry => (entry.Warning ? "Warning: " : "") + entry.Message)
                .ToArray();
        }

        /// <summary>
        /// With controllers connected the exit is confirmed first; then the size is saved and the
        /// service stopped.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Counts occupied slots; the exit dialog appears only when the service is running with
            // at least one controller, and any result other than true cancels the close.
            int connected = App.rootHub.DS4Controllers.Count(device => device is not null);
            if (App.rootHub.running && connected > 0 && new NexusExitWindow(connected) { Owner = this }.ShowDialog() != true)
            {
                e.Cancel = true;
                return;
            }

            // RestoreBounds is the normal size, also while minimized or maximized.
            Global.FormWidth = RestoreBounds.Width;
            Global.FormHeight = RestoreBounds.Height;
            // The size and settings are saved before the service stops.
            Global.Save();
            App.rootHub.Stop();
            base.OnClosing(e);
        }
    }
}

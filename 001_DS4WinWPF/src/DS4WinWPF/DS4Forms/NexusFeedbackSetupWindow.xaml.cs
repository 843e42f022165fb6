/*
 * Setup and test window for the controller in one slot. A 500 ms timer, started on Loaded and
 * stopped on Closed, drives Tick. Tick checks that the same device still occupies that slot of the
 * running hub, rebuilds the status texts, samples raw trigger readings during a trigger test, and
 * ends any test past its deadline. The preset buttons pass a native or immersive choice to the
 * caller's apply delegate. The test buttons go through CanTest, then store a disposable test
 * handle and its end time so Tick, Stop or closing the window can dispose it. Copy gathers the
 * status, the per-mode trigger results and the device diagnostics onto the clipboard.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using DS4Windows;
using DS4Windows.InputDevices;

namespace DS4WinWPF.DS4Forms
{
    public partial class NexusFeedbackSetupWindow : Window
    {
        private readonly int index;
        private readonly DualSenseDevice device;
        /// <summary>
        /// Supplied by the caller: true asks for the native preset and false for the immersive one,
        /// and the returned string names the created setup, which is shown and later copied as the
        /// last preset.
        /// </summary>
        private readonly Func<bool, string> apply;
        private readonly DispatcherTimer timer = new()
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        /// <summary>
        /// Handle of the running preview or test; disposing it ends the test, and only StopTest
        /// disposes and clears it.
        /// </summary>
        private IDisposable test;
        /// <summary>
        /// UTC deadline that Tick checks; because Tick runs every 500 ms, a test can outlast its
        /// deadline by up to half a second.
        /// </summary>
        private DateTime testEnds;
        private string lastSetup = "";
        /// <summary>
        /// Holds "triggers" while a trigger test runs, which enables sampling in Tick; otherwise it
        /// is empty.
        /// </summary>
        private string testKind = "";
        /// <summary>
        /// Sample count and highest raw L2/R2 values for the current trigger test, reset to zero
        /// whenever a trigger test starts.
        /// </summary>
        private int triggerSamples;
        private int peakL2;
        private int peakR2;
        private string triggerModeName = "Feedback";
        /// <summary>
        /// Last sample text for each trigger mode tried, keyed by mode name, so Copy reports every
        /// mode; later samples of the same mode overwrite earlier ones.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> triggerTestResults = new();
        private string lastTriggerSample = "No trigger test sampled in this setup window.";
        /// <summary>
        /// Reused buffers filled by TryCopyControllerReadings; only the raw snapshot is read in
        /// this window.
        /// </summary>
        private readonly DS4StateOwnedSnapshot rawSnapshot = new();
        private readonly DS4StateOwnedSnapshot mappedSnapshot = new();

        public NexusFeedbackSetupWindow(
            int index,
            DualSenseDevice device,
            Func<bool, string> apply)
        {
            InitializeComponent();
            this.index = index;
            this.device = device;
            this.apply = apply;
            // The Edge subtype changes the title and shows the extra hint.
            Title = device.SubType == DS4Windows.InputDevices.DualSenseDevice
                .DeviceSubType.DSEdge
                ? "DualSense Edge setup"
                : "DualSense setup";
            // The slot number is shown 1-based, so index 0 reads as controller 1.
            deviceText.Text =
                $"{device.DisplayName} · {device.ConnectionType} · controller {index + 1}";
            edgeHint.Visibility = device.SubType == DS4Windows.InputDevices.DualSenseDevice
                .DeviceSubType.DSEdge
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            MaxHeight = SystemParameters.WorkArea.Height;
            MaxWidth = SystemParameters.WorkArea.Width;
            // Tick also runs once right away, so status appears without waiting for the first 500
            // ms interval.
            Loaded += (_, _) =>
            {
                timer.Tick += Tick;
                timer.Start();
                Tick(null, EventArgs.Empty);
            };
            // Any running test is disposed when the window closes.
            Closed += (_, _) =>
            {
                timer.Stop();
                timer.Tick -= Tick;
                StopTest();
            };
        }

        /// <summary>
        /// A reference comparison is used, so a different device object in the same slot counts as
        /// disconnected, as does a device that is being removed or already removed.
        /// </summary>
        private bool Connected =>
            (App.rootHub?.running ?? false) &&
            index >= 0 &&
            index < App.rootHub.DS4Controllers.Length &&
            ReferenceEquals(device, App.rootHub.DS4Controllers[index]) &&
            !device.IsRemoving &&
            !device.IsRemoved;

        private void StopTest()
        {
            test?.Dispose();
            test = null;
            testKind = "";
        }

        private void Tick(object sender, EventArgs e)
        {
            // All action buttons follow the connection state on every tick.
            var connected = Connected;
            immersiveButton.IsEnabled = nativeButton.IsEnabled =
                testActions.IsEnabled = advancedTestActions.IsEnabled = connected;

            // On disconnect any test is stopped, both texts show reconnect guidance, and the rest
            // of the refresh is skipped.
            if (!connected)
            {
                StopTest();
                summaryText.Text = statusText.Text =
                    "This controller disconnected or Nexus stopped. Reconnect it and reopen setup from its Overview.";
                return;
            }

            // Samples only while a trigger test is still before its deadline and the readings copy
            // succeeds; the peaks keep the maximum, so readings of 40, 200 and 120 leave a peak of
            // 200.
            if (test != null && testKind == "triggers" &&
                DateTime.UtcNow < testEnds &&
                device.TryCopyControllerReadings(
                    device.GetRawCurrentStateRef(),
                    device.getCurrentStateRef(),
                    rawSnapshot,
                    mappedSnapshot))
            {
                var state = rawSnapshot.State;
                peakL2 = Math.Max(peakL2, state.L2);
                peakR2 = Math.Max(peakR2, state.R2);
                triggerSamples++;
                var raw = state.DualSenseRawInputStatus;
                lastTriggerSample =
                    $"{triggerModeName} test: samples {triggerSamples}; peak physical L2/R2 {peakL2}/{peakR2}; last feedback L/R {raw.LeftTriggerFeedback:X2}/{raw.RightTriggerFeedback:X2}; effect modes {raw.TriggerEffectModes:X2}; input valid {raw.IsValid}. These readings do not confirm physical resistance.";
                triggerTestResults[triggerModeName] = lastTriggerSample;
            }

            // Runs after sampling; a finished test is disposed here, so the notice reports the
            // restore even if nobody presses Stop.
            if (test != null && DateTime.UtcNow >= testEnds)
            {
                StopTest();
                notice.Text = "Test finished; current profile feedback restored.";
            }

            // Safe to index by slot and use the hub here, because Connected has just checked that
            // the hub is running and the index is in range.
            var runtime = App.rootHub.GetControllerRuntimeSignals(index);
            var haptics = App.rootHub.GetAudioHapticsStatus(index);
            var triggerSettings = Global.store.triggerLabSettings[index];
            // Paused when trigger effects are disabled, local effects when either side is active,
            // and otherwise left to the game; a running trigger test overrides this text.
            var triggerState =
                !triggerSettings.Enabled ? "Paused" :
                triggerSettings.LeftActive || triggerSettings.RightActive ?
                    "Profile effects requested — pull L2/R2 to check resistance" :
                    "Game-controlled; a game must send an effect";
            if (test != null && testKind == "triggers")
            {
                triggerState = "Temporary " + triggerModeName + " test — squeeze L2 and R2 now";
            }
            // Both texts are rebuilt from scratch on every tick, so the ownership and Edge lines
            // appended below never pile up.
            summaryText.Text =
                $"Profile: {Global.ProfilePath[index]}\n" +
                $"Output to Games: {runtime.VirtualControllerName} · " +
                $"{(runtime.VirtualConnected && runtime.VirtualTypeMatches ? "Connected" : "Starting")}\n" +
                $"Audio Haptics: {haptics.Message}\n" +
                $"Adaptive Triggers: {(!triggerSettings.Enabled ? "Paused" : triggerSettings.LeftActive || triggerSettings.RightActive ? "Local Effects" : "Automatic Game Rumble")}\n" +
                $"Controller Speaker: {(runtime.Speaker == ControllerRuntimeLaneState.Off ? "Off" : runtime.Speaker.ToString())}";
            statusText.Text =
                $"Profile: {Global.ProfilePath[index]}\n" +
                $"Output to games: {runtime.VirtualControllerName} · {(runtime.VirtualConnected && runtime.VirtualTypeMatches ? "Connected" : "Starting or unavailable")}\n" +
                $"Grip audio haptics: {runtime.AudioHaptics} · {haptics.Message}\n" +
                $"Capture source: {haptics.SourceName}\n" +
                $"Controller speaker / headset: {runtime.Speaker}\n" +
                $"Adaptive triggers: {triggerState}\n" +
                $"Lightbar: {Global.LightbarSettingsInfo[index].mode}\n" +
                $"Physical feedback writes: requested {device.FeedbackRequestedGeneration}, submitted {device.FeedbackSubmittedGeneration}";
            statusText.Text += "\n\n" + device.NexusFeedbackOwnership +
                "\nGrip vibration is separate from adaptive-trigger resistance. Ownership describes requested control; submitted reports do not prove motor movement.";
            // The Edge line has to be appended after statusText is rebuilt, otherwise the rebuild
            // would erase it.
            UpdateEdgeStatus();
        }

        private void UpdateEdgeStatus()
        {
            // If the readings cannot be copied, this tick's status simply has no Edge line.
            if (!device.TryCopyControllerReadings(
                device.GetRawCurrentStateRef(),
                device.getCurrentStateRef(),
                rawSnapshot,
                mappedSnapshot))
            {
                return;
            }

            var raw = rawSnapshot.State.DualSenseRawInputStatus;
            var edgeStatus = NexusEdgeTriggerStatus.Describe(
                raw.IsValid,
                raw.IsEdgeLayout,
                raw.DeviceTimestamp);
            // Describe may return nothing, for example for a non-Edge layout, and then no line is
            // added.
            if (!string.IsNullOrEmpty(edgeStatus))
            {
                statusText.Text += "\n" + edgeStatus;
            }
        }

        /// <summary>
        /// Ignored while disconnected; any running test is stopped before the delegate runs.
        /// Exceptions from the delegate are shown in the notice instead of propagating.
        /// </summary>
        private void Apply(bool native)
        {
            if (!Connected)
            {
                return;
            }

            StopTest();

            try
            {
                lastSetup = apply(native);
                notice.Text =
                    "Created " + lastSetup + ". Applying to this controller; " +
                    "live status below shows progress.";
                // Refreshes status at once rather than waiting up to 500 ms for the timer.
                Tick(null, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                notice.Text = "Setup could not finish: " + exception.Message;
            }
        }

        private void Immersive_Click(object sender, RoutedEventArgs e) => Apply(false);

        private void Native_Click(object sender, RoutedEventArgs e) => Apply(true);

        /// <summary>
        /// Always stops the previous test, even when it then refuses, and refuses if the controller
        /// is disconnected or physical output is disabled for this slot.
        /// </summary>
        private bool CanTest()
        {
            StopTest();
            if (!Connected)
            {
                return false;
            }

            if (!Global.EnableOutputDataToDS4[index])
            {
                notice.Text =
                    "Physical output is disabled. Apply a setup preset above to enable feedback first.";
                return false;
            }

            return true;
        }

        private void Grips_Click(object sender, RoutedEventArgs e)
        {
            if (!CanTest())
            {
                return;
            }

            try
            {
                // The hub returns both the test handle and a message to show; testKind stays
                // empty, so Tick only enforces the 3 second deadline.
                test = App.rootHub.TestNexusRumble(index, out var message, device);
                notice.Text = message;
                testEnds = DateTime.UtcNow.AddSeconds(3);
            }
            catch (Exception exception)
            {
                notice.Text = "Grip test could not start: " + exception.Message;
            }
        }

        private void AudioHaptics_Click(object sender, RoutedEventArgs e)
        {
            if (!CanTest())
            {
                return;
            }

            try
            {
                test = App.rootHub.TestNexusHaptics(index, out var message, device);
                notice.Text = message;
                testEnds = DateTime.UtcNow.AddSeconds(3);
            }
            catch (Exception exception)
            {
                notice.Text = "Audio haptics test could not start: " + exception.Message;
            }
        }

        private void Triggers_Click(object sender, RoutedEventArgs e) =>
            TestTriggerMode(TriggerLabMode.Feedback);

        private void Weapon_Click(object sender, RoutedEventArgs e) =>
            TestTriggerMode(TriggerLabMode.Weapon);

        private void Vibration_Click(object sender, RoutedEventArgs e) =>
            TestTriggerMode(TriggerLabMode.Vibration);

        /// <summary>
        /// Starts from the "soft-resistance" preset and overrides its force, start, wall and mode,
        /// then previews the same effect on both triggers for 6 seconds, with a matching deadline.
        /// </summary>
        private void TestTriggerMode(TriggerLabMode mode)
        {
            if (!CanTest())
            {
                return;
            }

            try
            {
                TriggerLabPresetCatalog.TryCreateEffect(
                    "soft-resistance",
                    out var effect);
                effect.ForcePercent = 70;
                effect.Mode = mode;
                effect.StartPercent = 20;
                effect.WallPercent = 60;
                triggerModeName = mode.ToString();
                // Counters are reset before the preview starts, so this mode's samples do not mix
                // with those of an earlier test.
                triggerSamples = peakL2 = peakR2 = 0;
                lastTriggerSample = "Trigger test requested; no input samples collected yet.";
                test = device.PreviewTriggerLab(
                    effect,
                    effect,
                    TimeSpan.FromSeconds(6));
                testEnds = DateTime.UtcNow.AddSeconds(6);
                // Set only after PreviewTriggerLab succeeds; if the preview throws, test is still
                // null from CanTest and no sampling starts.
                testKind = "triggers";
                notice.Text = triggerModeName + " local test requested for 6 seconds; no game is needed. Pull L2 and R2 through their travel to feel the effect.";
            }
            catch (Exception exception)
            {
                notice.Text = "Trigger test could not start: " + exception.Message;
            }
        }

        private void Lightbar_Click(object sender, RoutedEventArgs e)
        {
            if (!CanTest())
            {
                return;
            }

            try
            {
                // Fixed preview colour shown for 3 seconds, after which Tick disposes the preview.
                test = device.PreviewLightbar(new DS4Color(230, 70, 200));
                testEnds = DateTime.UtcNow.AddSeconds(3);
                notice.Text = "Magenta lightbar requested for 3 seconds.";
            }
            catch (Exception exception)
            {
                notice.Text = "Lightbar test could not start: " + exception.Message;
            }
        }

        /// <summary>
        /// Works even when disconnected, since it skips CanTest.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            StopTest();
            notice.Text = "Test stopped; current profile feedback restored.";
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Fallback text used when a fresh raw snapshot cannot be copied; otherwise a
                // summary is built from the current raw readings.
                var inputSummary = "Physical input snapshot unavailable at this instant.";
                if (device.TryCopyControllerReadings(
                    device.GetRawCurrentStateRef(),
                    device.getCurrentStateRef(),
                    rawSnapshot,
                    mappedSnapshot))
                {
                    var state = rawSnapshot.State;
                    var raw = state.DualSenseRawInputStatus;
                    inputSummary =
                        NexusEdgeTriggerStatus.Describe(
                            raw.IsValid,
                            raw.IsEdgeLayout,
                            raw.DeviceTimestamp) + "\n" +
                        $"Physical L2/R2: {state.L2}/{state.R2}; trigger feedback bytes L/R: {raw.LeftTriggerFeedback:X2}/{raw.RightTriggerFeedback:X2}; effect modes: {raw.TriggerEffectModes:X2}; input valid: {raw.IsValid}; Edge layout: {raw.IsEdgeLayout}";
                }

                // statusText reflects the last tick. SetText throws a COMException if another process
                // holds the clipboard open, which the first catch reports as busy.
                Clipboard.SetText(
                    "Nexus feedback setup\n" +
                    Title + "\n" +
                    deviceText.Text + "\n" +
                    $"Physical ID: {device.MacAddress}\n" +
                    $"Last preset: {lastSetup}\n" +
                    $"{statusText.Text}\n" +
                    $"{notice.Text}\n{inputSummary}\n{string.Join("\n", triggerTestResults.Values)}\n{device.NexusTriggerDiagnostics}\n{App.rootHub.GetAudioHapticsOutputDiagnostics(index)}\nBluetooth helper active: {device.BluetoothAudioPacerActive}; pending speaker frames: {device.PendingBluetoothSpeakerFrames}; presented reports: {device.BluetoothAudioPacerPresentedReports}; rejected reports: {device.BluetoothAudioPacerRejectedReports}; maximum presentation gap (ms): {device.BluetoothAudioPacerMaximumPresentationGapMilliseconds:F2}\nRaw trigger bytes are diagnostics, not a confirmation of rear-stop position or physical sensation.");
                notice.Text = "Diagnostics copied.";
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                notice.Text = "Clipboard is busy. Please try again.";
            }
            catch (Exception exception)
            {
                notice.Text = "Diagnostics could not be copied: " + exception.Message;
            }
        }
    }
}

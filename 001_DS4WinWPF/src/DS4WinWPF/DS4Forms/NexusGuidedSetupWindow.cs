/*
 * Measures a connected controller's resting stick noise for five seconds, previews radial
 * deadzones live, and saves the result as a separate tuned copy of a profile. A 40 ms dispatcher
 * timer drives Tick, which copies the slot's readings into reusable snapshots, redraws the preview
 * text and, while a capture runs, feeds each reading into the measurement. A ready measurement
 * moves both sliders to its suggestions and enables Save. Save rebuilds the profile through Apply,
 * shows the change in a review dialog, and only after confirmation writes it through a temporary
 * file into the Profiles folder. Every action first checks that the controller captured at
 * construction is still current, the hub is running and the connection type is unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DS4Windows;
using Microsoft.Win32;

namespace DS4WinWPF.DS4Forms;

internal sealed class NexusGuidedSetupWindow : Window
{
    private readonly NexusFeedbackTarget target;
    private readonly string profileName;
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly Stopwatch captureClock = new();
    /// <summary>
    /// Both snapshots are reused on every tick as destinations for TryCopyControllerReadings; only
    /// raw is read afterwards.
    /// </summary>
    private readonly DS4StateOwnedSnapshot raw = new(), mapped = new();
    /// <summary>
    /// A new instance is made at each capture start, so samples from an earlier run never mix into
    /// the next result.
    /// </summary>
    private NexusSetupMeasurement measurement = new();
    private readonly System.Windows.Controls.TextBlock captureText = NexusWorkspaceUi.Text("No resting measurement yet."), preview = NexusWorkspaceUi.Text("");
    /// <summary>
    /// Range 0–35 raw units with a default of 4; Tick and Save cast Value to int for Preview and
    /// Apply.
    /// </summary>
    private readonly System.Windows.Controls.Slider left = new() { Minimum = 0, Maximum = 35, TickFrequency = 1, IsSnapToTickEnabled = true, Value = 4 };
    private readonly System.Windows.Controls.Slider right = new() { Minimum = 0, Maximum = 35, TickFrequency = 1, IsSnapToTickEnabled = true, Value = 4 };
    private readonly System.Windows.Controls.TextBox copyName = new() { MinWidth = 260, Margin = new System.Windows.Thickness(0, 6, 0, 16) };
    private readonly System.Windows.Controls.Button save;
    private bool capturing;
    /// <summary>
    /// TickCount64 time in milliseconds of the last tick whose reading raised the sample count; a
    /// capture stops once this is more than 1500 ms old.
    /// </summary>
    private long lastFresh;
    /// <summary>
    /// The connection type as text at construction; with no expected device it is null, so the
    /// connection comparison fails for any device.
    /// </summary>
    private readonly string connection;

    /// <summary>
    /// Set only after a confirmed save, to the name Duplicate returns.
    /// </summary>
    internal string CreatedName { get; private set; }

    internal NexusGuidedSetupWindow(int index, DS4Device expected, string profile)
    {
        target = NexusFeedbackTarget.Capture(index, expected);
        profileName = profile;
        connection = expected?.ConnectionType.ToString();
        var page = NexusWorkspaceUi.Setup(this, "Guided Stick and Gyro Setup", 820, 850);
        left.SetResourceReference(FrameworkElement.StyleProperty, "NexusSliderStyle");
        right.SetResourceReference(FrameworkElement.StyleProperty, "NexusSliderStyle");
        System.Windows.Automation.AutomationProperties.SetName(left, "Left Stick Deadzone");
        System.Windows.Automation.AutomationProperties.SetName(right, "Right Stick Deadzone");
        page.Children.Add(NexusWorkspaceUi.Text(target?.Label ?? "Select a connected controller first."));
        var measure = NexusWorkspaceUi.Section(page, "1 · Measure Resting Input");
        measure.Children.Add(NexusWorkspaceUi.Text("Set the controller on a stable surface and release both sticks. Capture five seconds. Large movement or too few fresh samples invalidates the recommendation."));
        // EnsureTarget throws before any state changes, so a stale target leaves the previous
        // result alone. Resetting lastFresh makes the staleness timeout count from the start, and
        // disabling Save stops an old result from being saved during a new capture.
        NexusWorkspaceUi.Button(measure, "Capture Resting Input · 5 Seconds", () => { EnsureTarget(); measurement = new(); capturing = true; captureClock.Restart(); lastFresh = Environment.TickCount64; save.IsEnabled = false; captureText.Text = "Capturing… keep the controller still."; }, true);
        measure.Children.Add(captureText);
        var deadzones = NexusWorkspaceUi.Section(page, "2 · Preview Software Deadzones");
        deadzones.Children.Add(NexusWorkspaceUi.Text("Move and rotate both sticks after capture. The preview shows radial deadzone remapping only; anti-deadzone, response curves and game settings can change the final result. No live mappings change here."));
        deadzones.Children.Add(NexusWorkspaceUi.Text("Left Stick · 0–35 Raw Units (127 ≈ Full Axis)"));
        deadzones.Children.Add(left);
        deadzones.Children.Add(NexusWorkspaceUi.Text("Right Stick · 0–35 Raw Units"));
        deadzones.Children.Add(right);
        deadzones.Children.Add(preview);

        var gyro = NexusWorkspaceUi.Section(page, "3 · Check Gyro Calibration");
        gyro.Children.Add(NexusWorkspaceUi.Text("The resting capture includes gyro motion when the controller exposes it. Zero readings alone do not prove that gyro is available. To restart Nexus's supported continuous gyro calibration, keep it still and use the button below, then measure again."));
        // The reset is refused when the device's feature set carries NoGyroCalib. The measurement
        // is kept, so the user has to capture again to see the effect.
        NexusWorkspaceUi.Button(gyro, "Reset Runtime Gyro Bias", () => { EnsureTarget(); if ((target.Device.FeatureSet & VidPidFeatureSet.NoGyroCalib) != 0) throw new InvalidOperationException("This device reports no gyro calibration support."); target.Device.ResetContinuousGyroCalibration(); captureText.Text = "Calibration reset requested. Keep still, wait a few seconds, then capture again. Support depends on the device."; });
        var review = NexusWorkspaceUi.Section(page, "4 · Review and Save a Tuned Copy");
        review.Children.Add(NexusWorkspaceUi.Text("Your original profile is preserved. The new copy uses radial deadzones. Review its remaining settings before assigning it to a controller."));
        copyName.Text = profile + " Tuned";
        review.Children.Add(copyName);
        // The capture lambda above uses save, but it only runs after the constructor has assigned
        // save here.
        save = NexusWorkspaceUi.Button(NexusWorkspaceUi.Footer(this), "Review Tuned Profile…", Save, true);
        save.IsEnabled = false;
        timer.Tick += Tick;
        // The timer runs only while the window is shown, so Tick never touches controls before
        // loading or after closing.
        Loaded += (_, _) => timer.Start();
        Closed += (_, _) => timer.Stop();
    }

    private void EnsureTarget()
    {
        // Same three conditions as Tick's guard, but this one throws, because it protects user
        // actions.
        if (target?.IsCurrent != true || App.rootHub?.running != true || target.Device.ConnectionType.ToString() != connection)
            throw new InvalidOperationException("The controller or connection changed. Close setup and reopen it for the selected controller.");
    }

    private void Tick(object sender, EventArgs e)
    {
        // Tick does not throw. It ends any capture and disables Save, so nothing measured from a
        // changed controller can be saved.
        if (target?.IsCurrent != true || App.rootHub?.running != true || target.Device.ConnectionType.ToString() != connection)
        {
            capturing = false;
            save.IsEnabled = false;
            preview.Text = "Controller disconnected or changed. Reopen setup after reconnecting.";
            return;
        }
        int slot = target.Slot;
        if (!target.Device.TryCopyControllerReadings(App.rootHub.getDS4State(slot), App.rootHub.getDS4StateTemp(slot), raw, mapped))
        {
            // With no readings copied, a capture still stops once input has been stale for 1500 ms.
            if (capturing && Environment.TickCount64 - lastFresh > 1500) { capturing = false; captureText.Text = "No fresh input received. Reconnect and repeat."; }
            return;
        }
        var state = raw.State;
        // Each line shows the raw offset beside the value after the slider's radial deadzone. This
        // runs whether or not a capture is active.
        preview.Text = $"Left: raw {NexusHealthCapture.Offset(state.LX, state.LY):F1}% → preview {NexusSetupMeasurement.Preview(state.LX, state.LY, (int)left.Value):F1}% · deadzone {left.Value:0}\nRight: raw {NexusHealthCapture.Offset(state.RX, state.RY):F1}% → preview {NexusSetupMeasurement.Preview(state.RX, state.RY, (int)right.Value):F1}% · deadzone {right.Value:0}";
        if (!capturing) return;
        // Missing motion data becomes NaN for all three gyro axes. Samples is read before and
        // after Add, because a call does not always raise the count.
        int before = measurement.Samples; var motion = state.Motion; measurement.Add(state.PacketCounter, state.LX, state.LY, state.RX, state.RY, motion?.angVelYaw ?? double.NaN, motion?.angVelPitch ?? double.NaN, motion?.angVelRoll ?? double.NaN);
        if (measurement.Samples != before) lastFresh = Environment.TickCount64;
        // Example: if the count last grew at 2.0 s, the capture is abandoned at the first tick
        // after 3.5 s, even though the 5 s window has not passed.
        if (Environment.TickCount64 - lastFresh > 1500) { capturing = false; captureText.Text = "No fresh input received. Reconnect and repeat."; return; }
        captureText.Text = $"Capturing {Math.Min(5, captureClock.Elapsed.TotalSeconds):F1}/5 sec · {measurement.Samples} fresh snapshots";
        // The capture ends on the first tick at or after 5 s, which is about 125 ticks at 40 ms.
        if (captureClock.Elapsed.TotalSeconds < 5) return;
        capturing = false;
        // On failure the sliders keep their values and Save stays disabled.
        if (!measurement.Ready) { captureText.Text = "Capture needs repeating: too few fresh samples or large stick movement. No recommendation was applied."; return; }
        // WPF coerces an assigned slider value into the 0–35 range, so a larger suggestion is
        // shown and applied as 35.
        left.Value = measurement.LeftSuggested; right.Value = measurement.RightSuggested; save.IsEnabled = true;
        captureText.Text = $"Measured resting peaks: left {measurement.LeftPeak:F1}% · right {measurement.RightPeak:F1}%. Suggested deadzones include a 1.5% margin.\nReported gyro-motion peak: {measurement.GyroPeak:F2}°/s. Motion or vibration during capture affects this value.";
    }

    private void Save()
    {
        EnsureTarget();
        if (!measurement.Ready) throw new InvalidOperationException("Complete a valid resting capture first.");
        // ValidateName runs before anything is written, and the existence check happens before the
        // review, so a name clash is reported first.
        string newName = NexusGameProfileStore.ValidateName(copyName.Text), profiles = Path.Combine(Global.appdatapath, "Profiles");
        if (NexusProfileFiles.Exists(profiles, newName)) throw new IOException("That profile already exists. Enter another name.");
        // The source profile is only read. Apply builds the tuned copy from it, and the review
        // dialog compares the two.
        var before = NexusWorkspaceUi.Read(NexusWorkspaceUi.ProfilePath(profileName));
        var result = NexusSetupMeasurement.Apply(before, (int)left.Value, (int)right.Value);
        var review = new NexusProfileReviewWindow(before, result, $"{profileName} → {newName}", "Save Separate Tuned Copy") { Owner = this };
        // Cancelling the review leaves the window open with CreatedName unset.
        if (review.ShowDialog() != true) return;
        // Checked again because the controller can change while the modal review is open.
        EnsureTarget();
        string temp = Path.GetTempFileName();
        // The finally block deletes the temporary file even when Save or Duplicate throws.
        try { result.Save(temp); CreatedName = NexusProfileFiles.Duplicate(temp, profiles, newName); }
        finally { File.Delete(temp); }
        // Setting DialogResult closes a window that was opened with ShowDialog and returns true to
        // the caller.
        DialogResult = true;
    }
}

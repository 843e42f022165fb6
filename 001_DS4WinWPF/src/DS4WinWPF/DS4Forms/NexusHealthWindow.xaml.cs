/*
 * Shows a read-only health view for one controller slot. A 50 ms timer drives Tick, which looks up
 * the slot's current device. For a DualSense it refreshes report and feedback rates once per
 * second, and for any device with readings it moves the two stick dots. While a test runs it feeds
 * each snapshot into NexusHealthCapture. Mode 1 is a five-second resting-stick capture that ends
 * itself, and mode 2 is an open-ended input check ended with Finish. Begin and End bracket every
 * test and toggle the buttons. End runs on completion, cancel, more than 1.5 s without fresh
 * input, or a device or connection change. Copy and Export build one redacted text report from the
 * displayed results.
 */
using System.Windows;
using DS4Windows;
using DS4Windows.InputDevices;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;

namespace DS4WinWPF.DS4Forms;
public partial class NexusHealthWindow : Window
{
    private readonly int index;
    private readonly NexusFeedbackTarget healthTarget;
    /// <summary>
    /// The DualSense whose counters are currently baselined; a different device resets the
    /// baselines.
    /// </summary>
    private DS4Device healthDevice;
    /// <summary>
    /// The timestamp and the previous input and output counters bound the window over which the
    /// rates are computed.
    /// </summary>
    private long healthStamp, previousInput, previousOutput;
    /// <summary>
    /// Kept between ticks and recomputed only when at least 1000 ms have passed.
    /// </summary>
    private string rates = "Measuring…";
    /// <summary>
    /// The device a test started with; each tick compares it by reference with Current to detect a
    /// swap.
    /// </summary>
    private DS4Device device;
    private readonly DS4StateOwnedSnapshot raw = new(), mapped = new();
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly Stopwatch captureTime = new(), freshTime = new();
    private NexusHealthCapture capture = new();
    /// <summary>
    /// 0 means no test, 1 the resting capture and 2 the input check.
    /// </summary>
    private int mode;
    private string captureConnection = "";
    public NexusHealthWindow(int index)
    {
        this.index = index;
        healthTarget = NexusFeedbackTarget.Capture(index, null);
        InitializeComponent();
        buttonItems.ItemsSource = capture.ButtonLines.ToArray();
        // The immediate Tick call fills the texts without waiting for the first 50 ms interval.
        Loaded += (_, _) => { timer.Tick += Tick; timer.Start(); Tick(null, EventArgs.Empty); };
        Closed += (_, _) => { timer.Stop(); timer.Tick -= Tick; };
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
    }
    /// <summary>
    /// Null when the hub is not running or the captured target is no longer current.
    /// </summary>
    private DS4Device Current => App.rootHub?.running == true && healthTarget?.IsCurrent == true ? healthTarget.Device : null;
    private void Begin(int next)
    {
        device = Current;
        // With no device, mode stays unchanged and no test starts.
        if (device == null) { notice.Text = "This test target is disconnected or changed. Close this window, select the connected controller and reopen Controller Health."; return; }
        captureConnection = device.ConnectionType.ToString();
        // freshTime is restarted so the 1.5 s staleness limit counts from the start of the test.
        capture = new NexusHealthCapture(); mode = next; captureTime.Restart(); freshTime.Restart(); progress.Value = 0;
        // Finish is enabled only for mode 2, because the resting capture ends on its own after 5
        // s.
        idleButton.IsEnabled = rangeButton.IsEnabled = false; cancelButton.IsEnabled = true; finishButton.IsEnabled = next == 2;
        if (next == 1) idleResult.Text = "Capturing… keep both sticks released.";
        else { buttonItems.ItemsSource = capture.ButtonLines.ToArray(); rangeResult.Text = "Listening for physical controls… hold each button briefly."; }
        notice.Text = "";
    }
    private void Tick(object sender, EventArgs e)
    {
        var current = Current;
        // Begin sets mode only with a non-null device, so device can be dereferenced here. A null
        // or different Current fails the reference check.
        if (mode != 0 && (!ReferenceEquals(device, current) || device.IsRemoving || device.ConnectionType.ToString() != captureConnection))
        {
            End("Capture interrupted by a connection change. Run it again after reconnecting.", false);
        }
        deviceText.Text = current == null ? "No controller in this slot. Start Nexus, connect a controller and open this test from its Overview." : $"{current.DisplayName} · Controller {index + 1} · {current.ConnectionType} · physical readings";
        if (current == null) { liveHealth.Text = "Disconnected · measurements unavailable."; healthDevice = null; return; }
        // Example: over 1000 ms the input counter goes from 5000 to 5250, giving 250.0 reports/s.
        // Math.Max keeps the input rate from going negative. Output is reported as unavailable
        // when the pacer is inactive or its counter went backwards.
        if (current is DualSenseDevice dualSense) { long now = Environment.TickCount64; if (!ReferenceEquals(healthDevice, current)) { healthDevice = current; healthStamp = now; previousInput = dualSense.NexusInputReports; previousOutput = dualSense.BluetoothAudioPacerCompletedWrites; rates = "Measuring…"; } if (now - healthStamp >= 1000) { double seconds = (now - healthStamp) / 1000.0; long input = dualSense.NexusInputReports, output = dualSense.BluetoothAudioPacerCompletedWrites; rates = $"Input rate: {Math.Max(0, input - previousInput) / seconds:F1} reports/s\nFeedback output rate: {(!dualSense.BluetoothAudioPacerActive || output < previousOutput ? "unavailable · BT audio pacer inactive or restarted" : $"{(output - previousOutput) / seconds:F1} writes/s · BT writer completions")}"; previousInput=input;previousOutput=output;healthStamp=now; } var audio = App.rootHub.GetAudioHapticsStatus(index); liveHealth.Text = rates + $"\nLargest host feedback submission gap: {(dualSense.BluetoothAudioPacerActive ? $"{dualSense.BluetoothAudioPacerMaximumSubmissionGapMilliseconds:F2} ms · this pacer session" : "unavailable")}\nAudio underruns: {(audio.Active ? audio.Underruns + " grip packet starvation events · includes source pauses" : "unavailable · audio haptics inactive")}\nBluetooth signal strength: unavailable · no RSSI measurement exposed\n\n" + dualSense.NexusFeedbackOwnership + "\nAudio haptics: " + audio.Message; } else liveHealth.Text = "Live rate / feedback counters are not available for this controller. Input interval sampling remains available below.";
        if (current.TryCopyControllerReadings(App.rootHub.getDS4State(index), App.rootHub.getDS4StateTemp(index), raw, mapped))
        {
            // 0–255 axis values scale to 0–130 px and shift 4 px left or up. For example, 128
            // gives about 65.3 − 4 = 61.3.
            var state = raw.State; Canvas.SetLeft(leftDot, state.LX / 255.0 * 130 - 4); Canvas.SetTop(leftDot, state.LY / 255.0 * 130 - 4); Canvas.SetLeft(rightDot, state.RX / 255.0 * 130 - 4); Canvas.SetTop(rightDot, state.RY / 255.0 * 130 - 4);
            if (mode != 0)
            {
                // Bit i is set for pressed[i], so the array order defines the mask layout. The 16
                // controls fit in the low bits of the uint.
                bool[] pressed = { state.Cross, state.Circle, state.Square, state.Triangle, state.DpadUp, state.DpadDown, state.DpadLeft, state.DpadRight, state.L1, state.R1, state.L3, state.R3, state.Share, state.Options, state.PS, state.TouchButton };
                // Bit i is set for pressed[i], so the array order defines the mask layout. The 16
                // controls fit in the low bits of the uint.
                uint mask = 0; for (int i = 0; i < pressed.Length; i++) if (pressed[i]) mask |= 1u << i;
                // A true result from Add restarts freshTime, which feeds the 1.5 s staleness
                // check.
                if (capture.Add(state.PacketCounter, state.LX, state.LY, state.RX, state.RY, state.L2, state.R2, mask, current.Latency)) freshTime.Restart();
                // ToArray hands the list a new array each tick, so the ItemsSource change redraws
                // the button lines.
                if (mode == 2) { buttonItems.ItemsSource = capture.ButtonLines.ToArray(); rangeResult.Text = RangeText(); }
                timingResult.Text = TimingText();
            }
        }
        // Checked even on ticks where no readings were copied, so a stalled controller still ends
        // the test.
        if (mode != 0 && freshTime.Elapsed.TotalSeconds > 1.5) { End("No fresh input received. Reconnect the controller and repeat the test.", false); return; }
        // The bar gains 20 per second and reaches 100 at 5 s, when the capture completes with
        // End(null, true).
        if (mode == 1) { progress.Value = Math.Min(100, captureTime.Elapsed.TotalSeconds * 20); if (captureTime.Elapsed.TotalSeconds >= 5) End(null, true); }
    }
    /// <summary>
    /// Indexes 0–3 of Minimum and Maximum hold the stick axes and 4–5 the triggers. P0 formats a
    /// trigger peak, so 255/255 shows as 100%.
    /// </summary>
    private string RangeText() => capture.Samples == 0 ? "Waiting for fresh input…" : $"{captureConnection} · observed axis ranges (0–255): LX {capture.Minimum[0]}–{capture.Maximum[0]} · LY {capture.Minimum[1]}–{capture.Maximum[1]} · RX {capture.Minimum[2]}–{capture.Maximum[2]} · RY {capture.Minimum[3]}–{capture.Maximum[3]}\n" +
        $"Trigger peaks: L2 {capture.Maximum[4] / 255.0:P0} · R2 {capture.Maximum[5] / 255.0:P0}. Unchecked controls mean not observed, not necessarily faulty.";
    private string TimingText() => $"{captureConnection} · {capture.Samples} fresh snapshots\nObserved report interval: average {capture.MeanInterval:F2} ms · highest sampled value {capture.PeakInterval:F2} ms";
    private void End(string message, bool completed)
    {
        // The result goes only into the active mode's text block. On failure it shows the message
        // instead.
        if (mode == 1) idleResult.Text = completed ? $"{captureConnection} · resting measurement\nLeft mean {capture.LeftMean:F1}% · peak {capture.LeftPeak:F1}%\nRight mean {capture.RightMean:F1}% · peak {capture.RightPeak:F1}%\n{capture.IdleSummary}" : message;
        if (mode == 2) rangeResult.Text = completed ? RangeText() : message + "\nPartial results are not a completed test.";
        // Resetting mode to 0 stops the rest of the current tick from feeding samples.
        mode = 0; captureTime.Stop(); idleButton.IsEnabled = rangeButton.IsEnabled = true; finishButton.IsEnabled = cancelButton.IsEnabled = false;
        notice.Text = completed ? "Capture complete. Measurements do not change your profile." : message;
    }
    private void Idle_Click(object sender, RoutedEventArgs e) => Begin(1);
    private void Range_Click(object sender, RoutedEventArgs e) => Begin(2);
    /// <summary>
    /// Fewer than two fresh samples counts as not completed and shows a repeat message.
    /// </summary>
    private void Finish_Click(object sender, RoutedEventArgs e) { if (mode == 2) End(capture.Samples < 2 ? "Not enough fresh samples. Repeat the test." : null, capture.Samples >= 2); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => End("Capture cancelled. Run it again when ready.", false);
    /// <summary>
    /// The report is built from the texts shown on screen, so it matches the window, and the whole
    /// text is passed through Redact.
    /// </summary>
    private string Report() => NexusMaintenance.Redact($"{NexusIdentity.Name} {NexusIdentity.DisplayVersion}\n{DateTimeOffset.Now:O}\n{deviceText.Text}\n{liveHealth.Text}\n\nRESTING STICKS\n{idleResult.Text}\n\nINPUT CHECK\n{string.Join("\n", buttonItems.Items.Cast<string>())}\n{rangeResult.Text}\n\nREPORT TIMING\n{timingResult.Text}\nRead-only observations, not a hardware fault diagnosis or end-to-end latency measurement. Identifiers redacted; review before sharing.");
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the clipboard is reported as busy, and nothing else changes.
        try { Clipboard.SetText(Report()); notice.Text = "Redacted results copied."; }
        catch { notice.Text = "Clipboard is busy. Try again."; }
    }
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The default file name carries the local date and time, so repeated exports do not
        // suggest the same name.
        var dialog = new SaveFileDialog { Filter = "Text Report (*.txt)|*.txt", DefaultExt = ".txt", AddExtension = true, FileName = "Nexus-Controller-Test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt" };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, Report()); notice.Text = "Redacted report saved. Review it before sharing."; }
        catch (Exception ex) { notice.Text = "Report could not be saved: " + ex.Message; }
    }
}

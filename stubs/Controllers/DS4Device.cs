// Stands in for the physical controllers and their HID discovery: one DualSense connected over USB,
// sticks at rest. Each reading advances the packet counter and raises Report; feedback requests
// (rumble, lightbar, trigger effects, haptic frames) are recorded and nothing physical happens.
using System.Diagnostics;

namespace DS4Windows;

internal enum ConnectionType
{
    USB,
    Bluetooth
}

public class DS4Device
{
    internal delegate void ReportHandler<TEventArgs>(DS4Device sender, TEventArgs args);

    internal event ReportHandler<EventArgs> Report;

    private readonly DS4State rawState = new(), currentState = new();
    private long lastReadTimestamp;

    internal DS4Device(ConnectionType connectionType) => ConnectionType = connectionType;

    internal ConnectionType ConnectionType { get; }

    internal virtual string DisplayName => "DualShock 4";

    internal string MacAddress { get; init; } = "";

    internal bool IsRemoved { get; set; }

    internal bool IsRemoving { get; set; }

    internal bool IsDisconnecting { get; set; }

    internal VidPidFeatureSet FeatureSet { get; init; } = VidPidFeatureSet.Default;

    /// <summary>
    /// Milliseconds between the last two input reports read.
    /// </summary>
    internal double Latency { get; private set; }

    internal long NexusInputReports { get; private set; }

    /// <summary>
    /// The last rumble request: heavy (left, slow) and light (right, fast) motor strength.
    /// </summary>
    internal (byte Heavy, byte Light) Rumble { get; private set; }

    internal long FeedbackRequestedGeneration { get; private set; }

    internal long FeedbackSubmittedGeneration { get; private set; }

    /// <summary>
    /// The controllers connected now: one DualSense on USB.
    /// </summary>
    internal static DS4Device[] FindControllers() =>
        [new InputDevices.DualSenseDevice(ConnectionType.USB, InputDevices.DualSenseDevice.DeviceSubType.DualSense) { MacAddress = "02:00:00:00:00:01" }];

    internal DS4State GetRawCurrentStateRef() => rawState;

    internal DS4State getCurrentStateRef() => currentState;

    /// <summary>
    /// Reads one input report: the sticks stay at rest, the packet counter advances, the mapped state
    /// takes the raw reading and Report is raised.
    /// </summary>
    internal void ReadInput()
    {
        long now = Stopwatch.GetTimestamp();
        if (lastReadTimestamp != 0) Latency = Stopwatch.GetElapsedTime(lastReadTimestamp, now).TotalMilliseconds;
        lastReadTimestamp = now;
        NexusInputReports++;
        rawState.PacketCounter++;
        rawState.CopyTo(currentState);
        Report?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads a report, then copies the given raw and mapped states into the snapshots. False when a
    /// state is missing (an empty slot).
    /// </summary>
    internal bool TryCopyControllerReadings(DS4State raw, DS4State mapped, DS4StateOwnedSnapshot rawSnapshot, DS4StateOwnedSnapshot mappedSnapshot)
    {
        if (raw == null || mapped == null) return false;
        ReadInput();
        rawSnapshot.CopyFrom(raw);
        mappedSnapshot.CopyFrom(mapped);
        return true;
    }

    /// <summary>
    /// No gyro here to recalibrate: the request has nothing to act on.
    /// </summary>
    internal void ResetContinuousGyroCalibration() { }

    internal void RequestRumble(byte heavy, byte light)
    {
        Rumble = (heavy, light);
        SubmitFeedback();
    }

    /// <summary>
    /// Records one feedback request; with nothing physical to wait for, it counts as submitted at once.
    /// </summary>
    private protected void SubmitFeedback()
    {
        FeedbackRequestedGeneration++;
        FeedbackSubmittedGeneration = FeedbackRequestedGeneration;
    }

    /// <summary>
    /// Ends a preview once, on the first Dispose.
    /// </summary>
    private protected sealed class Lease(Action end) : IDisposable
    {
        private Action end = end;

        public void Dispose() => Interlocked.Exchange(ref end, null)?.Invoke();
    }
}

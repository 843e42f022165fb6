// Stands in for a physical DualSense or DualSense Edge (see DS4Device.cs). The Bluetooth audio pacer
// runs only over Bluetooth with the controller speaker, so its figures stay at zero here.
namespace DS4Windows.InputDevices;

public class DualSenseDevice : DS4Device
{
    internal enum DeviceSubType
    {
        DualSense,
        DSEdge
    }

    private readonly List<byte[]> hapticFrames = [];
    private bool lightbarPreview;
    private DateTime triggerPreviewEnds;

    internal DualSenseDevice(ConnectionType connectionType, DeviceSubType subType) : base(connectionType) => SubType = subType;

    internal DeviceSubType SubType { get; }

    internal override string DisplayName => SubType == DeviceSubType.DSEdge ? "DualSense Edge" : "DualSense";

    /// <summary>
    /// The last lightbar output payload: report id, then the 47-byte state NexusLightbarReportComposer fills.
    /// </summary>
    internal byte[] LightbarPayload { get; private set; }

    internal TriggerLabEffectSettings LeftTriggerEffect { get; private set; }

    internal TriggerLabEffectSettings RightTriggerEffect { get; private set; }

    /// <summary>
    /// Haptic frames handed over and not yet played: interleaved left/right signed bytes.
    /// </summary>
    internal IReadOnlyList<byte[]> HapticFrames => hapticFrames;

    internal bool BluetoothAudioPacerActive => false;
    internal int PendingBluetoothSpeakerFrames { get; }
    internal long BluetoothAudioPacerPresentedReports { get; }
    internal long BluetoothAudioPacerRejectedReports { get; }
    internal long BluetoothAudioPacerCompletedWrites { get; }
    internal double BluetoothAudioPacerMaximumPresentationGapMilliseconds { get; }
    internal double BluetoothAudioPacerMaximumSubmissionGapMilliseconds { get; }

    private bool TriggerPreviewActive => DateTime.UtcNow < triggerPreviewEnds;

    internal string NexusFeedbackOwnership =>
        $"Feedback ownership · lightbar: {(lightbarPreview ? "preview" : "profile")} · triggers: {(TriggerPreviewActive ? "local test" : "profile")} · grips: {(Rumble.Heavy + Rumble.Light > 0 ? "rumble test" : hapticFrames.Count > 0 ? "audio haptics test" : "profile")}";

    internal string NexusTriggerDiagnostics =>
        LeftTriggerEffect == null ? "Trigger effects: none requested." :
        $"Trigger effects requested{(TriggerPreviewActive ? " (local test)" : "")}: left {Describe(LeftTriggerEffect)}; right {Describe(RightTriggerEffect)}";

    private static string Describe(TriggerLabEffectSettings e) =>
        $"{e.Mode} start {e.StartPercent}% force {e.ForcePercent}% wall {e.WallPercent}%";

    internal IDisposable PreviewLightbar(DS4Color color)
    {
        var payload = new byte[48];
        payload[0] = 0x02;
        NexusLightbarReportComposer.ApplyOwned(payload, 1, color.Red, color.Green, color.Blue, 0);
        LightbarPayload = payload;
        lightbarPreview = true;
        SubmitFeedback();
        return new Lease(() => { lightbarPreview = false; SubmitFeedback(); });
    }

    /// <summary>
    /// Requests both trigger effects until duration passes or the returned lease is disposed.
    /// </summary>
    internal IDisposable PreviewTriggerLab(TriggerLabEffectSettings left, TriggerLabEffectSettings right, TimeSpan duration)
    {
        LeftTriggerEffect = left.Clone();
        RightTriggerEffect = right.Clone();
        triggerPreviewEnds = DateTime.UtcNow + duration;
        SubmitFeedback();
        return new Lease(() => { triggerPreviewEnds = default; SubmitFeedback(); });
    }

    internal void QueueHapticFrame(byte[] stereo)
    {
        hapticFrames.Add(stereo);
        SubmitFeedback();
    }

    internal void ClearHapticFrames()
    {
        hapticFrames.Clear();
        SubmitFeedback();
    }
}

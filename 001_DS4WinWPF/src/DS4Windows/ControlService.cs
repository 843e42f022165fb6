using System.Xml.Linq;
using System.Xml.Serialization;
using DS4Windows.InputDevices;

namespace DS4Windows;

/// <summary>
/// What a slot's feedback lanes and its output to games are doing now.
/// </summary>
internal sealed record ControllerRuntimeSignals(string VirtualControllerName, bool VirtualConnected, bool VirtualTypeMatches,
    ControllerRuntimeLaneState Speaker, ControllerRuntimeLaneState AudioHaptics);

internal sealed record AudioHapticsStatus(string Message, string SourceName, bool Active, long Underruns);

/// <summary>
/// Holds the connected controllers in their slots and each slot's loaded profile settings. The
/// VIIPER virtual output and the system-audio capture are not part of this service; their parts
/// report themselves unavailable.
/// </summary>
internal sealed class ControlService
{
    internal const int CURRENT_DS4_CONTROLLER_LIMIT = 8;
    private const string VirtualOutputReason = "VIIPER virtual output is not connected on this machine";
    private const string CaptureReason = "system-audio capture is unavailable on this machine";
    /// <summary>
    /// DualSense haptic frames: 32 stereo signed-byte samples at 3 kHz.
    /// </summary>
    private const int HapticSampleRate = 3000, HapticFrameBytes = 64;

    internal readonly DS4Device[] DS4Controllers = new DS4Device[CURRENT_DS4_CONTROLLER_LIMIT];
    internal bool running;
    private readonly string[] outputDevice = new string[CURRENT_DS4_CONTROLLER_LIMIT];
    private readonly bool[] speakerOutput = new bool[CURRENT_DS4_CONTROLLER_LIMIT];
    /// <summary>
    /// The audio settings a slot runs with; a preview replaces them until the stored ones are passed back.
    /// </summary>
    private readonly AudioHapticsProfileSettings[] liveAudio = new AudioHapticsProfileSettings[CURRENT_DS4_CONTROLLER_LIMIT];

    /// <summary>
    /// Takes the connected controllers into the slots in order and loads each slot's profile.
    /// </summary>
    internal void Start()
    {
        if (running) return;
        var found = DS4Device.FindControllers();
        for (int i = 0; i < found.Length && i < CURRENT_DS4_CONTROLLER_LIMIT; i++) DS4Controllers[i] = found[i];
        running = true;
        ProfileEntity.Saved += ProfileSaved;
        // A profile that fails to load stops the service again, so it never stays half-started.
        try
        {
            for (int i = 0; i < CURRENT_DS4_CONTROLLER_LIMIT; i++)
                if (DS4Controllers[i] != null) LoadProfile(i);
        }
        catch
        {
            Stop();
            throw;
        }
    }

    internal void Stop()
    {
        ProfileEntity.Saved -= ProfileSaved;
        running = false;
        Array.Clear(DS4Controllers);
        Array.Clear(liveAudio);
    }

    internal DS4State getDS4State(int slot) => DS4Controllers[slot]?.GetRawCurrentStateRef();

    internal DS4State getDS4StateTemp(int slot) => DS4Controllers[slot]?.getCurrentStateRef();

    private bool Holds(int slot, DS4Device device) =>
        running && device != null && (uint)slot < CURRENT_DS4_CONTROLLER_LIMIT && ReferenceEquals(DS4Controllers[slot], device);

    internal bool TryCaptureProfileActionTarget(int slot, DS4Device device, out ControllerProfileActionTarget target)
    {
        target = Holds(slot, device) ? new ControllerProfileActionTarget(device, slot, () => Holds(slot, device)) : null;
        return target != null;
    }

    private void ProfileSaved(string name)
    {
        for (int i = 0; i < CURRENT_DS4_CONTROLLER_LIMIT; i++)
            if (DS4Controllers[i] != null && string.Equals(Global.ProfilePath[i], name, StringComparison.OrdinalIgnoreCase)) LoadProfile(i);
    }

    /// <summary>
    /// Loads Global.ProfilePath[slot] into the slot's settings; a missing profile leaves the defaults
    /// and gives false. For a DualSense the Nexus feedback defaults are applied once and written back.
    /// </summary>
    internal bool LoadProfile(int slot)
    {
        var name = Global.ProfilePath[slot];
        var path = Path.Combine(Global.appdatapath, "Profiles", name + ".xml");
        var document = !string.IsNullOrEmpty(name) && File.Exists(path) ? NexusGameProfileStore.ReadXml(path) : null;
        var root = document?.Root;
        outputDevice[slot] = (string)root?.Element("OutputContDevice") ?? "";
        Global.EnableOutputDataToDS4[slot] = (bool?)root?.Element("outputDataToDS4") ?? true;
        Global.LightbarSettingsInfo[slot].mode = Enum.TryParse<LightbarMode>((string)root?.Element("LightbarMode"), out var mode) ? mode : LightbarMode.DS4Win;
        speakerOutput[slot] = (bool?)root?.Element("DualSenseControllerSettings")?.Element("AudioSettings")?.Element("EnableSpeakerOutput") ?? false;
        var audio = Read<AudioHapticsProfileSettings>(root, "AudioHaptics");
        var triggers = Read<TriggerLabProfileSettings>(root, "TriggerLab");
        if (root != null && NexusFeedbackPolicy.ApplyDefaults(DS4Controllers[slot] is DualSenseDevice, audio, triggers))
        {
            NexusDualSenseSetup.Replace(root, "AudioHaptics", audio);
            NexusDualSenseSetup.Replace(root, "TriggerLab", triggers);
            NexusMaintenance.SaveAtomic(document, path);
        }
        Global.store.audioHapticsSettings[slot] = liveAudio[slot] = audio;
        Global.store.triggerLabSettings[slot] = triggers;
        return root != null;
    }

    private static T Read<T>(XElement root, string name) where T : new()
    {
        var element = root?.Element(name);
        if (element == null) return new T();
        using var reader = element.CreateReader();
        return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(name)).Deserialize(reader);
    }

    private AudioHapticsProfileSettings Audio(int slot) => liveAudio[slot] ?? Global.store.audioHapticsSettings[slot];

    internal ControllerRuntimeSignals GetControllerRuntimeSignals(int slot)
    {
        bool dualSense = DS4Controllers[slot] is DualSenseDevice;
        var output = outputDevice[slot];
        return new ControllerRuntimeSignals(string.IsNullOrEmpty(output) ? "Xbox 360" : output, false, false,
            dualSense && speakerOutput[slot] ? ControllerRuntimeLaneState.Unavailable : ControllerRuntimeLaneState.Off,
            dualSense && Audio(slot).Enabled ? ControllerRuntimeLaneState.Unavailable : ControllerRuntimeLaneState.Off);
    }

    internal AudioHapticsStatus GetAudioHapticsStatus(int slot)
    {
        var audio = Audio(slot);
        var source = audio.Source == AudioHapticsSourceKind.SystemAudio ? "System audio (Windows default output)"
            : new[] { audio.DisplayName, audio.ExecutableName, audio.ProcessPath }.FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "Application";
        var message = !AudioHapticsService.SupportsDevice(DS4Controllers[slot]) ? "Not available · no DualSense in this slot"
            : !audio.Enabled ? "Off in this profile"
            : "Unavailable · " + CaptureReason;
        return new AudioHapticsStatus(message, source, false, 0);
    }

    internal string GetAudioHapticsOutputDiagnostics(int slot)
    {
        var audio = Audio(slot);
        var frames = DS4Controllers[slot] is DualSenseDevice ds ? ds.HapticFrames.Count.ToString() : "none (no DualSense in this slot)";
        return $"Audio haptics output: {GetAudioHapticsStatus(slot).Message}\n" +
            $"Settings: enabled {audio.Enabled}; gain {audio.GainPercent}%; mode {audio.Mode}; response {audio.Response}; {(ReferenceEquals(audio, Global.store.audioHapticsSettings[slot]) ? "profile" : "preview")} settings\n" +
            $"Virtual output ({GetControllerRuntimeSignals(slot).VirtualControllerName}): not connected · {VirtualOutputReason}\n" +
            $"Audio capture: unavailable · {CaptureReason}\n" +
            $"Pending haptic test frames: {frames}";
    }

    internal IDisposable TestNexusRumble(int slot, out string message, DS4Device device)
    {
        if (!Holds(slot, device)) { message = "This controller is no longer in its slot. Select it again."; return null; }
        device.RequestRumble(255, 255);
        message = "Grip rumble requested on both motors. Requests do not prove motor movement.";
        return new TestHandle(() => device.RequestRumble(0, 0));
    }

    /// <summary>
    /// Hands the controller three seconds of the stereo test tone, in haptic frames.
    /// </summary>
    internal IDisposable TestNexusHaptics(int slot, out string message, DS4Device device)
    {
        if (!Holds(slot, device)) { message = "This controller is no longer in its slot. Select it again."; return null; }
        if (device is not DualSenseDevice ds) { message = "Audio haptics need a DualSense."; return null; }
        int samples = HapticFrameBytes / 2;
        for (int start = 0; start < 3 * HapticSampleRate; start += samples)
        {
            var frame = new byte[HapticFrameBytes];
            NexusHapticsTestSignal.Fill(frame, start * 1000.0 / HapticSampleRate, HapticSampleRate);
            ds.QueueHapticFrame(frame);
        }
        message = "Audio haptics test: a 90 Hz tone in the left grip, then the right, then both, for 3 seconds.";
        return new TestHandle(ds.ClearHapticFrames);
    }

    /// <summary>
    /// The slot runs with the given audio settings until the stored ones are passed back. False when
    /// the slot no longer holds that device.
    /// </summary>
    internal bool PreviewNexusAudio(int slot, DS4Device device, AudioHapticsProfileSettings settings)
    {
        if (!Holds(slot, device)) return false;
        liveAudio[slot] = settings;
        return true;
    }

    private sealed class TestHandle(Action end) : IDisposable
    {
        private Action end = end;

        public void Dispose() => Interlocked.Exchange(ref end, null)?.Invoke();
    }
}

using DS4Windows;
using DS4Windows.InputDevices;

namespace Nexus.Tests.App;

[Collection("Process state")]
public sealed class ControlServiceTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string savedRoot = Global.appdatapath;
    private readonly ControlService service = new();

    public ControlServiceTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "Profiles"));
        Global.appdatapath = root;
        Global.ProfilePath[0] = null;
    }

    public void Dispose()
    {
        service.Stop();
        Global.appdatapath = savedRoot;
        Global.ProfilePath[0] = null;
        Global.EnableOutputDataToDS4[0] = false;
        Global.LightbarSettingsInfo[0].mode = LightbarMode.DS4Win;
        Global.store.audioHapticsSettings[0] = new();
        Global.store.triggerLabSettings[0] = new();
        Directory.Delete(root, true);
    }

    [Fact]
    public void CapturedTargetIsCurrentOnlyWhileItsSlotHoldsTheDevice()
    {
        Assert.False(service.TryCaptureProfileActionTarget(0, DS4Device.FindControllers()[0], out _));
        service.Start();
        var device = service.DS4Controllers[0];
        Assert.True(service.TryCaptureProfileActionTarget(0, device, out var target));
        Assert.True(target.IsCurrent);
        Assert.Same(device, target.Source);
        Assert.False(service.TryCaptureProfileActionTarget(1, device, out _));

        service.DS4Controllers[0] = null;
        Assert.False(target.IsCurrent);
        service.DS4Controllers[0] = device;
        Assert.True(target.IsCurrent);

        service.Stop();
        Assert.False(target.IsCurrent);
        Assert.Null(service.DS4Controllers[0]);
        // Started again, the slot holds a new object for the controller.
        service.Start();
        Assert.False(target.IsCurrent);
    }

    [Fact]
    public void DualSenseProfileGetsTheFeedbackDefaultsOnceAndKeepsLaterEdits()
    {
        var path = Path.Combine(root, "Profiles", "Game.xml");
        File.WriteAllText(path, "<DS4Windows><OutputContDevice>DualSense</OutputContDevice><outputDataToDS4>false</outputDataToDS4><LightbarMode>Passthru</LightbarMode>" +
            "<DualSenseControllerSettings><AudioSettings><EnableSpeakerOutput>true</EnableSpeakerOutput></AudioSettings></DualSenseControllerSettings></DS4Windows>");
        Global.ProfilePath[0] = "Game";

        // With no DualSense in the slot the profile is read as it is.
        Assert.True(service.LoadProfile(0));
        Assert.False(Global.store.audioHapticsSettings[0].Enabled);
        Assert.DoesNotContain("AudioHaptics", File.ReadAllText(path));

        service.Start();
        var audio = Global.store.audioHapticsSettings[0];
        var triggers = Global.store.triggerLabSettings[0];
        Assert.Equal((true, 50, 1), (audio.Enabled, audio.GainPercent, audio.NexusDefaultsVersion));
        Assert.True(triggers.Enabled && triggers.GameRumbleFallback);
        Assert.False(Global.EnableOutputDataToDS4[0]);
        Assert.Equal(LightbarMode.Passthru, Global.LightbarSettingsInfo[0].mode);
        var signals = service.GetControllerRuntimeSignals(0);
        Assert.Equal(("DualSense", false, false), (signals.VirtualControllerName, signals.VirtualConnected, signals.VirtualTypeMatches));
        Assert.Equal(ControllerRuntimeLaneState.Unavailable, signals.Speaker);
        Assert.Equal(ControllerRuntimeLaneState.Unavailable, signals.AudioHaptics);

        // Written back: the user's later edit survives the reload its save triggers.
        var written = NexusGameProfileStore.ReadXml(path);
        Assert.Equal("1", written.Root.Element("AudioHaptics").Element("NexusDefaultsVersion").Value);
        written.Root.Element("AudioHaptics").Element("Enabled").Value = "false";
        written.Save(path);
        var edited = File.ReadAllText(path);
        new ProfileEntity("game").FireSaved();
        Assert.False(Global.store.audioHapticsSettings[0].Enabled);
        Assert.True(Global.store.triggerLabSettings[0].Enabled);
        Assert.Equal(edited, File.ReadAllText(path));
        Assert.Equal("Off in this profile", service.GetAudioHapticsStatus(0).Message);
    }

    [Fact]
    public void PreviewsAndTestsRefuseAControllerNoLongerInItsSlot()
    {
        service.Start();
        var device = (DualSenseDevice)service.DS4Controllers[0];
        var stale = (DualSenseDevice)DS4Device.FindControllers()[0];
        var preview = new AudioHapticsProfileSettings { Enabled = true };
        Assert.False(service.PreviewNexusAudio(0, stale, preview));
        Assert.Null(service.TestNexusRumble(0, out var message, stale));
        Assert.Contains("no longer in its slot", message);
        Assert.Null(service.TestNexusHaptics(0, out _, stale));
        Assert.Equal(0, stale.FeedbackRequestedGeneration);

        // The slot's own device: the preview holds until the stored settings are passed back, and
        // the missing audio capture never reads as active.
        Assert.True(service.PreviewNexusAudio(0, device, preview));
        var status = service.GetAudioHapticsStatus(0);
        Assert.StartsWith("Unavailable", status.Message);
        Assert.False(status.Active);
        Assert.True(service.PreviewNexusAudio(0, device, Global.store.audioHapticsSettings[0]));
        Assert.Equal("Off in this profile", service.GetAudioHapticsStatus(0).Message);

        using (service.TestNexusRumble(0, out _, device))
            Assert.Equal(((byte)255, (byte)255), device.Rumble);
        Assert.Equal(default, device.Rumble);

        service.Stop();
        Assert.False(service.PreviewNexusAudio(0, device, preview));
        Assert.Null(service.TestNexusRumble(0, out _, device));
    }

    [Fact]
    public void HapticsTestHandsTheStereoToneToTheController()
    {
        service.Start();
        var device = (DualSenseDevice)service.DS4Controllers[0];
        using (service.TestNexusHaptics(0, out _, device))
        {
            var stream = device.HapticFrames.SelectMany(frame => frame).ToArray();
            Assert.True(stream.Length >= 2 * 9000);
            // 3000 samples a second: left grip, then right, then both, then silence.
            bool Sounds(int from, int to, int channel) => Enumerable.Range(from, to - from).Any(i => stream[2 * i + channel] != 0);
            Assert.Equal((true, false), (Sounds(0, 3000, 0), Sounds(0, 3000, 1)));
            Assert.Equal((false, true), (Sounds(3000, 6000, 0), Sounds(3000, 6000, 1)));
            Assert.Equal((true, true), (Sounds(6000, 9000, 0), Sounds(6000, 9000, 1)));
            Assert.False(Sounds(9000, stream.Length / 2, 0) || Sounds(9000, stream.Length / 2, 1));
        }
        Assert.Empty(device.HapticFrames);
    }
}

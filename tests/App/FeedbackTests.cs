/*
 * Checks the DualSense feedback rules in NexusFeedbackPolicy, the haptics test tone and the
 * lightbar report composer with no device attached. Each test calls a static helper on plain
 * settings objects or on byte buffers pre-filled with 0xFF or zero. It then asserts both the flags
 * or bytes that should change and the ones that must stay as they were.
 */
using DS4Windows;

namespace Nexus.Tests.App;

public sealed class FeedbackTests
{
    [Fact]
    public void FeedbackDefaultsApplyOnceToDualSenseProfiles()
    {
        var audio = new AudioHapticsProfileSettings();
        var triggers = new TriggerLabProfileSettings();
        // Defaults need both a DualSense profile and an audio settings object. If either is
        // missing the call returns false and, as the next assertions show, enables nothing.
        Assert.False(NexusFeedbackPolicy.ApplyDefaults(false, audio, triggers));
        Assert.False(NexusFeedbackPolicy.ApplyDefaults(true, null, triggers));
        Assert.False(audio.Enabled || triggers.Enabled);
        Assert.True(NexusFeedbackPolicy.ApplyDefaults(true, audio, triggers));
        // A successful apply sets the gain to 50, enables both features and stamps
        // NexusDefaultsVersion 1. That stamp is what turns later calls into no-ops.
        Assert.Equal((50, true, true, true, 1), (audio.GainPercent, audio.Enabled, triggers.Enabled, triggers.GameRumbleFallback, audio.NexusDefaultsVersion));
        audio.GainPercent = 10;
        // The version stamp is already 1, so this call returns false and the user's gain of 10
        // survives.
        Assert.False(NexusFeedbackPolicy.ApplyDefaults(true, audio, triggers));
        Assert.Equal(10, audio.GainPercent);

        // An imported, deliberately configured profile keeps its gain.
        var imported = new AudioHapticsProfileSettings { GainPercent = 80, Response = AudioHapticsResponse.Textured };
        // The call still returns true and enables the profile, but the non-default gain of 80 is
        // not overwritten.
        Assert.True(NexusFeedbackPolicy.ApplyDefaults(true, imported, new TriggerLabProfileSettings()));
        Assert.Equal((80, true), (imported.GainPercent, imported.Enabled));
    }

    [Theory]
    // enabled, leftRumble, rightRumble, fallback, leftActive, rightActive, native → left, right
    [InlineData(false, true, true, true, false, false, false, false, false)]
    [InlineData(true, true, false, false, true, true, true, true, false)]
    [InlineData(true, false, false, true, false, true, false, true, false)]
    [InlineData(true, false, false, true, false, false, true, false, false)]
    public void GameRumbleRules(bool enabled, bool leftRumble, bool rightRumble, bool fallback, bool leftActive, bool rightActive,
        bool native, bool left, bool right)
    {
        var settings = new TriggerLabProfileSettings
        {
            Enabled = enabled, LeftGameRumbleVibration = leftRumble, RightGameRumbleVibration = rightRumble,
            GameRumbleFallback = fallback, LeftActive = leftActive, RightActive = rightActive
        };
        // Disabled settings give no rumble. A side's own game-rumble flag turns that side on even
        // while it is active and native (row two). Otherwise fallback covers only the side without
        // an active effect (row three), and native haptics switch that fallback off (row four).
        Assert.Equal((left, right), (NexusFeedbackPolicy.GameRumble(settings, true, native), NexusFeedbackPolicy.GameRumble(settings, false, native)));
        // Null settings always mean no rumble.
        Assert.False(NexusFeedbackPolicy.GameRumble(null, true, false));
    }

    [Fact]
    public void NativeHapticsAndUsbEndpointRules()
    {
        // Native game haptics are required only when all three inputs are true; dropping any one
        // of them returns false.
        Assert.True(NexusFeedbackPolicy.RequiresNativeGameHaptics(true, true, true));
        Assert.False(NexusFeedbackPolicy.RequiresNativeGameHaptics(true, false, true));
        Assert.False(NexusFeedbackPolicy.RequiresNativeGameHaptics(true, true, false));
        Assert.False(NexusFeedbackPolicy.RequiresNativeGameHaptics(false, true, true));
        Guid a = Guid.NewGuid(), b = Guid.NewGuid();
        // Equal ids match without the flag. Guid.Empty on the first side matches any id only when
        // the flag is set, and two empty ids do not match without it.
        Assert.True(NexusFeedbackPolicy.MatchesUsbEndpoint(a, a, false));
        Assert.False(NexusFeedbackPolicy.MatchesUsbEndpoint(a, b, true));
        Assert.True(NexusFeedbackPolicy.MatchesUsbEndpoint(Guid.Empty, b, true));
        Assert.False(NexusFeedbackPolicy.MatchesUsbEndpoint(Guid.Empty, Guid.Empty, false));
    }

    [Fact]
    public void SelectUsbPcmClearsOnlyTheRoutingAndMuteBits()
    {
        var report = Enumerable.Repeat((byte)0xFF, 41).ToArray();
        // With offset 2, report[2] loses its low two bits (0xFF becomes 0xFC) and report[40],
        // which is offset plus 38, loses bit 2 (0xFF becomes 0xFB).
        NexusFeedbackPolicy.SelectUsbPcm(report, 2);
        Assert.Equal((0xFC, 0xFB), (report[2], report[40]));
        // The other 39 bytes must still hold 0xFF, so the helper clears bits instead of rewriting
        // whole bytes.
        Assert.Equal(39 * 0xFF, report.Sum(b => b) - report[2] - report[40]);
        // Offset 3 would touch index 41 of a 41-byte report, so it is rejected in the same way as
        // a negative offset or a null buffer.
        Assert.Throws<ArgumentException>(() => NexusFeedbackPolicy.SelectUsbPcm(report, 3));
        Assert.Throws<ArgumentException>(() => NexusFeedbackPolicy.SelectUsbPcm(report, -1));
        Assert.Throws<ArgumentException>(() => NexusFeedbackPolicy.SelectUsbPcm(null, 0));
    }

    [Fact]
    public void HapticsTestSignalPlaysLeftThenRightThenBoth()
    {
        // Fills 4800 interleaved stereo frames, which is 100 ms at 48 kHz, starting at the given
        // time, and reads them back as signed samples. Even indices hold the left channel and odd
        // indices the right.
        sbyte[] Fill(double milliseconds)
        {
            var stereo = new byte[2 * 4800];
            NexusHapticsTestSignal.Fill(stereo, milliseconds, 48000);
            return stereo.Select(b => (sbyte)b).ToArray();
        }
        static sbyte[] Side(sbyte[] stereo, int side) => stereo.Where((_, i) => i % 2 == side).ToArray();

        // At 500 ms only the left channel sounds, peaking at 44. At 1500 ms only the right channel
        // sounds, reaching -44. At 2500 ms both channels carry identical samples.
        var left = Fill(500);
        Assert.Equal(44, Side(left, 0).Max());
        Assert.All(Side(left, 1), s => Assert.Equal(0, s));
        var right = Fill(1500);
        Assert.All(Side(right, 0), s => Assert.Equal(0, s));
        Assert.Equal(-44, Side(right, 1).Min());
        var both = Fill(2500);
        Assert.Equal(Side(both, 0), Side(both, 1));
        Assert.Equal(44, Side(both, 0).Max());
        // The signal starts at zero and stays below its peak for the first 240 frames (5 ms at 48
        // kHz). From 3000 ms on the buffer is silent.
        Assert.Equal(0, Fill(0)[0]);
        Assert.True(Side(Fill(0), 0).Take(240).Max() < 44);
        Assert.All(Fill(3000), s => Assert.Equal(0, s));
    }

    [Fact]
    public void LightbarComposerWritesOnlyItsBytes()
    {
        var report = Enumerable.Repeat((byte)0xFF, 50).ToArray();
        // With offset 2 into a 0xFF buffer, byte 3 loses bit 3 (0xF7). Bytes 43 to 48 become 2, 2,
        // the value 4 and the colour 10, 20, 30. Bytes 4 through 42 and the final byte stay 0xFF.
        NexusLightbarReportComposer.ApplyOwned(report, 2, 10, 20, 30, 4);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xF7 }, report[..4]);
        Assert.Equal(new byte[] { 0xFF, 0xFF, 2, 2, 4, 10, 20, 30, 0xFF }, report[41..]);
        Assert.All(report[4..43], b => Assert.Equal(0xFF, b));
        var clear = new byte[47];
        // On a zeroed 47-byte buffer with offset 0, byte 1 becomes 0x14 and byte 38 becomes 2. The
        // same buffer is too short for offset 1, so the required length grows with the offset.
        NexusLightbarReportComposer.ApplyOwned(clear, 0, 1, 2, 3, 0);
        Assert.Equal((0x14, 2), (clear[1], clear[38]));
        Assert.Throws<ArgumentException>(() => NexusLightbarReportComposer.ApplyOwned(clear, 1, 0, 0, 0, 0));
        Assert.Throws<ArgumentException>(() => NexusLightbarReportComposer.ApplyOwned(clear, -1, 0, 0, 0, 0));
    }
}

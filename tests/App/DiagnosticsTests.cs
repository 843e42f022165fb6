using DS4Windows;

namespace Nexus.Tests.App;

public sealed class DiagnosticsTests
{
    [Fact]
    public void HealthCaptureAccumulatesFreshSamples()
    {
        var capture = new NexusHealthCapture();
        Assert.True(double.IsNaN(capture.MeanInterval));
        Assert.True(capture.Add(1, 191, 127, 128, 128, 0, 10, 1u << 0, 4));
        Assert.False(capture.Add(1, 255, 255, 255, 255, 255, 255, 0xFFFF, 100));
        Assert.True(capture.Add(2, 128, 128, 255, 255, 200, 0, 1u << 15, double.NaN));
        Assert.True(capture.Add(1, 128, 128, 128, 128, 0, 0, 0, 8));
        Assert.True(capture.Add(3, 128, 128, 128, 128, 0, 0, 0, 0));
        Assert.Equal(4, capture.Samples);
        Assert.Equal(49.8, capture.LeftPeak, 1);
        Assert.Equal(100, capture.RightPeak);
        Assert.Equal((6.0, 8.0), (capture.MeanInterval, capture.PeakInterval));
        Assert.Equal(new byte[] { 128, 127, 128, 128, 0, 0 }, capture.Minimum);
        Assert.Equal(new byte[] { 191, 128, 255, 255, 200, 10 }, capture.Maximum);
        var lines = capture.ButtonLines.ToArray();
        Assert.Equal(("✓  South / Cross / A", "○  East / Circle / B", "✓  Touchpad click"), (lines[0], lines[1], lines[15]));
    }

    [Fact]
    public void HealthCaptureIdleSummaryNeedsFortyStillSamples()
    {
        var capture = new NexusHealthCapture();
        for (uint i = 0; i < 39; i++) capture.Add(i, 140, 128, 128, 128, 0, 0, 0, 4);
        Assert.StartsWith("Not enough fresh samples", capture.IdleSummary);
        capture.Add(39, 128, 128, 128, 128, 0, 0, 0, 4);
        Assert.StartsWith("Resting offset measured", capture.IdleSummary);
        capture.Add(40, 128, 128, 170, 128, 0, 0, 0, 4);
        Assert.StartsWith("Large movement observed", capture.IdleSummary);
    }

    [Fact]
    public void SetupMeasurementIsReadyOnlyWithEnoughFreshStillSamples()
    {
        var measurement = new NexusSetupMeasurement();
        for (uint i = 0; i < 39; i++)
        {
            measurement.Add(i, 137, 128, 128, 128, double.NaN, 2, -3.5);
            Assert.False(measurement.Add(i, 137, 128, 128, 128, 0, 0, 0));
        }
        Assert.Equal(39, measurement.Samples);
        Assert.False(measurement.Ready);
        measurement.Add(39, 128, 128, 128, 128, double.NaN, double.NaN, double.NaN);
        Assert.True(measurement.Ready);
        Assert.Equal((12, 3, 3.5), (measurement.LeftSuggested, measurement.RightSuggested, measurement.GyroPeak));
        measurement.Add(40, 128, 128, 128, 170, 0, 0, 0);
        Assert.False(measurement.Ready);
    }

    [Fact]
    public void SetupMeasurementPreviewAndApply()
    {
        Assert.Equal(0, NexusSetupMeasurement.Preview(137, 128, 12));
        Assert.Equal(32.9, NexusSetupMeasurement.Preview(191, 128, 32), 1);
        Assert.Equal(0, NexusSetupMeasurement.Preview(255, 255, 127));
        var source = new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("DS4Windows", new System.Xml.Linq.XElement("LSDeadZone", 0)));
        var result = NexusSetupMeasurement.Apply(source, 6, 8);
        Assert.Equal("<DS4Windows>\n  <LSDeadZone>0</LSDeadZone>\n</DS4Windows>", source.ToString().ReplaceLineEndings("\n"));
        Assert.Equal(("6", "8", "Radial", "Radial"), ((string)result.Root!.Element("LSDeadZone"), (string)result.Root.Element("RSDeadZone"),
            (string)result.Root.Element("LSDeadZoneType"), (string)result.Root.Element("RSDeadZoneType")));
    }

    [Fact]
    public void EdgeTriggerStatusDecodesTheOnboardState()
    {
        Assert.Equal("", NexusEdgeTriggerStatus.Describe(true, false, 0x5020));
        Assert.Equal("Edge onboard status: input unavailable", NexusEdgeTriggerStatus.Describe(false, true, 0x5020));
        Assert.StartsWith("Edge onboard profile: Fn + Square; switching enabled\nEdge reported trigger levels L/R: 1/1; raw status: 00005020.",
            NexusEdgeTriggerStatus.Describe(true, true, 0x5020));
        Assert.StartsWith("Edge onboard profile: Unknown (0); switching disabled\nEdge reported trigger levels L/R: 2/3; raw status: 0000E080.",
            NexusEdgeTriggerStatus.Describe(true, true, 0xE080));
    }

    [Fact]
    public void DeviceDiagnosticParsesIdentitiesAndReportsTheFirstFinding()
    {
        Assert.Equal((0x054C, 0x0CE6), NexusDeviceDiagnostic.ParseIdentity(@"USB\VID_054C&PID_0CE6&MI_03"));
        Assert.Equal((0x054C, 0x0CE6), NexusDeviceDiagnostic.ParseIdentity("{00001124}_vid&0002054c_pid&0ce6"));
        Assert.Equal((0, 0), NexusDeviceDiagnostic.ParseIdentity("VID_054C1&PID_0CE61"));
        Assert.Equal((0, 0), NexusDeviceDiagnostic.ParseIdentity(null));

        var ds3 = new NexusWindowsDevice(false, 0, 0x054C, 0x0268, true);
        Assert.Equal("Virtual device", NexusDeviceDiagnostic.Describe(ds3 with { Virtual = true, ProblemCode = 43 }, true, true).State);
        var code = NexusDeviceDiagnostic.Describe(ds3 with { ProblemCode = 43 }, true, true);
        Assert.Equal("Windows code 43", code.State);
        Assert.Contains("Windows stopped it", code.Detail);
        Assert.StartsWith("Windows reports a device problem", NexusDeviceDiagnostic.Describe(ds3 with { ProblemCode = 31 }, true, true).Detail);
        Assert.Equal("DS3 setup check", NexusDeviceDiagnostic.Describe(ds3, false, false).State);
        var pad = ds3 with { Product = 0x0CE6 };
        Assert.Equal("Input support unconfirmed", NexusDeviceDiagnostic.Describe(pad, false, true).State);
        Assert.Equal("Input family disabled", NexusDeviceDiagnostic.Describe(pad, true, false).State);
        Assert.Equal("Windows started device", NexusDeviceDiagnostic.Describe(pad, true, null).State);
        Assert.Equal("Windows device not started", NexusDeviceDiagnostic.Describe(pad with { Started = false }, true, true).State);
        Assert.Equal("Windows status unavailable", NexusDeviceDiagnostic.Describe(pad with { Started = null }, true, true).State);
    }

    [Theory]
    [InlineData("Device failed to initialize", true, "Initialization")]
    [InlineData("Calibration data INVALID", true, "Nexus rejected")]
    [InlineData("calibration unavailable", true, "Nexus rejected")]
    [InlineData("Calibration loaded", false, "Nexus rejected")]
    public void DeviceDiagnosticConnectionFailures(string message, bool failure, string guidance)
    {
        Assert.Equal(failure, NexusDeviceDiagnostic.IsConnectionFailure(message));
        Assert.StartsWith(guidance, NexusDeviceDiagnostic.FailureGuidance(message));
        Assert.False(NexusDeviceDiagnostic.IsConnectionFailure(null));
    }

    [Theory]
    // running, detected, inputAlive, virtualRequired, backendReady, conflict, outputReady, shared
    [InlineData(false, false, false, true, false, true, false, true, "Start", "Start listening for controllers")]
    [InlineData(true, false, false, true, false, true, false, true, "Bluetooth", "Connect a controller")]
    [InlineData(true, true, false, true, false, true, false, true, "Restart", "Restore physical input")]
    [InlineData(true, true, true, true, true, true, false, true, "Repair", "Resolve the VIIPER conflict")]
    [InlineData(true, true, true, true, false, false, false, true, "Repair", "Repair virtual output")]
    [InlineData(true, true, true, true, true, false, false, true, "Restart", "Reconnect virtual output")]
    [InlineData(true, true, true, true, true, false, true, true, "Settings", "Check for double input")]
    [InlineData(true, true, true, false, false, true, false, true, "Test", "Check input in your game")]
    [InlineData(true, true, true, true, true, false, true, false, "Test", "Check input in your game")]
    public void RecoveryPlanPicksTheFirstFailingCheck(bool running, bool detected, bool inputAlive, bool virtualRequired,
        bool backendReady, bool conflict, bool outputReady, bool shared, string action, string title)
    {
        var step = NexusRecoveryPlan.Next(running, detected, inputAlive, virtualRequired, backendReady, conflict, outputReady, shared);
        Assert.Equal((action, title), (step.Action.ToString(), step.Title));
        if (action == "Test") Assert.StartsWith(virtualRequired ? "The input" : "This profile", step.Detail);
    }

    [Theory]
    [InlineData("Controller 1 connected", false, "", false, false, true)]
    [InlineData("Controller 1 connected", false, "", true, true, false)]
    [InlineData("Low battery", true, "", true, false, true)]
    [InlineData("[ProfileEditorTiming] 12 ms", false, "", false, false, false)]
    [InlineData("[ProfileEditorTiming] 12 ms", false, "", false, true, true)]
    [InlineData("[ProfileEditorTiming] 12 ms", true, "", false, false, true)]
    [InlineData("[profileeditortiming] 12 ms", false, "", false, false, true)]
    [InlineData("Controller 1 connected", false, "  CONTROLLER 1 ", false, false, true)]
    [InlineData("Controller 1 connected", false, "Controller 2", false, false, false)]
    [InlineData(null, false, "x", false, false, false)]
    public void LogFilterRules(string message, bool warning, string query, bool warningsOnly, bool diagnostics, bool shown) =>
        Assert.Equal(shown, NexusLogFilter.Matches(message, warning, query, warningsOnly, diagnostics));

    [Fact]
    public void InputTimelineLogsOnlyChanges()
    {
        var timeline = new NexusInputTimeline();
        Assert.False(timeline.Add("Physical", "Cross", false, 1));
        Assert.True(timeline.Add("Physical", "Cross", true, 25));
        Assert.False(timeline.Add("Physical", "Cross", true, 30));
        Assert.True(timeline.Add("Mapped", "A", true, 31));
        Assert.True(timeline.Add("Physical", "Cross", false, 1234567));
        Assert.Equal(new[] { "     25 ms · Physical / Cross ↓", "     31 ms · Mapped / A ↓", "1234567 ms · Physical / Cross ↑" }, timeline.Lines);
        for (var i = 0; i < 120; i++) timeline.Add("Physical", "Circle", i % 2 == 0, i);
        Assert.Equal(100, timeline.Lines.Count);
        Assert.Equal("    119 ms · Physical / Circle ↑", timeline.Lines[^1]);
    }

    [Theory]
    [InlineData(0x0C00, "None")]
    [InlineData(0xF3FF, "D-pad ↑ · D-pad ↓ · D-pad ← · D-pad → · Start · Back · L3 · R3 · LB · RB · A · B · X · Y")]
    public void XInputButtonNames(int bits, string names) => Assert.Equal(names, NexusXInput.Buttons((ushort)bits));
}

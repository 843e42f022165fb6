/*
 * Covers small standalone app rules: first-run folder setup, two layout calculations, Switch 2
 * Joy-Con subscription forwarding, and when a pending Nintendo control context counts as bound.
 * Each test drives one helper or object directly and checks its outputs.
 */
using DS4Windows;
using DS4Windows.Switch2;

namespace Nexus.Tests.App;

public sealed class MiscTests
{
    [Fact]
    public void FirstRunSetupPreparesTheFolderSavesSettingsAndCreatesTheDefaultProfileOnce()
    {
        var dir = Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid().ToString("N"), "Config");
        try
        {
            var calls = new List<string>();
            // The first run creates Logs, calls the save callback, then calls the profile
            // callback, which writes Default.xml.
            NexusFirstRunSetup.Initialize(dir, () => { calls.Add("save"); return true; },
                () => { calls.Add("profile"); File.WriteAllText(Path.Combine(dir, "Profiles", "Default.xml"), "<DS4Windows/>"); return true; });
            Assert.True(Directory.Exists(Path.Combine(dir, "Logs")));
            // With Default.xml present the profile callback is never called, since its throw would
            // fail the test. The call list therefore gains only a second save.
            NexusFirstRunSetup.Initialize(dir, () => { calls.Add("save"); return true; }, () => throw new InvalidOperationException());
            Assert.Equal(new[] { "save", "profile", "save" }, calls);

            // A save that returns false fails setup with an IOException before the profile step.
            // Once Default.xml is deleted, a profile callback that returns false fails the same
            // way.
            Assert.Throws<IOException>(() => NexusFirstRunSetup.Initialize(dir, () => false, () => throw new InvalidOperationException()));
            File.Delete(Path.Combine(dir, "Profiles", "Default.xml"));
            Assert.Throws<IOException>(() => NexusFirstRunSetup.Initialize(dir, () => true, () => false));
            Assert.Throws<ArgumentException>(() => NexusFirstRunSetup.PrepareDirectory(" "));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(dir)!, true);
        }
    }

    /// <summary>
    /// Cards stack only when the width is below 880. Zero and NaN widths do not count as narrow.
    /// </summary>
    [Theory]
    [InlineData(879, true)]
    [InlineData(880, false)]
    [InlineData(0, false)]
    [InlineData(double.NaN, false)]
    public void LayoutStacksFeedbackCardsOnlyWhenNarrow(double width, bool stacked) =>
        Assert.Equal(stacked, NexusLayoutPolicy.StackFeedbackCards(width));

    /// <summary>
    /// The requested size is capped at the available size and never goes below 1. A NaN or negative
    /// request falls back to the available size.
    /// </summary>
    [Theory]
    [InlineData(1200, 900, 900)]
    [InlineData(600, 900, 600)]
    [InlineData(500, 0, 1)]
    [InlineData(double.NaN, 700, 700)]
    [InlineData(-5, 700, 700)]
    public void LayoutFitsDimensions(double requested, double available, double result) =>
        Assert.Equal(result, NexusLayoutPolicy.FitDimension(requested, available));

    [Fact]
    public void Switch2SubscriptionsFollowTheOwnersRuntimeDevice()
    {
        var first = DS4Device.FindControllers().Single();
        var second = DS4Device.FindControllers().Single();
        var owner = new Switch2JoyConJoinedRuntimeOwner(first);
        var subscriptions = Switch2JoyConJoinedRuntimeParticipantSubscriptions.Instance;
        var reports = new List<DS4Device>();
        var attention = new List<string>();
        DS4Device.ReportHandler<EventArgs> report = (sender, _) => reports.Add(sender);
        EventHandler<Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs> attend = (_, e) => attention.Add(e.Reason);

        // Subscribing through the owner attaches to the owner's RuntimeDevice at that moment,
        // which is first. The attention handler is removed before the second raise, so it records
        // only the first reason.
        subscriptions.AddReport(owner, report);
        subscriptions.AddAttention(owner, attend);
        first.ReadInput();
        owner.RaiseLifecycleAttention("left Joy-Con removed");
        subscriptions.RemoveAttention(owner, attend);
        owner.RaiseLifecycleAttention("ignored");
        Assert.Equal(new[] { first }, reports);
        Assert.Equal(new[] { "left Joy-Con removed" }, attention);

        // Removal detaches from the current RuntimeDevice only.
        owner.RuntimeDevice = second;
        // After RuntimeDevice moves to second, removal detaches from second only. First keeps
        // reporting, and second was never subscribed. Adding and then removing on second leaves
        // nothing, so there are exactly two reports, both from first.
        subscriptions.RemoveReport(owner, report);
        first.ReadInput();
        second.ReadInput();
        subscriptions.AddReport(owner, report);
        subscriptions.RemoveReport(owner, report);
        second.ReadInput();
        Assert.Equal(new[] { first, first }, reports);
    }

    [Fact]
    public void PendingNintendoControlIsBoundOnlyWithTargetSessionAndBothGenerations()
    {
        // IsBound needs a non-null Target and Session and non-zero DeviceGeneration and
        // TransportGeneration. Clearing any one of the four unbinds the context.
        var bound = new ViiperPendingNintendoControlContext(new object(), new object(), 1, 2, 0, 0, 0);
        Assert.True(bound.IsBound);
        Assert.False((bound with { Target = null }).IsBound);
        Assert.False((bound with { Session = null }).IsBound);
        Assert.False((bound with { DeviceGeneration = 0 }).IsBound);
        Assert.False((bound with { TransportGeneration = 0 }).IsBound);
    }
}

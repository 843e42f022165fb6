/*
 * Attaches and detaches event handlers for a joined Joy-Con runtime owner through one shared,
 * stateless instance. Report handlers go on the owner's RuntimeDevice Report event, and attention
 * handlers go on the owner's own LifecycleAttention event.
 */
using System;

namespace DS4Windows.Switch2;

internal sealed class Switch2JoyConJoinedRuntimeParticipantSubscriptions :
    ISwitch2JoyConJoinedRuntimeParticipantSubscriptions
{
    internal static readonly Switch2JoyConJoinedRuntimeParticipantSubscriptions Instance = new();

    /// <summary>
    /// The private constructor leaves Instance as the only object of this class.
    /// </summary>
    private Switch2JoyConJoinedRuntimeParticipantSubscriptions()
    {
    }

    public void AddReport(
        Switch2JoyConJoinedRuntimeOwner owner,
        DS4Device.ReportHandler<EventArgs> handler)
    {
        owner.RuntimeDevice.Report += handler;
    }

    public void RemoveReport(
        Switch2JoyConJoinedRuntimeOwner owner,
        DS4Device.ReportHandler<EventArgs> handler)
    {
        // Unsubscribes from whatever RuntimeDevice the owner holds at this call, so it must match
        // the device used when adding.
        owner.RuntimeDevice.Report -= handler;
    }

    public void AddAttention(
        Switch2JoyConJoinedRuntimeOwner owner,
        EventHandler<Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs> handler)
    {
        owner.LifecycleAttention += handler;
    }

    public void RemoveAttention(
        Switch2JoyConJoinedRuntimeOwner owner,
        EventHandler<Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs> handler)
    {
        // Removing a handler that was never added leaves the event unchanged.
        owner.LifecycleAttention -= handler;
    }
}

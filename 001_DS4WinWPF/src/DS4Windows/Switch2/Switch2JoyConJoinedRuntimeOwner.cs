namespace DS4Windows.Switch2;

/// <summary>
/// Subscribes handlers to a joined Joy-Con pair's reports and lifecycle attention.
/// </summary>
internal interface ISwitch2JoyConJoinedRuntimeParticipantSubscriptions
{
    void AddReport(Switch2JoyConJoinedRuntimeOwner owner, DS4Device.ReportHandler<EventArgs> handler);
    void RemoveReport(Switch2JoyConJoinedRuntimeOwner owner, DS4Device.ReportHandler<EventArgs> handler);
    void AddAttention(Switch2JoyConJoinedRuntimeOwner owner, EventHandler<Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs> handler);
    void RemoveAttention(Switch2JoyConJoinedRuntimeOwner owner, EventHandler<Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs> handler);
}

/// <summary>
/// Raised when the joined pair's lifecycle needs attention, e.g. a participant left.
/// </summary>
internal sealed class Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs : EventArgs
{
    internal Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs(string reason) => Reason = reason;

    internal string Reason { get; }
}

/// <summary>
/// Owns the runtime device that stands for a joined Joy-Con pair. RuntimeDevice may be replaced.
/// </summary>
internal sealed class Switch2JoyConJoinedRuntimeOwner
{
    internal Switch2JoyConJoinedRuntimeOwner(DS4Device runtimeDevice) => RuntimeDevice = runtimeDevice;

    internal DS4Device RuntimeDevice { get; set; }

    internal event EventHandler<Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs> LifecycleAttention;

    internal void RaiseLifecycleAttention(string reason) =>
        LifecycleAttention?.Invoke(this, new Switch2JoyConJoinedRuntimeLifecycleAttentionEventArgs(reason));
}

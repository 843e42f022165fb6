namespace DS4Windows;

/// <summary>
/// Snapshot of a native output command's target together with the binding,
/// profile and pending-boundary revisions it was issued against.
/// </summary>
internal readonly record struct ViiperNativeCommandContext(object? Target, long BindingRevision, long ProfileRevision, long PendingBoundaryRevision);

/// <summary>
/// Pending control snapshot that also records session and device/transport generations.
/// </summary>
internal readonly record struct ViiperPendingNintendoControlContext(
    object Target,
    object Session,
    ulong DeviceGeneration,
    ulong TransportGeneration,
    long BindingRevision,
    long ProfileRevision,
    long PendingBoundaryRevision)
{
    /// <summary>
    /// A default instance has null references and zero generations, so it reports unbound; any zero
    /// generation also counts as unbound.
    /// </summary>
    internal bool IsBound =>
        Target is not null && Session is not null &&
        DeviceGeneration != 0 && TransportGeneration != 0;
}

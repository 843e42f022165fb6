namespace DS4Windows.Installation;

/// <summary>
/// Pending startup-setup ownership and deferred delivery state.
/// </summary>
internal readonly record struct StartupSetupState(
    bool Requested,
    string? DeferredReason,
    string? BootSessionId);

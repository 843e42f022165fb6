/*
 * Carries the data for resuming startup setup: identifiers, the target account's SID, name,
 * AppData paths and executable, an executable path with its SHA-256 text, a boot session id and
 * two flags; any string may be null.
 */
namespace DS4Windows.Installation;

/// <summary>
/// Canonical resume payload.
/// </summary>
internal sealed class StartupSetupResume
{
    public string? Id { get; set; }

    public string? SnapshotId { get; set; }

    public string? BundleId { get; set; }

    public string? Kind { get; set; }

    public string? TargetSid { get; set; }

    public string? TargetName { get; set; }

    public string? TargetLocalAppData { get; set; }

    public string? TargetRoamingAppData { get; set; }

    public string? TargetExecutable { get; set; }

    public string? Executable { get; set; }

    /// <summary>
    /// Plain text; this class does not compare it with Executable.
    /// </summary>
    public string? ExecutableSha256 { get; set; }

    public string? BootSessionId { get; set; }

    public bool Portable { get; set; }

    public bool StartupRequested { get; set; }
}

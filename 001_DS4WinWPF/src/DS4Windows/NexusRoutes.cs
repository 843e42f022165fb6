namespace DS4Windows;

/// <summary>
/// The app area a help topic belongs to and opens.
/// </summary>
internal enum NexusHelpRoute
{
    Setup,
    Diagnostics,
    Profiles,
    Audio,
    Triggers,
    AutoProfiles,
    OutputSlots,
    Health,
    Backups,
    Updates,
    Settings
}

/// <summary>
/// What the button of a recovery step does.
/// </summary>
internal enum NexusRecoveryAction
{
    Start,
    Bluetooth,
    Restart,
    Repair,
    Settings,
    Test
}

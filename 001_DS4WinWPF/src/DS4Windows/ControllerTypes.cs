namespace DS4Windows;

/// <summary>
/// Capabilities a controller identity lacks.
/// </summary>
[Flags]
internal enum VidPidFeatureSet
{
    Default = 0,
    NoOutputData = 1,
    NoGyroCalib = 2
}

/// <summary>
/// State of one runtime feedback lane, such as the speaker or audio haptics.
/// </summary>
internal enum ControllerRuntimeLaneState
{
    Off,
    Unavailable
}

internal readonly record struct DS4Color(byte Red, byte Green, byte Blue);

/// <summary>
/// A slot and the device it held when captured. IsCurrent asks whoever captured it whether the
/// slot still holds that device.
/// </summary>
internal sealed class ControllerProfileActionTarget
{
    private readonly Func<bool> isCurrent;

    internal ControllerProfileActionTarget(DS4Device source, int slot, Func<bool> isCurrent)
    {
        Source = source;
        Slot = slot;
        this.isCurrent = isCurrent;
    }

    internal DS4Device Source { get; }
    internal int Slot { get; }
    internal bool IsCurrent => isCurrent();
}

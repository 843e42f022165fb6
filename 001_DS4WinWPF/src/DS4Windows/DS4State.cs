namespace DS4Windows;

/// <summary>
/// Angular velocity in degrees per second.
/// </summary>
internal sealed class DS4Motion
{
    internal double angVelYaw, angVelPitch, angVelRoll;
}

/// <summary>
/// Status bytes a DualSense reports with its input; IsValid is false until one was read.
/// </summary>
internal struct DualSenseRawInputStatus
{
    internal bool IsValid { get; set; }
    internal bool IsEdgeLayout { get; set; }
    internal uint DeviceTimestamp { get; set; }
    internal byte LeftTriggerFeedback { get; set; }
    internal byte RightTriggerFeedback { get; set; }
    internal byte TriggerEffectModes { get; set; }
}

/// <summary>
/// One controller reading. Axes run 0–255 with 128 at rest.
/// </summary>
internal sealed class DS4State
{
    internal byte LX = 128, LY = 128, RX = 128, RY = 128, L2, R2;
    internal bool Cross, Circle, Square, Triangle, DpadUp, DpadDown, DpadLeft, DpadRight;
    internal bool L1, R1, L3, R3, Share, Options, PS, TouchButton;
    internal uint PacketCounter;
    /// <summary>
    /// Null when the controller reports no motion.
    /// </summary>
    internal DS4Motion Motion;
    internal DualSenseRawInputStatus DualSenseRawInputStatus;

    /// <summary>
    /// Copies every value; Motion is copied into a separate instance.
    /// </summary>
    internal void CopyTo(DS4State target)
    {
        target.LX = LX; target.LY = LY; target.RX = RX; target.RY = RY; target.L2 = L2; target.R2 = R2;
        target.Cross = Cross; target.Circle = Circle; target.Square = Square; target.Triangle = Triangle;
        target.DpadUp = DpadUp; target.DpadDown = DpadDown; target.DpadLeft = DpadLeft; target.DpadRight = DpadRight;
        target.L1 = L1; target.R1 = R1; target.L3 = L3; target.R3 = R3;
        target.Share = Share; target.Options = Options; target.PS = PS; target.TouchButton = TouchButton;
        target.PacketCounter = PacketCounter;
        target.Motion = Motion == null ? null : new DS4Motion { angVelYaw = Motion.angVelYaw, angVelPitch = Motion.angVelPitch, angVelRoll = Motion.angVelRoll };
        target.DualSenseRawInputStatus = DualSenseRawInputStatus;
    }
}

/// <summary>
/// A reading owned by its reader: State is filled by copying, so later readings do not change it.
/// </summary>
internal sealed class DS4StateOwnedSnapshot
{
    internal DS4State State { get; } = new();

    internal void CopyFrom(DS4State source) => source.CopyTo(State);
}

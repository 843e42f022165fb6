using System.Runtime.InteropServices;

namespace DS4Windows;

/// <summary>
/// What Windows reports for one game-controller device. ProblemCode 0 means no problem; Started is
/// null when Windows gave no start status.
/// </summary>
internal sealed record NexusWindowsDevice(bool Virtual, int ProblemCode, int Vendor, int Product, bool? Started);

/// <summary>
/// XINPUT_STATE as XInputGetState fills it: the packet number, then XINPUT_GAMEPAD.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct NexusXInputState
{
    internal uint PacketNumber;
    internal ushort Buttons;
    internal byte LeftTrigger;
    internal byte RightTrigger;
    internal short ThumbLX;
    internal short ThumbLY;
    internal short ThumbRX;
    internal short ThumbRY;
}

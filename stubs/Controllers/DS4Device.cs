// Stands in for the physical controllers and their HID discovery: one DualSense connected over USB,
// sticks at rest. Each reading advances the packet counter and raises Report; nothing physical happens.
namespace DS4Windows;

internal enum ConnectionType
{
    USB,
    Bluetooth
}

public class DS4Device
{
    internal delegate void ReportHandler<TEventArgs>(DS4Device sender, TEventArgs args);

    internal event ReportHandler<EventArgs> Report;

    private readonly DS4State rawState = new(), currentState = new();

    internal DS4Device(ConnectionType connectionType) => ConnectionType = connectionType;

    internal ConnectionType ConnectionType { get; }

    /// <summary>
    /// The controllers connected now: one DualSense on USB.
    /// </summary>
    internal static DS4Device[] FindControllers() =>
        [new InputDevices.DualSenseDevice(ConnectionType.USB, InputDevices.DualSenseDevice.DeviceSubType.DualSense)];

    internal DS4State GetRawCurrentStateRef() => rawState;

    internal DS4State getCurrentStateRef() => currentState;

    /// <summary>
    /// Reads one input report: the sticks stay at rest, the packet counter advances, the mapped state
    /// takes the raw reading and Report is raised.
    /// </summary>
    internal void ReadInput()
    {
        rawState.PacketCounter++;
        rawState.CopyTo(currentState);
        Report?.Invoke(this, EventArgs.Empty);
    }
}

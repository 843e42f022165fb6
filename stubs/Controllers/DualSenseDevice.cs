// Stands in for a physical DualSense or DualSense Edge (see DS4Device.cs).
namespace DS4Windows.InputDevices;

public class DualSenseDevice : DS4Device
{
    internal enum DeviceSubType
    {
        DualSense,
        DSEdge
    }

    internal DualSenseDevice(ConnectionType connectionType, DeviceSubType subType) : base(connectionType) => SubType = subType;

    internal DeviceSubType SubType { get; }
}

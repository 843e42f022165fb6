// Stand-in for the HidLibrary package's HidDevice: instead of opening the device and reading its
// HID capabilities and attributes, it takes them from the device list file's line for its path
// (see DeviceList.cs).
using System;

namespace HidLibrary
{
    public class HidDeviceCapabilities
    {
        public short Usage { get; internal set; }
    }

    public class HidDeviceAttributes
    {
        public int VendorId { get; internal set; }
        public int ProductId { get; internal set; }
    }

    public class HidDevice
    {
        public HidDevice(string devicePath, string description = null)
        {
            DevicePath = devicePath;
            Description = description;
            Capabilities = new HidDeviceCapabilities();
            Attributes = new HidDeviceAttributes();

            foreach (var entry in DeviceList.Read())
            {
                if (string.Equals(entry.Path, devicePath, StringComparison.OrdinalIgnoreCase))
                {
                    Capabilities.Usage = entry.Usage;
                    Attributes.VendorId = entry.VendorId;
                    Attributes.ProductId = entry.ProductId;
                    break;
                }
            }
        }

        public string DevicePath { get; }
        public string Description { get; }
        public HidDeviceCapabilities Capabilities { get; }
        public HidDeviceAttributes Attributes { get; }
    }
}

// Stand-in for the HidLibrary package's HidDevices: enumerates the HID interfaces listed in the
// device list file (see DeviceList.cs) instead of asking Windows SetupAPI.
using System;
using System.Collections.Generic;

namespace HidLibrary
{
    public class DeviceInfo
    {
        public string Path { get; set; }
        public string Description { get; set; }
    }

    public class HidDevices
    {
        /// <summary>GUID_DEVINTERFACE_HID, the HID interface class.</summary>
        public static Guid HidClassGuid { get; } = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");

        public static IEnumerable<DeviceInfo> EnumerateDevices()
        {
            var devices = new List<DeviceInfo>();
            foreach (var entry in DeviceList.Read())
            {
                devices.Add(new DeviceInfo { Path = entry.Path, Description = entry.Description });
            }
            return devices;
        }
    }
}

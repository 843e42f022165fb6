/*
 * Lists the HID devices on the system and returns a wrapper for each, filled with hardware IDs and
 * a display name. Each device's interface path is first turned into a device instance ID, which
 * PopulateFromDev needs to find the device through SetupAPI. The whole list is built before it is
 * returned.
 */
using System;
using System.Collections.Generic;
using HidLibrary;
using static HidLibrary.NativeMethods;
using DWORD = System.UInt32;

namespace HidNinja
{
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static class DeviceEnumeration
    {
        public static IEnumerable<HidDeviceWrapper> EnumerateDevices()
        {
            var deviceInfoSet = HidDevices.EnumerateDevices();
            var devicesList = new List<HidDeviceWrapper>();

            foreach (var deviceInfo in deviceInfoSet)
            {

                var dev = new HidDevice(deviceInfo.Path, deviceInfo.Description);
                var wrapper = new HidDeviceWrapper(dev);

                var instanceId = DevicePathToInstanceId(dev.DevicePath);
                wrapper.PopulateFromDev(instanceId);

                devicesList.Add(wrapper);
            }

            return devicesList;
        }

        /// <summary>
        /// Keeps what follows the last "?\", cuts from the last '{', and turns '#' into '\'. For
        /// example, "\\?\hid#vid_1234&amp;pid_5678#7&amp;1a&amp;0&amp;0000#{...}" becomes
        /// "hid\vid_1234&amp;pid_5678\7&amp;1a&amp;0&amp;0000".
        /// </summary>
        private static string DevicePathToInstanceId(string devicePath)
        {
            string deviceInstanceID = devicePath;
            deviceInstanceID = deviceInstanceID.Remove(0, deviceInstanceID.LastIndexOf("?\\") + 2);
            deviceInstanceID = deviceInstanceID.Remove(deviceInstanceID.LastIndexOf('{'));
            deviceInstanceID = deviceInstanceID.Replace('#', '\\');

            if (deviceInstanceID.EndsWith("\\"))
            {
                deviceInstanceID = deviceInstanceID.Remove(deviceInstanceID.Length - 1);
            }

            return deviceInstanceID;
        }
    }
}

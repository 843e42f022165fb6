using System;

namespace HidNinja
{
    internal static class Program
    {
        /// <summary>
        /// Prints each HID interface that is present: the name in use, its path and its hardware IDs.
        /// </summary>
        private static void Main()
        {
            foreach (var device in DeviceEnumeration.EnumerateDevices())
            {
                Console.WriteLine(device.UsedName);
                Console.WriteLine("  Path: " + device.HidDev.DevicePath);
                foreach (var hardwareId in device.HardwareIds)
                {
                    Console.WriteLine("  Hardware ID: " + hardwareId);
                }
            }
        }
    }
}

// Stand-in for the Windows device tree that HidLibrary and SetupAPI read: the HID interfaces that
// are present come from a plain text file named by the HIDNINJA_DEVICE_LIST environment variable.
// One line per interface, fields separated by '|':
//   path|instance ID|description|usage|vendor ID|product ID|hardware IDs
// usage, vendor ID and product ID are hexadecimal; hardware IDs are separated by ';'.
// Blank lines are skipped. Without the variable no device is present.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace HidLibrary
{
    internal class DeviceListEntry
    {
        public string Path;
        public string InstanceId;
        public string Description;
        public short Usage;
        public int VendorId;
        public int ProductId;
        public string[] HardwareIds;
    }

    internal static class DeviceList
    {
        public const string Variable = "HIDNINJA_DEVICE_LIST";

        public static List<DeviceListEntry> Read()
        {
            var entries = new List<DeviceListEntry>();
            var file = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(file))
            {
                return entries;
            }

            foreach (var line in File.ReadAllLines(file))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                var fields = line.Split('|');
                if (fields.Length != 7)
                {
                    throw new FormatException(Variable + ": expected 7 fields separated by '|' in line: " + line);
                }

                entries.Add(new DeviceListEntry
                {
                    Path = fields[0].Trim(),
                    InstanceId = fields[1].Trim(),
                    Description = fields[2].Trim(),
                    Usage = short.Parse(fields[3].Trim(), NumberStyles.HexNumber),
                    VendorId = int.Parse(fields[4].Trim(), NumberStyles.HexNumber),
                    ProductId = int.Parse(fields[5].Trim(), NumberStyles.HexNumber),
                    HardwareIds = fields[6].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries),
                });
            }

            return entries;
        }
    }
}

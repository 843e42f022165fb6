/*
 * Wraps a HidDevice and, given its device instance ID, fills in the device's hardware IDs and a
 * display name. PopulateFromDev opens a SetupAPI device info set filtered to that instance and
 * reads the hardware ID multi-string from the set's first entry. It then picks a name: the
 * description, or for joystick and game pad usages the registry OEM name when one exists. Until
 * PopulateFromDev runs, or if the info set cannot be opened, UsedName stays null and HardwareIds
 * stays empty.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using HidLibrary;
using static HidLibrary.NativeMethods;
using Microsoft.Win32;

namespace HidNinja
{
    public class HidDeviceWrapper
    {

        private HidDevice hidDev;
        public HidDevice HidDev => hidDev;

        private string usedName;
        public string UsedName => usedName;

        /// <summary>
        /// PopulateFromDev appends to this list without clearing it, so calling it twice adds every
        /// ID again.
        /// </summary>
        private List<string> hardwareIds = new List<string>();
        public List<string> HardwareIds => hardwareIds;

        public HidDeviceWrapper(HidDevice hidDevice)
        {
            this.hidDev = hidDevice;
        }

        public void PopulateFromDev(string deviceInstanceId)
        {
            Guid hidClassGuid = HidDevices.HidClassGuid;

            // The instance ID acts as the enumerator filter, and the result is checked against -1,
            // the invalid handle value, before any further use.
            var devInfoSet = SetupDiGetClassDevs(ref hidClassGuid, deviceInstanceId,
                0, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (devInfoSet.ToInt64() != -1)
            {
                var data = new SP_DEVINFO_DATA();
                data.cbSize = Marshal.SizeOf(data);

                // Index 0 selects the first device in the set, which the instance-ID filter
                // narrows to this device.
                SetupDiEnumDeviceInfo(devInfoSet, 0, ref data);

                var propertyRequiredBufferSize = 0;
                ulong propertyType = 0;

                // This first call passes no buffer and only learns the needed size in bytes. The
                // second call fills a buffer of exactly that size.
                SetupDiGetDeviceProperty(devInfoSet, ref data, ref DEVPKEY_Device_HardwareIds, ref propertyType, null, 0, ref propertyRequiredBufferSize, 0);

                if (propertyRequiredBufferSize > 0)
                {
                    byte[] propertyBuffer = new byte[propertyRequiredBufferSize];
                    SetupDiGetDeviceProperty(devInfoSet, ref data, ref DEVPKEY_Device_HardwareIds, ref propertyType,
                    propertyBuffer, propertyBuffer.Length, ref propertyRequiredBufferSize, 0);

                    // The property bytes are UTF-16, so Encoding.Unicode turns them back into text
                    // with its embedded nulls.
                    string hardwareIdList = Encoding.Unicode.GetString(propertyBuffer);
                    // Multi_Sz holds null-separated strings ending in a double null
                    string[] hwIds = hardwareIdList.Remove(hardwareIdList.IndexOf("\0\0")).Split(new char[] { '\0' });
                    this.hardwareIds.AddRange(hwIds);
                }

                // first figure out which specific text value to use
                usedName = hidDev.Description; // fallback
                var usage = hidDev.Capabilities.Usage;
                if (usage == 0x04 || usage == 0x05) // joystick or game pad
                {
                    usedName = GetOEMName() ?? hidDev.Description;
                }

                // Encoding to UTF-16 and decoding again swaps any lone surrogate characters for
                // the replacement character, so usedName holds well-formed text.
                var newNameBytes = Encoding.Unicode.GetBytes(usedName);
                usedName = Encoding.Unicode.GetString(newNameBytes);

                SetupDiDestroyDeviceInfoList(devInfoSet);
            }

        }

        private string GetOEMName()
        {
            // X4 gives four uppercase hex digits, so VendorId 0x45E becomes "VID_045E", matching
            // the OEM key names.
            string vidPid = string.Format("VID_{0:X4}&PID_{1:X4}", this.hidDev.Attributes.VendorId, this.hidDev.Attributes.ProductId);
            string keyPath = @"SYSTEM\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\" + vidPid;

            string oemName = null;
            // The key is read from HKEY_LOCAL_MACHINE. A missing key or a missing value gives null,
            // and the caller then falls back to Description.
            using (RegistryKey oemKey = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (oemKey != null)
                {
                    oemName = oemKey.GetValue("OEMName")?.ToString();
                }
            }
            return oemName;
        }
    }

}

/*
 * Turns Windows device-enumeration data and log messages into user-facing diagnostic text for
 * controllers. ParseIdentity pulls vendor and product numbers out of a hardware-ID string.
 * Describe picks one label and explanation pair for a device by testing conditions in a fixed
 * priority order. IsConnectionFailure picks out log messages that signal a failed connection, and
 * FailureGuidance chooses advice text for such a message. No state is shared between these
 * methods; each works only on its arguments.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace DS4Windows
{
    /// <summary>
    /// State is the short label shown for a finding; Detail is the longer explanation paired with
    /// it.
    /// </summary>
    internal sealed record NexusDiagnosticFinding(string State, string Detail);

    internal static class NexusDeviceDiagnostic
    {
        internal static (int Vendor, int Product) ParseIdentity(string? ids)
        {
            // An optional extra four hex digits come before the captured group, so both "VID_054C"
            // and an eight-digit form yield the last four digits. The lookahead rejects a longer
            // hex run. A null ids value is treated as empty.
            var vid = Regex.Match(ids ?? "", @"VID[_&](?:[0-9A-F]{4})?([0-9A-F]{4})(?=[^0-9A-F]|$)", RegexOptions.IgnoreCase);
            // Exactly four hex digits must follow, then a non-hex character or the end of the
            // string. For example, "VID_054C&PID_0268" gives product 0x0268.
            var pid = Regex.Match(ids ?? "", @"PID[_&]([0-9A-F]{4})(?=[^0-9A-F]|$)", RegexOptions.IgnoreCase);
            // When a pattern does not match, that part of the result is 0.
            return (vid.Success ? Convert.ToInt32(vid.Groups[1].Value, 16) : 0, pid.Success ? Convert.ToInt32(pid.Groups[1].Value, 16) : 0);
        }

        /// <summary>
        /// The first matching case wins: virtual, then problem code, then DS3 identity, then
        /// unrecognized, then disabled. A virtual device that also has a problem code is therefore
        /// reported only as virtual.
        /// </summary>
        internal static NexusDiagnosticFinding Describe(NexusWindowsDevice device, bool recognized, bool? enabled)
        {
            if (device.Virtual)
                return new("Virtual device", "Windows exposes this device through a virtual bus. It is not evidence that a physical controller connected successfully.");
            // Zero and negative codes skip this branch and are treated as "no problem".
            if (device.ProblemCode > 0)
            {
                return new(
                    $"Windows code {device.ProblemCode}",
                    device.ProblemCode switch
                    {
                        10 => "Windows could not start this device. Inspect its status and driver in Device Manager, then reconnect after resolving the reported problem.",
                        22 => "This device is disabled in Windows. Review it in Device Manager and enable it if intended.",
                        28 => "Windows reports that drivers are not installed. Use the controller manufacturer's driver guidance; DS3 requires its own setup path.",
                        43 => "The device reported a problem and Windows stopped it. Try a known data cable and direct port, then inspect Device Manager. This code alone does not identify the cause.",
                        _ => "Windows reports a device problem. Open Device Manager, locate this hardware ID and review its status before retrying Nexus."
                    });
            }
            // The DS3 identity is tested before the recognized flag, so a DS3 gets setup guidance
            // even when it is not a registered input.
            if (device.Vendor == 0x054C && device.Product == 0x0268)
                return new("DS3 setup check", "Windows sees the DS3 USB identity. Confirm it in DsHidMini ControlApp. DS4Windows mode requires DS4 support in Nexus; SXS requires DS3 support. The driver mode cannot be inferred from this USB entry. Pair Bluetooth through DsHidMini with BthPS3, not Windows Add Bluetooth device.");
            if (!recognized)
                return new("Input support unconfirmed", "Windows sees a game-controller device, but this identity is not a registered Nexus input. Generic XInput/DirectInput is not universal Nexus input support. Check whether the controller offers a supported PS4/Switch mode.");
            // Only an explicit false counts as disabled; null, meaning unknown, falls through to
            // the started-state finding.
            if (enabled == false)
                return new("Input family disabled", "This controller identity is registered, but its input family is disabled in Nexus. Open Settings → Device Options, enable the appropriate family and reconnect.");
            // The tri-state Started value maps to three labels; null means Windows gave no status.
            return new(device.Started == true ? "Windows started device" : device.Started == false ? "Windows device not started" : "Windows status unavailable", "The identity is registered for Nexus input. Windows presence does not prove that Nexus opened the correct report interface or received valid calibration. Check live input and recent connection events below.");
        }

        /// <summary>
        /// A message matches when it contains "failed to initialize", or "calibration" together
        /// with "invalid" or "unavailable", ignoring case. For example, "Calibration data
        /// unavailable" matches but "Calibration loaded" does not. Null or empty input gives false.
        /// </summary>
        internal static bool IsConnectionFailure(string message) =>
            !string.IsNullOrEmpty(message) &&
            (message.Contains("failed to initialize", StringComparison.OrdinalIgnoreCase) ||
             (message.Contains("calibration", StringComparison.OrdinalIgnoreCase) &&
              (message.Contains("invalid", StringComparison.OrdinalIgnoreCase) || message.Contains("unavailable", StringComparison.OrdinalIgnoreCase))));

        /// <summary>
        /// Only "calibration" is checked, so every other message gets the initialization advice.
        /// Unlike IsConnectionFailure, this method needs a non-null message.
        /// </summary>
        internal static string FailureGuidance(string message) => message.Contains("calibration", StringComparison.OrdinalIgnoreCase)
            ? "Nexus rejected missing or invalid calibration data. Charge the controller, try a known data cable and direct USB port, close competing remappers, then reconnect. This event does not establish a battery fault; a serial-number fallback is a separate warning."
            : "Initialization did not complete. Inspect the exact event, reconnect with a known data connection and run checks again. This historical event may have been followed by a successful connection.";
    }
}

/*
 * Wraps a ControllerProfileActionTarget captured from the hub for one slot and device. It exposes
 * that target's device and slot, and reports whether the target still refers to a live device.
 * Capture returns null when there is no hub, the slot is out of range, or the hub declines the
 * capture. The labels derive the setup button text from the device subtype and describe the target
 * for the UI.
 */
using DS4Windows;
using DS4Windows.InputDevices;

namespace DS4WinWPF.DS4Forms
{
    internal sealed class NexusFeedbackTarget
    {
        private readonly ControllerProfileActionTarget target;

        internal DS4Device Device => target.Source;
        internal int Slot => target.Slot;

        /// <summary>
        /// Combines the captured target's own check with the device's removal and disconnect flags.
        /// </summary>
        internal bool IsCurrent =>
            target.IsCurrent &&
            Device is not null &&
            !Device.IsRemoved &&
            !Device.IsDisconnecting;

        /// <summary>
        /// Matches the Edge subtype first, then any other DualSense device, and uses the generic
        /// label for everything else.
        /// </summary>
        internal string SetupLabel =>
            Device is DualSenseDevice
            {
                SubType: DualSenseDevice.DeviceSubType.DSEdge
            }
                ? "DualSense Edge Setup"
                : Device is DualSenseDevice
                    ? "DualSense Setup"
                    : "Controller Setup";

        /// <summary>
        /// The slot is shown 1-based, and a stale target shows reconnect guidance instead of device
        /// details.
        /// </summary>
        internal string Label =>
            IsCurrent
                ? $"Target: {Device.DisplayName} · {Device.ConnectionType} · controller {Slot + 1} · {Device.MacAddress}"
                : "No connected target. Select a controller again after reconnecting.";

        private NexusFeedbackTarget(ControllerProfileActionTarget target)
        {
            this.target = target;
        }

        internal static NexusFeedbackTarget Capture(int slot, DS4Device expected = null)
        {
            var service = App.rootHub;
            // The unsigned cast also rejects negative slots: -1 becomes 4294967295, which is never
            // below the array length.
            if (service is null || (uint)slot >= (uint)service.DS4Controllers.Length)
            {
                return null;
            }

            // Callers can pin a specific device; otherwise the slot's current occupant is used,
            // and the hub decides whether the capture succeeds.
            var device = expected ?? service.DS4Controllers[slot];
            return service.TryCaptureProfileActionTarget(slot, device, out var target)
                ? new NexusFeedbackTarget(target)
                : null;
        }
    }
}

/*
 * Picks the one next troubleshooting step to show from a set of health-check flags. Next tests the
 * flags in a fixed order (service running, controller detected, physical input alive, then the
 * virtual-output checks) and returns the first failing step as a title, detail text, button label
 * and action. Each later check assumes the earlier ones passed, so reordering the checks changes
 * which advice appears.
 */
using System;

namespace DS4Windows;

internal sealed record NexusRecoveryStep(string Title, string Detail, string Button, NexusRecoveryAction Action);

internal static class NexusRecoveryPlan
{
    /// <summary>
    /// Keeps no state. For example, running and detected true with inputAlive false returns the
    /// restart step whatever the virtual-output flags say.
    /// </summary>
    internal static NexusRecoveryStep Next(
        bool running,
        bool detected,
        bool inputAlive,
        bool virtualRequired,
        bool backendReady,
        bool conflict,
        bool outputReady,
        bool shared)
    {
        if (!running)
        {
            return new("Start listening for controllers",
                "Start the Nexus service, then run checks again. Connect your controller with a data cable or pair it in Windows.",
                "Start service",
                NexusRecoveryAction.Start);
        }

        if (!detected)
        {
            return new("Connect a controller",
                "Try a data-capable USB cable first. For supported Bluetooth controllers, pair in Windows, then select the controller in Nexus. DS3 is an exception: configure DsHidMini/BthPS3 and pair over USB through the driver. If it is still missing, check enabled controller types in Settings.",
                "Open Bluetooth settings",
                NexusRecoveryAction.Bluetooth);
        }

        if (!inputAlive)
        {
            return new("Restore physical input",
                "Reconnect the controller or try another data cable. Restarting the service will temporarily disconnect virtual controllers from games.",
                "Restart service",
                NexusRecoveryAction.Restart);
        }

        // A conflict gets the repair step even when the backend is ready. The title and detail
        // follow conflict even if the backend is also not ready.
        if (virtualRequired && (!backendReady || conflict))
        {
            return new(conflict ? "Resolve the VIIPER conflict" : "Repair virtual output",
                conflict
                    ? "Another VIIPER copy was detected. Close that copy yourself, or use the verified repair flow and review its administrator prompt. Run checks again afterwards."
                    : "The requested output needs VIIPER. Run the bundled repair flow and complete any requested Windows restart before checking again.",
                "Install / Repair",
                NexusRecoveryAction.Repair);
        }

        // Reached only when the backend is ready and no conflict was found.
        if (virtualRequired && !outputReady)
        {
            return new("Reconnect virtual output",
                "VIIPER is available, but the profile's requested output is not connected. Restart the controller service, then check again. Games may need to detect the controller again.",
                "Restart service",
                NexusRecoveryAction.Restart);
        }

        // A shared controller is flagged only when virtual output is requested and ready; without
        // virtualRequired, shared is ignored.
        if (virtualRequired && shared)
        {
            return new("Check for double input",
                "The physical controller is shared. This is not proof of a conflict. If the game responds twice, configure HidHide in Settings and choose whether Nexus or Steam Input should map that game.",
                "Open Settings",
                NexusRecoveryAction.Settings);
        }

        // This is the fallback once every check passes. The text depends on virtualRequired, but
        // the action is always Test.
        return new("Check input in your game",
            virtualRequired
                ? "The input and requested output checks pass. Open the XInput checker for Xbox 360 output, then confirm buttons and feedback inside your game."
                : "This profile does not request a virtual controller. Test its keyboard, mouse or native-controller behavior in your game; it need not appear in XInput.",
            "Open XInput checker", NexusRecoveryAction.Test);
    }
}

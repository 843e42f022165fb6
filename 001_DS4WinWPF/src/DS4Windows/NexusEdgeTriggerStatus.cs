/*
 * Formats the status word reported by a DualSense Edge into a two-line text about its onboard
 * profile and trigger levels, returning empty for other controllers.
 */
namespace DS4Windows
{
    internal static class NexusEdgeTriggerStatus
    {
        internal static string Describe(bool valid, bool edge, uint state)
        {
            if (!edge) return string.Empty;
            if (!valid) return "Edge onboard status: input unavailable";
            // Bits 4–6 hold the slot. For example, state 0x00005020 gives slot 2 ("Fn + Square")
            // with left and right levels both 1.
            int slot = (int)(state >> 4) & 7;
            string profile = slot switch
            {
                1 => "Default (Fn + Triangle)",
                2 => "Fn + Square",
                3 => "Fn + Cross",
                4 => "Fn + Circle",
                _ => $"Unknown ({slot})"
            };
            int left = (int)(state >> 12) & 3;
            int right = (int)(state >> 14) & 3;
            // Bit 7 set means onboard profile switching is disabled.
            return $"Edge onboard profile: {profile}; switching {((state & 0x80u) != 0u ? "disabled" : "enabled")}\nEdge reported trigger levels L/R: {left}/{right}; raw status: {state:X8}. Levels are diagnostic codes, not a physical stop-position confirmation.";
        }
    }
}

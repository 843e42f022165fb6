/*
 * Small DualSense feedback rules: a one-time migration of haptic and trigger defaults, when game
 * rumble drives trigger vibration, when native haptics are required, USB audio endpoint matching,
 * and clearing bits in an output report.
 */
using System;

namespace DS4Windows
{
    internal static class NexusFeedbackPolicy
    {
        /// <summary>
        /// NexusDefaultsVersion 1 marks the migration as done, so it runs once per profile. The
        /// method returns true only when it changed settings.
        /// </summary>
        internal static bool ApplyDefaults(bool dualSense, AudioHapticsProfileSettings audio, TriggerLabProfileSettings triggers)
        {
            if (!dualSense || audio == null || triggers == null || audio.NexusDefaultsVersion >= 1) return false;
            // Preserve deliberate imported values; only the built-in starter configuration receives the natural default.
            if (audio.IsDefaultConfiguration()) audio.GainPercent = 50;
            audio.Enabled = true;
            triggers.Enabled = true;
            triggers.GameRumbleFallback = true;
            audio.NexusDefaultsVersion = 1;
            return true;
        }

        internal static bool GameRumble(TriggerLabProfileSettings settings, bool left, bool nativeTriggers)
        {
            if (settings?.Enabled != true) return false;
            // An explicit per-side vibration flag wins; otherwise the fallback applies only
            // without native triggers and with no active effect on that side.
            if (left ? settings.LeftGameRumbleVibration : settings.RightGameRumbleVibration) return true;
            return settings.GameRumbleFallback && !nativeTriggers && !(left ? settings.LeftActive : settings.RightActive);
        }

        internal static bool RequiresNativeGameHaptics(bool virtualRequired, bool sonyOutput, bool backendSupportsNative)
        {
            return virtualRequired && sonyOutput && backendSupportsNative;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, an empty controller GUID matches only when
        /// selected is true; otherwise the GUIDs must be equal.
        /// </summary>
        internal static bool MatchesUsbEndpoint(Guid controller, Guid endpoint, bool selected) =>
            controller != Guid.Empty && controller == endpoint ||
            (controller == Guid.Empty && selected);

        internal static void SelectUsbPcm(byte[] report, int offset)
        {
            // Index offset+38 is written, so 39 bytes from offset must exist.
            if (report == null || offset < 0 || report.Length < offset + 39)
                throw new ArgumentException("A complete DualSense output state is required.");
            report[offset] = (byte)(report[offset] & ~0x03); // bits 0 and 1
            report[offset + 38] = (byte)(report[offset + 38] & ~0x04); // mute bit 2
        }
    }
}

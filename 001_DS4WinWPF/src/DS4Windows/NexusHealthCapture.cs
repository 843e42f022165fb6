/*
 * Accumulates controller reports for a health check: stick offsets from center, per-axis ranges,
 * the buttons seen and the report timing. Callers feed each report through Add, which skips a
 * repeated packet number, and the properties and summary text read the running totals.
 */
namespace DS4Windows;

internal sealed class NexusHealthCapture
{
    internal static readonly string[] ButtonNames =
    {
        "South / Cross / A", "East / Circle / B", "West / Square / X", "North / Triangle / Y",
        "D-pad up", "D-pad down", "D-pad left", "D-pad right", "L1 / LB", "R1 / RB",
        "L3", "R3", "Share / Back", "Options / Start", "PS / Home", "Touchpad click"
    };
    /// <summary>
    /// Each minimum starts at 255 so the first sample sets it; the indexes follow lx, ly, rx, ry,
    /// l2, r2 as Add builds them.
    /// </summary>
    internal byte[] Minimum { get; } = [byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue];
    internal byte[] Maximum { get; } = new byte[6];
    internal int Samples { get; private set; }
    internal double LeftPeak { get; private set; }
    internal double RightPeak { get; private set; }
    internal double LeftMean => Samples == 0 ? 0 : leftSum / Samples;
    internal double RightMean => Samples == 0 ? 0 : rightSum / Samples;
    internal double MeanInterval => timingCount == 0 ? double.NaN : timingSum / timingCount;
    internal double PeakInterval { get; private set; }
    internal uint ButtonsSeen { get; private set; }
    private uint? lastPacket;
    private double leftSum, rightSum, timingSum;
    private int timingCount;

    /// <summary>
    /// Distance from the center as a percent of half the range, capped at 100; (255,127) gives
    /// about 100, and (0,0) would be about 141 but is clamped.
    /// </summary>
    internal static double Offset(byte x, byte y)
    {
        var dx = (x - 127.5) / 127.5;
        var dy = (y - 127.5) / 127.5;
        return Math.Min(100, Math.Sqrt(dx * dx + dy * dy) * 100);
    }

    internal bool Add(uint packet, byte lx, byte ly, byte rx, byte ry, byte l2, byte r2, uint buttons, double interval)
    {
        // Only the last packet number is remembered, so consecutive duplicates are dropped and
        // return false, but a repeat that comes later is counted.
        if (lastPacket == packet) return false;
        lastPacket = packet;
        Samples++;
        var left = Offset(lx, ly);
        var right = Offset(rx, ry);
        leftSum += left;
        rightSum += right;
        LeftPeak = Math.Max(LeftPeak, left);
        RightPeak = Math.Max(RightPeak, right);
        var analog = new[] { lx, ly, rx, ry, l2, r2 };
        for (var index = 0; index < analog.Length; index++)
        {
            Minimum[index] = Math.Min(Minimum[index], analog[index]);
            Maximum[index] = Math.Max(Maximum[index], analog[index]);
        }
        ButtonsSeen |= buttons;
        // Non-finite or non-positive intervals are left out, so MeanInterval stays NaN until a
        // valid one arrives.
        if (double.IsFinite(interval) && interval > 0)
        {
            timingSum += interval;
            timingCount++;
            PeakInterval = Math.Max(PeakInterval, interval);
        }
        return true;
    }

    /// <summary>
    /// At least 40 samples are needed, and a peak above 25 percent means a stick moved during the
    /// idle test.
    /// </summary>
    internal string IdleSummary => Samples < 40
        ? "Not enough fresh samples. Keep the controller connected and try again."
        : LeftPeak > 25 || RightPeak > 25
            ? "Large movement observed. Repeat with both sticks released before interpreting resting offset."
            : "Resting offset measured. Compare with your game's dead zone; this is not an automatic hardware fault diagnosis.";

    /// <summary>
    /// Bit i of ButtonsSeen maps to ButtonNames[i]; bits above 15 are never shown.
    /// </summary>
    internal IEnumerable<string> ButtonLines => ButtonNames.Select((name, index) =>
        ((ButtonsSeen & (1u << index)) != 0 ? "✓  " : "○  ") + name);
}

using System.Xml.Linq;

namespace DS4Windows;

/// <summary>
/// A resting capture for guided setup: stick offsets and gyro motion while the controller lies
/// still, and the radial deadzones suggested from them. Deadzones are raw units on a 127-count half
/// axis.
/// </summary>
internal sealed class NexusSetupMeasurement
{
    private uint? lastPacket;

    internal int Samples { get; private set; }
    /// <summary>
    /// Largest resting offset seen, in percent as NexusHealthCapture.Offset.
    /// </summary>
    internal double LeftPeak { get; private set; }
    internal double RightPeak { get; private set; }
    /// <summary>
    /// Largest angular velocity seen on any axis, in °/s. NaN readings (no motion data) are skipped.
    /// </summary>
    internal double GyroPeak { get; private set; }

    /// <summary>
    /// Like NexusHealthCapture's idle summary: at least 40 fresh samples and no peak above 25%.
    /// </summary>
    internal bool Ready => Samples >= 40 && LeftPeak <= 25 && RightPeak <= 25;

    internal int LeftSuggested => Suggest(LeftPeak);
    internal int RightSuggested => Suggest(RightPeak);

    /// <summary>
    /// A packet number repeated back to back is ignored and returns false.
    /// </summary>
    internal bool Add(uint packet, byte lx, byte ly, byte rx, byte ry, double yaw, double pitch, double roll)
    {
        if (lastPacket == packet) return false;
        lastPacket = packet;
        Samples++;
        LeftPeak = Math.Max(LeftPeak, NexusHealthCapture.Offset(lx, ly));
        RightPeak = Math.Max(RightPeak, NexusHealthCapture.Offset(rx, ry));
        foreach (var rate in new[] { yaw, pitch, roll })
            if (!double.IsNaN(rate)) GyroPeak = Math.Max(GyroPeak, Math.Abs(rate));
        return true;
    }

    /// <summary>
    /// The peak plus a 1.5% margin, converted to raw units and rounded up: a 4% peak gives 7.
    /// </summary>
    private static int Suggest(double peak) => (int)Math.Ceiling((peak + 1.5) / 100 * 127);

    /// <summary>
    /// The stick offset in percent after a radial deadzone: 0 inside it, rising to 100 at the edge.
    /// </summary>
    internal static double Preview(byte x, byte y, int deadzone)
    {
        var offset = NexusHealthCapture.Offset(x, y);
        var zone = deadzone / 127.0 * 100;
        return offset <= zone ? 0 : Math.Min(100, (offset - zone) / (100 - zone) * 100);
    }

    /// <summary>
    /// Returns a copy of the profile with radial deadzones for both sticks; the source is left
    /// untouched.
    /// </summary>
    internal static XDocument Apply(XDocument source, int left, int right)
    {
        if (source?.Root?.Name != "DS4Windows") throw new InvalidDataException("The base profile is not a DS4Windows profile.");
        var document = new XDocument(source);
        var root = document.Root!;
        root.SetElementValue("LSDeadZone", left);
        root.SetElementValue("RSDeadZone", right);
        root.SetElementValue("LSDeadZoneType", "Radial");
        root.SetElementValue("RSDeadZoneType", "Radial");
        return document;
    }
}

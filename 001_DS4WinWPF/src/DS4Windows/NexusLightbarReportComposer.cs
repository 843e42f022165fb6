/*
 * Writes lightbar colour and player-LED values into a Sony state payload at an offset, and rejects
 * payloads with fewer than 47 bytes from there.
 */
namespace DS4Windows;

internal static class NexusLightbarReportComposer
{
    internal static void ApplyOwned(Span<byte> report, int offset, byte red, byte green, byte blue, byte playerLeds)
    {
        if (offset < 0 || report.Length - offset < 47) throw new ArgumentException("A complete Sony state payload is required.");
        // Clears bits 2 to 4, then sets bits 2 and 4 (0x14), leaving bit 3 clear and the other
        // bits untouched.
        report[offset + 1] = (byte)((report[offset + 1] & ~((1 << 2) | (1 << 3) | (1 << 4))) | (1 << 2) | (1 << 4));
        report[offset + 38] |= 2;
        report[offset + 41] = 2;
        report[offset + 42] = 2;
        report[offset + 43] = playerLeds;
        report[offset + 44] = red;
        report[offset + 45] = green;
        report[offset + 46] = blue;
    }
}

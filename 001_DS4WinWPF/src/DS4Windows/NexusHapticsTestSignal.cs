/*
 * Fills interleaved signed stereo bytes with a 90 Hz sine at 35% amplitude with 50 ms fades: left
 * only in the first second, right only in the second, both in the third, then silence.
 */
namespace DS4Windows;

internal static class NexusHapticsTestSignal
{
    internal static void Fill(Span<byte> stereo, double elapsedMilliseconds, int sampleRate)
    {
        for (var index = 0; index < stereo.Length / 2; index++)
        {
            var seconds = elapsedMilliseconds / 1000.0 + index / (double)sampleRate;
            var envelope = (float)(Math.Clamp(Math.Min(1.0, Math.Min(seconds * 20, (3.0 - seconds) * 20)), 0.0, 1.0) * .35);
            var sample = (sbyte)Math.Round(Math.Sin(seconds * Math.PI * 2 * 90) * 127 * envelope);
            stereo[2 * index] = seconds < 1 || seconds >= 2 ? (byte)sample : (byte)0;
            stereo[2 * index + 1] = seconds >= 1 ? (byte)sample : (byte)0;
        }
    }
}

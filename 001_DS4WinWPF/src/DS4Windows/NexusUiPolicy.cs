using System.Diagnostics;

namespace DS4Windows;

internal static class NexusSettingsSearch
{
    /// <summary>
    /// 0 when a word of the query is in none of title, path and detail. Otherwise each word adds
    /// 100 when found in the title, else 10 in the path, else 1 in the detail, so title matches
    /// rank first. Words match case-insensitively anywhere; a blank query lists everything with 1.
    /// </summary>
    internal static int Score(string title, string path, string detail, string query)
    {
        var words = (query ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return 1;
        int score = 0;
        foreach (var word in words)
        {
            int found = (title ?? "").Contains(word, StringComparison.OrdinalIgnoreCase) ? 100
                : (path ?? "").Contains(word, StringComparison.OrdinalIgnoreCase) ? 10
                : (detail ?? "").Contains(word, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            if (found == 0) return 0;
            score += found;
        }
        return score;
    }
}

/// <summary>
/// Wheel scrolling rules for NexusSmoothScroll, kept free of WPF types, so they work on plain
/// doubles.
/// </summary>
internal static class NexusScrollMotion
{
    /// <summary>WPF scrolls 16 pixels per line and reports 120 per wheel notch.</summary>
    private const double LinePixels = 16, Notch = 120;
    internal const double DurationMilliseconds = 150;

    /// <summary>
    /// The offset a wheel turn heads for: each notch moves by the wheel's lines (a negative line
    /// count scrolls a page), a positive delta moving up. It builds on from, the target of a motion
    /// already running, when it continues that motion's direction, and on offset otherwise. The
    /// result is clamped to 0..scrollable.
    /// </summary>
    internal static double Target(double offset, double from, int delta, int wheelLines, double viewport, double scrollable)
    {
        var step = wheelLines < 0 ? viewport : wheelLines * LinePixels;
        var move = -delta / Notch * step;
        var start = Math.Sign(from - offset) == Math.Sign(move) ? from : offset;
        return Math.Clamp(start + move, 0, Math.Max(0, scrollable));
    }

    /// <summary>
    /// Eases out from start to target, reaching it at 150 ms and staying there.
    /// </summary>
    internal static double Position(double start, double target, double elapsedMilliseconds)
    {
        var t = Math.Clamp(elapsedMilliseconds / DurationMilliseconds, 0, 1);
        return t >= 1 ? target : start + (target - start) * (1 - Math.Pow(1 - t, 3));
    }
}

internal static class Util
{
    /// <summary>
    /// Opens a file, folder or web address with the program the shell associates with it.
    /// </summary>
    internal static void StartProcessHelper(string path)
    {
        using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}

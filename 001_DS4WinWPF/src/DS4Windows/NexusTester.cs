/*
 * Turns controller input into a short change log and reads XInput controller state.
 * NexusInputTimeline remembers the last up or down state for each lane and control pair. It logs a
 * line only when that state changes and keeps the newest 100 lines. NexusXInput wraps
 * XInputGetState and converts a button bitmask into readable names.
 */
using System.Net.WebSockets;
using System.Runtime.InteropServices;

namespace DS4Windows;

internal sealed class NexusInputTimeline
{
    readonly Dictionary<string, bool> previous = new();
    readonly Queue<string> lines = new();

    internal IReadOnlyList<string> Lines => lines.ToArray();

    internal bool Add(string lane, string control, bool down, long milliseconds)
    {
        string name = lane + " / " + control;
        // The first time a control is seen, its state is stored and only a press is logged. A
        // first release, or any repeat of the stored state, returns false and adds no line.
        if (!previous.TryGetValue(name, out bool old)) { previous[name] = down; if (!down) return false; }
        else if (old == down) return false;
        previous[name] = down;
        lines.Enqueue($"{milliseconds,7} ms · {name} {(down ? "↓" : "↑")}");
        while (lines.Count > 100) lines.Dequeue();
        return true;
    }
}

internal static class NexusXInput
{
    internal const uint Success = 0, NotConnected = 1167;

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    internal static extern uint GetState(uint index, out NexusXInputState state);

    internal static string Buttons(ushort bits)
    {
        // The array index matches the bit position, so bits 0x1001 give "D-pad ↑ · A". The empty
        // entries make bits 10 and 11 produce no name.
        string[] names = ["D-pad ↑", "D-pad ↓", "D-pad ←", "D-pad →", "Start", "Back", "L3", "R3", "LB", "RB", "", "", "A", "B", "X", "Y"];
        var items = new List<string>();
        for (int i = 0; i < names.Length; i++) if ((bits & (1 << i)) != 0 && names[i].Length != 0) items.Add(names[i]);
        return items.Count == 0 ? "None" : string.Join(" · ", items);
    }
}

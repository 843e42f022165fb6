/*
 * Keeps the compact-layout choice as a JSON boolean in the app data folder and copies it into two
 * application-wide resources that card styles can look up. Load and Set both end by calling Apply,
 * so Application.Current must already exist.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using DS4Windows;

namespace DS4WinWPF.DS4Forms;

internal static class NexusInterfacePreferences
{
    internal static bool Compact { get; private set; }

    internal static void Load()
    {
        try
        {
            // A missing, unreadable or malformed file lands in the catch and leaves the roomier
            // layout in effect.
            Compact = JsonSerializer.Deserialize<bool>(File.ReadAllText(Path.Combine(Global.appdatapath, "nexus-interface.json")));
        }
        catch
        {
            Compact = false;
        }
        Apply();
    }

    internal static void Set(bool compact)
    {
        var path = Path.Combine(Global.appdatapath, "nexus-interface.json");
        // The value goes to a temporary file first and is then moved over the real one with
        // overwrite on.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(compact));
        File.Move(path + ".tmp", path, true);
        Compact = compact;
        Apply();
    }

    private static void Apply()
    {
        // Compact gives 12 padding and 8 bottom margin; otherwise 18 and 14.
        Application.Current.Resources["NexusCardPadding"] = new Thickness(Compact ? 12 : 18);
        Application.Current.Resources["NexusCardMargin"] = new Thickness(0, 0, 0, Compact ? 8 : 14);
    }
}

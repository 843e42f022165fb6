/*
 * Holds fixed identity constants for the application, two feature switches hard-wired to false,
 * and the per-user configuration folder path under roaming application data, which is recomputed
 * on each read and never created here.
 */
namespace DS4Windows;

internal static class NexusIdentity
{
    internal const string Name = "DS4Windows Nexus";
    internal const string Version = "1.0.2";
    internal const string DisplayVersion = $"{Name} v1";
    internal const string Website = "https://nexus-controller.example";
    internal const string Developer = "TelsaLix";
    internal const string DeveloperUrl = "https://github.com/telsalix";
    internal const string Project = "ds4windowsnexus";
    internal static bool ApplicationUpdatesEnabled => false;
    internal static bool StartupRegistrationEnabled => false;
    internal static string ConfigDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DS4WindowsNexus");
}

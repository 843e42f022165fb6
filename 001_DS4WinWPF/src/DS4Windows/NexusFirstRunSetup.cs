/*
 * Creates the data folder with Profiles and Logs subfolders, then saves settings and builds a
 * default profile through caller callbacks, turning a false result into an IOException.
 */
using System;
using System.IO;

namespace DS4Windows
{
    internal static class NexusFirstRunSetup
    {
        internal static void PrepareDirectory(string directory)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(directory);
            Directory.CreateDirectory(directory);
            Directory.CreateDirectory(Path.Combine(directory, "Profiles"));
            Directory.CreateDirectory(Path.Combine(directory, "Logs"));
        }

        internal static void Initialize(string directory, Func<bool> saveSettings, Func<bool> createDefaultProfile)
        {
            PrepareDirectory(directory);
            if (!saveSettings())
                throw new IOException("Nexus could not save its settings in " + directory + ". See the diagnostic log for the underlying save error.");
            if (!File.Exists(Path.Combine(directory, "Profiles", "Default.xml")) && !createDefaultProfile())
                throw new IOException("Nexus could not create the default controller profile in " + directory + ".");
        }
    }
}

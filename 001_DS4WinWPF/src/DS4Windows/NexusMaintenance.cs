using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DS4Windows;

/// <summary>
/// Backups of the settings folder and the recovery queued for the next launch. The maintenance
/// window only queues: nexus-pending-restore.txt holds the zip to restore, nexus-pending-reset.xml
/// the reset (&lt;Reset scope="appearance|profile|all" profile="Name.xml" /&gt;). ApplyPending runs
/// them at startup, before settings load.
/// </summary>
internal static class NexusMaintenance
{
    private const string PendingRestore = "nexus-pending-restore.txt", PendingReset = "nexus-pending-reset.xml";

    /// <summary>
    /// Zips the settings folder into Backups/Nexus-backup-&lt;time&gt;.zip, leaving out Backups,
    /// Logs and the queue files, and returns the zip's path.
    /// </summary>
    internal static string Backup(string root)
    {
        var folder = Path.Combine(root, "Backups");
        Directory.CreateDirectory(folder);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var zip = Path.Combine(folder, $"Nexus-backup-{stamp}.zip");
        for (int i = 2; File.Exists(zip); i++) zip = Path.Combine(folder, $"Nexus-backup-{stamp}-{i}.zip");
        WriteAtomic(zip, temp =>
        {
            using var archive = ZipFile.Open(temp, ZipArchiveMode.Create);
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(root, file);
                var top = relative.Split(Path.DirectorySeparatorChar)[0];
                if (top.Equals("Backups", StringComparison.OrdinalIgnoreCase) || top.Equals("Logs", StringComparison.OrdinalIgnoreCase)
                    || relative == PendingRestore || relative == PendingReset) continue;
                archive.CreateEntryFromFile(file, relative.Replace(Path.DirectorySeparatorChar, '/'));
            }
        });
        return zip;
    }

    /// <summary>
    /// Takes a backup, then queues the zip for the next launch.
    /// </summary>
    internal static void Restore(string root, string zip)
    {
        zip = Path.GetFullPath(zip);
        // Opening it now refuses a file that is not a zip before anything is queued.
        ZipFile.OpenRead(zip).Dispose();
        Backup(root);
        WriteAtomic(Path.Combine(root, PendingRestore), path => File.WriteAllText(path, zip));
    }

    /// <summary>
    /// Takes a backup, then queues a reset of appearance, one profile (a file name in Profiles) or
    /// all settings and profiles.
    /// </summary>
    internal static void QueueReset(string root, string scope, string profile)
    {
        if (scope is not ("appearance" or "profile" or "all")) throw new ArgumentException("Unknown reset scope: " + scope, nameof(scope));
        if (scope == "profile") ProfileFile(root, profile);
        Backup(root);
        var reset = new XElement("Reset", new XAttribute("scope", scope));
        if (scope == "profile") reset.Add(new XAttribute("profile", profile));
        SaveAtomic(new XDocument(reset), Path.Combine(root, PendingReset));
    }

    /// <summary>
    /// The next-launch step. With anything queued it takes a backup, restores the queued zip over
    /// the settings folder (files absent from the zip are kept), then applies the queued reset.
    /// The queue files are removed even when a step fails, so a bad queue does not repeat at every
    /// launch; the failure is thrown.
    /// </summary>
    internal static void ApplyPending(string root)
    {
        string restore = Path.Combine(root, PendingRestore), reset = Path.Combine(root, PendingReset);
        if (!File.Exists(restore) && !File.Exists(reset)) return;
        try
        {
            Backup(root);
            if (File.Exists(restore)) Extract(root, File.ReadAllText(restore).Trim());
            if (File.Exists(reset))
            {
                var queued = NexusGameProfileStore.ReadXml(reset).Root!;
                Reset(root, (string)queued.Attribute("scope"), (string)queued.Attribute("profile"));
            }
        }
        finally
        {
            File.Delete(restore);
            File.Delete(reset);
        }
    }

    /// <summary>
    /// Hides MAC addresses, serial numbers and the user's home folder in a report meant for sharing.
    /// </summary>
    internal static string Redact(string text)
    {
        text ??= "";
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (home.Length > 1) text = text.Replace(home.TrimEnd('\\', '/'), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        text = Regex.Replace(text, @"\b[0-9A-Fa-f]{2}([:-])(?:[0-9A-Fa-f]{2}\1){4}[0-9A-Fa-f]{2}\b|(?<![0-9A-Za-z])[0-9A-Fa-f]{12}(?![0-9A-Za-z])", "[MAC redacted]");
        return Regex.Replace(text, @"(?i)\b(serial(?:[ _-]?(?:number|no\.?|#))?\s*[:=#]?\s*)[A-Za-z0-9][A-Za-z0-9-]{3,}", "$1[serial redacted]");
    }

    /// <summary>
    /// Writes to a temp file beside path, then moves it over path, so readers see the old or the
    /// new file whole.
    /// </summary>
    internal static void SaveAtomic(XDocument document, string path) => WriteAtomic(path, document.Save);

    internal static void WriteAtomic(string path, Action<string> write)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            write(temp);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Writes every file of the zip over the settings folder. Every entry is checked before any is
    /// written: one that would land outside the folder refuses the whole restore.
    /// </summary>
    private static void Extract(string root, string zip)
    {
        var full = Path.GetFullPath(root);
        using var archive = ZipFile.OpenRead(zip);
        var files = new List<(ZipArchiveEntry Entry, string Target)>();
        foreach (var entry in archive.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(full, entry.FullName));
            var relative = Path.GetRelativePath(full, target);
            if (Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar)[0] == "..")
                throw new InvalidDataException($"The backup entry \"{entry.FullName}\" would be written outside the settings folder. Nothing was restored.");
            if (entry.Name.Length > 0) files.Add((entry, target));
        }
        foreach (var (entry, target) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            WriteAtomic(target, temp => entry.ExtractToFile(temp));
        }
    }

    private static string ProfileFile(string root, string profile)
    {
        if (string.IsNullOrWhiteSpace(profile) || Path.GetFileName(profile) != profile || !profile.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Select a profile to reset.", nameof(profile));
        return Path.Combine(root, "Profiles", profile);
    }

    private static void Reset(string root, string scope, string profile)
    {
        switch (scope)
        {
            case "appearance":
                File.Delete(Path.Combine(root, "nexus-interface.json"));
                var settings = Path.Combine(root, "Settings.xml");
                if (!File.Exists(settings)) break;
                var document = NexusGameProfileStore.ReadXml(settings);
                document.Root!.Elements().Where(e => e.Name == "FormWidth" || e.Name == "FormHeight").Remove();
                SaveAtomic(document, settings);
                break;
            case "profile":
                // The profile is kept in its history, then rewritten as the first run's default.
                var path = ProfileFile(root, profile);
                if (!File.Exists(path)) break;
                NexusProfileHistory.Record(path);
                SaveAtomic(NexusPresetLibrary.All.First(p => p.Id == "compatibility").Create(), path);
                break;
            case "all":
                foreach (var directory in Directory.GetDirectories(root))
                    if (!Path.GetFileName(directory).Equals("Backups", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(directory).Equals("Logs", StringComparison.OrdinalIgnoreCase))
                        Directory.Delete(directory, true);
                foreach (var file in Directory.GetFiles(root)) File.Delete(file);
                break;
            default:
                throw new InvalidDataException("Unknown reset scope: " + scope);
        }
    }
}

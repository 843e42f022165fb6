using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml.Linq;

namespace DS4Windows;

/// <summary>
/// The profiles under appdatapath/Profiles, by name in ordinal case-insensitive order.
/// </summary>
public sealed class ProfileList
{
    public ProfileList() => Refresh();

    public ObservableCollection<ProfileEntity> ProfileListCol { get; } = new();

    public void Refresh()
    {
        ProfileListCol.Clear();
        var directory = Path.Combine(Global.appdatapath, "Profiles");
        if (!Directory.Exists(directory)) return;
        foreach (var name in Directory.EnumerateFiles(directory, "*.xml").Select(Path.GetFileNameWithoutExtension).Order(StringComparer.OrdinalIgnoreCase))
            ProfileListCol.Add(new ProfileEntity(name));
    }
}

/// <summary>
/// One Auto Profiles rule; Path is its match condition as NexusGameProfileStore.PathMatches reads it.
/// </summary>
public sealed record AutoProfileEntity(string Path);

/// <summary>
/// The rules in appdatapath/"Auto Profiles.xml", as NexusGameProfileStore writes them. A missing
/// file means no rules.
/// </summary>
public sealed class AutoProfileHolder
{
    private readonly List<AutoProfileEntity> rules = new();

    public AutoProfileHolder()
    {
        var path = Path.Combine(Global.appdatapath, "Auto Profiles.xml");
        if (!File.Exists(path)) return;
        foreach (var program in NexusGameProfileStore.ReadXml(path).Root!.Elements("Program"))
            rules.Add(new AutoProfileEntity((string)program.Attribute("path") ?? ""));
    }

    public IReadOnlyList<AutoProfileEntity> GetSnapshot() => rules.ToArray();
}

internal static class NexusProfileFiles
{
    /// <summary>
    /// The profile as parsed XML text, read with NexusGameProfileStore.ReadXml's limits.
    /// </summary>
    internal static string Read(string path) => NexusGameProfileStore.ReadXml(path).ToString();

    /// <summary>
    /// The stored text exactly as on disk, after it passed the same checks as Read.
    /// </summary>
    internal static string ReadSource(string path)
    {
        NexusGameProfileStore.ReadXml(path);
        return File.ReadAllText(path);
    }

    internal static bool Exists(string profilesDirectory, string name) =>
        Directory.Exists(profilesDirectory) && Directory.EnumerateFiles(profilesDirectory, "*.xml")
            .Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Copies sourceFile into the profiles folder under a validated name and returns that name. An
    /// existing profile of that name, in any letter case, is never replaced.
    /// </summary>
    internal static string Duplicate(string sourceFile, string profilesDirectory, string newName)
    {
        newName = NexusGameProfileStore.ValidateName(newName);
        Directory.CreateDirectory(profilesDirectory);
        if (Exists(profilesDirectory, newName)) throw new IOException("That profile already exists. Enter another name.");
        File.Copy(sourceFile, Path.Combine(profilesDirectory, newName + ".xml"), false);
        return newName;
    }
}

/// <summary>
/// One replaced version of a profile, kept as Profiles/History/&lt;name&gt;/&lt;UTC time&gt;.xml.
/// </summary>
internal sealed record NexusProfileVersion(string Path, DateTime Saved)
{
    public override string ToString() => $"{Saved.ToLocalTime():yyyy-MM-dd HH:mm:ss} · replaced version";
}

/// <summary>
/// Earlier versions of each profile, in a History folder beside the profiles, so ProfileList does
/// not list them and backups hold them.
/// </summary>
internal static class NexusProfileHistory
{
    private const string TimeFormat = "yyyyMMdd-HHmmss-fffffff";

    private static string Folder(string profilePath) =>
        Path.Combine(Path.GetDirectoryName(profilePath)!, "History", Path.GetFileNameWithoutExtension(profilePath));

    /// <summary>
    /// Newest first. Files whose name is not a history time are not listed.
    /// </summary>
    internal static IReadOnlyList<NexusProfileVersion> List(string profilePath)
    {
        var folder = Folder(profilePath);
        if (!Directory.Exists(folder)) return Array.Empty<NexusProfileVersion>();
        return Directory.EnumerateFiles(folder, "*.xml")
            .Select(p => DateTime.TryParseExact(Path.GetFileNameWithoutExtension(p), TimeFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var saved) ? new NexusProfileVersion(p, saved) : null)
            .Where(v => v != null).OrderByDescending(v => v!.Saved).ToArray()!;
    }

    /// <summary>
    /// Keeps a copy of the current file before it is replaced. A profile that does not exist yet
    /// has nothing to keep.
    /// </summary>
    internal static void Record(string profilePath)
    {
        if (!File.Exists(profilePath)) return;
        var folder = Folder(profilePath);
        Directory.CreateDirectory(folder);
        // Each version gets a later time than any already kept, so two saves within the clock's
        // resolution still list in order.
        var time = DateTime.UtcNow;
        string Version() => Path.Combine(folder, time.ToString(TimeFormat, CultureInfo.InvariantCulture) + ".xml");
        while (File.Exists(Version())) time = time.AddTicks(1);
        File.Copy(profilePath, Version(), false);
    }

    /// <summary>
    /// The current file goes into history first, then the chosen version replaces it whole.
    /// </summary>
    internal static void Restore(string profilePath, string versionPath)
    {
        NexusGameProfileStore.ReadXml(versionPath);
        Record(profilePath);
        NexusMaintenance.WriteAtomic(profilePath, temp => File.Copy(versionPath, temp));
    }
}

public sealed record NexusProfileDifference(string Setting, string Before, string After);

internal static class NexusProfileReview
{
    private const string NotSet = "(not set)";

    /// <summary>
    /// One row per setting whose value differs, appears or disappears. A setting is a leaf element
    /// or an attribute, named by its path below the root ("AudioHaptics/GainPercent",
    /// "Control/Button/@Trigger"); repeated siblings carry their position ("Item[2]").
    /// </summary>
    internal static IReadOnlyList<NexusProfileDifference> Compare(XDocument before, XDocument after)
    {
        var old = Settings(before).ToDictionary(s => s.Path, s => s.Value);
        var now = Settings(after).ToDictionary(s => s.Path, s => s.Value);
        return old.Keys.Concat(now.Keys.Where(k => !old.ContainsKey(k)))
            .Select(k => new NexusProfileDifference(k, old.GetValueOrDefault(k, NotSet), now.GetValueOrDefault(k, NotSet)))
            .Where(d => d.Before != d.After).ToArray();
    }

    /// <summary>
    /// Names the macros and program launches in the profile, which users should check before
    /// applying it: settings on a path with "Macro", or with "Program" or "Launch", that hold a value.
    /// </summary>
    internal static string Risks(XDocument profile)
    {
        var set = Settings(profile).Where(s => s.Value.Trim().Length > 0).ToArray();
        var macros = set.Where(s => s.Path.Contains("Macro", StringComparison.OrdinalIgnoreCase)).Select(s => s.Path).ToArray();
        var launches = set.Where(s => s.Path.Contains("Program", StringComparison.OrdinalIgnoreCase) || s.Path.Contains("Launch", StringComparison.OrdinalIgnoreCase))
            .Select(s => $"{s.Path} ({s.Value.Trim()})").ToArray();
        if (macros.Length == 0 && launches.Length == 0) return "No macros or program launches in this profile.";
        var parts = new List<string>();
        if (macros.Length > 0) parts.Add($"Macros: {string.Join(", ", macros)}.");
        if (launches.Length > 0) parts.Add($"Program launches: {string.Join(", ", launches)}.");
        return "Check before applying. " + string.Join(" ", parts);
    }

    private static IEnumerable<(string Path, string Value)> Settings(XDocument document)
    {
        if (document?.Root == null) yield break;
        foreach (var item in Settings(document.Root, "")) yield return item;
    }

    private static IEnumerable<(string Path, string Value)> Settings(XElement element, string path)
    {
        foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            yield return (path + "@" + attribute.Name.LocalName, attribute.Value);
        foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName))
        {
            int index = 0;
            foreach (var child in group)
            {
                index++;
                var childPath = path + group.Key + (group.Count() > 1 ? $"[{index}]" : "");
                if (!child.HasElements) yield return (childPath, child.Value);
                foreach (var item in Settings(child, childPath + "/")) yield return item;
            }
        }
    }
}

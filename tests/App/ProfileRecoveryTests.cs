/*
 * Exercises the recovery tools against a real settings folder inside a fresh temporary directory.
 * It covers zip backups, restores and resets that are queued and applied only by ApplyPending,
 * per-profile history, profile review and risk listing, settings search scoring, scroll easing,
 * profile duplication and report redaction. The tests repoint the process-wide Global.appdatapath
 * and Global.ProfilePath. For that reason the class sits in the "Process state" collection, whose
 * classes xUnit never runs in parallel with each other.
 */
using System.IO.Compression;
using System.Xml.Linq;
using DS4Windows;

namespace Nexus.Tests.App;

[Collection("Process state")]
public sealed class ProfileRecoveryTests : IDisposable
{
    // One level down, so an entry escaping the settings folder stays inside this test's folder.
    private readonly string root = Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid().ToString("N"), "Config");
    /// <summary>
    /// Both values are captured before the constructor changes them. ProfilePath is cloned because
    /// tests write its slots in place, and Dispose copies the saved slots back.
    /// </summary>
    private readonly string saved = Global.appdatapath;
    private readonly string[] savedProfiles = (string[])Global.ProfilePath.Clone();

    public ProfileRecoveryTests()
    {
        // Global settings now point at the temporary folder, and PrepareDirectory creates the
        // Profiles and Logs subfolders the tests write into.
        Global.appdatapath = root;
        NexusFirstRunSetup.PrepareDirectory(root);
    }

    public void Dispose()
    {
        Global.appdatapath = saved;
        savedProfiles.CopyTo(Global.ProfilePath, 0);
        // Deletes the parent of Config, which also removes anything that escaped the settings
        // folder.
        Directory.Delete(Path.GetDirectoryName(root)!, true);
    }

    private string Profile(string name) => Path.Combine(root, "Profiles", name + ".xml");

    private string Write(string name, string deadzone)
    {
        var path = Profile(name);
        // A minimal profile: a DualSense output device plus a left-stick deadzone. The tests read
        // the deadzone back to tell versions apart.
        new XDocument(new XElement("DS4Windows", new XElement("OutputContDevice", "DualSense"), new XElement("LSDeadZone", deadzone))).Save(path);
        return path;
    }

    private static string Deadzone(string path) => XDocument.Load(path).Root!.Element("LSDeadZone")?.Value;

    private int Backups() => Directory.GetFiles(Path.Combine(root, "Backups"), "*.zip").Length;

    [Fact]
    public void BackupThenQueuedRestoreAppliedAtNextLaunchBringsAChangedProfileBack()
    {
        var path = Write("Racing", "10");
        Global.ProfilePath[0] = "Racing";
        Assert.True(Global.Save());
        File.WriteAllText(Path.Combine(root, "Logs", "nexus.log"), "private");

        // The backup holds only the profile and Settings.xml. The log file written just before it
        // is left out.
        var zip = NexusMaintenance.Backup(root);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "Profiles/Racing.xml", "Settings.xml" }, archive.Entries.Select(e => e.FullName).Order());

        Write("Racing", "30");
        var added = Write("Added later", "5");
        Global.ProfilePath[0] = "Added later";
        Assert.True(Global.Save());
        // Restore only queues the archive, after taking a backup of the current state. The profile
        // therefore still reads 30, and there are now two backups.
        NexusMaintenance.Restore(root, zip);
        // Only queued: the profile stays as it is until the next launch, and a backup came first.
        Assert.Equal("30", Deadzone(path));
        Assert.Equal(2, Backups());

        // Applying the queue brings Racing back to 10 and the saved profile slot back to Racing.
        // It keeps the profile added after the backup, deletes the marker file and takes a third
        // backup.
        NexusMaintenance.ApplyPending(root);
        Assert.Equal("10", Deadzone(path));
        Assert.Equal("5", Deadzone(added));
        Assert.False(File.Exists(Path.Combine(root, "nexus-pending-restore.txt")));
        Assert.Equal(3, Backups());
        Assert.True(Global.Load());
        Assert.Equal("Racing", Global.ProfilePath[0]);
    }

    [Fact]
    public void QueuedResetOfOneProfileKeepsTheOldOneInHistory()
    {
        var path = Write("Racing", "10");
        var other = Write("Other", "20");
        // The reset is only queued, so Racing keeps its deadzone until ApplyPending runs.
        NexusMaintenance.QueueReset(root, "profile", "Racing.xml");
        Assert.Equal("10", Deadzone(path));

        NexusMaintenance.ApplyPending(root);
        // The reset profile is a default one, with Xbox 360 output and no deadzone. Other is
        // untouched, and the replaced version becomes the single history entry.
        var reset = XDocument.Load(path).Root!;
        Assert.Equal("Xbox 360", reset.Element("OutputContDevice")!.Value);
        Assert.Null(reset.Element("LSDeadZone"));
        Assert.Equal("20", Deadzone(other));
        Assert.Equal("10", Deadzone(Assert.Single(NexusProfileHistory.List(path)).Path));
        Assert.False(File.Exists(Path.Combine(root, "nexus-pending-reset.xml")));
        // A profile reset needs a file name.
        Assert.Throws<ArgumentException>(() => NexusMaintenance.QueueReset(root, "profile", null));
    }

    [Fact]
    public void HistoryRestoreReplacesTheProfileAndKeepsTheReplacedVersion()
    {
        var path = Write("Racing", "10");
        // History records the version with deadzone 10 before the file is rewritten to 30.
        NexusProfileHistory.Record(path);
        Write("Racing", "30");
        var version = Assert.Single(NexusProfileHistory.List(path));

        // Restoring writes the old version back and records the version with 30 that it replaced.
        // List returns versions newest first.
        NexusProfileHistory.Restore(path, version.Path);
        Assert.Equal("10", Deadzone(path));
        Assert.Equal(new[] { "30", "10" }, NexusProfileHistory.List(path).Select(v => Deadzone(v.Path)));
        // History lives beside the profiles but is not listed as one.
        Assert.Equal(new[] { "Racing" }, new ProfileList().ProfileListCol.Select(p => p.Name));
    }

    [Fact]
    public void ReviewOfATunedCopyShowsItsRowsAndRisks()
    {
        var before = XDocument.Parse("""
            <DS4Windows>
              <LSDeadZone>10</LSDeadZone>
              <Control><Macro><Cross>30/31</Cross></Macro></Control>
              <LaunchProgram>C:\Tools\run.exe</LaunchProgram>
              <Old>1</Old>
            </DS4Windows>
            """);
        // Apply sets the left and right deadzones to 7 and 9 and adds Radial deadzone types.
        // Removing Old adds a deleted element to the comparison.
        var tuned = NexusSetupMeasurement.Apply(before, 7, 9);
        tuned.Root!.Element("Old")!.Remove();

        // Differences come first in the old document's element order, then the elements only the
        // new document has, with (not set) for a missing side. Control and LaunchProgram are
        // unchanged, so they are not listed.
        Assert.Equal(new[]
        {
            new NexusProfileDifference("LSDeadZone", "10", "7"),
            new NexusProfileDifference("Old", "1", "(not set)"),
            new NexusProfileDifference("RSDeadZone", "(not set)", "9"),
            new NexusProfileDifference("LSDeadZoneType", "(not set)", "Radial"),
            new NexusProfileDifference("RSDeadZoneType", "(not set)", "Radial")
        }, NexusProfileReview.Compare(before, tuned));
        // Risks names macro entries by element path and program launches together with their
        // value. A preset with neither yields the fixed message.
        var risks = NexusProfileReview.Risks(tuned);
        Assert.Contains("Control/Macro/Cross", risks);
        Assert.Contains(@"LaunchProgram (C:\Tools\run.exe)", risks);
        Assert.Equal("No macros or program launches in this profile.", NexusProfileReview.Risks(NexusPresetLibrary.All[0].Create()));
    }

    [Fact]
    public void SearchRanksTitleMatchesFirstAndNeedsEveryWord()
    {
        // Score compares the query against a title, a section path and a description.
        int Score(string query) => NexusSettingsSearch.Score("Stick Deadzone", "Profiles › Sticks", "Radial remapping of drift", query);
        // Title matches outrank section matches, which outrank description matches. Case is
        // ignored, more matched title words raise the score, any unmatched word gives zero, and a
        // blank query still scores above zero.
        Assert.True(Score("deadzone") > Score("profiles"));
        Assert.True(Score("profiles") > Score("drift"));
        Assert.True(Score("drift") > 0);
        Assert.True(Score("RADIAL stick") > Score("radial drift"));
        Assert.Equal(0, Score("deadzone gyro"));
        Assert.True(Score("  ") > 0);
    }

    [Fact]
    public void ScrollTargetFollowsTheWheelAndEasesThere()
    {
        // Three lines of 16 pixels per notch, down; a second notch during motion builds on its target.
        Assert.Equal(48, NexusScrollMotion.Target(0, 0, -120, 3, 400, 1000));
        // From shown offset 20 with a target of 48, the next notch adds 48 to the target, giving
        // 96.
        Assert.Equal(96, NexusScrollMotion.Target(20, 48, -120, 3, 400, 1000));
        // Turning back starts from the shown offset, not from the target ahead of it.
        Assert.Equal(52, NexusScrollMotion.Target(100, 148, 120, 3, 400, 1000));
        // Targets clamp to the range 0 to 1000. For example, 990 plus two notches of 48 is 1086,
        // which is cut to 1000, and 10 minus 48 stops at 0. Passing -1 as the line count scrolls
        // one page of 400.
        Assert.Equal(1000, NexusScrollMotion.Target(990, 990, -240, 3, 400, 1000));
        Assert.Equal(0, NexusScrollMotion.Target(10, 10, 120, 3, 400, 1000));
        Assert.Equal(400, NexusScrollMotion.Target(0, 0, -120, -1, 400, 1000));

        // Position eases from 100 to 200 over 150 ms. At 0 ms it is at the start and at 150 ms it
        // arrives. At 75 ms, half the time, it is already past the midpoint, so the motion slows
        // toward the end.
        Assert.Equal(100, NexusScrollMotion.Position(100, 200, 0));
        var middle = NexusScrollMotion.Position(100, 200, 75);
        Assert.InRange(middle, 151, 199);
        Assert.Equal(200, NexusScrollMotion.Position(100, 200, 150));
    }

    [Fact]
    public void QueuedRestoreRefusesAnEntryOutsideTheSettingsFolder()
    {
        var path = Write("Racing", "10");
        // The archive holds one valid profile entry and one entry that points one level above the
        // settings folder.
        var zip = Path.Combine(root, "foreign.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("Profiles/Racing.xml").Open())) writer.Write("<DS4Windows />");
            using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open())) writer.Write("x");
        }
        NexusMaintenance.Restore(root, zip);

        // ApplyPending rejects the whole archive. Nothing is written outside the folder, Racing
        // keeps its deadzone even though its own entry was valid, and the queue marker is still
        // removed.
        Assert.Throws<InvalidDataException>(() => NexusMaintenance.ApplyPending(root));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "escaped.txt")));
        Assert.Equal("10", Deadzone(path));
        Assert.False(File.Exists(Path.Combine(root, "nexus-pending-restore.txt")));
    }

    [Fact]
    public void RemovingTheQueueCancelsTheReset()
    {
        var path = Write("Racing", "10");
        NexusMaintenance.QueueReset(root, "all", null);
        // Queuing a reset takes one backup straight away.
        Assert.Equal(1, Backups());
        // As the maintenance window's Cancel queued recovery does.
        File.Delete(Path.Combine(root, "nexus-pending-reset.xml"));
        File.Delete(Path.Combine(root, "nexus-pending-restore.txt"));

        // With both marker files gone nothing is pending. The profile stays unchanged and no
        // further backup is taken.
        NexusMaintenance.ApplyPending(root);
        Assert.Equal("10", Deadzone(path));
        Assert.Equal(1, Backups());
    }

    [Fact]
    public void DuplicateRefusesAnExistingName()
    {
        var profiles = Path.Combine(root, "Profiles");
        var source = Write("Racing", "10");
        Write("Tuned", "20");
        // The existence check ignores case.
        Assert.True(NexusProfileFiles.Exists(profiles, "TUNED"));

        // The new name is trimmed and compared without regard to case, so " tuned " clashes with
        // Tuned. A name containing a slash is rejected. Neither call touches Tuned.
        Assert.Throws<IOException>(() => NexusProfileFiles.Duplicate(source, profiles, " tuned "));
        Assert.Throws<ArgumentException>(() => NexusProfileFiles.Duplicate(source, profiles, "a/b"));
        Assert.Equal("20", Deadzone(Profile("Tuned")));
        // A free name is trimmed and returned, and the new profile is a copy of the source.
        Assert.Equal("Racing 2", NexusProfileFiles.Duplicate(source, profiles, " Racing 2 "));
        Assert.Equal("10", Deadzone(Profile("Racing 2")));
    }

    [Fact]
    public void RedactHidesMacSerialAndHomePath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The sample holds a colon-separated MAC, a dash-separated MAC, a serial number and a path
        // under the user profile.
        var report = NexusMaintenance.Redact($"DualSense · USB · AA:BB:CC:11:22:33\nBT 0a-1b-2c-3d-4e-5f\nSerial number: X1Y2Z3W4\nLog {Path.Combine(home, "AppData", "nexus.log")}\nLeft 3.1%");

        // The identifying values disappear and the home folder becomes %USERPROFILE%, while the
        // device label and the percentage survive.
        Assert.DoesNotContain("AA:BB", report);
        Assert.DoesNotContain("0a-1b", report);
        Assert.DoesNotContain("X1Y2Z3W4", report);
        Assert.DoesNotContain(home, report);
        Assert.Contains("DualSense · USB", report);
        Assert.Contains(Path.Combine("%USERPROFILE%", "AppData", "nexus.log"), report);
        Assert.Contains("Left 3.1%", report);
    }
}

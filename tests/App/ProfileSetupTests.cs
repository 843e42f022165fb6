/*
 * Covers the builders that write DS4Windows profile XML: the DualSense setup profiles, immersion
 * presets, library presets, and game profiles with their Auto Profiles.xml rules. It also covers
 * the name and path rules the game store enforces. Each test works in its own temporary folder,
 * which Dispose removes. Most tests start from Base, a small profile with Xbox 360 output, the
 * DS4Win lightbar and a HeadsetPluggedIn setting, so they can check which values a builder keeps,
 * changes or drops.
 */
using System.Xml.Linq;
using DS4Windows;

namespace Nexus.Tests.App;

public sealed class ProfileSetupTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    private static XDocument Base() => new(new XElement("DS4Windows",
        new XElement("OutputContDevice", "Xbox 360"), new XElement("LightbarMode", "DS4Win"),
        new XElement("DualSenseControllerSettings", new XElement("AudioSettings", new XElement("HeadsetPluggedIn", true)))));

    /// <summary>
    /// Follows child elements by name from the root and returns the last one's text. A missing
    /// element fails with a null reference.
    /// </summary>
    private static string Value(XElement root, params string[] path) =>
        path.Aggregate(root, (e, name) => e.Element(name)!).Value;

    [Fact]
    public void DualSenseSetupCreatesImmersiveNativeAndPlayStationProfilesWithoutTouchingTheSource()
    {
        var source = Base();
        var before = source.ToString();
        Directory.CreateDirectory(dir);
        // A lowercase file already takes the Immersive name, so the first profile gets the suffix
        // 2. This shows that name clashes ignore case.
        File.WriteAllText(Path.Combine(dir, "nexus dualsense - immersive.xml"), "<x/>");
        (string Name, string Output, string Lightbar, string Local)[] cases =
        {
            (NexusDualSenseSetup.Create(dir, source, false, false), "Xbox 360", "DS4Win", "true"),
            (NexusDualSenseSetup.Create(dir, source, false, true), "DualSense", "Passthru", "false"),
            (NexusDualSenseSetup.Create(dir, source, false, true, false), "DualSense", "DS4Win", "true"),
            (NexusDualSenseSetup.Create(dir, source, true, true), "DualSenseEdge", "Passthru", "false")
        };
        // Each Create call returns the name it saved. Immersive keeps Xbox 360 and DS4Win. The two
        // native-game profiles switch to DualSense or DualSenseEdge output with the Passthru
        // lightbar. PlayStation Output uses DualSense output but keeps DS4Win.
        Assert.Equal(new[] { "Nexus DualSense - Immersive 2", "Nexus DualSense - Native game",
            "Nexus DualSense - PlayStation Output", "Nexus Edge - Native game" }, cases.Select(c => c.Name));
        foreach (var c in cases)
        {
            var root = XDocument.Load(Path.Combine(dir, c.Name + ".xml")).Root!;
            Assert.Equal(c.Output, Value(root, "OutputContDevice"));
            Assert.Equal(c.Lightbar, Value(root, "LightbarMode"));
            // Native profiles turn on speaker output and game-rumble fallback and leave the left
            // trigger inactive. The other profiles do the reverse.
            var native = c.Local == "false" ? "true" : "false";
            Assert.Equal(native, Value(root, "DualSenseControllerSettings", "AudioSettings", "EnableSpeakerOutput"));
            // Every variant drops HeadsetPluggedIn. All of them share right-trigger Feedback mode,
            // gain 50, system audio and a single OutputContDevice element.
            Assert.Null(root.Element("DualSenseControllerSettings")!.Element("AudioSettings")!.Element("HeadsetPluggedIn"));
            Assert.Equal(c.Local, Value(root, "TriggerLab", "LeftActive"));
            Assert.Equal(native, Value(root, "TriggerLab", "GameRumbleFallback"));
            Assert.Equal("Feedback", Value(root, "TriggerLab", "Right", "Mode"));
            Assert.Equal("50", Value(root, "AudioHaptics", "GainPercent"));
            Assert.Equal("SystemAudio", Value(root, "AudioHaptics", "Source"));
            Assert.Single(root.Elements("OutputContDevice"));
        }
        // The source document is unchanged, so Create works on a copy. A root other than
        // DS4Windows is refused.
        Assert.Equal(before, source.ToString());
        Assert.Throws<InvalidDataException>(() => NexusDualSenseSetup.Create(dir, new XDocument(new XElement("Other")), false, false));
    }

    [Fact]
    public void ImmersionPresetReplacesFeedbackElementsForTheGame()
    {
        var document = Base();
        // Duplicate feedback elements are added so the test can see Apply replace them with
        // exactly one of each.
        document.Root!.Add(new XElement("AudioHaptics"), new XElement("AudioHaptics"), new XElement("TriggerLab"));
        NexusImmersionPreset.All[1].Apply(document, "/games/Road.exe");
        var root = document.Root;
        Assert.Single(root.Elements("AudioHaptics"));
        Assert.Single(root.Elements("TriggerLab"));
        // Preset 1 takes its audio from the game's session: the path as given, the executable
        // name, a display name without the extension, gain 50 and the Textured response.
        Assert.Equal(("AppSession", "/games/Road.exe", "Road.exe", "Road", "50", "Textured"),
            (Value(root, "AudioHaptics", "Source"), Value(root, "AudioHaptics", "ProcessPath"), Value(root, "AudioHaptics", "ExecutableName"),
             Value(root, "AudioHaptics", "DisplayName"), Value(root, "AudioHaptics", "GainPercent"), Value(root, "AudioHaptics", "Response")));
        Assert.Equal("Vibration", Value(root, "TriggerLab", "Left", "Mode"));
        Assert.Equal("Vibration", Value(root, "TriggerLab", "Right", "Mode"));

        // Preset 2 gives each trigger its own object. The left trigger is a Weapon effect with a
        // wall below 50 percent.
        var triggers = NexusImmersionPreset.All[2].Triggers();
        Assert.NotSame(triggers.Left, triggers.Right);
        Assert.True(triggers.Left.WallPercent < 50 && triggers.Left.Mode == TriggerLabMode.Weapon);
        // Preview mode ignores the game path and uses system audio with an empty path.
        var preview = NexusImmersionPreset.All[0].Audio("/games/Road.exe", true);
        Assert.Equal((AudioHapticsSourceKind.SystemAudio, "", "System audio preview"), (preview.Source, preview.ProcessPath, preview.DisplayName));

        // An unknown trigger id fails after the audio element was already written.
        var broken = Base();
        Assert.Throws<InvalidOperationException>(() =>
            new NexusImmersionPreset("x", "y", "unknown", 10, AudioHapticsResponse.Balanced).Apply(broken, "/games/x.exe"));
        Assert.NotNull(broken.Root!.Element("AudioHaptics"));
        Assert.Null(broken.Root.Element("TriggerLab"));
    }

    [Theory]
    [InlineData("compatibility", "false", "false", null, null)]
    [InlineData("precision", "false", "false", null, "4")]
    [InlineData("gentle", "true", "true", "Feedback", null)]
    public void LibraryPresetBuildsItsProfile(string id, string audio, string triggers, string mode, string deadzone)
    {
        var preset = NexusPresetLibrary.All.Single(p => p.Id == id);
        var document = preset.Create();
        var root = document.Root!;
        // Every library preset outputs Xbox 360 with DinputOnly false and stamps defaults version
        // 1. Only the fields in the inline data differ between presets.
        Assert.Equal(("Xbox 360", "false"), (Value(root, "OutputContDevice"), Value(root, "DinputOnly")));
        Assert.Equal(audio, Value(root, "AudioHaptics", "Enabled"));
        Assert.Equal("1", Value(root, "AudioHaptics", "NexusDefaultsVersion"));
        Assert.Equal(triggers, Value(root, "TriggerLab", "Enabled"));
        Assert.Equal(mode, root.Element("TriggerLab")!.Element("Left")?.Element("Mode")?.Value);
        // Presets that set a trigger mode also take their audio from the system.
        if (mode != null) Assert.Equal("SystemAudio", Value(root, "AudioHaptics", "Source"));
        // A deadzone, when present, is the same on both sticks and uses the Radial type.
        Assert.Equal(deadzone, root.Element("LSDeadZone")?.Value);
        Assert.Equal(deadzone, root.Element("RSDeadZone")?.Value);
        Assert.Equal(deadzone == null ? null : "Radial", root.Element("LSDeadZoneType")?.Value);
    }

    private string Game()
    {
        // Creates an empty game.exe for the rules to point at.
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, "game.exe");
        File.WriteAllText(exe, "");
        return exe;
    }

    private XElement[] Rules() => XDocument.Load(Path.Combine(dir, "Auto Profiles.xml")).Root!.Elements("Program").ToArray();

    [Fact]
    public void GameProfileStoreWritesTheProfileAndItsRule()
    {
        var exe = Game();
        // Slot 2 with a padded name writes Profiles/Racing.xml and one Program rule carrying the
        // exe path.
        NexusGameProfileStore.Create(dir, " Racing ", exe, Base(), 2);
        Assert.Equal("Xbox 360", Value(XDocument.Load(Path.Combine(dir, "Profiles", "Racing.xml")).Root!, "OutputContDevice"));
        var rule = Assert.Single(Rules());
        Assert.Equal(exe, (string)rule.Attribute("path"));
        Assert.Null(rule.Attribute("applyToAllControllers"));
        // The profile name sits in the third child, (none) fills the others and false comes last.
        // The folder then holds only the rules file and the exe, with nothing left over.
        Assert.Equal(new[] { "(none)", "(none)", "Racing", "(none)", "(none)", "(none)", "(none)", "(none)", "false" },
            rule.Elements().Select(e => e.Value));
        Assert.Equal(new[] { "Auto Profiles.xml", "game.exe" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void GameProfileStoreSlotAndConflictRules()
    {
        var exe = Game();
        // Slot -1 applies the rule to every controller. It sets applyToAllControllers and puts the
        // name in Controller1.
        NexusGameProfileStore.Create(dir, "All", exe, Base(), -1);
        var rule = Assert.Single(Rules());
        Assert.Equal("true", (string)rule.Attribute("applyToAllControllers"));
        Assert.Equal("All", rule.Element("Controller1")!.Value);
        // Slots 8 and -2 are out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => NexusGameProfileStore.Create(dir, "Eight", exe, Base(), 8));
        Assert.Throws<ArgumentOutOfRangeException>(() => NexusGameProfileStore.Create(dir, "Minus", exe, Base(), -2));
        // Further refusals: a profile name that differs only in case, a second rule for the same
        // exe, the rules file itself used as the game path, and a non-DS4Windows document.
        Assert.Throws<IOException>(() => NexusGameProfileStore.Create(dir, "ALL", exe, Base(), 0));
        Assert.Throws<InvalidOperationException>(() => NexusGameProfileStore.Create(dir, "Other", exe, Base(), 0));
        Assert.Throws<ArgumentException>(() => NexusGameProfileStore.Create(dir, "Link", Path.Combine(dir, "Auto Profiles.xml"), Base(), 0));
        Assert.Throws<InvalidDataException>(() => NexusGameProfileStore.Create(dir, "Bad", exe, new XDocument(new XElement("Other")), 0));
        // None of the refused calls left a rule or a profile behind.
        Assert.Single(Rules());
        Assert.Equal(new[] { "All.xml" }, Directory.GetFiles(Path.Combine(dir, "Profiles")).Select(Path.GetFileName));
    }

    [Fact]
    public void GameProfileStoreRemovesTheProfileWhenTheRulesCommitFails()
    {
        var exe = Game();
        // The last argument replaces the rules commit. When it throws, the profile just written is
        // deleted and no rules file appears.
        Assert.Throws<IOException>(() => NexusGameProfileStore.Create(dir, "Racing", exe, Base(), 0, (_, _) => throw new IOException("disk full")));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "Profiles")));
        Assert.Equal(new[] { "game.exe" }, Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(" Racing ", "Racing")]
    [InlineData("COM0", "COM0")]
    [InlineData("", null)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", null)]
    [InlineData("name.", null)]
    [InlineData("name.XML", null)]
    [InlineData("a<b", null)]
    [InlineData("con.save", null)]
    [InlineData("COM1.txt", null)]
    [InlineData("lpt9", null)]
    public void ProfileNameRules(string name, string expected)
    {
        // Names are trimmed. Empty, overlong, trailing-dot, .xml-suffixed and invalid-character
        // names are rejected. Reserved device names are rejected too, with or without an extension
        // and in any case, while COM0 is allowed.
        if (expected != null) Assert.Equal(expected, NexusGameProfileStore.ValidateName(name));
        else Assert.Throws<ArgumentException>(() => NexusGameProfileStore.ValidateName(name));
    }

    /// <summary>
    /// An empty rule matches every path. A leading ^ anchors a prefix, a trailing $ a suffix, and a
    /// leading * searches anywhere, while a plain rule must equal the whole path. Comparisons
    /// ignore case and treat / and \ alike. A lone * does not match an ordinary path.
    /// </summary>
    [Theory]
    [InlineData("", @"C:\Games\x.exe", true)]
    [InlineData("^c:/games", @"C:\Games\x.exe", true)]
    [InlineData("^D:/games", @"C:\Games\x.exe", false)]
    [InlineData("X.EXE$", @"C:\Games\x.exe", true)]
    [InlineData("*steam", @"C:\Steam\x.exe", true)]
    [InlineData(@"c:\games\x.exe", "C:/Games/X.exe", true)]
    [InlineData("c:/games", @"C:\Games\x.exe", false)]
    [InlineData("^", "^", true)]
    [InlineData("*", @"C:\x.exe", false)]
    public void PathRules(string rule, string path, bool expected) =>
        Assert.Equal(expected, NexusGameProfileStore.PathMatches(rule, path));
}

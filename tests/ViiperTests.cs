/*
 * Checks the Nexus.Viiper helpers against fixed inputs: setup checkpoints saved and read in a
 * throwaway folder, feedback packets decoded per controller contract, release documents parsed for
 * optional drivers, and the server's command line. Release builds a release document whose fields
 * can each be varied to break one acceptance rule at a time. InTemp hands each checkpoint test a
 * file path inside a fresh folder and deletes that folder afterwards.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Nexus.Viiper;

namespace Nexus.Tests;

public class ViiperTests
{
    const string Digest = "sha256:00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    const string FakerUrl = "https://github.com/Ryochan7/FakerInput/releases/download/v0.1.0/FakerInput_0.1.0_x64.msi";

    /// <summary>A GitHub release document with one installer asset (or several copies of it).</summary>
    static string Release(string tag = "v0.1.0", string asset = "FakerInput_0.1.0_x64.msi", string url = FakerUrl,
        string? digest = Digest, long size = 1024, bool draft = false, bool prerelease = false, int copies = 1) =>
        JsonSerializer.Serialize(new
        {
            draft, prerelease, tag_name = tag,
            assets = Enumerable.Repeat(new { name = asset, browser_download_url = url, digest, size }, copies)
        }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });

    /// <summary>
    /// The folder is not created here, so Save must create the setup folder itself; the finally
    /// deletes it whether the test passes or throws.
    /// </summary>
    static void InTemp(Action<string> test)
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try { test(Path.Combine(folder, "setup", "checkpoint.json")); }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Fact]
    public void Checkpoint_BuildsUpAcrossComponents_AndRestartHoldsOnlyWithinItsBoot() => InTemp(path =>
    {
        // A missing file reads as null instead of throwing.
        Assert.Null(SetupCheckpoints.Read(path));
        // Begin with null starts a new checkpoint, and the with expression marks a restart only in
        // the copy that is saved.
        SetupCheckpoints.Save(path, SetupCheckpoints.Begin(null, "boot-1", "VIIPER") with { RestartRequired = true });
        SetupCheckpoints.Save(path, SetupCheckpoints.Begin(SetupCheckpoints.Read(path), "boot-1", "HidHide"));
        // Beginning VIIPER again adds no duplicate; the list keeps first-seen order, so it ends as
        // VIIPER, HidHide.
        SetupCheckpoints.Save(path, SetupCheckpoints.Begin(SetupCheckpoints.Read(path), "boot-1", "VIIPER"));
        var saved = SetupCheckpoints.Read(path)!;
        Assert.Equal(["VIIPER", "HidHide"], saved.Components);
        Assert.Equal(("boot-1", "Installing"), (saved.BootId, saved.Stage));
        // The restart flag set by the first save survives later Begin calls in the same boot, but
        // RequiresRestart honours it only when the boot ID matches.
        Assert.True(SetupCheckpoints.RequiresRestart(saved, "boot-1"));
        Assert.False(SetupCheckpoints.RequiresRestart(saved, "boot-2"));

        // Begin on another boot clears the restart flag, keeps the earlier components and appends
        // the new one.
        var afterReboot = SetupCheckpoints.Begin(saved, "boot-2", "USBIP");
        Assert.False(afterReboot.RestartRequired);
        Assert.Equal(["VIIPER", "HidHide", "USBIP"], afterReboot.Components);
        // Only checkpoint.json is left in the setup folder after three saves.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!));
    });

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Checkpoint_RejectsOversizedFileOrUnknownComponent(bool oversized) => InTemp(path =>
    {
        // When oversized is true, the component is valid and 16 KiB of spaces is appended, so Read
        // must refuse on size alone; otherwise the file is small but names an unknown component.
        var state = new SetupCheckpoint("boot-1", false, "Installing", [oversized ? "VIIPER" : "Gadget"]);
        SetupCheckpoints.Save(path, state);
        if (oversized) File.AppendAllText(path, new string(' ', 16 * 1024));
        Assert.Throws<InvalidDataException>(() => SetupCheckpoints.Read(path));
    });

    /// <summary>
    /// Each row gives a contract, the packet as hex and the expected record. The byte layout
    /// differs by contract: xbox360's 80 FF fills the first two fields in that order, while
    /// dualsense's 20 C0 fills them swapped.
    /// </summary>
    public static TheoryData<string, string, StandardFeedback> Packets => new()
    {
        { "xbox360", "80FF", new(0x80, 0xFF, true, false, false, 0, 0, 0, 0, 0) },
        { "dualshock4", "05C08010203004FF", new(0x80, 0xC0, true, false, true, 0x10, 0x20, 0x30, 0x04, 0xFF) },
        { "dualsense", "20C0FF8001", new(0xC0, 0x20, true, true, false, 0xFF, 0x80, 0x01, 0, 0) }
    };

    [Theory]
    [MemberData(nameof(Packets))]
    public void Decode_ReadsEachContractsLayout(string contract, string hex, StandardFeedback expected) =>
        Assert.Equal(expected, StandardFeedback.Decode(contract, Convert.FromHexString(hex)));

    [Fact]
    public void Decode_RejectsPacketOfWrongLength() =>
        Assert.Throws<InvalidDataException>(() => StandardFeedback.Decode("dualshock4", new byte[5]));

    [Theory]
    [InlineData("HidHide", "v1.6.0.0", "HidHide_1.6.0_x64.exe", "https://github.com/nefarius/HidHide/releases/download/v1.6.0.0/HidHide_1.6.0_x64.exe")]
    [InlineData("FakerInput", "v0.1.0", "FakerInput_0.1.0_x64.msi", FakerUrl)]
    public void Parse_AcceptsStableReleaseOfEachDriver(string component, string tag, string asset, string url)
    {
        // A size of exactly 64 MiB is accepted, so the upper bound is inclusive. Digest[7..]
        // strips the "sha256:" prefix, leaving the bare hex that the record holds.
        var release = OptionalDriverReleases.Parse(component, Release(tag, asset, url, size: 64L * 1024 * 1024));
        Assert.Equal(new OptionalDriverRelease(component, tag, asset, new Uri(url), Digest[7..], 64L * 1024 * 1024), release);
    }

    /// <summary>
    /// Each row breaks a single rule: a draft, a prerelease, the asset listed twice, and a URL with
    /// a different owner, a different tag or a different host.
    /// </summary>
    [Theory]
    [InlineData(true, false, 1, FakerUrl)]
    [InlineData(false, true, 1, FakerUrl)]
    [InlineData(false, false, 2, FakerUrl)]
    [InlineData(false, false, 1, "https://github.com/someone/FakerInput/releases/download/v0.1.0/FakerInput_0.1.0_x64.msi")]
    [InlineData(false, false, 1, "https://github.com/Ryochan7/FakerInput/releases/download/v0.0.9/FakerInput_0.1.0_x64.msi")]
    [InlineData(false, false, 1, "https://example.com/Ryochan7/FakerInput/releases/download/v0.1.0/FakerInput_0.1.0_x64.msi")]
    public void Parse_RejectsUnstableReleaseOrAssetOutsideIt(bool draft, bool prerelease, int copies, string url) =>
        Assert.Throws<InvalidDataException>(() => OptionalDriverReleases.Parse("FakerInput",
            Release(url: url, draft: draft, prerelease: prerelease, copies: copies)));

    [Fact]
    public void Parse_FallsBackToTheEmbeddedDigestOnlyForItsOneAsset()
    {
        const string url = "https://github.com/nefarius/HidHide/releases/download/v1.5.230.0/HidHide_1.5.230_x64.exe";
        // The document carries no digest, so Parse supplies its built-in SHA-256 for this one
        // HidHide asset; FakerInput has no such fallback and throws.
        var release = OptionalDriverReleases.Parse("HidHide", Release("v1.5.230.0", "HidHide_1.5.230_x64.exe", url, null));
        Assert.Equal("F4BBBCB82E6258641B887C74BC81C4C5F66E4AA811808DFC304347687B7605F6", release.Sha256);
        Assert.Throws<InvalidDataException>(() => OptionalDriverReleases.Parse("FakerInput", Release(digest: null)));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(64L * 1024 * 1024 + 1)]
    public void Parse_RejectsSizeOutOfRange(long size) =>
        Assert.Throws<InvalidDataException>(() => OptionalDriverReleases.Parse("FakerInput", Release(size: size)));

    [Fact]
    public void ServerArguments_BindBothPortsToLoopback()
    {
        Assert.Equal(["server", "--config=C:\\Nexus\\viiper.json", "--update-notify=none", "--log.level=error", "--no-tray",
            "--api.addr=127.0.0.1:3242", "--usb.addr=127.0.0.1:3241", "--api.require-local-host-auth=true",
            "--api.auto-attach-local-client=true"], ServerLaunch.Arguments("C:\\Nexus\\viiper.json", 3242, 3241));
        Assert.Equal("--api.auto-attach-local-client=false", ServerLaunch.Arguments("c", 1, 2, false)[^1]);
    }
}

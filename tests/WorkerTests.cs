/*
 * Exercises the update worker's commands end to end. Packages are built through the pack command
 * of Program.Main from small fake publish folders, then verified, applied, refused or rolled back,
 * either through Main or by calling NexusReleaseTools directly. The constructor makes a temporary
 * root and a self-signed certificate over the test key and adds it to the current user's My store,
 * where pack finds it by thumbprint; Dispose removes both. Run swaps the console writers for a
 * buffer around a reflective call to the private Main. The collection attribute keeps these tests
 * from running alongside others that change process-wide state such as the console.
 */
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DS4Windows;

namespace Nexus.Tests;

/// <summary>
/// The update worker's commands through Program.Main, signing with a certificate for the test key
/// (tests/Data) that each test adds to the current user's store and removes afterwards.
/// </summary>
[Collection("Process state")]
public sealed class WorkerTests : IDisposable
{
    /// <summary>
    /// The install, publish folders, packages and stage folders all live under this root, which
    /// Dispose deletes recursively.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "nexus-worker-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every Pack call signs with this certificate, and Dispose removes it from the store again.
    /// </summary>
    readonly X509Certificate2 certificate;

    public WorkerTests()
    {
        Directory.CreateDirectory(root);
        using var key = RSA.Create();
        // The tests expect NexusReleaseTrust.PublicKey to accept signatures made with this key,
        // and to reject those made with any other key.
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "release-test-private.pem")));
        var request = new CertificateRequest("CN=Nexus test publisher", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day before now until a day after, so it is within its
        // validity period while the test runs.
        certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
    }

    public void Dispose()
    {
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
        }
        certificate.Dispose();
        Directory.Delete(root, true);
    }

    static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        // Both streams go to one writer, so error and normal text arrive in one Output string in
        // the order they were written.
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            // Main is private and static and takes the argument array as its single parameter, so
            // that array is wrapped in an object array.
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            int code = (int)main.Invoke(null, new object[] { args })!;
            string text = output.ToString();
            // A failing Main writes its details to a file in the system temp folder.
            if (text.Contains("Details: "))
                File.Delete(text.Split("Details: ")[1].Trim());
            return (code, text);
        }
        finally
        {
            // These run in the finally, so the real console writers come back even when Main
            // throws.
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    /// <summary>Publishes DS4Windows.exe/.dll/.release (plus any extra files) and packs them with the store certificate.</summary>
    string Pack(string version, params string[] extra)
    {
        string publish = Path.Combine(root, "publish-" + version);
        foreach (string name in new[] { "DS4Windows.exe", "DS4Windows.dll" }.Concat(extra))
        {
            // Extra names may include subfolders, such as lang/de.txt, so the parent folder is
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(publish, name))!);
            // Each file's content is its name plus the version, such as "DS4Windows.exe 1.2.4", so
            // tests can tell which release wrote it.
            File.WriteAllText(Path.Combine(publish, name), name + " " + version);
        }
        File.WriteAllText(Path.Combine(publish, "DS4Windows.release"), "Nexus " + version + "\n");
        string package = Path.Combine(root, version + ".zip");
        // pack takes the publish folder, output path, version and certificate thumbprint; a
        // nonzero code fails the test with Main's output as the message.
        var result = Run("pack", publish, package, version, certificate.Thumbprint);
        Assert.True(result.Code == 0, result.Output);
        return package;
    }

    string Install => Path.Combine(root, "Nexus");

    /// <summary>
    /// Each staging uses a fresh folder, so several stages in one test don't collide.
    /// </summary>
    NexusVerifiedRelease Stage(string package) =>
        NexusReleaseTools.Verify(package, NexusReleaseTrust.PublicKey, Path.Combine(root, "stage-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// Maps relative path to content, so whole install trees can be compared with one Assert.Equal.
    /// </summary>
    Dictionary<string, string> Snapshot() => Directory.EnumerateFiles(Install, "*", SearchOption.AllDirectories)
        .ToDictionary(p => Path.GetRelativePath(Install, p), File.ReadAllText);

    /// <summary>
    /// The zip is declared before the stream, so the stream is disposed first and the archive is
    /// written after the new content is complete. When name is null, the content replaces the entry
    /// under its own name.
    /// </summary>
    static void Replace(string package, string entry, byte[] content, string name = null)
    {
        using var zip = ZipFile.Open(package, ZipArchiveMode.Update);
        zip.GetEntry(entry)!.Delete();
        using var stream = zip.CreateEntry(name ?? entry).Open();
        stream.Write(content);
    }

    [Fact]
    public void Pack_SignsPublishFolderWithStoreCertificate()
    {
        string package = Pack("1.2.3", "lang/de.txt");

        // Order matters here: the manifest, its signature, then payload files sorted by path under
        // payload/.
        using (var zip = ZipFile.OpenRead(package))
            Assert.Equal(new[] { "nexus-manifest.json", "nexus-manifest.sig", "payload/DS4Windows.dll", "payload/DS4Windows.exe", "payload/DS4Windows.release", "payload/lang/de.txt" },
                zip.Entries.Select(e => e.FullName));
        Assert.Equal("1.2.3", NexusReleaseTools.Verify(package, NexusReleaseTrust.PublicKey).Manifest.Version);
        // No leftover package.tmp may remain after a successful pack.
        Assert.False(File.Exists(package + ".tmp"));
    }

    [Fact]
    public void Verify_ReportsVerifiedVersion()
    {
        string package = Pack("1.2.3-beta.2");

        var result = Run("verify", package);

        Assert.Equal(0, result.Code);
        Assert.Contains("Publisher and payload verified: 1.2.3-beta.2", result.Output);
    }

    [Fact]
    public void Apply_InstallsUpgradesAndRefusesOlderOrEqual()
    {
        string older = Pack("1.2.3"), newer = Pack("1.2.4");

        Assert.Equal(0, Run("apply", older, Install, "0").Code);
        Assert.Equal("DS4Windows.exe 1.2.3", File.ReadAllText(Path.Combine(Install, "DS4Windows.exe")));
        Assert.Equal(0, Run("apply", newer, Install, "0").Code);
        Assert.Equal("DS4Windows.exe 1.2.4", File.ReadAllText(Path.Combine(Install, "DS4Windows.exe")));

        // With 1.2.4 installed, the older and the equal package are both refused with code 1, and
        // the installed .release file stays at 1.2.4.
        foreach (string package in new[] { older, newer })
        {
            var refused = Run("apply", package, Install, "0");
            Assert.Equal(1, refused.Code);
            Assert.Contains("Choose a newer Nexus release.", refused.Output);
        }
        Assert.Equal("Nexus 1.2.4", File.ReadAllText(Path.Combine(Install, "DS4Windows.release")).Trim());
    }

    [Fact]
    public void Rollback_RestoresPreviousInstall()
    {
        Assert.Equal(0, Run("apply", Pack("1.2.3", "old.txt"), Install, "0").Code);
        var before = Snapshot();
        var applied = Run("apply", Pack("1.2.4", "new.txt"), Install, "0");
        // apply prints the backup path after "Rollback backup: ", and rollback takes that path.
        string backup = applied.Output.Split("Rollback backup: ")[1].Trim();

        var result = Run("rollback", Install, backup, "0");

        Assert.Equal(0, result.Code);
        // The snapshot taken before the upgrade must match exactly, so old.txt and its content are
        // back and new.txt is gone.
        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void Verify_RejectsChangedPayloadByte()
    {
        string package = Pack("1.2.3");
        // The payload changes but the manifest and signature do not, so only the checksum
        // comparison can reject it.
        Replace(package, "payload/DS4Windows.exe", "DS4Windows.exe 1.2.4"u8.ToArray());

        var error = Assert.Throws<InvalidDataException>(() => NexusReleaseTools.Verify(package, NexusReleaseTrust.PublicKey));
        Assert.Contains("checksum", error.Message);
    }

    [Fact]
    public void Verify_RejectsSignatureFromAnotherKeyMissingKeyAndUnsafeManifestPath()
    {
        string package = Pack("1.2.3", "lang/de.txt");
        byte[] manifest;
        using (var zip = ZipFile.OpenRead(package))
        using (var stream = new MemoryStream())
        {
            zip.GetEntry("nexus-manifest.json")!.Open().CopyTo(stream);
            manifest = stream.ToArray();
        }
        using var other = RSA.Create(3072);
        // The genuine manifest is signed with an unrelated 3072-bit key using PSS, so only the key
        // is wrong.
        Replace(package, "nexus-manifest.sig", other.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));

        Assert.Throws<CryptographicException>(() => NexusReleaseTools.Verify(package, NexusReleaseTrust.PublicKey));
        // An empty trusted key is reported as a configuration error, not as a bad signature.
        var missing = Assert.Throws<InvalidOperationException>(() => NexusReleaseTools.Verify(Pack("1.2.4"), ""));
        Assert.StartsWith("Publisher signing identity is not configured", missing.Message);

        // Signed with the trusted key, the manifest lists a path that escapes the package folder.
        byte[] escaping = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(manifest).Replace("lang/de.txt", "../de.txt"));
        // The manifest, its signature with the trusted key, and the payload entry are all
        // replaced, so the signature and checksum agree and only the path rule is left to reject
        // the package.
        Replace(package, "nexus-manifest.json", escaping);
        Replace(package, "nexus-manifest.sig", certificate.GetRSAPrivateKey()!.SignData(escaping, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
        Replace(package, "payload/lang/de.txt", "lang/de.txt 1.2.3"u8.ToArray(), "payload/../de.txt");
        var unsafePath = Assert.Throws<InvalidDataException>(() => NexusReleaseTools.Verify(package, NexusReleaseTrust.PublicKey));
        Assert.Contains("package path", unsafePath.Message);
    }

    /// <summary>
    /// Rejected forms: a parent escape, a rooted path, a backslash separator, reserved device names
    /// bare or inside a folder, and a folder name ending in a dot.
    /// </summary>
    [Theory]
    [InlineData("../DS4Windows.exe")]
    [InlineData("/etc/DS4Windows.exe")]
    [InlineData("lang\\de.txt")]
    [InlineData("NUL.txt")]
    [InlineData("logs/com1.log")]
    [InlineData("lang./de.txt")]
    public void SafePath_RejectsEscapingAndDevicePaths(string path)
    {
        Assert.Throws<InvalidDataException>(() => NexusReleaseTools.SafePath(path));
    }

    [Fact]
    public void Apply_NeverReplacesUnmanagedFiles()
    {
        Directory.CreateDirectory(Install);
        File.WriteAllText(Path.Combine(Install, "notes.txt"), "mine");
        // A non-empty folder holding a file that no install put there is refused before anything
        // is written.
        Assert.Throws<InvalidDataException>(() => NexusReleaseTools.Apply(Stage(Pack("1.2.3")), Install));

        File.Delete(Path.Combine(Install, "notes.txt"));
        NexusReleaseTools.Apply(Stage(Pack("1.2.3")), Install);
        File.WriteAllText(Path.Combine(Install, "notes.txt"), "mine");
        // An upgrade that would overwrite a file the install doesn't manage fails with
        // IOException, and that file keeps its content.
        var error = Assert.Throws<IOException>(() => NexusReleaseTools.Apply(Stage(Pack("1.2.4", "notes.txt")), Install));

        Assert.Contains("unmanaged file", error.Message);
        Assert.Equal("mine", File.ReadAllText(Path.Combine(Install, "notes.txt")));
    }

    [Fact]
    public void Apply_FailurePartWayLeavesInstallAsItWas()
    {
        NexusReleaseTools.Apply(Stage(Pack("1.2.3", "old.txt")), Install);
        var before = Snapshot();
        var release = Stage(Pack("1.2.4", "new.txt"));

        // The callback receives a running count of written files; throwing at 2 fails the apply
        // after some files are written, and Apply must undo those writes.
        Assert.Throws<IOException>(() => NexusReleaseTools.Apply(release, Install, written => { if (written == 2) throw new IOException("Disk full."); }));

        Assert.Equal(before, Snapshot());
    }

    [Fact]
    public void Rollback_OfFreshInstallRemovesAddedFiles()
    {
        // Apply returns the backup path that Rollback takes.
        string backup = NexusReleaseTools.Apply(Stage(Pack("1.2.3", "lang/de.txt")), Install);

        NexusReleaseTools.Rollback(Install, backup);

        // The emptied subfolder goes too, so installing into the folder again is allowed.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Install));
        NexusReleaseTools.Apply(Stage(Pack("1.2.4", "lang/de.txt")), Install);
    }

    [Fact]
    public void IsNewer_OrdersPreviewBetaRelease()
    {
        // Pre-release tags rank preview below beta below final. Numeric parts compare as numbers,
        // so beta.10 beats beta.9 and 1.10.0-preview.1 beats 1.9.9. Equal versions are not newer.
        Assert.True(NexusReleaseTools.IsNewer("1.2.0-beta.1", "1.2.0-preview.9"));
        Assert.True(NexusReleaseTools.IsNewer("1.2.0", "1.2.0-beta.4"));
        Assert.True(NexusReleaseTools.IsNewer("1.2.0-beta.10", "1.2.0-beta.9"));
        Assert.True(NexusReleaseTools.IsNewer("1.10.0-preview.1", "1.9.9"));
        Assert.False(NexusReleaseTools.IsNewer("1.2.0-preview.9", "1.2.0-beta.1"));
        Assert.False(NexusReleaseTools.IsNewer("1.2.0", "1.2.0"));
    }
}

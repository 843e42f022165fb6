/*
 * Persists and checks installer setup checkpoints, vets optional driver releases from GitHub
 * release JSON, decodes gamepad feedback packets, and builds the local server's command line. A
 * checkpoint is read, extended with Begin, then written back with Save. Save replaces the file
 * through a temporary file. Checkpoints carry a boot id, so a pending restart only counts within
 * the boot that recorded it.
 */
using System.Text.Json;

namespace Nexus.Viiper;

/// <summary>An upstream release asset with its verified digest and size.</summary>
public sealed record UpstreamRelease(string Tag, string AssetName, Uri Download, string Sha256, long Size);

/// <summary>Setup stage state tied to the boot it was recorded under.</summary>
public sealed record SetupCheckpoint(string BootId, bool RestartRequired, string Stage, string[] Components);

public static class SetupCheckpoints
{
    public static SetupCheckpoint? Read(string path)
    {
        if (!File.Exists(path)) return null;
        // Files over 16 KiB are rejected before any text is read or parsed.
        if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("Setup checkpoint is too large.");
        var state = JsonSerializer.Deserialize<SetupCheckpoint>(File.ReadAllText(path)) ??
            throw new InvalidDataException("Invalid setup checkpoint.");
        // A checkpoint is accepted only with a non-blank boot id and at most eight components,
        // each one of the four known component names.
        if (string.IsNullOrWhiteSpace(state.BootId) || state.Components is null || state.Components.Length > 8 ||
            state.Components.Any(c => c is not ("VIIPER" or "USBIP" or "HidHide" or "FakerInput")))
            throw new InvalidDataException("Invalid setup checkpoint contents.");
        return state;
    }

    /// <summary>
    /// A restart flag saved under an earlier boot reads as false, because that restart has already
    /// happened.
    /// </summary>
    public static bool RequiresRestart(SetupCheckpoint? state, string currentBoot) =>
        state?.RestartRequired == true && state.BootId == currentBoot;

    /// <summary>
    /// Carries the restart flag forward only within the same boot and appends the component without
    /// duplicates. For example, previous ["VIIPER"] plus "USBIP" gives ["VIIPER","USBIP"], while
    /// adding "VIIPER" again leaves the list unchanged.
    /// </summary>
    public static SetupCheckpoint Begin(SetupCheckpoint? previous, string boot, string component) =>
        new(boot, RequiresRestart(previous, boot), "Installing",
            (previous?.Components ?? Array.Empty<string>()).Append(component).Distinct().ToArray());

    public static void Save(string path, SetupCheckpoint state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A random suffix keeps concurrent saves from sharing a temporary file, and CreateNew
        // fails rather than overwrite one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, state);
                // Flush(true) pushes the data to disk before the move, so the replaced file is
                // never half-written.
                stream.Flush(true);
            }
            File.Move(temporary, path, true);
        }
        finally
        {
            // This only finds the temporary file if writing or the move failed, so no stray file
            // is left behind.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>Controller feedback decoded from an upstream gamepad packet.</summary>
public readonly record struct StandardFeedback(byte Large, byte Small, bool MotorsUpdated, bool ColorUpdated,
    bool BlinkUpdated, byte Red, byte Green, byte Blue, byte FlashOn, byte FlashOff)
{
    public static StandardFeedback Decode(string name, byte[] packet)
    {
        // The expected length comes from the contract for this controller name, so index reads
        // below stay in range.
        if (packet.Length != GamepadContract.Get(name).FeedbackBytes)
            throw new InvalidDataException("Wrong upstream feedback packet size.");
        // For xbox360 the bytes are large then small. For dualshock4, byte 0 holds update flags in
        // bits 0 to 2, and large sits at index 2. Any other name reads small then large, then RGB.
        return name switch
        {
            "xbox360" => new(packet[0], packet[1], true, false, false, 0, 0, 0, 0, 0),
            "dualshock4" => new(packet[2], packet[1], (packet[0] & 1) != 0, (packet[0] & 2) != 0,
                (packet[0] & 4) != 0, packet[3], packet[4], packet[5], packet[6], packet[7]),
            _ => new(packet[1], packet[0], true, true, false, packet[2], packet[3], packet[4], 0, 0)
        };
    }
}

/// <summary>An exact, stable optional driver release and its verified digest.</summary>
public sealed record OptionalDriverRelease(string Component, string Tag, string Name, Uri Download, string Sha256,
    long Size);

public static class OptionalDriverReleases
{
    public static string Repository(string component) => component switch
    {
        "HidHide" => "nefarius/HidHide",
        "FakerInput" => "Ryochan7/FakerInput",
        _ => throw new ArgumentException("Unknown optional driver.")
    };

    public static OptionalDriverRelease Parse(string component, string json)
    {
        var repository = Repository(component);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.GetProperty("draft").GetBoolean() || root.GetProperty("prerelease").GetBoolean())
            throw new InvalidDataException("A stable driver release is required.");
        var tag = root.GetProperty("tag_name").GetString() ?? "";
        // A leading "v" is trimmed before parsing, so "v1.2.3" passes and "beta" is rejected.
        if (!Version.TryParse(tag.TrimStart('v'), out _)) throw new InvalidDataException("Invalid driver version.");
        // The asset filter uses the installer name pattern for the component, and exactly one
        // match is required.
        var assets = root.GetProperty("assets").EnumerateArray().Where(a =>
        {
            var assetName = a.GetProperty("name").GetString() ?? "";
            return component == "HidHide"
                ? assetName.StartsWith("HidHide_", StringComparison.Ordinal) && assetName.EndsWith("_x64.exe", StringComparison.Ordinal)
                : assetName.StartsWith("FakerInput_", StringComparison.Ordinal) && assetName.EndsWith("_x64.msi", StringComparison.Ordinal);
        }).ToArray();
        if (assets.Length != 1) throw new InvalidDataException("The Windows x64 driver installer was not found uniquely.");
        var asset = assets[0];
        var name = asset.GetProperty("name").GetString()!;
        var url = new Uri(asset.GetProperty("browser_download_url").GetString()!);
        // The download URL must be https on github.com, with no query, and its path must rebuild
        // exactly from the repository, the escaped tag and the asset name.
        if (url.Scheme != Uri.UriSchemeHttps || url.Host != "github.com" ||
            url.AbsolutePath != $"/{repository}/releases/download/{Uri.EscapeDataString(tag)}/{name}" || url.Query != "")
            throw new InvalidDataException("Installer URL is outside the official driver release.");
        var digest = asset.TryGetProperty("digest", out var digestProperty) ? digestProperty.GetString() ?? "" : "";
        // When the asset has no digest, a fixed digest is used for this one release only.
        if (digest is "" && component == "HidHide" && tag == "v1.5.230.0" && name == "HidHide_1.5.230_x64.exe")
            digest = "sha256:F4BBBCB82E6258641B887C74BC81C4C5F66E4AA811808DFC304347687B7605F6";
        // 71 characters is the "sha256:" prefix plus 64 hex digits. The prefix is then stripped
        // from the stored value.
        if (!digest.StartsWith("sha256:", StringComparison.Ordinal) || digest.Length != 71 || !digest[7..].All(Uri.IsHexDigit))
            throw new InvalidDataException("No trusted installer SHA-256 is available.");
        var size = asset.GetProperty("size").GetInt64();
        // Accepts sizes from 1 byte up to 64 MiB.
        return size is < 1 or > 64L * 1024 * 1024 ? throw new InvalidDataException("Unexpected installer size.") :
            new(component, tag, name, url, digest[7..], size);
    }
}

/// <summary>Command-line arguments for the local VIIPER server.</summary>
public static class ServerLaunch
{
    /// <summary>
    /// Both the API and USB listeners are bound to the loopback address, and local clients must
    /// authenticate.
    /// </summary>
    public static string[] Arguments(string configPath, int apiPort, int usbPort, bool autoAttach = true) =>
        ["server", "--config=" + configPath, "--update-notify=none", "--log.level=error", "--no-tray",
            "--api.addr=127.0.0.1:" + apiPort, "--usb.addr=127.0.0.1:" + usbPort,
            "--api.require-local-host-auth=true", "--api.auto-attach-local-client=" +
            (autoAttach ? "true" : "false")];
}

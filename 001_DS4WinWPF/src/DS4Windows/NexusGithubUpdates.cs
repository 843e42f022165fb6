/*
 * Finds the newest stable release of the update package on GitHub and downloads it with size and
 * SHA-256 checks. CheckAsync fetches up to 100 releases under a 20-second limit and a 2 MiB cap.
 * Parse keeps only entries whose flags, tag, page URL, single asset, download URL, digest and size
 * all match the expected shape, and picks the highest version. IsNewer compares that version with
 * the installed one. DownloadAsync re-checks the record, streams into a uniquely named partial
 * file, verifies the length and hash, and only then moves the file over the destination.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DS4Windows;

internal sealed class NexusGithubUpdates
{
    internal const string Repository = "https://github.com/telsalix/DS4WindowsNexus";
    internal const string ReleasesPage = Repository + "/releases";
    internal const string AssetName = "DS4Windows-Nexus-x64.zip";
    internal const long MaximumPackageBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Used by every instance that isn't given its own client; the five-minute timeout also bounds
    /// the whole package download.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromMinutes(5) };
    private readonly HttpClient client;

    internal NexusGithubUpdates(HttpClient? client = null) => this.client = client ?? SharedClient;

    internal async Task<NexusGithubRelease?> CheckAsync(CancellationToken token = default)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Cancels on the caller's token or after 20 seconds, whichever comes first, so a stalled
        // check cannot hang.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.github.com/repos/telsalix/DS4WindowsNexus/releases?per_page=100");
        request.Headers.UserAgent.ParseAdd("DS4Windows-Nexus/1.0");
        request.Headers.Accept.ParseAdd("application/vnd.github+json");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new IOException("GitHub is limiting update checks. Please try again later.");
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        using var body = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) > 0)
        {
            // Checked before each write, so the buffered body never grows past 2 MiB however much
            // the server sends.
            if (body.Length + read > 2L * 1024 * 1024)
                throw new IOException("GitHub update information exceeds the supported size.");
            body.Write(buffer, 0, read);
        }
        return Parse(body.ToArray());
    }

    internal static NexusGithubRelease? Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 32 });
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new IOException("Invalid GitHub release response.");
        NexusGithubRelease? result = null;
        foreach (var release in document.RootElement.EnumerateArray())
        {
            // A missing flag is treated the same as true, so only entries that explicitly say
            // false for both draft and prerelease survive.
            if (!release.TryGetProperty("draft", out var draft) || draft.ValueKind != JsonValueKind.False) continue;
            if (!release.TryGetProperty("prerelease", out var prerelease) || prerelease.ValueKind != JsonValueKind.False) continue;
            var tag = GetString(release, "tag_name");
            // Requires exactly three numeric parts with an optional leading v: v2.1.0 becomes
            // 2.1.0, while v2.1 or 2.1.0-beta are skipped.
            if (!Regex.IsMatch(tag, "^v?\\d+\\.\\d+\\.\\d+$") || !Version.TryParse(tag.TrimStart('v'), out var version)) continue;
            var page = Repository + "/releases/tag/" + tag;
            // The page URL must equal the one rebuilt from the repository and tag, so an entry
            // pointing elsewhere is ignored.
            if (GetString(release, "html_url") != page) continue;
            if (!release.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array) continue;
            var matching = assets.EnumerateArray()
                .Where(a => GetString(a, "name") == AssetName)
                .ToArray();
            if (matching.Length != 1) continue;
            var asset = matching[0];
            var expectedDownload = Repository + "/releases/download/" + tag + "/" + AssetName;
            var digest = GetString(asset, "digest");
            // The digest must be sha256: followed by 64 hex digits; digest[7..] later strips that
            // seven-character prefix.
            if (GetString(asset, "browser_download_url") != expectedDownload || !Regex.IsMatch(digest, "^sha256:[a-fA-F0-9]{64}$")) continue;
            if (!asset.TryGetProperty("size", out var sizeElement) || sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetInt64(out var size) ||
                size <= 0 || size > MaximumPackageBytes)
                continue;
            // Keeps the highest version whatever the array order; on equal versions the first one
            // found stays.
            if (result == null || version > Version.Parse(result.Version))
                result = new NexusGithubRelease(version.ToString(), page, expectedDownload, size, digest[7..]);
        }
        return result;
    }

    private static string GetString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    internal static bool IsNewer(string offered, string installed)
    {
        // Drops everything after the first hyphen, so an installed 3.2.1-nexus compares as 3.2.1
        // and an offered 3.2.2 is newer; unparsable input gives false.
        var baseVersion = installed.Split('-')[0];
        return Version.TryParse(offered, out var latest) && Version.TryParse(baseVersion, out var current) && latest > current;
    }

    internal async Task DownloadAsync(NexusGithubRelease release, string destination, IProgress<int>? progress, CancellationToken token)
    {
        // The record is validated again here; the URL must match the download path for the tag
        // with or without a leading v.
        if (release == null || !Regex.IsMatch(release.Version, "^\\d+\\.\\d+\\.\\d+$") ||
            !Regex.IsMatch(release.Sha256, "^[a-fA-F0-9]{64}$") ||
            release.Size <= 0 || release.Size > MaximumPackageBytes ||
            !new[]{"v"+release.Version, release.Version}.Any(tag => release.DownloadUrl == Repository + "/releases/download/" + tag + "/" + AssetName))
            throw new IOException("Invalid Nexus update download.");
        // The random suffix and FileMode.CreateNew keep partial files apart, and the destination
        // is untouched until verification passes.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
        using var request = new HttpRequestMessage(HttpMethod.Get, release.DownloadUrl);
        request.Headers.UserAgent.ParseAdd("DS4Windows-Nexus/1.0");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A Content-Length header, when present, must match; without one, the running total in the
        // loop enforces the size.
        if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            throw new IOException("The update size does not match GitHub.");
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                total += read;
                // Stops as soon as the stream outgrows the expected size, before the extra bytes
                // are hashed or written.
                if (total > release.Size) throw new IOException("The update exceeds its expected size.");
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                // For example, 50 MiB of 200 MiB reports 25; because total never exceeds Size, the
                // value stays between 0 and 100.
                progress?.Report((int)(100 * total / release.Size));
            }
        }
        // Runs after the file is closed; a short stream or a hash mismatch throws, and the finally
        // block deletes the partial file.
        if (total != release.Size || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Update verification failed. The downloaded file was discarded.");
        token.ThrowIfCancellationRequested();
        // Overwrites any existing destination; after the move the temporary path is gone, so the
        // cleanup has nothing to delete.
        File.Move(temporary, destination, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/*
 * Tests release discovery and package download against GitHub release metadata without touching
 * the network. Parse takes a serialized JSON array built by the Asset and Release helpers. It
 * returns only the highest version whose release passes every check. DownloadAsync runs through an
 * HttpClient whose Handler answers each request with a fixed payload and counts the requests, so a
 * test can see which failures are caught before anything is sent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DS4Windows;

namespace Nexus.Tests.App;

public sealed class GithubUpdatesTests
{
    private const string Repo = NexusGithubUpdates.Repository;

    /// <summary>
    /// Builds a valid asset for the tag: the expected package name, size 10, a sha256 digest of 64
    /// hex digits, and a download URL under the repository's release path for that tag.
    /// </summary>
    private static Dictionary<string, object> Asset(string tag) => new()
    {
        ["name"] = NexusGithubUpdates.AssetName, ["size"] = 10, ["digest"] = "sha256:" + new string('a', 64),
        ["browser_download_url"] = Repo + "/releases/download/" + tag + "/" + NexusGithubUpdates.AssetName
    };

    /// <summary>A valid release; key sets (or, with a null value, removes) one release or "asset." value.</summary>
    private static Dictionary<string, object> Release(string tag, string key = null, object value = null)
    {
        // The asset dictionary is shared by reference with the release's assets array. That is why
        // edits to an "asset." key below land inside the release.
        var asset = Asset(tag);
        var release = new Dictionary<string, object>
        {
            ["draft"] = false, ["prerelease"] = false, ["tag_name"] = tag,
            ["html_url"] = Repo + "/releases/tag/" + tag, ["assets"] = new[] { asset }
        };
        if (key == null) return release;
        var target = key.StartsWith("asset.") ? asset : release;
        key = key.Replace("asset.", "");
        if (value == null) target.Remove(key); else target[key] = value;
        return release;
    }

    private static byte[] Json(params object[] releases) => JsonSerializer.SerializeToUtf8Bytes(releases);

    [Fact]
    public void ParseKeepsTheHighestValidStableRelease()
    {
        // Versions compare numerically, so v1.10.0 beats v1.3.0 and v1.2.0. The result drops the v
        // prefix and the sha256: label and keeps the digest exactly as given.
        var release = NexusGithubUpdates.Parse(Json(Release("v1.2.0"), Release("v1.10.0", "asset.digest", "sha256:" + new string('B', 64)), Release("1.10.0"), Release("v1.3.0")));
        Assert.Equal(new NexusGithubRelease("1.10.0", Repo + "/releases/tag/v1.10.0",
            Repo + "/releases/download/v1.10.0/" + NexusGithubUpdates.AssetName, 10, new string('B', 64)), release);
    }

    [Fact]
    public void ParseSkipsEachKindOfBadRelease()
    {
        var twoAssets = Release("v9.0.9");
        twoAssets["assets"] = new[] { Asset("v9.0.9"), Asset("v9.0.9") };
        // Each release breaks one rule: draft or prerelease set to true, a flag missing or given
        // as a string, a two-part version, a page URL for another tag, no assets or two assets, a
        // wrong asset name, a download URL outside the repository, a non-hex digest, or a size
        // that is zero, over MaximumPackageBytes, a string or missing.
        var bad = new object[]
        {
            Release("v9.0.0", "draft", true), Release("v9.0.1", "prerelease", true), Release("v9.0.2", "draft"),
            Release("v9.0.3", "prerelease", "false"), Release("v9.1"),
            Release("v9.0.6", "html_url", Repo + "/releases/tag/v1.0.0"), Release("v9.0.7", "assets"),
            Release("v9.0.8", "asset.name", "Other.zip"), twoAssets,
            Release("v9.1.0", "asset.browser_download_url", "https://example.invalid/" + NexusGithubUpdates.AssetName),
            Release("v9.1.1", "asset.digest", "sha256:" + new string('g', 64)),
            Release("v9.1.3", "asset.size", 0), Release("v9.1.4", "asset.size", NexusGithubUpdates.MaximumPackageBytes + 1),
            Release("v9.1.5", "asset.size", "10"), Release("v9.1.6", "asset.size")
        };
        Assert.Null(NexusGithubUpdates.Parse(Json(bad)));
        // Appending one valid v1.0.0 release makes it the result. This shows the bad entries are
        // skipped instead of failing the whole parse.
        Assert.Equal("1.0.0", NexusGithubUpdates.Parse(Json(bad.Append(Release("v1.0.0")).ToArray()))!.Version);
        // A JSON object instead of an array is a hard failure: an IOException, not a null result.
        Assert.Throws<IOException>(() => NexusGithubUpdates.Parse("{}"u8.ToArray()));
    }

    /// <summary>
    /// Test double that answers every request through the supplied delegate and counts the requests
    /// it receives.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        internal int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            return Task.FromResult(respond(request));
        }
    }

    /// <summary>
    /// Builds metadata for a v1.3.0 release. The digest defaults to the lowercase hex SHA-256 of
    /// the payload, so only the sha argument can make it wrong.
    /// </summary>
    private static NexusGithubRelease For(byte[] payload, long size, string sha = null) =>
        new("1.3.0", Repo + "/releases/tag/v1.3.0", Repo + "/releases/download/v1.3.0/" + NexusGithubUpdates.AssetName,
            size, sha ?? Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant());

    [Fact]
    public async Task DownloadChecksSizeAndHashAndLeavesNoFileOnFailure()
    {
        var dir = Directory.CreateTempSubdirectory("nexus-").FullName;
        try
        {
            var payload = RandomNumberGenerator.GetBytes(5000);
            var handler = new Handler(request =>
            {
                Assert.Equal(Repo + "/releases/download/v1.3.0/" + NexusGithubUpdates.AssetName, request.RequestUri!.ToString());
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(payload) };
            });
            var updates = new NexusGithubUpdates(new HttpClient(handler));
            var destination = Path.Combine(dir, "update.zip");

            await updates.DownloadAsync(For(payload, payload.Length), destination, null, default);
            Assert.Equal(payload, File.ReadAllBytes(destination));
            File.Delete(destination);

            // Each case breaks one check. An all-zero digest fails hashing, a size one byte short
            // disagrees with the response length, and a download URL outside the repository is
            // refused.
            var failures = new[]
            {
                (For(payload, payload.Length, new string('0', 64)), "verification failed"),
                (For(payload, payload.Length - 1), "does not match GitHub"), // Content-Length differs from the release size
                (For(payload, payload.Length) with { DownloadUrl = "https://example.invalid/" + NexusGithubUpdates.AssetName }, "Invalid Nexus update")
            };
            foreach (var (release, message) in failures)
                Assert.Contains(message, (await Assert.ThrowsAsync<IOException>(() => updates.DownloadAsync(release, destination, null, default))).Message);
            // Three requests were made: the successful download plus the hash and size failures.
            // The foreign URL is rejected before any request is sent.
            Assert.Equal(3, handler.Calls);
            // Every failure removed whatever it had written, so the folder ends up empty.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}

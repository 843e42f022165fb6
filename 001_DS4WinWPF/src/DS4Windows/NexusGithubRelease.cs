/*
 * Holds the version, page and download links, size and SHA-256 value describing one published
 * release.
 */
using System;
using System.Net.Http;
using System.Text.Json;

namespace DS4Windows
{
    internal sealed record NexusGithubRelease(string Version, string PageUrl, string DownloadUrl, long Size, string Sha256);
}

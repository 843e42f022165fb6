/*
 * Reads a release public key embedded in the assembly as text, and declares records for a release
 * manifest and its files, a verified release with its stage, and an install's rollback state.
 */
using System.Reflection;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace DS4Windows;
/// <summary>
/// Re-reads the resource on every access, and returns an empty string rather than throwing when it
/// is missing.
/// </summary>
internal static class NexusReleaseTrust{internal static string PublicKey{get{using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Nexus.ReleasePublicKey");if(stream==null)return "";using var reader=new StreamReader(stream);return reader.ReadToEnd();}}}
internal sealed record NexusReleaseFile(string Path,long Size,string Sha256);
internal sealed record NexusReleaseManifest(string Product,string Version,NexusReleaseFile[] Files);
internal sealed record NexusVerifiedRelease(NexusReleaseManifest Manifest,string Stage);
/// <summary>
/// NewFiles holds bare strings, while OriginalFiles keeps each file's size and SHA-256.
/// </summary>
internal sealed record NexusRollbackState(string InstallRoot,string State,string[] NewFiles,NexusReleaseFile[] OriginalFiles);

using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using DS4Windows.InputDevices;
using Microsoft.Win32;

namespace DS4Windows;

internal sealed record NexusReleaseFile(string Path, long Size, string Sha256);

internal sealed record NexusReleaseManifest(string Product, string Version, NexusReleaseFile[] Files);

internal sealed record NexusVerifiedRelease(NexusReleaseManifest Manifest, string Stage);

internal sealed record NexusRollbackState(string InstallRoot, string State,
    string[] NewFiles, NexusReleaseFile[] OriginalFiles);

internal static class NexusReleaseTrust
{
    /// <summary>
    /// Each read reopens the embedded resource and returns its text again. A missing resource gives
    /// an empty string instead of throwing, so callers must handle that case.
    /// </summary>
    internal static string PublicKey
    {
        get
        {
            using var s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Nexus.ReleasePublicKey");
            if (s is null) return "";
            using var r = new StreamReader(s);
            return r.ReadToEnd();
        }
    }
}

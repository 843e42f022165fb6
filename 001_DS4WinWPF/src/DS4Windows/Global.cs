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
using System.Xml.Linq;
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
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Nexus.ReleasePublicKey");
            if (stream is null) return "";
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}

/// <summary>
/// Application-wide settings and the per-slot state the controller service fills when it loads a
/// slot's profile. Load and Save keep the slot profile names, the auto-profile choice and the main
/// window's size in one settings file under appdatapath.
/// </summary>
internal static class Global
{
    internal const int MAX_DS4_CONTROLLER_COUNT = 8;
    internal static string appdatapath = NexusIdentity.ConfigDirectory;
    internal static string SettingsPath => Path.Combine(appdatapath, "Settings.xml");
    /// <summary>
    /// Each slot starts on the default profile that the first run writes (Profiles/Default.xml).
    /// </summary>
    internal static string[] ProfilePath = Enumerable.Repeat("Default", MAX_DS4_CONTROLLER_COUNT).ToArray();
    internal static bool AutoProfileRevertDefaultProfile = true;
    internal static double FormWidth, FormHeight;
    internal static bool[] EnableOutputDataToDS4 = new bool[MAX_DS4_CONTROLLER_COUNT];
    internal static LightbarSettingInfo[] LightbarSettingsInfo = Enumerable.Range(0, MAX_DS4_CONTROLLER_COUNT).Select(_ => new LightbarSettingInfo()).ToArray();
    internal static BackingStore store = new();

    /// <summary>
    /// Reads the settings file. A missing or unreadable file returns false and leaves the current
    /// values; an element the file lacks keeps its value too.
    /// </summary>
    internal static bool Load()
    {
        if (!File.Exists(SettingsPath)) return false;
        try
        {
            var root = NexusGameProfileStore.ReadXml(SettingsPath).Root!;
            for (int i = 0; i < MAX_DS4_CONTROLLER_COUNT; i++)
                if (root.Element("Controller" + (i + 1)) is { } profile) ProfilePath[i] = profile.Value;
            if (root.Element("AutoProfileRevertDefaultProfile") is { } revert) AutoProfileRevertDefaultProfile = (bool)revert;
            if (root.Element("FormWidth") is { } width) FormWidth = (double)width;
            if (root.Element("FormHeight") is { } height) FormHeight = (double)height;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException)
        {
            AppLogger.LogToGui("Settings could not be read: " + e.Message, true);
            return false;
        }
    }

    /// <summary>
    /// Writes the settings file through a temp file, so a failed save leaves the old file whole.
    /// </summary>
    internal static bool Save()
    {
        try
        {
            var root = new XElement("Settings");
            for (int i = 0; i < MAX_DS4_CONTROLLER_COUNT; i++) root.Add(new XElement("Controller" + (i + 1), ProfilePath[i] ?? ""));
            root.Add(new XElement("AutoProfileRevertDefaultProfile", AutoProfileRevertDefaultProfile),
                new XElement("FormWidth", FormWidth), new XElement("FormHeight", FormHeight));
            Directory.CreateDirectory(appdatapath);
            NexusMaintenance.SaveAtomic(new XDocument(root), SettingsPath);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLogger.LogToGui("Settings could not be saved: " + e.Message, true);
            return false;
        }
    }
}

internal enum LightbarMode { DS4Win, Passthru }

internal sealed class LightbarSettingInfo
{
    internal LightbarMode mode = LightbarMode.DS4Win;
}

/// <summary>
/// Per-slot feedback settings, as loaded from each slot's profile.
/// </summary>
internal sealed class BackingStore
{
    internal AudioHapticsProfileSettings[] audioHapticsSettings = Enumerable.Range(0, Global.MAX_DS4_CONTROLLER_COUNT).Select(_ => new AudioHapticsProfileSettings()).ToArray();
    internal TriggerLabProfileSettings[] triggerLabSettings = Enumerable.Range(0, Global.MAX_DS4_CONTROLLER_COUNT).Select(_ => new TriggerLabProfileSettings()).ToArray();
}

using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DS4Windows
{
    internal static class NexusDualSenseSetup
    {
        /// <summary>
        /// Works on a copy, so the source document is left untouched. The output device follows
        /// nativeGame alone, while lightbar, speaker and trigger choices need native feedback to be
        /// available as well.
        /// </summary>
        internal static XDocument Build(XDocument source, bool edge, bool nativeGame, bool nativeFeedbackAvailable = true)
        {
            if (source?.Root?.Name != "DS4Windows") throw new InvalidDataException("Save a valid base profile before running setup.");
            var usableNative = nativeGame && nativeFeedbackAvailable;
            var x = new XDocument(source); var r = x.Root!;
            Set(r, "OutputContDevice", nativeGame ? (edge ? "DualSenseEdge" : "DualSense") : "Xbox 360");
            Set(r, "DinputOnly", false); Set(r, "outputDataToDS4", true); Set(r, "LightbarMode", usableNative ? "Passthru" : "DS4Win"); Set(r, "Color", "100,220,205"); Set(r, "ChargingColor", "100,220,205");
            Set(r, "ledAsBatteryIndicator", false); Set(r, "Rainbow", 0); Set(r, "ChargingType", 0); Set(r, "flashBatteryAt", 0);
            var c = Child(r, "DualSenseControllerSettings"); var rs = Child(c, "RumbleSettings"); Set(rs, "EmulationMode", "Accurate"); Set(rs, "HapticPowerLevel", 0);
            // HeadsetPluggedIn is dropped rather than written, unlike the other audio fields.
            var a = Child(c, "AudioSettings"); Set(a, "EnableSpeakerOutput", usableNative); Set(a, "HeadsetOnlyAudio", false); a.Elements("HeadsetPluggedIn").Remove(); Set(a, "CaptureEndpointId", ""); Set(a, "SpeakerEndpointId", ""); Set(a, "EnableMicrophonePassthrough", false);
            Replace(r, "AudioHaptics", new AudioHapticsProfileSettings { NexusDefaultsVersion = 1, Enabled = true, GainPercent = 50, Mode = AudioHapticsMode.Mix, Source = AudioHapticsSourceKind.SystemAudio, Response = AudioHapticsResponse.Balanced, BassFocus = AudioHapticsBassFocus.Balanced, Attack = AudioHapticsAttack.Soft, Release = AudioHapticsRelease.Smooth });
            // The return value is ignored; the null check below is the only guard.
            TriggerLabPresetCatalog.TryCreateEffect("soft-resistance", out var effect);
            if (effect == null) throw new InvalidOperationException("The soft resistance preset is unavailable.");
            // The right side gets a clone so the two sides never share one effect instance.
            // Trigger effects run only without usable native feedback, and game rumble fallback
            // only with it.
            Replace(r, "TriggerLab", new TriggerLabProfileSettings { Enabled = true, Linked = true, LeftActive = !usableNative, RightActive = !usableNative, Left = effect, Right = effect.Clone(), GameRumbleFallback = usableNative, LeftGameRumbleVibration = false, RightGameRumbleVibration = false });
            return x;
        }

        internal static string Create(string profileDirectory, XDocument source, bool edge, bool nativeGame, bool nativeFeedbackAvailable = true)
        {
            var x = Build(source, edge, nativeGame, nativeFeedbackAvailable); Directory.CreateDirectory(profileDirectory);
            // Existing names are compared case-insensitively. Candidates run "Nexus DualSense -
            // Immersive", then "... 2" up to "... 999".
            var baseName = "Nexus " + (edge ? "Edge" : "DualSense") + (!nativeGame ? " - Immersive" : nativeFeedbackAvailable ? " - Native game" : " - PlayStation Output"); var names = Directory.EnumerateFiles(profileDirectory, "*.xml").Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
            for (int i = 1; i <= 999; i++) { var n = baseName + (i == 1 ? "" : " " + i); if (names.Contains(n)) continue; var p = Path.Combine(profileDirectory, n + ".xml");
                FileStream stream;
                // CreateNew fails if the file appeared after enumeration. That number is then
                // skipped; any other IOException propagates.
                try { stream = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
                catch (IOException) when (File.Exists(p)) { continue; }
                // The file is flushed to disk before the name is returned. If saving fails, the
                // partial file is deleted and the error rethrown.
                try { using (stream) { x.Save(stream); stream.Flush(true); } return n; }
                catch { File.Delete(p); throw; } }
            throw new IOException("No free setup profile name was found.");
        }
        private static XElement Child(XElement parent, string name) { var e = parent.Element(name); if (e == null) { e = new XElement(name); parent.Add(e); } return e; }
        /// <summary>
        /// Removes every existing copy before appending, so duplicates collapse and the element
        /// moves to the end.
        /// </summary>
        private static void Set(XElement parent, string name, object value) { parent.Elements(name).Remove(); parent.Add(new XElement(name, value)); }
        /// <summary>
        /// Empty namespaces keep xmlns attributes off the fragment, and the root takes the given
        /// name instead of the type name.
        /// </summary>
        internal static void Replace<T>(XElement root, string name, T value)
        { var s = new XmlSerializer(typeof(T), new XmlRootAttribute(name)); using var writer = new StringWriter(); var ns = new XmlSerializerNamespaces(); ns.Add("", ""); s.Serialize(writer, value, ns); root.Elements(name).Remove(); root.Add(XElement.Parse(writer.ToString())); }
    }
}

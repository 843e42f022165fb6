/*
 * Derives a DualSense or DualSense Edge setup profile from a saved base profile and writes it
 * under an unused file name. Build copies the source XML, then overwrites the output device,
 * lightbar, rumble, audio, audio-haptics and trigger settings. Create calls Build and then tries
 * numbered names until one file can be created exclusively. Child, Set and Replace edit only the
 * copy, so the caller's document stays unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DS4Windows
{
    internal static class NexusDualSenseSetup
    {
        internal static XDocument Build(XDocument source, bool edge, bool nativeGame, bool nativeFeedbackAvailable = true)
        {
            // A null source or a root not named DS4Windows both fail here, before anything is
            // copied.
            if (source?.Root?.Name != "DS4Windows") throw new InvalidDataException("Save a valid base profile before running setup.");
            // Native feedback (passthrough lightbar, speaker output, inactive trigger effects)
            // needs both flags. The output device follows nativeGame alone. For example,
            // nativeGame true with feedback unavailable gives DualSense output but the DS4Win
            // lightbar and active trigger effects.
            var usableNative = nativeGame && nativeFeedbackAvailable;
            // The XDocument copy constructor makes a deep copy, so the edits below never reach the
            // source.
            var document = new XDocument(source); var root = document.Root!;
            Set(root, "OutputContDevice", nativeGame ? (edge ? "DualSenseEdge" : "DualSense") : "Xbox 360");
            Set(root, "DinputOnly", false); Set(root, "outputDataToDS4", true); Set(root, "LightbarMode", usableNative ? "Passthru" : "DS4Win"); Set(root, "Color", "100,220,205"); Set(root, "ChargingColor", "100,220,205");
            Set(root, "ledAsBatteryIndicator", false); Set(root, "Rainbow", 0); Set(root, "ChargingType", 0); Set(root, "flashBatteryAt", 0);
            var controller = Child(root, "DualSenseControllerSettings"); var rumble = Child(controller, "RumbleSettings"); Set(rumble, "EmulationMode", "Accurate"); Set(rumble, "HapticPowerLevel", 0);
            // HeadsetPluggedIn is removed rather than set, and both endpoint IDs are blanked.
            var audio = Child(controller, "AudioSettings"); Set(audio, "EnableSpeakerOutput", usableNative); Set(audio, "HeadsetOnlyAudio", false); audio.Elements("HeadsetPluggedIn").Remove(); Set(audio, "CaptureEndpointId", ""); Set(audio, "SpeakerEndpointId", ""); Set(audio, "EnableMicrophonePassthrough", false);
            Replace(root, "AudioHaptics", new AudioHapticsProfileSettings { NexusDefaultsVersion = 1, Enabled = true, GainPercent = 50, Mode = AudioHapticsMode.Mix, Source = AudioHapticsSourceKind.SystemAudio, Response = AudioHapticsResponse.Balanced, BassFocus = AudioHapticsBassFocus.Balanced, Attack = AudioHapticsAttack.Soft, Release = AudioHapticsRelease.Smooth });
            // The returned bool is ignored; the null check on effect below guards the result
            // instead.
            TriggerLabPresetCatalog.TryCreateEffect("soft-resistance", out var effect);
            if (effect == null) throw new InvalidOperationException("The soft resistance preset is unavailable.");
            // With native feedback, both trigger effects are inactive and game rumble fallback is
            // on; otherwise both sides run soft resistance. The right side gets a clone so the two
            // sides do not share one effect object.
            Replace(root, "TriggerLab", new TriggerLabProfileSettings { Enabled = true, Linked = true, LeftActive = !usableNative, RightActive = !usableNative, Left = effect, Right = effect.Clone(), GameRumbleFallback = usableNative, LeftGameRumbleVibration = false, RightGameRumbleVibration = false });
            return document;
        }

        /// <summary>
        /// Returns the chosen profile name without the .xml extension.
        /// </summary>
        internal static string Create(string profileDirectory, XDocument source, bool edge, bool nativeGame, bool nativeFeedbackAvailable = true)
        {
            var document = Build(source, edge, nativeGame, nativeFeedbackAvailable); Directory.CreateDirectory(profileDirectory);
            // Example: edge true, nativeGame true, feedback unavailable gives "Nexus Edge -
            // PlayStation Output". Existing names are compared ignoring case.
            var baseName = "Nexus " + (edge ? "Edge" : "DualSense") + (!nativeGame ? " - Immersive" : nativeFeedbackAvailable ? " - Native game" : " - PlayStation Output"); var names = Directory.EnumerateFiles(profileDirectory, "*.xml").Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
            // The first try uses the bare name, then suffixes " 2" through " 999".
            for (int i = 1; i <= 999; i++) { var name = baseName + (i == 1 ? "" : " " + i); if (names.Contains(name)) continue; var path = Path.Combine(profileDirectory, name + ".xml");
                FileStream stream;
                // CreateNew refuses an existing file. If the file appeared after the enumeration,
                // the loop moves on to the next name; other IO errors propagate.
                try { stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
                catch (IOException) when (File.Exists(path)) { continue; }
                // Flush(true) pushes the data to disk before the name is returned. If saving
                // fails, the partial file is deleted and the error rethrown.
                try { using (stream) { document.Save(stream); stream.Flush(true); } return name; }
                catch { File.Delete(path); throw; } }
            throw new IOException("No free setup profile name was found.");
        }
        /// <summary>
        /// Returns the first existing child, or appends an empty one, keeping all other content.
        /// </summary>
        private static XElement Child(XElement parent, string name) { var child = parent.Element(name); if (child == null) { child = new XElement(name); parent.Add(child); } return child; }
        /// <summary>
        /// Removing every same-named element first leaves exactly one, appended at the end of
        /// parent.
        /// </summary>
        private static void Set(XElement parent, string name, object value) { parent.Elements(name).Remove(); parent.Add(new XElement(name, value)); }
        /// <summary>
        /// The root element is renamed to name, and empty namespaces keep xmlns attributes out of
        /// the profile. Any existing element with that name is then swapped out for the new one.
        /// </summary>
        internal static void Replace<T>(XElement root, string name, T value)
        { var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(name)); using var writer = new StringWriter(); var namespaces = new XmlSerializerNamespaces(); namespaces.Add("", ""); serializer.Serialize(writer, value, namespaces); root.Elements(name).Remove(); root.Add(XElement.Parse(writer.ToString())); }
    }
}

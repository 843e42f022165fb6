/*
 * Defines three built-in presets that each pair an audio-haptics setup with a trigger effect, and
 * writes both into a profile XML document. Apply builds the audio settings from the game
 * executable path and the trigger settings from the catalog id, then serializes each under a fixed
 * element name, replacing any earlier element of that name.
 */
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DS4Windows;

internal sealed record NexusImmersionPreset(string Name, string Description, string TriggerId, int Gain, AudioHapticsResponse Response)
{
    internal static readonly NexusImmersionPreset[] All = [
        new("Gentle immersion", "Subtle game-audio detail at 35% gain, with soft trigger resistance. A light starting point for DualSense.", "soft-resistance", 35, AudioHapticsResponse.Cinematic),
        new("Road feel", "Game-audio detail at 50% gain, with a low-frequency trigger vibration for terrain and engines.", "road-texture", 50, AudioHapticsResponse.Textured),
        new("Light action", "Game-audio detail at 45% gain, with an early trigger break. Effects stay active while this profile is loaded.", "hair-trigger", 45, AudioHapticsResponse.Textured)];
    /// <summary>
    /// In preview mode, system audio is used and the process fields are empty. Otherwise the
    /// settings are bound to the app session, so "C:\Games\race.exe" gives ExecutableName
    /// "race.exe" and DisplayName "race".
    /// </summary>
    internal AudioHapticsProfileSettings Audio(string executable, bool preview = false) => new()
    {
        Enabled = true, GainPercent = Gain, Mode = AudioHapticsMode.Mix,
        Source = preview ? AudioHapticsSourceKind.SystemAudio : AudioHapticsSourceKind.AppSession,
        ProcessPath = preview ? "" : executable,
        ExecutableName = preview ? "" : Path.GetFileName(executable),
        DisplayName = preview ? "System audio preview" : Path.GetFileNameWithoutExtension(executable),
        Response = Response, Attack = AudioHapticsAttack.Soft, Release = AudioHapticsRelease.Smooth,
        BassFocus = AudioHapticsBassFocus.Balanced
    };

    internal TriggerLabProfileSettings Triggers()
    {
        // An id missing from the catalog throws instead of returning disabled settings.
        if (!TriggerLabPresetCatalog.TryCreateEffect(TriggerId, out TriggerLabEffectSettings effect))
            throw new InvalidOperationException("Preset is unavailable.");
        // Right gets a clone, so editing one side later does not change the other.
        return new()
        {
            Enabled = true, Linked = true, LeftActive = true, RightActive = true,
            Left = effect, Right = effect.Clone()
        };
    }

    internal void Apply(XDocument document, string executable)
    {
        Replace(document, "AudioHaptics", Audio(executable));
        Replace(document, "TriggerLab", Triggers());
    }

    private static void Replace<T>(XDocument document, string name, T value)
    {
        // The root attribute makes the serialized root element carry the given name instead of the
        // type name.
        XmlSerializer serializer = new(typeof(T), new XmlRootAttribute(name));
        using StringWriter writer = new();
        XmlSerializerNamespaces namespaces = new();
        // An empty prefix-to-namespace mapping keeps the xsi and xsd declarations out of the
        // output.
        namespaces.Add("", "");
        serializer.Serialize(writer, value, namespaces);
        XElement element = XElement.Parse(writer.ToString());
        // The document must have a root, or this throws. Every existing element with this name is
        // removed, and the new one is appended at the end of the root.
        document.Root!.Elements(name).Remove();
        document.Root.Add(element);
    }
}

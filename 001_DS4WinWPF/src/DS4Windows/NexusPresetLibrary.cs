/*
 * Defines a fixed list of named presets and builds any one of them into a new XML profile
 * document. Create starts from a base profile with Xbox 360 output, DinputOnly off, and audio
 * haptics and TriggerLab off. It then adds two optional layers on top: an immersion preset, which
 * also sets system audio as the haptics source, and a deadzone measurement.
 */
using System.Xml.Linq;

namespace DS4Windows;

internal sealed record NexusLibraryPreset(
    string Id,
    string Name,
    string Category,
    string Hardware,
    string Description,
    int Immersion = -1,
    int Deadzone = -1)
{
    /// <summary>
    /// Returns a new document on every call, so editing a document from one call never changes
    /// another preset's output.
    /// </summary>
    internal XDocument Create()
    {
        var document = new XDocument(
            new XElement("DS4Windows",
                new XElement("OutputContDevice", "Xbox 360"),
                new XElement("DinputOnly", false),
                new XElement("AudioHaptics", new XElement("Enabled", false), new XElement("NexusDefaultsVersion", 1)),
                new XElement("TriggerLab", new XElement("Enabled", false))));
        // The default of -1 skips this step. Any other value is used directly as an index into
        // NexusImmersionPreset.All, so it must fall within that array.
        if (Immersion >= 0)
        {
            NexusImmersionPreset.All[Immersion].Apply(document, "");
            // These values are written after Apply, so whatever Apply put into AudioHaptics,
            // Source ends as SystemAudio and NexusDefaultsVersion as 1.
            document.Root!.Element("AudioHaptics")!.SetElementValue("Source", "SystemAudio");
            document.Root!.Element("AudioHaptics")!.SetElementValue("NexusDefaultsVersion", 1);
        }
        // The current document is replaced with the one Apply returns. Deadzone is passed for both
        // arguments, so the precision preset sends 4 and 4.
        if (Deadzone >= 0) document = NexusSetupMeasurement.Apply(document, Deadzone, Deadzone);
        return document;
    }

    /// <summary>
    /// Returning Name means any text display of a preset shows its display name rather than the
    /// record's field dump.
    /// </summary>
    public override string ToString() => Name;
}

internal static class NexusPresetLibrary
{
    /// <summary>
    /// Each entry sets at most one optional index; compatibility sets neither and gets only the
    /// base profile.
    /// </summary>
    internal static readonly NexusLibraryPreset[] All =
    [
        new("compatibility", "Controller Compatibility", "General", "Any registered Nexus input", "Xbox 360 output, standard controls, audio haptics and local adaptive triggers off. Requires ready virtual output support."),
        new("precision", "Precision Sticks", "General", "Any registered Nexus input", "Small radial software deadzones. Measure your controller first; this setting cannot repair stick wear.", Deadzone: 4),
        new("gentle", "Gentle Immersion", "Feedback", "DualSense / DualSense Edge", "Subtle system-audio grip detail and soft local trigger resistance. Game-specific telemetry is not used.", Immersion: 0),
        new("road", "Road Texture", "Racing Audio", "DualSense / DualSense Edge", "Audio-driven road texture and local trigger vibration. This does not read braking, ABS or wheel-slip telemetry.", Immersion: 1),
        new("action", "Light Action", "Action Audio", "DualSense / DualSense Edge", "Audio-driven grip detail with an early trigger break. Edge requires long trigger travel. Effects are local while the profile is active.", Immersion: 2)
    ];
}

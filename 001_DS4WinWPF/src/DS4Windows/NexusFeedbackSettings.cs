using DS4Windows.InputDevices;

namespace DS4Windows;

public enum AudioHapticsMode
{
    Mix,
    Replace
}

public enum AudioHapticsSourceKind
{
    SystemAudio,
    AppSession
}

public enum AudioHapticsResponse
{
    Balanced,
    Cinematic,
    Textured
}

public enum AudioHapticsAttack
{
    Soft
}

public enum AudioHapticsRelease
{
    Smooth
}

public enum AudioHapticsBassFocus
{
    Balanced
}

/// <summary>
/// A profile's audio-haptics settings, written into the profile as its AudioHaptics element.
/// </summary>
public sealed class AudioHapticsProfileSettings
{
    public bool Enabled { get; set; }
    public int GainPercent { get; set; } = 100;
    public AudioHapticsMode Mode { get; set; }
    public AudioHapticsSourceKind Source { get; set; }
    public string ProcessPath { get; set; } = "";
    public string ExecutableName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public AudioHapticsResponse Response { get; set; }
    public AudioHapticsAttack Attack { get; set; }
    public AudioHapticsRelease Release { get; set; }
    public AudioHapticsBassFocus BassFocus { get; set; }
    /// <summary>
    /// 0 until NexusFeedbackPolicy.ApplyDefaults has run for the profile.
    /// </summary>
    public int NexusDefaultsVersion { get; set; }

    /// <summary>
    /// True while every value equals a new instance's, i.e. the built-in starter configuration.
    /// </summary>
    public bool IsDefaultConfiguration()
    {
        var starter = new AudioHapticsProfileSettings();
        return Enabled == starter.Enabled && GainPercent == starter.GainPercent && Mode == starter.Mode &&
            Source == starter.Source && ProcessPath == starter.ProcessPath && ExecutableName == starter.ExecutableName &&
            DisplayName == starter.DisplayName && Response == starter.Response && Attack == starter.Attack &&
            Release == starter.Release && BassFocus == starter.BassFocus && NexusDefaultsVersion == starter.NexusDefaultsVersion;
    }
}

internal sealed class AudioHapticsService
{
    /// <summary>
    /// Audio haptics drive the DualSense (and Edge) grip actuators only.
    /// </summary>
    internal static bool SupportsDevice(DS4Device device) => device is DualSenseDevice;
}

public enum TriggerLabMode
{
    Feedback,
    Weapon,
    Vibration
}

/// <summary>
/// One adaptive-trigger effect. Positions are percent of trigger travel: Feedback resists from
/// StartPercent, Weapon resists from StartPercent and breaks at WallPercent, Vibration vibrates from
/// StartPercent.
/// </summary>
public sealed class TriggerLabEffectSettings
{
    public TriggerLabMode Mode { get; set; }
    public int StartPercent { get; set; }
    public int ForcePercent { get; set; }
    public int WallPercent { get; set; } = 100;

    public TriggerLabEffectSettings Clone() => (TriggerLabEffectSettings)MemberwiseClone();
}

/// <summary>
/// A profile's adaptive-trigger settings, written into the profile as its TriggerLab element.
/// </summary>
public sealed class TriggerLabProfileSettings
{
    public bool Enabled { get; set; }
    public bool Linked { get; set; }
    public bool LeftActive { get; set; }
    public bool RightActive { get; set; }
    public TriggerLabEffectSettings Left { get; set; } = new();
    public TriggerLabEffectSettings Right { get; set; } = new();
    public bool GameRumbleFallback { get; set; }
    public bool LeftGameRumbleVibration { get; set; }
    public bool RightGameRumbleVibration { get; set; }
}

internal static class TriggerLabPresetCatalog
{
    /// <summary>
    /// Gives a new effect on every call, so callers may change it freely. An unknown id gives false
    /// and null.
    /// </summary>
    internal static bool TryCreateEffect(string id, out TriggerLabEffectSettings effect)
    {
        effect = id switch
        {
            // Light resistance from early in the travel.
            "soft-resistance" => new() { Mode = TriggerLabMode.Feedback, StartPercent = 10, ForcePercent = 25, WallPercent = 100 },
            // A gentle low-frequency rumble felt through the trigger.
            "road-texture" => new() { Mode = TriggerLabMode.Vibration, StartPercent = 0, ForcePercent = 35, WallPercent = 100 },
            // A short resistance that breaks early, like a hair trigger.
            "hair-trigger" => new() { Mode = TriggerLabMode.Weapon, StartPercent = 5, ForcePercent = 60, WallPercent = 20 },
            _ => null
        };
        return effect != null;
    }
}

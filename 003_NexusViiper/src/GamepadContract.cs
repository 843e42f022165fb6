namespace Nexus.Viiper;

/// <summary>The upstream gamepad kinds and the size of their feedback packets.</summary>
public sealed record GamepadContract(string Name, int FeedbackBytes)
{
    public static GamepadContract Get(string name) => name switch
    {
        "xbox360" => new(name, 2),
        "dualshock4" => new(name, 8),
        "dualsense" => new(name, 5),
        _ => throw new ArgumentException("Unknown gamepad contract.")
    };
}

namespace Nexus.Viiper;

/// <summary>The upstream gamepad kinds and the size of their feedback packets.</summary>
public sealed record GamepadContract(int FeedbackBytes)
{
    public static GamepadContract Get(string name) => name switch
    {
        "xbox360" => new(2),
        "dualshock4" => new(8),
        "dualsense" => new(5),
        _ => throw new ArgumentException("Unknown gamepad contract.")
    };
}

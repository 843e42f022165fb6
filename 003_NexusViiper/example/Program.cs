/*
 * Matches the command-line words against five command shapes with list patterns, calls the
 * matching library method and prints its result. The exit code is 0 on success, and 1 after
 * printing the usage text or an error message.
 */
using Nexus.Viiper;

// Runs each call of the VIIPER setup library on input from the command line or a file.
const string usage = """
    usage:
      begin <checkpoint.json> <boot-id> <component> [restart]   record a component being installed
      read <checkpoint.json> <boot-id>                           show a checkpoint and whether a restart is due
      decode <xbox360|dualshock4|dualsense> <hex packet>         decode a feedback packet
      release <HidHide|FakerInput> <release.json>                check a driver release
      server <config path> <api port> <usb port> [true|false]    print the server arguments
    """;
try
{
    switch (args)
    {
        // The trailing slice accepts nothing or the single word restart; any other extra word
        // falls through to the usage text.
        case ["begin", var path, var boot, var component, .. var rest] when rest is [] or ["restart"]:
            var state = SetupCheckpoints.Begin(SetupCheckpoints.Read(path), boot, component);
            // The with expression copies the record with only RestartRequired changed, so this
            // command can set the flag but never clear it.
            if (rest is ["restart"]) state = state with { RestartRequired = true };
            SetupCheckpoints.Save(path, state);
            Console.WriteLine($"saved: boot {state.BootId}, stage {state.Stage}, components {string.Join(", ", state.Components)}, restart flag {state.RestartRequired}");
            break;
        case ["read", var path, var boot]:
            var saved = SetupCheckpoints.Read(path);
            Console.WriteLine(saved is null ? "no checkpoint" :
                $"boot {saved.BootId}, stage {saved.Stage}, components {string.Join(", ", saved.Components)}, restart flag {saved.RestartRequired}");
            Console.WriteLine($"restart required now: {SetupCheckpoints.RequiresRestart(saved, boot)}");
            break;
        case ["decode", var contract, var hex]:
            // Convert.FromHexString throws on odd-length or non-hex input, and the catch below
            // reports it.
            Console.WriteLine(StandardFeedback.Decode(contract, Convert.FromHexString(hex)));
            break;
        case ["release", var component, var file]:
            Console.WriteLine(OptionalDriverReleases.Parse(component, File.ReadAllText(file)));
            break;
        case ["server", var config, var api, var usb, .. var rest] when rest is [] or ["true" or "false"]:
            // Only an explicit false turns the last argument off, so "server cfg 1 2" passes true;
            // a non-numeric port makes int.Parse throw.
            Console.WriteLine(string.Join(" ", ServerLaunch.Arguments(config, int.Parse(api), int.Parse(usb), rest is not ["false"])));
            break;
        default:
            Console.Error.WriteLine(usage);
            return 1;
    }
    return 0;
}
catch (Exception e)
{
    // Only the exception's message is printed, without a stack trace.
    Console.Error.WriteLine("error: " + e.Message);
    return 1;
}

/*
 * Runs the built HidNinja.exe under mono as a child process and compares its standard output, line
 * by line, with the expected text. Each test gets its own temporary home folder holding a device
 * list file and a registry tree. Each device line has pipe-separated fields: device path, instance
 * ID, description, a two-digit field, vendor ID, product ID and semicolon-separated hardware IDs.
 * Tests may write OEM names with SetOemName before calling Run, and Run fails the test unless the
 * process exits with code 0.
 */
using System.Diagnostics;

namespace Nexus.Tests;

/// <summary>Runs the built HidNinja.exe under mono on device lists (HIDNINJA_DEVICE_LIST) written here.</summary>
public class HidNinjaTests : IDisposable
{
    private const string PadPath = @"\\?\hid#vid_054c&pid_0ce6&mi_03#8&2b3c1a&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string PadLine = PadPath + @"|HID\VID_054C&PID_0CE6&MI_03\8&2B3C1A&0&0000|HID-compliant game controller|05|054C|0CE6|"
        + @"HID\VID_054C&PID_0CE6&REV_0100&MI_03;HID\VID_054C&PID_0CE6&MI_03;HID\VID_054C&UP:0001_U:0005";
    private const string KeyboardPath = @"\\?\hid#vid_046d&pid_c52b&mi_00#7&1&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    private const string KeyboardLine = KeyboardPath + @"|HID\VID_046D&PID_C52B&MI_00\7&1&0&0000|HID Keyboard Device|06|046D|C52B|"
        + @"HID\VID_046D&PID_C52B&MI_00;HID_DEVICE_SYSTEM_KEYBOARD";
    private const string StickLine = @"\\?\hid#vid_044f&pid_b10a#6&5&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}"
        + @"|HID\VID_044F&PID_B10A\6&5&0&0000|HID-compliant joystick|04|044F|B10A|HID\VID_044F&PID_B10A";
    private const string OtherPadLine = @"\\?\hid#vid_0f0d&pid_00c1#6&6&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}"
        + @"|HID\VID_0F0D&PID_00C1\6&6&0&0000|HID-compliant game controller|05|0F0D|00C1|HID\VID_0F0D&PID_00C1";

    /// <summary>
    /// A fresh GUID for each test instance keeps tests from sharing device lists or registry
    /// folders.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "hidninja-" + Guid.NewGuid().ToString("N"));

    public HidNinjaTests() => Directory.CreateDirectory(home);

    public void Dispose() => Directory.Delete(home, true);

    [Fact]
    public void ListsEachDeviceWithItsPathAndHardwareIdsInOrder()
    {
        var output = Run(PadLine, KeyboardLine);

        // Each device prints its description flush left, then an indented Path line and one
        // Hardware ID line per semicolon-separated ID, in input order; the instance ID, vendor and
        // product fields are not printed.
        Assert.Equal(new[]
        {
            "HID-compliant game controller",
            "  Path: " + PadPath,
            @"  Hardware ID: HID\VID_054C&PID_0CE6&REV_0100&MI_03",
            @"  Hardware ID: HID\VID_054C&PID_0CE6&MI_03",
            @"  Hardware ID: HID\VID_054C&UP:0001_U:0005",
            "HID Keyboard Device",
            "  Path: " + KeyboardPath,
            @"  Hardware ID: HID\VID_046D&PID_C52B&MI_00",
            "  Hardware ID: HID_DEVICE_SYSTEM_KEYBOARD",
        }, output);
    }

    [Fact]
    public void GamePadsAndJoysticksTakeTheirOemNameFromTheRegistryOthersKeepTheirDescription()
    {
        SetOemName("VID_044F&PID_B10A", "Flight Stick X");
        SetOemName("VID_054C&PID_0CE6", "Wireless Controller");
        SetOemName("VID_046D&PID_C52B", "Not a game controller");

        // Dropping indented lines leaves one name line per device, in input order.
        var names = Run(StickLine, PadLine, OtherPadLine, KeyboardLine).Where(line => !line.StartsWith("  ")).ToArray();

        // The other pad has no OEM entry, so it keeps its description; the keyboard is no game controller.
        Assert.Equal(new[] { "Flight Stick X", "Wireless Controller", "HID-compliant game controller", "HID Keyboard Device" }, names);
    }

    [Fact]
    public void EmptyListPrintsNoDevice()
    {
        // With no lines the list file is empty; the run must still exit with 0 and print nothing.
        Assert.Empty(Run());
    }

    /// <summary>Mono keeps HKEY_LOCAL_MACHINE under $MONO_REGISTRY_PATH/LocalMachine, one lower-case folder per key.</summary>
    private void SetOemName(string vidPid, string name)
    {
        // The backslash key path becomes a lower-case slash path, and each vendor/product pair
        // gets its own folder under it, such as vid_044f&pid_b10a.
        var key = Path.Combine(home, "registry/LocalMachine",
            @"SYSTEM\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\".Replace('\\', '/').ToLowerInvariant(),
            vidPid.ToLowerInvariant());
        Directory.CreateDirectory(key);
        // The name is inserted without escaping, so names passed here must not contain XML markup
        // characters.
        File.WriteAllText(Path.Combine(key, "values.xml"),
            $"<values><value name=\"OEMName\" type=\"string\">{name}</value></values>");
    }

    private string[] Run(params string[] lines)
    {
        var list = Path.Combine(home, "devices.txt");
        File.WriteAllLines(list, lines);
        var start = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "HidNinja.exe"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["HOME"] = home;
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(home, "registry");
        start.Environment["HIDNINJA_DEVICE_LIST"] = list;
        using var process = Process.Start(start)!;
        // Output is read asynchronously while error is drained synchronously, so neither pipe can
        // fill up and stall the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000), "HidNinja did not finish");
        Assert.True(process.ExitCode == 0, "HidNinja failed: " + error);
        // Empty entries are removed, so the trailing newline adds no line and no output gives an
        // empty array.
        return output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}

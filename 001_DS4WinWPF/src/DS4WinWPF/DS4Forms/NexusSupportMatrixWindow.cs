/*
 * Shows a fixed table of controller families, one heading per row with its connection, capability
 * and verification notes below it, and can save the same table as a CSV file. Each row holds four
 * columns in that order, and the CSV header uses the same order.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DS4WinWPF.DS4Forms;

internal sealed class NexusSupportMatrixWindow : Window
{
    private static readonly string[][] Rows = new[]
    {
        new[] { "DualShock 4", "USB / Bluetooth / Sony Adapter", "Rumble, lightbar, touchpad, gyro", "Hardware acceptance required for this build" },
        new[] { "DualSense", "USB / Bluetooth", "Rumble, audio haptics, adaptive triggers, indicators", "Hardware acceptance required for this build" },
        new[] { "DualSense Edge", "USB / Bluetooth", "DualSense features; long trigger travel required", "Adaptive resistance requires full trigger travel" },
        new[] { "DualShock 3 / SIXAXIS", "DsHidMini modes; BthPS3 for Bluetooth", "Mode-dependent input and feedback", "Driver and hardware acceptance required" },
        new[] { "Original Switch Pro / Joy-Con", "USB/BT varies by model", "HD rumble and motion depend on protocol", "Hardware acceptance required for this build" },
        new[] { "Switch 2 Pro / Joy-Con 2", "USB/BT varies by model", "Protocol-specific motion and feedback", "Hardware acceptance required for this build" },
        new[] { "Generic / Xbox-mode Pads", "No universal physical-input support", "Recognized IDs/report formats required", "Do not infer support from virtual Xbox output" }
    };
    internal NexusSupportMatrixWindow()
    {
        var page = NexusWorkspaceUi.Setup(this, "Controller Support Matrix", 940, 760); page.Children.Add(NexusWorkspaceUi.Text("Protocol support is separate from physical verification. This matrix describes code capabilities and remaining acceptance checks; it is not a claim that each device has been tested with this release."));
        // The first column becomes the heading; the other three are joined with line breaks into
        // one text block.
        foreach (var row in Rows) { page.Children.Add(NexusWorkspaceUi.Text(row[0], 18)); page.Children.Add(NexusWorkspaceUi.Text(string.Join("\n", row.Skip(1)))); }
        NexusWorkspaceUi.Button(page, "Save Support Matrix…", () =>
        {
            var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Nexus-Controller-Support.csv" };
            if (dialog.ShowDialog(this) != true) return;
            // Every field is quoted through Escape, so commas inside fields such as "Rumble,
            // lightbar, touchpad, gyro" stay in one CSV cell.
            File.WriteAllLines(dialog.FileName, new[] { "Controller,Connection,Capability,Verification" }.Concat(Rows.Select(row => string.Join(",", row.Select(Escape)))));
        });
    }
    /// <summary>
    /// Doubles embedded quotes and wraps the result in quotes: a"b becomes "a""b".
    /// </summary>
    internal static string Escape(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}

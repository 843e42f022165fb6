/*
 * Defines one static routed UI command, titled "Open Controller Tester" and owned by this class,
 * for elements to bind to.
 */
using System.Windows.Input;

namespace DS4WinWPF.DS4Forms
{
    public static class NexusExternalLinks
    {
        public static RoutedUICommand ControllerTester { get; } = new(
            "Open Controller Tester",
            nameof(ControllerTester),
            typeof(NexusExternalLinks));
    }
}

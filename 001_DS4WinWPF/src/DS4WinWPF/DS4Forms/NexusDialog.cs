using System.Windows;

namespace DS4WinWPF.DS4Forms;

/// <summary>
/// The app's message box, shown over the given owner window.
/// </summary>
internal static class NexusDialog
{
    internal static MessageBoxResult Show(Window owner, string message, string caption,
        MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult = MessageBoxResult.None) =>
        owner is null
            ? MessageBox.Show(message, caption, buttons, image, defaultResult)
            : MessageBox.Show(owner, message, caption, buttons, image, defaultResult);
}

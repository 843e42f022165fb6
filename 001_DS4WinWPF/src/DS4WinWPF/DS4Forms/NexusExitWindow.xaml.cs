/*
 * Exit confirmation dialog that states how many controllers are managed, caps its size to the
 * primary work area, and closes with DialogResult true when Exit is clicked.
 */
using System.Windows;

namespace DS4WinWPF.DS4Forms
{
    public partial class NexusExitWindow : Window
    {
        public NexusExitWindow(int count)
        {
            InitializeComponent();
            // A count of 1 gives "controller"; any other count, including 0, gives "controllers".
            description.Text =
                $"Nexus is managing {count} connected controller{(count == 1 ? "" : "s")}. Exiting stops remapping, virtual controller output and Nexus feedback. Wireless controllers may disconnect.";
            MaxWidth = SystemParameters.WorkArea.Width;
            MaxHeight = SystemParameters.WorkArea.Height;
        }

        private void Exit_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    }
}

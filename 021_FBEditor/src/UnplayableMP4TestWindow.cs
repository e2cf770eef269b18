/*
 * Runs MP4 playability tools on the file path typed into tbFilename. Each action button passes
 * that path to one TFBMP4ToolsCore call and reports its boolean result in an information message
 * box. Failures use the same icon as successes, and the close button closes the window.
 */
using FBTypesCore;
using System.Windows;

namespace FBEditor
{
    public partial class UnplayableMP4TestWindow : Window
    {
        public UnplayableMP4TestWindow()
        {
            InitializeComponent();
        }

        private void btnIsPlayable_Click(object sender, RoutedEventArgs e)
        {
            // The path is passed exactly as typed, with no existence check here. The check's true
            // or false selects which message is shown.
            if (TFBMP4ToolsCore.IsMP4VideoPlayable(tbFilename.Text))
            {
                MessageBox.Show("Playable!", "Playability check", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            } else
            {
                MessageBox.Show("Unplayable :(", "Playability check", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnMakePlayable_Click(object sender, RoutedEventArgs e)
        {
            // A false result from the conversion is reported as failure; the file name is not
            // changed by this window.
            if (TFBMP4ToolsCore.MakeMP4VideoPlayable(tbFilename.Text))
            {
                MessageBox.Show("Success!", "Playability check",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Failed :(", "Playability check",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void btnMakeUnplayable_Click(object sender, RoutedEventArgs e)
        {
            // The reverse of the previous action; its boolean result chooses between the success
            // and failure messages.
            if (TFBMP4ToolsCore.MakeMP4VideoUnplayable(tbFilename.Text))
            {
                MessageBox.Show("Success!", "Playability check",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Failed :(", "Playability check",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Closes this window directly, unlike dialog windows that return a DialogResult.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

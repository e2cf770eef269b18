/*
 * A dialog offering one transition kind and two fade kinds, each preselected at index 0. OK sets
 * DialogResult to true, which closes the window when it was opened with ShowDialog.
 */
using FBEditorCore;
using System.Windows;


namespace FBEditor
{
    public partial class TransitionWithVideoWindow : Window
    {
        public TransitionWithVideoWindow()
        {
            InitializeComponent();

            cbTransitionType.Items.Add(TFBTransitionVideoEffectKindCore.tveTransitionWithVideo);
            cbTransitionType.SelectedIndex = 0;

            cbFadeType.Items.Add(TFadeEffectKindCore.feFadeToColor);
            cbFadeType.Items.Add(TFadeEffectKindCore.feFadeFromColor);
            cbFadeType.SelectedIndex = 0;
        }

        /// <summary>
        /// Only this button sets DialogResult, so callers can test for true.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}

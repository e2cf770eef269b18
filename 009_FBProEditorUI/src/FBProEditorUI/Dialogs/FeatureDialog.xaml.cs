/*
 * Modal dialog that shows a picture and a localized description for one video-editing feature,
 * with a close button and a don't-show-again checkbox. The constructor picks the image and text
 * with a switch on the feature value. The static Show builds the dialog, runs it modally and
 * reports the checkbox state back through an out parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BBCustomControlsNew;
using BBLogLibraryCore;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for FeatureDialog.xaml
    /// </summary>
    public partial class FeatureDialog : BBDialogBase
    {
        public FeatureDialog(System.Windows.Window owner, FBUtils.FBIPCEditVideoFeature editFeature)
        {
            InitializeComponent();
            Owner = owner;

            // Only these four feature values get content from this code; any other value leaves
            // the image and text untouched.
            switch (editFeature)
            {
                case FBUtils.FBIPCEditVideoFeature.Subtitles:
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Images/feature-subtitles.png"));
                    text.Text = Properties.Resources.EditFeature_Subtitles_Text;
                    break;

                case FBUtils.FBIPCEditVideoFeature.Audio:
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Images/feature-audio.png"));
                    text.Text = Properties.Resources.EditFeature_Audio_Text;
                    break;

                case FBUtils.FBIPCEditVideoFeature.Cursor:
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Images/feature-cursor.png"));
                    text.Text = Properties.Resources.EditFeature_Cursor_Text;
                    break;

                case FBUtils.FBIPCEditVideoFeature.Titles:
                    image.Source = new BitmapImage(new Uri("pack://application:,,,/Images/feature-titles.png"));
                    text.Text = Properties.Resources.EditFeature_Titles_Text;
                    break;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Setting DialogResult on a window opened with ShowDialog closes it, so this ends the
            // dialog with a false result.
            btnClose.Click += (sender, e) => {
                DialogResult = false;
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1506")]
        public static void Show(System.Windows.Window owner, FBUtils.FBIPCEditVideoFeature editFeature, out bool dontShowAgain)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            dontShowAgain = false;

            // For None no dialog is shown and dontShowAgain stays false.
            if (editFeature != FBUtils.FBIPCEditVideoFeature.None)
            {
                var dialog = new FeatureDialog(owner, editFeature);
                dialog.ShowDialog();

                // This is read after ShowDialog returns, so it reflects the checkbox state at
                // close, whichever way the dialog was closed.
                dontShowAgain = dialog.cbDontShowAgain.IsChecked.Value;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

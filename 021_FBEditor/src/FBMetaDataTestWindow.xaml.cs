/*
 * Test window that reads media information for the file named in the text box through the FBP
 * media reader provider and shows its FB metadata. The read stops at the first failed check, which
 * is a null result or CanUse false on either the media information or the metadata, with a message
 * naming that check. On success it lists the mouse-cursor highlight and click-display flags and
 * colors. It then lists the custom boolean movie data for keys 0, 10, 20 and 30, one per line.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using FBEditorWrappersAndHelpers;
using FBEditorCore;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for FBMetaDataTestWindow.xaml
    /// </summary>
    public partial class FBMetaDataTestWindow : Window
    {
        public FBMetaDataTestWindow()
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                // Prefilled default path; the button reads whatever path is in the box when it is
                // pressed.
                tbFilename.Text = @"d:\test.mp4";
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnGetMetaData_Click(object sender, RoutedEventArgs e)
        {
            FBMediaInfoCore.TFBMediaInformationCore pMediaInformation =
                FBMediaInfoCore.TFBMediaInformationCore.ReadMediaInformation(
                    tbFilename.Text,
                    FBMediaInfoCore.TMediaReaderProviderCore.MediaReaderProviderFBP,
                    null);

            if (pMediaInformation == null)
            {
                MessageBox.Show("pMediaInformation null", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Metadata is requested only after the media information is non-null and usable.
            if (pMediaInformation.CanUse == false)
            {
                MessageBox.Show("pMediaInformation.CanUse false", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            FBMediaInfoCore.TMediaTrackInfoCore[] pVideoTracks =
                pMediaInformation.VideoTracks;

            FBMediaInfoCore.TFBMetaData pMetaData = pMediaInformation.GetFBMetaData();

            if (pMetaData == null)
            {
                MessageBox.Show("pMetaData null", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (pMetaData.CanUse == false)
            {
                MessageBox.Show("pMetaData.CanUse false", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            FBMediaInfoCore.TVideoCaptureTrackMetadataCore[] pVideoCaptureTrackMetadata =
                pMetaData.VideoCaptureTrackMetadataCore;

            // Assigning replaces any text from an earlier click; the following lines append with
            // +=.
            tbMetaData.Text =
                String.Format(
                "bEditorHighlightMouseCursor {0}, ui32EditorHighlightMouseCursorColor {1}, bEditorShowMouseCursorClicks {2}, ui32EditorShowMouseCursorClicksColor {3}",
                pMetaData.EditorHighlightMouseCursor,
                pMetaData.EditorHighlightMouseCursorColor,
                pMetaData.EditorShowMouseCursorClicks,
                pMetaData.EditorShowMouseCursorClicksColor);

            tbMetaData.Text += "\n";

            // One variable is reused for all four keys; its value is printed only when the getter
            // returns true, so a value left from an earlier key is never shown for a missing one.
            bool bValue = false;

            // Keys are tried in the order 0, 10, 20, 30, and the newlines appended between them
            // put each result on its own line.
            if (pMetaData.GetCustomMovieDataBool(0, ref bValue))
            {
                tbMetaData.Text += String.Format("0 - {0}", bValue);
            }
            else
            {
                // A false return from GetCustomMovieDataBool is shown as missing rather than as a
                // value.
                tbMetaData.Text += String.Format("0 - missing");
            }

            tbMetaData.Text += "\n";

            if (pMetaData.GetCustomMovieDataBool(10, ref bValue))
            {
                tbMetaData.Text += String.Format("10 - {0}", bValue);
            }
            else
            {
                tbMetaData.Text += String.Format("10 - missing");
            }

            tbMetaData.Text += "\n";

            if (pMetaData.GetCustomMovieDataBool(20, ref bValue))
            {
                tbMetaData.Text += String.Format("20 - {0}", bValue);
            }
            else
            {
                tbMetaData.Text += String.Format("20 - missing");
            }

            tbMetaData.Text += "\n";

            if (pMetaData.GetCustomMovieDataBool(30, ref bValue))
            {
                tbMetaData.Text += String.Format("30 - {0}", bValue);
            }
            else
            {
                tbMetaData.Text += String.Format("30 - missing");
            }
        }
    }
}

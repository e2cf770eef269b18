/*
 * Test window that lists the visual segments of the project's top scene and reports a selected
 * segment's actual four-corner region at a chosen scene position. The position slider works in
 * audio samples and its label shows the same position in seconds. The lists are filled once, in
 * the constructor, from a segments manager built over the top scene.
 */
using System.Windows;

using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for RealObjectsAreaTestWindow.xaml
    /// </summary>
    public partial class RealObjectsAreaTestWindow : Window
    {
        private VideoEditor videoEditor;

        private TFBSceneCore pScene;

        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        private TSegmentsManager pSegmentsManager;

        public RealObjectsAreaTestWindow(VideoEditor videoEditor)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;

                pScene = videoEditor.EditorCore.FBSceneCore;

                // The manager is built over the project's top scene, while the sample count and
                // rate come from the editor's scene core.
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                UpdateSegmentsLists();

                slPosition.Minimum = 0;
                // The slider range is counted in scene audio samples, not seconds, so its value
                // can be passed straight to the region query.
                slPosition.Maximum = pScene.AudioSamplesNumber;
                slPosition.Value = 0;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void cbVisualSegments_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        private void UpdateSegmentsLists()
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // Selection is reset before clearing so that no stale item stays selected while
                // the list is rebuilt.
                cbVisualSegments.SelectedIndex = -1;
                cbVisualSegments.Items.Clear();

                // Video segments are listed first and image segments after them, so index 0 picks
                // the first video segment when there is one.
                foreach (TSegment VideoSegment in pSegmentsManager.VideoSegmentsList)
                {
                    cbVisualSegments.Items.Add(VideoSegment);
                }

                foreach (TSegment ImageSegment in pSegmentsManager.ImageSegmentsList)
                {
                    cbVisualSegments.Items.Add(ImageSegment);
                }

                if (cbVisualSegments.Items.Count > 0)
                {
                    cbVisualSegments.SelectedIndex = 0;
                }
            }
        }

        private void slPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still setting slider values,
            // before the label exists.
            if (lbPosition == null)
            {
                return;
            }
            
            // Samples are divided by the sample rate, e.g. 88200 samples at 44100 Hz shows "2.00
            // sec(s)".
            lbPosition.Content = string.Format("{0:0.00} sec(s)", slPosition.Value / pScene.AudioSampleRate);
        }

        private void btnGetActualArea_Click(object sender, RoutedEventArgs e)
        {
            if ((cbVisualSegments.SelectedIndex < 0) || (cbVisualSegments.SelectedItem == null))
            {
                System.Windows.MessageBox.Show("A segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            TSegment S = (TSegment)cbVisualSegments.SelectedItem;

            Point ALeft = new Point(0, 0);
            Point ATop = new Point(0, 0);
            Point ARight = new Point(0, 0);
            Point ABottom = new Point(0, 0);

            // The slider value is truncated to a whole sample; the four corners come back through
            // the ref points, and a false result means no region was found at that sample.
            if (S.GetActualRegionForObjectAtSceneAudioSample((long)slPosition.Value, ref ALeft, ref ATop, ref ARight, ref ABottom))
            {
                tbResult.Text = string.Format("Area: [LeftTop {0}, {1}], [RightTop {2}, {3}], [RightBottom {4}, {5}], [LeftBottom {6}, {7}]", ALeft.X, ALeft.Y, ATop.X, ATop.Y, ARight.X, ARight.Y, ABottom.X, ABottom.Y);
            } else
            {
                tbResult.Text = "Not Found";
            }
        }
    }
}

/*
 * Test window for editing the corner radius and corner edge softness of one visual segment in the
 * project's top scene. Picking a segment loads its two values into the sliders, each slider's
 * label shows its current value, and Apply writes both values back to the segment and asks the
 * editor to refresh. The segment list is built once, in the constructor.
 */
using System.Windows;

using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using System.Windows.Controls;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for RoundCornersTest.xaml
    /// </summary>
    public partial class RoundCornersTest : Window
    {
        private VideoEditor videoEditor;

        private TFBSceneCore pScene;

        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        private TSegmentsManager pSegmentsManager;

        public RoundCornersTest(VideoEditor videoEditor)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;

                pScene = videoEditor.EditorCore.FBSceneCore;

                // The manager is built over the project's top scene and supplies both the video
                // and image segment lists.
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                UpdateSegmentsLists();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UpdateSegmentsLists()
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // Selection is reset before clearing so that no stale item stays selected while
                // the list is rebuilt; setting index 0 afterwards raises SelectionChanged, which
                // loads the sliders.
                cbVisualSegments.SelectedIndex = -1;
                cbVisualSegments.Items.Clear();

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

        private void cbVisualSegments_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // An error is shown when the selection becomes empty, for example if a selected item
            // is cleared.
            if ((cbVisualSegments.Items.Count == 0) || (cbVisualSegments.SelectedIndex == -1) )
            {
                MessageBox.Show("Visual segment must be selected", "Error");

                return;
            }

            TSegment SL = (TSegment)cbVisualSegments.SelectedItem;

            // Setting the slider values also raises their ValueChanged handlers, which update the
            // labels.
            slCornersRadius.Value = SL.CornersRadius;
            slCornersEdgeSoftness.Value = SL.CornersEdgeSoftness_0_1;
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            if ((cbVisualSegments.Items.Count == 0) || (cbVisualSegments.SelectedIndex == -1))
            {
                MessageBox.Show("Visual segment must be selected", "Error");

                return;
            }

            TSegment SL = (TSegment)cbVisualSegments.SelectedItem;

            // Both slider values are copied to the segment in one step, so moving a slider alone
            // leaves the segment unchanged until Apply.
            SL.CornersRadius = slCornersRadius.Value;
            SL.CornersEdgeSoftness_0_1 = slCornersEdgeSoftness.Value;

            // The editor is refreshed only after both properties are set, so it sees them
            // together.
            videoEditor.UpdateEditorForTest();
        }

        private void slCornersRadius_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire during InitializeComponent, before the label exists.
            if (lbCornersRadius == null)
            {
                return;
            }

            lbCornersRadius.Content = slCornersRadius.Value.ToString();
        }

        private void slCornersEdgeSoftness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbCornersEdgeSoftness == null)
            {
                return;
            }

            lbCornersEdgeSoftness.Content = slCornersEdgeSoftness.Value.ToString();
        }
    }
}

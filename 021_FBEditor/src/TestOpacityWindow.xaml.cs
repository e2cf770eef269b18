/*
 * Lets the user pick an image or video segment of the project's top scene and edit its opacity
 * settings: an enable flag, a multiply-alpha flag and a value taken from a slider. Choosing a
 * segment copies its current settings into the controls. Any control change runs ApplyOpacity,
 * which writes to the segment only when something differs and then refreshes the player. The
 * refresh context is kept in a field between refreshes. A separate button assigns a depth to every
 * segment, numbering them by the order of their movie objects.
 */
using System.Windows;
using System.Windows.Controls;
using FBEditorCore;
using System.Reflection;
using FBEditorWrappersAndHelpers;
using FBEditorControls;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for TestOpacityWindow.xaml
    /// </summary>
    public partial class TestOpacityWindow : Window
    {
        private VideoEditor videoEditor;
        private TFBSceneCore pScene;
        private TSegmentsManager pSegmentsManager;
        /// <summary>
        /// Refresh context carried from one refresh to the next; each RefreshWithContext call
        /// returns the context to keep for the following call.
        /// </summary>
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        #region Constructors

        public TestOpacityWindow(VideoEditor videoEditor)
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;

                pScene = videoEditor.EditorCore.FBSceneCore;
                // The segment list is built from the project's top scene, while pScene (used for
                // depth assignment) is the editor's current scene.
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                UpdateSegmentsLists();
            }
        }

        #endregion

        #region Private Methods

        private void UpdateSegmentsLists()
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // Selection is cleared before the items, so SelectionChanged sees index -1 and
                // returns instead of reading a removed item; image segments are listed first, then
                // video segments.
                cbVisualSegments.SelectedIndex = -1;
                cbVisualSegments.Items.Clear();
                foreach (TSegment segment in pSegmentsManager.ImageSegmentsList)
                    cbVisualSegments.Items.Add(segment);
                foreach (TSegment segment in pSegmentsManager.VideoSegmentsList)
                    cbVisualSegments.Items.Add(segment);

                // Selecting index 0 raises SelectionChanged, which loads that segment's opacity
                // into the controls.
                if (cbVisualSegments.Items.Count > 0)
                    cbVisualSegments.SelectedIndex = 0;
            }
        }

        #endregion

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                Close();
            }
        }

        private void slOpacityValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // ValueChanged can fire while InitializeComponent is still building the window,
                // before the label exists; the early return skips ApplyOpacity in that case too.
                if (lbOpacity == null)
                    return;
                lbOpacity.Content = string.Format("{00:0.00}", slOpacityValue.Value);

                ApplyOpacity();
            }
        }

        private void cbEnableOpacity_Click(object sender, RoutedEventArgs e)
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                ApplyOpacity();
            }
        }

        private void cbMultiplyAlpha_Click(object sender, RoutedEventArgs e)
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                ApplyOpacity();
            }
        }

        private void ApplyOpacity()
        {
            using (var autoLog = new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // With no segment selected there is nothing to apply to, and no refresh is done.
                if (cbVisualSegments.SelectedIndex < 0 || cbVisualSegments.SelectedItem == null)
                    return;

                TSegment segment = (TSegment)cbVisualSegments.SelectedItem;

                // Defaults are needed because ref arguments must be assigned before the call.
                bool bOld_Enabled = false;
                bool bOld_EnabledMultiply = false;
                double Old_Opacity = 1.0;
                segment.GetOpacity(ref bOld_Enabled, ref bOld_EnabledMultiply, ref Old_Opacity);

                bool bNew_Enabled = (cbEnableOpacity.IsChecked == true);
                bool bNew_EnabledMultiply = (cbMultiplyAlpha.IsChecked == true);
                double New_Opacity = slOpacityValue.Value;

                // Writes only when at least one of the three values changed, e.g. old (true,
                // false, 0.5) and new (true, false, 0.5) skips SetOpacity but still refreshes
                // below.
                if (bOld_Enabled != bNew_Enabled || bOld_EnabledMultiply != bNew_EnabledMultiply || Old_Opacity != New_Opacity)
                    segment.SetOpacity(bNew_Enabled, bNew_EnabledMultiply, New_Opacity);

                // The stored context is reset only when the enable flag flips; value or multiply
                // changes reuse the context from the previous refresh.
                if (bOld_Enabled != bNew_Enabled)
                    pVideoRefreshContextCore.Reset();
                pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
                return;
            }
        }

        /// <summary>
        /// Every segment of the first movie object gets depth 0, every segment of the second gets
        /// depth 1, and so on; then the list is rebuilt and the player refreshed.
        /// </summary>
        private void btnAssignDepthForEverySegment_Click(object sender, RoutedEventArgs e)
        {
            int iDepth = 0;
            foreach ( TFBMovieObjectCore mo in pScene.MovieObjects )
            {
                foreach (TFBMovieObjectSegment seg in mo.Segments)
                    seg.Depth = iDepth;

                iDepth++;
            }

            UpdateSegmentsLists();

            videoEditor.EditorCore.FBVideoAudioPlayerCore.Refresh();
        }

        private void cbVisualSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbVisualSegments.SelectedIndex < 0 || cbVisualSegments.SelectedItem == null)
                return;

            TSegment segment = (TSegment)cbVisualSegments.SelectedItem;

            bool bEnabled = false;
            bool bEnabledMultiply = false;
            double dOpacity = 1.0;
            // Setting the checkboxes and slider below does not write back by itself: the slider
            // raises ValueChanged, and ApplyOpacity then finds the controls already matching the
            // segment.
            segment.GetOpacity(ref bEnabled, ref bEnabledMultiply, ref dOpacity);

            cbEnableOpacity.IsChecked = bEnabled;
            cbMultiplyAlpha.IsChecked = bEnabledMultiply;
            slOpacityValue.Value = dOpacity;
        }
    }
}

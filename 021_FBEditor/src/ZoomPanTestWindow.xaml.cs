/*
 * Lets a user inspect, create and edit zoom-pan video effect segments of the editor's current
 * scene. The constructor sizes the position sliders to the scene's audio sample count, fills the
 * curve-type list and loads the zoom-pan segments into a combo box. Choosing a segment in that box
 * copies its parameters and its crop and destination rectangles into the text boxes. Create
 * inserts a new effect through the segments manager and rebuilds the player. Update and the two
 * Apply buttons write to the selected segment and refresh through a reusable refresh context.
 * Positions and lengths are counted in scene audio samples and shown as seconds.
 */
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using System.Windows;
using System.Windows.Controls;

using System;
using System.Globalization;
using System.Reflection;

namespace FBEditor
{
    public partial class ZoomPanTestWindow : Window
    {
        VideoEditor videoEditor;
        /// <summary>
        /// Scene whose audio sample count and sample rate scale the position sliders and their
        /// labels; it also judges whether the stored refresh context is still valid.
        /// </summary>
        TFBSceneCore pScene;
        /// <summary>
        /// Built over the project's top scene; its effect segment list fills the combo box, and it
        /// inserts the effects made by Create.
        /// </summary>
        TSegmentsManager pSegmentsManager;
        /// <summary>
        /// Kept across Update and Apply clicks: each refresh passes it in and stores the context
        /// that RefreshWithContext returns, and it is replaced by a new, reset one whenever it is
        /// null or the scene no longer accepts it.
        /// </summary>
        TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        public ZoomPanTestWindow(VideoEditor videoEditor)
        {
            using (var autologger = new AutoLog(MethodInfo.GetCurrentMethod()))
            {

                InitializeComponent();

                this.videoEditor = videoEditor;
                this.pScene = videoEditor.EditorCore.FBSceneCore;

                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                // Both sliders start over the scene's whole sample range; moving the start slider
                // later narrows the length slider's maximum.
                slStartPosition.Minimum = 0;
                slStartPosition.Maximum = pScene.AudioSamplesNumber;
                slStartPosition.Value = 0;

                slLength.Minimum = 0;
                slLength.Maximum = pScene.AudioSamplesNumber;
                slLength.Value = 0;


                cbEasyCurveType.Items.Add(TEasyCurveTypeCore.FBEaCitCustomBezier);
                cbEasyCurveType.Items.Add(TEasyCurveTypeCore.linear);
                cbEasyCurveType.Items.Add(TEasyCurveTypeCore.FBEaCitEaseIn);
                cbEasyCurveType.Items.Add(TEasyCurveTypeCore.FBEaCitEaseOut);
                cbEasyCurveType.Items.Add(TEasyCurveTypeCore.FBEaCitEaseInEaseOut);
                // Index 1 is the linear curve, the default for a new effect.
                cbEasyCurveType.SelectedIndex = 1;


                // Selecting the first zoom-pan segment here fires SelectionChanged, so the form
                // opens showing that segment's values.
                UpdateSegmentsLists();

            }
        }

        /// <summary>
        /// Rebuilds the audio/video player and then updates the editor, a heavier refresh than the
        /// context-based one used by Update and the Apply buttons.
        /// </summary>
        void RefreshEditor()
        {
            (videoEditor).EditorCore.CreateAudioVideoPlayer();

            (videoEditor).UpdateEditorForTest();

        }

        void UpdateSegmentsLists()
        {
            using (var autologger = new AutoLog(MethodInfo.GetCurrentMethod()))
            {

                // Clearing the selection first makes SelectionChanged see index -1 and return
                // instead of casting a stale item.
                cbZoomPanSegments.SelectedIndex = -1;
                cbZoomPanSegments.Items.Clear();

                foreach (var pSeg in pSegmentsManager.EffectSegmentsList)
                {
                    // Only zoom-pan effects are listed, so the handlers can read a selected item's
                    // parameters into a TZoomPanEffectParametersCore.
                    if (pSeg.GetVideoEffectType() == TVideoEffectTypeCore.veZoomPan)
                        cbZoomPanSegments.Items.Add(pSeg);
                }

                // After a rebuild, such as the one after Create, this reselects the first segment
                // and overwrites the form with its values.
                if (cbZoomPanSegments.Items.Count > 0)
                    cbZoomPanSegments.SelectedIndex = 0;

            }

        }

        private void cbZoomPanSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Index -1 occurs while UpdateSegmentsLists clears the list.
            if (cbZoomPanSegments.SelectedIndex < 0)
                return;

            UpdateUI((TSegment)cbZoomPanSegments.SelectedItem);

        }


        /// <summary>
        /// Copies a segment's timing, zoom-pan parameters and both rectangles into the controls; if
        /// the parameters cannot be read it stops after setting the sliders, leaving the other
        /// fields unchanged.
        /// </summary>
        void UpdateUI(TSegment pSegment)
        {
            using (var autologger = new AutoLog(MethodInfo.GetCurrentMethod()))
            {

                slStartPosition.Value = pSegment.FromSceneAudioSample;
                slLength.Value = pSegment.LengthSceneAudioSamples;

                var pParams = new TZoomPanEffectParametersCore();

                if (!pSegment.GetVideoEffectParameters(pParams))
                {
                    System.Windows.MessageBox.Show("GetVideoEffectParameters error", "Error",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Error);

                    return;
                }

                slZoomIn.Value = pParams.ZoomInDurationSecs;
                slZoomOut.Value = pParams.ZoomOutDurationSecs;
                tbLeft.Text = pParams.Left.ToString();
                tbTop.Text = pParams.Top.ToString();
                tbWidth.Text = pParams.Width.ToString();
                tbHeight.Text = pParams.Height.ToString();
                
                // The crop rectangle is stored as four corners; the form shows its top-left corner
                // plus a width and height taken from the top-right and bottom-left corners,
                // truncated to int. Corners (300,300), (600,300) and (300,600) show as 300, 300,
                // 300, 300.
                tbCropLeft.Text = ((int)(pSegment.LeftTopCrop.X)).ToString();
                tbCropTop.Text = ((int)(pSegment.LeftTopCrop.Y)).ToString();
                tbCropWidth.Text = ((int)(pSegment.RightTopCrop.X - pSegment.LeftTopCrop.X)).ToString();
                tbCropHeight.Text = ((int)(pSegment.LeftBottomCrop.Y - pSegment.LeftTopCrop.Y)).ToString();
                
                // The destination rectangle is decoded from its corners the same way as the crop.
                tbDstLeft.Text = ((int)(pSegment.LeftTop.X)).ToString();
                tbDstTop.Text = ((int)(pSegment.LeftTop.Y)).ToString();
                tbDstWidth.Text = ((int)(pSegment.RightTop.X - pSegment.LeftTop.X)).ToString();
                tbDstHeight.Text = ((int)(pSegment.LeftBottom.Y - pSegment.LeftTop.Y)).ToString();

                // Selects the list entry equal to the stored enum value.
                cbEasyCurveType.SelectedItem = pParams.CurveType;
                // Written with the invariant culture so the text uses a '.' decimal point,
                // matching the invariant parse in FillParametersFromUI.
                tbBlurInternsityMultiplyer.Text=pParams.BlurIntensityMultiplier.ToString(System.Globalization.CultureInfo.InvariantCulture);
                tbBlurSampleCount.Text = pParams.BlurSampleCount_8_16.ToString();

            }

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();

        }

        private void slStartPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Keeps start plus length within the scene: with 441000 samples and the start at
            // 88200, the length can reach at most 352800, and the slider coerces a larger length
            // down to that maximum.
            slLength.Maximum = pScene.AudioSamplesNumber - slStartPosition.Value;

            // Samples divided by the sample rate give seconds; 88200 samples at 44100 Hz show as
            // 2.00 sec(s).
            lbStartPosition.Content = String.Format("{0:0.00} sec(s)", slStartPosition.Value / pScene.AudioSampleRate);
        }

        private void slLength_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            lbLength.Content = String.Format("{0:0.00} sec(s)", slLength.Value / pScene.AudioSampleRate);
        }

        /// <summary>
        /// Any box that is empty or not numeric throws FormatException from int.Parse or
        /// float.Parse; it is caught here, a warning is shown and false returned. The blur value
        /// passes through float, so it loses precision before being stored as double.
        /// </summary>
        private bool FillParametersFromUI(TZoomPanEffectParametersCore pEffectParameters)
        {
            try
            {
                pEffectParameters.ZoomInDurationSecs = slZoomIn.Value;
                pEffectParameters.ZoomOutDurationSecs = slZoomOut.Value;
                pEffectParameters.Left = int.Parse(tbLeft.Text);
                pEffectParameters.Top = int.Parse(tbTop.Text);
                pEffectParameters.Width = int.Parse(tbWidth.Text);
                pEffectParameters.Height = int.Parse(tbHeight.Text);
                pEffectParameters.CurveType = (TEasyCurveTypeCore)(cbEasyCurveType.SelectedItem);
                pEffectParameters.BlurIntensityMultiplier=(double)(float.Parse(tbBlurInternsityMultiplyer.Text, CultureInfo.InvariantCulture));
                pEffectParameters.BlurSampleCount_8_16 = (int.Parse(tbBlurSampleCount.Text));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                MessageBox.Show("All parameter values must be valid numbers.", "Warning",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Warning);

                return false;
            }
            return true;
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {

            // Position and length come from the sliders, truncated to whole samples;
            // FillParametersFromUI supplies the rest.
            var pParams = new TZoomPanEffectParametersCore();

            pParams.PositionSceneAudioSampleIndex = (long)slStartPosition.Value;
            pParams.SceneAudioSamplesLength = (long)slLength.Value;

            if (!FillParametersFromUI(pParams))
                return;


            TEffectSegment pNewSegment = null;

            // On failure nothing happens and no message is shown; on success the new segment gets
            // depth 1000, the player is rebuilt and the list is reloaded.
            if (pSegmentsManager.InsertVideoEffect(pParams, ref pNewSegment)) 
            {
                pNewSegment.Depth = 1000;


                RefreshEditor();

                UpdateSegmentsLists();

            }

        }

        private void slZoomIn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            // The event can fire while InitializeComponent is still creating controls, before the
            // label exists.
            if (lbZoomIn == null)
                return;

            lbZoomIn.Content = String.Format("{0:0.00} sec(s)", slZoomIn.Value);

        }

        private void slZoomOut_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            if (lbZoomOut == null)
                return;

            lbZoomOut.Content = String.Format("{0:0.00} sec(s)", slZoomOut.Value);

        }

        private void btnFillValues_Click(object sender, RoutedEventArgs e)
        {

            // Sample rate times seconds gives sample positions: at 44100 Hz the start is 220500
            // and the length 882000. The start is set first, so the length is clamped if the scene
            // is shorter than 25 seconds.
            slStartPosition.Value = 5 * pScene.AudioSampleRate;
            slLength.Value = 20 * pScene.AudioSampleRate;
            slZoomIn.Value = 4;
            slZoomOut.Value = 4;
            tbLeft.Text = "100";
            tbTop.Text = "100";
            tbWidth.Text = "400";
            tbHeight.Text = "200";
            // Only the text boxes change; the Apply buttons must be clicked to write these
            // rectangles to a segment.
            tbCropLeft.Text = "300";
            tbCropTop.Text = "300";
            tbCropWidth.Text = "300";
            tbCropHeight.Text = "300";
            tbDstLeft.Text = "600";
            tbDstTop.Text = "600";
            tbDstWidth.Text = "300";
            tbDstHeight.Text = "300";

        }

        /// <summary>
        /// Reads the selected segment's stored parameters first, so values FillParametersFromUI
        /// does not set, such as position and length, are kept. It then overlays the form's values,
        /// writes them back and refreshes the view.
        /// </summary>
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {

            if (cbZoomPanSegments.SelectedIndex < 0 || cbZoomPanSegments.SelectedItem == null)
            {
                MessageBox.Show("A segment must be selected.", "Warning",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Warning);

                return;
            }

            TSegment pSegment = (TSegment)(cbZoomPanSegments.SelectedItem);
            var pParams = new TZoomPanEffectParametersCore();

            if (!pSegment.GetVideoEffectParameters(pParams))
            {
                MessageBox.Show("GetVideoEffectParameters error", "Error",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Error);

                return;
            }

            if (!FillParametersFromUI(pParams))
                return;

            if (!pSegment.UpdateVideoEffectParameters(pParams))
            {
                MessageBox.Show("UpdateVideoEffectParameters error", "Error",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Error);

                return;
            }

            // A context the scene rejects is dropped; a new one is created and reset, and the
            // returned context replaces it for the next click.
            if (pVideoRefreshContextCore != null)
                if (!pScene.IsRefreshContextValid(pVideoRefreshContextCore))
                    pVideoRefreshContextCore = null;

            if (pVideoRefreshContextCore == null)
            {
                pVideoRefreshContextCore = new TVideoRefreshContextCore();
                pVideoRefreshContextCore.Reset();
            }

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);


        }

        private void btnResetRefreshContext_Click(object sender, RoutedEventArgs e)
        {

            // Forces the next Update or Apply to start from a new, reset context.
            pVideoRefreshContextCore = null;
        }

        private void btnApplyCrop_Click(object sender, RoutedEventArgs e)
        {

            if (cbZoomPanSegments.SelectedIndex < 0 || cbZoomPanSegments.SelectedItem == null)
            {
                MessageBox.Show("A segment must be selected.", "Warning",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Warning);

                return;
            }

            TSegment pSegment = (TSegment)(cbZoomPanSegments.SelectedItem);

            int left, top, width, height;
            if (!int.TryParse(tbCropLeft.Text, out left) || !int.TryParse(tbCropTop.Text, out top) ||
                !int.TryParse(tbCropWidth.Text, out width) || !int.TryParse(tbCropHeight.Text, out height))
            {
                MessageBox.Show("The rectangle values must be whole numbers.", "Warning",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Warning);

                return;
            }

            // The rectangle becomes four axis-aligned corners, clockwise from top-left: left 300,
            // top 300, width 300 and height 300 give (300,300), (600,300), (600,600) and
            // (300,600).
            pSegment.LeftTopCrop = new Point( left, top );
            pSegment.RightTopCrop = new Point( left + width, top );
            pSegment.RightBottomCrop = new Point( left + width, top+ height );
            pSegment.LeftBottomCrop = new Point(left, top + height);

            // Same context check and refresh as btnUpdate_Click.
            if (pVideoRefreshContextCore != null)
                if (!pScene.IsRefreshContextValid(pVideoRefreshContextCore))
                    pVideoRefreshContextCore = null;

            if (pVideoRefreshContextCore == null)
            {
                pVideoRefreshContextCore = new TVideoRefreshContextCore();
                pVideoRefreshContextCore.Reset();
            }

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);

        }

        private void btnApplyDst_Click(object sender, RoutedEventArgs e)
        {

            if (cbZoomPanSegments.SelectedIndex < 0 || cbZoomPanSegments.SelectedItem == null)
            {
                MessageBox.Show("A segment must be selected.", "Warning",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Warning);

                return;
            }

            TSegment pSegment = (TSegment)(cbZoomPanSegments.SelectedItem);

            int left, top, width, height;
            if (!int.TryParse(tbDstLeft.Text, out left) || !int.TryParse(tbDstTop.Text, out top) ||
                !int.TryParse(tbDstWidth.Text, out width) || !int.TryParse(tbDstHeight.Text, out height))
            {
                MessageBox.Show("The rectangle values must be whole numbers.", "Warning",
                          System.Windows.MessageBoxButton.OK,
                          System.Windows.MessageBoxImage.Warning);

                return;
            }

            // Same corner layout as the crop, applied to the destination corners.
            pSegment.LeftTop = new Point(left, top);
            pSegment.RightTop = new Point(left + width, top);
            pSegment.RightBottom = new Point(left + width, top + height);
            pSegment.LeftBottom = new Point(left, top + height);

            if (pVideoRefreshContextCore != null)
                if (!pScene.IsRefreshContextValid(pVideoRefreshContextCore))
                    pVideoRefreshContextCore = null;

            if (pVideoRefreshContextCore == null)
            {
                pVideoRefreshContextCore = new TVideoRefreshContextCore();
                pVideoRefreshContextCore.Reset();
            }

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);

        }

        private void btnResetCrop_Click(object sender, RoutedEventArgs e)
        {
            // Only the form changes; a following Apply Crop puts all four corners at (0,0).
            tbCropLeft.Text = "0";
            tbCropTop.Text = "0";
            tbCropWidth.Text = "0";
            tbCropHeight.Text = "0";
        }

        private void btnResetDst_Click(object sender, RoutedEventArgs e)
        {
            tbDstLeft.Text = "0";
            tbDstTop.Text = "0";
            tbDstWidth.Text = "0";
            tbDstHeight.Text = "0";
        }

        private void btnImageSizeMultiplierForHQZoomPan_Click(object sender, RoutedEventArgs e)
        {
            // Parsed with the invariant culture, so '1.5' reads as one and a half under any system
            // locale; the scene change is followed by a full player rebuild rather than a context
            // refresh.
            double fJob = Double.Parse(tbImageSizeMultiplierForHQZoomPan.Text, CultureInfo.InvariantCulture);
            pScene.SetVideoMasterTrackImageSizeMultiplierForHQZoomPan(fJob);
            RefreshEditor();
        }
    }
}

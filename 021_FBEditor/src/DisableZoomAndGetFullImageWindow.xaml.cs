/*
 * Test window that switches off every enabled zoom-pan effect segment in the project's top scene
 * and later switches exactly those back on. A segments manager built in the constructor supplies
 * the effect segments. The disable handler records which segments it turned off, and the enable
 * handler restores only that recorded list, so segments that were already disabled stay off. Each
 * toggle rebuilds the editor's player, and the two buttons swap their enabled state so the actions
 * alternate. A time slider measured in audio samples shows its position in seconds.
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
using FBEditorControls;
using FBEditorCore;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for DisableZoomAndGetFullImageWindow.xaml
    /// </summary>
    public partial class DisableZoomAndGetFullImageWindow : Window
    {
        private VideoEditor videoEditor;
        private TFBSceneCore pScene;
        private TSegmentsManager pSegmentsManager;
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();
        /// <summary>
        /// Segments turned off by the last disable, kept so that enable restores only these.
        /// </summary>
        private List<TSegment> lstDisabledSegments = new List<TSegment>();

        public DisableZoomAndGetFullImageWindow(VideoEditor videoEditor)
        {
            using (AutoLog autoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;
                pScene = videoEditor.EditorCore.FBSceneCore;

                pSegmentsManager = new TSegmentsManager(
                    videoEditor.EditorCore.FBProjectCore.TopScene,
                    true);

                slTime.Minimum = 0;
                // The slider's range is in audio samples, not seconds.
                slTime.Maximum = pScene.AudioSamplesNumber;
                slTime.Value = 0;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnGetFrame_Click(object sender, RoutedEventArgs e)
        {
        }

        private void slTime_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still connecting named elements,
            // before lbTime is set.
            if (lbTime == null) return;

            // Samples are divided by the sample rate to give seconds; e.g. 96000 at a rate of
            // 48000 shows 2.00 secs.
            lbTime.Content = String.Format("{0:0.00} secs", slTime.Value / pScene.AudioSampleRate);
        }

        private void btnDisableZoom_Click(object sender, RoutedEventArgs e)
        {
            lstDisabledSegments.Clear();

            foreach (TSegment pSegment in pSegmentsManager.EffectSegmentsList)
            {
                if (pSegment.GetVideoEffectType() == TVideoEffectTypeCore.veZoomPan)
                {
                    // Segments that were already disabled are not recorded, so enabling later
                    // leaves them off.
                    if (pSegment.Enabled == true)
                    {
                        pSegment.Enabled = false;
                        lstDisabledSegments.Add(pSegment);
                    }
                }
            }

            RefreshEditor();

            btnEnableZoom.IsEnabled = true;
            btnDisableZoom.IsEnabled = false;
        }

        private void btnEnableZoom_Click(object sender, RoutedEventArgs e)
        {
            foreach (TSegment pSegment in lstDisabledSegments)
            {
                pSegment.Enabled = true;
            }

            RefreshEditor();

            btnEnableZoom.IsEnabled = false;
            btnDisableZoom.IsEnabled = true;

            lstDisabledSegments.Clear();
        }

        private void RefreshEditor()
        {
            videoEditor.EditorCore.CreateAudioVideoPlayer();
            videoEditor.UpdateEditorForTest();
        }
    }
}

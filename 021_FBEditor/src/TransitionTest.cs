/*
 * A WPF test window that inserts and adjusts transition video effects on the editor's top scene.
 * The constructor fills the combo boxes with transition kinds, push directions and ease curve
 * types, then lists the scene's segments. Applying reads the fade sliders, combo boxes and
 * optional curve text into a TTransitionVideoEffectParametersCore. It can also copy a transition
 * video into the project's Media folder. It then inserts the effect through the shared segments
 * manager, sets depths, refreshes the editor and checks integrity. The refresh context field is
 * passed into each RefreshWithContext call and replaced by what that call returns, so state
 * carries from one click to the next.
 */
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;


namespace FBEditor
{
    public partial class TransitionTest : Window
    {
        /// <summary>
        /// The owning editor; its EditorCore supplies the scene, project, player and undo used by
        /// every handler here.
        /// </summary>
        private VideoEditor videoEditor;

        /// <summary>
        /// Provides AudioSampleRate, which converts slider sample counts to seconds, and the
        /// project whose folder receives copied transition videos.
        /// </summary>
        private TFBSceneCore pScene;
        /// <summary>
        /// Built once over the project's top scene; all inserts, segment lists and integrity checks
        /// go through this one instance, so the combo boxes mirror its lists.
        /// </summary>
        private TSegmentsManager pSegmentsManager;

        /// <summary>
        /// Reset only by the create-context button; every refresh call here overwrites it with the
        /// returned context.
        /// </summary>
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        public TransitionTest(VideoEditor videoEditor)
        {
            // The AutoLog object made for the current method is disposed when the block ends, so
            // it spans the whole constructor.
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                InitializeComponent();
                this.videoEditor = videoEditor;

                pScene = videoEditor.EditorCore.FBSceneCore;

                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                cbTransitionType.Items.Add(TFBTransitionVideoEffectKindCore.tveCrossFadeWithVideoType1);
                cbTransitionType.Items.Add(TFBTransitionVideoEffectKindCore.tveCrossFadeWithVideoType2);
                cbTransitionType.Items.Add(TFBTransitionVideoEffectKindCore.tvePushWithVideo);

                // Preselecting index 0 in each combo box keeps SelectedItem non-null, because
                // later handlers unbox it straight to an enum.
                cbTransitionType.SelectedIndex = 0;

                cbPushDirection.Items.Add(TPushTransitionDirectionCore.tpdLeftToRightCore);
                cbPushDirection.Items.Add(TPushTransitionDirectionCore.tpdRightToLeftCore);
                cbPushDirection.Items.Add(TPushTransitionDirectionCore.tpdUpDownCore);
                cbPushDirection.Items.Add(TPushTransitionDirectionCore.tpdDownUpCore);

                cbPushDirection.SelectedIndex = 0;

                cbEasyCurves.Items.Add(TEaseInOutCurve.TCurveType.tcLinear);
                cbEasyCurves.Items.Add(TEaseInOutCurve.TCurveType.tcSinus);

                cbEasyCurves.SelectedIndex = 0;

                UpdateSegmentsLists();
            }
        }


        /// <summary>
        /// Rebuilds both combo boxes from the manager. Video segments come first, then image
        /// segments, in cbSegments, and effect segments go in cbEffectsSegments. The first entry is
        /// selected when any exist; an empty list leaves index -1.
        /// </summary>
        private void UpdateSegmentsLists()
        {
            // Clearing the selection first means handlers see SelectedIndex -1 and return at once
            // while the items are being replaced.
            cbSegments.SelectedIndex = -1;
            cbSegments.Items.Clear();

            foreach (TSegment pSegment in pSegmentsManager.VideoSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }

            foreach (TSegment pSegment in pSegmentsManager.ImageSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }

            if (cbSegments.Items.Count > 0) cbSegments.SelectedIndex = 0;
            
            cbEffectsSegments.SelectedIndex = -1;
            cbEffectsSegments.Items.Clear();

            foreach (TSegment pSegment in pSegmentsManager.EffectSegmentsList)
            {
                cbEffectsSegments.Items.Add(pSegment);
            }

            if (cbEffectsSegments.Items.Count > 0) cbEffectsSegments.SelectedIndex = 0;
        }


        /// <summary>
        /// Nothing happens without a selected segment. With the curve box checked, an empty parse
        /// result becomes null, so ApplyFade leaves TransitionCurve unset.
        /// </summary>
        private void btnApplyFade_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbSegments.SelectedIndex < 0) return;

            Tuple<double, double>[] pTransitionCurve = null;
            if (cbUseTransitionCurve.IsChecked == true)
            {
                pTransitionCurve = GetTransitionCurve();
                if ((pTransitionCurve != null) && (pTransitionCurve.Length == 0)) 
                    pTransitionCurve = null;
            }

            ApplyFade((TSegment)cbSegments.SelectedItem, pTransitionCurve);
        }


        private void cbSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cbSegments.SelectedIndex < 0) return;

            UpdateSegmentInfo((TSegment)cbSegments.SelectedItem);
        }


        /// <summary>
        /// Each fade can be at most a quarter of the segment and starts at half of that. For
        /// example, 176400 samples gives a maximum of 44100 and a value of 22050.
        /// </summary>
        private void UpdateSegmentInfo(TSegment pSegment)
        {
            slFadeIn.Maximum = pSegment.LengthSceneAudioSamples / 4;
            slFadeIn.Value = slFadeIn.Maximum / 2;

            slFadeOut.Maximum = pSegment.LengthSceneAudioSamples / 4;
            slFadeOut.Value = slFadeOut.Maximum / 2;
        }


        private void slFadeIn_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows samples divided by the scene sample rate to two decimals; 22050 samples at
            // 44100 Hz reads "0.50 sec(s)".
            lbFadeIn.Content = string.Format("{0:0.00} sec(s)", 
                slFadeIn.Value / (double)pScene.AudioSampleRate);
        }


        private void slFadeOut_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            lbFadeOut.Content = string.Format("{0:0.00} sec(s)", 
                slFadeOut.Value / (double)pScene.AudioSampleRate);
        }


        /// <summary>
        /// The effect spans the whole selected segment, from its first scene audio sample for its
        /// full length. Slider values are truncated to whole samples by the int casts.
        /// </summary>
        private void ApplyFade(TSegment pSegment, Tuple<double, double>[] pTransitionCurve)
        {
            TTransitionVideoEffectParametersCore pVideoEffectsCore = new TTransitionVideoEffectParametersCore();

            pVideoEffectsCore.PositionSceneAudioSampleIndex = pSegment.FromSceneAudioSample;
            pVideoEffectsCore.SceneAudioSamplesLength = pSegment.LengthSceneAudioSamples;

            pVideoEffectsCore.FadeInAudioSamplesLength = (int)slFadeIn.Value;
            pVideoEffectsCore.FadeOutAudioSamplesLength = (int)slFadeOut.Value;

            pVideoEffectsCore.TransitionVideoEffectKind = (TFBTransitionVideoEffectKindCore)cbTransitionType.SelectedItem;

            pVideoEffectsCore.ThroughColorBGRA = 0xFFFF0000;

            pVideoEffectsCore.PushTransitionDirection = (TPushTransitionDirectionCore)cbPushDirection.SelectedItem;

            // An absent or empty curve leaves the parameters' own TransitionCurve untouched.
            if ((pTransitionCurve != null) && (pTransitionCurve.Length > 0)) 
                pVideoEffectsCore.TransitionCurve = pTransitionCurve;

            // The transition video settings apply only when the path names an existing file.
            // Otherwise the effect is inserted without a video and without the percent fields.
            if (cbUseTransitionVideo.IsChecked == true)
            {
                TFBProjectCore pProject = this.pScene.FBProjectCore;
                string mediaFolder = "Media";
                string pMediaFullFolder = Path.Combine(pProject.ProjectFolder, mediaFolder);
                if (File.Exists(tbTransitionVideo.Text))
                {
                    // A new GUID name keeps the file's extension. The stored path is relative, for
                    // example Media\<guid>.mp4, joined to the project folder when read.
                    string pNewName = Guid.NewGuid().ToString() + Path.GetExtension(tbTransitionVideo.Text);
                    string pFullNewName = Path.Combine(pMediaFullFolder, pNewName);
                    File.Copy(tbTransitionVideo.Text, pFullNewName);

                    string pRelativePath = Path.Combine(mediaFolder, pNewName);
                    pVideoEffectsCore.TransitionVideo = pRelativePath;

                    // These text boxes must hold integers; int.Parse throws FormatException
                    // otherwise, and by then the video has already been copied.
                    pVideoEffectsCore.FadeInTransitionVideoStart_0_100 = int.Parse(this.tbFadeInTVStart.Text);
                    pVideoEffectsCore.FadeInTransitionVideoEnd_0_100 = int.Parse(this.tbFadeInTVEnd.Text);
                    pVideoEffectsCore.InvertFadeInTransitionVideo = (cbFadeInInvert.IsChecked == true);
                    pVideoEffectsCore.FadeOutTransitionVideoStart_0_100 = int.Parse(this.tbFadeOutTVStart.Text);
                    pVideoEffectsCore.FadeOutTransitionVideoEnd_0_100 = int.Parse(this.tbFadeOutTVEnd.Text);
                    pVideoEffectsCore.InvertFadeOutTransitionVideo = (cbFadeOutInvert.IsChecked == true);
                }
            }

            TEffectSegment pEffectSegment = null;
            // InsertVideoEffect reports success as a bool and returns the new effect segment
            // through the ref argument. On failure the lists are rebuilt and no depths are set.
            if (!pSegmentsManager.InsertVideoEffect(pVideoEffectsCore, ref pEffectSegment))
            {
                MessageBox.Show("pSegmentsManager.InsertVideoEffect error", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateSegmentsLists();
                return;
            }

            var etyp = pEffectSegment.GetVideoEffectType();

            // Type2 gives the effect 91 and the segment 90; every other kind swaps the two values,
            // reversing their relative order.
            if (pVideoEffectsCore.TransitionVideoEffectKind == TFBTransitionVideoEffectKindCore.tveCrossFadeWithVideoType2)
            {
                pEffectSegment.Depth = 91;
                pSegment.Depth = 90;
            } else
            {
                pEffectSegment.Depth = 90;
                pSegment.Depth = 91;
            }

            // The editor is refreshed first, then the lists are rebuilt so the new effect appears
            // in cbEffectsSegments. They are rebuilt again after the integrity check, which
            // reports a failure only by a message box.
            RefreshEditor();

            UpdateSegmentsLists();

            CheckIntegrity();
            UpdateSegmentsLists();
        }


        private void RefreshEditor()
        {
            videoEditor.UpdateEditorForTest();
        }


        private void CheckIntegrity()
        {
            if (!this.pSegmentsManager.CheckIntegrity())
                MessageBox.Show("pSegmentsManager.CheckIntegrity error", "Error");
        }

        private void btnCreateRefreshContext_Click(object sender, RoutedEventArgs e)
        {
            // Resetting before the call makes this refresh start from a cleared context, while
            // btnFastRefresh reuses whatever the last call returned.
            pVideoRefreshContextCore.Reset();

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
        }

        private void btnFastRefresh_Click(object sender, RoutedEventArgs e)
        {
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
        }

        /// <summary>
        /// Only the fade lengths and push direction are set on a fresh parameter object before it
        /// is applied to the selected effect segment. After the refresh, the stored parameters are
        /// read back and printed to debug output to compare with the requested values.
        /// </summary>
        private void btnUpdateEffectParameters_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbEffectsSegments.SelectedIndex < 0) return;

            TTransitionVideoEffectParametersCore pVideoEffectsCoreUpdate = new TTransitionVideoEffectParametersCore();

            pVideoEffectsCoreUpdate.FadeInAudioSamplesLength = (int)slFadeIn.Value;
            pVideoEffectsCoreUpdate.FadeOutAudioSamplesLength = (int)slFadeOut.Value;
            pVideoEffectsCoreUpdate.PushTransitionDirection = (TPushTransitionDirectionCore)cbPushDirection.SelectedItem;

            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;
            pEffectSegment.UpdateVideoEffectParameters(pVideoEffectsCoreUpdate);

            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);

            TTransitionVideoEffectParametersCore pVideoEffectsCore = new TTransitionVideoEffectParametersCore();
            pEffectSegment.GetVideoEffectParameters(pVideoEffectsCore);
            Debug.Print(string.Format("pVideoEffectsCore.FadeInAudioSamplesLength={0}, pVideoEffectsCore.FadeOutAudioSamplesLength={1}",  pVideoEffectsCore.FadeInAudioSamplesLength, pVideoEffectsCore.FadeOutAudioSamplesLength));
        }


        /// <summary>
        /// Splits the text on square brackets and keeps each piece holding exactly one comma. Both
        /// halves are parsed with invariant culture, and pieces that fail to parse are skipped. For
        /// example, "[0,0] [0.5, 0.8][x,1]" yields (0,0) and (0.5,0.8). The result is an empty
        /// array, never null, when nothing parses.
        /// </summary>
        private Tuple<double, double>[] GetTransitionCurve()
        {
            List<Tuple<double, double>> oCurveValuesList = new List<Tuple<double, double>>();

            var s = tbTransitionCurve.Text;
            string[] parts = s.Split(new char[] { '[', ']' });
            foreach (string part in parts)
            {
                if (part.Contains(","))
                {
                    string[] subPart = part.Split(new char[] { ',' });
                    if (subPart.Length == 2)
                    {
                        try
                        {
                            double t = double.Parse(subPart[0], CultureInfo.InvariantCulture);
                            double v = double.Parse(subPart[1], CultureInfo.InvariantCulture);
                            oCurveValuesList.Add(new Tuple<double, double>(t, v));
                        }
                        catch (FormatException)
                        {

                        }
                    }
                }
            }

            // Writing the accepted points back normalises the box, so it shows exactly the curve
            // that will be used, here "[0,0][0.5,0.8]".
            s = "";
            foreach (Tuple<double, double> curvePoint in oCurveValuesList)
            {
                s += string.Format("[{0},{1}]", curvePoint.Item1.ToString(CultureInfo.InvariantCulture), curvePoint.Item2.ToString(CultureInfo.InvariantCulture));
            }

            this.tbTransitionCurve.Text = s;

            return oCurveValuesList.ToArray();
        }


        /// <summary>
        /// Inserts two Type1 cross-fades, one over the first third of the segment with fade-in only
        /// and one over the last third with fade-out only. For a segment from 1000 with length
        /// 3000, the first starts at 1000 and the second at 1000+3000-1000=3000, each 1000 long.
        /// </summary>
        private void CreateTwoEffects(TSegment pSegment)
        {
            TTransitionVideoEffectParametersCore pVideoEffectsCore = new TTransitionVideoEffectParametersCore();

            pVideoEffectsCore.PositionSceneAudioSampleIndex = pSegment.FromSceneAudioSample;
            pVideoEffectsCore.SceneAudioSamplesLength = pSegment.LengthSceneAudioSamples / 3;

            pVideoEffectsCore.FadeInAudioSamplesLength = (int)slFadeIn.Value;
            pVideoEffectsCore.FadeOutAudioSamplesLength = 0;

            pVideoEffectsCore.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.tveCrossFadeWithVideoType1;


            TEffectSegment pEffectSegment = null;
            if (!pSegmentsManager.InsertVideoEffect(pVideoEffectsCore, ref pEffectSegment))
            {
                MessageBox.Show("pSegmentsManager.InsertVideoEffect error", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateSegmentsLists();
                return;
            }

            // The same parameter object is reused; the first insert has already consumed it, so
            // only the changed fields differ. If this second insert fails, the first effect stays
            // in place without its depths.
            pVideoEffectsCore.PositionSceneAudioSampleIndex = pSegment.FromSceneAudioSample + pSegment.LengthSceneAudioSamples - (pSegment.LengthSceneAudioSamples / 3);
            pVideoEffectsCore.SceneAudioSamplesLength = pSegment.LengthSceneAudioSamples / 3;

            pVideoEffectsCore.FadeInAudioSamplesLength = 0;
            pVideoEffectsCore.FadeOutAudioSamplesLength = (int)slFadeOut.Value;

            pVideoEffectsCore.TransitionVideoEffectKind = TFBTransitionVideoEffectKindCore.tveCrossFadeWithVideoType1;

            TEffectSegment pEffectSegment2 = null;
            if (!pSegmentsManager.InsertVideoEffect(pVideoEffectsCore, ref pEffectSegment2))
            {
                MessageBox.Show("pSegmentsManager.InsertVideoEffect error", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateSegmentsLists();
                return;
            }

            // Both the effect segments and their current movie objects get the depth, giving 91
            // for the segment, 90 for the first effect and 89 for the second.
            pEffectSegment.Depth = 90;
            pEffectSegment.CurrentMovieObject.Depth = 90;

            pEffectSegment2.Depth = 89;
            pEffectSegment2.CurrentMovieObject.Depth = 89;

            pSegment.Depth = 91; 

            RefreshEditor();

            UpdateSegmentsLists();

            CheckIntegrity();
            UpdateSegmentsLists();
        }


        private void btnCreateTwoEffects_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbSegments.SelectedIndex < 0) return;

            CreateTwoEffects((TSegment)cbSegments.SelectedItem);
        }

        private void btnCreateUndoPoint_Click(object sender, RoutedEventArgs e)
        {
            // CreateUndo reports failure as false, which is shown to the user; nothing else
            // changes.
            if (!this.videoEditor.EditorCore.CreateUndo())
                MessageBox.Show("Unable to create undo step", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Builds an ease curve from the chosen type, the point count in the text box (parsed with
        /// int.Parse) and the inverse flag. It writes the curve in the same "[t,v]" form
        /// GetTransitionCurve reads, so applying with the curve box checked uses it.
        /// </summary>
        private void btnCalcEasyCurve_Click(object sender, RoutedEventArgs e)
        {
            TEaseInOutCurve.TCurveType curveType = (TEaseInOutCurve.TCurveType)cbEasyCurves.SelectedItem;
            int numPoints = int.Parse(tbCurvePointsNumber.Text);
            var pCurvePoints = TEaseInOutCurve.GetCurve(curveType, numPoints, cbInverseCurve.IsChecked == true);
            string curveStr = "";
            foreach (Tuple<double, double> curvePoint in pCurvePoints)
            {
                curveStr += string.Format("[{0},{1}]", curvePoint.Item1.ToString(CultureInfo.InvariantCulture), curvePoint.Item2.ToString(CultureInfo.InvariantCulture));
            }
            tbTransitionCurve.Text = curveStr;
        }
    }
}

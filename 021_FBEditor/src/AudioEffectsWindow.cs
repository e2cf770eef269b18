/*
 * A test window for inserting and editing audio fade effects. It lists the fade effect segments
 * and the audio segments of the project's top scene, and choosing an effect segment copies its
 * fade parameters into the controls. Inserting takes the sample range of the audio segment chosen
 * in the "after" list as the effect's position and length, reads the fade times from the text
 * boxes and asks the segments manager to insert; on success it sets depths, refreshes the editor,
 * checks integrity and rebuilds the lists. Updating writes the text box values into the selected
 * effect segment's parameters.
 */
namespace FBEditor
{
    using FBEditorControls;
    using FBEditorCore;
    using FBEditorWrappersAndHelpers;

    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for AudioEffectsWindow.xaml
    /// </summary>
    public partial class AudioEffectsWindow : Window
    {
        private VideoEditor videoEditor;
        private TFBSceneCore pScene;
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        /// <summary>
        /// Built over the project's top scene, not over pScene; both lists and the insert go
        /// through it.
        /// </summary>
        private TSegmentsManager pSegmentsManager;

        public AudioEffectsWindow(VideoEditor videoEditor)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;

                pScene = videoEditor.EditorCore.FBSceneCore;
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                // Only fade is offered as an effect type, and of the three directions only fade
                // out passes the insert checks.
                cbEffectType.Items.Add(TAudioEffectTypeCore.atFade);
                cbEffectType.SelectedIndex = 0;
                cbFadeEffectDirection.Items.Add(TAudioEffectDirectionCore.aedFadeOut);
                cbFadeEffectDirection.Items.Add(TAudioEffectDirectionCore.aedIn);
                cbFadeEffectDirection.Items.Add(TAudioEffectDirectionCore.aedBothisCore);
                cbFadeEffectDirection.SelectedIndex = 0;

                UpdateSegmentsLists();
            }
        }

        private void UpdateSegmentsLists()
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                cbEffectsSegments.SelectedIndex = -1;
                cbEffectsSegments.Items.Clear();
                // Only fade effects are listed, so the selection handler, which reads fade
                // parameters, only ever receives fade effects.
                foreach (TSegment pSegment in pSegmentsManager.EffectSegmentsList)
                {
                    if (pSegment.GetAudioEffectType() == TAudioEffectTypeCore.atFade)
                    {
                        cbEffectsSegments.Items.Add(pSegment);
                    }
                }
                // Both audio lists receive the same segments; insertion uses only the "after" one.
                foreach (TSegment pSegment in pSegmentsManager.AudioSegmentsList)
                {
                    cbAudioSegmentsBefore.Items.Add(pSegment);
                    cbAudioSegmentsAfter.Items.Add(pSegment);
                }
                if (cbEffectsSegments.Items.Count > 0)
                {
                    cbEffectsSegments.SelectedIndex = 0;
                }
            }
        }

        private void cbEffectsSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the list raises this handler with nothing selected, hence the early return.
            if(cbEffectsSegments.SelectedItem == null || cbEffectsSegments.SelectedIndex == -1)
            {
                return;
            }
            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;
            TAudioFadeEffectParametersCore pFadeParameters = new TAudioFadeEffectParametersCore();
            pEffectSegment.GetAudioEffectParameters(pFadeParameters);
            cbEffectType.SelectedItem = pFadeParameters.AudioEffectType;
            cbFadeEffectDirection.SelectedItem = pFadeParameters.AudioEffectDirection;
            tbFadeInSecs.Text = pFadeParameters.FadeInSecs.ToString(CultureInfo.InvariantCulture);
            tbFadeOutSecs.Text = pFadeParameters.FadeOutSecs.ToString(CultureInfo.InvariantCulture);
            cbInverseFade.IsChecked = pFadeParameters.InverseFade;
        }

        /// <summary>
        /// Copies the fade settings from the controls; the direction is set to fade out whatever
        /// cbFadeEffectDirection shows, and position and length stay as the caller left them.
        /// Non-numeric text makes double.Parse throw FormatException, which both callers catch; the
        /// dot is the decimal point, e.g. "2.5".
        /// </summary>
        private void GetFromUI(TAudioFadeEffectParametersCore pParameters)
        {
            pParameters.AudioEffectDirection = TAudioEffectDirectionCore.aedFadeOut;
            pParameters.FadeInSecs = double.Parse(tbFadeInSecs.Text, CultureInfo.InvariantCulture);
            pParameters.FadeOutSecs = double.Parse(tbFadeOutSecs.Text, CultureInfo.InvariantCulture);
            pParameters.InverseFade = cbInverseFade.IsChecked == true;
        }

        private void btnInsertEffect_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                if(cbEffectType.SelectedItem == null || cbEffectType.SelectedIndex == -1)
                {
                    MessageBox.Show("The effect type must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if ((TAudioEffectTypeCore)cbEffectType.SelectedItem != TAudioEffectTypeCore.atFade)
                {
                    MessageBox.Show("Selected effect type is not supported yet.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (cbFadeEffectDirection.SelectedItem == null || cbFadeEffectDirection.SelectedIndex == -1)
                {
                    MessageBox.Show("The effect direction must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                TAudioEffectDirectionCore eFadeEffectDirection = (TAudioEffectDirectionCore)cbFadeEffectDirection.SelectedItem;
                if (eFadeEffectDirection != TAudioEffectDirectionCore.aedFadeOut)
                {
                    MessageBox.Show("Selected effect direction is not supported yet.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The fade is placed over the whole of the audio segment chosen in the "after"
                // list.
                if (eFadeEffectDirection == TAudioEffectDirectionCore.aedFadeOut)
                {
                    if (cbAudioSegmentsAfter.SelectedItem == null || cbAudioSegmentsAfter.SelectedIndex == -1)
                    {
                        MessageBox.Show("The audio segment AFTER the effect must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    TAudioSegment pSegment = (TAudioSegment)cbAudioSegmentsAfter.SelectedItem;

                    TAudioFadeEffectParametersCore pParameters = new TAudioFadeEffectParametersCore();
                    // The effect starts at the segment's first scene sample and spans its length,
                    // e.g. a segment from sample 48000 of length 96000 gives an effect over
                    // samples 48000 to 143999.
                    pParameters.PositionSceneAudioSampleIndex = pSegment.FromSceneAudioSample;
                    pParameters.SceneAudioSamplesLength = pSegment.LengthSceneAudioSamples;
                    try
                    {
                        GetFromUI(pParameters);
                    }
                    catch (FormatException)
                    {
                        MessageBox.Show("The fade durations must be numbers.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    TEffectSegment pEffectSegment = null;
                    // The manager returns the new effect segment through the ref argument; on
                    // failure the method returns before touching depths or the lists.
                    if (!pSegmentsManager.InsertAudioEffect(pParameters, ref pEffectSegment))
                    {
                        MessageBox.Show("Insert error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    else
                    {
                        MessageBox.Show("Insert OK", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    // These lines run only when the insert succeeded. A depth of 99 on the
                    // effect against 100 on the audio segment gives them a fixed relative order.
                    pEffectSegment.Depth = 99;
                    pSegment.Depth = 100;
                    // The list rebuild afterwards reads the manager again, so the new effect shows
                    // up in cbEffectsSegments and the first entry is selected.
                    RefreshEditor();
                    CheckIntegrity();
                    UpdateSegmentsLists();
                    return;
                }
                throw new Exception("Not implemented");
            }
        }

        /// <summary>
        /// Asks the editor core to record an undo step and reports only failure.
        /// </summary>
        private void btnCreateUndoStep_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                if (!videoEditor.EditorCore.CreateUndo())
                {
                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RefreshEditor()
        {
            // Unlike the animation script window, this refresh does not recreate the audio/video
            // player.
            videoEditor.UpdateEditorForTest();
        }

        /// <summary>
        /// A failed check is only reported in a message box; no change is rolled back.
        /// </summary>
        private void CheckIntegrity()
        {
            if (!pSegmentsManager.CheckIntegrity())
            {
                MessageBox.Show("pSegmentsManager.CheckIntegrity error", "Error");
            }
        }

        /// <summary>
        /// Hands a new parameter object filled from the controls to the selected effect segment;
        /// position and length keep the new object's defaults, and no refresh or integrity check
        /// follows.
        /// </summary>
        private void btnUpdateParameters_Click(object sender, RoutedEventArgs e)
        {
            if (cbEffectsSegments.SelectedItem == null || cbEffectsSegments.SelectedIndex == -1)
            {
                MessageBox.Show("The audio effect segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;
            TAudioFadeEffectParametersCore pParameters = new TAudioFadeEffectParametersCore();
            try
            {
                GetFromUI(pParameters);
            }
            catch (FormatException)
            {
                MessageBox.Show("The fade durations must be numbers.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            pEffectSegment.UpdateAudioEffectParameters(pParameters);
        }
    }
}

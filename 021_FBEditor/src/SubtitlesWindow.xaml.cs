/*
 * Hosts a WPF window for creating and editing subtitle segments in the editor's top scene. The
 * constructor takes the editor's scene, builds a segments manager over the project's top scene,
 * and fills the segment lists and style combos. Creating subtitles reads the style controls,
 * copies the chosen SRT file into the project's Media folder under a new GUID name, and inserts a
 * segment timed to the selected video segment. Every other action works on the segment selected in
 * cbSubtitlesSegments, and each change that alters segments is followed by an editor refresh and a
 * rebuild of both segment lists. Individual subtitles are loaded into cbSubtitles only on demand,
 * through GetSubtitlesList.
 */
using System;
using System.IO;
using System.Windows;
using FBEditorControls;
using FBEditorWrappersAndHelpers;
using FBEditorCore;
using System.Drawing;
using System.Reflection;
using System.Windows.Media;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for SubtitlesWindow.xaml
    /// </summary>
    public partial class SubtitlesWindow : Window
    {
		/// <summary>
		/// Gives access to EditorCore, which supplies the scene, the project, the player, undo and
		/// refresh for every handler.
		/// </summary>
		private VideoEditor videoEditor = null;
        /// <summary>
        /// Used for the project folder when copying the SRT file, and for the audio sample rate
        /// when converting between seconds and samples.
        /// </summary>
        private TFBSceneCore pScene = null;
        /// <summary>
        /// Built once in the constructor and shared by every handler. It is the source of both
        /// segment lists and the only path used to insert new subtitles.
        /// </summary>
        private TSegmentsManager pSegmentsManager = null;
        /// <summary>
        /// Created lazily by the first style update, then replaced by whatever RefreshWithContext
        /// returns, so it carries over between style updates for the life of the window.
        /// </summary>
        private TVideoRefreshContextCore pVideoRefreshContextCore = null;

        public SubtitlesWindow(VideoEditor videoEditor)
        {
            // Each handler body runs inside an AutoLog scope built from the current method. The
            // using block disposes it on normal exit, on early return and on exception.
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;

				pScene = videoEditor.EditorCore.FBSceneCore;
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                // A failed integrity check only shows a message box, so the window still opens.
                CheckIntegrity();

                UpdateSegmentsLists();

                cbTextSize.Items.Add(TTextSizeCore._16);
                cbTextSize.Items.Add(TTextSizeCore._24);
                cbTextSize.Items.Add(TTextSizeCore._36);
                cbTextSize.Items.Add(TTextSizeCore._48);
                cbTextSize.Items.Add(TTextSizeCore._64);
                cbTextSize.Items.Add(TTextSizeCore._128);
                // Every style combo gets a default selection here, so the casts of SelectedItem in
                // GetSubtitleParameters have a value to cast.
                cbTextSize.SelectedItem = TTextSizeCore._128;

                cbTextLocation.Items.Add(TLocationCore._0_0);
                cbTextLocation.Items.Add(TLocationCore._1_0);
                cbTextLocation.Items.Add(TLocationCore._2_0);
                cbTextLocation.Items.Add(TLocationCore._0_1);
                cbTextLocation.Items.Add(TLocationCore._1_1);
                cbTextLocation.Items.Add(TLocationCore._2_1);
                cbTextLocation.Items.Add(TLocationCore._0_2);
                cbTextLocation.Items.Add(TLocationCore._1_2);
                cbTextLocation.Items.Add(TLocationCore._2_2);
                // All nine location values are listed, and the middle entry _1_1 is preselected.
                cbTextLocation.SelectedItem = TLocationCore._1_1;

                cbTextAlignment.Items.Add(TTextAlignmentCore.Left);
                cbTextAlignment.Items.Add(TTextAlignmentCore.Center);
                cbTextAlignment.Items.Add(TTextAlignmentCore.Right);
                cbTextAlignment.SelectedItem = TTextAlignmentCore.Center;

                // Font names come from the font families installed on the machine, as
                // System.Drawing reports them. The first name is preselected.
                foreach (var font in System.Drawing.FontFamily.Families)
                {
                    cbTextFont.Items.Add(font.Name);
                }

                cbTextFont.SelectedIndex = 0;
			}
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                this.Close();
			}
        }

        private void btnCreateSubtitles_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                // Subtitles are always timed against a video segment, so creation stops here if
                // none is selected.
                if (cbVideoSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("A video segment must be selected", "Error");
                    return;
                }

                CreateSubtitles((TSegment)cbVideoSegments.SelectedItem);
			}
        }

        /// <summary>
        /// Builds the parameters in a fixed order: timing, then the source-file check, then style
        /// parsing, and only then the file copy and insert. A missing file or bad style input
        /// therefore returns before anything is copied into the project.
        /// </summary>
        private void CreateSubtitles(TSegment pVideoSegment)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                TSubtitlesParametersCore pSubtitlesParametersCore = new TSubtitlesParametersCore();

                // The subtitles segment starts at the video segment's first scene audio sample and
                // runs for the same number of samples.
                pSubtitlesParametersCore.PositionSceneAudioSampleIndex = pVideoSegment.FromSceneAudioSample;
				pSubtitlesParametersCore.SceneAudioSamplesLength = pVideoSegment.LengthSceneAudioSamples;

				TFBProjectCore pFbProjectCore = pScene.FBProjectCore;
                string folderNameSegment = "Media";
                // The copy goes to ProjectFolder\Media. The same "Media" prefix is reused to build
                // the relative name that is stored in the project.
                string folderName = System.IO.Path.Combine(pFbProjectCore.ProjectFolder, folderNameSegment);
                
				if (File.Exists(tbSRTFile.Text) == false)
                {
                    System.Windows.MessageBox.Show("SRT file doesn't exist.", "Error");
                    return;
                }

                // The GUID becomes the new file name and the source extension is kept. For
                // example, D:\subs\movie.srt becomes <ProjectFolder>\Media\<guid>.srt on disk, and
                // Media\<guid>.srt is stored in FilenameRelative.
                string guid = Guid.NewGuid().ToString();
                string filename = System.IO.Path.Combine(folderName, guid + System.IO.Path.GetExtension(tbSRTFile.Text));
                var filenameRelative = System.IO.Path.Combine(folderNameSegment, guid + System.IO.Path.GetExtension(tbSRTFile.Text));
                try
                {
                    pSubtitlesParametersCore = GetSubtitleParameters(pSubtitlesParametersCore);
                }
                catch (Exception ex)
                {
                    // Parse failures from the text boxes are reported as invalid parameters. For
                    // example, "zz" in a color box gives FormatException, and "1FFFFFFFF"
                    // overflows UInt32. Any other exception type is rethrown unchanged.
                    if (!(ex is FormatException || ex is OverflowException || ex is ArgumentException))
                    {
                        throw;
                    }
                    System.Windows.MessageBox.Show("Invalid subtitle parameters.", "Error");
                    return;
                }

                // File.Copy is called without overwrite. The GUID name means the target is a fresh
                // file name.
                File.Copy(tbSRTFile.Text, filename);

                pSubtitlesParametersCore.FilenameRelative = filenameRelative;

                TSubtitlesSegment pSubtitlesSegmentOut = null;

                // The created segment comes back through the ref argument. It is used below only
                // on the success path.
                if (pSegmentsManager.InsertSubtitles(pSubtitlesParametersCore, ref pSubtitlesSegmentOut) == false)
                {
                    System.Windows.MessageBox.Show("pSegmentsManager.InsertSubtitles error", "Error");
                    return;
                }
                else
                {
                    System.Windows.MessageBox.Show("Subtitles object has been created.", "Info");
                }

                // Depth is assigned on the returned segment after a successful insert.
                pSubtitlesSegmentOut.Depth = 1000;

                // First the player is rebuilt so the new segment shows, then the combos are
                // refilled so it can be selected, and finally the manager's integrity is checked
                // again.
                RefreshEditor();

                UpdateSegmentsLists();

                CheckIntegrity();
            }
        }

        /// <summary>
        /// Reports an integrity failure in a message box only. It neither throws nor tells the
        /// caller, so callers carry on regardless.
        /// </summary>
        private void CheckIntegrity()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (pSegmentsManager.CheckIntegrity() == false)
                {
                    System.Windows.MessageBox.Show("pSegmentsManager.CheckIntegrity error", "Error");
                    return;
                }
            }
        }

        /// <summary>
        /// Refills both segment combos from the manager. The selection is reset to -1 before each
        /// Clear, and the first item is selected again if one exists.
        /// </summary>
        private void UpdateSegmentsLists()
        {
            cbVideoSegments.SelectedIndex = -1;
            cbVideoSegments.Items.Clear();

            foreach (var segment in pSegmentsManager.VideoSegmentsList)
            {
                cbVideoSegments.Items.Add(segment);
            }

            if (cbVideoSegments.Items.Count > 0)
            {
                cbVideoSegments.SelectedIndex = 0;
            }

            cbSubtitlesSegments.SelectedIndex = -1;
            cbSubtitlesSegments.Items.Clear();

            foreach (var segment in pSegmentsManager.SubtitlesSegmentsList)
            {
                cbSubtitlesSegments.Items.Add(segment);
                var startObjectSampleSecsDouble = segment.StartObjectSampleSecsDouble;
            }

            if (cbSubtitlesSegments.Items.Count > 0)
            {
                // Selecting the first subtitles segment raises
                // cbSubtitlesSegments_SelectionChanged, which resets the slider ranges and the
                // style controls from that segment.
                cbSubtitlesSegments.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Recreates the audio/video player before updating the editor view. The handlers that
        /// change segment structure call this; the per-subtitle edits use EditorCore.Refresh
        /// instead.
        /// </summary>
        private void RefreshEditor()
        {
			videoEditor.EditorCore.CreateAudioVideoPlayer();

            videoEditor.UpdateEditorForTest();
		}

        /// <summary>
        /// Overlays the form's style values onto the TextFormat of the given parameters object, or
        /// of a new one when null is passed, and returns that same object. Parse exceptions are not
        /// caught here, so they reach the caller.
        /// </summary>
        private TSubtitlesParametersCore GetSubtitleParameters(TSubtitlesParametersCore pSubtitlesParametersCoreIn)
        {
            // Create a new pSubtitlesParametersCore if null, otherwise use the passed in one
            TSubtitlesParametersCore pSubtitlesParametersCore = null;
            if (pSubtitlesParametersCoreIn != null)
            {
                pSubtitlesParametersCore = pSubtitlesParametersCoreIn;
            }
            else
            {
                pSubtitlesParametersCore = new TSubtitlesParametersCore();
            }

            var pSubtitlesTextFormatCore = pSubtitlesParametersCore.TextFormat;

            // Colors are parsed as hexadecimal, so "FF0000FF" gives 0xFF0000FF. A "0x" prefix is
            // also accepted by Convert.ToUInt32 with base 16.
            pSubtitlesTextFormatCore.BoxColorBGRA = Convert.ToUInt32(tbBoxColor.Text, 16);
            pSubtitlesTextFormatCore.TextColorBGRA = Convert.ToUInt32(tbTextColor.Text, 16);
            pSubtitlesTextFormatCore.TextSize = (TTextSizeCore)cbTextSize.SelectedItem;
            pSubtitlesTextFormatCore.Location = (TLocationCore)cbTextLocation.SelectedItem;
            pSubtitlesTextFormatCore.FontName = (string)cbTextFont.SelectedItem;
            pSubtitlesTextFormatCore.Padding = Convert.ToInt32(tbPadding.Text, 10);
            pSubtitlesTextFormatCore.BoxWidthPercents_1_100 = Convert.ToInt32(tbBoxWidth.Text, 10);
            pSubtitlesTextFormatCore.BoxHeightPercents_1_100 = Convert.ToInt32(tbBoxHeight.Text, 10);
            // The slider values are doubles, and the cast truncates them, so 23.7 becomes 23.
            pSubtitlesTextFormatCore.FontSizeInPixels = (int)slFontSizeInPixels.Value;
			pSubtitlesTextFormatCore.CornersRadius = (int)slCornersRadius.Value;
			pSubtitlesTextFormatCore.TextAlignment = (TTextAlignmentCore)cbTextAlignment.SelectedItem;
			pSubtitlesTextFormatCore.ProjectPaddingPercentsX_1_100 = int.Parse(tbProjectPaddingX.Text);
			pSubtitlesTextFormatCore.ProjectPaddingPercentsY_1_100 = int.Parse(tbProjectPaddingY.Text);
			// IsChecked is nullable, and an indeterminate (null) state counts as not bold.
			pSubtitlesTextFormatCore.Bold = (cbBold.IsChecked == true);

			return pSubtitlesParametersCore;
        }

        /// <summary>
        /// Restyles an existing segment. It reads the segment's current parameters, overwrites the
        /// style fields from the form, and writes the result back, so timing and file fields come
        /// from the segment itself. Bad text in the style boxes throws out of this handler.
        /// </summary>
        private void btnUpdateStyle_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

                TSubtitlesParametersCore pSubtitlesParametersCoreIn = pSubtitlesSegment.GetSubtitlesParameters();

                pSubtitlesSegment.UpdateSubtitlesParameters(GetSubtitleParameters(pSubtitlesParametersCoreIn));

                // The context is created and reset only once. Later clicks pass in the context
                // that the previous refresh returned.
                if (pVideoRefreshContextCore == null)
                {
                    pVideoRefreshContextCore = new TVideoRefreshContextCore();
                    pVideoRefreshContextCore.Reset();
                }

                pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
            }
        }

        /// <summary>
        /// Asks the editor core to record an undo step, and shows a message only if that fails.
        /// </summary>
        private void btnCreateUndoState_Click(object sender, RoutedEventArgs e)
        {
            if (videoEditor.EditorCore.CreateUndo() == false)
            {
                System.Windows.MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
        }

        private void btnSplit_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

                // The split point is in seconds and must lie strictly between the segment's start
                // and its end. Both bounds are rejected, so neither part can be empty.
                if (slSplitAt.Value <= pSubtitlesSegment.StartIncludingAtSecsDouble)
                {
                    System.Windows.MessageBox.Show("Split point is too small.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                if (slSplitAt.Value >= pSubtitlesSegment.EndExcludingAtSecsDouble)
                {
                    System.Windows.MessageBox.Show("Split point is too large.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSegment pSegmentNew = null;

                // Converts seconds to scene audio samples and truncates any fraction. For example,
                // 48000 Hz × 2.5 s gives 120000.
                long atSceneAudioSample = (long)((double)pScene.AudioSampleRate * slSplitAt.Value);
                if (pSubtitlesSegment.Split(atSceneAudioSample, ref pSegmentNew, false) == false)
                {
                    System.Windows.MessageBox.Show("Split error.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // The split returns a second segment through pSegmentNew, so the lists are rebuilt
                // to show it.
                RefreshEditor();

                UpdateSegmentsLists();
            }
        }

        /// <summary>
        /// Runs whenever a subtitles segment is selected, including through UpdateSegmentsLists. It
        /// returns early while the combo is cleared or has no selection.
        /// </summary>
        private void cbSubtitlesSegments_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cbSubtitlesSegments.SelectedIndex < 0)
            {
                return;
            }

            TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

            // The split slider is in seconds and limited to the segment's own time range. The
            // media position slider is in scene audio samples, from 0 to the movie object's real
            // length.
            slSplitAt.Minimum = pSubtitlesSegment.StartIncludingAtSecsDouble;
            slSplitAt.Maximum = pSubtitlesSegment.EndExcludingAtSecsDouble;

            slMediaPosition.Minimum = 0;
            slMediaPosition.Maximum = pSubtitlesSegment.CurrentMovieObject.RealLengthSceneAudioSamples;

            TSubtitlesParametersCore pSubtitlesParametersCoreIn = pSubtitlesSegment.GetSubtitlesParameters();

            // Only font size, corner radius, alignment, project padding and bold are loaded back.
            // Colors, box size, padding, text size, location and font keep whatever the form held,
            // and btnUpdateStyle_Click writes those values to the segment.
            slFontSizeInPixels.Value = pSubtitlesParametersCoreIn.TextFormat.FontSizeInPixels;
            slCornersRadius.Value = pSubtitlesParametersCoreIn.TextFormat.CornersRadius;
			cbTextAlignment.SelectedItem = pSubtitlesParametersCoreIn.TextFormat.TextAlignment;
			tbProjectPaddingX.Text = pSubtitlesParametersCoreIn.TextFormat.ProjectPaddingPercentsX_1_100.ToString();
			tbProjectPaddingY.Text = pSubtitlesParametersCoreIn.TextFormat.ProjectPaddingPercentsY_1_100.ToString();
            cbBold.IsChecked = pSubtitlesParametersCoreIn.TextFormat.Bold;
		}

        private void slSplitAt_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows the split point with two decimals. For example, 3.456 is shown as "3.46secs".
            lbPosition.Content = String.Format("{0:0.00}secs", slSplitAt.Value);
        }

        private void btnShiftMediaPosition_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

                // Passes a relative shift: the slider position minus the segment's current start
                // sample. For example, a slider at 96000 with a current start of 48000 shifts by
                // +48000. The refresh and the list rebuild run even when the shift fails.
                if (pSubtitlesSegment.ShiftMediaStartPosition((long)slMediaPosition.Value - pSubtitlesSegment.StartObjectSampleIndexInSceneAudioSamples, false) == false)
                {
                    System.Windows.MessageBox.Show("Split error.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                RefreshEditor();

                UpdateSegmentsLists();
            }
        }

        private void slMediaPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Converts the slider's sample count to seconds for display. For example, 96000
            // samples at 48000 Hz is shown as "2.00secs".
            lbMediaPosition.Content = String.Format("{0:0.00}secs", slMediaPosition.Value / pScene.AudioSampleRate);
        }

        private void btnSetMediaPosition_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

                // Unlike the shift handler, this passes the slider value as an absolute start
                // sample. The refresh and the list rebuild still run after a failure.
                if (pSubtitlesSegment.ChangeMediaStartPosition((long)slMediaPosition.Value) == false)
                {
                    System.Windows.MessageBox.Show("ChangeMediaStartPosition error.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                RefreshEditor();

                UpdateSegmentsLists();
            }
        }

        private void btnUpdateFiles_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

                // Calls UpdateFiles on the selected segment's movie object. No refresh or list
                // rebuild follows.
                pSubtitlesSegment.CurrentMovieObject.UpdateFiles();
            }
        }

        /// <summary>
        /// Reloads cbSubtitles from the selected segment's movie object and selects the first
        /// entry. That selection raises cbSubtitles_SelectionChanged, which fills the text and time
        /// boxes. The per-subtitle handlers call this after each edit, so the selection returns to
        /// the first subtitle.
        /// </summary>
        private void GetSubtitlesList()
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;

                TSubtitleCore[] subtitleList = pSubtitlesSegment.CurrentMovieObject.GetSubtitles(false);

                cbSubtitles.Items.Clear();
                foreach (var subtitle in subtitleList)
                {
                    cbSubtitles.Items.Add(subtitle);
                }

                if (cbSubtitles.Items.Count > 0)
                {
                    cbSubtitles.SelectedIndex = 0;
                }
            }
        }

        private void btnGetSubtitlesList_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                GetSubtitlesList();
            }
        }

        private void btnDeleteSubtitle_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                if (cbSubtitles.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitle.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;
                TSubtitleCore pSubtitle = (TSubtitleCore)cbSubtitles.SelectedItem;

                // The subtitle is identified by its UniqueId, not by its position in the combo.
                pSubtitlesSegment.DeleteSubtitle(pSubtitle.UniqueId);

                GetSubtitlesList();

                // Uses EditorCore.Refresh rather than RefreshEditor, so the player is not
                // recreated.
                videoEditor.EditorCore.Refresh();
            }
        }

        private void btnUpdateSubtitleText_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                if (cbSubtitles.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitle.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;
                TSubtitleCore pSubtitle = (TSubtitleCore)cbSubtitles.SelectedItem;

                // Writes the edit box text to the selected subtitle, found by its UniqueId.
                pSubtitlesSegment.UpdateSubtitleText(pSubtitle.UniqueId, tbText.Text);

                GetSubtitlesList();

                videoEditor.EditorCore.Refresh();
            }
        }

        private void btnUpdateSubtitleTime_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Also checks for a null SelectedItem, so the cast below always has an item.
                if (cbSubtitles.SelectedIndex < 0 || cbSubtitles.SelectedItem == null)
                {
                    System.Windows.MessageBox.Show("Choose a subtitle.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;
                TSubtitleCore pSubtitle = (TSubtitleCore)cbSubtitles.SelectedItem;

                // Start and end are taken as whole milliseconds. Empty or non-numeric text is
                // rejected before the segment is touched.
                long startMs, endMs;
                if (!long.TryParse(tbStartTimeMs.Text, out startMs) || !long.TryParse(tbEndTimeMs.Text, out endMs))
                {
                    System.Windows.MessageBox.Show("Start and end must be whole milliseconds.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                pSubtitlesSegment.UpdateSubtitleTime(pSubtitle.UniqueId, startMs, endMs);

                GetSubtitlesList();

                videoEditor.EditorCore.Refresh();
            }
        }

        /// <summary>
        /// Copies the selected subtitle's text and its millisecond times into the edit boxes. A
        /// null selection, as happens while the list is being cleared, leaves the boxes as they
        /// are.
        /// </summary>
        private void cbSubtitles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitles.SelectedItem == null)
                {
                    return;
                }

                TSubtitleCore pSubtitle = (TSubtitleCore)cbSubtitles.SelectedItem;

                tbText.Text = pSubtitle.Text;
                tbStartTimeMs.Text = pSubtitle.StartMs.ToString();
                tbEndTimeMs.Text = pSubtitle.EndMs.ToString();
            }
        }

        private void btnInsertSubtitle_Click(object sender, RoutedEventArgs e)
        {
            using (new AutoLog(MethodBase.GetCurrentMethod()))
            {
                if (cbSubtitlesSegments.SelectedIndex < 0)
                {
                    System.Windows.MessageBox.Show("Choose a subtitles segment.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                TSubtitlesSegment pSubtitlesSegment = (TSubtitlesSegment)cbSubtitlesSegments.SelectedItem;
                int iIndex = -1;

                // The new subtitle takes its start and end milliseconds and its text from the same
                // edit boxes that cbSubtitles_SelectionChanged fills. Parsing here uses
                // long.Parse, not the TryParse check used for updating times.
                pSubtitlesSegment.InsertSubtitle(long.Parse(tbStartTimeMs.Text), long.Parse(tbEndTimeMs.Text), tbText.Text, ref iIndex);

                GetSubtitlesList();

                videoEditor.EditorCore.Refresh();
            }
        }

        private void slFontSizeInPixels_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The label can still be null if this event fires while InitializeComponent is still
            // building the window.
            if (lbFontSizeInPixels == null)
            {
                return;
            }

            lbFontSizeInPixels.Content = String.Format("{0}", (int)slFontSizeInPixels.Value);
        }

        private void slCornersRadius_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same null guard as the font size label, for the same reason.
            if (lbCornersRadius == null)
            {
                return;
            }

            lbCornersRadius.Content = String.Format("{0}", (int)slCornersRadius.Value);
        }
	}
}

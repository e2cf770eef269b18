/*
 * Provides a dialog for adding and editing blur effect segments on the top scene of the project
 * open in the given video editor, and for turning a static blur into a smart blur. The segment
 * combo box is rebuilt from the segments manager after every change. Its selection drives the
 * form: changing the selection copies the segment's parameters into the controls, and the Insert,
 * Update, Convert and Shift handlers read the controls back into a parameter object. Each change
 * is followed by an editor refresh, an integrity check and a list rebuild. Smart blur takes two
 * routes: a direct conversion from a cropped frame, or a preprocessing step whose results are held
 * in text boxes and an image until a second conversion button uses them.
 */
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FBEditor
{
    //==============================================================================
    public partial class BlurEffectWindow : Window
    {
        /// <summary>
        /// The editor that owns the project; its core gives access to the scene, project, undo and
        /// player.
        /// </summary>
        private VideoEditor videoEditor;
        /// <summary>
        /// The current scene; its audio sample count and sample rate define the slider ranges and
        /// the seconds shown in the labels.
        /// </summary>
        private TFBSceneCore pScene;
        /// <summary>
        /// Segments manager built over the project's top scene; the list of effect segments and the
        /// insert and integrity calls go through it.
        /// </summary>
        private TSegmentsManager pSegmentsManager;
        /// <summary>
        /// Refresh context reused across conversions to smart blur; it is replaced when the scene
        /// reports it is no longer valid.
        /// </summary>
        private TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();

        //----------------------------------------------------------------------------
        public BlurEffectWindow(VideoEditor videoEditor)
        {
            // The AutoLog is disposed at the end of the block, so the logged scope covers the
            // whole constructor body.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                InitializeComponent();

                this.videoEditor = videoEditor;
                pScene = videoEditor.EditorCore.FBSceneCore;
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);

                // Strength choices run from 1 to 16 inclusive; the loop stops before 17.
                for (int iNum = 1; iNum < 17; iNum++)
                {
                    cbStrength.Items.Add(iNum);
                }

                cbAlgorythm.Items.Add(TBlurAlgorithmCore.Box);
                cbAlgorythm.Items.Add(TBlurAlgorithmCore.Gaussian);
                cbAlgorythm.Items.Add(TBlurAlgorithmCore.Pixelate);
                cbAlgorythm.Items.Add(TBlurAlgorithmCore.Mozaic);
                cbAlgorythm.SelectedIndex = 0;

                cbKernelSize.Items.Add(5);
                cbKernelSize.Items.Add(15);
                cbKernelSize.Items.Add(21);
                // Index 1 selects a kernel size of 15, which also gives the default sigma of 5 in
                // GetBlurParametersFromUI when the sigma box is empty.
                cbKernelSize.SelectedIndex = 1;

                tbMultipleTimes.Items.Add(1);
                tbMultipleTimes.Items.Add(2);
                tbMultipleTimes.Items.Add(3);
                tbMultipleTimes.Items.Add(4);
                tbMultipleTimes.Items.Add(5);
                tbMultipleTimes.Items.Add(6);
                tbMultipleTimes.Items.Add(7);
                tbMultipleTimes.Items.Add(8);
                // Index 1 selects 2 as the default number of times.
                tbMultipleTimes.SelectedIndex = 1;

                // The items are boxed ints, so assigning the int 1 matches the first item by
                // value.
                cbStrength.SelectedItem = 1;

                // Both sliders work in scene audio samples, not seconds; the labels convert them
                // to seconds for display.
                slStartPosition.Minimum = 0;
                slStartPosition.Maximum = pScene.AudioSamplesNumber;
                slStartPosition.Value = 0;

                slEndPosition.Minimum = 0;
                slEndPosition.Maximum = pScene.AudioSamplesNumber;
                // By default the range covers the whole scene, from sample 0 to the last sample
                // count.
                slEndPosition.Value = pScene.AudioSamplesNumber;

                // The smart blur buttons stay disabled until a blur segment is selected and its
                // state is known.
                btnConvertToSmartBlur.IsEnabled = false;
                btnDisableSmartBlur.IsEnabled = false;
                btnPreprocessSmartBlur.IsEnabled = false;
                btnConvertToSmartBlur2.IsEnabled = false;

                UpdateSegmentsLists();
            }
        }

        //----------------------------------------------------------------------------
        void UpdateSegmentsLists()
        {
            // Clears and refills the segment combo box with the blur segments only, and selects
            // the first one if there is any.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Get list of these segments
                cbEffectsSegments.SelectedIndex = -1;
                // Resetting the selection before clearing makes the selection go to -1 first, so
                // handlers see an empty selection rather than a stale item.
                cbEffectsSegments.Items.Clear();

                // Effect segments of other types are skipped, so the combo box only ever holds
                // blur segments.
                foreach (TSegment s in pSegmentsManager.EffectSegmentsList)
                {
                    if (s.GetVideoEffectType() == TVideoEffectTypeCore.Blur)
                    {
                        cbEffectsSegments.Items.Add(s);
                    }
                }

                if (cbEffectsSegments.Items.Count > 0)
                {
                    // This always selects the first blur segment, not the one last edited, so an
                    // insert or update can leave a different segment selected.
                    cbEffectsSegments.SelectedIndex = 0;
                }
            }
        }

        //----------------------------------------------------------------------------
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closes the window only; changes already applied to the segments are not undone.
            Close();
        }

        //----------------------------------------------------------------------------
        private void GetBlurParametersFromUI(TBlurEffectParametersCore pBlurEffectParametersCore)
        {
            // Copies every UI value into the given parameter object. Fields the UI does not cover
            // are left as they are, which lets Update keep values such as the smart blur image
            // path.
            pBlurEffectParametersCore.PositionSceneAudioSampleIndex = (long)slStartPosition.Value;
            // The length is the number of samples from start to end. For start 48000 and end
            // 144000 it is 96000. Insert and Update both reject end <= start before calling this.
            pBlurEffectParametersCore.SceneAudioSamplesLength = (long)(slEndPosition.Value - slStartPosition.Value);
            // SelectedItem is unboxed straight to int, so the strength, algorithm, kernel size and
            // times combo boxes need a selected item when this runs.
            pBlurEffectParametersCore.BoxStrength_1_16 = (int)cbStrength.SelectedItem;
            pBlurEffectParametersCore.BlurAlgorithm = (TBlurAlgorithmCore)cbAlgorythm.SelectedItem;
            pBlurEffectParametersCore.GaussianBlurKernelSize = (int)cbKernelSize.SelectedItem;
            pBlurEffectParametersCore.GaussianBlurTwoPasses = cbTwoPasses.IsChecked == true;
            pBlurEffectParametersCore.NumberOfTimes = (int)tbMultipleTimes.SelectedItem;
            // An empty sigma box falls back to a third of the kernel size, for example 15 / 3f =
            // 5.0 and 21 / 3f = 7.0.
            if (tbSigma.Text.Length == 0)
            {
                pBlurEffectParametersCore.GaussianBlurSigma = pBlurEffectParametersCore.GaussianBlurKernelSize / 3f;
            }
            else
            {
                // Parsing with the invariant culture expects a dot as the decimal separator, for
                // example "2.5"; the selection handler writes sigma out with the same culture so
                // it round-trips.
                pBlurEffectParametersCore.GaussianBlurSigma = (float)double.Parse(tbSigma.Text, CultureInfo.InvariantCulture);
            }

            // The pixelate width and height are parsed the same way and have no empty-text
            // fallback.
            pBlurEffectParametersCore.PixelatePixelWidth = (float)double.Parse(tbPixelatePixelWidth.Text, CultureInfo.InvariantCulture);
            pBlurEffectParametersCore.PixelatePixelHeight = (float)double.Parse(tbPixelatePixelHeight.Text, CultureInfo.InvariantCulture);
            pBlurEffectParametersCore.EllipseMask = cbEllipse.IsChecked == true;
        }

        //----------------------------------------------------------------------------
        private void btnInsertBlurEffect_Click(object sender, RoutedEventArgs e)
        {
            // Creates a new blur segment from the form values, then places it at the rectangle
            // given by the left, top, width and height boxes.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Equal start and end positions are rejected too, because a zero-length segment
                // would result.
                if (slStartPosition.Value >= slEndPosition.Value)
                {
                    MessageBox.Show("Invalid start/end positions", "Error");
                    return;
                }

                // Insert new blur filter
                TEffectSegment pEffectSegment = null;
                TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
                GetBlurParametersFromUI(pBlurEffectParametersCore);
                // The manager creates the segment and returns it through the ref argument.
                pSegmentsManager.InsertVideoEffect(pBlurEffectParametersCore, ref pEffectSegment);

                // Update coordinates and depth
                pEffectSegment.Depth = 1000;

                // The four corners are derived from left, top, width and height; for example 100,
                // 50, 200, 80 gives LeftTop (100,50), RightTop (300,50), RightBottom (300,130) and
                // LeftBottom (100,130).
                int iLeft = int.Parse(tbLeft.Text);
                int iTop = int.Parse(tbTop.Text);
                int iWidth = int.Parse(tbWidth.Text);
                int iHeight = int.Parse(tbHeight.Text);
                pEffectSegment.LeftTop = new Point(iLeft, iTop);
                pEffectSegment.RightTop = new Point(iLeft + iWidth, iTop);
                pEffectSegment.RightBottom = new Point(iLeft + iWidth, iTop + iHeight);
                pEffectSegment.LeftBottom = new Point(iLeft, iTop + iHeight);

                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                // Rebuilding the list selects the first blur segment, and the direct call to the
                // update handler then applies the current form values to that selection and sets
                // the smart blur button states.
                UpdateSegmentsLists();
                btnUpdateBlurEffect_Click(null, null);
            }
        }

        //----------------------------------------------------------------------------
        private void RefreshEditor()
        {
            // Refresh editor
            videoEditor.UpdateEditorForTest();
        }

        //----------------------------------------------------------------------------
        private void CheckIntegrity()
        {
            // Check integrity
            if (!pSegmentsManager.CheckIntegrity())
            {
                // The failure is only reported; the change that was made stays in place.
                MessageBox.Show("pSegmentsManager.CheckIntegrity error", "Error");
            }
        }

        //----------------------------------------------------------------------------
        private void slStartPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Samples are divided by the sample rate; for example 96000 at 48000 Hz shows "2.00
            // secs". The format uses the current culture.
            lbStartPosition.Content = string.Format("{0:0.00} secs", slStartPosition.Value / pScene.AudioSampleRate);
        }

        //----------------------------------------------------------------------------
        private void slEndPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            lbEndPosition.Content = string.Format("{0:0.00} secs", slEndPosition.Value / pScene.AudioSampleRate);
        }

        //----------------------------------------------------------------------------
        private void btnUpdateBlurEffect_Click(object sender, RoutedEventArgs e)
        {
            // Applies the form values to the selected blur segment and enables the buttons that
            // match whether it is a smart blur.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Get selected blur
                if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
                {
                    MessageBox.Show("Blur segment must be selected", "Error");
                    return;
                }

                TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

                if (slStartPosition.Value >= slEndPosition.Value)
                {
                    MessageBox.Show("Invalid start/end positions", "Error");
                    return;
                }

                TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
                // The segment's current parameters are loaded first, so the UI overwrites only the
                // fields it controls and keeps the rest, such as the smart blur image.
                pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

                GetBlurParametersFromUI(pBlurEffectParametersCore);
                // The updated parameters are pushed back to the segment before the corners are
                // changed; the corners are set directly on the segment.
                pEffectSegment.UpdateVideoEffectParameters(pBlurEffectParametersCore);

                // Update coordinates and depth
                int iLeft = int.Parse(tbLeft.Text);
                int iTop = int.Parse(tbTop.Text);
                int iWidth = int.Parse(tbWidth.Text);
                int iHeight = int.Parse(tbHeight.Text);
                pEffectSegment.LeftTop = new Point(iLeft, iTop);
                pEffectSegment.RightTop = new Point(iLeft + iWidth, iTop);
                pEffectSegment.RightBottom = new Point(iLeft + iWidth, iTop + iHeight);
                pEffectSegment.LeftBottom = new Point(iLeft, iTop + iHeight);

                // Check options
                if (pBlurEffectParametersCore.IsSmartBlur)
                {
                    btnDisableSmartBlur.IsEnabled = true;
                    btnPreprocessSmartBlur.IsEnabled = false;
                    btnConvertToSmartBlur.IsEnabled = false;
                    panStaticBlur.IsEnabled = true;
                }
                else
                {
                    btnDisableSmartBlur.IsEnabled = false;
                    btnPreprocessSmartBlur.IsEnabled = true;
                    btnConvertToSmartBlur.IsEnabled = true;
                    panStaticBlur.IsEnabled = false;
                }

                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                UpdateSegmentsLists();
            }
        }

        //----------------------------------------------------------------------------
        private void btnCreateUndoStep_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Asks the editor core to record an undo step for the current project state; a
                // false result is reported as an error.
                if (!videoEditor.EditorCore.CreateUndo())
                {
                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        //----------------------------------------------------------------------------
        private void cbEffectsSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loads the selected segment's geometry, time range and blur parameters into the form
            // and sets the smart blur button states.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Any earlier preprocessing result belongs to the previously selected segment, so
                // the second conversion is disabled until Preprocess runs again.
                btnConvertToSmartBlur2.IsEnabled = false;

                // Get selected blur
                if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
                {
                    return;
                }

                TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

                TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
                pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

                // Update UI
                tbLeft.Text = pEffectSegment.LeftTop.X.ToString();
                tbTop.Text = pEffectSegment.LeftTop.Y.ToString();
                tbWidth.Text = (pEffectSegment.RightBottom.X - pEffectSegment.LeftTop.X).ToString();
                tbHeight.Text = (pEffectSegment.RightBottom.Y - pEffectSegment.LeftTop.Y).ToString();

                // The end slider is set from start plus length, which is the same length
                // GetBlurParametersFromUI later computes back.
                slStartPosition.Value = pEffectSegment.FromSceneAudioSample;
                slEndPosition.Value = slStartPosition.Value + pEffectSegment.LengthSceneAudioSamples;
                // Selecting by value works only if the stored value is one of the listed items; a
                // value that is not listed leaves no match in the list.
                cbStrength.SelectedItem = pBlurEffectParametersCore.BoxStrength_1_16;
                cbAlgorythm.SelectedItem = pBlurEffectParametersCore.BlurAlgorithm;
                cbKernelSize.SelectedItem = pBlurEffectParametersCore.GaussianBlurKernelSize;
                cbTwoPasses.IsChecked = pBlurEffectParametersCore.GaussianBlurTwoPasses;
                tbSigma.Text = pBlurEffectParametersCore.GaussianBlurSigma.ToString(CultureInfo.InvariantCulture);
                // The times combo box is set through its Text rather than by selecting an item.
                tbMultipleTimes.Text = pBlurEffectParametersCore.NumberOfTimes.ToString();

                if (pBlurEffectParametersCore.IsSmartBlur)
                {
                    btnDisableSmartBlur.IsEnabled = true;
                    btnPreprocessSmartBlur.IsEnabled = false;
                    btnConvertToSmartBlur.IsEnabled = false;
                    panStaticBlur.IsEnabled = true;
                }
                else
                {
                    btnDisableSmartBlur.IsEnabled = false;
                    btnPreprocessSmartBlur.IsEnabled = true;
                    btnConvertToSmartBlur.IsEnabled = true;
                    panStaticBlur.IsEnabled = false;
                }

                // The pixelate sizes are written with the invariant number format so
                // GetBlurParametersFromUI can parse them back.
                tbPixelatePixelWidth.Text = pBlurEffectParametersCore.PixelatePixelWidth.ToString(CultureInfo.InvariantCulture.NumberFormat);
                tbPixelatePixelHeight.Text = pBlurEffectParametersCore.PixelatePixelHeight.ToString(CultureInfo.InvariantCulture.NumberFormat);
                cbEllipse.IsChecked = pBlurEffectParametersCore.EllipseMask;
            }
        }

        //----------------------------------------------------------------------------
        private void btnConvertToSmartBlur_Click(object sender, RoutedEventArgs e)
        {
            // Turns the selected static blur into a smart blur in one step: it renders the current
            // frame, crops the segment's region, saves it as a PNG and stores that file as the
            // smart blur image.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Get selected blur
                if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
                {
                    MessageBox.Show("Blur segment must be selected", "Error");
                    return;
                }

                TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

                // Get blur parameters
                TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
                pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

                // A segment that is already a smart blur is left unchanged.
                if (pBlurEffectParametersCore.IsSmartBlur)
                {
                    return;
                }

                // The cached context is dropped if the scene says it is no longer valid, so the
                // refresh below works from a context that matches the scene.
                if (pVideoRefreshContextCore != null
                 && !pScene.IsRefreshContextValid(pVideoRefreshContextCore))
                {
                    pVideoRefreshContextCore = null;
                }

                if (pVideoRefreshContextCore == null)
                {
                    pVideoRefreshContextCore = new TVideoRefreshContextCore();
                    // A new context is reset before its first use by the player.
                    pVideoRefreshContextCore.Reset();
                }

                // Refresh
                pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);

                // Crops the segment's region from the frame produced by the refresh just above, so
                // the refresh has to come first.
                BitmapSource pImageBlurRegion = pEffectSegment.GetSourceImageRegion(pVideoRefreshContextCore);

                // Save cropped image
                TFBProjectCore pFBProjectCore = videoEditor.EditorCore.FBProjectCore;
                // The image goes into the Media folder under the project folder, named with a new
                // GUID so that each conversion creates a separate file.
                string sRelativeFolder = "Media";
                string sAbsoluteFolder = Path.Combine(pFBProjectCore.ProjectFolder, sRelativeFolder);
                string sFilenameOnly = Guid.NewGuid().ToString() + ".png";
                string sFullPathName = Path.Combine(sAbsoluteFolder, sFilenameOnly);
                // FileMode.Create writes the file, replacing it if a file with that name already
                // exists.
                using (var fileStream = new FileStream(sFullPathName, FileMode.Create))
                {
                    BitmapEncoder bitmapEncoder = new PngBitmapEncoder();
                    bitmapEncoder.Frames.Add(BitmapFrame.Create(pImageBlurRegion));
                    bitmapEncoder.Save(fileStream);
                }

                // Only the path relative to the project folder is stored, for example Media
                // combined with the GUID file name, so the reference holds if the project folder
                // moves.
                string sRelativePathName = Path.Combine(sRelativeFolder, sFilenameOnly);

                // Update parameters
                pBlurEffectParametersCore.ImageFilenameForSmartBlur = sRelativePathName;
                pEffectSegment.UpdateVideoEffectParameters(pBlurEffectParametersCore);

                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                UpdateSegmentsLists();
                // Called directly with null arguments to reload the form and button states for the
                // now-selected segment after the list was rebuilt.
                cbEffectsSegments_SelectionChanged(null, null);
            }
        }

        //----------------------------------------------------------------------------
        private void btnDisableSmartBlur_Click(object sender, RoutedEventArgs e)
        {
            // Turns a smart blur back into a static blur by clearing its image path.
            using (AutoLog autoLog = new AutoLog(MethodInfo.GetCurrentMethod())) // Log function

            {
                // Get selected blur
                if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
                {
                    MessageBox.Show("Blur segment must be selected", "Error");
                    return;
                }

                TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

                // Get blur parameters
                TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
                pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

                // A segment that is not a smart blur is left unchanged.
                if (!pBlurEffectParametersCore.IsSmartBlur)
                {
                    return;
                }

                // Update parameters
                pBlurEffectParametersCore.ImageFilenameForSmartBlur = "";
                pEffectSegment.UpdateVideoEffectParameters(pBlurEffectParametersCore);

                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                UpdateSegmentsLists();
                // Reloads the form and button states from the rebuilt selection.
                cbEffectsSegments_SelectionChanged(null, null);
            }
        }

        //----------------------------------------------------------------------------
        private void btnPreprocessSmartBlur_Click(object sender, RoutedEventArgs e)
        {
            // Get selected blur
            if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Blur segment must be selected", "Error");
                return;
            }

            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

            // Get blur parameters
            TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
            pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

            if (pBlurEffectParametersCore.IsSmartBlur)
            {
                // Only static blurs are preprocessed.
                return;
            }

            // The tuple of step values 5 and 1 is passed as is to the preprocessing call; the
            // second conversion passes 2 and 1 instead.
            Tuple<long, long> pStepStartEnd = new Tuple<long, long>(5, 1);

            long lChangeTimeStart = -1;
            long lChangeTimeEnd = -1;

            Rect recStart = new Rect();
            Rect recEnd = new Rect();

            BitmapSource pBitmapSource = null;

            // On success the ref arguments hold the detected start and end times, the first and
            // last rectangles and an image to use for the blur.
            if (pEffectSegment.PreprocessSmartBlur(pStepStartEnd, ref lChangeTimeStart, ref lChangeTimeEnd, ref recStart, ref recEnd, ref pBitmapSource))
            {
                tbDetectableStartTime.Text = lChangeTimeStart.ToString();
                tbDetectableEndTime.Text = lChangeTimeEnd.ToString();

                // The rectangles are stored as semicolon-separated text, so they can be edited in
                // the form before the second conversion parses them.
                tbDetectableFirstRect.Text = RectToText(recStart);
                tbDetectableLastRect.Text = RectToText(recEnd);

                imgBlurImage.BeginInit();
                imgBlurImage.Source = pBitmapSource;
                imgBlurImage.EndInit();

                MessageBox.Show($"The smart blur object has been preprocessed.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                // The second conversion is enabled only after a successful preprocessing of the
                // current selection.
                btnConvertToSmartBlur2.IsEnabled = true;
            }
            else
            {
                MessageBox.Show($"Error preprocessing the smart blur object", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnConvertToSmartBlur2.IsEnabled = false;
            }
        }

        //----------------------------------------------------------------------------
        private void btnConvertToSmartBlur2_Click(object sender, RoutedEventArgs e)
        {
            // Get selected blur
            if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Blur segment must be selected", "Error");
                return;
            }

            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

            // Get blur parameters
            TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
            pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

            if (pBlurEffectParametersCore.IsSmartBlur)
            {
                // Only static blurs are converted.
                return;
            }

            // Save cropped image
            TFBProjectCore pFBProjectCore = videoEditor.EditorCore.FBProjectCore;
            string sRelativeFolder = "Media";
            string sAbsoluteFolder = Path.Combine(pFBProjectCore.ProjectFolder, sRelativeFolder);
            string sFilenameOnly = Guid.NewGuid().ToString() + ".png";
            string sFullPathName = Path.Combine(sAbsoluteFolder, sFilenameOnly);
            // The PNG is written and reported as saved before the smart blur is created, so it
            // stays in the Media folder even if that creation returns false.
            using (var fileStream = new FileStream(sFullPathName, FileMode.Create))
            {
                BitmapEncoder bitmapEncoder = new PngBitmapEncoder();
                // Uses the image shown by Preprocess, not a new frame capture as the direct
                // conversion does.
                bitmapEncoder.Frames.Add(BitmapFrame.Create((BitmapSource)imgBlurImage.Source));
                bitmapEncoder.Save(fileStream);
            }

            MessageBox.Show($"The smart blur area has been saved to '{sFullPathName}' and will be used by the smart blur object.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);

            string sRelativePathName = Path.Combine(sRelativeFolder, sFilenameOnly);

            // Update parameters
            long lChangeTimeStart = long.Parse(tbDetectableStartTime.Text);
            long lChangeTimeEnd = long.Parse(tbDetectableEndTime.Text);

            Rect recStart = TextToRect(tbDetectableFirstRect.Text);
            Rect recEnd = TextToRect(tbDetectableLastRect.Text);

            Tuple<long, long> pStepStartEnd = new Tuple<long, long>(2, 1);

            // On false nothing else happens; the form and list are refreshed only on success.
            if (pEffectSegment.CreateSmartBlurFromPreprocessedData(lChangeTimeStart, lChangeTimeEnd, recStart, recEnd, pStepStartEnd, sRelativePathName))
            {
                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                UpdateSegmentsLists();
                cbEffectsSegments_SelectionChanged(null, null);
            }
        }

        //----------------------------------------------------------------------------
        string RectToText(Rect r)
        {
            // Joins left, top, width and height with semicolons, for example "10;20;300;200",
            // using the current culture for each number.
            return $"{r.Left};{r.Top};{r.Width};{r.Height}";
        }

        //----------------------------------------------------------------------------
        Rect TextToRect(string sText)
        {
            // Expects at least four semicolon-separated numbers in the order written by
            // RectToText, and parses them with the current culture so they round-trip with it.
            string[] pSplit = sText.Split(';');

            double x = double.Parse(pSplit[0]);
            double y = double.Parse(pSplit[1]);
            double w = double.Parse(pSplit[2]);
            double h = double.Parse(pSplit[3]);

            return new Rect(x, y, w, h);
        }

        //----------------------------------------------------------------------------
        private void btnShiftLeftEdgeStaticBlur_Click(object sender, RoutedEventArgs e)
        {
            // Get selected blur
            if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Blur segment must be selected", "Error");
                return;
            }

            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

            TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
            pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

            // Edge shifts apply only to smart blurs; a static blur returns without a message.
            if (!pBlurEffectParametersCore.IsSmartBlur)
            {
                return;
            }

            // Calculate audio samples
            long iShiftAudioSamples = (long)(double.Parse(tbShiftStaticBlurSecs.Text) * pScene.AudioSampleRate);

            if (pEffectSegment.ShiftStaticBlurLeftEdge(iShiftAudioSamples))
            {
                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                UpdateSegmentsLists();
                cbEffectsSegments_SelectionChanged(null, null);
            }
            else
            {
                MessageBox.Show($"Error left edge shift", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //----------------------------------------------------------------------------
        private void btnShiftRightEdgeStaticBlur_Click(object sender, RoutedEventArgs e)
        {
            // Get selected blur
            if (cbEffectsSegments.Items.Count == 0 || cbEffectsSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Blur segment must be selected", "Error");
                return;
            }

            TEffectSegment pEffectSegment = (TEffectSegment)cbEffectsSegments.SelectedItem;

            TBlurEffectParametersCore pBlurEffectParametersCore = new TBlurEffectParametersCore();
            pEffectSegment.GetVideoEffectParameters(pBlurEffectParametersCore);

            if (!pBlurEffectParametersCore.IsSmartBlur)
            {
                return;
            }

            // Calculate audio samples
            long iShiftAudioSamples = (long)(double.Parse(tbShiftStaticBlurSecs.Text) * pScene.AudioSampleRate);

            // The segment decides whether the shift is allowed; the form and list are refreshed
            // only when it returns true.
            if (pEffectSegment.ShiftStaticBlurRightEdge(iShiftAudioSamples))
            {
                // Refresh editor
                RefreshEditor();

                // Check integrity
                CheckIntegrity();

                UpdateSegmentsLists();
                cbEffectsSegments_SelectionChanged(null, null);
            }
            else
            {
                MessageBox.Show($"Error right edge shift", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    //==============================================================================
}

/*
 * Test window for editing the segments of the project's top scene by hand and checking the segment
 * manager after each edit. A single combo box lists all of the manager's video, audio, image,
 * effect and mouse-pointer segments. Buttons then apply one operation to the selected segment or
 * to the manager, such as split, remove, crop, move, retime, change depth or speed, swap an image,
 * clone, copy and paste, or save and load state. Most edits end with the same three steps:
 * RefreshEditor rebuilds the player and editor, UpdateSegmentsLists reloads the combo box, and
 * CheckIntegrity reports any inconsistency. Times are counted in scene audio samples and shown in
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FBEditorControls;
using FBEditorWrappersAndHelpers;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for TestNewSegments.xaml
    /// </summary>
    public partial class TestNewSegments : Window
    {
        /// <summary>
        /// Editor that owns the core objects; RefreshEditor goes back to it after every edit so the
        /// changes become visible.
        /// </summary>
        private VideoEditor videoEditor;
        /// <summary>
        /// Manager built in the constructor over the top scene. Every list, insert, paste and
        /// integrity check in this window goes through this one instance.
        /// </summary>
        private TSegmentsManager pSegmentsManager;
        /// <summary>
        /// Scene core used only for audio sample count, sample rate and frame size; the sliders and
        /// labels read their ranges and conversions from it.
        /// </summary>
        private FBEditorCore.TFBSceneCore pScene;
        /// <summary>
        /// Shared generator for the random crop and position rectangles.
        /// </summary>
        private Random pRandom;        
        /// <summary>
        /// Manager state captured by btnSaveState_Click and read back by btnLoadState_Click; it
        /// stays null until a save has run.
        /// </summary>
        private Byte[] aState;
        /// <summary>
        /// Serialized segment kept between btnCopySegment_Click and btnPasteSegment_Click, so one
        /// copy can be pasted any number of times.
        /// </summary>
        private Byte[] pSegmentAsBytes;

        /// <summary>
        /// Integrity is checked before the list is filled, so a manager that is already
        /// inconsistent is reported before any edit. The start and end sliders cover the whole
        /// scene in samples (0 to AudioSamplesNumber), depth covers 0 to 1000, and the speed box
        /// gets five fixed ratio pairs: 1:1, 1:2, 1:4, 2:1 and 4:1.
        /// </summary>
        public TestNewSegments(VideoEditor videoEditor)
        {
            InitializeComponent();
            pRandom = new Random();
            this.videoEditor = videoEditor;
            pScene = videoEditor.EditorCore.FBSceneCore;
            pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);
            CheckIntegrity();
            UpdateSegmentsLists();
            this.Closing += TestNewSegments_Closing;
            slNewStartPosition.Minimum = 0;
            slNewStartPosition.Maximum = pScene.AudioSamplesNumber;
            slNewEndPosition.Minimum = 0;
            slNewEndPosition.Maximum = pScene.AudioSamplesNumber;
            slDepth.Minimum = 0;
            slDepth.Maximum = 1000;
            slDepth.Value = 0;
            cbSpeedRatio.Items.Add(new Tuple<long, long>(1, 1));
            cbSpeedRatio.Items.Add(new Tuple<long, long>(1, 2));
            cbSpeedRatio.Items.Add(new Tuple<long, long>(1, 4));
            cbSpeedRatio.Items.Add(new Tuple<long, long>(2, 1));
            cbSpeedRatio.Items.Add(new Tuple<long, long>(4, 1));
        }

        /// <summary>
        /// Clears the selection before clearing the items, so SelectionChanged sees index -1 and
        /// returns early instead of casting a removed item while the window closes.
        /// </summary>
        private void TestNewSegments_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            cbSegments.SelectedIndex = -1;
            cbSegments.Items.Clear();            
        }

        /// <summary>
        /// The player is recreated first and the editor is updated second. Every handler that
        /// changes a segment calls this before reloading the list.
        /// </summary>
        private void RefreshEditor()
        {
            videoEditor.EditorCore.CreateAudioVideoPlayer();
            videoEditor.UpdateEditorForTest();
        }

        /// <summary>
        /// Setting SelectedIndex to -1 before Clear makes cbSegments_SelectionChanged return early
        /// rather than read a stale item. The categories are appended in a fixed order, video,
        /// audio, image, effect, then mouse pointer, so the combo box index does not map to a
        /// position in any single manager list.
        /// </summary>
        private void UpdateSegmentsLists()
        {
            cbSegments.SelectedIndex = -1;
            cbSegments.Items.Clear();
            foreach (TSegment pSegment in pSegmentsManager.VideoSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }
            foreach (TSegment pSegment in pSegmentsManager.AudioSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }
            foreach (TSegment pSegment in pSegmentsManager.ImageSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }
            foreach (TSegment pSegment in pSegmentsManager.EffectSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }
            foreach (TSegment pSegment in pSegmentsManager.FBMousePointerSegmentsList)
            {
                cbSegments.Items.Add(pSegment);
            }
        }

        /// <summary>
        /// Loads every control from one segment. The point slider spans the segment's own samples,
        /// from FromSceneAudioSample to From + Length - 1; for From 1000 and Length 500 that is
        /// 1000..1499, and the end slider is set to 1499. Crop and destination sizes come from
        /// corner differences, not stored sizes, so a horizontally flipped crop shows a negative
        /// width. The text-box null checks guard fields that may not be assigned yet.
        /// </summary>
        private void UpdateSegmentInfo(TSegment pSegment)
        {
            slPointInSegment.Minimum = pSegment.FromSceneAudioSample;
            slPointInSegment.Maximum = pSegment.FromSceneAudioSample + pSegment.LengthSceneAudioSamples - 1;
            slPointInSegment.Value = slPointInSegment.Minimum;
            slNewStartPosition.Value = pSegment.FromSceneAudioSample;
            slNewEndPosition.Value = pSegment.FromSceneAudioSample + pSegment.LengthSceneAudioSamples - 1;
            slDepth.Value = pSegment.Depth;
            if (tbCropLeft != null)
            { 
                tbCropLeft.Text = pSegment.LeftTopCrop.X.ToString();
            }
            if (tbCropTop != null)
            {
                tbCropTop.Text = pSegment.LeftTopCrop.Y.ToString();
            }
            if (tbCropWidth != null)
            { 
                tbCropWidth.Text = (pSegment.RightTopCrop.X - pSegment.LeftTopCrop.X).ToString();
            }
            if (tbCropHeight != null)
            { 
                tbCropHeight.Text = (pSegment.LeftBottomCrop.Y - pSegment.LeftTopCrop.Y).ToString();
            }
            if (tbDstLeft != null)
            {
                tbDstLeft.Text = pSegment.LeftTop.X.ToString();
            }
            if (tbDstTop != null)
            { 
                tbDstTop.Text = pSegment.LeftTop.Y.ToString();
            }
            if (tbDstWidth != null)
            {
                tbDstWidth.Text = (pSegment.RightTop.X - pSegment.LeftTop.X).ToString();
            }
            if (tbDstHeight != null)
            {
                tbDstHeight.Text = (pSegment.LeftBottom.Y - pSegment.LeftTop.Y).ToString();
            }
            // Tuples are matched by their values, not by reference, because the segment's ratio is
            // a different instance from the combo box items. When no pair matches, the previous
            // selection is kept.
            foreach (object pObject in cbSpeedRatio.Items)
            {
                Tuple<long, long> pTuple = (Tuple<long, long>)pObject;
                if (pSegment.SpeedRatio.Item1 == pTuple.Item1 && pSegment.SpeedRatio.Item2 == pTuple.Item2)
                {
                    cbSpeedRatio.SelectedItem = pObject;
                    break;
                }
            }
        }

        private void cbSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 comes from the clear-and-refill in UpdateSegmentsLists and from the
            // Closing handler; both are ignored here.
            if (cbSegments.SelectedIndex < 0)
            {
                return;
            }
            UpdateSegmentInfo((TSegment)cbSegments.SelectedItem);
        }

        /// <summary>
        /// Shows the slider position in seconds, samples divided by the sample rate; for example,
        /// 96000 samples at 48000 Hz reads "2.00 sec(s)". The label can still be unassigned if the
        /// event fires while InitializeComponent is building the window.
        /// </summary>
        private void slPointInSegment_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbPointInSegment != null)
                lbPointInSegment.Content = string.Format("{0:0.00} sec(s)", slPointInSegment.Value / (double)pScene.AudioSampleRate);
        }

        private void btnSplit_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            long iPointInScene = (long)slPointInSegment.Value;
            // A split point on the first or last sample would leave one side empty, so only
            // strictly interior points are accepted. For From 1000 and Length 500, the points 1000
            // and 1499 are rejected and 1001..1498 are accepted.
            if (iPointInScene == pSegment.FromSceneAudioSample || iPointInScene == (pSegment.FromSceneAudioSample + pSegment.LengthSceneAudioSamples - 1))
            {
                MessageBox.Show(string.Format("A left point must be inside a segment"), "Error");
                return;
            }
            TSegment pNewSegment = null;
            // Split returns the second piece through pNewSegment; that piece is not used here and
            // shows up again only through the rebuilt list.
            if (pSegment.Split(iPointInScene, ref pNewSegment, false))
            {
                MessageBox.Show("Split ok", "Info");
            }
            else
            {
                MessageBox.Show("Split error", "Error");
                return;
            }
            RefreshEditor();
            UpdateSegmentsLists();
            // Reselecting the original segment fires SelectionChanged, which reloads the sliders
            // from the segment's values after the split.
            cbSegments.SelectedItem = pSegment;
            CheckIntegrity();
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // The editor refresh, list reload and integrity check run after a failed removal too,
            // so the check also covers the failure path.
            if (pSegment.Remove())
            {
                MessageBox.Show("A segment has been removed", "Info");
            }
            else
            {
                MessageBox.Show("A segment has NOT been removed", "Error");
            }
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        /// <summary>
        /// Only reports a problem; callers carry on whatever the result.
        /// </summary>
        private void CheckIntegrity()
        {
            if (pSegmentsManager.CheckIntegrity() == false)
            {
                MessageBox.Show("pSegmentsManager.CheckIntegrity error", "Error");
            }
        }

        private void btnChangeCrop_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Crop coordinates are in the movie object's source pixels, not scene pixels.
            int iSourceWidth = pSegment.CurrentMovieObject.SourceWidth;
            int iSourceHeight = pSegment.CurrentMovieObject.SourceHeight;
            // Each edge is drawn from an outer third, so the crop always keeps the middle third.
            // With a width of 1920, left is in 0..639 and right is 1280 + 0..639, that is
            // 1280..1919. With a width of 1000, integer division gives 333, and right falls in
            // 666..998.
            int iLeft = pRandom.Next(iSourceWidth / 3);
            int iTop = pRandom.Next(iSourceHeight / 3);
            int iRight = iSourceWidth / 3 * 2 + pRandom.Next(iSourceWidth / 3);
            int iBottom = iSourceHeight / 3 * 2 + pRandom.Next(iSourceHeight / 3);
            // All four corners are written as an axis-aligned rectangle. The list is not reloaded,
            // because crop does not change the segment's timing.
            pSegment.LeftTopCrop = new System.Windows.Point(iLeft, iTop);
            pSegment.RightTopCrop = new System.Windows.Point(iRight, iTop);
            pSegment.RightBottomCrop = new System.Windows.Point(iRight, iBottom);
            pSegment.LeftBottomCrop = new System.Windows.Point(iLeft, iBottom);

            RefreshEditor();
            CheckIntegrity();
        }

        private void btnChangePos_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Same outer-third scheme as the crop, but measured in scene frame size, because
            // LeftTop and the other destination corners place the segment in the output frame.
            int iWidth = pScene.Width;
            int iHeight = pScene.Height;
            int iLeft = pRandom.Next(iWidth / 3);
            int iTop = pRandom.Next(iHeight / 3);
            int iRight = iWidth / 3 * 2 + pRandom.Next(iWidth / 3);
            int iBottom = iHeight / 3 * 2 + pRandom.Next(iHeight / 3);
            pSegment.LeftTop = new System.Windows.Point(iLeft, iTop);
            pSegment.RightTop = new System.Windows.Point(iRight, iTop);
            pSegment.RightBottom = new System.Windows.Point(iRight, iBottom);
            pSegment.LeftBottom = new System.Windows.Point(iLeft, iBottom);

            RefreshEditor();
            CheckIntegrity();
        }

        private void btnEnableDisable_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Toggles the flag; pressing twice returns the segment to its first state.
            pSegment.Enabled = !pSegment.Enabled;
            RefreshEditor();
            CheckIntegrity();
        }

        /// <summary>
        /// Same sample-to-seconds display as the point slider, for the start position used by
        /// retiming and image insertion.
        /// </summary>
        private void slNewStartPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbNewStartPosition != null)
                lbNewStartPosition.Content = string.Format("{0:0.00} sec(s)", slNewStartPosition.Value / (double)pScene.AudioSampleRate);
        }

        /// <summary>
        /// Same conversion for the end position.
        /// </summary>
        private void slNewEndPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbNewEndPosition != null)
                lbNewEndPosition.Content = string.Format("{0:0.00} sec(s)", slNewEndPosition.Value / (double)pScene.AudioSampleRate);
        }

        /// <summary>
        /// Depth is shown as a whole number because the slider's value is a double.
        /// </summary>
        private void slDepth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbDepth != null)
                lbDepth.Content = string.Format("{0}", (long)slDepth.Value);
        }

        private void btnSetStartAndLength_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Equal start and end are allowed and give a length of 0.
            if ((long)slNewStartPosition.Value > (long)slNewEndPosition.Value)
            {
                MessageBox.Show("New start must be < than new end");
                return;
            }
            // The length passed is end minus start. For a segment loaded with From 1000 and Length
            // 500, the sliders read 1000 and 1499, so pressing without moving them passes length
            // 499.
            pSegment.SetStartAndLength((long)slNewStartPosition.Value, (long)slNewEndPosition.Value - (long)slNewStartPosition.Value);
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnSetDepth_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // The slider value is truncated to an int before the comparison.
            int iNewDepth = (int)slDepth.Value;
            // Setting an unchanged depth is refused, so every depth edit that gets through is a
            // real change.
            if (iNewDepth == pSegment.Depth)
            {
                MessageBox.Show(string.Format("iNewDepth {0} and pSegment.Depth {1} must be different", iNewDepth, pSegment.Depth));
                return;
            }
            pSegment.Depth = iNewDepth;
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnSaveState_Click(object sender, RoutedEventArgs e)
        {
            // A null or empty result counts as failure; on success the byte count is shown.
            aState = pSegmentsManager.GetState();
            if (aState == null || aState.Length == 0)
            {
                MessageBox.Show("State has NOT been got");
                return;
            }
            MessageBox.Show(string.Format("State has been got and size is {0}", aState.Length));
        }

        private void btnLoadState_Click(object sender, RoutedEventArgs e)
        {
            // The state is loaded into a new manager built with the flag false, not into
            // pSegmentsManager. Only success and integrity are reported, and the window keeps
            // working on the original manager.
            TSegmentsManager pNewSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, false);
            if (pNewSegmentsManager.SetState(aState))
            {
                MessageBox.Show("State has been set succefully");
            }
            else
            {
                MessageBox.Show("State has NOT been set");
            }
            if (pNewSegmentsManager.CheckIntegrity() == false)
            {
                MessageBox.Show("pNewSegmentsManager.CheckIntegrity error", "Error");
            }
        }

        /// <summary>
        /// Builds both paths as URIs, makes the second relative to the first, unescapes it and
        /// converts forward slashes to the platform separator. A result with no separator gets a
        /// ".\" prefix on Windows, so a bare "x.png" becomes ".\x.png".
        /// </summary>
        public string GetRelativePath(string relativeTo, string path)
        {
            Uri r = new Uri(relativeTo);
            String relativePath = Uri.UnescapeDataString(r.MakeRelativeUri(new Uri(path)).ToString()).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (relativePath.Contains(Path.DirectorySeparatorChar.ToString()) == false)
            {
                relativePath = string.Format(".{0}{1}", Path.DirectorySeparatorChar, relativePath);
            }
            return relativePath;
        }

        /// <summary>
        /// Returns "" when the dialog is cancelled; both callers test Length == 0 and return
        /// quietly. Otherwise the chosen file is copied into the project's Media subfolder under a
        /// new GUID name that keeps the original extension, and the path is returned relative to
        /// the project folder.
        /// </summary>
        private string GetImageFilenameAndCopyToMediaFolder()
        {
            Microsoft.Win32.OpenFileDialog pDialog = new Microsoft.Win32.OpenFileDialog();
            pDialog.DefaultExt = ".png";
            pDialog.Filter = "JPEG Files (*.jpeg;*.png;*.jpg;*.gif;*.bmp)|*.jpeg;*.png;*.jpg;*.gif;*.bmp";
            if (pDialog.ShowDialog() != true)
            {
                return "";
            }
            string sProjectFolder = videoEditor.EditorCore.FBProjectCore.ProjectFolder;
            string sDestFile = Path.Combine(Path.Combine(sProjectFolder, "Media"), Guid.NewGuid().ToString()) + new FileInfo(pDialog.FileName).Extension;
            // File.Copy without overwrite throws if the target exists, so any existing file with
            // that name is deleted first. The Media subfolder must already exist.
            if (File.Exists(sDestFile))
            {
                File.Delete(sDestFile);
            }
            File.Copy(pDialog.FileName, sDestFile);
            return GetRelativePath(sProjectFolder, sDestFile);
        }

        private void btnInsertImage_Click(object sender, RoutedEventArgs e)
        {
            string sFilename = GetImageFilenameAndCopyToMediaFolder();
            if (sFilename.Length == 0)
            {
                return;
            }
            // The new image segment spans the start and end slider positions directly. Unlike
            // btnSetStartAndLength_Click, nothing checks here that start comes before end.
            long iNewSegmentStartInSceneAudioSamples = (long)slNewStartPosition.Value;
            long iNewSegmentEndInSceneAudioSamples = (long)slNewEndPosition.Value;
            TImageSegment pNewSegment = null;
            // The manager returns the created segment through the ref parameter; its Id is shown
            // only when the call succeeds.
            if (pSegmentsManager.InsertImageFile(iNewSegmentStartInSceneAudioSamples, iNewSegmentEndInSceneAudioSamples, sFilename, ref pNewSegment) == false)
            {
                MessageBox.Show("pSegmentsManager.InsertImageFile error", "Error");
                return;
            }
            MessageBox.Show(string.Format("Image has been inserted, segment id {0}", pNewSegment.Id), "Info");
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnCloneSegment_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            TSegment pNewSegment = null;
            // Clone returns the copy through the ref parameter; the message shows both the movie
            // object id and the segment id of the copy.
            if (pSegment.Clone(ref pNewSegment) == false)
            {
                MessageBox.Show("pSegment.Clone error");
                return;
            }
            MessageBox.Show(string.Format("New mo id {0} new segment id {1}", pNewSegment.CurrentMovieObjectId, pNewSegment.Id), "Info");
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnCopySegment_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Fills the window-level buffer, so a later paste works even after the selection
            // changes.
            if (pSegment.CopyAsBytes(ref pSegmentAsBytes) == false)
            {
                MessageBox.Show("pSegment.CopyAsBytes error");
                return;
            }
            MessageBox.Show(string.Format("Success, data size is {0} bytes", pSegmentAsBytes.Length), "Info");
        }

        private void btnPasteSegment_Click(object sender, RoutedEventArgs e)
        {
            // Paste needs a prior successful copy; it does not depend on any current selection.
            if (pSegmentAsBytes == null)
            {
                MessageBox.Show("pSegmentAsBytes is null", "Error");
                return;
            }
            TSegment pNewSegment = null;
            // The manager decides where the pasted segment goes; this handler only refreshes and
            // reloads afterwards.
            if (pSegmentsManager.InsertSegmentFromBytes(pSegmentAsBytes, ref pNewSegment) == false)
            {
                MessageBox.Show("pSegmentsManager.InsertSegmentFromBytess error");
                return;
            }
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnReplaceImage_Click(object sender, RoutedEventArgs e)
        {
            if (cbSegments.Items.Count == 0)
            {
                MessageBox.Show("No segments", "Error");
                return;
            }
            if (cbSegments.SelectedIndex < 0)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Only image segments can take a new file. The type is checked before the file dialog
            // opens, so no file is copied for a wrong segment.
            if (pSegment.SegmentType != TSegment.TSegmentType.Image)
            {
                MessageBox.Show("A segment must be an image segment", "Error");
                return;
            }
            string sFilename = GetImageFilenameAndCopyToMediaFolder();
            if (sFilename.Length == 0)
            {
                return;
            }
            if (pSegment.ReplaceImageFile(sFilename) == false)
            {
                MessageBox.Show("Unable to replace the image", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                MessageBox.Show("The image has been replaced", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnTestVisibility_Click(object sender, RoutedEventArgs e)
        {
            // A null SelectedItem covers both an empty list and no selection, so the two-step
            // checks of the other handlers are not needed here.
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            if (pSegment == null)
            {
                MessageBox.Show("A segment must be selected", "Error");
                return;
            }
            // Always tests time 0 in the objects' own timebase, not the slider position.
            if (pSegment.IsVisibleAtTimeUsingObjectsTimebase(0))
            {
                MessageBox.Show("Visible", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                MessageBox.Show("Invisible", "Info", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void btnTestFlip_Click(object sender, RoutedEventArgs e)
        {
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            if (pSegment == null)
            {
                MessageBox.Show("A video/image segment must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Swaps the left and right crop corners on each edge, which mirrors the crop
            // horizontally. A crop from X 10 to 110 becomes LeftTopCrop.X 110 and RightTopCrop.X
            // 10, so UpdateSegmentInfo then shows a width of -100. Pressing twice restores the
            // original corners.
            var LeftTopCrop = pSegment.LeftTopCrop;
            var RightTopCrop = pSegment.RightTopCrop;
            var RightBottomCrop = pSegment.RightBottomCrop;
            var LeftBottomCrop = pSegment.LeftBottomCrop;
            pSegment.LeftTopCrop = RightTopCrop;
            pSegment.RightTopCrop = LeftTopCrop;
            pSegment.RightBottomCrop = LeftBottomCrop;
            pSegment.LeftBottomCrop = RightBottomCrop;
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnCreateUndo_Click(object sender, RoutedEventArgs e)
        {
            // The AutoLog scope is disposed when the block exits, on the early return after a
            // failed undo as well.
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                if (videoEditor.EditorCore.CreateUndo() == false)
                {
                    MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }
        }

        private void btnApplyCrop_Click(object sender, RoutedEventArgs e)
        {
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Crop applies only to video and image segments. Each crop text box must hold an
            // integer for int.Parse to succeed.
            if (pSegment == null || (pSegment.SegmentType != TSegment.TSegmentType.Video && pSegment.SegmentType != TSegment.TSegmentType.Image))
            {
                MessageBox.Show("A video/image segment must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Rebuilds an axis-aligned rectangle from left, top, width and height. Left 10, top
            // 20, width 100 and height 50 give the corners (10,20), (110,20), (110,70) and
            // (10,70).
            pSegment.LeftTopCrop = new System.Windows.Point(int.Parse(tbCropLeft.Text), int.Parse(tbCropTop.Text));
            pSegment.RightTopCrop = new System.Windows.Point(int.Parse(tbCropLeft.Text) + int.Parse(tbCropWidth.Text), int.Parse(tbCropTop.Text));
            pSegment.RightBottomCrop = new System.Windows.Point(int.Parse(tbCropLeft.Text) + int.Parse(tbCropWidth.Text), int.Parse(tbCropTop.Text) + int.Parse(tbCropHeight.Text));
            pSegment.LeftBottomCrop = new System.Windows.Point(int.Parse(tbCropLeft.Text), int.Parse(tbCropTop.Text) + int.Parse(tbCropHeight.Text));
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnApplyDst_Click(object sender, RoutedEventArgs e)
        {
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Destination placement applies only to video and image segments, and the four
            // destination text boxes must hold integers.
            if (pSegment == null || (pSegment.SegmentType != TSegment.TSegmentType.Video && pSegment.SegmentType != TSegment.TSegmentType.Image))
            {
                MessageBox.Show("A video/image segment must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Same rectangle construction as btnApplyCrop_Click, applied to the destination
            // corners in scene coordinates.
            pSegment.LeftTop = new System.Windows.Point(int.Parse(tbDstLeft.Text), int.Parse(tbDstTop.Text));
            pSegment.RightTop = new System.Windows.Point(int.Parse(tbDstLeft.Text) + int.Parse(tbDstWidth.Text), int.Parse(tbDstTop.Text));
            pSegment.RightBottom = new System.Windows.Point(int.Parse(tbDstLeft.Text) + int.Parse(tbDstWidth.Text), int.Parse(tbDstTop.Text) + int.Parse(tbDstHeight.Text));
            pSegment.LeftBottom = new System.Windows.Point(int.Parse(tbDstLeft.Text), int.Parse(tbDstTop.Text) + int.Parse(tbDstHeight.Text));
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnApplySpeedRatio_Click(object sender, RoutedEventArgs e)
        {
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            // Speed applies only to video and audio segments.
            if (pSegment == null || (pSegment.SegmentType != TSegment.TSegmentType.Video && pSegment.SegmentType != TSegment.TSegmentType.Audio))
            {
                MessageBox.Show("A video/audio segment must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (cbSpeedRatio.SelectedItem == null || cbSpeedRatio.SelectedIndex < 0)
            {
                MessageBox.Show("A speed ratio must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Assigns the chosen combo box tuple to the SpeedRatio property.
            // btnApplySpeedRatioAndChangeSegmentProperties_Click does the same check but goes
            // through SetSpeedRatioAndUpdateSegmentProperties instead.
            pSegment.SpeedRatio = (Tuple<long, long>)cbSpeedRatio.SelectedItem;
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnApplySpeedRatioAndChangeSegmentProperties_Click(object sender, RoutedEventArgs e)
        {
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            if (pSegment == null || (pSegment.SegmentType != TSegment.TSegmentType.Video && pSegment.SegmentType != TSegment.TSegmentType.Audio))
            {
                MessageBox.Show("A video/audio segment must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (cbSpeedRatio.SelectedItem == null || cbSpeedRatio.SelectedIndex < 0)
            {
                MessageBox.Show("A speed ratio must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Same checks as btnApplySpeedRatio_Click; only the call on the segment differs.
            pSegment.SetSpeedRatioAndUpdateSegmentProperties((Tuple<long, long>)cbSpeedRatio.SelectedItem);
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }

        private void btnSetMonitorImage_Click(object sender, RoutedEventArgs e)
        {
            TSegment pSegment = (TSegment)cbSegments.SelectedItem;
            if (pSegment == null || pSegment.SegmentType != TSegment.TSegmentType.Image)
            {
                MessageBox.Show("An image segment must be selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // The type change is made on the segment's movie object, not on the segment itself,
            // and it is followed by the usual refresh, reload and check.
            pSegment.CurrentMovieObject.SetVideoObjectType(FBEditorCore.TFBVideoObjectTypeCore.MonitorImage);
            RefreshEditor();
            UpdateSegmentsLists();
            CheckIntegrity();
        }
    }
}

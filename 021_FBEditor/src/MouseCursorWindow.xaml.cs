/*
 * Provides a WPF tool window for working on the mouse-pointer overlay of the project's top scene.
 * It can edit highlight and click settings, generate ring-shaped click images, insert and edit
 * pointer-driven zoom effects, import a pointer track from a screen recording, capture and reapply
 * static pointer data, and replace a pointer segment with a smoothed one. A TSegmentsManager over
 * the top scene supplies the three combo boxes, and selecting an item loads that segment's values
 * into the text boxes and sliders. Parameter edits redraw through RefreshWithContext, passing the
 * shared pVideoRefreshContextCore and storing the context it returns. Structural edits (new or
 * removed segments) rebuild the player through RefreshEditor instead.
 */
using FBEditorControls;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace FBEditor
{

    /// <summary>
    /// Interaction logic for MouseCursorWindow.xaml
    /// </summary>
    public partial class MouseCursorWindow : Window
    {
        VideoEditor videoEditor;
        TFBSceneCore pScene;
        TSegmentsManager pSegmentsManager;
        /// <summary>
        /// Created up front so the Reset and RefreshWithContext calls always have a context to
        /// pass; each refresh replaces it with the returned context.
        /// </summary>
        TVideoRefreshContextCore pVideoRefreshContextCore = new TVideoRefreshContextCore();
        /// <summary>
        /// Six Image elements from the XAML, filled in order of growing ring size by
        /// btnGenerateClickImages_Click and saved in that same order by UpdateParameters.
        /// </summary>
        private Image[] ClickImages;
        /// <summary>
        /// Pixel side of every generated click bitmap and the upper bound for ring diameters;
        /// iClickDiametrMin is the first ring's diameter.
        /// </summary>
        private int iClickDiametrMax = 64;
        private int iClickDiametrMin = 4;
        /// <summary>
        /// Holds the bytes captured by btnGetStaticMousePointerData_Click until
        /// btnSetStaticMousePointerData_Click applies them; it is null until a capture succeeds.
        /// </summary>
        private byte[] aStaticMousePointerData = null;

        public MouseCursorWindow(VideoEditor videoEditor)
        {
            using (new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;
                this.pScene = videoEditor.EditorCore.FBSceneCore;
                // The manager works on the project's TopScene, while pScene (the editor's current
                // scene core) is used only for FPS, sample rate and project folder lookups.
                pSegmentsManager = new TSegmentsManager(videoEditor.EditorCore.FBProjectCore.TopScene, true);
                // Selecting the first item of each list raises the SelectionChanged handlers, so
                // the text boxes and sliders already show the first segment's values when the
                // window opens.
                UpdateSegmentsLists();

                ClickImages = new Image[6];
                ClickImages[0] = imgClick0;
                ClickImages[1] = imgClick1;
                ClickImages[2] = imgClick2;
                ClickImages[3] = imgClick3;
                ClickImages[4] = imgClick4;
                ClickImages[5] = imgClick5;
            }

            // The default idle smoothing tau is three frame durations, computed as 3 / FPS.Item1 *
            // FPS.Item2; for FPS (30, 1) that is 3 / 30 * 1 = 0.1. Invariant culture is used
            // because btnSmoothMousePointer_Click parses this text back with invariant culture.
            tbSmoothTau.Text = (3.0 / pScene.FPS.Item1 * pScene.FPS.Item2).ToString(CultureInfo.InvariantCulture);

        }


        /// <summary>
        /// Rebuilds all three combo boxes from the segments manager: every mouse-pointer segment,
        /// only video segments flagged IsScreenVideo, and only effect segments of type
        /// vetMousePointerZoom. Each list is set to index -1 before clearing so no stale item stays
        /// selected, and an empty source leaves the box at -1 with no handler work.
        /// </summary>
        private void UpdateSegmentsLists()
        {
            cbMousePointerSegments.SelectedIndex = -1;
            cbMousePointerSegments.Items.Clear();
            foreach (TSegment seg in pSegmentsManager.FBMousePointerSegmentsList)
            {
                cbMousePointerSegments.Items.Add(seg);
            }
            if (cbMousePointerSegments.Items.Count > 0)
            {
                cbMousePointerSegments.SelectedIndex = 0;
            }

            cbScreenVideoSegments.SelectedIndex = -1;
            cbScreenVideoSegments.Items.Clear();
            foreach (TSegment seg in pSegmentsManager.VideoSegmentsList)
            {
                if (seg.IsScreenVideo)
                {
                    cbScreenVideoSegments.Items.Add(seg);
                }
            }
            if (cbScreenVideoSegments.Items.Count > 0)
            {
                cbScreenVideoSegments.SelectedIndex = 0;
            }

            cbZoomSegments.SelectedIndex = -1;
            cbZoomSegments.Items.Clear();
            foreach (TSegment seg in pSegmentsManager.EffectSegmentsList)
            {
                if (seg.GetVideoEffectType() == TVideoEffectTypeCore.vetMousePointerZoom)
                {
                    cbZoomSegments.Items.Add(seg);
                }
            }
            if (cbZoomSegments.Items.Count > 0)
            {
                cbZoomSegments.SelectedIndex = 0;
            }


        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Builds a path from relativeTo to path with Uri.MakeRelativeUri, then unescapes sequences
        /// such as %20 and turns '/' into the platform separator. relativeTo is treated as a
        /// directory only if it ends with a separator: "C:\P\" and "C:\P\Media\a.png" give
        /// "Media\a.png". A result with no separator, meaning a file directly under the base, gets
        /// a ".\" prefix.
        /// </summary>
        public string GetRelativePath(string relativeTo, string path)
        {
            var uri = new Uri(relativeTo);
            var relativePath = Uri.UnescapeDataString(uri.MakeRelativeUri(new Uri(path)).ToString()).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (!relativePath.Contains(Path.DirectorySeparatorChar.ToString())) relativePath = $".{Path.DirectorySeparatorChar}{relativePath}";

            return relativePath;
        }

        /// <summary>
        /// Collects the pointer settings from the text boxes and pushes them to the selected
        /// pointer segment, then redraws. int.Parse and Convert.ToUInt32 throw on empty or
        /// malformed text rather than reporting it. Base-16 conversion accepts the "0x" prefix
        /// written by the selection handler.
        /// </summary>
        private void UpdateParameters()
        {

            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }
            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;

            TMousePointerParametersCore param = new TMousePointerParametersCore
            {
                HighlightSize = int.Parse(tbHighlightSize.Text),
                HighlightColorBGRA = Convert.ToUInt32(tbHighlightColor.Text, 16),
                ClicksColorBGRA = Convert.ToUInt32(tbClicksColor.Text, 16),
                DrawPointer = cbDrawPointer.IsChecked == true,
                FrameDurationMs = int.Parse(tbFrameDelayMs.Text)
            };

            // The prompt appears only when the first image has a source. The generate and remove
            // buttons always set or clear all six together, so the first image stands for the
            // whole set.
            if (ClickImages[0].Source != null && MessageBox.Show("Use click images?", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                var dir = videoEditor.EditorCore.FBProjectCore.ProjectFolder;
                var relDir = System.IO.Path.Combine(dir, "Media");
                var relPaths = new string[6];
                for (int i = 0; i < 6; i++)
                {
                    // Each PNG gets a fresh GUID name in the project's Media folder, so every
                    // confirmed update writes six new files.
                    var absPath = System.IO.Path.Combine(relDir, Guid.NewGuid().ToString()) + ".png";
                    if (System.IO.File.Exists(absPath))
                    {
                        System.IO.File.Delete(absPath);
                    }

                    using (FileStream fileStream = new FileStream(absPath, FileMode.Create))
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create((BitmapSource)(ClickImages[i].Source)));
                        encoder.Save(fileStream);
                    }
                    // Paths are stored relative to the project folder, so the parameters keep
                    // pointing at the files if the whole project folder moves.
                    relPaths[i] = GetRelativePath(dir, absPath);
                }

                param.ClickImagesRelativeFilenames = relPaths;
            }

            param.MouseClickHighlightDurationMs = int.Parse(tbHighlightMouseClickDuration.Text);
            param.MouseClickHighlightThickness = int.Parse(tbHighlightMouseClickThickness.Text);
            param.MouseClickHighlightGap = int.Parse(tbHighlightMouseClickGap.Text);

            seg.UpdateMousePointerParameters(param);
            // Covers a previous refresh having returned null: a new context is created and reset
            // before use.
            if (pVideoRefreshContextCore == null)
            {
                pVideoRefreshContextCore = new TVideoRefreshContextCore();
                pVideoRefreshContextCore.Reset();
            }
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
        }

        private void btnUpdateParameters_Click(object sender, RoutedEventArgs e)
        {

            UpdateParameters();
        }

        /// <summary>
        /// Loads the selected pointer segment's parameters into the controls and resets the
        /// zoom-start slider to that segment's sample range. Clicks color and frame delay are not
        /// loaded here, so those text boxes keep their current text.
        /// </summary>
        private void cbMousePointerSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }
            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;

            var param = seg.GetMousePointerParameters();
            tbHighlightSize.Text = param.HighlightSize.ToString();
            // Written as "0x" plus eight lowercase hex digits so UpdateParameters can parse it
            // back in base 16; a value of 255 shows as "0x000000ff".
            tbHighlightColor.Text = "0x" + param.HighlightColorBGRA.ToString("x8");
            cbDrawPointer.IsChecked = param.DrawPointer;
            tbHighlightMouseClickDuration.Text = param.MouseClickHighlightDurationMs.ToString();
            tbHighlightMouseClickThickness.Text = param.MouseClickHighlightThickness.ToString();
            tbHighlightMouseClickGap.Text = param.MouseClickHighlightGap.ToString();


            // Slider values are scene audio sample indexes; the labels convert them to seconds
            // with pScene.AudioSampleRate.
            slStartOfZoom.Minimum = seg.FromSceneAudioSample;
            slStartOfZoom.Maximum = seg.LengthSceneAudioSamples;
            // Stepping the value to 1 and then to 0 yields a value change, raising
            // slStartOfZoom_ValueChanged to recompute the duration slider, whenever the range lets
            // these values differ. The slider coerces both into its Minimum..Maximum range.
            slStartOfZoom.Value = 1;
            slStartOfZoom.Value = 0;
        }

        /// <summary>
        /// Asks the editor core for an undo snapshot and reports the outcome. It does not change
        /// the segments shown in this window.
        /// </summary>
        private void btnCreateUndo_Click(object sender, RoutedEventArgs e)
        {
            if (videoEditor.EditorCore.CreateUndo() == false)
            {
                MessageBox.Show("Unable to create undo step", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show("Created", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Renders six 64x64 transparent bitmaps, each with a centered red ring drawn with a
        /// 3-pixel pen. iCurrentRadius actually holds a diameter and is halved for the ellipse
        /// radii. With step (64 - 4) / 6 = 10, the diameters are 4, 14, 24, 34, 44 and 54, so the
        /// maximum 64 itself is never drawn.
        /// </summary>
        private void btnGenerateClickImages_Click(object sender, RoutedEventArgs e)
        {
            double iStep = (iClickDiametrMax - iClickDiametrMin) / 6.0;
            double iCurrentRadius = iClickDiametrMin;
            for (int i = 0; i < 6; i++)
            {
                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    Brush background = Brushes.Transparent;

                    // Paints the full bitmap area with a transparent brush, so the pixels outside
                    // the ring stay transparent.
                    drawingContext.DrawRectangle(background, null, new Rect(0, 0, iClickDiametrMax, iClickDiametrMax));

                    Point center = new Point(iClickDiametrMax / 2.0, iClickDiametrMax / 2.0);
                    double radiusX = iCurrentRadius / 2.0;
                    double radiusY = iCurrentRadius / 2.0;
                    Brush fill = Brushes.Transparent;
                    Pen border = new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)), 3);
                    drawingContext.DrawEllipse(fill, border, center, radiusX, radiusY);

                }

                RenderTargetBitmap clickImage = new RenderTargetBitmap(iClickDiametrMax, iClickDiametrMax,
                              96, 96, PixelFormats.Pbgra32);
                clickImage.Render(drawingVisual);
                // Freezing makes the bitmap immutable, so the Image controls and the PNG encoder
                // in UpdateParameters can use it without further change notifications.
                clickImage.Freeze();
                ClickImages[i].Source = clickImage;
                iCurrentRadius = iCurrentRadius + iStep;
            }
        }

        /// <summary>
        /// Clearing all six sources makes UpdateParameters skip the click-image prompt and save no
        /// images.
        /// </summary>
        private void btnRemoveClickImages_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < 6; i++)
            {
                ClickImages[i].Source = null;
            }
        }

        /// <summary>
        /// Shows the selected screen video's possible pointer object ids as a comma-separated list;
        /// ids 3 and 7 display as "3, 7", and an empty array gives an empty label. The null check
        /// on the label covers calls made before that XAML element exists.
        /// </summary>
        private void cbScreenVideoSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lbMouseObjectIds == null)
            {
                return;
            }
            if (cbScreenVideoSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbScreenVideoSegments.SelectedItem == null)
            {
                return;
            }
            int[] ids = ((TSegment)cbScreenVideoSegments.SelectedItem).PossibleMousePointerObjectIds;
            var str = "";
            foreach (int id in ids)
            {
                if (str.Length > 0)
                {
                    str += ", ";
                }

                str += id.ToString();
            }
            lbMouseObjectIds.Content = str;
        }

        /// <summary>
        /// GetVideoEffectParameters fills the passed parameter object, whose zoom factor and in/out
        /// durations are then shown. The text box null check covers calls made while the XAML is
        /// still loading.
        /// </summary>
        private void cbZoomSegments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbZoomSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbZoomSegments.SelectedItem == null)
            {
                return;
            }
            TSegment seg = (TSegment)cbZoomSegments.SelectedItem;

            TMousePointerZoomEffectParametersCore param = new TMousePointerZoomEffectParametersCore();
            seg.GetVideoEffectParameters(param);

            if (tbZoomFactor != null)
            {
                tbZoomFactor.Text = param.EnlargeBy_1_4.ToString();
                tbZoomInDuration.Text = param.ZoomInDurationSecs.ToString();
                tbZoomOutDuration.Text = param.ZoomOutDurationSecs.ToString();
            }
        }

        /// <summary>
        /// Shows the start in seconds and resets the duration slider so start plus duration fits
        /// the range. For example, Maximum 480000, Value 96000 and 48000 Hz show "2.00 secs" and
        /// give a duration maximum of 383999.9 with a value near 192000. Setting the duration value
        /// raises slZoomDuration_ValueChanged, which updates its label.
        /// </summary>
        private void slStartOfZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbStartOfZoom != null)
            {
                lbStartOfZoom.Content = string.Format("{0:0.00} secs", slStartOfZoom.Value / pScene.AudioSampleRate);
            }

            if (slZoomDuration != null)
            {
                slZoomDuration.Minimum = 0.1;
                slZoomDuration.Maximum = slStartOfZoom.Maximum - slStartOfZoom.Value - slZoomDuration.Minimum;
                slZoomDuration.Value = (slZoomDuration.Minimum + slZoomDuration.Maximum) / 2;
            }

        }

        private void slZoomDuration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (lbZoomDuration != null)
            {
                lbZoomDuration.Content = string.Format("{0:0.00} secs", slZoomDuration.Value / pScene.AudioSampleRate);
            }
        }

        /// <summary>
        /// Inserts a pointer-zoom effect for the chosen start and duration. Both slider values are
        /// truncated to whole samples, so a duration below 1 becomes 0 and is rejected along with
        /// any duration not shorter than the pointer segment. The three numbers are parsed with
        /// invariant culture, so a comma decimal separator fails parsing and shows a warning.
        /// </summary>
        private void btnInsertZoom_Click(object sender, RoutedEventArgs e)
        {
            if (cbScreenVideoSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Video segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cbScreenVideoSegments.SelectedItem == null)
            {
                MessageBox.Show("Video segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Mouse pointer segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                MessageBox.Show("Mouse pointer segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TSegment segVideo = (TSegment)cbScreenVideoSegments.SelectedItem;
            TSegment segMouse = (TSegment)cbMousePointerSegments.SelectedItem;
            long iStart = (long)slStartOfZoom.Value;
            long iDuration = (long)slZoomDuration.Value;
            if (iStart < segMouse.FromSceneAudioSample)
            {
                MessageBox.Show("Invalid zoom start time.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (iDuration >= segMouse.LengthSceneAudioSamples || iDuration == 0)
            {
                MessageBox.Show("Invalid zoom duration time.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TMousePointerZoomEffectParametersCore param = new TMousePointerZoomEffectParametersCore();
            param.PositionSceneAudioSampleIndex = iStart;
            param.SceneAudioSamplesLength = iDuration;

            double dValue;
            if (double.TryParse(tbZoomFactor.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue) == false)
            {
                MessageBox.Show("Invalid zoom factor format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            param.EnlargeBy_1_4 = dValue;

            if (double.TryParse(tbZoomInDuration.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue) == false)
            {
                MessageBox.Show("Invalid zoom in duration format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            param.ZoomInDurationSecs = dValue;

            if (double.TryParse(tbZoomOutDuration.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue) == false)
            {
                MessageBox.Show("Invalid zoom out duration format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            param.ZoomOutDurationSecs = dValue;

            TEffectSegment newSegment = null;
            if (pSegmentsManager.InsertVideoEffect(param, ref newSegment) == false)
            {
                MessageBox.Show("pSegmentsManager.InsertVideoEffect error.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Gives the pointer segment, the new zoom segment and the screen video consecutive
            // depths in that order, fixing their relative stacking.
            segMouse.Depth = 10;
            newSegment.Depth = 11;
            segVideo.Depth = 12;

            // The lists are reloaded so the new zoom segment appears in cbZoomSegments, and the
            // player is rebuilt because the segment structure changed.
            UpdateSegmentsLists();
            RefreshEditor();
        }

        /// <summary>
        /// Rebuilds the audio/video player and refreshes the editor view; used after segments are
        /// added or removed, while parameter-only edits use RefreshWithContext.
        /// </summary>
        private void RefreshEditor()
        {
            videoEditor.EditorCore.CreateAudioVideoPlayer();
            videoEditor.UpdateEditorForTest();
        }

        /// <summary>
        /// Rewrites the zoom factor and in/out durations of the selected zoom effect on a fresh
        /// parameter object; its position and length fields are not assigned here. The view is then
        /// redrawn through the shared context.
        /// </summary>
        private void btnUpdateZoom_Click(object sender, RoutedEventArgs e)
        {
            if (cbZoomSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Video segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cbZoomSegments.SelectedItem == null)
            {
                MessageBox.Show("Video segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TSegment seg = (TSegment)cbZoomSegments.SelectedItem;

            TMousePointerZoomEffectParametersCore param = new TMousePointerZoomEffectParametersCore();


            double dValue;
            if (double.TryParse(tbZoomFactor.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue) == false)
            {
                MessageBox.Show("Invalid zoom factor format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            param.EnlargeBy_1_4 = dValue;

            if (double.TryParse(tbZoomInDuration.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue) == false)
            {
                MessageBox.Show("Invalid zoom in duration format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            param.ZoomInDurationSecs = dValue;

            if (double.TryParse(tbZoomOutDuration.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out dValue) == false)
            {
                MessageBox.Show("Invalid zoom out duration format.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            param.ZoomOutDurationSecs = dValue;

            seg.UpdateVideoEffectParameters(param);
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);

        }

        /// <summary>
        /// Resetting before the refresh makes the next RefreshWithContext start from a cleared
        /// context instead of one carried over from earlier refreshes.
        /// </summary>
        private void btnResetRefreshContext_Click(object sender, RoutedEventArgs e)
        {
            pVideoRefreshContextCore.Reset();
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
        }

        /// <summary>
        /// Imports the pointer track of a screen recording: libVLC reads the file's media
        /// information, the file must be a screen recording, and the first video track reporting
        /// IsMousePointer is used. The file is then copied into the project's Media folder under a
        /// GUID name with the same extension. It is inserted at position 0 by its project-relative
        /// path and track index. The pointer and video segments then get depths 1 and 2.
        /// </summary>
        private void btnInsertMouseTrack_Click(object sender, RoutedEventArgs e)
        {
            string _fileName = tbFBv6Video.Text;

            if (cbScreenVideoSegments.SelectedIndex == -1)
            {
                MessageBox.Show("Video segment must be selected.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TFBMediaInformationCore pMediaInfoCore = TFBMediaInformationCore.ReadMediaInformation(_fileName, TMediaReaderProviderCore.prvLibVlc, null);
            if (pMediaInfoCore == null || pMediaInfoCore.CanUse == false)
            {
                MessageBox.Show("Unable to open video.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!pMediaInfoCore.IsScreenRecording())
            {
                MessageBox.Show("Not a screen video.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TMediaTrackInfoCore trackMouse = null;
            foreach (TMediaTrackInfoCore track in pMediaInfoCore.VideoTracks)
            {
                if (track.IsMousePointer())
                {
                    trackMouse = track;
                    break;
                }
            }
            if (trackMouse == null)
            {
                MessageBox.Show("Mouse track doesn't exist.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var script = pScene.FBProjectCore;
            string mdir = "Media";
            string relDir = Path.Combine(script.ProjectFolder, mdir);


            if (!File.Exists(_fileName))
            {
                MessageBox.Show("The file doesn't exist.", "Error");
                return;
            }

            // A fresh GUID name keeps File.Copy, which does not overwrite, from hitting an
            // existing file in the Media folder.
            var tmpFN = Guid.NewGuid().ToString() + Path.GetExtension(_fileName);
            var tmpPath = Path.Combine(relDir, tmpFN);

            File.Copy(_fileName, tmpPath);
            var tmpCPath = Path.Combine(mdir, tmpFN);

            TSegment segVideo = (TSegment)cbScreenVideoSegments.SelectedItem;

            TFBMousePointerSegment segMousePointer = null;
               
            if (pSegmentsManager.InsertMousePointerTrack(0, tmpCPath, trackMouse.i32TrackIndex, ref segMousePointer) == false)
            {
                MessageBox.Show("pSegmentsManager.InsertMousePointerTrack error.", "Error");
                return;
            }
            segMousePointer.Depth = 1;
            segVideo.Depth = 2;


            RefreshEditor();


        }

        /// <summary>
        /// Resets the context and refreshes before reading, so the static pointer data for the
        /// segment's current movie object comes from a fresh render. The result stays in
        /// aStaticMousePointerData for the Set button; a null result is reported and leaves the
        /// field null.
        /// </summary>
        private void btnGetStaticMousePointerData_Click(object sender, RoutedEventArgs e)
        {
            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }

            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;

            pVideoRefreshContextCore.Reset();
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
            aStaticMousePointerData = pVideoRefreshContextCore.GetStaticMousePointerData(seg.CurrentMovieObjectId);

            if (aStaticMousePointerData == null)
            {
                MessageBox.Show("aStaticMousePointerData is null.", "Error");
            }

        }

        /// <summary>
        /// Applies the previously captured bytes to whichever pointer segment is selected now,
        /// which may differ from the one they were read from. A reset and refresh follow so the
        /// change shows.
        /// </summary>
        private void btnSetStaticMousePointerData_Click(object sender, RoutedEventArgs e)
        {
            if (aStaticMousePointerData == null)
            {
                MessageBox.Show("aStaticMousePointerData is null.", "Error");
                return;
            }

            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }

            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;

            seg.SetStaticMousePointerData(aStaticMousePointerData);
            pVideoRefreshContextCore.Reset();
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);

        }

        /// <summary>
        /// Clears the static pointer data of the selected segment on the segment itself; the
        /// captured field is left unchanged and can still be applied later.
        /// </summary>
        private void btnResetStaticMousePointerData_Click(object sender, RoutedEventArgs e)
        {
            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }

            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;

            seg.ResetStaticMousePointerData();
            pVideoRefreshContextCore.Reset();
            pVideoRefreshContextCore = videoEditor.EditorCore.FBVideoAudioPlayerCore.RefreshWithContext(pVideoRefreshContextCore, false);
        }

        /// <summary>
        /// Smooths the selected pointer track into a new movie at a fixed project-relative path,
        /// then inserts that movie's track 0 as a pointer segment at position 0 and removes the
        /// original. Tau and drag-timeout values are parsed with invariant culture, and
        /// double.Parse throws on malformed text. Because the output name is fixed, each run
        /// targets the same file.
        /// </summary>
        private void btnSmoothMousePointer_Click(object sender, RoutedEventArgs e)
        {
            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }

            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;
            TMousePointerSmoothOptionsCore options = new TMousePointerSmoothOptionsCore();
            options.MousePointerFileRelative = "Media\\SmoothedMousePointer.mp4";
            options.TauIdleSecs = double.Parse(tbSmoothTau.Text, CultureInfo.InvariantCulture);
            options.TauDragSecs = double.Parse(tbSmoothTauDrag.Text, CultureInfo.InvariantCulture);
            options.DragTimeoutSecs = double.Parse(tbSmoothDragTimeout.Text, CultureInfo.InvariantCulture);
            if (!seg.CurrentMovieObject.CreateSmoothedMousePointerMovements(options))
            {
                MessageBox.Show("CreateSmoothedMousePointerMovements error", "Error");
                return;
            }

            // The media information is read with the FFmpeg provider and the result is discarded;
            // only the call itself happens before insertion.
            TFBMediaInformationCore.ReadMediaInformation(System.IO.Path.Combine(pScene.FBProjectCore.ProjectFolder,
                options.MousePointerFileRelative), TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, null);
            TFBMousePointerSegment segMousePointer = null;

            if (pSegmentsManager.InsertMousePointerTrack(0, options.MousePointerFileRelative, 0, ref segMousePointer) == false)
            {
                MessageBox.Show("pSegmentsManager.InsertMousePointerTrack error.", "Error");
                return;
            }

            // The original segment is removed only after the replacement was inserted, so a failed
            // insert leaves the old segment in place.
            seg.Remove();

            UpdateSegmentsLists();
            RefreshEditor();


        }

        /// <summary>
        /// Works like btnSmoothMousePointer_Click, but smoothing is done by the segment's own
        /// SmoothMousePointer with a false flag and no tau options; it writes to the same fixed
        /// file.
        /// </summary>
        private void btnSmoothMousePointerV2_Click(object sender, RoutedEventArgs e)
        {
            if (cbMousePointerSegments.SelectedIndex == -1)
            {
                return;
            }
            if (cbMousePointerSegments.SelectedItem == null)
            {
                return;
            }

            string MousePointerFileRelative = "Media\\SmoothedMousePointer.mp4";
            TSegment seg = (TSegment)cbMousePointerSegments.SelectedItem;
            if (!seg.SmoothMousePointer(MousePointerFileRelative, false))
            {
                MessageBox.Show("SmoothMousePointer error", "Error");
                return;
            }

            TFBMediaInformationCore.ReadMediaInformation(System.IO.Path.Combine(pScene.FBProjectCore.ProjectFolder,
                MousePointerFileRelative), TMediaReaderProviderCore.TMediaReaderProviderFFMPEG, null);
            TFBMousePointerSegment segMousePointer = null;

            if (pSegmentsManager.InsertMousePointerTrack(0, MousePointerFileRelative, 0, ref segMousePointer) == false)
            {
                MessageBox.Show("pSegmentsManager.InsertMousePointerTrack error.", "Error");
                return;
            }

            seg.Remove();

            UpdateSegmentsLists();
            RefreshEditor();


        }
    }

}

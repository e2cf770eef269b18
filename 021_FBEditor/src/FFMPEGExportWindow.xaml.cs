/*
 * Collects export settings for the editor's scene, builds a TFBVideoAudioExportParametersCore from
 * them and runs the FFMPEG export on a background task while a modal progress window is shown. The
 * constructor fills the combo boxes. btnExport_Click clears the target file and calls DoExport.
 * DoExport validates the choices, temporarily resizes the scene for video, starts DoExportThread,
 * then waits for that task while still pumping window messages. DoExportThread calls the exporter
 * with OnProgress as its callback, stores the outcome in bExportResult and closes the progress
 * window. DoExport then reports the result and restores the scene's original sizes in its finally
 * block.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using BBLogLibraryCore;
using FBTypesCore;
using FBEditorWrappersAndHelpers;
using FBEditorCore;
using FBEditorControls;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for FFMPEGExportWindow.xaml
    /// </summary>
    public partial class FFMPEGExportWindow : Window
    {
        /// <summary>
        /// Editor whose EditorCore.FBSceneCore is exported, and which is resized and restored
        /// around a video export.
        /// </summary>
        VideoEditor videoEditor;
        /// <summary>
        /// Created anew for each export in DoExport. OnProgress and IsCancelled read its bCancel
        /// flag, and DoExportThread closes it through the dispatcher.
        /// </summary>
        ProgressorWindow pProgressorWindow;
        /// <summary>
        /// Written by the export task and read by DoExport only after the task has finished, which
        /// the dispatcher frame in DoExport waits for.
        /// </summary>
        bool bExportResult;

        /// <summary>
        /// Presets appear in cbExportDimensions in this order, and the constructor selects index 0,
        /// so the first entry is the default.
        /// </summary>
        public static TExportDimensions[] aExportDimensions = new TExportDimensions[]
        {
            new TExportDimensions("1080p", 1920, 1080),
            new TExportDimensions("720p", 1280, 720),
            new TExportDimensions("1440p (2K)", 2560, 1440),
            new TExportDimensions("2160p (4K)", 3840, 2160)
        };

        /// <summary>
        /// A value type, so each preset is boxed when added to the combo box and unboxed again with
        /// a cast in DoExport.
        /// </summary>
        public struct TExportDimensions
        {
            public string Name { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }

            public TExportDimensions(string sName, int iWidth, int iHeight)
            {
                Name = sName;
                Width = iWidth;
                Height = iHeight;
            }

            /// <summary>
            /// Text shown in the combo box, for example "720p (1280x720)" for the second preset.
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0} ({1}x{2})", Name, Width, Height);
            }
        }

        /// <summary>
        /// Fills every combo box and selects its first entry, so DoExport can cast SelectedItem for
        /// each of them.
        /// </summary>
        public FFMPEGExportWindow(VideoEditor videoEditor)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                InitializeComponent();

                this.videoEditor = videoEditor;

                //fill cbContainer
                foreach (var element in Enum.GetValues(typeof(TFFMPEGMuxerCore)))
                    cbContainer.Items.Add(element);

                // Guards against an empty muxer enum. With no items, SelectedIndex is left unset.
                if (cbContainer.Items.Count > 0)
                    cbContainer.SelectedIndex = 0;

                //fill cbVideoEncoder
                FillVideoEncoders(false);

                //fill cbAudioEncoder
                foreach (var element in TFBAudioEncoderParametersCore.EnumerateFFMPEGEncoders())
                    cbAudioEncoder.Items.Add(element);

                if (cbAudioEncoder.Items.Count > 0)
                    cbAudioEncoder.SelectedIndex = 0;

                //fill cbExportDimensions
                foreach (var element in aExportDimensions)
                    cbExportDimensions.Items.Add(element);

                // No count guard is needed here, because aExportDimensions always holds four
                // entries.
                cbExportDimensions.SelectedIndex = 0;

                //fill cbFPS
                cbFPS.Items.Add(30);
                // The frame rates are boxed ints. DoExport unboxes them with (int), so any new
                // entry must also be an int, or that cast throws.
                cbFPS.Items.Add(60);
                cbFPS.Items.Add(24);
                cbFPS.Items.Add(12);
                cbFPS.Items.Add(6);
                cbFPS.SelectedIndex = 0;

                //fill cbAudioBitrate
                cbAudioBitrate.Items.Add(96);
                cbAudioBitrate.Items.Add(128);
                cbAudioBitrate.Items.Add(192);
                cbAudioBitrate.Items.Add(256);

                // Index 0 selects 96. The values are Kbps and are unboxed as int into
                // i32AudioBitrateKbps in DoExport.
                cbAudioBitrate.SelectedIndex = 0;
            }

            // Sets the slider labels once all controls exist. UpdateAll null-checks the controls,
            // so it can also run from slider events that fire earlier.
            this.UpdateAll();
        }

        /// <summary>
        /// An existing target file is deleted before exporting. If the delete fails, the user sees
        /// an error and no export is started.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                //remove file if exist
                if (System.IO.File.Exists(this.tbExportFilename.Text))
                {
                    try
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "10");
                        System.IO.File.Delete(this.tbExportFilename.Text);
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "11");
                    }
                    catch (Exception ex)
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "12");
                        MessageBox.Show(string.Format("The file '{0}' exists but it is impossible to remove it.", tbExportFilename.Text), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // The file name is passed exactly as typed. Only the delete above has checked it.
                DoExport(tbExportFilename.Text);
            }
        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                Close();
            }
        }

        /// <summary>
        /// The steps run in this order: validate the choices, build the parameters, resize the
        /// scene, start the export task, show the progress dialog, wait for the task, report the
        /// result. The finally block runs on every return path, including the validation returns
        /// below.
        /// </summary>
        void DoExport(string sExportFilename)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                // Stays null unless the video branch saves the scene's layout. The finally block
                // restores only a non-null value, so an audio-only export never touches the scene
                // layout.
                TAllSizesAndPositionsCore pTempAllSizesAndPositionsCore = null;

                try
                {
                    //create exporter
                    TFBVideoAudioExporterCore pFBVideoAudioExporterCore = new TFBVideoAudioExporterCore(videoEditor.EditorCore.FBSceneCore);

                    //create export params
                    TFBVideoAudioExportParametersCore pExportParams = new TFBVideoAudioExportParametersCore();

                    pExportParams.FBVideoAudioExportType = TFBVideoAudioExportTypeCore.FFMPEG_MUXER;
                    // cbContainer holds the TFFMPEGMuxerCore values themselves, so this cast
                    // recovers the chosen muxer.
                    pExportParams.FFMPEGMuxer = (TFFMPEGMuxerCore)cbContainer.SelectedItem;

                    // AAC and MP3 containers are audio-only. Video must be off and audio must be
                    // on, otherwise the method returns before any scene change.
                    if ((pExportParams.FFMPEGMuxer == TFFMPEGMuxerCore.eAAC_MUXER) ||
                            (pExportParams.FFMPEGMuxer == TFFMPEGMuxerCore.eMP3_MUXER))
                    {
                        if (cbExportVideo.IsChecked == true)
                        {
                            MessageBox.Show("The video export should be disabled.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        if (cbExportAudio.IsChecked != true)
                        {
                            MessageBox.Show("The audio export should be enabled.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }

                    // Rejects the case where both boxes are cleared, for any container.
                    if ((cbExportVideo.IsChecked != true) && (cbExportAudio.IsChecked != true))
                    {
                        MessageBox.Show("At least audio or video export must be enabled.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    //if video is export - fill video encoder params
                    if (cbExportVideo.IsChecked == true)
                    {
                        // Exactly one video track is exported. The array is sized from this count
                        // and slot 0 is filled.
                        pExportParams.i32VideoTracks = 1;
                        pExportParams.FBVideoEncoderParameters = new TFBVideoEncoderParametersCore[pExportParams.i32VideoTracks];
                        pExportParams.FBVideoEncoderParameters[0] = new TFBVideoEncoderParametersCore();

                        pExportParams.FBVideoEncoderParameters[0].EncoderInfo = (TVideoEncoderInfoCore)cbVideoEncoder.SelectedItem;

                        //get export resolution
                        TExportDimensions dimension = (TExportDimensions)(cbExportDimensions.SelectedItem);
                        // Copies the requested preset size, because FixDimensionsForExport may
                        // lower these two values through ref.
                        int iExportDimensionWidth = dimension.Width;
                        int iExportDimensionHeight = dimension.Height;

                        //export resolution must be resonable, reduce export resolution to resonable one
                        videoEditor.EditorCore.FBSceneCore.FixDimensionsForExport(ref iExportDimensionWidth, ref iExportDimensionHeight);

                        //calculate max resonable resolution for current project configuration (scene zoom matrix etc. to have the best quality)
                        int iMaxResonableWidth = 0;
                        int iMaxResonableHeight = 0;
                        // Fills the maximum reasonable scene size for the fixed export size. Both
                        // outputs start at 0 and receive values through ref.
                        videoEditor.EditorCore.FBSceneCore.GetMaximumResonableDimensionsForHighestQuality(iExportDimensionWidth, iExportDimensionHeight, ref iMaxResonableWidth, ref iMaxResonableHeight);
                        // Reports four size pairs: the reasonable scene maximum, the fixed export
                        // size, the requested preset and the current project size.
                        string sInfo = string.Format("Maximum resonable project dimensions must be {0} x {1} for the export with the highest quality at {2} x {3} (requested export at {4} x {5}, project's dimensions {6} x {7})",
                            iMaxResonableWidth, iMaxResonableHeight, //max resonable for export 
                            iExportDimensionWidth, iExportDimensionHeight,  //just fixed
                            dimension.Width, dimension.Height,  //requested
                            videoEditor.EditorCore.FBSceneCore.Width, videoEditor.EditorCore.FBSceneCore.Height); //current project resolution 
                        // This modal box must be dismissed before the scene is resized and the
                        // export begins.
                        System.Windows.MessageBox.Show(sInfo, "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), sInfo);

                        //get current scene sizes and positions
                        pTempAllSizesAndPositionsCore = videoEditor.EditorCore.FBSceneCore.GetAllSizesAndPositions();

                        //"resize" scene temporary for export highest quality
                        videoEditor.EditorCore.FBSceneCore.TemporaryResize(iMaxResonableWidth, iMaxResonableHeight, new Tuple<long, long>((int)this.cbFPS.SelectedItem, 1));

                        // The encoder gets the fixed export size, while the scene has just been
                        // resized to the maximum reasonable size. The scene was also given the
                        // chosen frame rate as the pair (fps, 1), for example (30, 1), and tFPS is
                        // read back from the scene afterwards.
                        pExportParams.FBVideoEncoderParameters[0].i32VideoWidth = iExportDimensionWidth;
                        pExportParams.FBVideoEncoderParameters[0].i32VideoHeight = iExportDimensionHeight;
                        pExportParams.FBVideoEncoderParameters[0].tFPS = videoEditor.EditorCore.FBSceneCore.FPS;

                        // The bitrate and quality modes are exclusive. Slider values are truncated
                        // by the int cast, for example 2500.9 becomes 2500.
                        if (rbBitrate.IsChecked == true)
                        {
                            pExportParams.FBVideoEncoderParameters[0].VideoBitrateQualityMode = TFBBitrateQualityModeCore.Bitrate;
                            pExportParams.FBVideoEncoderParameters[0].i32VideoBitrateKbps = (int)slBitrate.Value;
                        }
                        else
                        {
                            pExportParams.FBVideoEncoderParameters[0].VideoBitrateQualityMode = TFBBitrateQualityModeCore.Quality;
                            pExportParams.FBVideoEncoderParameters[0].i32QualityLevel_min_1_max_100 = (int)slQuality.Value;
                        }

                        // These encoder settings are fixed here and are not exposed in the window.
                        pExportParams.FBVideoEncoderParameters[0].i32GOPSize = 30; //default one
                        pExportParams.FBVideoEncoderParameters[0].i32BFramesNum = 2; //default one
                        pExportParams.FBVideoEncoderParameters[0].i32RefFramesNum = 2; //default one
                        pExportParams.FBVideoEncoderParameters[0].bEnableCabac = true; //default one, should be supported on another platforms
                        pExportParams.FBVideoEncoderParameters[0].bLowLatency = false; //default one
                    }

                    //if audio is export - fill audio encoder params
                    if (cbExportAudio.IsChecked == true)
                    {
                        // This cast requires cbAudioEncoder to have a selection. The constructor
                        // selects index 0 whenever the list is not empty.
                        TAudioEncoderInfoCore audioEncoderInfoCore = (TAudioEncoderInfoCore)cbAudioEncoder.SelectedItem;

                        // The name check ignores case and only looks for a substring, so any
                        // encoder whose name contains "aac" passes. These returns can happen after
                        // the scene was resized, and the finally block still restores it.
                        if (pExportParams.FFMPEGMuxer == TFFMPEGMuxerCore.eAAC_MUXER && !audioEncoderInfoCore.sName.ToLower().Contains("aac"))
                        {
                            MessageBox.Show("The audio encoder must be aac.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        if (pExportParams.FFMPEGMuxer == TFFMPEGMuxerCore.eMP3_MUXER && !audioEncoderInfoCore.sName.ToLower().Contains("mp3"))
                        {
                            MessageBox.Show("The audio encoder must be mp3.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }


                        // Exactly one audio track, mirroring the single video track above.
                        pExportParams.i32AudioTracks = 1;
                        pExportParams.FBAudioEncoderParameters = new TFBAudioEncoderParametersCore[pExportParams.i32AudioTracks];
                        pExportParams.FBAudioEncoderParameters[0] = new TFBAudioEncoderParametersCore();

                        pExportParams.FBAudioEncoderParameters[0].EncoderInfo = audioEncoderInfoCore;
                        // The bitrate is unboxed from the combo item as an int in Kbps.
                        pExportParams.FBAudioEncoderParameters[0].i32AudioBitrateKbps = (int)cbAudioBitrate.SelectedItem;
                    }

                    //overlay
                    if (System.IO.File.Exists((tbOverlayImage.Text)))
                    {
                        //create src BitmapSource
                        System.Windows.Media.Imaging.BitmapSource bitmapSourceSrc = new System.Windows.Media.Imaging.BitmapImage(new Uri(tbOverlayImage.Text));
                        // The overlay is used only when the path names an existing file. Images in
                        // other formats are converted to Bgra32 before being handed to the
                        // exporter.
                        if (bitmapSourceSrc.Format != PixelFormats.Bgra32)
                            bitmapSourceSrc = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmapSourceSrc, PixelFormats.Bgra32, null, 0);
                        pExportParams.OverlayBitmap = bitmapSourceSrc;
                        // The overlay rectangle is fixed, from (10,10) to (210,210), which is a
                        // 200 by 200 area.
                        pExportParams.i32OverlayLeft = 10;
                        pExportParams.i32OverlayTop = 10;
                        pExportParams.i32OverlayRight = 210;
                        pExportParams.i32OverlayBottom = 210;
                    }


                    //create new wnd
                    pProgressorWindow = new ProgressorWindow();

                    //spawn thread
                    System.Threading.Tasks.Task exportTask = System.Threading.Tasks.Task.Factory.StartNew(() => { DoExportThread(sExportFilename, pFBVideoAudioExporterCore, pExportParams); });

                    // Blocks until the progress window closes, normally when DoExportThread closes
                    // it after Export returns.
                    pProgressorWindow.ShowDialog();

                    // The scene stays resized until the export thread has ended, so wait for it
                    // while still processing window messages.
                    System.Windows.Threading.DispatcherFrame pExportFrame = new System.Windows.Threading.DispatcherFrame();
                    // The continuation runs whether the task succeeded or failed. It ends the
                    // nested loop started by PushFrame, so the scene is restored only after the
                    // export thread is done. A plain Wait here would also block the
                    // Dispatcher.Invoke that DoExportThread makes, because it needs the UI thread
                    // to run.
                    exportTask.ContinueWith(t => { pExportFrame.Continue = false; });
                    System.Windows.Threading.Dispatcher.PushFrame(pExportFrame);

                    // A cancelled export returns silently, without a success or failure message.
                    // The finally block still restores the scene.
                    if (pProgressorWindow.bCancel == true)
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "pProgressorWindow.bCancel is true -> cancel export");
                        return;
                    }
                    else
                    {
                        // Safe to read now, because the task has completed before PushFrame
                        // returned.
                        if (bExportResult == true)
                            MessageBox.Show("Export finished.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        else
                            MessageBox.Show("Export failed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                finally
                {
                    //restore original scene sizes and positions
                    if(pTempAllSizesAndPositionsCore != null)
                        videoEditor.EditorCore.FBSceneCore.SetAllSizesAndPositions(pTempAllSizesAndPositionsCore);
                }
            }
        }

        /// <summary>
        /// Reads the cancel flag of the current progress window. pProgressorWindow is null until
        /// the first export starts.
        /// </summary>
        private bool IsCancelled()
        {
            return pProgressorWindow.bCancel;
        }

        /// <summary>
        /// Passed to Export in DoExportThread as the progress callback, and it forwards counts such
        /// as 50 of 200 to the window. Returning false once bCancel is set is how a cancel request
        /// reaches the exporter.
        /// </summary>
        public bool OnProgress(long lCurrent, long lTotal)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "current {0}", lCurrent);
            pProgressorWindow.SetProgress(lCurrent, lTotal);

            if (pProgressorWindow.bCancel)
                return false;

            return true;
        }

        /// <summary>
        /// Runs on the task started by DoExport. Any exception from Export is logged and turned
        /// into a false result, so the window is always closed. Closing goes through
        /// Dispatcher.Invoke because the window belongs to the UI thread. Invoke waits for the UI
        /// thread, which is pumping messages in ShowDialog or PushFrame.
        /// </summary>
        void DoExportThread(string sFilename, TFBVideoAudioExporterCore pFBVideoAudioExporterCore, TFBVideoAudioExportParametersCore pExportParams)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                try
                {
                    bExportResult = pFBVideoAudioExporterCore.Export(0, 0, sFilename, pExportParams, OnProgress);
                }
                catch (Exception ex)
                {
                    bExportResult = false;
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Export exception: {0}", ex.Message);
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    pProgressorWindow.Close();
                });
            }
        }

        /// <summary>
        /// Only the two slider labels are refreshed, with truncated values. For example, a quality
        /// of 75.9 shows "75 %" and a bitrate of 4000 shows "4000 Kbps".
        /// </summary>
        void UpdateAll()
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                if (slQuality != null && lbQuality != null)
                    lbQuality.Content = string.Format("{0} %", (int)slQuality.Value);
                if (slBitrate != null && lbBitrate != null)
                    lbBitrate.Content = string.Format("{0} Kbps", (int)slBitrate.Value);
            }
        }



        /// <summary>
        /// Keeps the quality label in step with the slider.
        /// </summary>
        private void slQuality_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                UpdateAll();
            }
        }

        /// <summary>
        /// Keeps the bitrate label in step with the slider.
        /// </summary>
        private void slBitrate_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                UpdateAll();
            }
        }

        /// <summary>
        /// Calls UpdateAll, which only refreshes the slider labels.
        /// </summary>
        private void cbExportVideo_Checked(object sender, RoutedEventArgs e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                UpdateAll();
            }
        }

        /// <summary>
        /// Same as for video: this only refreshes the slider labels.
        /// </summary>
        private void cbExportAudio_Checked(object sender, RoutedEventArgs e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                UpdateAll();
            }
        }

        /// <summary>
        /// bOnlyAvailable is passed straight to the core enumeration.
        /// </summary>
        TVideoEncoderInfoCore[] GetVideoEncoders(bool bOnlyAvailable)
        {
            return TFBVideoEncoderParametersCore.EnumerateFFMPEGEncoders(bOnlyAvailable);
        }

        /// <summary>
        /// Enumeration runs on a thread-pool task, but Wait blocks the UI thread until it finishes,
        /// so the window does not respond during a slow check. The list is cleared first, so a
        /// second call replaces the entries rather than adding to them.
        /// </summary>
        void FillVideoEncoders(bool bOnlyAvailable)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                cbVideoEncoder.Items.Clear();

                TVideoEncoderInfoCore[] videoEncoders = null;
                System.Threading.Tasks.Task.Run(new Action(() =>
                {
                    videoEncoders = GetVideoEncoders(bOnlyAvailable);
                })).Wait();

                foreach (var element in videoEncoders)
                {
                    cbVideoEncoder.Items.Add(element);
                    bool bIsH264 = element.IsH264();
                    bool bIsH265 = element.IsH265();
                }

                // Selecting the first encoder keeps the cast in DoExport working after each
                // refill, as long as at least one encoder was found.
                if (cbVideoEncoder.Items.Count > 0)
                    cbVideoEncoder.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Rebuilds the video encoder list, passing true so the enumeration is limited to available
        /// encoders.
        /// </summary>
        private void btnCheckVideoEncodersAvailability_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                FillVideoEncoders(true);
            }
        }

        /// <summary>
        /// Lets the user pick a target file. A chosen file that already exists is deleted at once,
        /// before any export. The text box is updated only when that delete succeeds or the file
        /// did not exist, so after a failed delete the previous name is kept.
        /// </summary>
        private void btnExportFilename_Click(object sender, RoutedEventArgs e)
        {
            using (AutoLog pAutoLog = new AutoLog(System.Reflection.MethodBase.GetCurrentMethod()))
            {
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "1");
                Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "2");

                fileDialog.Title = "Export Video";
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "3");
                fileDialog.Filter = "All Files (*.*)|*.*";
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "5");
                fileDialog.FileName = this.tbExportFilename.Text;
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "6");

                if (fileDialog.ShowDialog() == true)
                {
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "7");
                    string sFilename = fileDialog.FileName;
                    //remove file if exist
                    if (System.IO.File.Exists(sFilename))
                    {
                        try
                        {
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "10");
                            System.IO.File.Delete(sFilename);
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "11");

                            this.tbExportFilename.Text = fileDialog.FileName;
                        }
                        catch (Exception ex)
                        {
                            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "12");
                            MessageBox.Show(string.Format("The file '{0}' exists but it is impossible to remove it.", sFilename), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        this.tbExportFilename.Text = fileDialog.FileName;
                    }
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "8");

                }
                BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "9");
            }
        }

        /// <summary>
        /// Keeps the file name's extension in step with the chosen muxer. Any muxer value not
        /// listed here gives ".unk".
        /// </summary>
        private void cbContainer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TFFMPEGMuxerCore selectedMuxerCore = (TFFMPEGMuxerCore)(cbContainer.SelectedItem);
            string sExtension = ".unk";
            if (selectedMuxerCore == TFFMPEGMuxerCore.eAVI_MUXER)
            {
                sExtension = ".avi";
            }
            else if (selectedMuxerCore == TFFMPEGMuxerCore.eMATROSKA_MUXER)
            {
                sExtension = ".mkv";
            }
            else if (selectedMuxerCore == TFFMPEGMuxerCore.eMP4_MUXER)
            {
                sExtension = ".mp4";
            }
            else if (selectedMuxerCore == TFFMPEGMuxerCore.eWEBM_MUXER)
            {
                sExtension = ".webm";
            }
            else if (selectedMuxerCore == TFFMPEGMuxerCore.eAAC_MUXER)
            {
                sExtension = ".aac";
            }
            else if (selectedMuxerCore == TFFMPEGMuxerCore.eMP3_MUXER)
            {
                sExtension = ".mp3";
            }

            // Only the extension is replaced. For example, C:\out\movie.mp4 becomes
            // C:\out\movie.mkv when the Matroska muxer is chosen.
            tbExportFilename.Text = System.IO.Path.ChangeExtension(tbExportFilename.Text, sExtension);
        }
    }
}

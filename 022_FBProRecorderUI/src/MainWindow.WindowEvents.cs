/*
 * Handles the main window's lifecycle and menu events, keeps controls in step with the recorder
 * state, and fills a TFBRecorderSettingsCore before a recording starts. MetroWindow_Loaded looks
 * up the tray and popup menu items by name and then calls SetupUI. MetroWindow_ContentRendered
 * shows the preview and region frame and starts the scheduler timer. MetroWindow_Closing tears all
 * of that down once, guarded by windowClosing. InitRecorderSettingsVideo and
 * InitRecorderSettingsAudio read app.recorderSettings, but take the capture area and the audio
 * on/off choices from scheduledTaskRecording when one is set. GetNextVideoPath and
 * GetNextVideoTitle produce names that do not collide with existing files or records.
 */
using BBAudioCore;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBEditorCore;
using FBProRecorderUI.Properties;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using NorvoFenNew;
using FBThirdPartyToolkit;
using FBTypesCore;
using FBUtils;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Cursors = System.Windows.Input.Cursors;
using ListView = System.Windows.Controls.ListView;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using UserControl = System.Windows.Controls.UserControl;

namespace FBProRecorderUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        /// <summary>
        /// Clicking the border only ever checks the popup toggle, never unchecks it, and does
        /// nothing while the toggle is disabled.
        /// </summary>
        void borderScreenCaptureEnabled_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (popupScreenCaptureEnabled.IsEnabled)
                popupScreenCaptureEnabled.IsChecked = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shared click handler for the popup menu items. It tells the items apart by comparing the
        /// sender's reference with the fields set in MetroWindow_Loaded, so those fields must be
        /// resolved before any click. An item that matches none of them only closes the popup.
        /// </summary>
        private void MainMenu_Item_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, {0}", (sender as FrameworkElement).Name);

            // Close popup
            PopupBox popupBox = FBThirdPartyToolkit.MahApps.TreeHelper.TryFindParent<PopupBox>(sender as DependencyObject);
            // The sender may not sit inside a PopupBox, in which case there is nothing to close.
            if (popupBox != null)
                popupBox.IsPopupOpen = false;

            if (sender == miHelp)
                ShowSettingsUI(MainWindowViewModel.AboutAndHelpActiveTab.Help);

            if (sender == miAbout)
                ShowSettingsUI(MainWindowViewModel.AboutAndHelpActiveTab.About);

            if (sender == miEnterLicenseKey)
                ShowSettingsUI(MainWindowViewModel.AboutAndHelpActiveTab.LicenseKey);

            if (sender == miSettings)
                ShowSettingsUI();

            if (sender == miUpgrade)
                FBUtils.FBCommon.GoToUpgradeLink("fbex7menu");

            if (sender == miOpenVideoEditor)
                StartEditor();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Exiting from the menu posts an IPC message first and then runs the normal exit path.
        /// </summary>
        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.ipcManager.Post(14, null, true);

            ExitApplication();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// True only when screen capture is on and the region's pixel count is strictly greater
        /// than MaxRecordArea. For example, a 1920x1080 region counts as 2,073,600 pixels, and a
        /// region exactly equal to the limit is still allowed.
        /// </summary>
        bool IsLargeRecordArea
        {
            get { return app.recorderSettings.ScreenCaptureEnabled && app.recorderSettings.RegionRect.Width * app.recorderSettings.RegionRect.Height > MaxRecordArea; }
        }

        /// <summary>
        /// Recomputes enabled and visible state from the settings and from pFBRecorder. It is meant
        /// to be called again after any change to recording state or capture toggles, since nothing
        /// here updates itself.
        /// </summary>
        void UpdateUI()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, IsLargeRecordArea: {0}", IsLargeRecordArea);

            btnStartRecording.IsEnabled = !IsLargeRecordArea;
            // In DevMode, the mic or PC audio toggle alone is enough to enable recording.
            // Otherwise, screen or webcam capture must be checked.
            if (MainParams.DevMode)
                btnStartRecording.IsEnabled &= tbScreenCaptureEnabled.IsChecked.Value || tbVideoCaptureEnabled.IsChecked.Value || tbAudioMicEnabled.IsChecked.Value || tbAudioPCEnabled.IsChecked.Value;
            else
                btnStartRecording.IsEnabled &= tbScreenCaptureEnabled.IsChecked.Value || tbVideoCaptureEnabled.IsChecked.Value;
            // Exactly one of the two warnings is Visible at any time, chosen by IsLargeRecordArea.
            lblNothingToRecordWarning.Visibility = IsLargeRecordArea ? Visibility.Collapsed : Visibility.Visible;
            lblLargeAreaWarning.Visibility = IsLargeRecordArea ? Visibility.Visible : Visibility.Collapsed;

            // The toolbar and main grid are locked while a recording runs, so capture settings
            // cannot be edited mid-recording.
            gridToolbar.IsEnabled = !pFBRecorder.IsRecording();
            gridMain.IsEnabled = !pFBRecorder.IsRecording();

            // The tray items stay null until MetroWindow_Loaded resolves them, so an earlier
            // UpdateUI call skips them.
            if (trayStartRecording != null)
                trayStartRecording.Visibility = !pFBRecorder.IsRecording() ? Visibility.Visible : Visibility.Collapsed;
            if (trayStopRecording != null)
                trayStopRecording.Visibility = pFBRecorder.IsRecording() ? Visibility.Visible : Visibility.Collapsed;

            // While bRecordOnWakeup is set, the region frame is left untouched.
            if (!bRecordOnWakeup)
            {
                // Update recording region icons
                regionFrame.IsRecording = pFBRecorder.IsRecording();
                // The region frame is shown only after ContentRendered has set contentRendered and
                // while the window is visible.
                regionFrame.IsRecordingPaused = pFBRecorder.IsRecordingPaused();
                // Update regions visibility
                if (contentRendered && Visibility == Visibility.Visible)
                    regionFrame.SetVisible(true);
            }

            // sidePanel may not exist, and then only the main window is updated.
            if (sidePanel != null)
            {
                sidePanel.IsRecording = pFBRecorder.IsRecording();
                sidePanel.IsRecordingPaused = pFBRecorder.IsRecordingPaused();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        Thickness RecordButtonPadding
        {
            // Gives 8 px padding when auto trimming is on or recording time is license-limited,
            // and 16 px otherwise.
            get { return new Thickness((app.recorderSettings.AutoTrimmingEnabled || FBUtils.FBCommon.IsLicenseLimitedFor(FBUtils.FBCommon.FBLimitation.RecordingTime)) ? 8 : 16); }
        }

        /// <summary>
        /// Applies settings that affect only the look of the recording controls.
        /// </summary>
        void UpdateUISettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // UI
            lblTrimNote.Visibility = app.recorderSettings.AutoTrimmingEnabled ? Visibility.Visible : Visibility.Collapsed;
            // Uses the plural resource only for more than one minute, so 1 and 0 both use the
            // singular text. For example, 5 minutes formats the mins resource with 5.
            if (app.recorderSettings.AutoTrimmingEnabled)
                lblTrimNote.Text = string.Format(app.recorderSettings.AutoTrimmingMinutes > 1 ? Properties.Resources.Trim_mode_note_mins_p : Properties.Resources.Trim_mode_note_min_p, app.recorderSettings.AutoTrimmingMinutes);

            btnStartRecording.Padding = RecordButtonPadding;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // A close is refused when CanClose says no, or when a close is already in progress.
            // After windowClosing is set, every later Closing event is cancelled, so the teardown
            // below runs only once.
            if (!CanClose() || windowClosing)
            {
                e.Cancel = true;
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, cancelled");
                return;
            }

            windowClosing = true;
            // The scheduler and auto-trimming timer is stopped before the recording is stopped, so
            // it cannot fire during the rest of teardown.
            timerSchedulerAndAutoTrimming.Stop();
            if (pFBRecorder.IsRecording())
                StopRecordingUI(false, false, false);

            regionFrame.DoClose();
            if (sidePanel != null)
                sidePanel.DoClose();

            UnregisterHotkeys();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Runs only after Closing let the close proceed, so the final cleanup comes after the
            // recording, frames and hotkeys are shut down.
            DoOnWindowClose();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal System.Windows.Forms.Screen CurrentMonitor
        {
            get
            {
                // EnsureHandle creates the Win32 handle if needed, so this also works before the
                // window is shown. Screen.FromHandle returns the monitor holding the largest part
                // of the window.
                return System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle());
            }
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The tray items live in a window resource, and the menu items sit inside popupMain's
            // PopupContent, so they are found by name here. A missing item leaves its field null.
            contextMenuTrayIcon = Resources["contextMenuTrayIcon"] as ContextMenu;
            trayShowFlashBack = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayShowFlashBack") as MenuItem;
            trayStartRecording = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayStartRecording") as MenuItem;
            trayStopRecording = LogicalTreeHelper.FindLogicalNode(contextMenuTrayIcon, "trayStopRecording") as MenuItem;

            popupMain = PrideVex.BBUtils.FindChild<FBPopupBox>(this, "popupMain");
            miEnterLicenseKey = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miEnterLicenseKey");
            miEnterLicenseKeySep = PrideVex.BBUtils.FindChild<Separator>(popupMain.PopupContent as DependencyObject, "miEnterLicenseKeySep");
            miOpenVideoEditor = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miOpenVideoEditor");
            miUpgrade = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miUpgrade");
            miHelp = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miHelp");
            miAbout = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miAbout");
            miSettings = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miSettings");

            // SetupUI runs only after all menu and tray fields are resolved.
            SetupUI();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Preview
            StartWebcamPreview(false);
            // Region window
            regionFrame.SetVisible(true);

            // Setting this flag lets UpdateUI show the region frame from now on.
            contentRendered = true;

            // This timer is started only after the first render and is stopped again in
            // MetroWindow_Closing.
            timerSchedulerAndAutoTrimming.Start();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds a device description for one audio endpoint, or returns null when no endpoint
        /// matches. A null or empty endpoint id selects the default device: for a mic, one whose
        /// type is not Playback; otherwise a Playback one. Any other id must match sDeviceId
        /// exactly. Filters are added to a clone, so the enumerated entry stays unchanged.
        /// </summary>
        TFBAudioDeviceDescriptionCore CreateAudioEndpointDesc(string endpoint, bool isMic, int volume = 100, bool noiseReduction = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter {0}", endpoint);

            var endpoints = TFBRecorderCore.EnumerateAudioOutputs();
            var _endpointDesc = string.IsNullOrEmpty(endpoint) ?
                endpoints.FirstOrDefault(x => x.bDefault && (isMic ? x.FBAudioDeviceType != TFBAudioDeviceTypeCore.FBAUDIODEVICETYPEcore_Playback : x.FBAudioDeviceType == TFBAudioDeviceTypeCore.FBAUDIODEVICETYPEcore_Playback)) :
                endpoints.FirstOrDefault(x => x.sDeviceId == endpoint);
            if (_endpointDesc == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit with false, unable to find enpoint");
                return null;
            }

            var fbEndpointDesc = _endpointDesc.Clone();
            // A volume of exactly 100 adds no volume filter. A negative volume takes the
            // endpoint's own current level. For example, a mic gain of +20 gives 120, which is
            // stored as is.
            if (volume != 100)
            {
                var FBAudioFilterParametersCore = new TFBAudioFilterParametersCore();
                FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = 2;
                if (volume < 0)
                    volume = _endpointDesc.i32AudioEndpointVolumeLevelPercents;
                FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_volume_level_percents_core] = volume;
                fbEndpointDesc.listFBAudioFilterParametersCore.Add(FBAudioFilterParametersCore);
            }

            // Noise reduction adds a second filter using the LQ model and a rate of 10.0.
            if (noiseReduction)
            {
                var FBAudioFilterParametersCore = new TFBAudioFilterParametersCore();
                FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_audio_filter_id_core] = 3;
                FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_denoise_rnn_model_core] = (int)TFBDenoiseRNNModelCore.FBDENOISERNNMODELcore_LQ;
                FBAudioFilterParametersCore.dictParameters[TFBAudioFilterParametersCore.key_noise_reduction_rate_core] = 10.0;
                fbEndpointDesc.listFBAudioFilterParametersCore.Add(FBAudioFilterParametersCore);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with result {0}", fbEndpointDesc);
            return fbEndpointDesc;
        }
        /// <summary>
        /// Builds the path from the current local time, with ':' in the time replaced by '-'
        /// because Windows file names cannot contain colons. The extension is aac for audio-only
        /// recordings and mp4 otherwise.
        /// </summary>
        string GetNextVideoPath(DateTime date, string excludePath = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string ext = IsAudioRecordingOnly ? "aac" : "mp4";
            DateTime _date = DateTime.Now;
            string videoTitle = string.Format(Properties.Resources.Default_Video_Title, _date.ToString("MMM d, yyyy ") + _date.ToString("T").Replace(':', '-'));
            videoTitle = PrideVex.BBUtils.GetSafeFileName(videoTitle);
            string path = Path.Combine(app.recorderSettings.SavePath, string.Format("{0}.{1}", videoTitle, ext));
            int attempt = 1;
            // Numbers the name until it differs from excludePath and from every existing file. For
            // example, if "T.mp4" and "T #1.mp4" exist, the result is "T #2.mp4".
            while (path == excludePath || File.Exists(path))
            {
                path = Path.Combine(app.recorderSettings.SavePath, string.Format("{0} #{1}.{2}", videoTitle, attempt++, ext));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", path);
            return path;
        }

        string GetNextVideoTitle(DateTime date)
        {
            // Titles depend only on today's date, so every record made on the same day shares the
            // base title.
            string title = string.Format(Properties.Resources.Default_Video_Title, DateTime.Now.ToString("MMM d, yyyy"));
            var recordsList = app.recordsList.Files;
            if (!recordsList.Any(x => x.Title == title))
                return title;

            // Returns one more than the highest "#N" suffix among the records, and at least #1.
            // For example, records "T", "T #1" and "T #3" give "T #4", and a lone "T" gives "T
            // #1".
            int max_hash_number = 1;
            var regex = new Regex(string.Format(@"^{0}(?<index>\d+)$", title + " #"), RegexOptions.Compiled);
            foreach (var file in recordsList)
            {
                foreach (var it in regex.Matches(file.Title))
                    if (int.TryParse((it as Match).Groups["index"].Value, out int j))
                        max_hash_number = Math.Max(max_hash_number, j + 1);
            }

            return title + " #" + max_hash_number;
        }

        internal bool IsVideoCaptureAsSeparateTrack
        {
            // The webcam gets its own track when it is enabled and either a track per device is
            // requested or there is no screen capture to overlay it on.
            get { return app.recorderSettings.VideoCaptureEnabled && (app.recorderSettings.VideoCaptureTrackPerDevice || !app.recorderSettings.ScreenCaptureEnabled); }
        }

        /// <summary>
        /// Chooses the encoder in priority order, falling through when a step finds nothing. First
        /// the FFmpeg "mpeg4" encoder if MPEG-4 Part 2 is requested. Then, when hardware encoding
        /// is off and not ignored, the first software CPU encoder in videoEncoders. Finally the
        /// library's preferred pick, based on the configured type, name and hardware flag and on
        /// whether the x264 exe exists.
        /// </summary>
        public TVideoEncoderInfoCore GetPreferredH264Encoder(bool ignoreHardwareSetting)
        {
            // Do override for MPEG 4 Part 2 if needed
            if (app.recorderSettings.UseMpeg4Part2Encoder == true)
            {
                var found = TFBVideoEncoderParametersCore.EnumerateFFMPEGEncoders(false).FirstOrDefault(x => x.FBVideoEncoderType == TFBVideoEncoderTypeCore.FBVideoEncoder_FFMPEG && x.sName == "mpeg4");
                if (found != null)
                    return found;
            }

            if (!app.recorderSettings.UseVideoEncoderHardware && !ignoreHardwareSetting)
            {
                var mftSwH264 = videoEncoders.FirstOrDefault(x => x.FBVideoEncoderType == TFBVideoEncoderTypeCore.CPU && !x.bHardware);
                if (mftSwH264 != null)
                    return mftSwH264;
            }

            return TFBVideoEncoderParametersCore.GetPreferredH264EncoderFromArray(videoEncoders, app.recorderSettings.VideoEncoderType, app.recorderSettings.VideoEncoderName, app.recorderSettings.IsVideoEncoderHardware, IsX264ExeExists());
        }

        /// <summary>
        /// Fills the video part of the settings and returns NoVideoEncoder when no usable encoder
        /// is found. It also writes LimitedSDMode into curRecordInfo, so curRecordInfo must exist
        /// before this is called.
        /// </summary>
        InitRecorderResult InitRecorderSettingsVideo(TFBRecorderSettingsCore FBRecorderSettingsCore)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Create unplayable file in unlicensed version
            FBRecorderSettingsCore.bCreateUnplayable = FBUtils.FBCommon.IsLicenseLimited;
            // GM Use Surface Pool
            FBRecorderSettingsCore.bGMUseSurfacePool = app.recorderSettings.GMUseSurfacePool;
            // GM Write recovery info
            FBRecorderSettingsCore.bWriteRecoveryInfo = app.recorderSettings.WriteRecoveryInfo;
            // Screen Capture settings
            FBRecorderSettingsCore.bRecordScreen = app.recorderSettings.ScreenCaptureEnabled || scheduledTaskRecording != null;
            // The configured capture mode is used only with hardware encoding. Otherwise GDI
            // capture is forced.
            FBRecorderSettingsCore.FBCaptureModeCore = app.recorderSettings.UseVideoEncoderHardware ? app.recorderSettings.ScreenCaptureMode : TFBCaptureModeCore.FBCaptureMode_GDI;
            FBRecorderSettingsCore.PreferableGraphicsEngineType = app.recorderSettings.PreferredD3DEngine;
            FBRecorderSettingsCore.bPrecheckMousePositionForDuplicationAPI = app.recorderSettings.PrecheckMousePositionForDuplicationAPI;
            // Capture area
            var rectRecordingArea = scheduledTaskRecording != null ?
                GetRecordingAreaRectInternal(scheduledTaskRecording.RecordingAreaMode, scheduledTaskRecording.RecordingDisplay, scheduledTaskRecording.RegionRect) :
                GetRecordingAreaRect();
            // Width and height are rounded down to even values. For example, a 1367x769 area
            // records 1366x768, dropping at most one column and one row on the right and bottom.
            var recordingAreaWidth = rectRecordingArea.Width;
            if (recordingAreaWidth % 2 > 0)
                recordingAreaWidth--;
            var recordingAreaHeight = rectRecordingArea.Height;
            if (recordingAreaHeight % 2 > 0)
                recordingAreaHeight--;
            FBRecorderSettingsCore.i32RegionLeft = rectRecordingArea.X;
            FBRecorderSettingsCore.i32RegionTop = rectRecordingArea.Y;
            FBRecorderSettingsCore.i32RegionRight = rectRecordingArea.X + recordingAreaWidth;
            FBRecorderSettingsCore.i32RegionBottom = rectRecordingArea.Y + recordingAreaHeight;

            // Resize recording area if in limited mode
            if (FBUtils.FBCommon.IsLicenseLimitedFor(FBUtils.FBCommon.FBLimitation.HDVideo) && recordingAreaHeight > 720)
            {
                curRecordInfo.LimitedSDMode = true;
                double ratio = (double)recordingAreaWidth / (double)recordingAreaHeight;
                FBRecorderSettingsCore.i32ResizedRegionWidth = (int)(720 * ratio);
                FBRecorderSettingsCore.i32ResizedRegionHeight = 720;

                if (FBRecorderSettingsCore.i32ResizedRegionWidth % 2 > 0)
                    FBRecorderSettingsCore.i32ResizedRegionWidth--;
                if (FBRecorderSettingsCore.i32ResizedRegionHeight % 2 > 0)
                    FBRecorderSettingsCore.i32ResizedRegionHeight--;
            }
            // Track per screen
            FBRecorderSettingsCore.bCreateTrackPerVideoOutput = app.recorderSettings.ScreenCaptureTrackPerMonitor;
            // FPS
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.tFPS = new Tuple<long, long>(app.recorderSettings.FPS, 1);
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.i32QualityLevel_min_1_max_100 = app.recorderSettings.VideoEncoderQuality;
            // Set current video encoder taking into account all settings
            FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo = GetPreferredH264Encoder(false);
            if (FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo == null || FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.notInited)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to find encoder");
                return InitRecorderResult.NoVideoEncoder;
            }
            // Set x264 exe path if needed
            if (FBRecorderSettingsCore.FBVideoEncoderParametersCore.EncoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.FBVideoEncoder_x264)
                FBRecorderSettingsCore.FBVideoEncoderParametersCore.ExtendedParameters[TFBVideoEncoderParametersCore.key_x264exe_path_core] = GetX264ExePath();

            // Duplication API synchronization is always on. Only its fallback depends on the
            // settings.
            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bUseDuplicationAPISynchronization = true;
            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bUseDuplicationAPIFallbackSynchronization = app.recorderSettings.UseDuplicationAPIFallbackSync;

            // Mouse cursor recording
            if (app.recorderSettings.RecordMouseCursor)
            {
                // Multi-track cursor records a high-quality cursor plus the area under it, with
                // editor-side highlight and click effects. Otherwise the cursor is drawn straight
                // into the frames.
                if (app.recorderSettings.MultiTrackCursor)
                {
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.RecordForm = TRecordMouseCursorFormCore.RecordHighQualityCursor;
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bSaveTheAreaUnderMousePointer = true;
                    // Set cursor highlight parameters if present and needed
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bEditorHighlightMouseCursor = app.recorderSettings.ShowHighlightCursor;
                    if (app.recorderSettings.ShowHighlightCursor)
                        FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.ui32EditorHighlightMouseCursorColor = FBThirdPartyToolkit.BBColor.ColorFromString(app.recorderSettings.HighlightCursorColor).ARGB;

                    // Mouse click highlight
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bEditorShowMouseCursorClicks = app.recorderSettings.ShowCursorClicks;
                    if (app.recorderSettings.ShowCursorClicks)
                        FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.ui32EditorShowMouseCursorClicksColor = FBThirdPartyToolkit.BBColor.ColorFromString(app.recorderSettings.CursorClicksColor).ARGB;

                    // Additional settings
                    if (app.recorderSettings.ShowHighlightCursor)
                    {
                        // The highlight image is refreshed before its id is copied, so the
                        // recording uses the current highlight settings.
                        UpdateCursorHighlightImage();
                        FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseCursorHighlightImageId = cursorHighlightId;
                    }
                    if (app.recorderSettings.ShowCursorClicks)
                    {
                        UpdateMouseClickHighlightImage();
                        // When no click images are available, none are mapped, but the delay and
                        // draw flag are still set. Left and right button presses share the same
                        // images.
                        if (mouseClickHighlightIds != null)
                        {
                            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.MouseInputType_LButtonDownCore] = mouseClickHighlightIds;
                            FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.dictMouseClickHighlightImagesIds[TMouseInputTypesCore.MouseInputType_RButtonDownCore] = mouseClickHighlightIds;
                        }
                        // Click highlights last 250 ms, and the cursor highlight is hidden while
                        // one is showing.
                        FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.i32MouseClickHighlightImageDelayMs = 250;
                        FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.bDrawMouseCursorHighlightWhenMouseClickHighlightIsActive = false;
                    }
                }
                else
                {
                    FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.RecordForm = TRecordMouseCursorFormCore.RecordMouseCursorForm_ImageDrawOnFrameCore;
                }
            }
            else
                FBRecorderSettingsCore.pMouseCursorCaptureParametersCore.RecordForm = TRecordMouseCursorFormCore.RecordMouseCursorForm_Disable_DontCaptureCore;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true");
            return InitRecorderResult.Success;
        }

        /// <summary>
        /// Adds the mic and PC endpoints to the settings using the first AAC encoder found. If none
        /// exists, no devices are added and the track-per-output flag is left as it was. Whether
        /// each source is on comes from scheduledTaskRecording when set, but endpoints, volumes and
        /// noise removal always come from app.recorderSettings.
        /// </summary>
        void InitRecorderSettingsAudio(TFBRecorderSettingsCore FBRecorderSettingsCore)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Audio
            // AAC audio encoder
            var vecTFBAudioEncoderInfoCores = TFBAudioEncoderParametersCore.EnumerateAACEncoders();

            if (vecTFBAudioEncoderInfoCores.Length > 0)
            {
                var fbAudioEncoderInfo = vecTFBAudioEncoderInfoCores[0];
                // Default audio encoder params
                FBRecorderSettingsCore.FBRecorderAudioSettingsCore.FBAudioEncoderParametersCore.EncoderInfo = fbAudioEncoderInfo;

                if (scheduledTaskRecording == null && app.recorderSettings.AudioMicEnabled ||
                    scheduledTaskRecording != null && scheduledTaskRecording.AudioMicEnabled)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio mic is enabled");
                    // Microphone
                    int vol = 100;
                    // An ASIO mic takes an absolute volume percentage. Any other mic uses 100 plus
                    // its gain. For example, a gain of -30 gives 70, and a gain of 0 gives 100,
                    // which adds no volume filter.
                    if (app.recorderSettings.AudioMicIsASIO)
                    {
                        vol = app.recorderSettings.AudioAsioVolumePercents;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio mic is ASIO, volume {0}", app.recorderSettings.AudioAsioVolumePercents);
                    }
                    else
                    {
                        vol += app.recorderSettings.AudioMicVolumeGainPercents;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio mic is common endpoint, volume gain {0}", app.recorderSettings.AudioMicVolumeGainPercents);
                    }

                    var micDesc = CreateAudioEndpointDesc(app.recorderSettings.AudioMicEndpoint, true, vol, app.recorderSettings.AudioMicRemoveNoise);
                    // An endpoint that cannot be found is only logged and skipped, so recording
                    // can go ahead without it.
                    if (micDesc != null)
                        FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(micDesc);
                    else
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find audio mic");
                }
                if (scheduledTaskRecording == null && app.recorderSettings.AudioPCEnabled ||
                    scheduledTaskRecording != null && scheduledTaskRecording.AudioPCEnabled)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Audio PC is enabled, volume {0}", app.recorderSettings.AudioPCVolumePercents);
                    // Playback
                    var pcDesc = CreateAudioEndpointDesc(app.recorderSettings.AudioPCEndpoint, false, app.recorderSettings.AudioPCVolumePercents);
                    if (pcDesc != null)
                        FBRecorderSettingsCore.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(pcDesc);
                    else
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find audio PC");
                }

                // When endpoints are not mixed, each audio device gets its own track.
                FBRecorderSettingsCore.bCreateTrackPerAudioOutput = !app.recorderSettings.MixAudioEndpoints;
            }
            else
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Unable to find AAC encoder");

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

    }


}

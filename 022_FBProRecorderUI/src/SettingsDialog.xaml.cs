/*
 * Shows and edits the recorder's settings in one dialog. The settings live in app.recorderSettings
 * and app.commonSettings, and the background-removal options live as fields on the main window.
 * The constructor runs SetupUI, which fills every combo box list, and LoadSettings then copies the
 * stored values into those controls, so SetupUI must run first or the selections have nothing to
 * match. Closing the dialog runs SaveSettings, which writes every control back, while a few
 * toggles (webcam flip, webcam HD, auto-update) write and apply their value on click instead. The
 * same dialog handles problem reports sent through the logging library, the update check and
 * download flow driven by IPC messages and a background task, and the license display.
 * bHoldSettingsChange is shared by the load steps and the immediate-apply click handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PrideVex;
using FBUtils;
using FBRecorderCore;
using FBTypesCore;
using FBProRecorderUI.Data;
using FBProRecorderUI.Properties;
using Newtonsoft.Json;
using BBLogLibraryCore;
using BBCustomControlsNew;

namespace FBProRecorderUI
{
    public partial class SettingsDialog : BBDialogBase
    {
        #region Properties

        /// <summary>
        /// Looks up the application's main window on every read and casts it with `as`; the members
        /// that use it assume that window is a MainWindow.
        /// </summary>
        public MainWindow mainWindow
        {
            get { return Application.Current.MainWindow as MainWindow; }
        }

        /// <summary>
        /// Pass-through to the main window's parameters; the webcam effect handlers and the
        /// developer-mode toggle work through it.
        /// </summary>
        public MainParams MainParams
        {
            get { return mainWindow.MainParams; }
        }

        /// <summary>
        /// Same main window lookup; gives access to the webcam preview, which the flip, HD and
        /// apply handlers change directly.
        /// </summary>
        RegionFrame regionFrame { get { return (Application.Current.MainWindow as MainWindow).regionFrame; } }

        /// <summary>
        /// Set to true while SetupUI and LoadSettings fill the controls; the immediate-apply click
        /// handlers check it and skip their work while it is true.
        /// </summary>
        bool bHoldSettingsChange;

        /// <summary>
        /// Captured once at construction; it supplies both settings objects and the IPC manager
        /// used for update, dev-mode and what's-new messages.
        /// </summary>
        App app = (App)Application.Current;

        #endregion

        #region Private Data Members

        /// <summary>
        /// Tags for the FPS combo; a stored FPS outside this list selects the nearest entry, e.g.
        /// 20 picks 24 (distance 4) over 15 (distance 5).
        /// </summary>
        readonly int[] FPSValues = { 6, 12, 15, 24, 30, 60 };
        /// <summary>
        /// Minute values for the auto-trimming combo; 1 gets the singular caption and the others
        /// the plural one.
        /// </summary>
        readonly int[] AutoTrimmingValues = { 1, 2, 5, 10, 15, 20, 25 };

        // Update
        bool IsUpdateAvailable = false;
        /// <summary>
        /// IsUpdateAvailable and IsUpdateDownloading are filled from the IPC status reply in
        /// RefreshUpdateStatus, and both keep their previous values when that reply times out.
        /// </summary>
        bool IsUpdateDownloading = false;
        /// <summary>
        /// Written by the background version check through out parameters; a non-empty version
        /// makes InitCheckForUpdates show the "ready" panel.
        /// </summary>
        string availableUpdateVersion = "";
        string availableUpdateUrl = "";
        /// <summary>
        /// True from the check button click until the background check's continuation runs; it
        /// blocks a second concurrent check and selects the "checking" panel.
        /// </summary>
        bool checkingForUpdate = false;

        // attached files
        class AttachedFileItem
        {
            /// <summary>
            /// Title is the bare file name shown in the attachment list; FilePath is the full path,
            /// used both to reject duplicates and as the file sent with the report.
            /// </summary>
            public string Title { get; set; }
            public string FilePath { get; set; }
        }
        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// InitializeComponent must run before SetupUI because SetupUI fills the named controls;
        /// stored values are not loaded here but by a later LoadSettings call.
        /// </summary>
        public SettingsDialog(Window owner)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            Owner = owner;
            SetupUI();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Public Properties
        public OnSettingCloseMode closeMode { get; private set; }
        #endregion

        #region Private Utility Functions

        /// <summary>
        /// btnClose is wired here, after the template is applied; setting DialogResult to true
        /// closes the dialog and marks it accepted.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (sender, e) =>
            {
                this.DialogResult = true;
            };
        }

        /// <summary>
        /// Relabels the "report logs for" combo by position: item i is treated as BBLogCollect
        /// value i, so the item order must match the enum order. Items beyond the counts array, and
        /// enum values not in the switch, keep their existing text. A count of 1 uses the
        /// one-session text; a count of 3 puts "3" into the sessions format, which is then inserted
        /// into the period text.
        /// </summary>
        private void UpdateLogCollect(int[] logCollectCount)
        {
            for (int i = 0; i < cbxReportLogsFor.Items.Count; i++)
            {
                ComboBoxItem item = cbxReportLogsFor.Items[i] as ComboBoxItem;
                if ((item != null) && (i < logCollectCount.Length))
                {
                    BBLogCollect collectType = (BBLogCollect)i;

                    string maxSessionString;
                    if (logCollectCount[i] == 1)
                        maxSessionString = Properties.Resources.one_session;
                    else
                        maxSessionString = string.Format(Properties.Resources.n_sessions, logCollectCount[i]);

                    switch (collectType)
                    {
                        case BBLogCollect.LastTwoSessions:
                            item.Content = String.Format(Properties.Resources.Last_two_sessions_p, maxSessionString);
                            break;
                        case BBLogCollect.LastDay:
                            item.Content = String.Format(Properties.Resources.Last_day_p, maxSessionString); ;
                            break;
                        case BBLogCollect.TwoDays:
                            item.Content = String.Format(Properties.Resources.Last_2_days_p, maxSessionString); ;
                            break;
                        case BBLogCollect.FiveDays:
                            item.Content = String.Format(Properties.Resources.Last_5_days_p, maxSessionString); ;
                            break;

                    }

                }
            }
        }

        private void SetupUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Held for the whole setup so the click handlers that apply settings immediately
            // ignore the initial control state.
            bHoldSettingsChange = true;

            lblVersion.Text = String.Format(Properties.Resources.Version_p, BBUtils.GetApplicationVersion(true));
            lblCopyright.Text = String.Format(Properties.Resources.Copyright_year_p, DateTime.Now.Year);

            this.cbxAutoTrimming.Items.Clear();
            foreach (int value in AutoTrimmingValues)
            {
                // Example: a value of 1 uses the Min_p format, and 5 uses Mins_p. The numeric
                // value is kept in Tag for saving and nearest-match lookup.
                string caption = String.Format(value > 1 ? Properties.Resources.Mins_p : Properties.Resources.Min_p, value);
                this.cbxAutoTrimming.Items.Add(new ComboBoxItem { Content = caption, Tag = value });
            }

            // Encoders, support lists and FPS items must all exist before LoadSettings tries to
            // select stored values in them.
            SetupVideoEncoders();
            SetupSupport();
            SetupLicenseDependent();

            // Last Logs Collection
            var logsFolderPath = BBLog.GetLogFolderPath(FBConst.CompanyName, FBConst.AppNameLongNS, FBConst.LogFolder);
            // Counts the logged sessions per collection period in the log folder so the report
            // combo can show how much each choice would send.
            var logCollectCount = BBLog.GetLogSessionsCountPerCollect(logsFolderPath);
            UpdateLogCollect(logCollectCount);

            UpdateLicenseUI();

            bHoldSettingsChange = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Also called from OnLicenseUpdated. Rebuilding creates new ComboBoxItem objects, so the
        /// old selection is remembered first and restored by matching its int Tag rather than by
        /// reference. On the first call nothing is selected yet, so nothing is restored.
        /// </summary>
        private void SetupLicenseDependent()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Setup FPS
            var curSelected = cbxFPS.SelectedItem;
            this.cbxFPS.Items.Clear();
            foreach (int value in FPSValues)
            {
                this.cbxFPS.Items.Add(new ComboBoxItem { Content = String.Format("{0} fps", value), Tag = value });
            }
            if (curSelected != null)
            {
                // If the previous tag is no longer in the list, FirstOrDefault returns null and
                // the selection is cleared.
                cbxFPS.SelectedItem = cbxFPS.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (int)x.Tag == (int)(curSelected as ComboBoxItem).Tag);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void SetupSupport()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The first entry returned is skipped, and the remaining names are shown one per line.
            var installed = FBStats.GetFBInstalledInfo();
            this.edtFBInstalled.Text = String.Join("\r\n", installed.Skip(1).Select(x => x.Name));

            // The support combos hold raw enum and number values rather than ComboBoxItems.
            // LoadSupportSettings therefore selects by value equality, and SaveSupportSettings
            // unboxes SelectedItem straight back to these exact types.
            cbRemoveBackgroundModel.Items.Clear();
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.BackgroundMattingV25);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.AdobeBackgroundMattingv2);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.MediaPipeSelfieSegmenter);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.ModnetPHOTOGRAPHIC_PORTRAIT_MATTING);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.ModnetWEBCAM_PORTRAIT_MATTING);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.ModnetSYNTHETIC_DIFFUSION_PORTRAIT_MATTING);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.ModnetDREDNETSOLIDBACKGROUND_PORTRAIT_MATTING);
            cbRemoveBackgroundModel.Items.Add(TFBNNModelNameIDCore.DeepLabV3_ResNet50);

            cbNNSubProvider.Items.Clear();
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.CPU);
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.GPU);
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.DML);
            cbNNSubProvider.Items.Add(TFBSubProviderTypeCore.AccelerateForP3DN);

            cbThreshold.Items.Clear();
            // These are boxed doubles, so a stored threshold is selected only if it equals one of
            // them exactly; otherwise the selection stays empty.
            cbThreshold.Items.Add(0.75);
            cbThreshold.Items.Add(0.20);
            cbThreshold.Items.Add(0.30);
            cbThreshold.Items.Add(0.40);
            cbThreshold.Items.Add(0.50);
            cbThreshold.Items.Add(0.60);
            cbThreshold.Items.Add(0.80);
            cbThreshold.Items.Add(0.90);

            cbEachNFrame.Items.Clear();
            cbEachNFrame.Items.Add(1);
            cbEachNFrame.Items.Add(2);
            cbEachNFrame.Items.Add(3);
            cbEachNFrame.Items.Add(4);
            cbEachNFrame.Items.Add(5);
            cbEachNFrame.Items.Add(6);
            cbEachNFrame.Items.Add(7);
            cbEachNFrame.Items.Add(8);

            // The kernel sizes offered are all odd numbers from 3 to 55; the box-blur list below
            // uses the same values.
            cbMaskBlurKernelSize.Items.Clear();
            cbMaskBlurKernelSize.Items.Add(3);
            cbMaskBlurKernelSize.Items.Add(5);
            cbMaskBlurKernelSize.Items.Add(7);
            cbMaskBlurKernelSize.Items.Add(9);
            cbMaskBlurKernelSize.Items.Add(11);
            cbMaskBlurKernelSize.Items.Add(15);
            cbMaskBlurKernelSize.Items.Add(19);
            cbMaskBlurKernelSize.Items.Add(25);
            cbMaskBlurKernelSize.Items.Add(31);
            cbMaskBlurKernelSize.Items.Add(37);
            cbMaskBlurKernelSize.Items.Add(45);
            cbMaskBlurKernelSize.Items.Add(55);

            cbBlurIterations.Items.Clear();
            cbBlurIterations.Items.Add(1);
            cbBlurIterations.Items.Add(2);
            cbBlurIterations.Items.Add(3);
            cbBlurIterations.Items.Add(4);
            cbBlurIterations.Items.Add(5);
            cbBlurIterations.Items.Add(6);
            cbBlurIterations.Items.Add(7);
            cbBlurIterations.Items.Add(8);

            cbBlurSigma.Items.Clear();
            // Sigma choices are enum members rather than numbers; they are saved back with an
            // unboxing cast to TGaussianBlurSigmaCore.
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Sigma15);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Sigma20);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Sigma25);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Sigma30);
            cbBlurSigma.Items.Add(TGaussianBlurSigmaCore.Sigma35);

            cbBoxBlurKernelSize.Items.Clear();
            cbBoxBlurKernelSize.Items.Add(3);
            cbBoxBlurKernelSize.Items.Add(5);
            cbBoxBlurKernelSize.Items.Add(7);
            cbBoxBlurKernelSize.Items.Add(9);
            cbBoxBlurKernelSize.Items.Add(11);
            cbBoxBlurKernelSize.Items.Add(15);
            cbBoxBlurKernelSize.Items.Add(19);
            cbBoxBlurKernelSize.Items.Add(25);
            cbBoxBlurKernelSize.Items.Add(31);
            cbBoxBlurKernelSize.Items.Add(37);
            cbBoxBlurKernelSize.Items.Add(45);
            cbBoxBlurKernelSize.Items.Add(55);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adds the encoder info objects themselves as items. MPEG4 Part 2 encoders are listed only
        /// when IsX264ExeExists reports true; every other encoder type is always listed.
        /// </summary>
        private void SetupVideoEncoders()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var bMpeg4Part2EncoderSupported = mainWindow.IsX264ExeExists();
            cbxVideoCodec.Items.Clear();
            foreach (var encoderInfo in mainWindow.videoEncoders)
            {
                if (encoderInfo.FBVideoEncoderType == TFBVideoEncoderTypeCore.MPEG4Part2)
                {
                    if (bMpeg4Part2EncoderSupported)
                        cbxVideoCodec.Items.Add(encoderInfo);
                }
                else
                    cbxVideoCodec.Items.Add(encoderInfo);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Linear scan for the item whose numeric Tag is closest to value. Tags may be ints (lists
        /// built here) or strings (for example the quality list, whose items are not built here).
        /// The strict &lt; keeps the first item on a tie: FPS 27 is 3 away from both 24 and 30, so
        /// 24 wins. An empty combo returns null.
        /// </summary>
        private ComboBoxItem GetComboItemNearByTag(ComboBox cbx, int value)
        {
            ComboBoxItem found = null;
            int foundDiff = Int32.MaxValue;
            foreach (var item in cbx.Items)
            {
                var tagValue = (item as ComboBoxItem).Tag;
                var intValue = (tagValue is int) ? (int)tagValue : Int32.Parse(tagValue as string);
                var currDiff = Math.Abs(intValue - value);
                if (currDiff < foundDiff)
                {
                    foundDiff = currDiff;
                    found = item as ComboBoxItem;
                }
            }
            return found;
        }

        /// <summary>
        /// Items are separate encoder info objects, so the preferred encoder is found by type, name
        /// and hardware flag together. When it is not listed (for example an MPEG4 Part 2 encoder
        /// filtered out above), the first item is selected instead.
        /// </summary>
        private void LoadVideoEncoder()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var preferredEncoder = mainWindow.GetPreferredH264Encoder(true);
            cbxVideoCodec.SelectedItem = cbxVideoCodec.Items.Cast<TVideoEncoderInfoCore>().FirstOrDefault(x => x.FBVideoEncoderType == preferredEncoder.FBVideoEncoderType && x.sName == preferredEncoder.sName && x.bHardware == preferredEncoder.bHardware);
            if ((cbxVideoCodec.Items.Count > 0) && (cbxVideoCodec.SelectedIndex == -1))
                cbxVideoCodec.SelectedIndex = 0;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies every stored setting into its control. It relies on SetupUI having already filled
        /// the item lists, and it holds the settings-change flag for the whole load.
        /// </summary>
        internal void LoadSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bHoldSettingsChange = true;

            LoadVideoEncoder();

            cbxFPS.SelectedItem = GetComboItemNearByTag(cbxFPS, app.recorderSettings.FPS);
            tbAutoTrimmingEnabled.IsChecked = app.recorderSettings.AutoTrimmingEnabled;
            cbxAutoTrimming.SelectedItem = GetComboItemNearByTag(cbxAutoTrimming, app.recorderSettings.AutoTrimmingMinutes);
            cbSeparateTrackPerMonitor.IsChecked = app.recorderSettings.ScreenCaptureTrackPerMonitor;

            // Stored inverted: the toggle shows "separate tracks" while the setting records
            // whether audio endpoints are mixed, and SaveSettings inverts it back.
            tbAudioInSeparateTracks.IsChecked = !app.recorderSettings.MixAudioEndpoints;
            cbWriteRecoveryInfo.IsChecked = app.recorderSettings.WriteRecoveryInfo;
            cbGMUseSurfacePool.IsChecked = app.recorderSettings.GMUseSurfacePool;
            tbSnapRegionDragging.IsChecked = app.recorderSettings.SnapRegionDragging;
            tbUseVideoEncoderHardware.IsChecked = app.recorderSettings.UseVideoEncoderHardware;
            cbVideoCaptureSeparateTrack.IsChecked = app.recorderSettings.VideoCaptureTrackPerDevice;
            tbWebcamFlipImage.IsChecked = app.recorderSettings.VideoCaptureFlipImageHorz;
            tbWebcamEnableHD.IsChecked = app.recorderSettings.VideoCaptureEnableHD;

            tbSoundMicRemoveNoise.IsChecked = app.recorderSettings.AudioMicRemoveNoise;

            cbxVideoQuality.SelectedItem = GetComboItemNearByTag(cbxVideoQuality, app.recorderSettings.VideoEncoderQuality);

            // The selected index equals the BBLogLevel value, so the combo's item order must
            // follow the enum order; SaveSettings casts the index back.
            cbxLogLevel.SelectedIndex = (int)app.commonSettings.LogLevel;

            // The device level is multiplied by 100 before it is handed to the main window's
            // slider setter; the percent label is then refreshed from this dialog's slider.
            if (mainWindow.smSoundSrcMic.AudioInfo != null)
                mainWindow.SetMicSliderPositionUsingGain(mainWindow.smSoundSrcMic.AudioInfo.Level * 100);
            UpdateMicVolume();

            // Hotkeys are stored as strings and converted to gestures for the four hotkey
            // controls; SaveSettings converts them back.
            hkStartStop.Value = BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyStartStop);
            hkPauseResume.Value = BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyPauseResume);
            hkRestart.Value = BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyRestart);
            hkDiscard.Value = BBKeyGesture.StringToKeyGesture(app.recorderSettings.HotkeyDiscard);

            edtSaveFolder.Text = app.recorderSettings.SavePath;
            tbShowCountdown.IsChecked = app.recorderSettings.ShowCountdown;
            tbHideToolbarFullscreen.IsChecked = app.recorderSettings.HideToolbarFullscreen;
            tbCheckForUpdates.IsChecked = app.commonSettings.AutoUpdateAllowed;
            tbSendAnonymousData.IsChecked = app.commonSettings.UsageDataAllowed;
            cbDebugParametersViewerEnabled.IsChecked = app.recorderSettings.DebugParametersViewerEnabled;
            cbMultiTrackCursor.IsChecked = app.recorderSettings.MultiTrackCursor;
            cbUseDuplicationAPIFallbackSync.IsChecked = app.recorderSettings.UseDuplicationAPIFallbackSync;
            cbUseMpeg4Part2Encoder.IsChecked = app.recorderSettings.UseMpeg4Part2Encoder;
            cbPrecheckMousePositionForDuplicationAPI.IsChecked = app.recorderSettings.PrecheckMousePositionForDuplicationAPI;

            // Background-removal options are loaded last, while the hold flag is still set.
            LoadSupportSettings();
            bHoldSettingsChange = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Reverse of LoadSettings. Combo values are written only when something is selected, so an
        /// empty combo keeps the old setting. The toggles read IsChecked.Value and assume two-state
        /// toggles. Webcam flip, webcam HD and auto-update are not written here because their click
        /// handlers already stored them.
        /// </summary>
        private void SaveSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (cbxVideoCodec.SelectedItem != null)
            {
                var videoEncoder = cbxVideoCodec.SelectedItem as TVideoEncoderInfoCore;
                app.recorderSettings.VideoEncoderType = videoEncoder.FBVideoEncoderType;
                app.recorderSettings.VideoEncoderName = videoEncoder.sName;
                app.recorderSettings.IsVideoEncoderHardware = videoEncoder.bHardware;
            }
            if (cbxFPS.SelectedItem != null)
            {
                app.recorderSettings.FPS = (int)(cbxFPS.SelectedItem as ComboBoxItem).Tag;
            }
            app.recorderSettings.AutoTrimmingEnabled = tbAutoTrimmingEnabled.IsChecked.Value;
            if (cbxAutoTrimming.SelectedItem != null)
            {
                app.recorderSettings.AutoTrimmingMinutes = (int)(cbxAutoTrimming.SelectedItem as ComboBoxItem).Tag;
            }
            app.recorderSettings.ScreenCaptureTrackPerMonitor = cbSeparateTrackPerMonitor.IsChecked.Value;
            app.recorderSettings.MixAudioEndpoints = !tbAudioInSeparateTracks.IsChecked.Value;
            app.recorderSettings.WriteRecoveryInfo = cbWriteRecoveryInfo.IsChecked.Value;
            app.recorderSettings.GMUseSurfacePool = cbGMUseSurfacePool.IsChecked.Value;
            app.recorderSettings.SnapRegionDragging = tbSnapRegionDragging.IsChecked.Value;
            app.recorderSettings.UseVideoEncoderHardware = tbUseVideoEncoderHardware.IsChecked.Value;
            app.recorderSettings.VideoCaptureTrackPerDevice = cbVideoCaptureSeparateTrack.IsChecked.Value;

            app.recorderSettings.AudioMicRemoveNoise = tbSoundMicRemoveNoise.IsChecked.Value;

            // Quality tags are strings and are parsed here; this line assumes a quality item is
            // selected.
            app.recorderSettings.VideoEncoderQuality = int.Parse((cbxVideoQuality.SelectedItem as ComboBoxItem).Tag as string);

            // The logger level is reapplied only when it actually changes, and the change is
            // logged before it takes effect.
            var newLevel = (BBLogLevel)cbxLogLevel.SelectedIndex; ;
            if (newLevel != app.commonSettings.LogLevel)
            {
                app.commonSettings.LogLevel = newLevel;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Set LogLevel to {0}", app.commonSettings.LogLevel);
                BBLog.SetLevel(app.commonSettings.LogLevel);
            }

            app.recorderSettings.HotkeyStartStop = BBKeyGesture.KeyGestureToString(hkStartStop.Value);
            app.recorderSettings.HotkeyPauseResume = BBKeyGesture.KeyGestureToString(hkPauseResume.Value);
            app.recorderSettings.HotkeyRestart = BBKeyGesture.KeyGestureToString(hkRestart.Value);
            app.recorderSettings.HotkeyDiscard = BBKeyGesture.KeyGestureToString(hkDiscard.Value);

            // Only a changed folder is assigned back to SavePath.
            if (app.recorderSettings.SavePath != edtSaveFolder.Text)
            {
                app.recorderSettings.SavePath = edtSaveFolder.Text;
            }
            app.recorderSettings.ShowCountdown = tbShowCountdown.IsChecked.Value;
            app.recorderSettings.HideToolbarFullscreen = tbHideToolbarFullscreen.IsChecked.Value;
            app.commonSettings.UsageDataAllowed = tbSendAnonymousData.IsChecked.Value;

            app.recorderSettings.DebugParametersViewerEnabled = cbDebugParametersViewerEnabled.IsChecked.Value;
            // Also copied into the main window's global data so the running recorder picks it up
            // without reloading settings.
            mainWindow.pFBGlobalData.DebugParametersViewerEnabled = app.recorderSettings.DebugParametersViewerEnabled;

            app.recorderSettings.MultiTrackCursor = cbMultiTrackCursor.IsChecked.Value;
            app.recorderSettings.UseDuplicationAPIFallbackSync = cbUseDuplicationAPIFallbackSync.IsChecked.Value;
            app.recorderSettings.UseMpeg4Part2Encoder = cbUseMpeg4Part2Encoder.IsChecked.Value;
            app.recorderSettings.PrecheckMousePositionForDuplicationAPI = cbPrecheckMousePositionForDuplicationAPI.IsChecked.Value;

            SaveSupportSettings();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Selects by value equality with the main window's current fields; a value missing from a
        /// list leaves that combo with no selection.
        /// </summary>
        private void LoadSupportSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            cbRemoveBackgroundModel.SelectedItem = mainWindow.removeBackgroundModel;
            cbNNSubProvider.SelectedItem = mainWindow.removeBackgroundSubProvider;
            cbThreshold.SelectedItem = mainWindow.removeBackgroundThreshold;
            cbEachNFrame.SelectedItem = mainWindow.removeBackgroundEachNFrame;

            cbMaskBlurKernelSize.SelectedItem = mainWindow.removeBackgroundMaskBlurKernelSize;
            cbBlurIterations.SelectedItem = mainWindow.removeBackgroundBlurIterations;
            cbBlurSigma.SelectedItem = mainWindow.removeBackgroundBlurSigma;
            cbBoxBlurKernelSize.SelectedItem = mainWindow.removeBackgroundBoxBlurKernelSize;
            cbBlurMask.IsChecked = mainWindow.removeBackgroundBlurMask;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Each unboxing cast requires the matching combo to hold a selection of exactly the listed
        /// type. It runs on close and also from the webcam Apply button, before the preview
        /// restarts.
        /// </summary>
        private void SaveSupportSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            mainWindow.removeBackgroundModel = (TFBNNModelNameIDCore)cbRemoveBackgroundModel.SelectedItem;

            mainWindow.removeBackgroundSubProvider = (TFBSubProviderTypeCore)cbNNSubProvider.SelectedItem;
            mainWindow.removeBackgroundThreshold = (double)cbThreshold.SelectedItem;
            mainWindow.removeBackgroundEachNFrame = (int)cbEachNFrame.SelectedItem;
            mainWindow.removeBackgroundMaskBlurKernelSize = (int)cbMaskBlurKernelSize.SelectedItem;
            mainWindow.removeBackgroundBlurIterations = (int)cbBlurIterations.SelectedItem;
            mainWindow.removeBackgroundBlurSigma = (TGaussianBlurSigmaCore)cbBlurSigma.SelectedItem;
            mainWindow.removeBackgroundBoxBlurKernelSize = (int)cbBoxBlurKernelSize.SelectedItem;
            mainWindow.removeBackgroundBlurMask = cbBlurMask.IsChecked.Value;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion /Private Utility Functions

        #region Private Event Handlers

        /// <summary>
        /// Forwarded to the main window only after the dialog is loaded, so value changes made
        /// while the XAML initializes do not reach the main window's handler.
        /// </summary>
        private void slMicVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.IsLoaded)
                mainWindow.slMicVolume_ValueChanged(sender, e);
        }

        /// <summary>
        /// The label shows the slider value divided by 1.5 and rounded to a whole number: 150 shows
        /// "100%", and 100 shows "67%" (66.67 rounded).
        /// </summary>
        internal void UpdateMicVolume()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            lblMicVolume.Text = String.Format("{0:0}%", slMicVolume.Value / 1.5);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// When a hotkey gets a real key (VKey not 0), the first other hotkey with the same key and
        /// modifiers is cleared to VKey 0 with no modifiers. For example, setting Restart to
        /// Ctrl+F9 clears StartStop if it was Ctrl+F9. A cleared hotkey never clears others, so
        /// several may be empty at once.
        /// </summary>
        private void CheckHotkeyValue(BBHotKey hotkey)
        {
            BBHotKey[] all = new[] { hkStartStop, hkPauseResume, hkRestart, hkDiscard };

            if (hotkey.Value.VKey != 0)
            {
                foreach (var item in all)
                {
                    if ((item != hotkey) && (item.Value.VKey == hotkey.Value.VKey) && (item.Value.Modifiers == hotkey.Value.Modifiers))
                    {
                        item.Value = new BBKeyGesture(0, ModifierKeys.None, false);
                        break;
                    }
                }
            }
        }

        private void Hotkey_ValueChanged(object sender, RoutedEventArgs e)
        {
            CheckHotkeyValue(sender as BBHotKey);
        }

        /// <summary>
        /// Saves on every close, however the dialog was closed.
        /// </summary>
        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SaveSettings();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The effect comes from the DataContext of the clicked element, which belongs to that
        /// effect's template row.
        /// </summary>
        private void CloseWebcamEffect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var item = (sender as FrameworkElement).DataContext as FBWebcamEffectItem;
            MainParams.RemoveWebcamEffect(item);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The list holds a placeholder item of kind AddNew: clicking it creates a new effect, and
        /// clicking any other item selects it.
        /// </summary>
        private void AddWebcamEffect_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var item = (sender as FrameworkElement).DataContext as FBWebcamEffectItem;
            if (item.Kind == FBWebcamEffectKind.AddNew)
                MainParams.AddWebcamEffect();
            else
                MainParams.SelectedWebcamEffect = item;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Opens the folder dialog starting from path and returns whatever path the dialog leaves
        /// in the ref argument.
        /// </summary>
        public static string SelectFolder(string path)
        {
            BBUtils.OpenFolderDialog(ref path, null);
            return path;
        }

        private void btnSaveFolder_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            edtSaveFolder.Text = SelectFolder(edtSaveFolder.Text);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnGoToFAQs_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBUtils.NavigateWeb(FBCommon.HelpLink);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shift+click on the Help tab toggles developer mode and posts the new state to the IPC
        /// hub so the other side follows it.
        /// </summary>
        private void HelpTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
            {
                MainParams.DevMode = !MainParams.DevMode;
                app.ipcManager.PostObject((int)FBIPCMessageTypes.SetDevMode, new FBIPCSetDevMode(MainParams.DevMode), FBConst.IPCHubName, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as the combos inside the tabs, so
        /// only changes raised by the tab control itself reset the tabs.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (e.Source != tabControl)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, incorrect e.Source");
                return;
            }

            ResetTabs();

            var item = (sender as TabControl).SelectedItem as TabItem;
            if (item != null)
                item.Focus();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            ResetTabs();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Unchecks the report toggle so the problem-report view is closed. When the About tab is
        /// showing, the update status is also refreshed, which makes an IPC request with a 5-second
        /// timeout.
        /// </summary>
        private void ResetTabs()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            tbReportProblem.IsChecked = false;

            if (tabAbout.IsSelected)
                InitCheckForUpdates();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A report needs a non-blank, well-formed email and non-whitespace text; otherwise an
        /// error is shown and nothing is sent. The parameters are serialized to JSON and handed to
        /// BBLog.Notify. The success message is shown as soon as that call returns, and then the
        /// form is reset.
        /// </summary>
        private void btnReportSend_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (String.IsNullOrWhiteSpace(edtReportEmail.Text) || !BBUtils.IsValidEmail(edtReportEmail.Text) || string.IsNullOrEmpty(edtReportText.Text.Trim()))
            {
                BBDialog.Show(Properties.Resources.Your_report_is_incomplete, Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, incorrect data");
                return;
            }

            // Lets the log server process bring its window to the foreground; a failure is only
            // logged and sending continues.
            if (!BBUtils.win32AllowSetForegroundWindow(BBLog.GetServer()))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed win32AllowSetForegroundWindow");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Prepare log options");

            // Send Logs
            var sendLogParams = new BBSendLogParams();
            sendLogParams.NoDialog = true;
            sendLogParams.NoProgress = true;
            sendLogParams.ErrorsOnly = true;
            sendLogParams.Email = edtReportEmail.Text;
            sendLogParams.Subject = FBConst.AppNameLong + " report - " + edtReportEmail.Text;
            sendLogParams.Text = edtReportText.Text;
            // The selected index is cast to BBLogCollect, using the same order that
            // UpdateLogCollect assumes.
            sendLogParams.LogCollect = (BBLogCollect)cbxReportLogsFor.SelectedIndex;
            // Only the full paths of the attached items are sent.
            sendLogParams.AttachedFiles = ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Select(x => x.FilePath).ToArray();
            // Appends the app version, license key and owner email, the guest flag and the
            // hardware id. The null-conditional reads leave a field empty when there is no license
            // data.
            sendLogParams.TextBottom = $"Sent from:\r\nFlashback Pro: v{BBUtils.GetApplicationVersion()}\r\nLicenseId: {FBCommon.LicenseDetails?.LicenceInfo?.Key}\r\nLicense OwnerEmail: {FBCommon.LicenseDetails?.LicenceInfo?.OwnerEmail}\r\nIsGuest: {FBCommon.IsLicenseLimited}\r\nHWID: {BBHardwareId.LongValue}";
            var param = JsonConvert.SerializeObject(sendLogParams);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Send logs");

            BBLog.Notify(BBLogNotify.SendLog, param);

            btnReportSend.IsEnabled = false;
            BBDialog.Show(Properties.Resources.Your_logs_have_been_sent, Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Success, this);

            edtReportEmail.Text = "";
            edtReportText.Text = "";
            // Resets the form to its default log period and clears the attachments;
            // UpdateAttachedFileUI then re-enables the attach button.
            cbxReportLogsFor.SelectedIndex = (int)BBLogCollect.LastDay;
            ctrlAttachedFiles.Items.Clear();
            UpdateAttachedFileUI();
            btnReportSend.IsEnabled = true;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stores the horizontal flag, then combines it with the stored vertical flag: both set
        /// gives Both, only vertical gives Vertical, only horizontal gives Horizontal, and neither
        /// gives None. The result is applied to the live preview at once.
        /// </summary>
        private void tbWebcamFlipImage_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!this.bHoldSettingsChange)
            {
                app.recorderSettings.VideoCaptureFlipImageHorz = tbWebcamFlipImage.IsChecked.Value;

                var flipType = TFBFlipTypesCore.None;
                if (app.recorderSettings.VideoCaptureFlipImageHorz && app.recorderSettings.VideoCaptureFlipImageVert)
                    flipType = TFBFlipTypesCore.Both;
                else if (app.recorderSettings.VideoCaptureFlipImageVert)
                    flipType = TFBFlipTypesCore.Vertical;
                else if (app.recorderSettings.VideoCaptureFlipImageHorz)
                    flipType = TFBFlipTypesCore.Horizontal;
                regionFrame.webcamPreviewControl.ChangeFlipType(flipType);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Written immediately rather than in SaveSettings.
        /// </summary>
        private void tbCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            app.commonSettings.AutoUpdateAllowed = tbCheckForUpdates.IsChecked.Value;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Asks the IPC hub for the download state with a 5-second timeout. A null reply is logged
        /// and leaves both flags at their previous values.
        /// </summary>
        private void RefreshUpdateStatus()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var result = app.ipcManager.Send((int)FBIPCMessageTypes.Update_GetStatus, null, FBConst.IPCHubName, true, TimeSpan.FromSeconds(5));
            if (result != null)
            {
                var status = result.MessageAs<FBIPCUpdate_Status>();

                IsUpdateAvailable = status.IsAvailable;
                IsUpdateDownloading = status.IsDownloading;
            }
            else
                BBLog.Error(MethodBase.GetCurrentMethod(), "Timeout!!!");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Collapses all four update panels and then shows exactly one, in priority order:
        /// checking, downloading, a known available version, or the check button. The "ready" panel
        /// depends on availableUpdateVersion from the local check, not on IsUpdateAvailable from
        /// the hub.
        /// </summary>
        private void InitCheckForUpdates()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            pnlUpdateCheck.Visibility = Visibility.Collapsed;
            lblUpdateUpToDate.Visibility = Visibility.Collapsed;
            pnlUpdateChecking.Visibility = Visibility.Collapsed;
            pnlUpdateReady.Visibility = Visibility.Collapsed;

            RefreshUpdateStatus();

            if (checkingForUpdate)
            {
                pnlUpdateChecking.Visibility = Visibility.Visible;
                lblUpdateChecking.Text = Properties.Resources.Checking_d;
            }
            else
                if (IsUpdateDownloading)
            {
                pnlUpdateChecking.Visibility = Visibility.Visible;
                // The downloading text starts at 0%; UpdateProgress raises the percentage as
                // progress reports arrive.
                UpdateDownloadingLabel(0);
            }
            else if (!String.IsNullOrEmpty(availableUpdateVersion))
            {
                pnlUpdateReady.Visibility = Visibility.Visible;
                lblVersionAvailable.Text = String.Format(Properties.Resources.Version_n_is_available, availableUpdateVersion);
            }
            else
            {
                pnlUpdateCheck.Visibility = Visibility.Visible;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateDownloadingLabel(int perc)
        {
            lblUpdateChecking.Text = String.Format(Properties.Resources.Downloading_update_perc, perc);
        }

        /// <summary>
        /// OK posts a restart request to the hub and closes the dialog with DialogResult true;
        /// "Later" leaves the dialog open.
        /// </summary>
        private void PromptUpdate()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBDialogOptions options = new BBDialogOptions
            {
                Owner = this,
                Caption = Properties.Resources.Download_complete,
                Text = Properties.Resources.Restart_Flashback_to_install_updates,
                Button1Name = Properties.Resources.Restart_Now,
                Button2Name = Properties.Resources.Later,
                Buttons = BBMessageBoxButtons.OKCancel
            };
            var confirmResult = BBDialog.Show(options);

            if (confirmResult == BBDialogResult.OK)
            {
                app.ipcManager.Post((int)FBIPCMessageTypes.Update_Restart, null, FBConst.IPCHubName, true);

                DialogResult = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CheckForUpdate_Complete()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // BeginInvoke queues the refresh on the dialog's UI thread, so the caller does not
            // need to be on it. The restart prompt opens only if the About tab is showing.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                InitCheckForUpdates();

                // dialog automatically on download
                if (IsUpdateAvailable && tabAbout.IsSelected)
                {
                    PromptUpdate();
                }
            }));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A completed download triggers the refresh and prompt. An in-progress report only updates
        /// the label, which touches the control directly, so those calls must come on the UI
        /// thread.
        /// </summary>
        internal void UpdateProgress(bool isCompleted, int progressPerc)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (isCompleted)
            {
                CheckForUpdate_Complete();
            }
            else
            {
                UpdateDownloadingLabel(progressPerc);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Refreshes the status first. If nothing is downloading and no update is ready, a download
        /// is started and the panels are refreshed to show it; if an update is ready, the restart
        /// prompt opens; while a download runs, only the refresh happens.
        /// </summary>
        private void btnUpdateDownload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitCheckForUpdates();

            if (!IsUpdateDownloading && !IsUpdateAvailable)
            {
                app.ipcManager.Send((int)FBIPCMessageTypes.Update_StartDownload, null, FBConst.IPCHubName, true);
                InitCheckForUpdates();
            }
            else if (IsUpdateAvailable)
                PromptUpdate();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The flag is set before the background task starts. The task writes the version and URL
        /// fields through out parameters, and its continuation clears the flag on a pool thread
        /// before queuing the UI refresh.
        /// </summary>
        private void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!checkingForUpdate)
            {
                checkingForUpdate = true;
                Task.Run<bool>(() =>
                {
                    return FBCommon.IsNewVersionAvailable(out availableUpdateVersion, out availableUpdateUrl);
                }).ContinueWith(task =>
                {
                    checkingForUpdate = false;
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // InitCheckForUpdates collapses lblUpdateUpToDate, so the "up to date"
                        // label has to be shown after it, when the check found no new version.
                        InitCheckForUpdates();
                        if (!task.Result)
                            lblUpdateUpToDate.Visibility = Visibility.Visible;
                    }));
                });

                // Runs right after the task starts, while the flag is still true, so the
                // "checking" panel appears at once.
                InitCheckForUpdates();
            }
            else
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Already check for update");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Removes the clicked attachment, found through its row's DataContext, and re-enables the
        /// attach button if the count drops below the limit.
        /// </summary>
        private void CloseAttachedFile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var item = (sender as FrameworkElement).DataContext as AttachedFileItem;
            ctrlAttachedFiles.Items.Remove(item);
            UpdateAttachedFileUI();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Compares full paths to reject a file that is already attached. A file is accepted only
        /// if constructing a BitmapImage from it does not throw; otherwise the exception is logged
        /// and an error is shown.
        /// </summary>
        private void btnReportAttachFile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            OpenFileDialog od = new OpenFileDialog();
            od.Title = Properties.Resources.Select_image;
            od.Filter = Properties.Resources.Dialog_image_filter;
            var result = od.ShowDialog();
            if (result == true)
            {
                if (ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Any(x => x.FilePath == System.IO.Path.GetFullPath(od.FileName)))
                {
                    BBDialog.Show(Properties.Resources.This_file_is_already_attached, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.None, this);
                }
                else
                {
                    bool bIsImage = false;
                    try
                    {
                        BitmapImage bimg = new BitmapImage(new Uri(od.FileName));
                        bIsImage = true;
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                    }
                    if (bIsImage)
                    {
                        var path = System.IO.Path.GetFullPath(od.FileName);
                        ctrlAttachedFiles.Items.Add(new AttachedFileItem { Title = System.IO.Path.GetFileName(path), FilePath = path });
                        UpdateAttachedFileUI();
                    }
                    else
                        BBDialog.Show(Properties.Resources.Failed_loading_image, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Caps attachments at three: with 2 attached the button stays enabled, and with 3 it is
        /// disabled.
        /// </summary>
        private void UpdateAttachedFileUI()
        {
            btnReportAttachFile.IsEnabled = ctrlAttachedFiles.Items.Count < 3;
        }
        #endregion

        #region License

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.LicenseFaqsLink);
        }

        /// <summary>
        /// Clicking the icon reuses the hyperlink handler, which ignores its arguments.
        /// </summary>
        private void FBPackIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Hyperlink_Click(null, null);
        }

        /// <summary>
        /// Company license keys are displayed through BBUtils.SecureKey with 4 as its second
        /// argument, and other keys are shown as stored. The maintenance row is hidden when there
        /// is no id. gridLicenseAdd and gridLicenseExists depend on the same Unknown status test
        /// with opposite results, so exactly one of them is visible.
        /// </summary>
        private void UpdateLicenseUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (FBCommon.LicenseDetails?.LicenceInfo?.IsCompany == true)
                edtLicenseKey.Text = BBUtils.SecureKey(FBCommon.LicenseDetails?.LicenceInfo?.Key, 4);
            else
                edtLicenseKey.Text = FBCommon.LicenseDetails?.LicenceInfo?.Key;
            edtMaintenanceId.Text = FBCommon.MaintenanceId;

            gridMaintenanceId.Visibility = String.IsNullOrEmpty(FBCommon.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;
            gridLicenseAdd.Visibility = FBCommon.LicenseStatus != RegSysLicenceStatus.Unknown ? Visibility.Visible : Visibility.Collapsed;
            gridLicenseExists.Visibility = FBCommon.LicenseStatus == RegSysLicenceStatus.Unknown ? Visibility.Visible : Visibility.Collapsed;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The FPS list is rebuilt, keeping its selection, before the license fields are refreshed.
        /// </summary>
        internal void OnLicenseUpdated()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SetupLicenseDependent();
            UpdateLicenseUI();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Company keys are unformatted, cut to their first 12 characters when longer, and
        /// reformatted before copying; for example a 16-character unformatted key is copied as its
        /// first 12 characters. Other keys are copied as stored. A blocked clipboard shows an
        /// error.
        /// </summary>
        private void btnLicenseCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var licenseInfo = FBCommon.LicenseDetails?.LicenceInfo?.Key;
            if (FBCommon.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                licenseInfo = CDSLicense.UnformatLicenseKey(FBCommon.LicenseDetails?.LicenceInfo?.Key);
                if (licenseInfo.Length > 12)
                    licenseInfo = CDSLicense.FormatLicenseKey(licenseInfo.Substring(0, 12));
            }
            if (!BBUtils.TryCopyToClipboard(licenseInfo))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnMaintenanceIdCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!BBUtils.TryCopyToClipboard(FBCommon.MaintenanceId))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The dialog's center is read on the UI thread before Task.Run, because window position
        /// and size can only be read there. The dialog stays disabled while license entry runs on a
        /// pool thread. Dispatcher.Invoke then re-enables it and brings the main window forward
        /// through its tray handler.
        /// </summary>
        private void btnLicenseAdd_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var dialogCenter = new Point(this.Left + ActualWidth / 2, this.Top + ActualHeight / 2);
            this.IsEnabled = false;
            Task.Run(() =>
            {
                app.EnterLicense(dialogCenter);
                this.Dispatcher.Invoke(() =>
                {
                    this.IsEnabled = true;
                    mainWindow.trayShowFlashBack_Click(null, null);
                });
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Pushes the background-removal options to the main window first so the preview restarts
        /// with them. A progress dialog with an endless bar and no Cancel button then waits until
        /// the preview finishes restarting.
        /// </summary>
        private void btnApplyWebcamOptions_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SaveSupportSettings();

            BBProgressDialogOptions options = new BBProgressDialogOptions
            {
                Caption = mainWindow.Title,
                Text = $"Applying, please wait",
                InfiniteProgress = true,
                HideCancel = true
            };
            var dlg = BBProgressDialog.Create(options);

            regionFrame.RestartWebcamPreview();

            dlg.ShowWithAsyncTask((dlg2, prm) =>
            {
                regionFrame.webcamPreviewControl.WaitForStateComplete(true);
                return true;
            }, null);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stores the HD choice immediately and restarts the preview so it takes effect; this is
        /// skipped while the hold flag is set.
        /// </summary>
        private void tbWebcamEnableHD_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!this.bHoldSettingsChange)
            {
                app.recorderSettings.VideoCaptureEnableHD = tbWebcamEnableHD.IsChecked.Value;

                regionFrame.RestartWebcamPreview();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Hyperlink_Click_1(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.WebcamRequirementsHelpLink);
        }

        #endregion

        /// <summary>
        /// Opens the upgrade page, passing a fixed tag string.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            FBCommon.GoToUpgradeLink("fbex7autotrim");
        }

        /// <summary>
        /// Clicking a background image selects that effect through the DataContext of the clicked
        /// element.
        /// </summary>
        private void gridBackgroundImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var item = (sender as FrameworkElement).DataContext as FBWebcamEffectItem;
            MainParams.SelectedWebcamEffect = item;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Adds a new effect, the same action as clicking the AddNew placeholder.
        /// </summary>
        private void btnImportBackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MainParams.AddWebcamEffect();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The dialog stays disabled while a pool thread lets the other process take the foreground
        /// and sends the show request. Dispatcher.Invoke re-enables the dialog on the UI thread
        /// afterwards.
        /// </summary>
        private void hlSeeWhatsNew_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            this.IsEnabled = false;
            Task.Run(() =>
            {
                FBCommon.IPCClientAllowSetForegroundWindow(app.ipcManager, FBConst.IPCHubName);
                app.ipcManager.SendObject((int)FBIPCMessageTypes.ShowWhatsNew, new FBIPCShowWhatsNew(true), FBConst.IPCHubName, true);
                this.Dispatcher.Invoke(() =>
                {
                    this.IsEnabled = true;
                });
            });

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

    }
}

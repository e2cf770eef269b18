using BBIPCManagerCore;
using FBEditorCore;
using FBProCommon;
using FBProRecorderUI.Data;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using FBThirdPartyToolkit.MahApps;
using FBTypesCore;
using FBUtils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using System.Net.Http;
using BBAudioCore;
using PrideVex;
using BBLogLibraryCore;
using Task = System.Threading.Tasks.Task;
using BBCustomControlsNew;

namespace FBProRecorderUI
{
    public partial class MainWindow : MetroWindow
    {
        public static readonly DependencyProperty MainParamsProperty =
            DependencyProperty.Register("MainParams", typeof(MainParams), typeof(MainWindow));

        public static readonly DependencyProperty SchedulerProperty =
            DependencyProperty.Register("Scheduler", typeof(Scheduler), typeof(MainWindow));

        public static readonly DependencyProperty NewVideosCountProperty =
            DependencyProperty.Register("NewVideosCount", typeof(int), typeof(MainWindow), new PropertyMetadata(
                (sender, e) =>
                {
                    MainWindow mainWindow = sender as MainWindow;
                    if (mainWindow != null)
                    {
                        mainWindow.HasNewVideos = mainWindow.NewVideosCount > 0;
                    }
                }));

        public static readonly DependencyProperty HasNewVideosProperty =
            DependencyProperty.Register("HasNewVideos", typeof(bool), typeof(MainWindow), new PropertyMetadata(
                (sender, e) =>
                {
                    MainWindow mainWindow = sender as MainWindow;
                    if (mainWindow != null)
                    {
                        mainWindow.btnVideos.Effect = (bool)e.NewValue ? PropertyHolder.EffectFirmExtrasLarge : null;
                    }
                }));

        public MainParams MainParams
        {
            get { return (MainParams)GetValue(MainParamsProperty); }
            set { SetValue(MainParamsProperty, value); }
        }

        public Scheduler Scheduler
        {
            get { return (Scheduler)GetValue(SchedulerProperty); }
            set { SetValue(SchedulerProperty, value); }
        }

        public int NewVideosCount
        {
            get { return (int)GetValue(NewVideosCountProperty); }
            set { SetValue(NewVideosCountProperty, value); }
        }

        public bool HasNewVideos
        {
            get { return (bool)GetValue(HasNewVideosProperty); }
            set { SetValue(HasNewVideosProperty, value); }
        }

        private App app = (App)Application.Current;

        internal TFBRecorderCore pFBRecorder { get; private set; }
        private TFBRecorderCore pFBRecorderSecond { get; set; }

        public TFBGlobalDataCore pFBGlobalData { get; private set; }

        public bool IsRecording
        {
            get { return pFBRecorder != null && (pFBRecorder.IsRecording() || bRecordOnWakeup); }
        }

        public bool IsPaused
        {
            get { return pFBRecorder != null && pFBRecorder.IsRecordingPaused(); }
        }

        public static bool WebcamBackgroundRemovalEnabled
        {
            get { return BBUtils.GetTotalPhysicalMemory() / 1024 / 1024 / 1024 > 4; }
        }

        public PrideVex.SessionNotification CurrentSessionState { get; private set; } = SessionNotification.Unlock;

        private List<int> mouseClickHighlightIds;

        internal RegionFrame regionFrame;
        private SidePanel sidePanel;
        private BBAudio bbAudio;
        private WndProcUtil wndProcUtil;

        private NotifyIcon trayIcon;
        private System.Windows.Controls.ContextMenu contextMenuTrayIcon;
        private MenuItem trayShowFlashBack;
        private MenuItem trayStartRecording;
        private MenuItem trayStopRecording;
        private NorvoFenNew.FBPopupBox popupMain;
        private MenuItem miEnterLicenseKey;
        private System.Windows.Controls.Separator miEnterLicenseKeySep;
        private MenuItem miOpenVideoEditor;
        private MenuItem miUpgrade;
        private MenuItem miHelp;
        private MenuItem miAbout;
        private MenuItem miSettings;
        private Icon iconNormal;
        private Icon iconRecording;

        public FBCloseMode closeMode;

        internal bool bD3D11Supported;
        internal TDisplayAdapterOutputCore[] displayAdaptersList;

        internal TFBVideoCaptureDeviceDescriptionCore[] videoCaptureDevices;

        private bool holdUpdateSound;

        private DispatcherTimer timerUpdateTrayIcon = new DispatcherTimer();
        private DispatcherTimer timerSchedulerAndAutoTrimming = new DispatcherTimer();

        private static readonly TFBBackgroundTypesCore[] AllowedBackgroundEffects = new[] {
                    TFBBackgroundTypesCore.normal_background_core,
                    TFBBackgroundTypesCore.FBBlur,
#if !WIN7COMPATIBLE64
                    TFBBackgroundTypesCore.FBHulkSmash,
#endif
                    TFBBackgroundTypesCore.FBRemoveBackgroundImage,
                    TFBBackgroundTypesCore.FBRemoveBackgroundBlur,
                    TFBBackgroundTypesCore.FBRemoveBackgroundColor,
                    TFBBackgroundTypesCore.FBRemoveBackgroundTransparency,
                    TFBBackgroundTypesCore.FBVirtualBackgroundImage
                };

        internal TVideoEncoderInfoCore[] videoEncoders;

        private SettingsDialog currentSettingsDialog = null;

        public static readonly int MaxRecordArea = 15360 * 8640;

        private bool windowClosing = false;
        public bool closeEventCalled = false;

        private bool contentRendered = false;

        internal TGaussianBlurSigmaCore removeBackgroundBlurSigma;
        internal TFBNNModelNameIDCore removeBackgroundModel = TFBNNModelNameIDCore.FBNNModelNamerefinenet_lite_mod_320x240_float32;
        internal TFBSubProviderTypeCore removeBackgroundSubProvider = TFBSubProviderTypeCore.OpenMP;
        internal double removeBackgroundThreshold = 0.5;
        internal int removeBackgroundEachNFrame = 1;
        internal int removeBackgroundMaskBlurKernelSize = 7;
        internal int removeBackgroundBlurIterations = 1;
        internal int removeBackgroundBoxBlurKernelSize = 25;
        internal TMklDnnBackgroundRemovalCPUTypeCore MklDnnBackgroundRemovalCPUTypeCore =
            TMklDnnBackgroundRemovalCPUTypeCore.All;
        internal bool removeBackgroundBlurMask = false;

        private int VideoCaptureFormatWidth = 0;
        private int VideoCaptureFormatHeight = 0;

        private Stopwatch recordStopwatch = new Stopwatch();

        private FBRecordInfo curRecordInfo = null;
        private FBRecordInfo nextRecordInfo = null;

        private bool mainUIVisible = true;

        private bool isCountdown;

        internal bool startStopRecordingInProcess = false;

        private bool holdUpdatingMic;
        private bool bRecordOnWakeup = false;
        private bool bPauseOnWakeup = false;
        private bool topmostOnWakeup = false;
        private bool topmostSidePanelOnWakeup = false;
        private bool topmostRegionFrameOnWakeup = false;
        private bool topmostScheduledTasksOnWakeup = false;
        private bool topmostScheduledTaskOnWakeup = false;

        private bool hotkeysRegistered = false;
        private bool processingHotkey = false;

        private BitmapSource lastWebcamBackgroundImage = null;
        private int webcamBackgroundId = -1;

        private const int CursorHighlightSize = 64;
        private int cursorHighlightId = -1;
        private string CurrentCursorHighlightColor = null;
        private string CurrentCursorHighlightColor2 = null;
        private string CurrentCursorClicksColor = null;

        private bool hiddenToTray;

        private ScheduledTasksDialog scheduledTasksDialog;

        private FBScheduledTask scheduledTaskRecording = null;

        private Int32Rect lastWebcamRect = new Int32Rect();

        public MainWindow()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();

            MainParams = new MainParams(this);

            Title = FBConst.AppNameFriendly;

            pFBGlobalData = new TFBGlobalDataCore();
            pFBGlobalData.DebugParametersViewerEnabled = app.recorderSettings.DebugParametersViewerEnabled;
            pFBRecorder = new TFBRecorderCore(pFBGlobalData);

            UpdateDisplayAdaptersList();
            if (app.recorderSettings.VideoCaptureEnabled) UpdateVideoCaptureDevicesList(false);

            regionFrame = new RegionFrame();
            regionFrame.SelectionChanged += RegionFrame_SelectionChanged;
            regionFrame.Show();

            wndProcUtil = new WndProcUtil(this);
            wndProcUtil.SessionChanged += SessionNotificationUtil_SessionChanged;
            wndProcUtil.DisplayChanged += WndProcUtil_DisplayChanged;
            wndProcUtil.HotkeyPressed += WndProcUtil_HotkeyPressed;
            wndProcUtil.VideoCaptureDeviceNotification += WndProcUtil_VideoCaptureDeviceNotification;

            SetupScreenVideo();
            SetupAudio();
            SetupVideoCapture();

            LoadSettings();
            UpdateUISettings();

            UpdateRecordsList();
            UpdateNewVideosProps();

            Scheduler = new Scheduler();

            bbAudio = new BBAudio();
            bbAudio.Notify += BBAudio_Notify;

            timerUpdateTrayIcon.Interval = TimeSpan.FromSeconds(1);
            timerUpdateTrayIcon.Tick += TimerUpdateTrayIcon_Tick;

            timerSchedulerAndAutoTrimming.Interval = TimeSpan.FromSeconds(1);
            timerSchedulerAndAutoTrimming.Tick += TimerSchedulerAndAutoTrimming_Tick;

            UpdateUI();

            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            RegisterHotkeys();

            SetupTrayIcon();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        ~MainWindow()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The finalizer runs on its own thread, so the cleanup is posted to the window's
            // Dispatcher.
            Dispatcher.BeginInvoke(new Action(DoOnWindowClose));

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private int ClearRecordingsNewFlag()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            int changeCount = 0;

            foreach (FBRecordInfo recordInfo in app.recordsList.Files.Where(x => (x.New)))
            {
                recordInfo.New = false;
                changeCount += 1;
            }

            UpdateNewVideosProps();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", changeCount);

            return changeCount;
        }

        private void UpdateNewVideosProps()
        {
            NewVideosCount = app.recordsList.Files.Count(x => x.New);
            HasNewVideos = NewVideosCount > 0;
        }

        private void DoOnWindowClose()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter closeEventCalled = {0}", closeEventCalled);

            if (!closeEventCalled)
            {
                ClearRecordingsNewFlag();

                SaveSettings(true);

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Before recorder dispose");

                bbAudio?.Dispose();

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Before smSoundSrcMic dispose");
                smSoundSrcMic.Dispose();
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Before smSoundSrcPC dispose");
                smSoundSrcPC.Dispose();

                app.ipcManager.Post((int)FBIPCMessageTypes.Shutdown, null, true);

                if (trayIcon != null) trayIcon.Visible = false;

                closeEventCalled = true;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SaveSettings(bool checkLoad)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            app.recorderSettings.Save(checkLoad);
            app.commonSettings.Save(checkLoad);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SetupTrayIcon()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            System.Windows.Resources.StreamResourceInfo iconUri = Application.GetResourceStream(new Uri(@"/Images/LogoTray.ico", UriKind.Relative));
            iconNormal = new Icon(iconUri.Stream);

            iconUri = Application.GetResourceStream(new Uri(@"/Images/LogoTrayRecording.ico", UriKind.Relative));
            iconRecording = new Icon(iconUri.Stream);

            trayIcon = new NotifyIcon();
            trayIcon.Icon = iconNormal;
            trayIcon.Text = Title;
            trayIcon.MouseClick += TrayIcon_MouseClick;
            trayIcon.Visible = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void UpdateTrayIcon()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (pFBRecorder.IsRecording() && (!pFBRecorder.IsRecordingPaused()))
            {
                timerUpdateTrayIcon.Start();
            }
            else
            {
                timerUpdateTrayIcon.Stop();
                trayIcon.Icon = iconNormal;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void TimerUpdateTrayIcon_Tick(object sender, EventArgs e)
        {
            if (trayIcon.Icon == iconNormal)
            {
                trayIcon.Icon = iconRecording;
            }
            else
            {
                trayIcon.Icon = iconNormal;
            }
        }

        private void BBAudio_Notify(object sender, BBAudioCore.BBAudioNotifyEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter event: {0}, windowClosing: {1}", e, windowClosing);

            if ((e.Kind != BBAudioNotifyKind.SetAudioRouting) && (!windowClosing))
            {
                Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                        SetupAudio();
                        LoadAudioMicSettings();
                        LoadAudioPCSettings();
                    }));
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void SetupUI()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.RecordingTime))
            {
                app.recorderSettings.AutoTrimmingEnabled = false;
            }

            miUpgrade.Visibility = FBCommon.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;
            miEnterLicenseKey.Visibility = FBCommon.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;
            miEnterLicenseKeySep.Visibility = (miUpgrade.Visibility == Visibility.Visible || miEnterLicenseKey.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;

            gridLimitedPCAudio.Visibility = (FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.PCAudio))? Visibility.Visible : Visibility.Collapsed;
            gridLimitedVideoQuality.Visibility = (FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.HDVideo)) ? Visibility.Visible : Visibility.Collapsed;

            btnStartRecording.Padding = RecordButtonPadding;

            tbAudioPCEnabled.Visibility = FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.PCAudio) ? Visibility.Collapsed : Visibility.Visible;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void SetupScreenVideo()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bD3D11Supported = TFBRecorderCore.AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore.DX11);

            SetupDisplayAdapters();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void UpdateDisplayAdaptersList()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            displayAdaptersList = TFBRecorderCore.EnumerateDisplayAdapterOutputs().OrderBy(x => x.sName).ToArray();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private TFBVideoCaptureDeviceDescriptionCore[] FilterVideoCaptureDevices()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            List<TFBVideoCaptureDeviceDescriptionCore> devices = TFBVideoCaptureDeviceDescriptionCore.EnumerateVideoCaptureDevices();
            var filtered = devices
                .Where(x => (x.Provider == TVideoCaptureProviderCore.XImageSource_ND) ||
                            ((x.Provider == TVideoCaptureProviderCore.DIRECTSHOW) && !(devices.Any(y => (y.Provider == TVideoCaptureProviderCore.XImageSource_ND) && (y.FriendlyName == x.FriendlyName))))).ToArray();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

            return filtered;
        }

        private void UpdateVideoCaptureDevicesList(bool updateWebcam = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            videoCaptureDevices = FilterVideoCaptureDevices();
            SetupVideoCapture();
            var oldDevice = app.recorderSettings.VideoCaptureDevice;

            LoadVideoCaptureSettings();

            if (updateWebcam && oldDevice != app.recorderSettings.VideoCaptureDevice && !IsVideoCaptureAsSeparateTrack)
            {
                regionFrame.StopWebcamPreview(false, app.recorderSettings.VideoCaptureEnabled, false);
                StartWebcamPreview(false);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void WndProcUtil_VideoCaptureDeviceNotification(object sender, VideoCaptureDeviceNotificationEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (videoCaptureDevices != null) UpdateVideoCaptureDevicesList();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SetupDisplayAdapters()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            while (menuScreenCapture.Items.IndexOf(miFullscreen) > 0)
                menuScreenCapture.Items.RemoveAt(0);

            miFullscreen.MouseEnter -= RecordingAreaMenu_Item_MouseEnter;
            miFullscreen.MouseLeave -= RecordingAreaMenu_Item_MouseLeave;

            if (displayAdaptersList.Length > 1)
            {
                miFullscreen.Header = Properties.Resources.All_screens;
                miFullscreen.MouseEnter += RecordingAreaMenu_Item_MouseEnter;
                miFullscreen.MouseLeave += RecordingAreaMenu_Item_MouseLeave;

                for (int i = displayAdaptersList.Length - 1; i >= 0; i--)
                {
                    System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem();
                    item.Style = app.Resources["FBMenuItemAlt"] as Style;

                    if (displayAdaptersList.Where(x => x.sFriendlyName.ToLower() == displayAdaptersList[i].sFriendlyName.ToLower()).Count() > 1)
                    {
                        item.Header = string.Format(Properties.Resources.Display_n, i + 1);
                    }
                    else
                    {
                        item.Header = string.Format(Properties.Resources.Display_n_name, i + 1, displayAdaptersList[i].sFriendlyName);
                    }
                    item.Tag = displayAdaptersList[i];
                    item.Click += RecordingAreaMenu_Item_Click;
                    item.MouseEnter += RecordingAreaMenu_Item_MouseEnter;
                    item.MouseLeave += RecordingAreaMenu_Item_MouseLeave;
                    menuScreenCapture.Items.Insert(0, item);
                }
            }
            else
            {
                miFullscreen.Header = Properties.Resources.Full_screen;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void SetupAudio()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            holdUpdateSound = true;

            menuSoundSrcMic.Items.Clear();
            menuSoundSrcPC.Items.Clear();

            holdUpdateSound = false;

            List<TFBAudioDeviceDescriptionCore> audioOutputs = TFBRecorderCore.EnumerateAudioOutputs();

            bool foundLoopback = false;

            foreach (var audioOutput in audioOutputs)
            {
                if (audioOutput.FBAudioDeviceType == TFBAudioDeviceTypeCore.AEP_DEVICE_TYPE_LOOPBACK ||
                    audioOutput.FBAudioDeviceType == TFBAudioDeviceTypeCore.AEP_DEVICE_TYPE_INPUT)
                {
                    MenuItem oMicItem = new MenuItem();
                    oMicItem.Header = audioOutput;
                    oMicItem.IsCheckable = true;
                    oMicItem.Click += SoundSourceMicMenuItem_Click;
                    oMicItem.Style = app.Resources["FBMenuItemAlt"] as Style;
                    menuSoundSrcMic.Items.Add(oMicItem);
                }
                else
                {
                    foundLoopback = true;
                }
            }

            tbAudioMicEnabled.IsEnabled = menuSoundSrcMic.Items.Count > 0;

            if (foundLoopback)
            {
                MenuItem oPCItem = new MenuItem();
                oPCItem.Header = Properties.Resources.System_audio;
                oPCItem.IsCheckable = true;
                oPCItem.Click += SoundSourcePCMenuItem_Click;
                oPCItem.Style = app.Resources["FBMenuItemAlt"] as Style;
                menuSoundSrcPC.Items.Add(oPCItem);
            }

            tbAudioPCEnabled.IsEnabled = foundLoopback;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void SetupVideoCapture()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            menuVideoCapture.Items.Clear();

            if (videoCaptureDevices != null)
            {
                foreach (var videoCaptureDevice in videoCaptureDevices)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = videoCaptureDevice;
                    menuItem.IsCheckable = true;
                    menuItem.Click += VideoCaptureDeviceMenuItem_Click;
                    menuItem.Style = app.Resources["FBMenuItemAlt"] as Style;
                    menuVideoCapture.Items.Add(menuItem);
                }
            }

            tbVideoCaptureEnabled.IsEnabled = (videoCaptureDevices == null) || (menuVideoCapture.Items.Count > 0);
            popupVideoCaptureEnabled.IsEnabled = (menuVideoCapture.Items.Count > 0);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}

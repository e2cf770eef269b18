/*
 * Shows one recording in a preview window and offers play/pause, seeking, export and upload, all
 * backed by a single VideoEditorSimple instance. OpenVideo runs the editor's open on a worker
 * thread. OnVideoOpen then wires the editor's frame and end-of-play events, fits the display area
 * and, for video, creates a hosted Windows Forms panel that the editor draws into. Editor events
 * are marshalled to the Dispatcher to move the slider and time label, and a flag stops those
 * programmatic slider moves from seeking again. Closing passes through CanClose and
 * DoOnWindowClose, which closes the video and disposes the editor once. The recorder and editor
 * hand-off buttons set Result and EditFeature and close the window, and the caller reads both
 * afterwards.
 */
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Xaml;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using System.Reflection;

using FBThirdPartyToolkit.MahApps;

using FBUtils;

using FBProCommon.Data;

using FBProHubUI.Data;

using FBProEditorUI.Controls;

using NorvoFenNew;

namespace FBProHubUI.Previewer
{
    /// <summary>
    /// Logika interakcji dla klasy VideoEditWindow.xaml
    /// </summary>
    public partial class VideoEditWindow : MetroWindow
    {
        /// <summary>
        /// What the caller should do after the window closes. Result starts as Normal, the enum's
        /// default value, and only the recorder and editor buttons change it.
        /// </summary>
        public enum ResultMode
        {
            Normal,
            OpenRecorder,
            OpenEditor
        }

        #region Public

        #region Dependency properties

        public static readonly DependencyProperty RecordInfoProperty =
            DependencyProperty.Register("RecordInfo", typeof(FBRecordInfo), typeof(VideoEditWindow));

        /// <summary>
        /// The setter is private (see the IsOpened wrapper). It is true from OnVideoOpen until
        /// OnVideoClose, and Play, Stop, SwitchPlayback, the key handler and
        /// EnableWindowDrawingMode all check it first.
        /// </summary>
        public static readonly DependencyProperty IsOpenedProperty =
            DependencyProperty.Register("IsOpened", typeof(bool), typeof(VideoEditWindow), new PropertyMetadata(false, IsOpenedChanged));
        /// <summary>
        /// Only logs the change. All behaviour tied to IsOpened is in the methods that read it.
        /// </summary>
        private static void IsOpenedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "IsOpened changed, new value: {0}", e.NewValue);
        }

        /// <summary>
        /// It has no metadata, so it starts false. OnVideoStart and OnVideoStop set it, and
        /// UpdateUI forces it false whenever no video is open.
        /// </summary>
        public static readonly DependencyProperty IsPlayingProperty =
            DependencyProperty.Register("IsPlaying", typeof(bool), typeof(VideoEditWindow));

        /// <summary>
        /// Assigned once in the constructor as the negation of editorExists.
        /// </summary>
        public static readonly DependencyProperty ShowFeaturesProperty =
            DependencyProperty.Register("ShowFeatures", typeof(bool), typeof(VideoEditWindow));

        #endregion

        public ResultMode Result { get; private set; }
        /// <summary>
        /// Set only together with Result = OpenEditor, telling the caller which editor feature to
        /// open. None means the plain editor.
        /// </summary>
        public FBIPCEditVideoFeature EditFeature { get; private set; }

        public FBRecordInfo RecordInfo
        {
            get { return (FBRecordInfo)GetValue(RecordInfoProperty); }
            set { SetValue(RecordInfoProperty, value); }
        }

        #endregion

        #region Private

        /// <summary>
        /// Both properties are resolved on every access. mainWindow is null when the application's
        /// main window is not a MainWindow, and MainParams depends on it being one.
        /// </summary>
        private App app => (App)Application.Current; 
        private MainWindow mainWindow => app.MainWindow as MainWindow;

        public MainParams MainParams
        {
            get
            {
                return mainWindow.MainParams;
            }
        }

        #region Variables

        /// <summary>
        /// OpenVideo clears its global error list before an open attempt and reads it after a
        /// failure, so an exclusive-access error can get its own message.
        /// </summary>
        private FBTypesCore.TFBGlobalDataCore pFBGlobalData;

        /// <summary>
        /// Set once Closing is allowed through. After that CanClose answers true at once, and any
        /// further Closing event is cancelled by the check in MetroWindow_Closing.
        /// </summary>
        private bool windowClosing;
        /// <summary>
        /// Set by DoOnWindowClose. OpenVideo checks it after its background open, so a video that
        /// finishes opening after the window closed is closed again instead of being shown.
        /// </summary>
        public bool closeEventCalled;
        /// <summary>
        /// True for the whole of OpenVideo. While it is set, CanClose refuses to let the window
        /// close.
        /// </summary>
        private bool isOpening;

        /// <summary>
        /// Both flags are cleared when a video opens. OnVideoClose records a usage statistic for
        /// each flag that is true.
        /// </summary>
        private bool selectionChanged;
        private bool aspectRatioChanged;

        /// <summary>
        /// Mirrors the common setting. It starts false, so the first UpdateDrawMode only changes
        /// something when the setting is true.
        /// </summary>
        private bool UseDrawModeWritableBitmap;
        private TVideoPanel VideoPanel; // A form to control video player
        private WindowsFormsHost VideoWindow; // Host for the panel
        /// <summary>
        /// True only while the editor is given VideoPanel's handle. It gates resizing of the host
        /// and panel, refresh on repaint, and forwarding of panel clicks.
        /// </summary>
        private bool windowDrawingModeEnabled; // Callback function enabled

        /// <summary>
        /// btnExport_Click ignores a click that arrives within 0.3 s after the export popup closed,
        /// so the popup does not reopen at once.
        /// </summary>
        private DateTime popupExportClosedTime;

        #endregion

        #region WPF Layout Interactions

        /// <summary>
        /// One editor serves the window's whole lifetime. DoOnWindowClose disposes it, so the
        /// window cannot open another video after it has closed.
        /// </summary>
        private VideoEditorSimple Editor = new VideoEditorSimple();

        #endregion

        #region WPF Window layout

        /// <summary>
        /// editorExists relabels the open-in-editor button and hides the feature panel.
        /// UpdateDrawMode runs before any video is open, so its Stop and EnableWindowDrawingMode
        /// calls return early. Here it only records the mode, sets gridVideoImage's visibility and
        /// passes the mode to the editor. UpdateUI then shows the play icon.
        /// </summary>
        public VideoEditWindow(bool editorExists)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();
            Title = FBUtils.FBConst.AppNameFriendly;

            pFBGlobalData = new FBTypesCore.TFBGlobalDataCore();

            if (editorExists)
            {
                btnOpenInEditor.Content = FBProHubUI.Properties.Resources.Add_to_Project; // Add to Project
            }
            // Features are shown only when no editor instance exists.
            ShowFeatures = !editorExists;

            UpdateDrawMode();
            UpdateUI();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// DoOnWindowClose is guarded by closeEventCalled, so the call posted from here does
        /// nothing when Closed has already run.
        /// </summary>
        ~VideoEditWindow()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The finalizer runs on its own thread, so the cleanup is posted to the window's
            // Dispatcher.
            Dispatcher.BeginInvoke(new Action(DoOnWindowClose));
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Cancels when CanClose refuses (a dialog is shown or an open is in progress). It also
        /// cancels a second Closing after the first one was allowed.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!CanClose() || windowClosing)
            {
                e.Cancel = true;
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, cancelled");
                return;
            }
            windowClosing = true;
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Releases the video and the editor through the once-only DoOnWindowClose.
        /// </summary>
        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            DoOnWindowClose();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Activated(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Topmost is cleared after the first render, so a topmost setting made before the window
        /// was shown lasts only until its content appears.
        /// </summary>
        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Topmost = false;

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_StateChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Every resize refits the video or audio-only area to the new container size.
        /// </summary>
        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateVideoPanelSize();
        }

        // Disables closing window while performing async operations, showing a dialog or other new windows 
        internal bool CanClose()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Once a close has been accepted, the remaining checks are skipped.
            if (windowClosing)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true, windowClosing");
                return true;
            }

            // While a modal dialog is up, the close is refused and the topmost dialog is
            // highlighted instead.
            if (BBCustomControlsNew.BBDialogBase.IsDialogShown)
            {
                BBCustomControlsNew.BBDialogBase.HighlightTopmostDialog();

                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, dialog shown");
                return false;
            }

            // An open running on a worker thread must finish before the window may close.
            if (isOpening)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, isOpening == true");
                return false;
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        // Perform actions before closing window
        private void DoOnWindowClose()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The guard makes the cleanup run once, whether it is reached from Closed or from the
            // finalizer. CloseVideo runs before Dispose, so drawing is switched off and the video
            // is closed while the editor still exists.
            if (!closeEventCalled)
            {
                CloseVideo();
                Editor.Dispose();
                closeEventCalled = true;
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        /// <summary>
        /// Holds the path only after a successful open. CloseVideo resets it to null, and
        /// miFileLocation_Click opens its folder.
        /// </summary>
        public string VideoPath { get; private set; }

        /// <summary>
        /// Shows the loader, closes any previous video, and then runs Editor.OpenVideo on a
        /// thread-pool thread. When called on the UI thread, the await resumes there, so the UI
        /// updates after it run on the Dispatcher. On success the events are wired and OnVideoOpen
        /// builds the display. On failure an error banner is shown. The loader and isOpening are
        /// reset on both paths.
        /// </summary>
        public async Task OpenVideo(FBRecordInfo recInfo)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            isOpening = true;
            brdVideoFailedLoading.Visibility = Visibility.Collapsed;
            ctrLoader.Visibility = Visibility.Visible;
            CloseVideo();

            RecordInfo = recInfo;

            // Clearing first means that only errors raised by this open attempt are checked
            // afterwards.
            pFBGlobalData.ResetGlobalErrors();
            // EnsureHandle creates the HWND even if the window has not been shown yet, so the
            // worker thread gets a valid handle to pass to the editor.
            IntPtr focusWnd = new WindowInteropHelper(this).EnsureHandle();

            if (await Task.Run(() => Editor.OpenVideo(recInfo.Path, focusWnd)))
            {
                // The window may have closed while the open was awaited. In that case the freshly
                // opened video is closed instead of shown.
                if (closeEventCalled == false)
                {
                    VideoPath = RecordInfo.Path;

                    Editor.OnFrameDisplayed += Editor_OnFrameDisplayed;
                    Editor.OnEndOfPlay += Editor_OnEndOfPlay;

                    OnVideoOpen();
                }
                else
                {
                    BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "closeEventCalled was set, close video");
                    CloseVideo();
                }
            }
            else
            {
                CloseVideo();
                // An exclusive-access error gets its own message. Every other failure gets the
                // generic one.
                if (pFBGlobalData.GetGlobalErrors().Any(x => x == FBTypesCore.TFBGlobalErrorCore.fbgeExclusive))
                {
                    lblVideoFailedLoading.Text = FBProHubUI.Properties.Resources.Flashback_open_video_error_exclusive; // "Flashback video editor has to be closed before opening the video in the player."
                }
                else
                {
                    lblVideoFailedLoading.Text = FBProHubUI.Properties.Resources.Failed_loading_video; // Failed loading the video.";
                }
                brdVideoFailedLoading.Visibility = Visibility.Visible;
            }

            ctrLoader.Visibility = Visibility.Collapsed;
            isOpening = false;

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Used before each open and on window close. It clears VideoPath, has the editor close its
        /// video, and then resets the window state through OnVideoClose.
        /// </summary>
        public void CloseVideo()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            VideoPath = null;
            Editor.CloseVideo();
            OnVideoClose();

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// IsOpened is set first because EnableWindowDrawingMode returns early while it is false.
        /// The feature buttons follow the stream's contents. Setting Position to 0 seeks only if
        /// the current sample differs. The drawing surface is created after WaitForAsyncOpComplete
        /// returns.
        /// </summary>
        private void OnVideoOpen()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsOpened = true;

            btnAutoSubtitles.IsEnabled = Editor.HasAudio;
            btnAIVoiceChanger.IsEnabled = Editor.HasAudio;
            btnCursorTracking.IsEnabled = Editor.HasMousePointer;

            // Fixes the time label's width from the total duration before any time is shown.
            UpdateVideoProps();

            // The slider range is 0 to the duration, in the same time units as Position, so slider
            // values can be passed straight to the seek.
            slVideoProgress.Maximum = Editor.VideoDuration;
            Position = 0;

            Editor.WaitForAsyncOpComplete();

            // For audio-only records no hosted panel is created. brdAudioOnly is sized through
            // UpdateVideoPanelSize, which calls UpdateAudioOnlyPanel.
            if(RecordInfo.IsAudioOnly)
            {
                UpdateVideoPanelSize();
                brdAudioOnly.Visibility = Visibility.Visible;
            }
            else
            {
                // The container is made visible before the host is added. UpdateVideoPanelSize
                // skips sizing while the container's actual size is 0, and later window size
                // changes call it again.
                gridVideoContainer.Visibility = Visibility.Visible;

                CreateWin32Forms();
                EnableWindowDrawingMode(true);
            }

            miExportAudioOnly.IsEnabled = Editor.HasAudio;

            UpdateUI();

            selectionChanged = false;
            aspectRatioChanged = false;

            // Gives the window keyboard focus so that Space, handled in
            // MetroWindow_PreviewKeyDown, is routed through it.
            Keyboard.Focus(this);
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void OnVideoClose()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // This must also come before IsOpened is set to false, because EnableWindowDrawingMode
            // returns without doing anything when IsOpened is false.
            EnableWindowDrawingMode(false); // We need to turn off video drawing before the window can be destroyed

            IsOpened = false;

            // With IsOpened false, UpdateUI also forces IsPlaying to false and resets the icon.
            UpdateUI();

            gridVideoContainer.Visibility = Visibility.Collapsed;
            brdAudioOnly.Visibility = Visibility.Hidden;

            lblTime.Text = "0"; // WPF bug workaround, update lblTime width after closing the video properly
            lblTotalTime.Text = "0";

            // Usage statistics are recorded only when the matching flag was set during this
            // session.
            if (selectionChanged) { app.fbStats.AddUsageStat(UsageStatAction.PlayerSelectionChanged); }
            if (aspectRatioChanged) { app.fbStats.AddUsageStat(UsageStatAction.PlayerAspectRatioChanged); }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Syncs only the play/pause icon with IsPlaying. When nothing is open, it also clears
        /// IsPlaying so the icon cannot stay on pause.
        /// </summary>
        internal void UpdateUI()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!IsOpened)
            {
                IsPlaying = false; // Fix GUI to stop when video is closed
            }

            NorvoFenNew.Button.SetIconKind(btnPlayPause, IsPlaying ? FBPackIconKind.pauseBox : FBPackIconKind.playBox);

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private string GetTimeStr(double time, double totalTime)
        {
            return PrideVex.BBUtils.TimeToStringSecondDecimal(time, PrideVex.BBUtils.TimeRoundKind.Round, totalTime);
        }

        /// <summary>
        /// Fixes lblTime's width to that of the total-time text with every digit replaced by '0',
        /// so the label keeps one width as the time changes. For example, if the total reads
        /// 01:23.4, the template is 00:00.0. The label is measured at auto width, its width is
        /// locked to the result, and then the real time 0 is shown.
        /// </summary>
        private void UpdateVideoProps()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            lblTotalTime.Text = GetTimeStr(VideoDuration, VideoDuration);
            lblTime.Text = new String(lblTotalTime.Text.Select(x => Char.IsDigit(x)?'0':x).ToArray());
            // NaN makes the width automatic again, so the measurement below reflects the template
            // text and not an earlier fixed width.
            lblTime.Width = Double.NaN;
            Size size = new Size(1, lblTime.ActualHeight);
            lblTime.Measure(size);
            lblTime.Arrange(new Rect(size));
            // Forces layout now, so ActualWidth is current before it is copied into Width.
            lblTime.UpdateLayout();
            lblTime.Width = lblTime.ActualWidth;
            lblTime.Text = GetTimeStr(0, VideoDuration);

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called only after Editor.Play reports success. The icon switches to pause.
        /// </summary>
        private void OnVideoStart()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsPlaying = true;
            UpdateUI();

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Called on Stop when playing and at the end of playback. The icon switches back to play.
        /// </summary>
        private void OnVideoStop()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            IsPlaying = false;
            UpdateUI();

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Hands the work to the Dispatcher with BeginInvoke and returns to the caller at once. On
        /// the UI thread it stops the playing state and moves the slider and label to the full
        /// duration. The Position assignment seeks only if the end time maps to a different sample
        /// than the current one.
        /// </summary>
        private void Editor_OnEndOfPlay(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Dispatcher.BeginInvoke(new Action(() =>
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Main part");

                OnVideoStop();

                Position = VideoDuration;
                SetPosMark(VideoDuration);

                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Main part exit");
            }));

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs for every displayed frame. It is queued at Send, the highest Dispatcher priority,
        /// and SetPosMark then reads the editor's current Position, so the slider and label follow
        /// playback.
        /// </summary>
        private void Editor_OnFrameDisplayed(object sender, FrameDisplayedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SetPosMark();
            }), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// OnVideoStart runs only when Editor.Play returns true, so a failed play leaves IsPlaying
        /// false and the icon on play.
        /// </summary>
        public void Play()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!IsOpened)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, not opened");
                return;
            }

            if (Editor.Play())
            {
                OnVideoStart();
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Editor.Stop is called whenever a video is open. The playing state and icon change only
        /// if the window believed it was playing.
        /// </summary>
        public void Stop()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!IsOpened)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, not opened");
                return;
            }

            Editor.Stop();

            if (IsPlaying)
            {
                OnVideoStop();
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Fits brdAudioOnly into gridVideoContent at the video's aspect ratio. Example: a
        /// 1920x1080 video (1.778) in an 800x600 area (1.333) is wider, so w = 800 and h = 800 /
        /// 1.778 = 450. In a 1000x400 area (2.5), h = 400 and w = 400 × 1.778 ≈ 711.
        /// </summary>
        private void UpdateAudioOnlyPanel()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            try
            {
                double w = 0;
                double h = 0;

                if (gridVideoContent == null)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, gridVideoContent == null");
                    return;
                }

                // A zero width or height means layout has not run yet or the element is collapsed.
                // Returning also avoids dividing by a zero height below.
                if (gridVideoContent.ActualWidth == 0)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, gridVideoContent.ActualWidth == 0");
                    return;
                }

                if (gridVideoContent.ActualHeight == 0)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, gridVideoContent.ActualHeight == 0");
                    return;
                }

                // The only caller, UpdateVideoPanelSize, returns before calling here if VideoWidth
                // or VideoHeight is 0.
                double videoAspectRatio = (double)Editor.VideoWidth / Editor.VideoHeight;
                double contAspectRatio = gridVideoContent.ActualWidth / gridVideoContent.ActualHeight;

                if (videoAspectRatio > contAspectRatio)
                {
                    w = gridVideoContent.ActualWidth;
                    h = gridVideoContent.ActualWidth / videoAspectRatio;
                }
                else
                {
                    h = gridVideoContent.ActualHeight;
                    w = gridVideoContent.ActualHeight * videoAspectRatio;
                }

                brdAudioOnly.Width = w;
                brdAudioOnly.Height = h;
            }
            catch (Exception ex)
            {
                BBLogLibraryCore.BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Computes the letterboxed size of the video inside gridVideoContainer in
        /// device-independent units for the host. It converts that size to device pixels for the
        /// Windows Forms panel, hands the panel's handle to the editor again, and requests a redraw
        /// when paused. It returns early when the video size or the container size is 0. Any
        /// exception is logged and never propagates.
        /// </summary>
        public void UpdateVideoPanelSize()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double w = 0, h = 0;

            try
            {
                if (Editor.VideoWidth == 0)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, Editor.VideoWidth == 0");
                    return;
                }

                if (Editor.VideoHeight == 0)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, Editor.VideoHeight == 0");
                    return;
                }

                // The audio-only panel is fitted before the container checks, because it uses
                // gridVideoContent and its own zero checks.
                UpdateAudioOnlyPanel();

                if (gridVideoContainer == null)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, gridVideoContainer == null");
                    return;
                }

                if (gridVideoContainer.ActualWidth == 0)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, gridVideoContainer.ActualWidth == 0");
                    return;
                }

                if (gridVideoContainer.ActualHeight == 0)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, gridVideoContainer.ActualHeight == 0");
                    return;
                }

                double videoAspectRatio = (double)Editor.VideoWidth / Editor.VideoHeight;
                double contAspectRatio = gridVideoContainer.ActualWidth / gridVideoContainer.ActualHeight;

                // Same fit as UpdateAudioOnlyPanel. When the video is relatively wider, the
                // container width bounds it and the height follows. Otherwise the height bounds
                // it.
                if (videoAspectRatio > contAspectRatio)
                {
                    w = gridVideoContainer.ActualWidth;
                    h = gridVideoContainer.ActualWidth / videoAspectRatio;
                }
                else
                {
                    h = gridVideoContainer.ActualHeight;
                    w = gridVideoContainer.ActualHeight * videoAspectRatio;
                }

                gridVideoContainer.TranslatePoint(new Point(Math.Max(0, (gridVideoContainer.ActualWidth - w) / 2), Math.Max(0, (gridVideoContainer.ActualHeight - h) / 2)), this);

                // The fallback uses the main window's presentation source when this window has
                // none.
                PresentationSource source = PresentationSource.FromVisual(this);

                if (source == null)
                {
                    BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "PresentationSource.FromVisual(this) == null, try main window");
                    source = PresentationSource.FromVisual(Application.Current.MainWindow);
                }

                if(source == null)
                {
                    BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "PresentationSource.FromVisual(this) == null");
                }

                if (source != null)
                {
                    if (source.CompositionTarget == null)
                    {
                        BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(), "source.CompositionTarget == null");
                    }
                }

                if (source != null)
                {
                    if (source.CompositionTarget != null)
                    {
                        // TransformToDevice scales device-independent units to pixels. At 150%
                        // scaling, an 800x450 fit becomes 1200x675 pixels.
                        Matrix dpiMatrix = source.CompositionTarget.TransformToDevice;

                        Size ucs = (Size)dpiMatrix.Transform(new Vector(w, h));

                        // In writable-bitmap mode nothing is resized here, because the WPF image
                        // element lays itself out.
                        if (windowDrawingModeEnabled)
                        {
                            VideoWindow.Width = w;
                            VideoWindow.Height = h;

                            if (VideoPanel != null)
                            {
                                // Windows Forms sizes are whole pixels. The cast truncates, so
                                // 674.9 becomes 674.
                                VideoPanel.Width = (int)ucs.Width;
                                VideoPanel.Height = (int)ucs.Height;

                                Editor.SetDrawingWindow(VideoPanel.Handle);

                                // A paused video does not redraw by itself, so a refresh is
                                // requested to repaint the still frame at the new size.
                                if (!Editor.IsPlaying)
                                {
                                    Editor.RefreshAsync();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BBLogLibraryCore.BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Acts only when the setting differs from the current mode. Playback stops first, and then
        /// the mode is recorded, window drawing is switched, the visibility of the image and the
        /// host is swapped, and the editor is told the mode along with the VideoImage target. If
        /// the host has not been created yet, only the image element's visibility changes.
        /// </summary>
        public void UpdateDrawMode()
        {
            BBLogLibraryCore.BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            bool useWritableBitmap = app.commonSettings.UseDrawModeWritableBitmap;

            if (UseDrawModeWritableBitmap != useWritableBitmap)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Update, useWritableBitmap: {0}", useWritableBitmap);
                Stop();

                UseDrawModeWritableBitmap = useWritableBitmap;
                // Switching to the bitmap turns off window drawing, which detaches the panel
                // handle. Switching back re-enables it only when a video is open and the host
                // exists.
                EnableWindowDrawingMode(!UseDrawModeWritableBitmap);

                gridVideoImage.Visibility = UseDrawModeWritableBitmap ? Visibility.Visible : Visibility.Collapsed;
                if (VideoWindow != null)
                {
                    VideoWindow.Visibility = UseDrawModeWritableBitmap ? Visibility.Collapsed : Visibility.Visible;
                }
                Editor.UpdateDrawMode(UseDrawModeWritableBitmap, VideoImage);
            }

            BBLogLibraryCore.BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds the Windows Forms host and the TVideoPanel the editor draws into, and adds the
        /// host to gridVideoContainer. It is called from OnVideoOpen for records that are not
        /// audio-only. EnsureHandle gives the window an HWND before the host is added under it.
        /// </summary>
        private void CreateWin32Forms()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            new WindowInteropHelper(this).EnsureHandle();
           
            // Create host control window for video image
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Before creating WindowsFormsHost");

            VideoWindow = new WindowsFormsHost();

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "After creating WindowsFormsHost");

            gridVideoContainer.Children.Add(VideoWindow);

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "WindowsFormsHost added to container");

            // Create a panel
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Before creating TVideoPanel");

            var vp = new TVideoPanel();
            // When the panel is repainted while paused, the editor refreshes so the still frame is
            // drawn again. During playback the frames keep coming anyway.
            vp.Paint += delegate { if (windowDrawingModeEnabled) { if (!Editor.IsPlaying) { Editor.RefreshAsync(); } } };
            // Mouse input over the hosted panel goes to the Windows Forms control, not to WPF. A
            // click is re-raised as a WPF MouseDown from this window so that WPF mouse handling
            // also sees clicks on the video.
            vp.MouseClick += delegate{ 
                if (windowDrawingModeEnabled)
                {
                    RaiseEvent((new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left) { RoutedEvent = Mouse.MouseDownEvent, Source = this }));
                }
            };
            VideoPanel = vp;

            // Assign the panel as host's child
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Assign panel as a child");
            VideoWindow.Child = VideoPanel;
            // The host stays collapsed in writable-bitmap mode.
            VideoWindow.Visibility = UseDrawModeWritableBitmap ? Visibility.Collapsed : Visibility.Visible;

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The guards are checked in order: no video open, enabling while in bitmap mode, already
        /// in the requested state, no host yet. The flag is set before UpdateVideoPanelSize because
        /// that method hands over the panel handle only when the flag is true. Disabling passes a
        /// zero handle, which detaches the editor from the panel.
        /// </summary>
        private void EnableWindowDrawingMode(bool enable)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, enable: {0}", enable);

            if (!IsOpened)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, playback is disabled");
                return;
            }

            if (UseDrawModeWritableBitmap && enable)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, UseDrawModeWritableBitmap = true");
                return;
            }

            if (windowDrawingModeEnabled == enable)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already set");
                return;
            }

            if (VideoWindow == null)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, VideoWindow == null");
                return;
            }

            windowDrawingModeEnabled = enable;

            if (enable)
            {
                // Initial position and size of window
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Before creating and updating windows");
                UpdateVideoPanelSize();
            }
            else
            {                
                Editor.SetDrawingWindow(IntPtr.Zero);
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnVideoPlayPause_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            SwitchPlayback();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Toggles between Play and Stop according to IsPlaying. Nothing happens when no video is
        /// open.
        /// </summary>
        public void SwitchPlayback()
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (IsOpened)
            {
                if (IsPlaying)
                {
                    Stop();
                }
                else
                {
                    Play();
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Clicking the video area toggles playback, the same as the play/pause button.
        /// </summary>
        private void OnVideoMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            SwitchPlayback();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Opens the folder holding the current video path.
        /// </summary>
        private void miFileLocation_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (RecordInfo != null)
            {
                PrideVex.BBUtils.OpenFileFolder(VideoPath);
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region Export

        // EXPORT

        // common method for export; it's blocking
        private CommandResult Export(ExportParams exportParams)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Editor.WaitForAsyncOpComplete();

            BBCustomControlsNew.BBProgressDialog progressDlg = BBCustomControlsNew.BBProgressDialog.Create(exportParams.ExportAudioOnly ? FBProHubUI.Properties.Resources.Exporting_your_audio_Please_wait_d : FBProHubUI.Properties.Resources.Exporting_your_video_Please_wait_d, FBProHubUI.Properties.Resources.Export);
            exportParams.ProgressEvent += delegate (object sender, ExportParams.ProgressEventArgs e)
            {
                // Must call it via Invoke! If Dispatcher (=UI thread) is blocked (exporting thread has the same Dispatcher?), function will not return, progress will not exit and then the exporting thread won't return.
                Dispatcher.Invoke(() =>
                {
                    progressDlg.Maximum = e.Total;
                    progressDlg.Progress = e.Current;
                });
            };

            // The export runs with the dialog's cancellation token, and its return value becomes
            // progressResult.
            bool progressResult = progressDlg.ShowWithAsyncTask((dlg, prm) => { return exportParams.Export(exportParams.UniqueFilePath, progressDlg.CancelToken.Token); });

            CommandResult result = CommandResult.Failed;
            if (progressDlg.CancelToken.IsCancellationRequested) { result = CommandResult.Cancelled; }
            else if (progressResult) { result = CommandResult.Success; }

            if (result == CommandResult.Failed)
            {
                BBCustomControlsNew.BBDialog.Show(FBProHubUI.Properties.Resources.Failed_performing_operation, FBProHubUI.Properties.Resources.Export, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning);
            }

            app.fbStats.AddUsageStat(UsageStatAction.PlayerExport);
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);

            return result;
        }
        #endregion


        #region Video Physicals

        /// <summary>
        /// With no argument, the editor's current Position is shown. The flag makes the slider
        /// assignment skip slVideoProgress_ValueChanged, so a display update is not turned back
        /// into a seek.
        /// </summary>
        private void SetPosMark(double? time = null)
        {
            if (time == null)
            {
                time = Position;
            }

            disableSliderChangePosition = true;
            slVideoProgress.Value = time.Value;
            disableSliderChangePosition = false;

            lblTime.Text = GetTimeStr(time.Value, VideoDuration);
        }
        #endregion

        #region Keyboard events

        private void MetroWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsOpened)
            {
                return;
            }

            // Space toggles playback while a video is open. Marking it handled stops the key from
            // also reaching the focused control.
            if (e.Key == Key.Space)
            {
                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Space pressed");
                SwitchPlayback();
                e.Handled = true;
            }
        }

        #endregion

        #region Connected POPUP Commands

        public bool IsOpened
        {
            get { return (bool)GetValue(IsOpenedProperty); }
            private set { SetValue(IsOpenedProperty, value); }
        }

        public bool IsPlaying
        {
            get { return (bool)GetValue(IsPlayingProperty); }
            private set { SetValue(IsPlayingProperty, value); }
        }

        public bool ShowFeatures
        {
            get { return (bool)GetValue(ShowFeaturesProperty); }
            private set { SetValue(ShowFeaturesProperty, value); }
        }

        /// <summary>
        /// The remaining playback properties read straight through to the editor on each access.
        /// </summary>
        public double VideoDuration
        {
            get
            {
                return Editor.VideoDuration;
            }
        }

        public double VideoFPS
        {
            get
            {
                return Editor.VideoFPS;
            }
        }

        public Tuple<long, long> VideoFPSOrig
        {
            get
            {
                return Editor.VideoFPSOrig;
            }
        }

        /// <summary>
        /// Ignored when the editor has no video. A seek happens only when the new time maps to a
        /// different sample than the current one. For example, if 1.00 and 1.01 map to the same
        /// sample, setting 1.01 after 1.00 changes neither the editor nor the label.
        /// </summary>
        public double Position
        {
            get
            {
                return Editor.Position;
            }
            set
            {
                if(!Editor.IsOpened) { return; } 
                if (Editor.CurrentSample!=Editor.GetSampleByTime(value))
                {
                    OnVideoSliderPosition(value);
                }
            }
        }

        /// <summary>
        /// Opens the upgrade link with a fixed tag for this window.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBUtils.FBCommon.GoToUpgradeLink("fbex7previewer");
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// The caller reads Result once the window has closed. Close still passes through the
        /// Closing checks.
        /// </summary>
        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Result = VideoEditWindow.ResultMode.OpenRecorder;
            Close();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The closing time is recorded for the 0.3-second check in btnExport_Click.
        /// </summary>
        private void popupExport_Closed(object sender, EventArgs e)
        {
            popupExportClosedTime = DateTime.Now;
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Audio-only records skip the popup and go straight to audio export. A null RecordInfo
            // counts as not audio-only.
            if(RecordInfo?.IsAudioOnly ?? false)
            {
                miExportAudioOnly_Click(null, null);
            }
            else
            {
                if (DateTime.Now - popupExportClosedTime > TimeSpan.FromSeconds(0.3))
                {
                    popupExport.IsOpen = true;
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops playback and exports the full video. For a limited license when the recording uses
        /// features, the upgrade dialog appears first, and declining it aborts the export. On
        /// success a dialog offers to open the folder of the written file.
        /// </summary>
        private void miExport_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!Editor.IsOpened)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, video not loaded");
                return;
            }

            Stop();

            if (RecordInfo != null)
            {
                if (FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0)
                {
                    if (!FBProCommon.Dialogs.UpgradePlayerDialog.Show(this, Editor.FBFeaturesSet, () => { FBUtils.FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                // The first argument is true exactly when the upgrade condition above held and the
                // user continued past the dialog.
                ExportParams exportParams = new ExportParams(FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0, true, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, Editor.FBSceneCore, Editor.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, Editor.VideoPath, RecordInfo.IsAudioOnly, RecordInfo.Title, Editor.VideoWidth, Editor.VideoHeight, Editor.HasAudio, false);

                if (Export(exportParams) == CommandResult.Success)
                {
                    BBCustomControlsNew.BBDialogOptions dlgOptions = new BBCustomControlsNew.BBDialogOptions();
                    dlgOptions.Owner = this;
                    dlgOptions.Icon = BBCustomControlsNew.BBMessageBoxIcon.Question;
                    dlgOptions.Text = FBProHubUI.Properties.Resources.Export_complete; // Export complete
                    dlgOptions.Caption = FBProHubUI.Properties.Resources.Export; // Export
                    dlgOptions.Buttons = BBCustomControlsNew.BBMessageBoxButtons.OKCancel;
                    dlgOptions.Button1Name = FBProHubUI.Properties.Resources.Open_file_location; // Open file location
                    dlgOptions.Button2Name = FBProHubUI.Properties.Resources.Close; // Close
                    // The OK button is relabelled as opening the file location, so OK opens the
                    // folder of the exported file.
                    if (BBCustomControlsNew.BBDialog.Show(dlgOptions) == BBCustomControlsNew.BBDialogResult.OK)
                    {
                        PrideVex.BBUtils.OpenFileFolder(exportParams.UniqueFilePath);
                    }
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Audio export shows no upgrade dialog. The first ExportParams argument is the license
        /// limit alone, not combined with the features set, and the last SetSourceParams argument
        /// is true here, unlike the video export. btnExport_Click also calls this with null
        /// arguments for audio-only records.
        /// </summary>
        private void miExportAudioOnly_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!Editor.IsOpened)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, project not loaded");
                return;
            }

            Stop();

            if (RecordInfo != null)
            {
                ExportParams exportParams = new ExportParams(FBUtils.FBCommon.IsLicenseLimited, true, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, Editor.FBSceneCore, Editor.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, Editor.VideoPath, RecordInfo.IsAudioOnly, RecordInfo.Title, Editor.VideoWidth, Editor.VideoHeight, Editor.HasAudio, true);

                if (Export(exportParams) == CommandResult.Success)
                {
                    BBCustomControlsNew.BBDialogOptions dlgOptions = new BBCustomControlsNew.BBDialogOptions();
                    dlgOptions.Owner = this;
                    dlgOptions.Icon = BBCustomControlsNew.BBMessageBoxIcon.Question;
                    dlgOptions.Text = FBProHubUI.Properties.Resources.Export_complete; // Export complete
                    dlgOptions.Caption = FBProHubUI.Properties.Resources.Export; // Export
                    dlgOptions.Buttons = BBCustomControlsNew.BBMessageBoxButtons.OKCancel;
                    dlgOptions.Button1Name = FBProHubUI.Properties.Resources.Open_file_location; // Open file location
                    dlgOptions.Button2Name = FBProHubUI.Properties.Resources.Close; // Close
                    if (BBCustomControlsNew.BBDialog.Show(dlgOptions) == BBCustomControlsNew.BBDialogResult.OK)
                    {
                        PrideVex.BBUtils.OpenFileFolder(exportParams.UniqueFilePath);
                    }
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds the same export parameters as miExport_Click, including the upgrade gate, and
        /// hands them to the modal YouTube upload dialog instead of exporting locally.
        /// </summary>
        private void miYouTube_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!Editor.IsOpened)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, video not loaded");
                return;
            }

            Stop();

            if (RecordInfo != null)
            {
                if (FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0)
                {
                    if (!FBProCommon.Dialogs.UpgradePlayerDialog.Show(this, Editor.FBFeaturesSet, () => { FBUtils.FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                ExportParams exportParams = new ExportParams(FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0, true, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, Editor.FBSceneCore, Editor.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, Editor.VideoPath, RecordInfo.IsAudioOnly, RecordInfo.Title, Editor.VideoWidth, Editor.VideoHeight, Editor.HasAudio, false);

                // Important, GetImageSource or any other operations that access editor directly or indirectly (thumbnail - drawing mode) must be executed on its own interenal thread (that created all internal resources!)!
                Editor.WaitForAsyncOpComplete();

                new FBProCommon.Dialogs.UploadYoutubeDialog(this, RecordInfo.Title, app.secureSettings, exportParams).ShowDialog();
            }

            
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Same preparation as the YouTube upload, but for the Google Drive upload dialog.
        /// </summary>
        private void miGoogleDrive_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!Editor.IsOpened)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, video not loaded");
                return;
            }

            Stop();

            if (RecordInfo != null)
            {
                if (FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0)
                {
                    if (!FBProCommon.Dialogs.UpgradePlayerDialog.Show(this, Editor.FBFeaturesSet, () => { FBUtils.FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                ExportParams exportParams = new ExportParams(FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0, true, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, Editor.FBSceneCore, Editor.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, Editor.VideoPath, RecordInfo.IsAudioOnly, RecordInfo.Title, Editor.VideoWidth, Editor.VideoHeight, Editor.HasAudio, false);

                // Important, GetImageSource or any other operations that access editor directly or indirectly (thumbnail - drawing mode) must be executed on its own interenal thread (that created all internal resources!)!
                Editor.WaitForAsyncOpComplete();

                new FBProCommon.Dialogs.UploadGoogleDriveDialog(this, RecordInfo.Title, app.secureSettings, exportParams).ShowDialog();
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Same preparation again, then passes MainParams' upload manager and a callback that
        /// fetches an image from the editor, so the upload dialog obtains it only when it calls the
        /// callback.
        /// </summary>
        private void miFBCUpload_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!Editor.IsOpened)
            {
                BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, video not loaded");
                return;
            }

            Stop();

            if (RecordInfo != null)
            {
                if (FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0)
                {
                    if (!FBProCommon.Dialogs.UpgradePlayerDialog.Show(this, Editor.FBFeaturesSet, () => { FBUtils.FBCommon.GoToUpgradeLink("fbex7export"); return true; }))
                    {
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, upgrade dialog cancelled");
                        return;
                    }
                }

                ExportParams exportParams = new ExportParams(FBUtils.FBCommon.IsLicenseLimited && Editor.FBFeaturesSet.Count > 0, true, app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan, Editor.FBSceneCore, Editor.FBVideoAudioPlayerCore);
                exportParams.SetSourceParams(app.editorSettings.ExportPath, Editor.VideoPath, RecordInfo.IsAudioOnly, RecordInfo.Title, Editor.VideoWidth, Editor.VideoHeight, Editor.HasAudio, false);

                // Important, GetImageSource or any other operations that access editor directly or indirectly (thumbnail - drawing mode) must be executed on its own interenal thread (that created all internal resources!)!
                Editor.WaitForAsyncOpComplete();

                FBProCommon.Dialogs.UploadFBCDialog.Show(this, RecordInfo.Title, MainParams.ftsUploadManager, FBUtils.FBCommon.FBProductInfo, app.commonSettings, app.secureSettings, exportParams, () => { return Editor.GetImage(0, true, false); });
            }

            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
#endregion

        #region Slider control
        /// <summary>
        /// Seeks asynchronously to the sample for the given time and moves the slider and label to
        /// the requested time at once, without waiting for the seek to finish.
        /// </summary>
        private void OnVideoSliderPosition(double time)
        {
            long sample = Editor.GetSampleByTime(time);
            Editor.SeekAsync(sample);
            SetPosMark(time);
        }

        #endregion

        #region Slide bar

        /// <summary>
        /// Raised only around SetPosMark's slider assignment, so programmatic moves are not treated
        /// as user seeks.
        /// </summary>
        private bool disableSliderChangePosition;

        /// <summary>
        /// A user drag or click on the slider sets Position, which seeks only when the sample
        /// changes.
        /// </summary>
        private void slVideoProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (disableSliderChangePosition)
            {
                return;
            }

            Position = slVideoProgress.Value;
        }

        #endregion

        #region Expansion Elements

        /// <summary>
        /// Each hand-off button sets Result to OpenEditor and the matching EditFeature, then closes
        /// the window. The caller opens the editor, with None meaning no specific feature.
        /// </summary>
        private void btnOpenInEditor_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Result = VideoEditWindow.ResultMode.OpenEditor;
            EditFeature = FBIPCEditVideoFeature.None;
            Close();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// This button is enabled only when the video has audio (see OnVideoOpen).
        /// </summary>
        private void btnAutoSubtitles_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Result = VideoEditWindow.ResultMode.OpenEditor;
            EditFeature = FBIPCEditVideoFeature.Subtitles;
            Close();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// This button is also enabled only when the video has audio.
        /// </summary>
        private void btnAIVoiceChanger_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Result = VideoEditWindow.ResultMode.OpenEditor;
            EditFeature = FBIPCEditVideoFeature.Audio;
            Close();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// This button is enabled only when the editor reports a recorded mouse pointer.
        /// </summary>
        private void btnCursorTracking_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Result = VideoEditWindow.ResultMode.OpenEditor;
            EditFeature = FBIPCEditVideoFeature.Cursor;
            Close();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        private void btnStartEndTitles_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Result = VideoEditWindow.ResultMode.OpenEditor;
            EditFeature = FBIPCEditVideoFeature.Titles;
            Close();
            BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #endregion
    }
}

/*
 * Code-behind for the editor's main window: the constructor builds the editor state (MainParams,
 * credits, export settings), pushes stored editor settings into EditorCore and wires timeline,
 * clipboard, library and timer events. When the window loads, it finds named template parts,
 * applies licence-dependent visibility and restores the saved size, position and state, clamped to
 * the monitor the window is on. StateChanged keeps the last non-minimized state, which closing
 * stores together with the window rectangle. Closing is gated by CanClose and the windowClosing
 * flag, and the shutdown work in DoOnWindowClose runs once. The subtitle language combo is rebuilt
 * and handled with disableUpdateProps suppressing re-entrant selection handling.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBMediaInfoCore;
using FBProCommon.Data;
using FBProEditorUI.Controls;
using FBProEditorUI.Data;
using NorvoFenNew;
using FBThirdPartyToolkit.MahApps;
using FBUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;

namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        PrideVex.WndProcUtil wndProcUtil = null;
        /// <summary>
        /// These control fields through miExportAudioOnly are looked up by name in
        /// MetroWindow_Loaded, so they stay null until that handler has run.
        /// </summary>
        Button btnExport;
        Popup popupExport;
        Button btnUpgrade;
        FBPopupBox popupMain;
        MenuItem miEnterLicenseKey;
        Separator miEnterLicenseKeySep;
        TextBlock textBlockVideoName;
        TextBox textBoxVideoName;
        Button btnRename;
        MenuItem miExportAudioOnly;
        /// <summary>
        /// Set in MetroWindow_Closing once closing is allowed; after that CanClose returns true,
        /// while a repeated Closing event is cancelled because this flag is already set.
        /// </summary>
        bool windowClosing = false;
        /// <summary>
        /// Makes DoOnWindowClose do its shutdown work at most once, however many times it is
        /// reached.
        /// </summary>
        public bool closeEventCalled = false;
        /// <summary>
        /// Static snapshot refreshed only by UpdateCurrentMonitor; if that lookup throws, the
        /// previous value (initially null) is kept.
        /// </summary>
        internal static System.Windows.Forms.Screen CurrentMonitorStat;
        /// <summary>
        /// Last Normal or Maximized state seen by StateChanged; Minimized is never stored, and the
        /// enum default is Normal until the first state change.
        /// </summary>
        WindowState lastWindowState;
        DispatcherTimer playerLoaderTime = new DispatcherTimer();
        App app = (App)System.Windows.Application.Current;
        /// <summary>
        /// While true, cbxSubtitlesLanguage_SelectionChanged returns at once, so items and
        /// selections set by code do not trigger language updates.
        /// </summary>
        bool disableUpdateProps = false;
        Point dragPnt;
        string videoNameValue = null;
        DispatcherTimer timerPexelsVideo = new DispatcherTimer();
        DispatcherTimer timerPexelsPhoto = new DispatcherTimer();
        DispatcherTimer timerEmojis = new DispatcherTimer();
        DispatcherTimer timerGIFs = new DispatcherTimer();
        DispatcherTimer timerStickers = new DispatcherTimer();
        DateTime popupExportClosedTime = new DateTime();
        bool updateTimelinePos = true;
        SettingsDialog settingsDialog = null;
        const double LoaderDelayInSec = 0.5;
        /// <summary>
        /// True only while Timeline_ScaleChanged copies the timeline's own scale into
        /// TimelineScale, so anything observing that assignment can tell the change came from the
        /// timeline.
        /// </summary>
        bool holdTimelineScaleChange = false;
        bool savingObject = false;
        bool savingSubtitleProps = false;
        DateTime lastMove = DateTime.Now;
        bool importingMedia = false;
        bool winFormsCursorVisible = true;

        private System.Windows.Point lastPos = new Point(0, 0);

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }

        public MainParams MainParams
        {
            get { return (MainParams)GetValue(MainParamsProperty); }
            set { SetValue(MainParamsProperty, value); }
        }

        public MainWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();
            Title = FBConst.AppNameFriendly;

            // InitializeComponent has to run first, because the named XAML elements such as
            // timeline and videoPlayer are used from here on.
            timeline.ScaleChanged += Timeline_ScaleChanged;
            playerLoaderTime.Tick += PlayerLoaderTime_Tick;
            wndProcUtil = new PrideVex.WndProcUtil(this);
            wndProcUtil.ClipboardChanged += WndProcUtil_ClipboardChanged;
            // Editor settings are pushed into EditorCore's static configuration before MainParams
            // and its libraries are created.
            LoadSettings();
            MainParams = new MainParams(this);
            MainParams.PropertyChanged += MainParams_PropertyChanged;
            MainParams.MusicLibrary.PropertyChanged += MusicLibrary_PropertyChanged;
            MainParams.GraphicsLibrary.PropertyChanged += GraphicsLibrary_PropertyChanged;
            // Initial GIF and sticker searches with a null term, each bound to its own list view.
            MainParams.GIFsSearch(null, lvGraphicsGIFs);
            MainParams.StickersSearch(null, lvGraphicsStickers);
            CreditsData = new CreditsData();
            ExportParams.Init(false);
            videoPlayer.UpdateDrawMode(app.commonSettings.UseDrawModeWritableBitmap);

            // All five search timers get the same 700 ms interval and their Tick handlers here;
            // none of them is started in this constructor.
            timerPexelsVideo.Interval = TimeSpan.FromMilliseconds(700);
            timerPexelsVideo.Tick += TimerPexelsVideo_Tick;
            timerPexelsPhoto.Interval = TimeSpan.FromMilliseconds(700);
            timerPexelsPhoto.Tick += TimerPexelsPhoto_Tick;
            timerEmojis.Interval = TimeSpan.FromMilliseconds(700);
            timerEmojis.Tick += TimerEmojis_Tick;
            timerGIFs.Interval = TimeSpan.FromMilliseconds(700);
            timerGIFs.Tick += TimerGIFs_Tick;
            timerStickers.Interval = TimeSpan.FromMilliseconds(700);
            timerStickers.Tick += TimerStickers_Tick;
            UpdateUI(true);

            SetDefaultValues();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Timeline_ScaleChanged(double scale)
        {
            holdTimelineScaleChange = true;
            TimelineScale = scale;
            holdTimelineScaleChange = false;
        }

        /// <summary>
        /// Keeps the crash-statistics state EditorWindowActive in step with visibility, so hiding
        /// the window through ShowMainUI(false) also ends that state.
        /// </summary>
        private void MetroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (IsVisible)
            {
                app.crashStat.BeginState(FBApplication.Editor, FBState.EditorWindowActive);
            }
            else
            {
                app.crashStat.EndState(FBApplication.Editor, FBState.EditorWindowActive);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The video is closed before settings are saved (with checkLoad), and the IPC message is
        /// posted last, with a null payload.
        /// </summary>
        private void DoOnWindowClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter closeEventCalled = {0}", closeEventCalled);

            if (!closeEventCalled)
            {
                closeEventCalled = true;
                CloseVideo();
                SaveSettings(true);
                app.ipcManager.Post(15, null, true);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The common settings are saved before the editor settings, each receiving the same
        /// checkLoad flag.
        /// </summary>
        private void SaveSettings(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            app.commonSettings.Save(checkLoad);
            app.editorSettings.Save(checkLoad);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Cancels when CanClose refuses (a dialog is open or a command is running) or when a close
        /// is already in progress. Otherwise the position is stored while lastWindowState still
        /// describes the visible window, and only then is windowClosing set and shutdown done.
        /// </summary>
        private void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!CanClose(true) || windowClosing)
            {
                e.Cancel = true;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, cancelled");
                return;
            }

            SavePositionToSettings();

            windowClosing = true;

            DoOnWindowClose();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs after the window is gone and tells the video player, after DoOnWindowClose has
        /// already closed the video during Closing.
        /// </summary>
        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            videoPlayer.OnClosed();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// EnsureHandle creates the native window handle if none exists yet, so the monitor can be
        /// found before the window is shown; any exception is swallowed and CurrentMonitorStat
        /// keeps its old value.
        /// </summary>
        private void UpdateCurrentMonitor()
        {
            try
            { // handle case without setting focus
                CurrentMonitorStat = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).EnsureHandle());
            }
            catch { }
        }

        /// <summary>
        /// Looked up fresh on every read from the window handle, with no exception handling, unlike
        /// UpdateCurrentMonitor.
        /// </summary>
        internal System.Windows.Forms.Screen CurrentMonitor
        {
            get
            {
                return System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).EnsureHandle());
            }
        }

        /// <summary>
        /// Takes the full pixel bounds of the window's monitor (not the work area) and converts
        /// them to WPF units with PixelsToWPF, so they can be compared with Left, Top, Width and
        /// Height.
        /// </summary>
        public Rect GetCurrentMonitorRectInWpf()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            System.Windows.Forms.Screen currentMonitor = this.CurrentMonitor;
            var originalRect = currentMonitor.Bounds;
            Rect result = PrideVex.BBUtils.PixelsToWPF(currentMonitor, new Rect(originalRect.X, originalRect.Y, originalRect.Width, originalRect.Height));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);

            return result;
        }

        /// <summary>
        /// The rectangle must be applied before the state is read, because SetPositionFromRect may
        /// switch the stored MainWindowState to Maximized when the saved size is too large.
        /// </summary>
        private void SetPositionFromSetting()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter rect: {0}, state: {1}",
                app.editorSettings.MainWindowRect,
                app.editorSettings.MainWindowState);

            SetPositionFromRect(app.editorSettings.MainWindowRect);

            WindowState = app.editorSettings.MainWindowState;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A zero or negative saved size means no usable rectangle (SavePositionToSettings stores
        /// 0,0,0,0 for a maximized window), so only the current size is centered. Otherwise the
        /// size is clamped to the monitor, and an oversized rectangle also marks the stored state
        /// as Maximized.
        /// </summary>
        private void SetPositionFromRect(Rect rect)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter rect: {0}", rect);

            var currentMonitorRect = GetCurrentMonitorRectInWpf();

            if (rect.Width > 0 && rect.Height > 0)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Set size/position from settings");

                if (rect.Width > currentMonitorRect.Width || rect.Height > currentMonitorRect.Height)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Size exceeds monitor size, maximize");

                    app.editorSettings.MainWindowState = WindowState.Maximized;
                }

                rect.Width = Math.Min(rect.Width, currentMonitorRect.Width);
                rect.Height = Math.Min(rect.Height, currentMonitorRect.Height);
                // Contains includes the edges. For a monitor of 0,0,1920,1040 and a saved
                // rectangle of 1500,100,800,600, X becomes min(1500, 1920-800) = 1120 and Y stays
                // min(100, 1040-600) = 100, so the window ends fully on screen.
                if (currentMonitorRect.Contains(rect.X, rect.Y))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Position inside monitor");

                    rect.X = Math.Min(rect.X, currentMonitorRect.Right - rect.Width);
                    rect.Y = Math.Min(rect.Y, currentMonitorRect.Bottom - rect.Height);
                    rect.X = Math.Max(rect.X, currentMonitorRect.X);
                    rect.Y = Math.Max(rect.Y, currentMonitorRect.Y);
                }
                else
                {
                    // The top-left corner lies off this monitor, so the clamped size is centered:
                    // for an 800x600 rectangle on a 1920x1040 monitor at 0,0 this gives X = 560
                    // and Y = 220.
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Size is zero in settings, position to center");

                    rect.X = currentMonitorRect.X + (currentMonitorRect.Width - rect.Width) / 2;
                    rect.Y = currentMonitorRect.Y + (currentMonitorRect.Height - rect.Height) / 2;
                }

                Left = rect.Left;
                Top = rect.Top;
                Width = rect.Width;
                Height = rect.Height;
            }
            else
            {
                // The size is left as it is, and ActualWidth and ActualHeight are centered on the
                // monitor.
                Left = currentMonitorRect.X + (currentMonitorRect.Width - ActualWidth) / 2;
                Top = currentMonitorRect.Y + (currentMonitorRect.Height - ActualHeight) / 2;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void SavePositionToSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Only a Normal last state keeps real bounds; any other state stores an empty
			// rectangle, which SetPositionFromRect later treats as no saved size and centers.
			app.editorSettings.MainWindowRect = lastWindowState == WindowState.Normal ?
                new Rect(Left, Top, ActualWidth, ActualHeight) :  // ActualWidth, when while maximized gives wrong value
                new Rect(0, 0, 0, 0);

			// lastWindowState is stored instead of WindowState, so a window closed while minimized
			// reopens in the state it had before being minimized.
			app.editorSettings.MainWindowState = lastWindowState;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            btnExport = PrideVex.BBUtils.FindChild<Button>(this, "btnExport");
            popupExport = PrideVex.BBUtils.FindChild<Popup>(this, "popupExport");

            btnUpgrade = PrideVex.BBUtils.FindChild<Button>(this, "btnUpgrade");
            popupMain = PrideVex.BBUtils.FindChild<FBPopupBox>(this, "popupMain");
            // The licence-key items and miExportAudioOnly are searched from the popup's content,
            // because a Popup's child is not part of the window's visual tree.
            miEnterLicenseKey = PrideVex.BBUtils.FindChild<MenuItem>(popupMain.PopupContent as DependencyObject, "miEnterLicenseKey");
            miEnterLicenseKeySep = PrideVex.BBUtils.FindChild<Separator>(popupMain.PopupContent as DependencyObject, "miEnterLicenseKeySep");

            textBlockVideoName = PrideVex.BBUtils.FindChild<TextBlock>(this, "textBlockVideoName");
            textBoxVideoName = PrideVex.BBUtils.FindChild<TextBox>(this, "textBoxVideoName");
            btnRename = PrideVex.BBUtils.FindChild<Button>(this, "btnRename");

            miExportAudioOnly = PrideVex.BBUtils.FindChild<MenuItem>((popupExport.Child as ContentControl).Content as DependencyObject, "miExportAudioOnly");

            // SetupUI uses the controls found above, so it must come after these lookups; the
            // saved position is applied afterwards.
            SetupUI();
            SetPositionFromSetting();

            // When the app starts hidden, the window is centered on its current monitor using its
            // actual size and then hidden, which ends the EditorWindowActive state through
            // IsVisibleChanged.
            if (app.IsHiddenOnStartup)
            {
                UpdateCurrentMonitor();
                var currentMonitor = CurrentMonitorStat;
                var currentMonitorRect = PrideVex.BBUtils.PixelsToWPF(currentMonitor, new Rect(currentMonitor.Bounds.Left, currentMonitor.Bounds.Top, currentMonitor.Bounds.Width, currentMonitor.Bounds.Height));

                Left = currentMonitorRect.Left + (currentMonitorRect.Width - ActualWidth) / 2;
                Top = currentMonitorRect.Top + (currentMonitorRect.Height - ActualHeight) / 2;

                ShowMainUI(false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Topmost is cleared once the first render has completed, before the video player gets
            // its own notification.
            Topmost = false;
            videoPlayer.OnContentRendered();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // When the main grid is taller than the reference gridEmpty, the timeline row shrinks
            // by the difference: a 300-high row with gridMain 900 and gridEmpty 850 becomes 300 -
            // 900 + 850 = 250. The timeline scale is recalculated in every case.
            if (gridMain.ActualHeight > gridEmpty.ActualHeight)
            {
                double height = rowTimeline.ActualHeight - gridMain.ActualHeight + gridEmpty.ActualHeight;
                rowTimeline.Height = new GridLength(height);
            }
            timeline.RecalcScale(true);
        }

        private void MetroWindow_StateChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter state: {0}", this.WindowState);

            // Ignoring Minimized means that showing and saving later use the state the window had
            // before it was minimized.
            if (WindowState != WindowState.Minimized)
            {
                lastWindowState = WindowState;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ShowAllMainUI(bool show)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}, lastWindowState: {1}", show, lastWindowState);

            // After visibility is restored, the native ShowWindow call brings back the maximized
            // or normal layout from lastWindowState, and the window is then pushed to the
            // foreground.
            if (show)
            {
                ShowMainUI(true);
                var handle = new WindowInteropHelper(this).Handle;
                if (lastWindowState == WindowState.Maximized)
                {
                    PrideVex.BBUtils.ShowWindow(handle, (uint)PrideVex.WindowShowStyle.ShowMaximized);
                }
                else
                {
                    PrideVex.BBUtils.ShowWindow(handle, (uint)PrideVex.WindowShowStyle.ShowNormal);
                }
                PrideVex.BBUtils.win32SetForegroundWindow(handle);
            }
            else
            {
                ShowMainUI(false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ShowMainUI(bool show)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);
            try
            {
                // Hidden rather than Collapsed; a failure to change visibility is logged and
                // swallowed, so callers never see it.
                Visibility = show ? Visibility.Visible : Visibility.Hidden;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void ExitApplication()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // While the settings dialog is open, its DialogResult is set to close it and this
            // method is queued again on the dispatcher, so Close runs only on a later pass where
            // settingsDialog is null.
            if (settingsDialog != null)
            {
                settingsDialog.DialogResult = true;
                Dispatcher.BeginInvoke(new System.Action(() => { ExitApplication(); }));
            }
            else
            {
                Close();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The checks run in order: a close already under way always passes; an open dialog blocks
        /// and, when asked, is highlighted; a running command blocks. With highlightDialog false,
        /// the check has no visible side effect.
        /// </summary>
        internal bool CanClose(bool highlightDialog)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (windowClosing)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true, windowClosing");
                return true;
            }

            if (BBDialogBase.IsDialogShown)
            {
                if (highlightDialog)
                {
                    BBDialogBase.HighlightTopmostDialog();
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, dialog shown");
                return false;
            }

            if (ExecutingCommand)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, ExecutingCommand");
                return false;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        #region Settings

        /// <summary>
        /// The licence-key menu entry, its separator and the upgrade button are shown only under a
        /// limited licence, and the separator simply copies the entry's visibility. An open
        /// settings dialog is refreshed the same way.
        /// </summary>
        private void SetupUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            //Purchasing License UI handle
            miEnterLicenseKey.Visibility = FBCommon.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;
            miEnterLicenseKeySep.Visibility = miEnterLicenseKey.Visibility;
            btnUpgrade.Visibility = FBCommon.IsLicenseLimited ? Visibility.Visible : Visibility.Collapsed;

            lblSubtitlesMoreCredits.Text = FBCommon.IsLicenseLimited ? Properties.Resources.Upgrade_for_more : Properties.Resources.Buy_credits;
            if (settingsDialog != null)
            {
                settingsDialog.SetupUI();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void LoadSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The media reader provider is forced to the FBP provider in the editor settings
            // before it is copied, so any stored choice is overwritten on every start.
            app.editorSettings.MediaReaderProvider = TMediaReaderProviderCore.MediaReaderProviderFBP;
            EditorCore.MediaReaderProvider = app.editorSettings.MediaReaderProvider;
            EditorCore.GraphicsManagerType = app.editorSettings.GraphicsManagerType;
            EditorCore.GMUseSurfacePool = app.editorSettings.GMUseSurfacePool;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion Settings

        #region UI events

        const double toolbarFadeDur = 0.3;

        Window fullscreenWnd;
        Border fullscreenBrd;
        Window toolbarWnd;
        BindingBase videoPlayerVideoClipRectBinding;
        bool toolbarVisible;

        System.Timers.Timer MouseMoveTimer;

        #endregion UI events

        #region Subtitles UIHandle

        /// <summary>
        /// Everything before the last two combo items is removed, keeping the two fixed trailing
        /// entries (one is the Add Translation entry). Inserting at index 0 in descending name
        /// order leaves the languages ascending: names B, A, C are inserted as C, B, A and end up
        /// as A, B, C.
        /// </summary>
        private void InitUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            disableUpdateProps = true;

            gridVisualContainer.Children.Clear();

            IEnumerable<FBLanguageItem> languages = SubtitlesData.GetLanguages();
            while (cbxSubtitlesLanguage.Items.Count > 2)
            {
                cbxSubtitlesLanguage.Items.RemoveAt(0);
            }
            foreach (FBLanguageItem languageItem in languages.OrderByDescending(x => x.Name))
            {
                cbxSubtitlesLanguage.Items.Insert(0, languageItem);
            }
            // All of the rebuild, including this selection, runs with disableUpdateProps set, so
            // no language update is started.
            cbxSubtitlesLanguage.SelectedItem = SubtitlesData.Language;

            disableUpdateProps = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void cbxSubtitlesLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (disableUpdateProps)
            {
                return;
            }

            // Picking a real language item starts an update only when it differs from the current
            // subtitles language.
            if (e.AddedItems.Cast<object>().Any(x => x is FBLanguageItem))
            {
                FBLanguageItem languageItem = cbxSubtitlesLanguage.SelectedItem as FBLanguageItem;
                if (!languageItem.Equals(this.SubtitlesData.Language))
                {
                    UpdateSubtitlesLanguage(languageItem);
                }
            }
            else
            {
                // A fixed non-language entry was picked. It is read first, the previous selection
                // is then restored under suppression so the combo never stays on that entry, and
                // the Add Translation entry finally opens the add-translation flow.
                var currentSelectedItem = cbxSubtitlesLanguage.SelectedItem;
                disableUpdateProps = true;

                cbxSubtitlesLanguage.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;

                disableUpdateProps = false;

                if (currentSelectedItem == cbxSubtitlesLanguage_AddTransation)  // Add New Translation dummy entry
                {
                    btnAddTranslation_Click(null, null);
                }
            }
        }

        #endregion Subtitles UIHandle

    }
}

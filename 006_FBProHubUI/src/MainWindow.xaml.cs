/*
 * Lists recordings and projects as tiles, keeps that list in step with the disk, and hands videos
 * to a separate editor or recorder process over IPC or to an in-process preview window. The
 * constructor builds the MainParams object behind the tile lists, saves the shared records list
 * when MainParams reports a change, and starts FileSystemWatchers. Their delete events go through
 * a 100 ms timer, so the list is reloaded once, on the UI thread. Context-menu handlers check that
 * a record's files exist and that the editor does not have the same record open before they
 * rename, copy or delete it, and then save changes through app.recordsList. Closing passes through
 * CanClose, which may hide the window and activate the editor or recorder instead. DoOnWindowClose
 * stops the watchers and thumbnail work and saves settings once, guarded by closeEventCalled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrideVex;
using BBCustomControlsNew;
using FBProHubUI.Data;
using FBUtils;
using Microsoft.Win32;
using System.IO;
using System.Windows.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using System.Timers;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBProHubUI.Previewer;
using System.Windows.Interop;
using System.Collections;
using System.Xml.Linq;
using FBProCommon.Data;
using NorvoFenNew;
using FBProCommon;

namespace FBProHubUI
{
    public partial class MainWindow : BBDialogBase
    {
        /// <summary>
        /// Last window state that was not Minimized, kept by MetroWindow_StateChanged;
        /// ShowAllMainUI uses it to choose between a maximized and a normal restore, and its
        /// default value is Normal.
        /// </summary>
        internal System.Windows.WindowState lastWindowState;
        /// <summary>
        /// Shared application object; the records list, the settings objects, the IPC manager and
        /// the statistics all live on it and are used by most methods here.
        /// </summary>
        App app = (App)App.Current;
        /// <summary>
        /// Watches the recorder save folder (recorderSettings.SavePath) for deleted files; created
        /// in UpdateFileWatcher and released in StopFileWatcher.
        /// </summary>
        FileSystemWatcher fileWatcher;
        /// <summary>
        /// Watches the editor projects folder (editorSettings.ProjectsFolder) for deleted files,
        /// paired with fileWatcher and handled by the same Deleted handler.
        /// </summary>
        FileSystemWatcher fileWatcherProjects;
        /// <summary>
        /// Gate for the watchers: while false, delete events do not start the reload timer.
        /// DeleteRecording clears it around its own file deletions, and EnableFileWatcher lets
        /// other code set it.
        /// </summary>
        bool fileWatcherUpdateFile = true;
        /// <summary>
        /// Normal means the close came from the user; ExitApplication sets Silent, and then
        /// CanClose skips handing focus to the editor or recorder and lets the window close.
        /// </summary>
        public FBCloseMode closeMode = FBCloseMode.Normal;
        /// <summary>
        /// Set once a Closing event is accepted. From then on CanClose answers true at once, later
        /// Closing events are cancelled, and UpdateLicenseState stops refreshing the UI.
        /// </summary>
        bool windowClosing = false;
        /// <summary>
        /// Becomes true after the first run of DoOnWindowClose, so the Closed handler and the
        /// finalizer do not both run the shutdown work.
        /// </summary>
        public bool closeEventCalled = false;
        /// <summary>
        /// When non-null, EnterLicense asks this settings dialog to refresh its license display
        /// after a license is entered successfully.
        /// </summary>
        SettingsDialog currentSettingsDialog = null;
        /// <summary>
        /// Registered as a dependency property so the XAML can bind to MainParams and its change
        /// notifications.
        /// </summary>
        public static readonly DependencyProperty MainParamsProperty = DependencyProperty.Register("MainParams", typeof(MainParams), typeof(MainWindow));
        public MainParams MainParams { get { return (MainParams)GetValue(MainParamsProperty); } set { SetValue(MainParamsProperty, value); } }
        /// <summary>
        /// Debounce timer for watcher delete events; its interval is 100 ms, and it is rebuilt by
        /// UpdateFileWatcher and dropped by StopFileWatcher.
        /// </summary>
        System.Timers.Timer fileWatcherTimer;
        /// <summary>
        /// Tile title captured when the rename TextBox gets focus. Escape restores it, and
        /// StopEditVideoName compares against it to decide whether a rename is needed.
        /// </summary>
        string videoNameValue;
        /// <summary>
        /// Time of the last editor launch from StartEditVideo; starting at MinValue lets the first
        /// call pass the two-second check.
        /// </summary>
        DateTime lastStartEditVideo = DateTime.MinValue;

        /// <summary>
        /// Preview/edit window; non-null from its creation in StartPreviewVideo until its own
        /// Closed handler sets it back to null.
        /// </summary>
        VideoEditWindow videoEditWindow;

        public MainWindow()
        {
            // The order matters: MainParams and its PropertyChanged hook must exist before
            // anything that loads or changes the lists, and the file watchers start only after the
            // list has been loaded.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            MainParams = new MainParams();
            MainParams.PropertyChanged += MainParams_PropertyChanged;
            app.fbStats.StartStatThread();

            this.Title = Properties.Resources.Videos;

            // The tile lists are pinned to exactly the default tile area, so the first layout
            // sizes the window to the default grid. MetroWindow_Loaded later measures that size
            // and then releases the limits.
            Size minTileSize = MainParams.GetDefaultTileSize();
            lvRecordings.MinWidth = lvRecordings.MaxWidth = minTileSize.Width;
            lvRecordings.MinHeight = lvRecordings.MaxHeight = minTileSize.Height;
            lvProjects.MinWidth = lvProjects.MaxWidth = minTileSize.Width;
            lvProjects.MinHeight = lvProjects.MaxHeight = minTileSize.Height;

            LoadSettings();

            // Because of the short-circuit ||, ClearRecordingsNewFlag is not called when
            // SplitRecordingsAndProjects returns true; the records list is saved only when one of
            // them returns true.
            if (MainParams.SplitRecordingsAndProjects() || MainParams.ClearRecordingsNewFlag())
            {
                app.recordsList.Save(false);
            }

            MainParams.UpdateRecordsList(false, true);

            // With no projects to show, the window opens on the recordings tab.
            if (MainParams.NoProjects)
            {
                tiRecordings.IsSelected = true;
            }

            ExportParams.Init(false);

            UpdateFileWatcher();
            UpdateUI();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The finalizer posts the same shutdown path as Closed to the window's Dispatcher, as it
        /// runs on its own thread; closeEventCalled keeps that work from running twice.
        /// </summary>
        ~MainWindow()
        {
            // Dispatcher.BeginInvoke only queues the work, so DoOnWindowClose runs later on the UI
            // thread, if that dispatcher is still processing.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Dispatcher.BeginInvoke(new Action(DoOnWindowClose));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            // btnClose comes from the applied template, so it can only be wired after
            // base.OnApplyTemplate. Its click goes through Close and therefore through Closing and
            // CanClose.
            base.OnApplyTemplate();

            this.btnClose.Click += (s, e) => { Close(); };
        }

        void MetroWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Crash statistics record the time the hub window is visible as its own state, opened
            // on show and closed on hide.
            if (IsVisible)
            {
                app.crashStat.BeginState(FBApplication.HUB, FBState.HUBWindowActive);
            }
            else
            {
                app.crashStat.EndState(FBApplication.HUB, FBState.HUBWindowActive);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void MetroWindow_StateChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter state: {0}", WindowState);
            // Minimized is not stored, so showing the window again after a hide restores it to
            // maximized or normal rather than to minimized.
            if (WindowState != System.Windows.WindowState.Minimized)
                this.lastWindowState = WindowState;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void DoOnWindowClose()
        {
            // The shutdown order closes the preview window first, then stops the watchers so that
            // shutdown deletions do not queue reloads, then stops thumbnail work. After that it
            // clears the New flags and saves with checkLoad set to true, then stops the statistics
            // thread.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter closeEventCalled = {0}", closeEventCalled);
            if (!closeEventCalled)
            {
                videoEditWindow?.Close();
                StopFileWatcher();
                StopThumbnailGeneration();

                MainParams.ClearRecordingsNewFlag();
                SaveSettings(true);
                app.fbStats.StopStatThread();
                closeEventCalled = true;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void MetroWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A Closing event is cancelled if CanClose refuses (a dialog is open, the preview
            // window refuses, or control was handed to another app) or if a close is already under
            // way.
            if (!CanClose() || windowClosing)
            {
                e.Cancel = true;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, cancelled");
                return;
            }

            // From here on, CanClose answers true and any further Closing event is cancelled.
            windowClosing = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void MetroWindow_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Closed is the normal route into the shutdown work; the finalizer is the other route,
            // and closeEventCalled stops the work from repeating.
            DoOnWindowClose();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void MetroWindow_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal System.Windows.Forms.Screen CurrentMonitor
        {
            // EnsureHandle creates the Win32 window handle if it does not exist yet, so the
            // monitor can be found even before the window has been shown.
            get { return System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).EnsureHandle()); }
        }

        void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Width by which the window can shrink from the default grid to the minimum grid. For
            // example, with TileMinWidth 200, TileMargin 10, 4 default and 2 minimum columns, this
            // is 210 * 2 + 8 = 428.
            double tileWidthOffset = (MainParams.TileMinWidth + MainParams.TileMargin) * (MainParams.TilesDefCols - MainParams.TilesMinCols) + 8;
            // Height offset in the same way, minus one margin plus ExtraMinHeight. With TileHeight
            // 150, TileMargin 10, 3 default and 1 minimum rows and no extra, this is 160 * 2 - 10
            // = 310.
            double tileHeightOffset = (MainParams.TileHeight + MainParams.TileMargin) * (MainParams.TilesDefRows - MainParams.TilesMinRows) - MainParams.TileMargin + MainParams.ExtraMinHeight;

            // ActualWidth and ActualHeight still describe the content-sized window at the default
            // grid here, so subtracting the offsets gives the size of the minimum grid.
            this.MinWidth = this.ActualWidth - tileWidthOffset;
            this.MinHeight = this.ActualHeight - tileHeightOffset;
            // Automatic sizing is switched off so the explicit Height below and later user
            // resizing are not overridden by the content size.
            this.SizeToContent = SizeToContent.Manual;

            // The start height is the minimum plus 0.3 of a tile row; with a 150 tile and a 10
            // margin that is 48 units above the minimum.
            this.Height = this.MinHeight + (MainParams.TileHeight + MainParams.TileMargin) * 0.3;

            // The pinned limits from the constructor are released: the maximums become unbounded
            // and the minimums are lowered by the same offsets as the window, so the lists can
            // shrink to the minimum grid.
            lvRecordings.MaxWidth = lvRecordings.MaxHeight = double.PositiveInfinity;
            lvRecordings.MinWidth -= tileWidthOffset;
            lvRecordings.MinHeight -= tileHeightOffset;
            lvProjects.MaxWidth = lvProjects.MaxHeight = double.PositiveInfinity;
            lvProjects.MinWidth -= tileWidthOffset;
            lvProjects.MinHeight -= tileHeightOffset;

            var cm = CurrentMonitor;
            // Monitor bounds come in device pixels and are converted to WPF units before
            // centering. The full monitor bounds are used, not the working area.
            var area = BBUtils.PixelsToWPF(cm, new Rect(cm.Bounds.Left, cm.Bounds.Top, cm.Bounds.Width, cm.Bounds.Height));
            // Centered with the same arithmetic on both axes: a 1920-wide area and a 1000-wide
            // window give Left = 460 plus the area's own left edge.
            Left = area.Left + (area.Width - ActualWidth) / 2;
            Top = area.Top + (area.Height - ActualHeight) / 2;

            SetupUI();

            // When the app starts hidden, the window stays hidden after loading until something
            // calls ShowAllMainUI(true).
            if (app.IsHiddenOnStartup)
                ShowAllMainUI(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The early exit needs both lists to be shorter than the minimum column count; if
            // either list reaches that count, the tiles are stretched to fill the width.
            if (lvProjects.Items.Count < MainParams.TilesMinCols && lvRecordings.Items.Count < MainParams.TilesMinCols)
            {
                // If there are in total less items then minimum columns, then do not fill the width.
                MainParams.CalculatedTileWidth = MainParams.TileMinWidth;
                return;
            }

            // Number of minimum-width tiles, with their margins, that fit across the tab control.
            // The 8 matches the allowance in MetroWindow_Loaded.
            double colCountLivePart = (tabControl.ActualWidth + 8) / (MainParams.TileMinWidth + MainParams.TileMargin);
            // The width is shared equally among the whole columns that fit. With a 1000-wide tab
            // control, 200 tiles and a 10 margin: 1008 / 210 = 4.8, floor 4, so the width is 1008
            // / 4 - 10 = 242.
            MainParams.CalculatedTileWidth = (tabControl.ActualWidth + 8) / Math.Floor(colCountLivePart) - MainParams.TileMargin;
        }

        private async void MetroWindow_ContentRendered(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Topmost is cleared once the content has rendered, so the window stops staying above
            // other windows.
            this.Topmost = false;

            // License messages are checked first, before any import runs and before the import
            // dialogs.
            ShowFullLicenseMessageIfNeeded();

            // Each scan flag is cleared and saved after the import attempt, whatever its result,
            // so each import runs at most once. The result dialog appears only when something was
            // imported and the window is not hidden.
            if (app.commonSettings.ScanForFB5Videos)
            {
                lblImportingVideos.Text = Properties.Resources.Importing_Flashback_Pro_5_projects_d;
                bool imported = await MainParams.ImportFB5Videos();
                app.commonSettings.ScanForFB5Videos = false;
                app.commonSettings.Save(false);
                if (imported && !app.IsHiddenOnStartup)
                {
                    BBDialog.Show(Properties.Resources.Flashback_found_projects_created_with_Pro_v5, Properties.Resources.Imported_projects, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                }
            }

            if (app.commonSettings.ScanForEx6Videos)
            {
                lblImportingVideos.Text = Properties.Resources.Importing_Flashback_Express_6_videos_d;
                bool imported = await MainParams.ImportEx6Videos();
                app.commonSettings.ScanForEx6Videos = false;
                app.commonSettings.Save(false);
                if (imported && !app.IsHiddenOnStartup)
                {
                    BBDialog.Show(Properties.Resources.Flashback_found_videos_recorded_with_Flashback_Express_version_6, Properties.Resources.Imported_videos, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void MainParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty list gets its vertical scrollbar disabled, and a list with items goes back
            // to Auto, each time MainParams reports a change in emptiness.
            if (e.PropertyName == "NoRecordings")
            {
                ScrollViewer.SetVerticalScrollBarVisibility(lvRecordings, MainParams.NoRecordings ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
            }
            if (e.PropertyName == "NoProjects")
            {
                ScrollViewer.SetVerticalScrollBarVisibility(lvProjects, MainParams.NoProjects ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
            }
        }

        void SaveSettings(bool checkLoad)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The records list is saved before the common settings; checkLoad is passed to both
            // unchanged, true on final shutdown and false everywhere else.
            app.recordsList.Save(checkLoad);
            app.commonSettings.Save(checkLoad);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void ShowFullLicenseMessageIfNeeded()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Nothing runs while the app starts hidden, so the flag keeps its value until the
            // window is shown on a later start.
            if (!app.IsHiddenOnStartup)
            {
                if (FBCommon.LicenseStatus == RegSysLicenceStatus.Valid)
                {
                    // MessageOnFullLicense works as an armed flag. It is set while the license is
                    // not valid, so the first check with a valid license opens the first-run page,
                    // shows the thanks dialog once, and then clears the flag.
                    if (app.commonSettings.MessageOnFullLicense)
                    {
                        BBUtils.NavigateWeb(FBCommon.FirstRunLink);
                        BBDialog.Show(string.Format(Properties.Resources.Thanks_for_buying_p, FBConst.AppNameFriendly), this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.None);
                        app.commonSettings.MessageOnFullLicense = false;
                        app.commonSettings.Save(false);
                    }
                }
                else
                {
                    // The flag is saved only when it actually changes, which avoids a settings
                    // write on every start without a license.
                    if (!app.commonSettings.MessageOnFullLicense)
                    {
                        app.commonSettings.MessageOnFullLicense = true;
                        app.commonSettings.Save(false);
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ShowAllMainUI(bool show, string activatedFromApp = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);
            // Visibility is changed first. The Win32 calls below then restore the window to its
            // last non-minimized state and bring it to the foreground, which setting Visibility
            // alone does not do.
            ShowMainUI(show);
            if (show)
            {
                IntPtr handle = new WindowInteropHelper(this).Handle;
                WindowShowStyle cmd = lastWindowState == System.Windows.WindowState.Maximized ? WindowShowStyle.ShowMaximized : WindowShowStyle.ShowNormal;
                BBUtils.ShowWindow(handle, (uint)cmd);
                BBUtils.win32SetForegroundWindow(handle);
                // Only the editor's IPC name counts, so a null or any other caller clears the
                // flag; the flag is not touched when hiding. CanClose and StartEditor read it.
                MainParams.WasActivatedFromEditor = activatedFromApp==FBConst.IPCEditorName;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void ShowMainUI(bool show)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, show {0}", show);
            // Exceptions from changing Visibility are logged and swallowed, so callers in the
            // close and IPC paths keep going.
            try
            {
                this.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CheckAndSaveRecordsList()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Saves only when the list differs from its cached state; this runs before the
            // recorder or editor is started.
            if (app.recordsList.HasChangedAfterCache())
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "RecordsList has changed after cache, save it");
                app.recordsList.Save(false);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void ExitApplication()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Silent mode makes CanClose skip the hand-off to the editor or recorder. A shown
            // dialog or a preview window that refuses can still block the close.
            closeMode = FBCloseMode.Silent;
            this.Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal bool CanClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // ExitApplication called from second instance... only close main ui
            if (windowClosing)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true, windowClosing");
                return true;
            }

            if (IsDialogShown)
            {
                HighlightTopmostDialog();
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, dialog shown");
                return false;
            }

            // The comparison with false is needed because videoEditWindow may be null, and a null
            // result must not block closing.
            if (videoEditWindow?.CanClose() == false)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, VideoEditWindow shown");
                return false;
            }

            // App should continue running in tray... in this case Editor or Recorder...

            // We cannot know if user like this App or the other, but if user wants to close this App / activates the other one, 
            // this app should close, if the other one is starting or running...

            // only if close by user... not if requested from other app!
            if (closeMode == FBCloseMode.Normal)
            {
                // The editor hand-off applies only when this window was activated from the editor.
                // The recorder hand-off below applies whenever a recorder client is connected. In
                // both cases the window is hidden, settings are saved, the other app is activated,
                // and false cancels the close.
                if (app.ipcManager.HasClientOfName(FBConst.IPCEditorName) && MainParams.WasActivatedFromEditor)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, was activated from Editor, hide window");
                    ShowAllMainUI(false);
                    SaveSettings(false);

                    app.ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCEditorName);
                    return false;
                }

                if (app.ipcManager.HasClientOfName(FBConst.IPCRecorderName))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, switch to Recorder, hide window");
                    ShowAllMainUI(false);
                    SaveSettings(false);

                    app.ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCRecorderName);
                    return false;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        void SetupUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void LoadSettings()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void UpdateUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateLicenseState()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // OnFinished is called before on the window is created...
            if (!windowClosing)
            {
                SetupUI();
                LoadSettings();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void EnterLicense(bool topmost = false, Point? dialogCenter = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The current key is offered to the dialog only when the license is valid; a null
            // LicenseDetails or LicenceInfo yields null through the ?. chain.
            bool ok =  EnterLicenseDialog.Show(this, topmost, dialogCenter,
                FBCommon.LicenseStatus == RegSysLicenceStatus.Valid ? FBCommon.LicenseDetails?.LicenceInfo?.Key : "");

            // The open settings dialog is refreshed only after a successful entry.
            if (ok && currentSettingsDialog != null)
                currentSettingsDialog.UpdateLicenseUI();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private async Task StartRecorder()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Unsaved changes to the records list are written before the recorder is started.
            CheckAndSaveRecordsList();

            if (await FBCommon.StartRecorder(app.ipcManager, FBCommon.noSplashOnStartupFlag))
            {
                // Hub will be closed, but sometimes closing the window is cancelled by dialog, so better hide it in advance...
                // isFromThumbnailApp == false ShowUI otherwise cannot assure closing...
                ShowAllMainUI(false);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private FBIPCEditVideoResultKind OpenProject(FBRecordInfo recInfo, FBIPCEditVideoFeature editFeature)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter recInfo: {0}", recInfo != null);
            // Starting at Loading makes the loop run at least once.
            FBIPCEditVideoResultKind result = FBIPCEditVideoResultKind.Loading;
            // Up to 5 tries; each Loading reply waits 1 second, so at most about 5 seconds of
            // waiting on top of the send times.
            int loadingTryCount = 5;
            while (result == FBIPCEditVideoResultKind.Loading && loadingTryCount > 0)
            {
                // Reset before every try, so a missing reply or an unreadable one ends the loop
                // with Error instead of repeating.
                result = FBIPCEditVideoResultKind.Error;
                var resultMsg = app.ipcManager.SendObject((int)FBIPCMessageTypes.EditVideo, new FBIPCVideoInfo(recInfo, editFeature), FBConst.IPCEditorName, true, TimeSpan.Zero);
                if (resultMsg != null)
                {
                    var info = resultMsg.MessageAs<FBIPCEditVideoResult>();
                    if (info != null)
                    {
                        result = info.Result;
                        BBLog.Info(MethodBase.GetCurrentMethod(), "FBIPCMessageTypes.EditVideo returned {0}", result);

                        if (result == FBIPCEditVideoResultKind.Loading)
                        {
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Wait for loading delay");
                            loadingTryCount--;
                            // Blocking wait; StartEditor calls this method from the continuation
                            // of the editor start task, while the UI thread sits in the progress
                            // dialog.
                            Task.Delay(1000).Wait();
                        }
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "FBIPCMessageTypes.EditVideo returned null");
                    }
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Timeout!!!");
                }
            }
            // Loading can only survive here when all 5 tries returned Loading; StartEditor then
            // shows the close-the-editor message.
            if (result == FBIPCEditVideoResultKind.Loading)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Still loading after 5 loading attempts");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        // Return value indicates if action to edit has been started.
        private bool StartEditor(FBRecordInfo recInfo, FBIPCEditVideoFeature editFeature = FBIPCEditVideoFeature.None)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter recInfo: {0}", recInfo != null);

            // Only a running editor is asked which video it has open, with a 5-second timeout. A
            // timeout or an empty reply is logged and the launch goes ahead without asking the
            // user.
            if (app.ipcManager.HasClientOfName(FBConst.IPCEditorName))
            {
                var resultMsg = app.ipcManager.Send((int)FBIPCMessageTypes.GetEditVideo, null, FBConst.IPCEditorName, true, TimeSpan.FromSeconds(5));
                if (resultMsg != null)
                {
                    var info = resultMsg.MessageAs<FBIPCVideoInfo>();
                    if (info != null)
                    {
                        // if app was started from Editor via F12 we skip this dialog because user wants to switch to the other window...
                        if (!MainParams.WasActivatedFromEditor && info.RecordInfo?.Id != recInfo?.Id)
                        {
                            BBDialogOptions options = new BBDialogOptions();
                            options.Caption = Properties.Resources.Open_project;
                            options.Text = Properties.Resources.Opening_this_project_will_close_your_current_project;
                            options.Buttons = BBMessageBoxButtons.OKCancel;
                            options.Button1Name = Properties.Resources.Continue;
                            options.Icon = BBMessageBoxIcon.Question;
                            if (BBDialog.Show(options) == BBDialogResult.Cancel)
                            {
                                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, user cancelled dialog");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "FBIPCMessageTypes.GetEditVideo returned null");
                    }
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Timeout!!!");
                }
            }

            // Unsaved list changes are written before the editor process may read them.
            CheckAndSaveRecordsList();

            // An infinite, non-cancellable progress dialog. Its ShowDialog below blocks this
            // method until the continuation closes it.
            BBProgressDialog dlg = BBProgressDialog.Create(new BBProgressDialogOptions { HideCancel = true, Text = Properties.Resources.Opening_project_this_may_take_some_time_d, InfiniteProgress = true });

            bool res = false;
            var editVideoResult = FBIPCEditVideoResultKind.Error;

            // The no-splash flag is always passed; the no-new-project flag is added only when a
            // specific record is being opened.
            string commandLineOptions = FBCommon.noSplashOnStartupFlag;
            if (recInfo != null)
            {
                commandLineOptions = commandLineOptions + " " + FBCommon.noNewProjectOnStartupFlag;
            }

            FBCommon.StartEditor(app.ipcManager, commandLineOptions).ContinueWith((t) =>
            {
                // t.Result is available here because ContinueWith runs after the start task has
                // finished; res and editVideoResult are read only after ShowDialog returns.
                res = t.Result;

                // The dialog text changes to the import message only for records that have not
                // been edited and that come from FB5.
                if (res && recInfo != null && !recInfo.IsEdited && recInfo.IsFB5Video)
                {
                    Dispatcher.Invoke(() => dlg.SetText(Properties.Resources.Importing_Flashback_Pro_Project));
                }

                if (res)
                {
                    editVideoResult = OpenProject(recInfo, editFeature);
                }

                // Closing the dialog through the Dispatcher ends the ShowDialog call below and
                // resumes this method on the UI thread.
                Dispatcher.Invoke(() => dlg.Close());
            });
            dlg.ShowDialog();

            if (res)
            {
                // CannotClose and Loading show the same close-the-editor message. Success and
                // AlreadyOpened hide the hub and activate the editor. The retry/cancel answer to
                // the Error dialog is not used.
                switch (editVideoResult)
                {
                    case FBIPCEditVideoResultKind.Error:
                        BBDialog.Show(Properties.Resources.Open_in_Editor, Properties.Resources.Failed_opening_project, BBMessageBoxButtons.RetryCancel, BBMessageBoxIcon.Warning);
                        break;
                    case FBIPCEditVideoResultKind.CannotClose:
                        BBDialog.Show(string.Format(Properties.Resources.Close_the_editor_window_before_p, Properties.Resources.opening), Properties.Resources.Failed_opening_project, BBMessageBoxButtons.OK, BBMessageBoxIcon.Question);
                        break;
                    case FBIPCEditVideoResultKind.Loading:
                        BBDialog.Show(string.Format(Properties.Resources.Close_the_editor_window_before_p, Properties.Resources.opening), Properties.Resources.Failed_opening_project, BBMessageBoxButtons.OK, BBMessageBoxIcon.Question);
                        break;
                    case FBIPCEditVideoResultKind.Success:
                    case FBIPCEditVideoResultKind.AlreadyOpened:
                        ShowAllMainUI(false);
                        app.ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCEditorName);
                        break;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            // The return value only reports whether the editor process started, not whether the
            // project opened.
            return res;
        }

        private void OpenEditor_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A null record makes the editor start with a new project; the usage statistic counts
            // only launches that actually started.
            if (StartEditor(null))
            {
                app.fbStats.AddUsageStat(UsageStatAction.HubCreateNewProjectUsed, "", 1);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void StopThumbnailGeneration(IEnumerable source)
        {
            // A null ItemsSource is ignored and items without a RecordInfo are skipped; Cast
            // throws if any element is not an FBVideoListItem.
            if (source != null)
            {
                foreach (FBVideoListItem item in source.Cast<FBVideoListItem>())
                {
                    if (item.RecordInfo != null)
                    {
                        item.RecordInfo.StopCacheGeneration();
                    }
                }
            }
        }

        public void StopThumbnailGeneration()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Thumbnail and cache generation is stopped for both lists, recordings and projects.
            StopThumbnailGeneration(lvRecordings.ItemsSource);
            StopThumbnailGeneration(lvProjects.ItemsSource);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        bool CheckVideoExists(FBVideoListItem item)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // An item with no RecordInfo counts as missing without showing a message.
            var exists = item.RecordInfo != null;
            if (exists)
            {
                // A record counts as present if either its video file or its project file exists.
                // Only when both are gone does the user see the message and the list get reloaded.
                if (!File.Exists(item.RecordInfo.Path) && !File.Exists(item.RecordInfo.ProjectPath))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Video and project don't exist: {0}, {1}", item.RecordInfo.Path, item.RecordInfo.ProjectPath);
                    BBDialog.Show(Properties.Resources.The_video_file_does_not_exist, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Question);
                    MainParams.UpdateRecordsList(false, true);
                    exists = false;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", exists);
            return exists;
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Blocks a command only when the running editor reports the same record Id; no editor, a
        /// timeout or an empty reply all allow it. Callers check CheckVideoExists first with
        /// &amp;&amp;, so item.RecordInfo is non-null here.
        /// </summary>
        bool CheckAllowCommandUI(FBVideoListItem item, string title, string command)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool allow = true;

            if (app.ipcManager.HasClientOfName(FBConst.IPCEditorName))
            {
                var resultMsg = app.ipcManager.Send((int)FBIPCMessageTypes.GetEditVideo, null, FBConst.IPCEditorName, true, TimeSpan.FromSeconds(5));
                if (resultMsg != null)
                {
                    var info = resultMsg.MessageAs<FBIPCVideoInfo>();
                    if (info != null)
                    {
                        if (info.RecordInfo?.Id == item.RecordInfo.Id)
                        {
                            BBDialog.Show(string.Format(Properties.Resources.Close_the_editor_window_before_p, command), title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Question);
                            allow = false;
                        }
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "FBIPCMessageTypes.GetEditVideo returned null");
                    }
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Timeout!!!");
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", allow);
            return allow;
        }

        void miRename_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if (CheckVideoExists(item) && CheckAllowCommandUI(item, Properties.Resources.Rename, Properties.Resources.renaming))
            {
                // From the menu item it goes up to its ContextMenu, then to the placement target
                // (the tile's menu toggle button), then to that button's parent, and searches
                // there for the title TextBlock.
                TextBlock textBlockVideoName = BBUtils.FindChild<TextBlock>((((sender as MenuItem).Parent as ContextMenu).PlacementTarget as FBToggleButtonWithPopup).Parent as UIElement, "textBlockVideoName");
                StartEditVideoName(textBlockVideoName);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void miCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if (CheckVideoExists(item) && CheckAllowCommandUI(item, Properties.Resources.Duplicate, Properties.Resources.duplicating))
            {
                // Copying starts only after the same existence check and editor check used for
                // rename and delete.
                CopyRecording(item.RecordInfo.Id);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void miFileLocation_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if (CheckVideoExists(item))
            {
                // Edited records open the folder of their project file, unedited ones the folder
                // of the video file.
                if (item.RecordInfo.IsEdited)
                    BBUtils.OpenFileFolder(item.RecordInfo.ProjectPath);
                else
                    BBUtils.OpenFileFolder(item.RecordInfo.Path);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void miDelete_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if (CheckVideoExists(item) && CheckAllowCommandUI(item, Properties.Resources.Delete, Properties.Resources.deleting))
            {
                // This window is passed as owner so the confirmation and error dialogs belong to
                // it.
                DeleteRecording(this, item.RecordInfo.Id);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public string CopyRecording(string id)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string newId = null;

            // An unknown id skips all work and returns null.
            FBRecordInfo recInfo = app.recordsList.Files.FirstOrDefault(x => x.Id == id);
            if (recInfo != null)
            {
                string newTitle = recInfo.Title;
                // Copy_format with an empty argument gives the bare copy suffix. A title that
                // already ends with it is reused unchanged, so copying a copy does not stack
                // suffixes.
                if (!recInfo.Title.EndsWith(string.Format(Properties.Resources.Copy_format, "")))
                {
                    newTitle = string.Format(Properties.Resources.Copy_format, recInfo.Title);
                }
                // Progress runs from 0 to 100, and the dialog appears only if the copy takes
                // longer than 1 second.
                BBProgressDialog dlg = BBProgressDialog.Create(new BBProgressDialogOptions { Caption = Properties.Resources.Duplicate, Text = Properties.Resources.Copying_files_d, Maximum = 100, VisibilityDelay = TimeSpan.FromSeconds(1) });
                dlg.ShowWithAsyncTask((d, p) =>
                {
                    // Edited records are copied into the editor projects folder, unedited ones
                    // into the recorder save folder.
                    newId = app.recordsList.Copy(id, recInfo.IsEdited ? app.editorSettings.ProjectsFolder : app.recorderSettings.SavePath, newTitle, (current, total) =>
                    {
                        // The callback reports progress as a percentage, for example 30 of 120
                        // parts gives 25; it returns false once cancellation is requested, asking
                        // Copy to stop.
                        Dispatcher.Invoke(() => { dlg.Progress = (double)current / total * 100; });
                        return !dlg.CancelToken.IsCancellationRequested;
                    }
                    );
                    return true;
                });
                // A null id after the dialog returns leaves the list untouched; otherwise the list
                // is saved and the tiles are refreshed.
                if (newId != null)
                {
                    app.recordsList.Save(false);
                    MainParams.UpdateRecordsList(false, false);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", newId);
            return newId;
        }

        /// <returns>Returns true if deleted, otherwise false.</returns>
        public bool DeleteRecording(Window owner, string id)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBDialogOptions options = new BBDialogOptions();
            options.Owner = owner;
            options.Caption = Properties.Resources.Delete_recording_q;
            options.Text = Properties.Resources.Are_you_sure_you_want_to_delete_the_video_q;
            options.Buttons = BBMessageBoxButtons.OKCancel;
            options.Button1Name = Properties.Resources.Delete;
            options.Button1Style = BBMessageBoxButtonStyle.Normal;
            BBDialogResult result = BBDialog.Show(options);
            bool res = false;
            if (result == BBDialogResult.OK)
            {
                FBRecordInfo recInfo = app.recordsList.Files.FirstOrDefault(x => x.Id == id);
                if (recInfo != null)
                {
                    res = true;
                    // Cache generation for the record is stopped before its files are removed.
                    recInfo.StopCacheGeneration();
                    // Watcher reloads are paused so this method's own deletions do not trigger a
                    // list reload in the middle of the operation.
                    fileWatcherUpdateFile = false;

                    if (File.Exists(recInfo.ProjectPath))
                    {
                        // The whole folder that holds the project file is removed, not just the
                        // file. A failure shows a message and keeps the record in the list.
                        if (!BBUtils.TryDeleteDirectory(Path.GetDirectoryName(recInfo.ProjectPath)))
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Failed deleting folder of project: {0}", recInfo.ProjectPath);
                            BBDialogOptions o = new BBDialogOptions();
                            o.Owner = owner;
                            o.Caption = Title;
                            o.Text = Properties.Resources.Failed_deleting_folder;
                            o.Buttons = BBMessageBoxButtons.RetryCancel;
                            o.Icon = BBMessageBoxIcon.Warning;
                            BBDialog.Show(o);
                            res = false;
                        }
                    }
                    if (File.Exists(recInfo.Path))
                    {
                        // an fbr file is not deleted here
                        if (Path.GetExtension(recInfo.Path).ToLower() != ".fbr")
                        {
                            // Other video files are deleted; a failure is reported in the same way
                            // as for the project folder.
                            if (!BBUtils.TryDeleteFile(recInfo.Path))
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed deleting file: {0}", recInfo.Path);
                                BBDialogOptions o = new BBDialogOptions();
                                o.Owner = owner;
                                o.Caption = Title;
                                o.Text = Properties.Resources.Failed_deleting_file;
                                o.Buttons = BBMessageBoxButtons.RetryCancel;
                                o.Icon = BBMessageBoxIcon.Warning;
                                BBDialog.Show(o);
                                res = false;
                            }
                        }
                    }

                    // The short wait before watcher reloads are switched back on means delete
                    // events that arrive shortly after the deletions still find them switched off.
                    System.Threading.Tasks.Task.Delay(100).Wait();
                    fileWatcherUpdateFile = true;
                    // The record is removed from the list and saved only when no deletion failed.
                    // Otherwise it stays, so the user can still see it and try again.
                    if (res)
                    {
                        app.recordsList.Remove(id);
                        app.recordsList.Save(false);
                        MainParams.UpdateRecordsList(false, false);
                    }
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result: {0}", res);
            return res;
        }

        void StopFileWatcher()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Each part is released only if it exists, so calling this twice, or before
            // UpdateFileWatcher, is harmless.
            if (fileWatcherTimer != null)
            {
                fileWatcherTimer.Stop();
                fileWatcherTimer = null;
            }
            if (fileWatcher != null)
            {
                // The handler is unhooked before Dispose so a late event cannot reach a watcher
                // that has been released.
                fileWatcher.Deleted -= FileWatcher_Deleted;
                fileWatcher.Dispose();
                fileWatcher = null;
            }
            if (fileWatcherProjects != null)
            {
                fileWatcherProjects.Deleted -= FileWatcher_Deleted;
                fileWatcherProjects.Dispose();
                fileWatcherProjects = null;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateFileWatcher()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Old watchers and the old timer are released first, so calling this again replaces
            // them rather than adding more.
            StopFileWatcher();

            // to handle a deletion of multiple files (offline-sync)
            fileWatcherTimer = new System.Timers.Timer(100);
            fileWatcherTimer.Elapsed += (sender, e) =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "fileWatcherTimer elapsed");
                fileWatcherTimer.Stop();
                Dispatcher.BeginInvoke(new Action(() => { MainParams.UpdateRecordsList(false, true); }));
            };

            try
            {
                // Both watchers are non-recursive and report deletions only. If a folder is
                // missing, the constructor throws; the exception is logged, and any watcher after
                // that point is not created.
                fileWatcher = new FileSystemWatcher(app.recorderSettings.SavePath, "*.*");
                fileWatcher.IncludeSubdirectories = false;
                fileWatcher.Deleted += FileWatcher_Deleted;
                fileWatcher.EnableRaisingEvents = true;

                fileWatcherProjects = new FileSystemWatcher(app.editorSettings.ProjectsFolder, "*.*");
                fileWatcherProjects.IncludeSubdirectories = false;
                fileWatcherProjects.Deleted += FileWatcher_Deleted;
                fileWatcherProjects.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                BBLog.Exception(ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void FileWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter path: {0}", e.Name);
            BBLog.Info(MethodBase.GetCurrentMethod(), "fileWatcherUpdateFile: {0}", fileWatcherUpdateFile);
            // Stop followed by Start resets the 100 ms countdown. For example, 20 files deleted 50
            // ms apart give a single reload, 100 ms after the last one.
            if (fileWatcherUpdateFile)
            {
                fileWatcherTimer.Stop();
                fileWatcherTimer.Start();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void EnableFileWatcher(bool enable)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter enable: {0}", enable);
            // Sets the same flag that DeleteRecording uses, so callers can pause or resume reloads
            // during their own file operations.
            fileWatcherUpdateFile = enable;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        FrameworkElement FindVideoNameSibling(FrameworkElement element)
        {
            // Each tile holds a display TextBlock and an edit TextBox under the same parent. The
            // name of one leads to the other; any other name or a null element gives null.
            if (element != null)
            {
                if (element.Name == "textBlockVideoName")
                {
                    return BBUtils.FindChild<TextBox>(element.Parent, "textBoxVideoName");
                }
                else if (element.Name == "textBoxVideoName")
                {
                    return BBUtils.FindChild<TextBlock>(element.Parent, "textBlockVideoName");
                }
            }
            return null;
        }

        private void textBoxVideoName_GotFocus(object sender, RoutedEventArgs e)
        {
            // Remembers the title at the start of editing so Escape can undo it and
            // StopEditVideoName can detect a change.
            videoNameValue = (sender as TextBox).Text;
        }

        private void textBoxVideoName_LostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus commits the edit. After Return has already committed it, videoNameValue
            // equals the text, so this second call renames nothing and only swaps the controls
            // back.
            StopEditVideoName(sender as TextBox);
        }

        private void textBoxVideoName_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    StopEditVideoName(sender as TextBox);
                    break;
                case Key.Escape:
                    (sender as TextBox).Text = videoNameValue;
                    StopEditVideoName(sender as TextBox);
                    break;
            }
        }

        private void StartEditVideoName(TextBlock videoName)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            TextBox edtVideoName = FindVideoNameSibling(videoName) as TextBox;
            if (edtVideoName != null)
            {
                // The TextBox starts from the shown title, then replaces the TextBlock, and the
                // tile's menu button is hidden while editing.
                edtVideoName.Text = videoName.Text;
                videoName.Visibility = Visibility.Collapsed;
                edtVideoName.Visibility = Visibility.Visible;
                // Focus and caret placement are queued on the Dispatcher so they run after the
                // TextBox has become visible.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    edtVideoName.Focus();
                    edtVideoName.CaretIndex = edtVideoName.Text.Length;
                }));

                FBToggleButtonWithPopup parentButton = BBUtils.FindChild<FBToggleButtonWithPopup>(edtVideoName.Parent, "btnMenu");
                if (parentButton != null)
                {
                    parentButton.Visibility = Visibility.Collapsed;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void StopEditVideoName(TextBox edtVideoName)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (edtVideoName == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, edtVideoName == null");
                return;
            }

            // Nothing is renamed when the text is unchanged; after a change the new value becomes
            // the baseline for the next comparison.
            if (videoNameValue != edtVideoName.Text)
            {
                videoNameValue = edtVideoName.Text;
                FBVideoListItem dataContext = edtVideoName.DataContext as FBVideoListItem;
                if (dataContext != null && dataContext.RecordInfo != null)
                {

                    // The title is updated on the record and on the tile before the rename on
                    // disk, so the title stays even if the rename fails.
                    dataContext.RecordInfo.Title = videoNameValue;
                    dataContext.Title = dataContext.RecordInfo.Title;

                    bool success;
                    // Edited records rename their project and unedited ones their video file; a
                    // failure is only logged, and the list is saved either way.
                    if (dataContext.RecordInfo.IsEdited)
                    {
                        success = dataContext.RecordInfo.RenameProject(dataContext.RecordInfo.Title);
                    }
                    else
                    {
                        success = dataContext.RecordInfo.RenameFile(dataContext.RecordInfo.Title);
                    }

                    if (!success)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed rename {0} to {1}", dataContext.RecordInfo.IsEdited ? "project" : "file", dataContext.RecordInfo.Title);
                    }

                    app.recordsList.Save(false);
                }
                else
                {
                    if (dataContext == null)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, rec == null");
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, rec.RecordInfo == null");
                    }
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Update sibling");
            // The controls are swapped back and the menu button is shown again, whether or not a
            // rename took place.
            TextBlock videoName = FindVideoNameSibling(edtVideoName) as TextBlock;
            if (videoName != null)
            {
                videoName.Visibility = Visibility.Visible;
                edtVideoName.Visibility = Visibility.Collapsed;
                FBToggleButtonWithPopup parentButton = BBUtils.FindChild<FBToggleButtonWithPopup>(edtVideoName.Parent, "btnMenu");
                if (parentButton != null)
                {
                    parentButton.Visibility = Visibility.Visible;
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void StartEditVideo(FBRecordInfo recInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter id: {0}, edited: {1}, path: {2}", recInfo?.Id, recInfo?.IsEdited, recInfo?.Path);

            if (recInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit recInfo == null");
                return;
            }

            // The block applies only to unedited .fbr files that MainParams reports as
            // unsupported; edited records and other files go straight on.
            if (!recInfo.IsEdited && Path.GetExtension(recInfo.Path).ToLower() == ".fbr" && !MainParams.CheckFB5VideoSupported(recInfo.Path))
            {
                BBDialog dlg = BBDialog.Create(Properties.Resources.The_FBR_file_needs_to_be_updated_before_it_can_be_imported, Properties.Resources.Cannot_import_file, BBMessageBoxButtons.OK, BBMessageBoxIcon.Question);
                // Only the matching link action closes the dialog and opens the help page.
                // cancelAction is set to true in every case, so the dialog never follows a link on
                // its own.
                dlg.BeforeNavigateEvent += (string navigateAction, out bool cancelAction) =>
                {
                    if (navigateAction == "fb://updatefbrlink/")
                    {
                        dlg.ManualClose();
                        BBUtils.NavigateWeb(FBCommon.HowToUpdateFBv5VideoLink);
                    }
                    cancelAction = true;
                };
                dlg.ShowDialog();

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit not supported FBv5 video");
                return;
            }

            // Prevent start the editor 2 or more times if user wants to edit the same project
            if ((DateTime.Now - lastStartEditVideo).TotalSeconds < 2)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, less than 2 seconds passed since last call");
                return;
            }
            else
            {
                lastStartEditVideo = DateTime.Now;
            }

            StartEditor(recInfo);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void miEdit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Editing starts only if the record's video or project file still exists.
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;
            if (CheckVideoExists(item))
            {
                StartEditVideo(item.RecordInfo);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// True from the moment the preview window is created until its Closed handler clears the
        /// field.
        /// </summary>
        public bool IsVideoEditWindowVisible { get { return videoEditWindow != null; } }

        internal void StartPreviewVideo(FBRecordInfo recInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter id: {0}, path: {1}", recInfo?.Id, recInfo?.Path);

            if (recInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit recInfo == null");
            }

            // A missing record falls back to starting the recorder instead of showing a preview.
            if (recInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, cannot find record in list");
                StartRecorder().ConfigureAwait(false);
                return;
            }

            // Only one preview window exists at a time; an open one is closed before the new one
            // is created.
            if (videoEditWindow != null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit VideoEditWindow is displayed, close it");
                videoEditWindow.Close();
            }

            // The hub hides while the preview is shown; the Closed handler then decides what comes
            // next.
            ShowAllMainUI(false);

            // The preview window is told whether an editor was running when it opened.
            bool editorRunning = app.ipcManager.HasClientOfName(FBConst.IPCEditorName);
            videoEditWindow = new VideoEditWindow(editorRunning);

            videoEditWindow.Closed += (sender, e) =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter videoEditWindow closed event");
                var result = videoEditWindow.Result;
                // Normal and OpenRecorder both start the recorder, and OpenEditor passes the
                // record and chosen feature on to the editor. For any other result nothing is
                // started, but the field is still cleared.
                switch (result)
                {
                    case VideoEditWindow.ResultMode.Normal:
                    case VideoEditWindow.ResultMode.OpenRecorder:
                        StartRecorder().ConfigureAwait(false);
                        break;
                    case VideoEditWindow.ResultMode.OpenEditor:
                        OpenEditorAfterPreview(recInfo, videoEditWindow.EditFeature);
                        app.fbStats.AddUsageStat(UsageStatAction.PlayerOpenEditor, "", 1);
                        break;
                }
                videoEditWindow = null;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit videoEditWindow closed event");
            };

            videoEditWindow.ContentRendered += (sender, e) =>
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Enter videoEditWindow content rendered event");

                // works only if I put anything before, even a delay of 100ms
                Task.Delay(300).ContinueWith((t) =>
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Workaround delay is over, open video");
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The ?. guards against the window having been closed, and the field
                        // cleared, during the delay.
                        videoEditWindow?.OpenVideo(recInfo).ConfigureAwait(false);
                    }));
                });

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit videoEditWindow content rendered event");
            };
            videoEditWindow.Show();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        void miPlay_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBVideoListItem item = (sender as FrameworkElement).DataContext as FBVideoListItem;

            // FB5 videos are not previewed here, and neither are records whose video file is
            // missing.
            if (!item.IsFB5Video)
            {
                if (File.Exists(item.RecordInfo?.Path))
                {
                    // The New flag is cleared and saved before the preview opens.
                    if (item.New)
                    {
                        item.New = false;
                        app.recordsList.Save(false);
                    }
                    StartPreviewVideo(item.RecordInfo);
                    app.fbStats.AddUsageStat(UsageStatAction.PlayerRunFromHub, "", 1);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The string is passed to the upgrade link as it stands.
            FBCommon.GoToUpgradeLink("fbex7hub");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            EnterLicense();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void brdFBVC_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBUtils.NavigateWeb(FBCommon.VideoConverterLink);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void OpenEditorAfterPreview(FBRecordInfo recInfo, FBIPCEditVideoFeature editFeature)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // With an editor already running, the recording is posted to it together with an
            // Activate message. Otherwise StartEditor launches one with the same record and
            // feature.
            if (app.ipcManager.HasClientOfName(FBConst.IPCEditorName))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Has Editor running, add recording to project's media list and activate Editor");
                app.ipcManager.PostObject((int)FBIPCMessageTypes.NewRecording, new FBIPCVideoInfo(recInfo, editFeature), FBConst.IPCEditorName);
                app.ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCEditorName);
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "No Editor running, start one");
                StartEditor(recInfo, editFeature);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void OnCommonSettingsUpdated()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (videoEditWindow != null)
            {
                // Settings changes are forwarded to the preview window only while it exists.
                videoEditWindow.UpdateDrawMode();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void OnSecureSettingsUpdated()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The upload manager receives the current fbcSettings object from the secure settings.
            MainParams.ftsUploadManager.fbcSettings = app.secureSettings.fbcSettings;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnAddVideo_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add video",
                Filter = "MP4|*.mp4|FBR|*.fbr|All files|*.*",
            };
            // ShowDialog returns a nullable bool, so the file is imported only on an explicit
            // true.
            if (dlg.ShowDialog() == true)
            {
                MainParams.ImportVideo(dlg.FileName);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private async void btnViewFlashbackDrive_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The whole window is disabled during the await so no other action can start. It is
            // enabled again after both success and a logged exception.
            IsEnabled = false;
            try
            {
                await MainParams.ftsUploadManager.NavigateFlashbackConnectTryToConnectIfNeeded(FBCommon.FBProductInfo, app.secureSettings);
            }

            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            IsEnabled = true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

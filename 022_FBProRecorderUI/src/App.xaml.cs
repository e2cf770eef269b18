/*
 * Starts the recorder UI as a single instance, checks its installation, makes sure the hub process
 * is running, obtains the license from the hub over IPC, and only then builds and shows the main
 * window. A named mutex decides whether this process is the first one; any later instance just
 * posts Activate to the recorder IPC name and shuts down. After startup the App reacts to IPC
 * messages (activate, close, license, update progress) and to the Updated events of the settings
 * and records list, and it sends window work to the dispatcher. Shutdown mode stays explicit until
 * the main window is shown, so splash and dialog windows closing during startup do not end the
 * process. On exit it tells the hub, then either reactivates the editor or posts Close, and
 * releases the IPC manager, stats and mutex.
 */
using BBCustomControlsNew;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBUtils;
using FBThirdPartyToolkit;
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using FBProRecorderUI.Properties;

namespace FBProRecorderUI
{
    public partial class App : Application
    {
        /// <summary>
        /// Both constants are checked in ComponentDispatcher_ThreadFilterMessage: a thread message
        /// ends the session only when its message id equals EndSessionMessage and its wParam equals
        /// EndSessionCode.
        /// </summary>
        private const int EndSessionMessage = 1126;
        private const int EndSessionCode = 173061610;

        /// <summary>
        /// Replaced by a freshly loaded instance each time its Updated event fires (see
        /// CommonSettings_Updated), so a reference held elsewhere can go stale.
        /// </summary>
        public FBCommonSettings commonSettings { get; private set; }
        public FBRecorderSettings recorderSettings { get; private set; }
        /// <summary>
        /// Like commonSettings, swapped for a newly loaded list on every Updated event.
        /// </summary>
        public FBRecordsList recordsList { get; private set; }
        /// <summary>
        /// Stays null unless the license check succeeds, which is why OnExit and
        /// CommonSettings_Updated test it before use.
        /// </summary>
        public FBStats fbStats;
        public FBUtils.CrashStat crashStat;
        public BBIPCManager ipcManager { get; private set; }

        private Mutex runningMutex;
        /// <summary>
        /// True when the mutex could not be taken; OnExit then skips the hub notifications and the
        /// log-server stop, because this process never started them.
        /// </summary>
        private bool alreadyRunning;
        private Splash splash;
        private OnSettingCloseMode settingsCloseMode;
        /// <summary>
        /// Passed into SetupLocalization and replaced by its result, both at startup and on every
        /// Restart.
        /// </summary>
        private System.Globalization.CultureInfo defaultCultureInfo;
        public bool IsHiddenOnStartup { get; private set; }
        public bool NoSplashOnStartup { get; private set; }
        /// <summary>
        /// Client name of the last Activate sender; OnExit reactivates the editor only when this
        /// matches the editor's IPC name.
        /// </summary>
        public string ActivatedFromApp { get; private set; }

        protected override void OnStartup(StartupEventArgs sea)
        {
            // Registered before anything else, so failures anywhere later in startup are at least
            // logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += CurrentDomain_DispatcherUnhandledException;
            base.OnStartup(sea);

            ipcManager = new BBIPCManager(FBConst.IPCManagerServerId, FBConst.IPCRecorderName);
            runningMutex = new Mutex(false, FBConst.RecorderRunningMutexName);
            // A zero timeout makes this a non-blocking try; false means another process already
            // holds the named mutex.
            if (!runningMutex.WaitOne(0, false))
            {
                alreadyRunning = true;
                BBLog.Warning("Already running");
                // Targets the recorder's own IPC name, which reaches the instance that owns the
                // mutex, so it comes to the front.
                ipcManager.Post((int)FBIPCMessageTypes.Activate, (string)null, FBConst.IPCRecorderName, true);
                BBLog.Warning("Shutdown");
                Shutdown();
                BBLog.Warning("Done");
                return;
            }

            try
            {
                // Stops WPF from ending the app when the splash or an error dialog, the only
                // windows so far, closes.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The OR adds these TLS versions to whatever protocols are already enabled rather
                // than replacing them.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

                commonSettings = FBCommonSettings.Load();

                FBCommon.Init(commonSettings, FBProRecorderUI.Properties.Resources.Downloading_update, FBProRecorderUI.Properties.Resources.Failed_downloading_update, FBProRecorderUI.Properties.Resources.Restore_recordings_c, FBProRecorderUI.Properties.Resources.Merging_recordings_c);
                crashStat = new FBUtils.CrashStat();

                IsHiddenOnStartup = Environment.GetCommandLineArgs().Any(x => x == FBCommon.hiddenOnStartupFlag);
                // Hidden implies no splash; for example, passing only the hidden flag makes both
                // properties true and leaves splash null.
                NoSplashOnStartup = IsHiddenOnStartup || Environment.GetCommandLineArgs().Any(x => x == FBCommon.noSplashOnStartupFlag);
                if (!NoSplashOnStartup)
                {
                    splash = FBCommon.ShowSplash(SplashState.Init);
                }

                FBCommon.StartLogServer();
                FBCommon.LogPCInfo();
                BBLog.Info(MethodBase.GetCurrentMethod(), "IPC client: {0}, id: {1}, processId: 0x{2:X8}", FBConst.IPCRecorderName, ipcManager.GetClientId(), Process.GetCurrentProcess().Id);

                defaultCultureInfo = FBCommon.SetupLocalization(defaultCultureInfo);

                bool ignoreInstall;
                // On failure, ignoreInstall picks which message is shown; a hidden start shows no
                // dialog and only logs the error.
                if (!FBCommon.CheckAllModules(out ignoreInstall))
                {
                    if (!IsHiddenOnStartup)
                    {
                        FBCommon.UpdateSplashState(splash, SplashState.Close);
                        if (ignoreInstall)
                            BBDialog.Show(FBProRecorderUI.Properties.Resources.Your_Flashback_installation_is_incomplete, FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                        else
                            BBDialog.Show(FBProRecorderUI.Properties.Resources.Your_Flashback_upgrade_is_incomplete, FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                    }
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Integrity check failed");
                    Application.Current.Shutdown();
                    return;
                }

                // Running the async check on a pool thread and blocking on Result keeps its
                // continuations off the UI thread, which is waiting here; false means the hub
                // could not be found or started, and the app exits.
                if (!Task.Run(async () => await FBCommon.CheckAndStartApp(ipcManager, FBApplication.Recorder, FBConst.IPCHubName, Path.Combine(FBCommon.ExecutionFolderPath, "FBProHubUI.exe"), FBCommon.hiddenOnStartupFlag, true)).Result)
                {
                    FBCommon.UpdateSplashState(splash, SplashState.Close);
                    Application.Current.Shutdown();
                    return;
                }

                commonSettings.CommonStat.Update();
                BBLog.Info(MethodBase.GetCurrentMethod(), "Set LogLevel to {0}", commonSettings.LogLevel);
                // The configured level takes effect only from here, so the messages logged earlier
                // in startup used the previous level.
                BBLog.SetLevel(commonSettings.LogLevel);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Before NorvoFenHelper.Init()");
                NorvoFenHelper.Init();

                FBCommon.UpdateSplashState(splash, SplashState.CheckLicense);

                // Subscribed before the license request, so hub messages sent from now on are
                // handled; the window actions in the handler tolerate a MainWindow that does not
                // exist yet.
                ipcManager.Message += IpcManager_Message;

                var startupSuccessful = true;
                // UpdateLicense fails only when the hub does not answer within five seconds; any
                // reply counts as success, whatever license status it carries.
                if (!UpdateLicense())
                {
                    startupSuccessful = false;
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Invalid license, exit");
                }

                if (startupSuccessful)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBRecorderSettings.Load()");
                    recorderSettings = FBRecorderSettings.Load();

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before new FBStats()");
                    fbStats = new FBStats();
                    fbStats.commonSettings = commonSettings;
                    fbStats.recorderSettings = recorderSettings;
                    fbStats.LicenseDetails = FBCommon.LicenseDetails;
                    fbStats.crashStat = crashStat;
                    // Stats processing runs on a pool thread so it does not hold up startup.
                    Task.Run(() => { fbStats.ProcessCommonStat(FBApplication.Recorder); });

                    FBCommon.UpdateSplashState(splash, SplashState.Load);
                    // Subscribed after fbStats exists, so CommonSettings_Updated can hand reloaded
                    // settings to it.
                    commonSettings.Updated += CommonSettings_Updated;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBRecordsList.Load()");
                    recordsList = FBRecordsList.Load();
                    recordsList.Updated += RecordsList_Updated;

                    fbStats.AddUsageStat(UsageStatAction.RecorderRun, "", 1);

                    FBCommon.UpdateSplashState(splash, SplashState.Done);

                    MainWindow = null;
                    // The window is created here but not shown; showing waits for the hub's reply
                    // to ShowWhatsNew below.
                    MainWindow = new MainWindow();

                    FBCommon.UpdateSplashState(splash, SplashState.Close);
                    FBCommon.IPCClientAllowSetForegroundWindow(ipcManager, FBConst.IPCHubName);

                    // The reply callback can run off the UI thread, hence Dispatcher.Invoke; only
                    // in it is the window shown, AppStarted posted, shutdown switched to
                    // last-window-close and the end-session filter hooked.
                    ipcManager.SendObjectAsync((int)FBIPCMessageTypes.ShowWhatsNew, new FBIPCShowWhatsNew(false), FBConst.IPCHubName, true, TimeSpan.Zero, msgEvt => 
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MainWindow.Show();
                            ipcManager.PostObject((int)FBIPCMessageTypes.AppStarted, new FBIPCAppStarted(FBApplication.Recorder, Process.GetCurrentProcess().Id), true);
                            ShutdownMode = ShutdownMode.OnLastWindowClose;
                            ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;
                        });
                        return true;
                    });
                }
                else
                {
                    FBCommon.UpdateSplashState(splash, SplashState.Close);
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                // Any exception during startup is logged with its inner exception, reported
                // through BBLog.Notify, and ends the app after the splash is closed.
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exception occurred: {0}", ex.Message);
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exception stack: {0}", ex.StackTrace);
                if (ex.InnerException != null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception original: {0}", ex.InnerException.Message);
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exception original stack: {0}", ex.InnerException.StackTrace);
                }
                BBLog.Notify(BBLogNotify.ShowErrorMessage);
                FBCommon.UpdateSplashState(splash, SplashState.Close);
                Shutdown();
            }
        }

        /// <summary>
        /// Message types not listed below are ignored; window work is queued with
        /// Dispatcher.BeginInvoke instead of being run inline.
        /// </summary>
        private void IpcManager_Message(object sender, BBIPCManagerMessageEventArgs e)
        {
            var msgType = (FBIPCMessageTypes)e.Type;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Message type: {0}, from client: {1}, id: {2}", msgType, e.ClientName, e.ClientId);
            switch (msgType)
            {
                case FBIPCMessageTypes.Activate:
                    {
                        ActivatedFromApp = e.ClientName;
                        // License state is refreshed first, then the tray's show handler brings
                        // the window up.
                        Dispatcher.BeginInvoke((System.Action)(() => { (MainWindow as MainWindow)?.UpdateLicenseState(); (MainWindow as MainWindow)?.trayShowFlashBack_Click(null, null); }));
                        break;
                    }
                case FBIPCMessageTypes.Close:
                    {
                        Dispatcher.BeginInvoke((System.Action)(() => { (MainWindow as MainWindow)?.ExitApplication(); }));
                        break;
                    }
                case FBIPCMessageTypes.License:
                    {
                        ProcessLicenseFromHUB(e.MessageAs<FBIPCLicense>());
                        break;
                    }
                case FBIPCMessageTypes.Update_Progress:
                    {
                        ProcessUpdateProgressFromHUB(e.MessageAs<FBIPCUpdate_Progress>());
                        break;
                    }
            }
        }

        /// <summary>
        /// Stores the hub's license globally and queues a UI refresh; it always returns true, so
        /// callers cannot tell a bad license from a good one.
        /// </summary>
        private bool ProcessLicenseFromHUB(FBIPCLicense licData)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBCommon.LicenseDetails = licData.LicenseDetails;
            FBCommon.LicenseStatus = licData.LicenseStatus;
            UpdateLicenseStateUI();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with true");
            return true;
        }

        private void ProcessUpdateProgressFromHUB(FBIPCUpdate_Progress updProgress)
        {
            Dispatcher.BeginInvoke((System.Action)(() => { (MainWindow as MainWindow)?.UpdateProgress(updProgress.IsCompleted, updProgress.ProgressPerc); }));
        }

        /// <summary>
        /// Blocking request to the hub with a five-second limit; a null response means no reply
        /// came, and the result is false.
        /// </summary>
        private bool UpdateLicense()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            var rval = false;
            var resp = ipcManager.Send((int)FBIPCMessageTypes.GetLicense, (string)null, FBConst.IPCHubName, true, TimeSpan.FromSeconds(5));
            if (resp != null)
            {
                rval = ProcessLicenseFromHUB(resp.MessageAs<FBIPCLicense>());
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Timeout!!!");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", rval);
            return rval;
        }

        private void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
        {
            try
            {
                // The message id and the wParam must both match; any other thread message passes
                // through untouched.
                if ((msg.message == EndSessionMessage) && msg.wParam == new IntPtr(EndSessionCode))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Message {0}", msg.message);
                    if (msg.message == EndSessionMessage) EndSession();
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Only logs, including the inner exception when there is one; it does not stop the process
        /// from terminating.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledExceptionEvent: {0}", e.ToString());
            BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException: {0}", ((Exception)e.ExceptionObject).Message);
            BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException stack: {0}", ((Exception)e.ExceptionObject).StackTrace);
            var ex = ((Exception)e.ExceptionObject).InnerException;
            if (ex != null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException original: {0}", ex.Message);
                BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException original stack: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Logs only; e.Handled is left unchanged, so WPF keeps its default handling of the
        /// exception.
        /// </summary>
        private void CurrentDomain_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherExceptionEvent: {0}", e.ToString());
            BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException: {0}", e.Exception.Message);
            BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException stack: {0}", e.Exception.StackTrace);
            var ex = e.Exception.InnerException;
            if (ex != null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException original: {0}", ex.Message);
                BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException original stack: {0}", ex.StackTrace);
            }
        }

        public bool SessionEnded { get; private set; }

        /// <summary>
        /// Reached from the thread message filter or from OnSessionEnding; closeMode is set before
        /// Close so the silent mode is already in place while the window closes.
        /// </summary>
        private void EndSession()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            SessionEnded = true;
            if ((MainWindow != null) && (MainWindow is MainWindow))
            {
                var window = MainWindow as MainWindow;
                window.closeMode = FBCloseMode.Silent;
                window.Close();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// e.Cancel is not changed, so the session end goes ahead once the window is closed.
        /// </summary>
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.OnSessionEnding(e);
            EndSession();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns true for every mode whose underlying value is nonzero; for example RestartApp
        /// restarts the UI first and returns true, while a mode with value 0 returns false.
        /// </summary>
        internal bool ProcessOnSettingsClose(OnSettingCloseMode closeMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, closeMode: {0}", closeMode);
            settingsCloseMode = closeMode;
            if (settingsCloseMode == OnSettingCloseMode.RestartApp) Restart();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return ((uint)settingsCloseMode) > 0;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A second instance skips this block, so it never posts AppExit or Close for the
            // running instance.
            if (!alreadyRunning)
            {
                ipcManager.PostObject((int)FBIPCMessageTypes.AppExit, new FBIPCAppExit(Process.GetCurrentProcess().Id), FBConst.IPCHubName, true);
                // The editor is brought back only if it caused the last activation and is still
                // connected; otherwise Close is posted.
                if ((ActivatedFromApp == FBConst.IPCEditorName) && ipcManager.HasClientOfName(FBConst.IPCEditorName))
                {
                    ipcManager.Post((int)FBIPCMessageTypes.Activate, (string)null, FBConst.IPCEditorName, true);
                }
                else
                {
                    ipcManager.PostObject((int)FBIPCMessageTypes.Close, null, true);
                }
            }
            if (fbStats != null)
                fbStats.Dispose();
            ((IDisposable)ipcManager).Dispose();
            runningMutex.Dispose();
            // The log server was started only by the first instance, so only that instance stops
            // it, after all other cleanup has been logged.
            if (!alreadyRunning) BBLog.StopServerAndWaitForExit();
            base.OnExit(e);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Tears down the current main window and builds a new one under fresh localization without
        /// ending the process.
        /// </summary>
        internal void Restart()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The splash returned here is stored, so the later splash updates act on this
            // restart splash.
            splash = FBCommon.ShowSplash(SplashState.Load);

            // Explicit mode must be set before ExitApplication closes the old window, or closing
            // the last window would shut the app down.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            (MainWindow as MainWindow)?.ExitApplication();

            // Reapplied before the new window is built, so the window picks up the current
            // culture.
            defaultCultureInfo = FBCommon.SetupLocalization(defaultCultureInfo);

            FBCommon.UpdateSplashState(splash, SplashState.Done);

            MainWindow = new MainWindow();

            FBCommon.UpdateSplashState(splash, SplashState.Close);

            MainWindow.Show();

            // Restored only after the new window is visible, matching the mode used after a normal
            // startup.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void UpdateLicenseStateUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // DispatcherPriority.Send puts the refresh ahead of other queued dispatcher work.
            Dispatcher.BeginInvoke((System.Action)(() => { (MainWindow as MainWindow)?.UpdateLicenseState(); }), System.Windows.Threading.DispatcherPriority.Send);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void EnterLicense(Point? dialogCenter)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The hub is allowed to take the foreground before it is asked to show its license
            // dialog centred on dialogCenter.
            FBCommon.IPCClientAllowSetForegroundWindow(ipcManager, FBConst.IPCHubName);
            ipcManager.SendObject((int)FBIPCMessageTypes.EnterLicense, new FBIPCEnterLicense(dialogCenter), FBConst.IPCHubName, true);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void RecordsList_Updated(object sender, FBSettingsUpdatedArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Unsubscribes from the old list before replacing it, so the discarded object no
            // longer calls back here, then subscribes to the new one.
            recordsList.Updated -= RecordsList_Updated;
            recordsList = FBRecordsList.Load();
            recordsList.Updated += RecordsList_Updated;
            Dispatcher.BeginInvoke((System.Action)(() => { (MainWindow as MainWindow)?.UpdateRecordsList(); }));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CommonSettings_Updated(object sender, FBSettingsUpdatedArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Same swap as the records list; the new settings are also passed to fbStats when it
            // exists.
            commonSettings.Updated -= CommonSettings_Updated;
            commonSettings = FBCommonSettings.Load();
            if (fbStats != null)
            {
                fbStats.commonSettings = commonSettings;
            }
            commonSettings.Updated += CommonSettings_Updated;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

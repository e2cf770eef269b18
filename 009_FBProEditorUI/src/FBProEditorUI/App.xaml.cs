/*
 * Runs the editor process from startup to exit, letting only one copy run at a time through a
 * named mutex. A second copy posts Activate over IPC to the running editor and shuts itself down.
 * The first copy checks its modules, makes sure the hub process is running and gets the license
 * from the hub over IPC. It then loads settings and the records list, creates MainWindow and only
 * then switches to closing the app when its last window closes. Settings objects are reloaded
 * whole when they raise Updated, and IPC messages are passed to MainWindow through the dispatcher.
 * On exit the hub is told first, then everything is disposed and the log server is stopped.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace FBProEditorUI
{
  ////////////////////////////////////////////////////////////////////////////////////////////////////
  /// <summary>   Interaction logic for App.xaml. </summary>
  ////////////////////////////////////////////////////////////////////////////////////////////////////

  public partial class App : Application
  {
    /// <summary>
    /// Created only once the license check has passed, so it stays null if startup stops earlier;
    /// CommonSettings_Updated and OnExit both allow for that.
    /// </summary>
    public FBUtils.FBStats fbStats;
    public FBUtils.CrashStat crashStat;
    /// <summary>
    /// The Updated handlers replace these four objects with freshly loaded ones, so any reference
    /// kept from an earlier read points at the old object.
    /// </summary>
    public FBUtils.FBCommonSettings commonSettings { get; private set; }
    public FBUtils.FBEditorSettings editorSettings { get; private set; }
    public FBUtils.FBSecureSettings secureSettings { get; private set; }
    public FBUtils.FBRecordsList recordsList { get; private set; }
    public BBIPCManagerCore.BBIPCManager ipcManager { get; private set; }
    public bool IsHiddenOnStartup { get; private set; }
    public bool NoSplashOnStartup { get; private set; }
    public bool NoNewProjectOnStartup { get; private set; }

    /// <summary>
    /// Acquired in OnStartup by the first instance and disposed in OnExit; other processes that
    /// open the same name see it as taken.
    /// </summary>
    private Mutex runningMutex;
    /// <summary>
    /// Set only on the second-instance path; it makes OnExit skip the hub notifications and leave
    /// the log server running.
    /// </summary>
    private bool alreadyRunning = false;
    /// <summary>
    /// Stays null when NoSplashOnStartup is set, yet it is still passed to every UpdateSplashState
    /// call.
    /// </summary>
    private FBUtils.Splash splash = null;
    private OnSettingCloseMode settingsCloseMode = OnSettingCloseMode.Normal;
    /// <summary>
    /// Still null on the first SetupLocalization call in OnStartup; each call stores its result
    /// here, and Restart passes it back in.
    /// </summary>
    private CultureInfo defaultCultureInfo;

    

    protected override void OnStartup(StartupEventArgs sea)
    {
      // Registered before anything else, so exceptions from the rest of startup, including those
      // on background threads, reach the logging handlers.
      AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
      DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(CurrentDomain_DispatcherUnhandledException);

      base.OnStartup(sea);

      // Created before the mutex check because the second-instance path needs it to post Activate.
      ipcManager = new BBIPCManagerCore.BBIPCManager(FBUtils.FBConst.IPCManagerServerId, FBUtils.FBConst.IPCEditorName);
      runningMutex = new Mutex(false, FBUtils.FBConst.EditorRunningMutexName);

      // A zero timeout makes WaitOne return at once: true means this process now owns the mutex,
      // false means another process holds it.
      if (!runningMutex.WaitOne(0, false))
      {
        //another instance running
        alreadyRunning = true;
        BBLogLibraryCore.BBLog.Warning("Already running");
        // The running editor receives this in IpcManager_Message and brings its main UI forward.
        ipcManager.Post(FBUtils.FBIPCMessageTypes.Activate, null, FBUtils.FBConst.IPCEditorName, true);

        BBLogLibraryCore.BBLog.Warning("Shutdown");
        // OnExit still runs after this, but with alreadyRunning set it only disposes objects.
        Shutdown();
        BBLogLibraryCore.BBLog.Warning("Done");
      }
      else
      {
        //This is the very first instance, continue loading
        try
        {
          //in dotnet4.7 this may no longer be needed, but in dotnet4.5, this is need for TLS1.2.
          ServicePointManager.SecurityProtocol |= (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);

          //set this so that the app doesn't shutdown when a splash is closed due to MainWindow not being created yet.
          ShutdownMode = ShutdownMode.OnExplicitShutdown;

          // Loaded first because FBCommon.Init takes these settings together with the localized
          // progress strings.
          commonSettings = FBUtils.FBCommonSettings.Load();
          FBUtils.FBCommon.Init(commonSettings, FBProEditorUI.Properties.Resources.Downloading_update, FBProEditorUI.Properties.Resources.Failed_downloading_update, FBProEditorUI.Properties.Resources.Restore_recordings_c, FBProEditorUI.Properties.Resources.Merging_recordings_c);
          crashStat = new FBUtils.CrashStat();

          // Each flag must match a whole argument exactly. A hidden start also implies no splash,
          // but not the reverse.
          IsHiddenOnStartup = Environment.GetCommandLineArgs().Any(x => x == FBUtils.FBCommon.hiddenOnStartupFlag);
          NoSplashOnStartup = IsHiddenOnStartup || Environment.GetCommandLineArgs().Any(x => x == FBUtils.FBCommon.noSplashOnStartupFlag);
          NoNewProjectOnStartup = Environment.GetCommandLineArgs().Any(x => x == FBUtils.FBCommon.noNewProjectOnStartupFlag);

          if (!NoSplashOnStartup)
          {
            splash = FBUtils.FBCommon.ShowSplash(FBUtils.SplashState.Init);
          }

          FBUtils.FBCommon.StartLogServer();
          FBUtils.FBCommon.LogPCInfo();

          BBLogLibraryCore.BBLog.Info($"IPC client: {FBUtils.FBConst.IPCEditorName}, id: {this.ipcManager.GetClientId()}, processId: 0x{System.Diagnostics.Process.GetCurrentProcess().Id:X8}");

          this.defaultCultureInfo = FBUtils.FBCommon.SetupLocalization(defaultCultureInfo);

          // If the check fails, isInstalled picks which warning is shown. A hidden start skips the
          // dialog but still logs the error and shuts down.
          if (!FBUtils.FBCommon.CheckAllModules(out bool isInstalled))
          {
            if (!IsHiddenOnStartup)
            {
              FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Close);
              if (isInstalled)
                BBCustomControlsNew.BBDialog.Show(FBProEditorUI.Properties.Resources.Your_Flashback_installation_is_incomplete, FBUtils.FBConst.AppNameFriendly, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning);
              else
                BBCustomControlsNew.BBDialog.Show(FBProEditorUI.Properties.Resources.Your_Flashback_upgrade_is_incomplete, FBUtils.FBConst.AppNameFriendly, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning);
            }

            BBLogLibraryCore.BBLog.Error("Integrity check failed");

            Application.Current.Shutdown();
          }
          else if (!Task.Run(async () => await FBUtils.FBCommon.CheckAndStartApp(this.ipcManager, FBUtils.FBApplication.Editor, FBUtils.FBConst.IPCHubName, System.IO.Path.Combine(FBUtils.FBCommon.ExecutionFolderPath, "FBProHubUI.exe"), FBUtils.FBCommon.hiddenOnStartupFlag, true)).Result)
          {
            // The condition above blocks the UI thread on Result until the hub check finishes.
            // Task.Run moves the async work to the thread pool, so its continuations do not need
            // the blocked dispatcher thread. A false result ends startup here.
            FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Close);
            Application.Current.Shutdown();
          }
          else
          {
            commonSettings.CommonStat.Update();

            BBLogLibraryCore.BBLog.Info($"Set LogLevel to {commonSettings.LogLevel}");
            BBLogLibraryCore.BBLog.SetLevel(commonSettings.LogLevel);

            BBLogLibraryCore.BBLog.Info("Before NorvoFenHelper.Init()");
            FBThirdPartyToolkit.NorvoFenHelper.Init();
            FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.CheckLicense);

            BBLogLibraryCore.BBLog.Info($"Before FBRecordsList.Load()");
            // The records list is loaded and subscribed before the IPC Message handler is
            // attached.
            recordsList = FBUtils.FBRecordsList.Load();
            recordsList.Updated += RecordsList_Updated;

            // From here on, IPC messages reach IpcManager_Message, and the UI work they cause is
            // queued through Dispatcher.BeginInvoke.
            ipcManager.Message += IpcManager_Message;

            var result = true;
            // UpdateLicense returns false only when the hub gives no reply within its 5-second
            // timeout.
            if (!UpdateLicense())
            {
              result = false;
              BBLogLibraryCore.BBLog.Error("Invalid license, exit");
            }

            if (result)
            {
              BBLogLibraryCore.BBLog.Info($"Before new FBStats()");
              fbStats = new FBUtils.FBStats()
              {
                commonSettings = this.commonSettings,
                LicenseDetails = FBUtils.FBCommon.LicenseDetails,
                crashStat = crashStat
              };
              // Not awaited; startup goes on while the common stats are processed in the
              // background.
              Task.Run(() => { this.fbStats.ProcessCommonStat(FBUtils.FBApplication.Editor); });

              FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Load);

              commonSettings.Updated += CommonSettings_Updated;

              BBLogLibraryCore.BBLog.Info("Before FBEditorSettings.Load()");
              editorSettings = FBUtils.FBEditorSettings.Load();
              editorSettings.Updated += EditorSettings_Updated;

              BBLogLibraryCore.BBLog.Info("Before FBSecureSettings.Load()");
              // The same hardware-id string is passed again when SecureSettings_Updated reloads
              // these settings.
              secureSettings = FBUtils.FBSecureSettings.Load(PrideVex.BBHardwareId.Value.ToString());
              secureSettings.Updated += SecureSettings_Updated;

              this.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorRun, "");

              FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Done);

              MainWindow = null;
              MainWindow = new MainWindow();

              FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Close);

              // The empty project is started before the window is shown, unless the matching
              // command-line flag is present.
              if (!NoNewProjectOnStartup)
              {
                (this.MainWindow as MainWindow).StartEditEmptyProject();
              }
              this.MainWindow.Show();

              // Tells IPC clients that the editor is up, together with this process id.
              ipcManager.PostObject(FBUtils.FBIPCMessageTypes.AppStarted, new FBUtils.FBIPCAppStarted(FBUtils.FBApplication.Editor, Process.GetCurrentProcess().Id), true);

              //do this last as this will cause the app to shutdown when the last window/dialog closes
              ShutdownMode = ShutdownMode.OnLastWindowClose;

              // Hooked last, so the session-end message below is handled only after a full
              // startup.
              ComponentDispatcher.ThreadFilterMessage += new ThreadMessageEventHandler(ComponentDispatcher_ThreadFilterMessage);
            }
            else
            {
              FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Close);
              // ShutdownMode is still OnExplicitShutdown at this point, so the app has to be shut
              // down explicitly here.
              Shutdown();
            }
          }
        }
        catch (Exception ex)
        {
          // Any exception during startup is logged with its inner exception. Then Notify is
          // called, the splash is closed and the app shuts down.
          BBLogLibraryCore.BBLog.Error("Exception occurred: " + ex.Message);
          BBLogLibraryCore.BBLog.Error("Exception stack: " + ex.StackTrace?.ToString());

          if (ex.InnerException != null)
          {
            BBLogLibraryCore.BBLog.Error("Exception original: " + ex.InnerException.Message.ToString());
            BBLogLibraryCore.BBLog.Error("Exception original stack: " + ex.InnerException.StackTrace?.ToString());
          }
          BBLogLibraryCore.BBLog.Notify();
          FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Close);
          Shutdown();
        }
      }
    }

    /// <summary>
    /// Unsubscribes from the old object, loads a new one and subscribes to it. Without the
    /// unsubscribe, the old object could still call in after being replaced.
    /// </summary>
    private void RecordsList_Updated(object sender, FBUtils.FBSettingsUpdatedArgs e)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      recordsList.Updated -= RecordsList_Updated;
      recordsList = FBUtils.FBRecordsList.Load();
      recordsList.Updated += RecordsList_Updated;

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    private void EditorSettings_Updated(object sender, FBUtils.FBSettingsUpdatedArgs e)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      editorSettings.Updated -= EditorSettings_Updated;
      editorSettings = FBUtils.FBEditorSettings.Load();
      editorSettings.Updated += EditorSettings_Updated;

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    private void SecureSettings_Updated(object sender, FBUtils.FBSettingsUpdatedArgs e)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      this.secureSettings.Updated -= SecureSettings_Updated;
      this.secureSettings = FBUtils.FBSecureSettings.Load(PrideVex.BBHardwareId.Value.ToString());
      this.secureSettings.Updated += SecureSettings_Updated;

      // Queued only after the new object has been stored, so MainWindow reads the reloaded
      // settings.
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        (this.MainWindow as MainWindow)?.OnSecureSettingsUpdated();
      }));

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    private void CommonSettings_Updated(object sender, FBUtils.FBSettingsUpdatedArgs e)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      commonSettings.Updated -= CommonSettings_Updated;
      commonSettings = FBUtils.FBCommonSettings.Load();
      // Null when settings change before the license check has passed, or after it has failed.
      if (fbStats != null)
      {
        // Passes the reloaded settings on, so the stats do not keep using the replaced object.
        fbStats.commonSettings = commonSettings;
      }
      commonSettings.Updated += CommonSettings_Updated;

      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        (this.MainWindow as MainWindow)?.OnCommonSettingsUpdated();
      }));

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    private void IpcManager_Message(object sender, BBIPCManagerCore.BBIPCManagerMessageEventArgs e)
    {
      var msgType = e.Type;

      // The raw int is cast to the enum only for the log text; types not listed below are ignored.
      BBLogLibraryCore.BBLog.Info($"Message type: {(FBUtils.FBIPCMessageTypes)msgType}, from client: {e.ClientName}, id: {e.ClientId}");

      switch (msgType)
      {
        case (int)(FBUtils.FBIPCMessageTypes.Activate):
          Dispatcher.BeginInvoke(new Action(() =>
          {
            (this.MainWindow as MainWindow)?.ShowAllMainUI(true);
          }));
          break;
        // Handled on the calling thread; ProcessLicenseFromHUB queues its own UI update.
        case (int)(FBUtils.FBIPCMessageTypes.License):
          ProcessLicenseFromHUB(e.MessageAs<FBUtils.FBIPCLicense>());
          break;
        case (int)(FBUtils.FBIPCMessageTypes.Close):
          Dispatcher.BeginInvoke(new Action(() =>
          {
            (this.MainWindow as MainWindow)?.ExitApplication();
          }));
          break;
        // The payload is read inside the dispatcher callback. If there is no MainWindow, an Error
        // reply is still sent, so the sender gets an answer in every case.
        case (int)(FBUtils.FBIPCMessageTypes.EditVideo):
          Dispatcher.BeginInvoke(new Action(() =>
          {
            if (this.MainWindow is MainWindow mw)
            {
              var ipcInfo = e.MessageAs<FBUtils.FBIPCVideoInfo>();
              mw.EditRecordingInfo(ipcInfo.RecordInfo, ipcInfo.EditFeature).ContinueWith(t =>
              {
                // The reply carries the original client and message ids so that the sender can
                // match it to its request; an edit that threw is answered as an Error.
                ipcManager.PostObjectById(FBUtils.FBIPCMessageTypes.Complete, new FBUtils.FBIPCEditVideoResult(t.IsFaulted ? FBUtils.FBIPCEditVideoResultKind.Error : t.Result), e.ClientId, e.MessageId);
              });
            }
            else
            {
              ipcManager.PostObjectById(FBUtils.FBIPCMessageTypes.Complete, new FBUtils.FBIPCEditVideoResult(FBUtils.FBIPCEditVideoResultKind.Error),e.ClientId, e.MessageId);
            }
          }));
          break;
        // recordInfo is null when there is no MainWindow, but a Complete reply carrying it is
        // still sent to the requester.
        case (int)(FBUtils.FBIPCMessageTypes.GetEditVideo):
          Dispatcher.BeginInvoke(new Action(() =>
          {
            var recordInfo = (this.MainWindow as MainWindow)?.MainParams.RecordInfo;
            var ipcInfo = new FBUtils.FBIPCVideoInfo(recordInfo, FBUtils.FBIPCEditVideoFeature.None);
            ipcManager.PostObjectById(FBUtils.FBIPCMessageTypes.Complete, ipcInfo, e.ClientId, e.MessageId);
          }));
          break;
        case (int)(FBUtils.FBIPCMessageTypes.Update_Progress):
          ProcessUpdateProgressFromHUB(e.MessageAs<FBUtils.FBIPCUpdate_Progress>());
          break;
        // Unlike EditVideo, no reply is sent for a new recording.
        case (int)(FBUtils.FBIPCMessageTypes.NewRecording):
          Dispatcher.BeginInvoke(new Action(() =>
          {
            var ipcInfo = e.MessageAs<FBUtils.FBIPCVideoInfo>();
            (this.MainWindow as MainWindow)?.NewRecordingInfo(ipcInfo.RecordInfo, ipcInfo.EditFeature);
          }));
          break;
      }
    }

    private void ProcessUpdateProgressFromHUB(FBUtils.FBIPCUpdate_Progress updProgress)
    {
      Dispatcher.BeginInvoke(new Action(() =>
      {
        (this.MainWindow as MainWindow)?.UpdateProgress(updProgress.IsCompleted, updProgress.ProgressPerc);
      }));
    }

    /// <summary>
    /// Stores the hub's license details and status in the static FBCommon fields and queues a UI
    /// refresh. It always returns true.
    /// </summary>
    private bool ProcessLicenseFromHUB(FBUtils.FBIPCLicense licData)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      FBUtils.FBCommon.LicenseDetails = licData.LicenseDetails;
      FBUtils.FBCommon.LicenseStatus = licData.LicenseStatus;
      UpdateLicenseStateUI();

      BBLogLibraryCore.BBLog.Info("Exit with true");
      return true;
    }

    private bool UpdateLicense()
    {
      BBLogLibraryCore.BBLog.Info("Enter");
      var isOK = false;
      // A blocking request to the hub; a null result means no reply arrived within 5 seconds.
      var res = ipcManager.Send(FBUtils.FBIPCMessageTypes.GetLicense, null, FBUtils.FBConst.IPCHubName, true, TimeSpan.FromSeconds(5));
      if (res != null)
      {
        isOK = ProcessLicenseFromHUB(res.MessageAs<FBUtils.FBIPCLicense>());
      }
      else
        BBLogLibraryCore.BBLog.Error("Timeout!!!");

      BBLogLibraryCore.BBLog.Info($"Exit with {isOK}");
      return isOK;
    }


    #region Session end

    /// <summary>
    /// Set by EndSession before MainWindow is closed.
    /// </summary>
    public bool SessionEnded { get; private set; } = false;

    private void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
    {
      try
      {
        // Only a message with exactly this id and this wParam ends the session; every other
        // message passes on and handled is never set.
        if (msg.message == 1126 && (long)msg.wParam == 173061610L)
        {
          BBLogLibraryCore.BBLog.Info("Message " + msg.message);

          if (msg.message == 1126)
          {
            EndSession();
          }
        }
      }
      catch (Exception ex)
      {
        BBLogLibraryCore.BBLog.Exception(ex);
      }
    }

    #endregion


    #region Exception handling

    //UnhandledException is for exceptions that happen on a non UI thread
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      BBLogLibraryCore.BBLog.Error("UnhandledExceptionEvent: " + e.ToString());
      BBLogLibraryCore.BBLog.Error("UnhandledException: " + ((Exception)e.ExceptionObject).Message);
      BBLogLibraryCore.BBLog.Error("UnhandledException stack: " + ((Exception)e.ExceptionObject).StackTrace);
      Exception x = ((Exception)e.ExceptionObject).InnerException;
      if (x != null)
      {
        BBLogLibraryCore.BBLog.Error("UnhandledException original: " + x.Message);
        BBLogLibraryCore.BBLog.Error("UnhandledException original stack: " + x.StackTrace);
      }
    }

    //DispatcherUnhandledException is for exceptions that happen on a UI thread
    private void CurrentDomain_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      // e.Handled is left false, so after logging the exception still takes its normal course.
      BBLogLibraryCore.BBLog.Error("DispatcherExceptionEvent: " + e.ToString());
      BBLogLibraryCore.BBLog.Error("DispatcherException: " + e.Exception.Message);
      BBLogLibraryCore.BBLog.Error("DispatcherException stack: " + e.Exception.StackTrace);
      Exception x = e.Exception.InnerException;
      if (x != null)
      {
        BBLogLibraryCore.BBLog.Error("DispatcherException original: " + x.Message);
        BBLogLibraryCore.BBLog.Error("DispatcherException original stack: " + x.StackTrace);
      }
    }
    #endregion
    
    /// <summary>
    /// Can be reached both from the thread filter and from OnSessionEnding; it only sets the flag
    /// and closes the window.
    /// </summary>
    private void EndSession()
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      SessionEnded = true;
      (MainWindow as MainWindow)?.Close();

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      base.OnSessionEnding(e);
      EndSession();

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    /// <summary>
    /// Returns true for every mode except Normal; RestartApp also rebuilds the main window before
    /// returning.
    /// </summary>
    internal bool ProcessOnSettingsClose(OnSettingCloseMode closeMode)
    {
      BBLogLibraryCore.BBLog.Info($"Enter, closeMode: {closeMode}");

      settingsCloseMode = closeMode;
      if (settingsCloseMode == OnSettingCloseMode.RestartApp)
      {
        Restart();
      }

      BBLogLibraryCore.BBLog.Info("Exit");
      return settingsCloseMode != OnSettingCloseMode.Normal;
    }

    /// <summary>
    /// Only the first instance tells the hub that the editor is exiting. It then activates the
    /// recorder if that client is connected, or otherwise posts Close with no target name.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      if (!alreadyRunning)
      {
        ipcManager.PostObject(FBUtils.FBIPCMessageTypes.AppExit, new FBUtils.FBIPCAppExit(Process.GetCurrentProcess().Id), FBUtils.FBConst.IPCHubName, true);
        if (ipcManager.HasClientOfName(FBUtils.FBConst.IPCRecorderName))
        {
          ipcManager.Post(FBUtils.FBIPCMessageTypes.Activate, null, FBUtils.FBConst.IPCRecorderName, true);
        }
        else
        {
          ipcManager.Post(FBUtils.FBIPCMessageTypes.Close, null, true);
        }
      }

      // fbStats is null if startup stopped before the license check passed.
      fbStats?.Dispose();
      ipcManager.Dispose();
      if (editorSettings != null)
      {
        editorSettings.Dispose();
        editorSettings = null;
      }
      
      runningMutex.Dispose();
      // Only the first instance started the log server in OnStartup, so only it stops it here.
      if (!alreadyRunning)
      {
        BBLogLibraryCore.BBLog.StopServerAndWaitForExit();
      }

      base.OnExit(e);

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    /// <summary>
    /// Switches to explicit shutdown so that closing the old window does not end the app. It then
    /// reapplies localization, builds a new MainWindow and sets OnLastWindowClose again.
    /// </summary>
    internal void Restart()
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      // The splash shown here is kept in the splash field, so the UpdateSplashState calls below
      // advance and close it.
      splash = FBUtils.FBCommon.ShowSplash(FBUtils.SplashState.Load);

      ShutdownMode = ShutdownMode.OnExplicitShutdown;

      (this.MainWindow as MainWindow)?.ExitApplication();

      // Run again before the new window is built, so the new window picks up the current culture.
      defaultCultureInfo = FBUtils.FBCommon.SetupLocalization(defaultCultureInfo);


      FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Done);

      this.MainWindow = new MainWindow();

      FBUtils.FBCommon.UpdateSplashState(splash, FBUtils.SplashState.Close);

      this.MainWindow.Show();

      ShutdownMode = ShutdownMode.OnLastWindowClose;

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    internal void UpdateLicenseStateUI()
    {
      BBLogLibraryCore.BBLog.Info("Enter");

      // Send is the highest dispatcher priority, so this refresh runs before other queued work.
      Dispatcher.BeginInvoke(new Action(() =>
      {
        (this.MainWindow as MainWindow)?.UpdateLicenseState();
      }), System.Windows.Threading.DispatcherPriority.Send);

      BBLogLibraryCore.BBLog.Info("Exit");
    }

    /// <summary>
    /// First lets the hub take the foreground, so its license dialog can come to the front, then
    /// asks it to open the dialog centered on dialogCenter.
    /// </summary>
    internal void EnterLicense(System.Windows.Point? dialogCenter)
    {
      BBLogLibraryCore.BBLog.Info("Enter");
      FBUtils.FBCommon.IPCClientAllowSetForegroundWindow(ipcManager, FBUtils.FBConst.IPCHubName);
      ipcManager.SendObject(FBUtils.FBIPCMessageTypes.EnterLicense, new FBUtils.FBIPCEnterLicense(dialogCenter), FBUtils.FBConst.IPCHubName, true);

      BBLogLibraryCore.BBLog.Info("Exit");
    }

  }

}

/*
 * Runs the hub process as a single instance that stays alive only while other clients of the IPC
 * channel are running. OnStartup claims a named mutex, hands off to an existing instance or
 * launches the recorder when needed, then loads settings, checks module integrity and the license,
 * restores recordings and shows the main window. Clients report started and exited apps over IPC;
 * a dispatcher timer polls that list to spot crashed processes and to exit once nothing is left.
 * Flags set by Shutdown and Update_Restart messages decide how that exit goes, and OnExit tears
 * everything down and installs a pending update when one was requested.
 */
#region
using System.Diagnostics.CodeAnalysis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PrideVex;
using BBCustomControlsNew;
using BBIPCManagerCore;
using BBLogLibraryCore;
using NorvoFenNew;
using FBThirdPartyToolkit;
using FBUtils;
using System.Diagnostics;
using FBTypesCore;
using System.Globalization;
using Newtonsoft.Json;
using System.Windows.Interop;
using System.Windows.Resources;
using FBProCommonUI.Dialogs;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using FBProHubUI.Dialogs;

#endregion

namespace FBProHubUI
{
	public partial class App: Application
	{
		/// <summary>
		/// Polls tracked apps; created only after a successful startup, so OnExit checks it for
		/// null.
		/// </summary>
		private DispatcherTimer appTimer;
		public FBStats fbStats;
		public CrashStat crashStat;
		public FBCommonSettings commonSettings { get; private set; }
		public FBEditorSettings editorSettings { get; private set; }
		public FBSecureSettings secureSettings { get; private set; }
		public FBRecorderSettings recorderSettings { get; private set; }
		public FBRecordsList recordsList { get; private set; }
		public BBIPCManagerCore.BBIPCManager ipcManager { get; private set; }
		/// <summary>
		/// Named mutex that makes this the only hub; held from OnStartup until OnExit disposes it.
		/// </summary>
		private Mutex runningMutex;
		/// <summary>
		/// Set when another hub already owns the mutex; OnExit then skips stopping update checks,
		/// broadcasting Shutdown, stopping the log server and installing updates.
		/// </summary>
		private bool alreadyRunning;
		public BBUpdate CheckForUpdate { get; private set; }
		public bool IsHiddenOnStartup { get; private set; }
		public bool IsAutostarted { get; private set; }
		private FBUtils.Splash splash;
		/// <summary>
		/// Remembered from ProcessOnSettingsClose or AppTimer_Tick so OnExit knows whether to
		/// install an available update.
		/// </summary>
		private OnSettingCloseMode settingsCloseMode;
		private System.Threading.Timer checkForUpdatesTimer;
		private CultureInfo defaultCultureInfo;
		private System.Threading.Timer licenseCheckTimer;
		/// <summary>
		/// Apps reported by AppStart and not yet by AppExit; it is only touched on the dispatcher
		/// thread (IPC handlers marshal through BeginInvoke, and the DispatcherTimer ticks there),
		/// so it needs no lock.
		/// </summary>
		private List<FBIPCAppStart> appStartList = new List<FBIPCAppStart>();
		/// <summary>
		/// Re-entrancy guard for AppTimer_Tick.
		/// </summary>
		private bool processingApp;
		/// <summary>
		/// Starts at -1 so the first progress report, even 0%, is always posted.
		/// </summary>
		private int lastDownloadPerc = -1;
		/// <summary>
		/// Set by Update_Restart; once no apps remain, the timer turns it into an UpdateApp exit.
		/// </summary>
		private bool restartOnUpdate;
		/// <summary>
		/// Set by the Shutdown message; it stops Activate from reshowing the UI and lets the timer
		/// exit once the app list is empty.
		/// </summary>
		private bool doShutdown;
		[SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters")]
		protected override void OnStartup(StartupEventArgs sea)
		{
			// Both handlers only log, so they are attached before anything else can throw.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
			this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(CurrentDomain_DispatcherUnhandledException);
			base.OnStartup(sea);
			ipcManager = new BBIPCManagerCore.BBIPCManager(FBConst.IPCManagerServerId, FBConst.IPCHubName);
			// WaitOne(0) tests ownership without waiting: false means another hub holds the mutex,
			// so this one asks it to activate its UI and exits.
			runningMutex = new Mutex(false, FBConst.HubRunningMutexName);
			if (!runningMutex.WaitOne(0, false))
			{
				alreadyRunning = true;
				BBLog.Warning("Already running");
				ipcManager.Post((uint)FBIPCMessageTypes.Activate, null, FBConst.IPCHubName, true);
				BBLog.Warning("Shutdown");
				this.Shutdown();
				BBLog.Warning("Done");
				return;
			}
			// The hub does not run on its own; if no other client is on the IPC channel, it starts
			// the recorder executable instead and exits.
			if (IPCNoClientsRunning())
			{
				BBLog.Warning("No clients running, dispose IPC Manager");
				ipcManager.Dispose();
				ipcManager = null;
				BBLog.Warning("Start recorder");
				Process.Start(new ProcessStartInfo { FileName = System.IO.Path.Combine(FBCommon.ExecutionFolderPath, "FBProRecorderUI.exe"), UseShellExecute = true });
				BBLog.Warning("Shutdown");
				this.Shutdown();
				BBLog.Warning("Done");
				return;
			}
			try
			{
				// Explicit shutdown keeps the splash and any warning or license dialogs from
				// ending the app when they close before the main window exists; OnLastWindowClose
				// is restored once it is shown.
				ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
				// The OR adds TLS 1.0, 1.1 and 1.2 to the enabled protocols without removing any
				// that are already set.
				System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
				commonSettings = FBCommonSettings.Load();
				FBCommon.Init(commonSettings, FBProHubUI.Properties.Resources.Downloading_update, FBProHubUI.Properties.Resources.Failed_downloading_update, FBProHubUI.Properties.Resources.Restore_recordings_c, FBProHubUI.Properties.Resources.Merging_recordings_c);
				crashStat = new CrashStat();
				// Each flag must match a whole command-line argument exactly; either flag
				// suppresses the splash and the integrity dialogs below.
				IsHiddenOnStartup = Environment.GetCommandLineArgs().Any(x => x == FBCommon.hiddenOnStartupFlag);
				IsAutostarted = Environment.GetCommandLineArgs().Any(x => x == FBCommon.autostartFlag);
				if (!IsHiddenOnStartup && !IsAutostarted)
				{
					//Show splash screen ASAP, this call doesn't block->
					splash = FBCommon.ShowSplash(SplashState.Init);
				}
				FBCommon.StartLogServer();
				FBCommon.LogPCInfo();
				BBLog.Info(MethodBase.GetCurrentMethod(), "IPC client: {0}, id: {1}, processId: 0x{2:X8}", FBConst.IPCHubName, ipcManager.GetClientId(), Process.GetCurrentProcess().Id);
				defaultCultureInfo = FBCommon.SetupLocalization(defaultCultureInfo);
				bool isStorePackage;
				// On a failed integrity check, the message shown depends on whether the install is
				// a store package, and the dialog appears only for an interactive start; the app
				// shuts down in both cases.
				if (!FBCommon.CheckAllModules(out isStorePackage))
				{
					if (!IsHiddenOnStartup && !IsAutostarted)
					{
						FBCommon.UpdateSplashState(splash, SplashState.Close);
						if (isStorePackage)
						{
							BBDialog.Show(
								FBProHubUI.Properties.Resources.Your_Flashback_installation_is_incomplete,
								FBConst.AppNameFriendly,
								BBMessageBoxButtons.OK,
								BBMessageBoxIcon.Warning);
						}
						else
						{
							BBDialog.Show(
								FBProHubUI.Properties.Resources.Your_Flashback_upgrade_is_incomplete,
								FBConst.AppNameFriendly,
								BBMessageBoxButtons.OK,
								BBMessageBoxIcon.Warning);
						}
					}
					BBLog.Error(MethodBase.GetCurrentMethod(), "Integrity check failed");
					Application.Current.Shutdown();
					return;
				}
				commonSettings.CommonStat.Update();
				BBLog.Info(MethodBase.GetCurrentMethod(), "Set LogLevel to {0}", commonSettings.LogLevel);
				BBLog.SetLevel(commonSettings.LogLevel);
				// Runs on every start, so the OS autostart entry follows the AutoStart setting
				// even after it is changed.
				CheckAutostart();
				BBLog.Info(MethodBase.GetCurrentMethod(), "Before NorvoFenHelper.Init()");
				//Prepare theme info and resources->
				NorvoFenHelper.Init();
				FBCommon.UpdateSplashState(splash, SplashState.CheckUpdates);
				//Prepare update checking object->
				bool success = true;
				BBLog.Info(MethodBase.GetCurrentMethod(), "Before check for update");
				// A null result means the update object could not be prepared; clients are then
				// told to shut down and startup ends through the else branch below.
				CheckForUpdate = FBCommon.InitCheckForUpdate(splash);
				success = CheckForUpdate != null;
				if (!success)
				{
					ipcManager.Post((uint)FBIPCMessageTypes.Shutdown, null, true);
				}
				if (success)
				{
					CheckForUpdate.Progress += new BBUpdate.ProgressHandler(CheckForUpdate_Progress);
					CheckForUpdate.Complete += new BBUpdate.CompleteHandler(CheckForUpdate_Complete);

					FBCommon.UpdateSplashState(splash, SplashState.CheckLicense);

					//Check license first time->
					var licenseDetails = FBCommon.LicenseDetails;
					var licenseStatus = FBCommon.LicenseStatus;
					bool isFBCLicense;
					// The lambda shows the license error dialog and returns its result, so that
					// choice decides whether CheckLicense succeeds. The details and status are
					// passed by ref through locals and written back afterwards.
					var licenseChecked = FBCommon.CheckLicense(fbStats, splash, ref licenseDetails, ref licenseStatus, out isFBCLicense, verifyRes =>
					{
						return LicenseErrorDialog.Show(verifyRes, LicenseErrorDialogKind.Error);
					});
					FBCommon.LicenseDetails = licenseDetails;
					FBCommon.LicenseStatus = licenseStatus;
					if (!licenseChecked)
					{
						success = false;
						BBLog.Error(MethodBase.GetCurrentMethod(), "Invalid license, exit");
					}
				}
				if (success)
				{
					// The splash is hidden around the past-due dialog and shown again afterwards
					// so the dialog is not covered.
					if (FBCommon.IsLicensePastDue)
					{
						splash?.di_Visible(false);
						LicenseErrorDialog.Show(PrideVex.CDSLicense.VerifyLicenseResult.Valid, LicenseErrorDialogKind.Startup);
						splash?.di_Visible(true);
					}
					//Init->
					BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBRecorderSettings.Load()");
					recorderSettings = FBRecorderSettings.Load();
					BBLog.Info(MethodBase.GetCurrentMethod(), "Before new FBStats()");
					fbStats = new FBStats();
					fbStats.commonSettings = commonSettings;
					fbStats.recorderSettings = recorderSettings;
					fbStats.LicenseDetails = FBCommon.LicenseDetails;
					fbStats.crashStat = crashStat;
					// Stats processing is fire-and-forget on the thread pool, so startup does not
					// wait for it.
					_ = Task.Run(() => { fbStats.ProcessCommonStat(FBApplication.HUB); });
					FBCommon.UpdateSplashState(splash, SplashState.Load);
					// From here on, each settings object is watched: its Updated handler swaps in
					// a freshly loaded instance.
					commonSettings.Updated += CommonSettings_Updated;
					//Create libs->
					BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBEditorSettings.Load()");
					editorSettings = FBEditorSettings.Load();
					editorSettings.Updated += EditorSettings_Updated;
					BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBSecureSettings.Load()");
					secureSettings = FBSecureSettings.Load(BBHardwareId.Value.ToString());
					secureSettings.Updated += SecureSettings_Updated;
					recorderSettings.Updated += RecorderSettings_Updated;
					BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBRecordsList.Load()");
					recordsList = FBRecordsList.Load();
					recordsList.Updated += RecordsList_Updated;
					//Subscribe to IPC messages-->
					ipcManager.Message += new BBIPCManagerMessageHandler(IpcManager_Message);
					fbStats.AddUsageStat(UsageStatAction.HubRun, "", 1);
					bool mustSaveRuList = false;
					List<FBRecordInfo> allMergedRecords = new List<FBRecordInfo>();
					// The |= operator, unlike ||, does not short-circuit, so both restore and
					// merge always run; the list is saved if either changed it.
					mustSaveRuList |= FBCommon.RestoreRecordingsUI(splash, recordsList, allMergedRecords);
					mustSaveRuList |= FBCommon.MergeRecordingsUI(splash, recordsList, allMergedRecords);
					FBCommon.UpdateSplashState(splash, SplashState.Show);
					if (mustSaveRuList)
					{
						// Distinct drops a record that both restore and merge added, so it is
						// flagged New and re-cached only once.
						foreach (FBRecordInfo recordInfo in allMergedRecords.Distinct())
						{
							recordInfo.New = true;
							recordInfo.CreateCache();
						}
						recordsList.Save(false);
					}
					FBCommon.UpdateSplashState(splash, SplashState.Done);
					MainWindow = null;
					MainWindow = new MainWindow();
					// Tells all clients that the hub is up, with this process id.
					ipcManager.PostObject((uint)FBIPCMessageTypes.AppStarted, new FBIPCAppStarted(FBApplication.HUB, Process.GetCurrentProcess().Id), true);
					FBCommon.StartFTSUploadAgent(ipcManager).ConfigureAwait(false);
					FBCommon.UpdateSplashState(splash, SplashState.Close);
					MainWindow.Show();
					// Periodic update checks and the hourly license check start only after the
					// main window is shown.
					StartStopCheckForUpdates();
					StartLicenseCheck();
					appTimer = new DispatcherTimer();
					// The first tick comes after 5 seconds; AppTimer_Tick then shortens the
					// interval to 1 second.
					appTimer.Interval = TimeSpan.FromSeconds(5);
					appTimer.Tick += new EventHandler(AppTimer_Tick);
					appTimer.Start();
					ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
					// Hooks every thread message so specific messages can trigger EndSession.
					System.Windows.Interop.ComponentDispatcher.ThreadFilterMessage += ComponentDispatcher_ThreadFilterMessage;
				}
				else
				{
					FBCommon.UpdateSplashState(splash, SplashState.Close);
					Shutdown();
				}
			}
			catch (Exception ex)
			{
				// Any startup exception is logged with its inner exception, reported through the
				// log notifier, and ends the app after closing the splash.
				BBLog.Error(MethodBase.GetCurrentMethod(), "Exception occurred: {0}", ex.Message);
				BBLog.Error(MethodBase.GetCurrentMethod(), "Exception stack: {0}", ex.StackTrace?.ToString());
				if (ex.InnerException != null)
				{
					BBLog.Error(MethodBase.GetCurrentMethod(), "Exception original: {0}", ex.InnerException.Message.ToString());
					BBLog.Error(MethodBase.GetCurrentMethod(), "Exception original stack: {0}", ex.InnerException.StackTrace?.ToString());
				}
				BBLog.Notify(BBLogNotify.ShowErrorMessage);
				FBCommon.UpdateSplashState(splash, SplashState.Close);
				Shutdown();
			}
		}
		/// <summary>
		/// Each settings handler below follows the same pattern: detach from the old object, load a
		/// new one, attach to it, then refresh the window through BeginInvoke so the UI is updated
		/// on the dispatcher thread.
		/// </summary>
		private void RecordsList_Updated(object sender, FBSettingsUpdatedArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			recordsList.Updated -= RecordsList_Updated;
			recordsList = FBRecordsList.Load();
			recordsList.Updated += RecordsList_Updated;
			Dispatcher.BeginInvoke((Action)(() => {
				(MainWindow as MainWindow)?.MainParams?.UpdateRecordsList(true, true);
			}));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void RecorderSettings_Updated(object sender, FBSettingsUpdatedArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			recorderSettings.Updated -= RecorderSettings_Updated;
			recorderSettings = FBRecorderSettings.Load();
			// fbStats is only created on a successful start, so the new settings are handed to it
			// only when it exists.
			if (fbStats != null)
			{
				fbStats.recorderSettings = recorderSettings;
			}
			recorderSettings.Updated += RecorderSettings_Updated;
			Dispatcher.BeginInvoke((Action)(() => {
				(MainWindow as MainWindow)?.UpdateFileWatcher();
			}));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void EditorSettings_Updated(object sender, FBSettingsUpdatedArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			editorSettings.Updated -= EditorSettings_Updated;
			editorSettings = FBEditorSettings.Load();
			editorSettings.Updated += EditorSettings_Updated;
			Dispatcher.BeginInvoke((Action)(() => {
				(MainWindow as MainWindow)?.UpdateFileWatcher();
			}));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void SecureSettings_Updated(object sender, FBSettingsUpdatedArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			secureSettings.Updated -= SecureSettings_Updated;
			secureSettings = FBSecureSettings.Load(BBHardwareId.Value.ToString());
			secureSettings.Updated += SecureSettings_Updated;
			Dispatcher.BeginInvoke((Action)(() => {
				(MainWindow as MainWindow)?.OnSecureSettingsUpdated();
			}));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void CommonSettings_Updated(object sender, FBSettingsUpdatedArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			commonSettings.Updated -= CommonSettings_Updated;
			commonSettings = FBCommonSettings.Load();
			if (fbStats != null)
			{
				fbStats.commonSettings = commonSettings;
			}
			commonSettings.Updated += CommonSettings_Updated;
			Dispatcher.BeginInvoke((Action)(() => {
				(MainWindow as MainWindow)?.OnCommonSettingsUpdated();
			}));
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		/// <summary>
		/// True only when EnumClients reports exactly one client; zero, two or more give false.
		/// </summary>
		private bool IPCNoClientsRunning()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			bool no = ipcManager.EnumClients().Length == 1;
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", no);
			return no;
		}
		private void IpcManager_Message(object sender, BBIPCManagerMessageEventArgs e)
		{
			// Replies use PostObjectById/PostById with the sender's ClientId and MessageId, so the
			// reply is matched to that request.
			FBIPCMessageTypes type = (FBIPCMessageTypes)e.Type;
			BBLog.Info(MethodBase.GetCurrentMethod(), "Message type: {0}, from client: {1}, id: {2}", type, e.ClientName, e.ClientId);
			switch (type)
			{
				case FBIPCMessageTypes.Activate:
					{
						if (!doShutdown)
						{
							Dispatcher.BeginInvoke(new Action(() => {
								(MainWindow as MainWindow)?.ShowAllMainUI(true, e.ClientName);
							}));
						}
						break;
					}
				//FBC info
				case FBIPCMessageTypes.GetLicense:
					{
						ipcManager.PostObjectById((uint)FBIPCMessageTypes.License, new FBIPCLicense(FBCommon.LicenseDetails, FBCommon.LicenseStatus), e.ClientId, e.MessageId);
						break;
					}
				case FBIPCMessageTypes.GetFBCLicense:
					{
						ipcManager.PostObjectById((uint)FBIPCMessageTypes.Complete, FBCommon.FBCLicense, e.ClientId, e.MessageId);
						break;
					}
				case FBIPCMessageTypes.GetFBProductInfo:
					{
						ipcManager.PostObjectById((uint)FBIPCMessageTypes.Complete, FBCommon.FBProductInfo, e.ClientId, e.MessageId);
						break;
					}
				//App
				case FBIPCMessageTypes.AppStart:
					{
						// The payload is read and the list changed on the dispatcher thread, where
						// AppTimer_Tick also reads it.
						Dispatcher.BeginInvoke(new Action(() => {
							appStartList.Add(e.MessageAs<FBIPCAppStart>());
						}));
						break;
					}

				case FBIPCMessageTypes.AppExit:
					{
						Dispatcher.BeginInvoke(new Action(() => {
							// Removes every entry with the exiting process id, so duplicates for
							// one process all go.
							appStartList.RemoveAll(x => x.ProcessId == e.MessageAs<FBIPCAppExit>().ProcessId);
						}));
						break;
					}

				case FBIPCMessageTypes.EnterLicense:
					{
						Dispatcher.BeginInvoke(new Action(() => {
							FBIPCEnterLicense info = e.MessageAs<FBIPCEnterLicense>();
							(MainWindow as MainWindow)?.EnterLicense(true, info.DialogCenter);
							ipcManager.PostById((uint)FBIPCMessageTypes.Complete, null, e.ClientId, e.MessageId);
						}));
						break;
					}

				case FBIPCMessageTypes.Update_StartDownload:
					{
						string newBuildVersionString, newBuildFileNameString;
						// A download starts only when a newer version exists and no update is
						// already available; the caller gets Complete in every case.
						if (FBCommon.IsNewVersionAvailable(out newBuildVersionString, out newBuildFileNameString))
						{
							CheckForUpdate.SetDesiredVersion(newBuildVersionString, newBuildFileNameString);
							if (!CheckForUpdate.IsAvailableUpdate)
							{
								CheckForUpdate.StartDownloadUpdate();
							}
						}
						ipcManager.PostById((uint)FBIPCMessageTypes.Complete, null, e.ClientId, e.MessageId);
						break;
					}

				case FBIPCMessageTypes.Update_GetStatus:
					{
						ipcManager.PostObjectById((uint)FBIPCMessageTypes.Update_Status, new FBIPCUpdate_Status(CheckForUpdate.IsAvailableUpdate, CheckForUpdate.IsDownloading), e.ClientId, e.MessageId);
						break;
					}

				case FBIPCMessageTypes.Update_Restart:
					{
						// Tells all clients to shut down; the hub itself closes later, from
						// AppTimer_Tick, once their apps are gone.
						ipcManager.Post((uint)FBIPCMessageTypes.Shutdown, null, true);
						restartOnUpdate = true;
						break;
					}

				case FBIPCMessageTypes.Shutdown:
					doShutdown = true;
					break;

				case FBIPCMessageTypes.ForceProcessStat:
					{
						fbStats.ForceProcessStat();
						break;
					}

				case FBIPCMessageTypes.OpenForPreview:
					{
						Dispatcher.BeginInvoke(new Action(() => {
							(MainWindow as MainWindow)?.StartPreviewVideo(e.MessageAs<FBIPCVideoInfo>().RecordInfo);
						}));
						break;
					}

				case FBIPCMessageTypes.ShowWhatsNew:
					{
						Dispatcher.BeginInvoke((Action)(() => {
							var showWhatsNew = e.MessageAs<FBIPCShowWhatsNew>();
							// The dialog appears when the sender forces it, a test setting is on,
							// or the version has changed; any dialog exception is logged so the
							// reply is still sent.
							if (showWhatsNew.AlwaysShow || commonSettings.TestWhatsNewPopup || commonSettings.HasVersionChanged)
							{
								try
								{
									WhatsNewDialog.Show(FBCommon.WhatsNewLink);
								}
								catch (Exception ex)
								{
									BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
								}
							}
							ipcManager.PostById((uint)FBIPCMessageTypes.Complete, null, e.ClientId, e.MessageId);
						}));
						break;
					}

				case FBIPCMessageTypes.SetRecordingsFileWatcher:
					{
						Dispatcher.BeginInvoke(new Action(() => {
							FBIPCSetRecordingsFileWatcher info = e.MessageAs<FBIPCSetRecordingsFileWatcher>();
							(MainWindow as MainWindow)?.EnableFileWatcher(info.IsEnabled);
							ipcManager.PostById((uint)FBIPCMessageTypes.Complete, null, e.ClientId, e.MessageId);
						}));
						break;
					}

				case FBIPCMessageTypes.SetDevMode:
					{
						Dispatcher.BeginInvoke(new Action(() => {
							FBIPCSetDevMode info = e.MessageAs<FBIPCSetDevMode>();
							// The pattern match skips the change when no main window of this type
							// exists yet.
							if (MainWindow is MainWindow mainWindow)
							{
								mainWindow.MainParams.DevMode = info.IsEnabled;
							}
						}));
						break;
					}
			}
		}
		/// <summary>
		/// Posts progress only when the whole percentage changes. For example, current 512 and
		/// total 2048 give 51200 / 2048 = 25; later calls that still give 25 post nothing. A total
		/// of 0 or less reports 0.
		/// </summary>
		private void CheckForUpdate_Progress(long current, long total)
		{
			int perc = 0;
			if (total > 0)
			{
				perc = (int)(current * 100 / total);
			}
			if (lastDownloadPerc != perc)
			{
				lastDownloadPerc = perc;
				ipcManager.PostObject((uint)FBIPCMessageTypes.Update_Progress, new FBIPCUpdate_Progress(false, lastDownloadPerc), false);
			}
		}
		/// <summary>
		/// Always reports finished at 100, whatever the success value.
		/// </summary>
		private void CheckForUpdate_Complete(bool success)
		{
			ipcManager.PostObject((uint)FBIPCMessageTypes.Update_Progress, new FBIPCUpdate_Progress(true, 100), false);
		}
		private void ComponentDispatcher_ThreadFilterMessage(ref MSG msg, ref bool handled)
		{
			try
			{
				// EndSession runs only when both the message number and wParam match these exact
				// values; exceptions are logged so message dispatch is not interrupted.
				if (msg.message == 1126 && 
				    msg.wParam.ToInt64() == 173061610L)
				{
					BBLog.Info(MethodBase.GetCurrentMethod(), "Message {0}", msg.message);
					if (msg.message == 1126)
					{
						EndSession();
					}
				}
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}
		}
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledExceptionEvent: {0}", e.ToString());
			BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException: {0}", (e.ExceptionObject as Exception).Message);
			BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException stack: {0}", (e.ExceptionObject as Exception).StackTrace);
			Exception original = (e.ExceptionObject as Exception).InnerException;
			if (original != null)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException original: {0}", original.Message);
				BBLog.Error(MethodBase.GetCurrentMethod(), "UnhandledException original stack: {0}", original.StackTrace);
			}
		}
		private void CurrentDomain_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherExceptionEvent: {0}", e.ToString());
			BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException: {0}", e.Exception.Message);
			BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException stack: {0}", e.Exception.StackTrace);
			Exception original = e.Exception.InnerException;
			if (original != null)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException original: {0}", original.Message);
				BBLog.Error(MethodBase.GetCurrentMethod(), "DispatcherException original stack: {0}", original.StackTrace);
			}
		}
		public bool SessionEnded { get; private set; }
		/// <summary>
		/// Marks the session as ended, which makes OnExit skip installing updates, and closes the
		/// main window in Silent mode.
		/// </summary>
		private void EndSession()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			SessionEnded = true;
			if (MainWindow != null && MainWindow is MainWindow)
			{
				var window = MainWindow as MainWindow;
				window.closeMode = FBCloseMode.Silent;
				window.Close();
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			base.OnSessionEnding(e);
			EndSession();
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		/// <summary>
		/// RestartApp rebuilds the UI in place; UpdateApp exits so OnExit can install the update.
		/// Returns true for any mode other than None.
		/// </summary>
		internal bool ProcessOnSettingsClose(OnSettingCloseMode closeMode)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, closeMode: {0}", closeMode);
			settingsCloseMode = closeMode;
			switch (settingsCloseMode)
			{
				case OnSettingCloseMode.RestartApp:
					Restart();
					break;

				case OnSettingCloseMode.UpdateApp:
					(MainWindow as MainWindow)?.ExitApplication();
					break;
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
			return settingsCloseMode != OnSettingCloseMode.None;
		}
		protected override void OnExit(ExitEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// Teardown order: stop polling, stop update checks and tell clients to shut down,
			// release timers, IPC and settings, then stop the log server before any installer is
			// launched.
			if (appTimer != null)
			{
				appTimer.Stop();
			}
			if (!alreadyRunning)
			{
				StartStopCheckForUpdates(true);
				ipcManager?.Post((uint)FBIPCMessageTypes.Shutdown, null, true);
			}
			StopLicenseCheck();
			ipcManager?.Dispose();
			fbStats?.Dispose();
			editorSettings?.Dispose();
			runningMutex.Dispose();
			if (!alreadyRunning)
			{
				BBLog.StopServerAndWaitForExit();
				// The update is installed only for an UpdateApp exit that did not come from a
				// session end, and only when an update is actually available.
				if (!SessionEnded && settingsCloseMode == OnSettingCloseMode.UpdateApp)
				{
					if (CheckForUpdate?.IsAvailableUpdate == true)
					{
						FBCommon.InstallUpdate(CheckForUpdate);
					}
				}
			}
			base.OnExit(e);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		/// <summary>
		/// Passing alwaysStop forces the stop branch; OnExit uses it. Starting is skipped if the
		/// timer already exists. Downloaded files are cleaned only when updates are turned off, not
		/// on exit.
		/// </summary>
		internal void StartStopCheckForUpdates(bool alwaysStop = false)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			if (!alwaysStop && commonSettings.AutoUpdateAllowed)
			{
				if (checkForUpdatesTimer == null)
				{
					checkForUpdatesTimer = FBCommon.StartCheckForUpdates(CheckForUpdate);
				}
				else
				{
					BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already started");
				}
			}
			else
			{
				FBCommon.StopCheckForUpdates(CheckForUpdate, checkForUpdatesTimer);
				checkForUpdatesTimer = null;
				if (!alwaysStop)
					BBUpdate.CleanDownloads(FBCommon.UpdatesPath);
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		internal void Restart()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// This splash is kept in the splash field, so the calls below can advance and close
			// it.
			splash = FBCommon.ShowSplash(SplashState.Load);
			// Explicit shutdown keeps the app alive while the old window closes and before the new
			// one is shown.
			ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
			(MainWindow as MainWindow)?.ExitApplication();
			// Localization is applied again before the new window is built, so it picks up a
			// changed language.
			defaultCultureInfo = FBCommon.SetupLocalization(defaultCultureInfo);
			FBCommon.UpdateSplashState(splash, SplashState.Done);
			MainWindow = new MainWindow();
			FBCommon.UpdateSplashState(splash, SplashState.Close);
			MainWindow.Show();
			ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		/// <summary>
		/// The shared license details and status are copied to locals, updated by ref and written
		/// back; the UI and clients are refreshed only when FBCommon.UpdateLicense returns true.
		/// </summary>
		internal void UpdateLicense(LicenceData newLicenseDetails, string licenseText, ExtraLicenceDetails extraDetails, bool updateUI)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			var licenseDetails = FBCommon.LicenseDetails;
			var licenseStatus = FBCommon.LicenseStatus;
			bool licenseCached = FBCommon.UpdateLicense(fbStats, newLicenseDetails, licenseText, extraDetails, updateUI, ref licenseDetails, ref licenseStatus);
			FBCommon.LicenseDetails = licenseDetails;
			FBCommon.LicenseStatus = licenseStatus;
			if (licenseCached)
			{
				UpdateLicenseStateUI();
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		internal void UpdateLicenseStateUI()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// Clears the stored email and token, then saves the secure settings.
			secureSettings.fbcSettings.Email = null;
			secureSettings.fbcSettings.Token = null;
			secureSettings.Save(BBHardwareId.Value.ToString(), false);
			if (MainWindow is MainWindow)
			{
				// Send is the highest dispatcher priority, so the license display updates ahead of
				// other queued work.
				Dispatcher.BeginInvoke(new Action(() => {
					(MainWindow as MainWindow)?.UpdateLicenseState();
				}), DispatcherPriority.Send);
			}
			// Broadcasts the new license to all clients, unlike the GetLicense reply, which goes
			// only to the client that asked.
			ipcManager.PostObject((uint)FBIPCMessageTypes.License, new FBIPCLicense(FBCommon.LicenseDetails, FBCommon.LicenseStatus), true);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void StartLicenseCheck()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			if (licenseCheckTimer != null)
			{
				BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, already started");
				return;
			}
			// The callback runs on a thread-pool thread, first after one hour, then every hour
			// (1000 * 60 * 60 = 3,600,000 ms), and re-verifies the current license key.
			licenseCheckTimer = new System.Threading.Timer((_) => 
			{
				BBLog.Info(MethodBase.GetCurrentMethod(), "Update license on timer");
				var licenseDetails = FBCommon.LicenseDetails;
				var licenseStatus = FBCommon.LicenseStatus;
				FBCommon.UpdateLicense(fbStats, FBCommon.LicenseDetails?.LicenceInfo?.Key, null, false, ref licenseDetails, ref licenseStatus, out bool _);
				FBCommon.LicenseDetails = licenseDetails;
				FBCommon.LicenseStatus = licenseStatus;
			}, null, 1000 * 60 * 60, 1000 * 60 * 60); //once an hour
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void StopLicenseCheck()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			if (licenseCheckTimer != null)
			{
				licenseCheckTimer.Dispose();
				licenseCheckTimer = null;
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
		private void AppTimer_Tick(object sender, EventArgs e)
		{
			//App auto-exit
			appTimer.Interval = TimeSpan.FromSeconds(1);
			// A tick that arrives before the previous one has finished is skipped.
			if (processingApp)
				return;
			processingApp = true;
			// An entry counts as crashed when its process has exited or no longer exists
			// (GetProcessById throws). Apps that exit normally send AppExit first and leave the
			// list, so anything still listed here ended unexpectedly.
			var appCrashList = appStartList.Where(x => 
			{
				try
				{
					if (!Process.GetProcessById(x.ProcessId).WaitForExit(0))
						return false;
				}
				catch { }
				return true;
			}).ToArray();
			if (appCrashList.Length > 0)
			{
				BBLog.Info(MethodBase.GetCurrentMethod(), "Crash detected: {0}", string.Join(", ", appCrashList.Select(x => string.Format("{0} (0x{1:X8})", x.App, x.ProcessId))));
				if (CrashDialog.Show(out string userEmail, out string userMessage))
				{
					foreach (var appCrash in appCrashList)
					{
						var crashItems = crashStat.GetStat(appCrash.App);
						if (crashItems != null)
						{
							if (!string.IsNullOrEmpty(userMessage))
							{
								// Crash stats for each app are appended after the user's text,
								// separated by a blank line, one "App: ..., State: ..., Id: ..."
								// line per item.
								userMessage += "\r\n\r\n";
							}
							userMessage += string.Join("\r\n", crashItems.Select(x => string.Format("App: {0}, State: {1}, Id: {2}", appCrash.App, x.State, x.Id)));
						}
					}
					string jsonData = JsonConvert.SerializeObject(new BBSendLogParams()
					{
						Silent = true,
						Email = userEmail,
						Subject = FBUtils.FBConst.AppNameLong + " report - " + userEmail,
						Text = userMessage,
						LogCollect = BBLogCollect.SelAll,
						TextBottom = "Sent from:\r\nFlashback Pro: v" + PrideVex.BBUtils.GetApplicationVersion()
					});
					BBLog.Info(MethodBase.GetCurrentMethod(), "Send logs");
					BBLog.Notify(BBLogNotify.SendCrashReports, jsonData);
					BBDialog.Show(FBProHubUI.Properties.Resources.Your_logs_have_been_sent, FBProHubUI.Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
				}
				// Crashed entries are removed whether or not the user chose to send a report, so
				// each crash is only asked about once.
				appStartList.RemoveAll(x => appCrashList.Contains(x));
			}
			// The hub exits only when no tracked app remains and none is currently starting.
			bool noApps = appStartList.Count == 0 && !FBCommon.IsStartingApp;
			processingApp = false;
			if (noApps)
			{
				if (doShutdown || restartOnUpdate)
				{
					// A pending restart turns the exit into UpdateApp, so OnExit installs the
					// downloaded update.
					if (restartOnUpdate)
					{
						BBLog.Info(MethodBase.GetCurrentMethod(), "Close HUB, restart on update");
						settingsCloseMode = OnSettingCloseMode.UpdateApp;
					}
					else
					{
						BBLog.Info(MethodBase.GetCurrentMethod(), "Close HUB, shutdown requested");
					}
					(MainWindow as MainWindow)?.ExitApplication();
				}
				else
				{
					BBLog.Info(MethodBase.GetCurrentMethod(), "app list is empty, close application");
					(MainWindow as MainWindow)?.ExitApplication();
				}
			}
		}
		internal void CheckAutostart()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			string[] commandLineArgs = Environment.GetCommandLineArgs();
			// The full executable path is quoted so spaces survive, and the autostart flag is
			// appended, so an autostarted launch sets IsAutostarted and starts without the splash.
			string appPath = "\"" + System.IO.Path.GetFullPath(commandLineArgs[0]) + "\"";
			//Additional parameter to hide on startup->
			appPath += " " + FBCommon.autostartFlag;
			// The third argument enables or removes the OS autostart entry according to the
			// setting.
			PrideVex.BBUtils.SetAppAutostart(FBConst.AppNameLong, appPath, commonSettings.AutoStart);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}
	}
}

/*
 * Runs as a single-instance log server that reads log messages for a host application and, when
 * the host reports HostReady or the app is started with /r, builds a ZIP report and posts it.
 * OnStartup claims a named mutex, starts the message reader and a two-second timer.
 * BBLog_StateChanged handles host states on the UI thread, optionally shows SendReportWindow, and
 * then calls SendLog. SendLog packs the archive through PrepareLogFile and hands it to
 * ReportSender, whose Progress, Complete and Error handlers close dialogs and restart the timer.
 * The bSendingReport and bUIActive flags are shared by these paths and the timer thread, pausing
 * polling during a send or dialog, and a ThreadExit that arrives mid-send delays shutdown until
 * the send ends.
 */
using FBThirdPartyToolkit;
using FBUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Windows;
using BBLogLibraryCore;
using System.Net;
using Newtonsoft.Json;
using PrideVex;
using System.Globalization;
using BBCustomControlsNew;

namespace FBProLogServer
{
    public partial class App : Application
    {
        /// <summary>
        /// Folder of the running assembly; OnStartup looks there for a subfolder named after the
        /// configured culture before switching the UI culture.
        /// </summary>
        public static string ExecutionFolderPath { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }
        /// <summary>
        /// Named mutex that marks the running server; only the instance that acquires it in
        /// OnStartup carries on, and OnExit disposes it.
        /// </summary>
        private Mutex runningMutex;
        /// <summary>
        /// Set at the start of OnStartup's try block; OnTimerTime polls clients while it is true
        /// and otherwise shuts the app down.
        /// </summary>
        private bool serverSet;
        private Timer timer;
        private BBLog bbLog;
        /// <summary>
        /// True from the moment the report window opens or a send starts until a cancelled window,
        /// a failed SendLog or a ReportSender handler clears it. While set it blocks new HostReady
        /// handling, delays ThreadExit shutdown, cancels session ending and pauses timer polling.
        /// </summary>
        private bool bSendingReport;
        /// <summary>
        /// True while a modal dialog runs on the UI thread, so OnTimerTime skips its client check
        /// during it.
        /// </summary>
        private bool bUIActive;
        private string logPath;
        private BBProgressDialog progressDlg;
        private FBCommonSettings commonSettings;
        /// <summary>
        /// Cancelled on ThreadExit when no send is running; SendLog passes its token, possibly
        /// linked with the progress dialog's token, to ReportSender.
        /// </summary>
        private CancellationTokenSource globalCancelToken = new CancellationTokenSource();
        /// <summary>
        /// Parameters of the current or last report. They are replaced on each HostReady, and
        /// SendLog and the completion handlers read them to decide which dialogs to show.
        /// </summary>
        private BBSendLogParams sendLogParams = new BBSendLogParams();
        private SendReportWindow sendReportWindow;
        /// <summary>
        /// Records a ThreadExit that arrived during a send, so whichever path ends the send
        /// (complete, error, cancel or a failed SendLog) calls Shutdown.
        /// </summary>
        private bool threadExitReceived;
        /// <summary>
        /// Makes the ServerStop notification in OnTimerTime fire only once, although the no-clients
        /// condition is seen again on every later tick.
        /// </summary>
        private bool scheduledServerStop;

        public App()
        {
            BBUtils.SetProcessShutdownParameters(100U, 0U);
            // Explicit shutdown mode means closing the report window or any dialog does not end
            // the process; every exit goes through an explicit Shutdown call.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            BBLog.InitServer();

            // Index 0 of GetCommandLineArgs is the executable path, so the scan starts at 1; a
            // case-insensitive "/r" marks an automatic run that goes straight into the HostReady
            // handling once startup finishes.
            bool bAutoRun = false;
            for (int i = 1; i < Environment.GetCommandLineArgs().Length; i++)
            {
                if (Environment.GetCommandLineArgs()[i].ToLower() == "/r")
                {
                    bAutoRun = true;
                }
            }

            // The |= keeps any protocols already enabled and adds TLS 1.0, 1.1 and 1.2 for the
            // report upload over HttpClient/WebRequest.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls;

            runningMutex = new Mutex(false, FBConst.LogServerRunningMutexName);

            // A zero timeout makes this a non-blocking test. If another instance already owns the
            // mutex, this one exits at once; on an auto-run it first sends BBLogNotify.HostReady.
            if (!runningMutex.WaitOne(0, false))
            {
                if (bAutoRun)
                {
                    BBLog.Notify(BBLogNotify.HostReady);
                }
                App.Current.Shutdown();
                return;
            }

            try
            {
                serverSet = true;
                BBLog.SetServer();

                bSendingReport = false;
                progressDlg = null;

                logPath = BBLog.GetLogFolderPath(FBConst.CompanyName, FBConst.AppNameLongNS, FBConst.LogFolder);

                bbLog = new BBLog();
                // Passes 50 MB (1024 * 1024 * 50 = 52,428,800 bytes) as the size argument.
                // StateChanged is subscribed right after, so host states reach BBLog_StateChanged.
                BBLog.StartReadMessages(logPath, (1024 * 1024 * 50), BBLogMode.OnHostReady);
                bbLog.StateChanged += BBLog_StateChanged;

                BBLog.SetThreadName("main");

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Before FBCommonSettings.Load()");
                commonSettings = FBCommonSettings.Load();

                // The UI culture changes only if the configured culture has a matching folder
                // beside the executable. For example, "de" needs <exe folder>\de; without it the
                // default resources stay.
                if (!String.IsNullOrEmpty(commonSettings.LocalizationCulture) &&
                    Directory.Exists(Path.Combine(ExecutionFolderPath, commonSettings.LocalizationCulture)))
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(commonSettings.LocalizationCulture);

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Before NorvoFenHelper.Init()");
                NorvoFenHelper.Init();

                // First tick after 2 s and then every 2 s; the callback runs on a thread-pool
                // thread, not the UI thread.
                timer = new Timer(new TimerCallback(OnTimerTime), null, 2 * 1000, 2 * 1000);

                if (bAutoRun)
                {
                    // An auto-run acts as if the host had sent HostReady with an empty message,
                    // which opens the report window with the license footer.
                    BBLog_StateChanged(null, new BBLogLibStateEventArgs { State = BBLogLibState.HostReady });
                }
            }
            catch (Exception ex)
            {
                // A startup failure is logged and ServerStop is sent rather than rethrowing the
                // exception.
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exception occurred: {0}", ex.Message);
                BBLog.Notify(BBLogNotify.ServerStop);
            }
        }
        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            base.OnSessionEnding(e);
            // Cancels session ending so the process is not closed by logoff or shutdown while a
            // report is being sent.
            if (bSendingReport)
                e.Cancel = true;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            base.OnExit(e);
            // Stops the message reader started in OnStartup, then disposes the single-instance
            // mutex.
            BBLog.StopReadMessages();
            runningMutex.Dispose();
        }
        private void ReportSender_Progress(int progress)
        {
            // Progress can arrive from the sender's thread, so the dialog is updated through the
            // UI dispatcher. The null check covers sends without a progress dialog and a dialog
            // that is already closed.
            Dispatcher.BeginInvoke((Action)(() => {
                if (progressDlg != null)
                    progressDlg.Progress = progress;
            }), new object[] { });
        }
        private void ReportSender_Complete(bool cancelled)
        {
            // Closes the progress dialog and restarts polling after 3 s, then every 2 s, because
            // SendLog stopped the timer. The success message appears only for a send that was not
            // cancelled, not silent and not errors-only.
            Dispatcher.BeginInvoke((Action)(() => {
                if (progressDlg != null)
                {
                    progressDlg.Close();
                    progressDlg = null;
                }
                timer.Change(3 * 1000, 2 * 1000);
                bSendingReport = false;
                sendReportWindow = null;

                if (!cancelled && !sendLogParams.Silent && !sendLogParams.ErrorsOnly)
                {
                    bUIActive = true;

                    BBDialog.Show(
                        new BBDialogOptions() { Text = FBProLogServer.Properties.Resources.Report_sent, Topmost = true, Caption = FBProLogServer.Properties.Resources.Send_a_Report, Icon = BBMessageBoxIcon.Information });

                    bUIActive = false;
                }

                // A ThreadExit that arrived while sending was held back by BBLog_StateChanged; the
                // shutdown happens now that the send is over.
                if (threadExitReceived)
                {
                    App.Current.Shutdown();
                }

            }), new object[] { });
        }
        private void ReportSender_Error()
        {
            // Same cleanup as ReportSender_Complete, but the failure message shows for any
            // non-silent send, errors-only reports included.
            Dispatcher.BeginInvoke((Action)(() => {
                if (progressDlg != null)
                {
                    progressDlg.Close();
                    progressDlg = null;
                }
                timer.Change(3 * 1000, 2 * 1000);
                bSendingReport = false;
                sendReportWindow = null;

                if (!sendLogParams.Silent)
                {
                    bUIActive = true;

                    BBDialog.Show(
                        new BBDialogOptions() { Text = FBProLogServer.Properties.Resources.Failed_sending_report, Topmost = true, Caption = FBProLogServer.Properties.Resources.Send_a_Report, Icon = BBMessageBoxIcon.Error });

                    bUIActive = false;
                }

                if (threadExitReceived)
                    App.Current.Shutdown();

            }), new object[] { });
        }
        private void BBLog_StateChanged(object sender, BBLogLibStateEventArgs e)
        {
            // Every state is handled on the UI thread, whether the event comes from BBLog or from
            // the direct call in OnStartup, so the send flags and windows are touched only there.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                switch (e.State)
                {
                    case BBLogLibState.ThreadExit:
                        // ThreadExit ends the app at once unless a report is in flight; in that
                        // case the flag makes the report's completion, error or cancel path call
                        // Shutdown later.
                        threadExitReceived = true;
                        if (!bSendingReport)
                        {
                            globalCancelToken.Cancel();
                            App.Current.Shutdown();
                        }
                        break;

                    case BBLogLibState.HostReady:
                        // A HostReady during an active send does not start a second one; it only
                        // brings the open report window into view.
                        if (!bSendingReport)
                        {
                            bool bSend = true;

                            bUIActive = true;

                            // Each request starts from fresh defaults. A non-empty message is read
                            // as JSON for BBSendLogParams, and malformed JSON is ignored, which
                            // leaves the defaults.
                            sendLogParams = new BBSendLogParams();

                            if (!String.IsNullOrEmpty(e.Msg))
                            {
                                try
                                {
                                    sendLogParams = JsonConvert.DeserializeObject<BBSendLogParams>(e.Msg);
                                }
                                catch { }
                            }
                            else
                            {
                                // With no message, a footer is built from the app version, license
                                // key, owner email and hardware id. The null-conditional operators
                                // leave the license fields blank if the license fails to load.
                                LicenceData licenceData = CDSLicense.LoadLicense(FBSettings.GetLicenseFilePath(), out string licenseLoadError);
                                sendLogParams.TextBottom = String.Format(
                                    "Sent from:\r\nFlashback Pro (logger): v{0}\r\nLicenseId: {1}\r\nLicense OwnerEmail: {2}\r\nHWID: {3}",
                                    BBUtils.GetApplicationVersion(), licenceData?.LicenceInfo?.Key, licenceData?.LicenceInfo?.OwnerEmail, BBHardwareId.LongValue);
                            }

                            // Silent or NoDialog requests skip the window and send with the given
                            // parameters. Otherwise bSendingReport is set before the modal window
                            // opens, so the timer and repeated HostReady events stay blocked while
                            // the user fills it in.
                            if (!sendLogParams.Silent && !sendLogParams.NoDialog)
                            {
                                bSendingReport = true;

                                sendReportWindow = new SendReportWindow();

                                sendReportWindow.UpdateLogCollect(BBLog.GetLogSessionsCountPerCollect(logPath));
                                sendReportWindow.edtEmail.Text = sendLogParams.Email;
                                sendReportWindow.edtDesc.Text = sendLogParams.Text;
                                if (sendLogParams.LogCollect != null)
                                {
                                    // The requested collect level is clamped to the last combo
                                    // item; for example, a value of 5 with four items selects
                                    // index 3.
                                    sendReportWindow.cbxLogsToSend.SelectedIndex =
                                        Math.Min((int)sendLogParams.LogCollect, sendReportWindow.cbxLogsToSend.Items.Count - 1);
                                }

                                if (sendReportWindow.ShowDialog().Value == true)
                                {
                                    // The combo index is cast straight back to BBLogCollect, so
                                    // item order must follow the enum. The footer is appended to
                                    // the user's description.
                                    sendLogParams.LogCollect = (BBLogCollect)sendReportWindow.cbxLogsToSend.SelectedIndex;
                                    sendLogParams.Email = sendReportWindow.edtEmail.Text;
                                    sendLogParams.Subject = FBConst.AppNameShort + " report - " + sendReportWindow.edtEmail.Text;
                                    sendLogParams.Text = sendReportWindow.edtDesc.Text + "\r\n\r\n" + sendLogParams.TextBottom;
                                }
                                else
                                {
                                    // Cancelling the window clears the send flag, and if
                                    // ThreadExit arrived while the window was open the app shuts
                                    // down now.
                                    bSend = false;
                                    bSendingReport = false;
                                    if (threadExitReceived)
                                        App.Current.Shutdown();
                                }
                            }

                            if (bSend)
                            {
                                // SendLog returns false when no archive could be built, so the
                                // flag drops straight back and a pending ThreadExit is honoured.
                                // On true, the ReportSender handlers clear the flag later.
                                bSendingReport = SendLog();
                                if (!bSendingReport)
                                    sendReportWindow = null;

                                if (!bSendingReport && threadExitReceived)
                                    App.Current.Shutdown();
                            }

                            bUIActive = false;
                        }
                        else
                        {
                            sendReportWindow?.BringIntoView();
                        }
                        break;
                }

            }), new object[] { });
        }
        private void OnTimerTime(object state)
        {
            // No client check is made while a report is being sent or a dialog is open.
            if (bSendingReport || bUIActive)
                return;

            if (serverSet)
            {
                // When CheckClients returns zero or less, the host is treated as gone and
                // ServerStop is sent; scheduledServerStop stops it repeating on later ticks.
                if (BBLog.CheckClients() <= 0)
                {
                    if (!scheduledServerStop)
                    {
                        BBLog.Warning(MethodInfo.GetCurrentMethod(), "Host application exited, notify logger with BBLogNotify.ServerStop");
                        BBLog.Notify(BBLogNotify.ServerStop);
                    }
                    scheduledServerStop = true;
                }
            }
            else
            {
                // The timer thread cannot call Shutdown directly, so the call is dispatched to the
                // UI thread.
                Dispatcher.BeginInvoke((Action)(() => {
                    App.Current.Shutdown();
                }), new object[] { });
            }
        }
        /// <summary>
        /// Builds the report ZIP and starts posting it to FBConst.SendReportUrl2; returns whether
        /// the send started (the ReportSender_* handlers then finish it). Host polling is paused
        /// while it runs; the progress dialog's Cancel ends the send as cancelled.
        /// </summary>
        private bool SendLog()
        {
            // Falls back to the last two sessions when no collect level was given. PrepareLogFile
            // returns "" when there are no sessions and "error" on failure; both end the attempt,
            // with a warning or error dialog unless silent.
            string zipFile = PrepareLogFile(sendLogParams.Email, sendLogParams.LogCollect ?? BBLogCollect.LastTwoSessions, sendLogParams.AttachedFiles);
            if (zipFile == "" || zipFile == "error")
            {
                if (!sendLogParams.Silent)
                    BBDialog.Show(
                        new BBDialogOptions() { Text = zipFile == "" ? FBProLogServer.Properties.Resources.No_log_files_to_send : FBProLogServer.Properties.Resources.Failed_sending_report, Topmost = true, Caption = FBProLogServer.Properties.Resources.Send_a_Report, Icon = zipFile == "" ? BBMessageBoxIcon.Warning : BBMessageBoxIcon.Error });
                return false;
            }

            // Polling stays stopped for the whole send; ReportSender_Complete and
            // ReportSender_Error restart it.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            CancellationToken token = globalCancelToken.Token;
            if (!sendLogParams.Silent && !sendLogParams.NoProgress)
            {
                progressDlg = BBProgressDialog.Show(new BBProgressDialogOptions() { Text = FBProLogServer.Properties.Resources.Send_Report, Caption = FBProLogServer.Properties.Resources.Send_a_Report, Topmost = true });
                token = CancellationTokenSource.CreateLinkedTokenSource(token, progressDlg.CancelToken.Token).Token;
            }

            ReportSender reportSender = new ReportSender(FBConst.SendReportUrl2);
            reportSender.Progress += ReportSender_Progress;
            reportSender.Complete += ReportSender_Complete;
            reportSender.Error += ReportSender_Error;
            reportSender.Send(zipFile, sendLogParams, token);
            return true;
        }
        /// <summary>
        /// Builds a ZIP in the temp folder and returns its path, or "" when logCollect selects no
        /// sessions, or "error" when anything throws. Content order: each session folder's files
        /// under that folder's name, then top-level settings files, install.log, a generated
        /// InstallDirScan.txt, and any attached files under AttachedFiles.
        /// </summary>
        private string PrepareLogFile(string fromEmail, BBLogCollect logCollect, string[] attachedFiles)
        {
            try
            {
                BBLogFolderItem[] logItems = BBLog.GetLogSessions(logPath, logCollect);

                if (logItems.Length == 0)
                    return "";

                string ZipFileName = "FBLogReport_from_" + fromEmail + ".zip";
                string ZipFilePath = Path.Combine(Path.GetTempPath(), ZipFileName);

                // A leftover archive of the same name is deleted if possible. If it cannot be
                // deleted, the loop below appends a counter (_1, then _2, and so on) until the
                // name is free.
                if (File.Exists(Path.Combine(ZipFilePath)))
                {
                    try
                    {
                        File.Delete(ZipFilePath);
                    }
                    catch { }
                }

                int iInc = 0;
                while (File.Exists(Path.Combine(ZipFilePath)))
                {
                    ZipFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(ZipFileName) + "_" + ++iInc + Path.GetExtension(ZipFileName));
                }

                using (ZipArchive archive = ZipFile.Open(ZipFilePath, ZipArchiveMode.Create))
                {
                    foreach (var item in logItems)
                    {
                        // Each file of a session folder goes under an entry folder named after
                        // that session folder. An exception here aborts the whole archive, whereas
                        // settings files below are skipped one by one.
                        var strFilesInFolder = Directory.GetFiles(item.path);

                        foreach (var file in strFilesInFolder)
                        {
                            AddFileToZip(archive, new DirectoryInfo(item.path).Name, file);
                        }
                    }

                    //app settings
                    {
                        string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FBConst.CompanyName, FBConst.AppNameLongNS);

                        if (Directory.Exists(settingsPath))
                        {
                            // Union also drops any path that more than one pattern returns.
                            var strFiles = Directory.EnumerateFiles(settingsPath, "*.xml", SearchOption.TopDirectoryOnly)
                                .Union(Directory.EnumerateFiles(settingsPath, "*.tmp", SearchOption.TopDirectoryOnly))
                                .Union(Directory.EnumerateFiles(settingsPath, "*.json", SearchOption.TopDirectoryOnly))
                                .Union(Directory.EnumerateFiles(settingsPath, "*.bak", SearchOption.TopDirectoryOnly));

                            foreach (var file in strFiles)
                            {
                                try
                                {
                                    // Settings files go in the archive root; a file that cannot be
                                    // read is logged and skipped.
                                    AddFileToZip(archive, "", file);
                                }
                                catch (Exception e)
                                {
                                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed adding file {0}", file);
                                    BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                                }
                            }
                        }
                    }

                    string strExecutingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    //add install log
                    {
                        string strFile = Path.Combine(strExecutingPath, "install.log");
                        if (File.Exists(strFile))
                            AddFileToZip(archive, "", strFile);
                    }

                    //list files
                    {
                        try
                        {
                            string scan = "";

                            // ScanFolder returns false only when the folder does not exist, and
                            // then no listing is added. Exceptions during the scan are logged
                            // without failing the report.
                            if (ScanFolder(ref scan, strExecutingPath, 0))
                            {
                                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(scan)))
                                {
                                    AddStreamToZip(archive, "", stream, "InstallDirScan.txt");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                        }
                    }

                    if (attachedFiles != null)
                    {
                        foreach (var file in attachedFiles)
                        {
                            // Attached files have no per-file guard, so one that cannot be opened
                            // makes the method return "error".
                            AddFileToZip(archive, "AttachedFiles", file);
                        }
                    }
                }

                // The using block has already disposed the archive, so its central directory is
                // written and the file on disk is complete.
                return ZipFilePath;

            }
            catch (Exception ex)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "PrepareLogFile in catch block");
                BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);

                return "error";
            }
        }
        /// <summary>
        /// Appends a tab-indented tree of path to scan. Subfolders come first, each followed by its
        /// own contents one level deeper, then files with size and product version. For example, at
        /// level 1 a file gives a tab plus "app.dll (size: 1024, version: 1.2.0)".
        /// </summary>
        private bool ScanFolder(ref string scan, string path, int level)
        {
            if (!Directory.Exists(path))
                return false;

            foreach (var subdir in Directory.GetDirectories(path))
            {
                // Trailing backslashes are trimmed so GetFileName returns the folder name instead
                // of an empty string.
                var dirName = Path.GetFileName(subdir.Trim(new char[] { '\\' }));
                scan += new String('\t', level) + dirName + "\\" + "\r\n";
                ScanFolder(ref scan, subdir, level + 1);
            }

            foreach (var file in Directory.GetFiles(path))
            {
                // Size stays 0 and version stays empty when a file cannot be queried, so one
                // unreadable file does not stop the listing.
                long fileSize = 0;
                try
                {
                    FileInfo fi = new FileInfo(file);
                    fileSize = fi.Length;
                }
                catch { }

                string fileVersion = "";
                try
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(file);
                    if (fileVersionInfo != null && !string.IsNullOrEmpty(fileVersionInfo.ProductVersion))
                        fileVersion = ", version: " + fileVersionInfo.ProductVersion;
                }
                catch { }

                string fileHash = "";

                scan += new String('\t', level) +
                    string.Format("{0} (size: {1}{2}{3})\r\n",
                    Path.GetFileName(file), fileSize, fileVersion, fileHash);
            }
            return true;
        }
        /// <summary>
        /// Copies the whole file into a new entry folderName\fileNameInZip, or into the root when
        /// folderName is empty. FileShare.ReadWrite allows opening log files that another handle
        /// still has open for writing.
        /// </summary>
        private void AddFileToZip(ZipArchive zip, string folderName, string file, string fileNameInZip = null)
        {
            if (String.IsNullOrEmpty(fileNameInZip))
                fileNameInZip = Path.GetFileName(file);

            using (Stream tStream = zip.CreateEntry(Path.Combine(folderName, fileNameInZip)).Open())
            {
                using (FileStream sourceStream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] buf = new byte[sourceStream.Length];
                    sourceStream.Read(buf, 0, buf.Length);
                    tStream.Write(buf, 0, buf.Length);
                }
            }
        }
        private void AddStreamToZip(ZipArchive zip, string folderName, Stream dataStream, string fileNameInZip)
        {
            ZipArchiveEntry zipArchiveEntry = zip.CreateEntry(Path.Combine(folderName, fileNameInZip));

            // Rewinds first, so a stream that was already written or read is packed from its
            // start.
            dataStream.Position = 0;

            using (Stream tStream = zipArchiveEntry.Open())
            {
                byte[] buf = new byte[dataStream.Length];
                dataStream.Read(buf, 0, buf.Length);
                tStream.Write(buf, 0, buf.Length);
            }
        }
  }
}

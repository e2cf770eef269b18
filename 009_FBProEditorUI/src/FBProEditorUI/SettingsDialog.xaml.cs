/*
 * Drives a modal settings dialog with folder, rendering and privacy options, a problem-report
 * form, an update checker and license details. LoadSettings copies the application's editor and
 * common settings into the controls, and SaveSettings copies them back when the dialog closes. The
 * auto-update toggle is the exception: it is stored as soon as it is clicked. The report form
 * gathers an email, text, a log period and up to three image attachments, serializes them to JSON
 * and hands them to the log library. Update state lives in a few fields refreshed over IPC, and
 * InitCheckForUpdates redraws the About tab's update panels from them. Background checks and
 * license entry run on tasks and return to the UI through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using Newtonsoft.Json;

namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : BBCustomControlsNew.BBDialogBase
    {
        /// <summary>
        /// Row type for the attachments list. Title is the bare file name shown to the user.
        /// FilePath is the full path, used both for the duplicate check and for the paths sent with
        /// a report.
        /// </summary>
        private class AttachedFileItem
        {
            public string Title { get; set; }
            public string FilePath { get; set; }
        }

        /// <summary>
        /// Resolved on every access, so it is null whenever the application's main window is not a
        /// MainWindow; MainParams depends on it.
        /// </summary>
        public MainWindow mainWindow => Application.Current.MainWindow as MainWindow;

        public FBProEditorUI.Data.MainParams MainParams => mainWindow.MainParams;
        public OnSettingCloseMode closeMode { get; private set; }
        private App app = (App)System.Windows.Application.Current;

        /// <summary>
        /// Update flags. IsUpdateAvailable and IsUpdateDownloading are overwritten only by a
        /// successful IPC status reply in RefreshUpdateStatus. checkingForUpdate is true while a
        /// background version check runs. The two strings are filled by that check's out
        /// parameters, and a non-empty availableUpdateVersion selects the "version available"
        /// panel.
        /// </summary>
        private bool IsUpdateAvailable;
        private bool IsUpdateDownloading;
        private bool checkingForUpdate;
        private string availableUpdateVersion = "";
        private string availableUpdateUrl = "";

        /// <summary>
        /// The constructor fills labels and license UI but does not call LoadSettings. Because the
        /// Closed handler writes every control back into the settings, LoadSettings has to run
        /// before the dialog closes, or the controls' default values are saved.
        /// </summary>
        public SettingsDialog(System.Windows.Window owner)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");
            InitializeComponent();

            this.Owner = owner;
            SetupUI();

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// The close button is wired here rather than in the constructor. Setting DialogResult on a
        /// window shown with ShowDialog closes it, which raises Closed and so saves the settings.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.btnClose.Click += (sender, e) =>
            {
                this.DialogResult = true;
            };
        }

        /// <summary>
        /// Labels each log-period combo item with how many sessions that period covers. Item index
        /// i is cast straight to the BBLogCollect value i, so combo order must match enum order.
        /// Items past the end of the array, and enum values the switch does not list, keep their
        /// existing text.
        /// </summary>
        void UpdateLogCollect(int[] logCollectCount)
        {
            for (int i = 0; i < cbxReportLogsFor.Items.Count; i++)
            {
                if (cbxReportLogsFor.Items[i] is ComboBoxItem ctrl)
                {
                    if (i < logCollectCount.Length)
                    {
                        BBLogLibraryCore.BBLogCollect collect = (BBLogLibraryCore.BBLogCollect)i;
                        string sessionsStr;
                        // A count of exactly 1 uses the singular resource; any other count,
                        // including 0, goes through the plural format. For example, 3 becomes the
                        // n_sessions text with 3 inserted.
                        if (logCollectCount[i] == 1)
                        {
                            sessionsStr = Properties.Resources.one_session;
                        }
                        else
                        {
                            sessionsStr = string.Format(Properties.Resources.n_sessions, logCollectCount[i]);
                        }
                        switch (collect)
                        {
                            case BBLogLibraryCore.BBLogCollect.LastTwoSessions:
                                ctrl.Content = string.Format(Properties.Resources.Last_two_sessions_p, sessionsStr);
                                break;
                            case BBLogLibraryCore.BBLogCollect.LastDay:
                                ctrl.Content = string.Format(Properties.Resources.Last_day_p, sessionsStr);
                                break;
                            case BBLogLibraryCore.BBLogCollect.TwoDays:
                                ctrl.Content = string.Format(Properties.Resources.Last_2_days_p, sessionsStr);
                                break;
                            case BBLogLibraryCore.BBLogCollect.FiveDays:
                                ctrl.Content = string.Format(Properties.Resources.Last_5_days_p, sessionsStr);
                                break;
                        }
                    }
                }
            }
        }

        internal void SetupUI()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            lblVersion.Text = string.Format(Properties.Resources.Version_p, PrideVex.BBUtils.GetApplicationVersion(true));

            lblCopyright.Text = string.Format(Properties.Resources.Copyright_year_p, DateTime.Now.Year);

            SetupLicenseDependent();

            string logFolderPath = BBLogLibraryCore.BBLog.GetLogFolderPath(FBUtils.FBConst.CompanyName, FBUtils.FBConst.AppNameLongNS, FBUtils.FBConst.LogFolder);
            UpdateLogCollect(BBLogLibraryCore.BBLog.GetLogSessionsCountPerCollect(logFolderPath));

            UpdateLicenseUI();

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        void SetupLicenseDependent()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");


            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Copies stored values into the controls. The graphics manager combo is selected by value,
        /// so its items must be TFBGraphicsManagerTypeCore values for the selection to match.
        /// AutoUpdateAllowed is loaded here but saved by tbCheckForUpdates_Click, not by
        /// SaveSettings.
        /// </summary>
        internal void LoadSettings()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            this.edtProjectsFolder.Text = app.editorSettings.ProjectsFolder;
            this.edtExportFolder.Text = app.editorSettings.ExportPath;

            this.tbDownload4KVideo.IsChecked = app.editorSettings.Download4KVideo;

            this.tbCheckForUpdates.IsChecked = app.commonSettings.AutoUpdateAllowed;
            this.tbSendAnonymousData.IsChecked = app.commonSettings.UsageDataAllowed;

            this.cbUseDrawModeWritableBitmap.IsChecked = app.commonSettings.UseDrawModeWritableBitmap;

            this.cbxGraphicsManager.SelectedItem = app.editorSettings.GraphicsManagerType;
            this.cbGMUseSurfacePool.IsChecked = app.editorSettings.GMUseSurfacePool;

            this.cbAutoApplyCursorSmooth.IsChecked = app.editorSettings.AutoApplyCursorSmooth;

            this.udImageSizeMultiplierForHQZoomPan.Value = app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan;

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Reverse of LoadSettings. The nullable-bool casts require every toggle to hold true or
        /// false, and the combo cast requires a selected enum value; a null would throw. The
        /// anonymous-data toggle is written here, while the auto-update toggle is left to its click
        /// handler.
        /// </summary>
        void SaveSettings()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            app.editorSettings.ProjectsFolder = this.edtProjectsFolder.Text;
            app.editorSettings.ExportPath = this.edtExportFolder.Text;
            app.editorSettings.Download4KVideo = (bool)this.tbDownload4KVideo.IsChecked;

            app.commonSettings.UsageDataAllowed = (bool)this.tbSendAnonymousData.IsChecked;

            app.commonSettings.UseDrawModeWritableBitmap = (bool)this.cbUseDrawModeWritableBitmap.IsChecked;
            app.editorSettings.GraphicsManagerType = (FBTypesCore.TFBGraphicsManagerTypeCore)this.cbxGraphicsManager.SelectedItem;
            app.editorSettings.GMUseSurfacePool = (bool)this.cbGMUseSurfacePool.IsChecked;

            app.editorSettings.AutoApplyCursorSmooth = (bool)this.cbAutoApplyCursorSmooth.IsChecked;

            app.commonSettings.ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan = (double)this.udImageSizeMultiplierForHQZoomPan.Value;

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Saving on Closed means every way out of the dialog keeps the user's edits, with no
        /// Cancel path. That includes the close button, PromptUpdate's restart and the window
        /// frame.
        /// </summary>
        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            SaveSettings();

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// The path is passed by reference to the folder dialog, and whatever the dialog leaves in
        /// it is returned and written back into the text box.
        /// </summary>
        public static string SelectFolder(string path)
        {
            PrideVex.BBUtils.OpenFolderDialog(ref path);
            return path;
        }

        private void btnProjectsFolder_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            this.edtProjectsFolder.Text = SelectFolder(this.edtProjectsFolder.Text);

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void btnExportFolder_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            this.edtExportFolder.Text = SelectFolder(this.edtExportFolder.Text);

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }


        private void btnGoToFAQs_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            PrideVex.BBUtils.NavigateWeb(FBUtils.FBCommon.HelpLink);

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Holding Shift while clicking the Help tab flips the developer-mode flag on the main
        /// window's parameters; a plain click does nothing.
        /// </summary>
        private void HelpTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                MainParams.DevMode = !MainParams.DevMode;
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so selection changes in nested selectors
        /// such as the log-period combo also arrive here. The Source check keeps only real tab
        /// switches.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if (e.Source != this.tabControl)
            {
                BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit, incorrect e.Source");
                return;
            }

            ResetTabs();

            ((sender as TabControl).SelectedItem as TabItem)?.Focus();

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            ResetTabs();

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Collapses the report-a-problem panel and, only when the About tab is showing, redraws
        /// the update panels. The redraw includes an IPC status query that can block for up to five
        /// seconds.
        /// </summary>
        void ResetTabs()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            this.tbReportProblem.IsChecked = false;

            if (this.tabAbout.IsSelected)
            {
                InitCheckForUpdates();
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Builds and sends a problem report. Validation needs a non-blank, valid email and text
        /// that is not just whitespace; any failure shows a warning and sends nothing.
        /// </summary>
        private void btnReportSend_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if (string.IsNullOrWhiteSpace(this.edtReportEmail.Text)
                || !PrideVex.BBUtils.IsValidEmail(this.edtReportEmail.Text)
                || string.IsNullOrEmpty(this.edtReportText.Text.Trim()))
            {
                BBCustomControlsNew.BBDialog.Show(Properties.Resources.Your_report_is_incomplete, Properties.Resources.Report_a_problem, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning, this);
				BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit, incorrect data");
                return;
            }

            // The process id comes from the log library's GetServer. Granting it foreground rights
            // lets that process bring its own windows forward. If the grant fails, it is only
            // logged and the report is still sent.
            if (!PrideVex.BBUtils.win32AllowSetForegroundWindow(BBLogLibraryCore.BBLog.GetServer()))
            {
                BBLogLibraryCore.BBLog.Error(MethodInfo.GetCurrentMethod(), $"Failed win32AllowSetForegroundWindow");
            }

            string strParams;
			BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Prepare log options");
			// NoDialog, NoProgress and ErrorsOnly are all set to true in these options. LogCollect
			// uses the combo's SelectedIndex directly, relying on the same index-to-enum order as
			// UpdateLogCollect. The bottom text appends the app version, license key, owner email,
			// limited-license flag and hardware id.
			var options = new BBLogLibraryCore.BBSendLogParams
			{
				NoDialog = true,
				NoProgress = true,
				ErrorsOnly = true,
				Email = edtReportEmail.Text,
				Subject = FBUtils.FBConst.AppNameLong + " report - " + edtReportEmail.Text,
				Text = edtReportText.Text,
				LogCollect = (BBLogLibraryCore.BBLogCollect)cbxReportLogsFor.SelectedIndex,
				AttachedFiles = this.ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Select(x => x.FilePath).ToArray(),
                TextBottom = string.Format("Sent from:\r\n" +
                    "Flashback Pro: v{0}\r\n" +
                    "LicenseId: {1}\r\n" +
                    "License OwnerEmail: {2}\r\n" +
                    "IsGuest: {3}\r\n" +
                    "HWID: {4}",
                    PrideVex.BBUtils.GetApplicationVersion(),
                    FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.Key,
                    FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.OwnerEmail,
                    FBUtils.FBCommon.IsLicenseLimited,
		            PrideVex.BBHardwareId.LongValue.ToString()
                )
			};

			// The options travel as a JSON string through the log library's notify channel rather
			// than as an object.
			strParams = JsonConvert.SerializeObject(options);

			BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Send logs");
			BBLogLibraryCore.BBLog.Notify(BBLogLibraryCore.BBLogNotify.SendLog, strParams);

			// The send button is disabled while the modal confirmation is open and re-enabled only
			// after the form has been cleared.
			btnReportSend.IsEnabled = false;
			BBCustomControlsNew.BBDialog.Show(Properties.Resources.Your_logs_have_been_sent, Properties.Resources.Report_a_problem, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Success, this);

            this.edtReportEmail.Text = "";
            this.edtReportText.Text = "";
            // After a send, the log period goes back to the second entry (index 1), not to the
            // first.
            this.cbxReportLogsFor.SelectedIndex = 1;
            this.ctrlAttachedFiles.Items.Clear();
            UpdateAttachedFileUI();
            btnReportSend.IsEnabled = true;
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Auto-update permission is stored at once on click. SaveSettings never writes it.
        /// </summary>
        private void tbCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            app.commonSettings.AutoUpdateAllowed = (bool)this.tbCheckForUpdates.IsChecked;

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Asks the update hub for its status with a synchronous IPC call and a five-second
        /// timeout, so it can block the calling thread that long. On timeout, the result is null
        /// and the previous flags are kept.
        /// </summary>
        void RefreshUpdateStatus()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            var result = app.ipcManager.Send((int)FBUtils.FBIPCMessageTypes.Update_GetStatus, null, FBUtils.FBConst.IPCHubName, true, TimeSpan.FromSeconds(5));
            if (result != null)
            {
                FBUtils.FBIPCUpdate_Status status = result.MessageAs<FBUtils.FBIPCUpdate_Status>();
                IsUpdateAvailable = status.IsAvailable;
                IsUpdateDownloading = status.IsDownloading;
            }
            else
            {
                BBLogLibraryCore.BBLog.Error(MethodInfo.GetCurrentMethod(), $"Timeout!!!");
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Collapses all four update panels and then shows exactly one. The order of precedence is:
        /// a running version check, then a running download, then a known available version, and
        /// otherwise the plain "check" panel. The status is refreshed over IPC first, so the
        /// downloading branch reflects the hub's current state.
        /// </summary>
        void InitCheckForUpdates()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            this.pnlUpdateCheck.Visibility = Visibility.Collapsed;
            this.lblUpdateUpToDate.Visibility = Visibility.Collapsed;
            this.pnlUpdateChecking.Visibility = Visibility.Collapsed;
            this.pnlUpdateReady.Visibility = Visibility.Collapsed;

            RefreshUpdateStatus();

            if (checkingForUpdate)
            {
                this.pnlUpdateChecking.Visibility = Visibility.Visible;
                this.lblUpdateChecking.Text = Properties.Resources.Checking_d;
            }
            else if (IsUpdateDownloading)
            {
                this.pnlUpdateChecking.Visibility = Visibility.Visible;
                // The percentage restarts at 0 on every redraw; later values come only from
                // UpdateProgress.
                UpdateDownloadingLabel(0);
            }
            else if (!string.IsNullOrEmpty(availableUpdateVersion))
            {
                this.pnlUpdateReady.Visibility = Visibility.Visible;
                this.lblVersionAvailable.Text = string.Format(Properties.Resources.Version_n_is_available, availableUpdateVersion);
            }
            else
            {
                this.pnlUpdateCheck.Visibility = Visibility.Visible;
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        void UpdateDownloadingLabel(int perc)
        {
            this.lblUpdateChecking.Text = string.Format(Properties.Resources.Downloading_update_perc, perc);
        }

        /// <summary>
        /// Asks whether to restart now. On OK, the restart request is posted without waiting for a
        /// reply, and DialogResult closes the dialog, which also saves the settings. Choosing Later
        /// leaves everything as it is.
        /// </summary>
        void PromptUpdate()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            var dialogOptions = new BBCustomControlsNew.BBDialogOptions()
            {
                Owner = this,
                Caption = Properties.Resources.Download_complete,
                Text = Properties.Resources.Restart_Flashback_to_install_updates,
                Button1Name = Properties.Resources.Restart_Now,
                Button2Name = Properties.Resources.Later,
                Buttons = BBCustomControlsNew.BBMessageBoxButtons.OKCancel,
            };
            if (BBCustomControlsNew.BBDialog.Show(dialogOptions) == BBCustomControlsNew.BBDialogResult.OK)
            {
                app.ipcManager.Post((int)FBUtils.FBIPCMessageTypes.Update_Restart, null, FBUtils.FBConst.IPCHubName, true);

                this.DialogResult = true;
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// The redraw and prompt are queued on the dialog's dispatcher, so the UI work runs on the
        /// UI thread whichever thread reports completion. The restart prompt appears only if the
        /// hub now reports an update and the About tab is still selected.
        /// </summary>
        void CheckForUpdate_Complete()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            this.Dispatcher.BeginInvoke((Action)delegate ()
            {
                InitCheckForUpdates();

                if (IsUpdateAvailable && this.tabAbout.IsSelected)
                {
                    PromptUpdate();
                }
            });

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Completion is marshalled to the dispatcher. The progress branch, however, sets the label
        /// directly, so progress calls must already be on the UI thread.
        /// </summary>
        internal void UpdateProgress(bool isCompleted, int progressPerc)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if (isCompleted)
            {
                CheckForUpdate_Complete();
            }
            else
            {
                UpdateDownloadingLabel(progressPerc);
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Refreshes the status first so the decision uses the hub's current flags. A download is
        /// started only when nothing is downloading and nothing is ready. A ready update goes
        /// straight to the restart prompt. While a download is running, the click only redraws the
        /// panels.
        /// </summary>
        private void btnUpdateDownload_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            InitCheckForUpdates();

            if (!IsUpdateDownloading && !IsUpdateAvailable)
            {
                // The result is not checked; the second redraw picks up whatever state the hub now
                // reports, such as the downloading panel.
                app.ipcManager.Send((int)FBUtils.FBIPCMessageTypes.Update_StartDownload, null, FBUtils.FBConst.IPCHubName, true);
                InitCheckForUpdates();
            }
            else if (IsUpdateAvailable)
            {
                PromptUpdate();
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// The flag makes repeated clicks during a check log a warning instead of starting a second
        /// check.
        /// </summary>
        private void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if (!checkingForUpdate)
            {
                checkingForUpdate = true;
                Task.Run(() =>
                {
                    // The version check runs off the UI thread and writes the version and URL
                    // straight into the dialog's fields through its out parameters.
                    return FBUtils.FBCommon.IsNewVersionAvailable(out availableUpdateVersion, out availableUpdateUrl);

                }).ContinueWith(task =>
                {
                    // The flag is cleared before the redraw is queued, so the queued
                    // InitCheckForUpdates no longer shows the "checking" panel. Instead it shows
                    // the ready panel if a version was found, or the plain panel otherwise.
                    checkingForUpdate = false;
                    this.Dispatcher.BeginInvoke((Action)delegate ()
                    {
                        InitCheckForUpdates();

                        // A false result means no newer version, so the "up to date" label is
                        // shown on top of the plain check panel.
                        if (!task.Result)
                        {
                            this.lblUpdateUpToDate.Visibility = Visibility.Visible;
                        }
                    });
                });

                // Runs right after the task starts, while the flag is true, so the "checking"
                // panel appears at once.
                InitCheckForUpdates();
            }
            else
            {
                BBLogLibraryCore.BBLog.Warning(MethodInfo.GetCurrentMethod(), $"Already check for update");
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// The remove button sits inside the item template, so its DataContext is the
        /// AttachedFileItem to drop. Removing one re-enables attaching if the count falls below
        /// three.
        /// </summary>
        private void CloseAttachedFile_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            AttachedFileItem transItem = (sender as FrameworkElement).DataContext as AttachedFileItem;
            this.ctrlAttachedFiles.Items.Remove(transItem);

            UpdateAttachedFileUI();

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void btnReportAttachFile_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            Microsoft.Win32.OpenFileDialog od = new Microsoft.Win32.OpenFileDialog();
            od.Title = Properties.Resources.Select_image;
            od.Filter = Properties.Resources.Dialog_image_filter;

            if (od.ShowDialog() == true)
            {
                // Duplicates are detected by comparing full paths, so the same file picked through
                // a different relative form is still caught.
                if (ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Any(x => x.FilePath == System.IO.Path.GetFullPath(od.FileName)))
                {
                    BBCustomControlsNew.BBDialog.Show(Properties.Resources.This_file_is_already_attached, this.Title, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.None, this);
                }
                else
                {
                    bool bIsFileValid = false;
                    try
                    {
                        // Building a BitmapImage from the file acts as the validity test. Any
                        // exception marks the file as not an image, and the image itself is
                        // discarded.
                        BitmapImage bitImg = new BitmapImage(new Uri(od.FileName));
                        bIsFileValid = true;
                    }
                    catch (Exception ex)
                    {
                        BBLogLibraryCore.BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }

                    if (bIsFileValid)
                    {
                        var file = System.IO.Path.GetFullPath(od.FileName);
                        ctrlAttachedFiles.Items.Add(new AttachedFileItem() { Title = System.IO.Path.GetFileName(file), FilePath = file });
                        UpdateAttachedFileUI();
                    }
                    else
                    {
                        BBCustomControlsNew.BBDialog.Show(Properties.Resources.Failed_loading_image, this.Title, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning, this);
                    }
                }
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        /// <summary>
        /// Attaching is allowed only while fewer than three files are listed; the third attachment
        /// disables the button.
        /// </summary>
        private void UpdateAttachedFileUI()
        {
            btnReportAttachFile.IsEnabled = ctrlAttachedFiles.Items.Count < 3;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            PrideVex.BBUtils.NavigateWeb(FBUtils.FBCommon.LicenseFaqsLink);
        }

        /// <summary>
        /// Clicking the icon opens the same license FAQ link as the hyperlink. Null arguments are
        /// passed because the handler ignores them.
        /// </summary>
        private void FBPackIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Hyperlink_Click(null, null);
        }


        /// <summary>
        /// Company licenses are shown masked through SecureKey with 4 as its argument; others are
        /// shown in full. The maintenance-id row is hidden when the id is null or empty. Exactly
        /// one of the add-license and existing-license grids is visible, depending on whether the
        /// license status is Valid.
        /// </summary>
        void UpdateLicenseUI()
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if (FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                this.edtLicenseKey.Text = PrideVex.BBUtils.SecureKey(FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.Key, 4);
            }
            else
            {
                this.edtLicenseKey.Text = FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.Key;
            }

            this.edtMaintenanceId.Text = FBUtils.FBCommon.MaintenanceId;
            this.gridMaintenanceId.Visibility = string.IsNullOrEmpty(FBUtils.FBCommon.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;

            this.gridLicenseAdd.Visibility = FBUtils.FBCommon.LicenseStatus != PrideVex.RegSysLicenceStatus.Valid ? Visibility.Visible : Visibility.Collapsed;
            this.gridLicenseExists.Visibility = FBUtils.FBCommon.LicenseStatus == PrideVex.RegSysLicenceStatus.Valid ? Visibility.Visible : Visibility.Collapsed;

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }


        private void btnLicenseCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            // Non-company keys are copied exactly as stored.
            string licenseKey = FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.Key;

            if (FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                // Company keys are unformatted, cut to their first 12 characters when longer, and
                // reformatted before copying. A key that is 12 characters or shorter once
                // unformatted is copied unformatted.
                licenseKey = PrideVex.CDSLicense.UnformatLicenseKey(FBUtils.FBCommon.LicenseDetails?.LicenceInfo?.Key);
                if (licenseKey.Length > 12)
                {
                    licenseKey = PrideVex.CDSLicense.FormatLicenseKey(licenseKey.Substring(0, 12));
                }
            }

            // A failed copy means another application holds the clipboard, so the user is warned
            // rather than left with a silent failure.
            if (!PrideVex.BBUtils.TryCopyToClipboard(licenseKey))
            {
                BBCustomControlsNew.BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBUtils.FBConst.AppNameFriendly, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning, this);
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void btnMaintenanceIdCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            if (!PrideVex.BBUtils.TryCopyToClipboard(FBUtils.FBCommon.MaintenanceId))
            {
                BBCustomControlsNew.BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBUtils.FBConst.AppNameFriendly, BBCustomControlsNew.BBMessageBoxButtons.OK, BBCustomControlsNew.BBMessageBoxIcon.Warning, this);
            }

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void btnLicenseAdd_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            // The dialog's centre is read here, on the UI thread, because WPF window properties
            // cannot be read from the background task that needs it.
            Point dialogCenter = new Point(this.Left + this.ActualWidth / 2, this.Top + this.ActualHeight / 2);

            // The whole dialog is disabled while license entry runs on a worker thread.
            // Dispatcher.Invoke then re-enables it and refreshes the main window's UI once
            // EnterLicense returns.
            this.IsEnabled = false;
            Task.Run(() =>
            {
                app.EnterLicense(dialogCenter);
                this.Dispatcher.Invoke(() =>
                {
                    this.IsEnabled = true;
                    mainWindow.ShowAllMainUI(true);
                });
            });

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }

        private void hlSeeWhatsNew_Click(object sender, RoutedEventArgs e)
        {
            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Enter");

            // The dialog stays disabled until the IPC send returns. That send first grants the hub
            // foreground rights so its What's New window can come to the front.
            this.IsEnabled = false;
            Task.Run(() =>
            {
                FBUtils.FBCommon.IPCClientAllowSetForegroundWindow(app.ipcManager, FBUtils.FBConst.IPCHubName);
                app.ipcManager.SendObject((int)FBUtils.FBIPCMessageTypes.ShowWhatsNew, new FBUtils.FBIPCShowWhatsNew(true), FBUtils.FBConst.IPCHubName, true);

                Dispatcher.Invoke(() =>
                {
                    this.IsEnabled = true;
                });
            });

            BBLogLibraryCore.BBLog.Info(MethodInfo.GetCurrentMethod(), $"Exit");
        }
    }
}

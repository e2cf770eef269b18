/*
 * Hosts a settings dialog with a drawing-mode option, a help tab with a problem-report form and
 * update checks, and a license section. The constructor builds the UI and subscribes to the
 * application-wide CheckForUpdate Progress and Complete events, and the Closed handler saves the
 * setting and unsubscribes them again. Update state lives in a few fields: the busy flag, the
 * version and URL found by the last check, and the latest progress counts. InitCheckForUpdates
 * reads these fields to pick which single update panel is visible. Work from background threads
 * and update events reaches the controls through Dispatcher.BeginInvoke. A report serializes its
 * parameters to JSON and passes them to BBLog.Notify, and license actions re-read FBCommon after
 * each change.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProHubUI.Data;
using FBProHubUI.Properties;
using NorvoFenNew;
using FBUtils;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FBProHubUI
{
    /// <summary>
    /// SettingsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsDialog : BBDialogBase
    {
        /// <summary>
        /// One attachment row in ctrlAttachedFiles: Title is the bare file name for display, and
        /// FilePath is the full path used for duplicate checks and handed to the log sender.
        /// </summary>
        private class AttachedFileItem
        {
            public string Title { get; set; }
            public string FilePath { get; set; }
        }
        /// <summary>
        /// Yields null when the current main window is not a MainWindow, so reading MainParams then
        /// throws NullReferenceException.
        /// </summary>
        public MainWindow mainWindow => Application.Current.MainWindow as MainWindow;
        public MainParams MainParams => mainWindow.MainParams;
        /// <summary>
        /// Stays at its default unless PromptUpdate sets UpdateApp just before it closes the
        /// dialog.
        /// </summary>
        public OnSettingCloseMode closeMode { get; private set; } 

        private App app = (App)Application.Current;
        /// <summary>
        /// True from the moment a check is started until its continuation runs on a pool thread, so
        /// a second click only logs a warning.
        /// </summary>
        private bool checkingForUpdate = false;
        private readonly int[] FPSValues = { 6, 12, 15, 24, 30, 60 };
        private readonly int[] AutoTrimmingValues = { 1, 2, 5, 10, 15, 20, 25 };
        /// <summary>
        /// Filled through the out parameters of the background version check; a non-empty version
        /// makes InitCheckForUpdates show the "ready" panel.
        /// </summary>
        private string availableUpdateVersion = "";
        private string availableUpdateUrl = "";
        /// <summary>
        /// -1 can never equal a computed percentage, so the first progress report after a reset
        /// always rewrites the label.
        /// </summary>
        private long lastDownloadPerc = -1;
        /// <summary>
        /// Latest current and total values from a Progress event; they are reset to 0 before a new
        /// download starts.
        /// </summary>
        private long lastUpdateProgressCurrent = 0;
        private long lastUpdateProgressTotal = 0;

        /// <summary>
        /// InitializeComponent must run before SetupUI, which writes to named controls. The event
        /// subscriptions made here are removed in the Closed handler, so the shared CheckForUpdate
        /// object does not keep calling handlers of a closed dialog.
        /// </summary>
        public SettingsDialog(Window owner)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();

            this.Owner = owner;
            SetupUI();

            app.CheckForUpdate.Progress += CheckForUpdate_Progress;
            app.CheckForUpdate.Complete += CheckForUpdate_Complete;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Setting DialogResult closes a window that was shown with ShowDialog.
            this.btnClose.Click += (sender, e) => {
                this.DialogResult = true;
            };
        }

        /// <summary>
        /// Maps each combo item index i to BBLogCollect value i and to logCollectCount[i]. For
        /// example, a count of 1 gives the one_session text, and a count of 4 gives n_sessions
        /// formatted with 4, which is then wrapped in the text for that range. Items past the end
        /// of the array, and enum values with no case here, keep their content from the XAML.
        /// </summary>
        void UpdateLogCollect(int[] logCollectCount)
        {
            for (int i = 0; i < cbxReportLogsFor.Items.Count; i++)
			{
				ComboBoxItem cbi = cbxReportLogsFor.Items[i] as ComboBoxItem;
                if ((cbi != null) && (i < logCollectCount.Length))
                {
                    // Depends on the combo items being in the same order as the numeric values of
                    // BBLogCollect; btnReportSend_Click uses the same mapping in reverse.
                    BBLogCollect collect = (BBLogCollect)i;
                    string sessionStr;
                    if (logCollectCount[i] == 1)
                        sessionStr = Properties.Resources.one_session;
                    else
                        sessionStr = string.Format(Properties.Resources.n_sessions, logCollectCount[i]);
                    switch (collect)
                    {
                        case BBLogCollect.LastTwoSessions:
                            cbi.Content = string.Format(Properties.Resources.Last_two_sessions_p, sessionStr);
                            break;
                        case BBLogCollect.LastDay:
                            cbi.Content = string.Format(Properties.Resources.Last_day_p, sessionStr);
                            break;
                        case BBLogCollect.TwoDays:
                            cbi.Content = string.Format(Properties.Resources.Last_2_days_p, sessionStr);
                            break;
                        case BBLogCollect.FiveDays:
                            cbi.Content = string.Format(Properties.Resources.Last_5_days_p, sessionStr);
                            break;
                    }
                }
			}
        }

        void SetupUI()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            lblVersion.Text = string.Format(Properties.Resources.Version_p, BBUtils.GetApplicationVersion(true));
            lblCopyright.Text = string.Format(Properties.Resources.Copyright_year_p, DateTime.Now.Year);

            // Counts the stored log sessions for each collect option, so each choice shows how
            // many sessions it would send.
            string logFolderPath = BBLog.GetLogFolderPath(FBConst.CompanyName, FBConst.AppNameLongNS, FBConst.LogFolder);
            UpdateLogCollect(BBLog.GetLogSessionsCountPerCollect(logFolderPath));

            UpdateLicenseUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the stored drawing-mode flag into the checkbox; SaveSettings writes it back when
        /// the dialog closes.
        /// </summary>
        internal void LoadSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            cbUseDrawModeWritableBitmap.IsChecked = app.commonSettings.UseDrawModeWritableBitmap;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        void SaveSettings()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // .Value assumes a two-state checkbox, because it throws if IsChecked is null.
            app.commonSettings.UseDrawModeWritableBitmap = cbUseDrawModeWritableBitmap.IsChecked.Value;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Saves on every close, whether through the close button or the update-restart path, and
        /// then detaches the update events.
        /// </summary>
        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            SaveSettings();

            app.CheckForUpdate.Progress -= CheckForUpdate_Progress;
            app.CheckForUpdate.Complete -= CheckForUpdate_Complete;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnGoToFAQs_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BBUtils.NavigateWeb(FBCommon.HelpLink);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnSeeUpdateLog_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BBUtils.NavigateWeb(FBCommon.ChangeLogLink);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void HelpTab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Shift plus a left click on the help tab toggles DevMode on the shared MainParams.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                MainParams.DevMode = !MainParams.DevMode;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // SelectionChanged bubbles up from nested selectors such as the log-range combo.
            // Without this source check, picking a range would reset the report view.
            if ((e.Source as TabControl) != tabControl)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, incorrect e.Source");
                return;
            }

            ResetTabs();

            // Focuses the newly selected tab, after ResetTabs has restored its default view.
            TabItem ti = (sender as TabControl).SelectedItem as TabItem;
            if (ti != null)
            {
                ti.Focus();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            ResetTabs();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Unchecking tbReportProblem returns the help tab to its main view. When the help tab is
        /// shown, the update panels are rebuilt so they reflect any check or download that finished
        /// while another tab was open.
        /// </summary>
        void ResetTabs()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            tbReportProblem.IsChecked = false;

            if (tabHelp.IsSelected)
            {
                InitCheckForUpdates();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// True only while the attach-file OpenFileDialog is open; both outcomes of ShowDialog
        /// reset it.
        /// </summary>
        public bool IsFileDialogOpened { get; private set; } = false;

        private void btnReportSend_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // A report needs a non-blank, valid email and non-blank text after trimming; otherwise
            // an error dialog is shown and nothing is sent.
            if (string.IsNullOrWhiteSpace(edtReportEmail.Text) || !BBUtils.IsValidEmail(edtReportEmail.Text) || string.IsNullOrEmpty(edtReportText.Text.Trim()))
            {
                BBDialog.Show(Properties.Resources.Your_report_is_incomplete, Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, incorrect data");
                return;
            }

            // Lets the log server process bring its window to the foreground; a failure is only
            // logged and sending carries on.
            if (!BBUtils.win32AllowSetForegroundWindow(BBLog.GetServer()))
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed win32AllowSetForegroundWindow");
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Prepare log options");

            BBSendLogParams logParams = new BBSendLogParams();
            // The log server gets no dialog or progress UI of its own, because this dialog shows
            // the result itself.
            logParams.NoDialog = true;
            logParams.NoProgress = true;
            logParams.ErrorsOnly = true;
            logParams.Email = edtReportEmail.Text;
            logParams.Subject = FBConst.AppNameLong + " report - " + edtReportEmail.Text;
            logParams.Text = edtReportText.Text;
            // Converts the combo index back to BBLogCollect using the same index-to-value mapping
            // as UpdateLogCollect.
            logParams.LogCollect = (BBLogCollect)cbxReportLogsFor.SelectedIndex;
            logParams.AttachedFiles = ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Select(x => x.FilePath).ToArray();

            // Appends diagnostics below the user's text: app version, license key, owner email,
            // guest flag and hardware id. The null-conditional chain makes the license fields
            // empty when no license details exist.
            logParams.TextBottom = $"Sent from:\r\nFlashback Pro: v{BBUtils.GetApplicationVersion()}" +
                $"\r\nLicenseId: {FBCommon.LicenseDetails?.LicenceInfo?.Key}" +
                $"\r\nLicense OwnerEmail: {FBCommon.LicenseDetails?.LicenceInfo?.OwnerEmail}" +
                $"\r\nIsGuest: {FBCommon.IsLicenseLimited}" +
                $"\r\nHWID: {BBHardwareId.LongValue}";
            // The whole parameter object travels as a single JSON string inside the notification.
            string parStr = JsonConvert.SerializeObject(logParams);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Send logs");
            BBLog.Notify(BBLogNotify.SendLog, parStr);

            // The send button stays disabled while the success dialog is open. Afterwards the form
            // is cleared, the log range goes back to index 1, and UpdateAttachedFileUI re-enables
            // attaching once the list is empty.
            btnReportSend.IsEnabled = false;
            BBDialog.Show(Properties.Resources.Your_logs_have_been_sent, Properties.Resources.Report_a_problem, BBMessageBoxButtons.OK, BBMessageBoxIcon.Success, this);
            edtReportEmail.Text = "";
            edtReportText.Text = "";
            cbxReportLogsFor.SelectedIndex = 1;
            ctrlAttachedFiles.Items.Clear();
            UpdateAttachedFileUI();
            btnReportSend.IsEnabled = true;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #region Update

        /// <summary>
        /// Collapses all four update panels and then shows exactly one, in priority order: a check
        /// in progress, a download in progress, a version already found, or else the plain "check"
        /// button. lblUpdateUpToDate is also collapsed here; only the check continuation shows it
        /// again.
        /// </summary>
        void InitCheckForUpdates()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            pnlUpdateCheck.Visibility = Visibility.Collapsed;
            lblUpdateUpToDate.Visibility = Visibility.Collapsed;
            pnlUpdateChecking.Visibility = Visibility.Collapsed;
            pnlUpdateReady.Visibility = Visibility.Collapsed;

            if (checkingForUpdate)
            {
                pnlUpdateChecking.Visibility = Visibility.Visible;
                lblUpdateChecking.Text = Properties.Resources.Checking_d;
            }
            else if (app.CheckForUpdate.IsDownloading)
            {
                pnlUpdateChecking.Visibility = Visibility.Visible;
                // The reset forces the label to be written even when the percentage has not
                // changed since this panel was last shown.
                lastDownloadPerc = -1;
                UpdateDownloadingLabel();
            }
            else if (!string.IsNullOrEmpty(availableUpdateVersion))
            {
                pnlUpdateReady.Visibility = Visibility.Visible;
                lblVersionAvailable.Text = string.Format(Properties.Resources.Version_n_is_available, availableUpdateVersion);
            }
            else
            {
                pnlUpdateCheck.Visibility = Visibility.Visible;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Computes an integer percentage, for example current 250 of total 1000 gives 25, and a
        /// total of 0 gives 0. The label is queued for an update only when this value differs from
        /// the last one written. The write is marshalled to the UI thread because Progress can be
        /// raised off it.
        /// </summary>
        void UpdateDownloadingLabel()
        {
            long perc = 0;
            if (lastUpdateProgressTotal > 0)
            {
                perc = lastUpdateProgressCurrent * 100 / lastUpdateProgressTotal;
            }
            if (lastDownloadPerc != perc)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    lastDownloadPerc = perc;
                    lblUpdateChecking.Text = string.Format(Properties.Resources.Downloading_update_perc, perc);
                }), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// "Restart Now" (OK) records UpdateApp as the close mode and closes the dialog. "Later"
        /// leaves the dialog open with the ready panel still shown.
        /// </summary>
        void PromptUpdate()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            BBDialogOptions options = new BBDialogOptions();
            options.Owner = this;
            options.Caption = Properties.Resources.Download_complete;
            options.Text = Properties.Resources.Restart_Flashback_to_install_updates;
            options.Button1Name = Properties.Resources.Restart_Now;
            options.Button2Name = Properties.Resources.Later;
            options.Buttons = BBMessageBoxButtons.OKCancel;
            if (BBDialog.Show(options) == BBDialogResult.OK)
            {
                closeMode = OnSettingCloseMode.UpdateApp;
                this.DialogResult = true;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs on the thread that raises Complete, so the panel refresh is marshalled to the UI
        /// thread. A restart is offered only when an update is ready and the help tab is the one in
        /// view.
        /// </summary>
        private void CheckForUpdate_Complete(bool success)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Dispatcher.BeginInvoke(new Action(() =>
            {
                InitCheckForUpdates();
                if (app.CheckForUpdate.IsAvailableUpdate)
                {
                    if (tabHelp.IsSelected)
                    {
                        PromptUpdate();
                    }
                }
            }));

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void CheckForUpdate_Progress(long current, long total)
        {
            // Stores the counts before the label is computed, because UpdateDownloadingLabel reads
            // these fields.
            lastUpdateProgressCurrent = current;
            lastUpdateProgressTotal = total;
            UpdateDownloadingLabel();
        }

        private void btnUpdateDownload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // When nothing is downloading or ready, it resets progress and targets the version
            // found by the last check. If SetDesiredVersion does not already make an update
            // available, a download is started. When an update is already ready, it refreshes the
            // panels and prompts straight away. A click during a download does nothing.
            if (!app.CheckForUpdate.IsDownloading && !app.CheckForUpdate.IsAvailableUpdate)
            {
                lastUpdateProgressCurrent = 0;
                lastUpdateProgressTotal = 0;
                app.CheckForUpdate.SetDesiredVersion(availableUpdateVersion, availableUpdateUrl);
                if (!app.CheckForUpdate.IsAvailableUpdate)
                {
                    app.CheckForUpdate.StartDownloadUpdate();
                }
                InitCheckForUpdates();
            }
            else if (app.CheckForUpdate.IsAvailableUpdate)
            {
                InitCheckForUpdates();
                PromptUpdate();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnCheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (!checkingForUpdate)
            {
                // The flag is set before the task starts, so the InitCheckForUpdates call below
                // shows the "checking" panel at once.
                checkingForUpdate = true;
                
                Task.Run(()=> {
                    // Runs off the UI thread and writes the found version and URL straight into
                    // the fields.
                    return FBCommon.IsNewVersionAvailable(out availableUpdateVersion, out availableUpdateUrl);
                }).ContinueWith(task=> {
                    // The continuation runs on a pool thread: it clears the flag and then moves
                    // the panel refresh to the UI thread. The up-to-date label is shown after
                    // InitCheckForUpdates, because that method collapses it.
                    checkingForUpdate = false;
                    Dispatcher.BeginInvoke(new Action(() => {
                        InitCheckForUpdates();
                        if (!task.Result)
                        {
                            lblUpdateUpToDate.Visibility = Visibility.Visible;
                        }
                    }));
                });
                InitCheckForUpdates();
            }
            else
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Already check for update");
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region AttachMedia
        private void CloseAttachedFile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The close button sits inside the item template, so its DataContext is the item to
            // remove.
            AttachedFileItem item = (sender as FrameworkElement).DataContext as AttachedFileItem;
            ctrlAttachedFiles.Items.Remove(item);
            UpdateAttachedFileUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnReportAttachFile_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            OpenFileDialog od = new OpenFileDialog();
            od.Title = Properties.Resources.Select_image;
            od.Filter = Properties.Resources.Dialog_image_filter;

            IsFileDialogOpened = true;
            bool? res = od.ShowDialog();
            if (res == true)
            {
                IsFileDialogOpened = false;
                // Duplicates are found by comparing full paths, so the same file reached through a
                // different relative form is still caught.
                if (ctrlAttachedFiles.Items.Cast<AttachedFileItem>().Any(x => x.FilePath == Path.GetFullPath(od.FileName)))
                {
                    BBDialog.Show(Properties.Resources.This_file_is_already_attached, this.Title, BBMessageBoxButtons.OK, owner: this);
                }
                else
                {
                    bool isImageCorrect = false;
                    try
                    {
                        // The file is accepted only if constructing a BitmapImage from it does not
                        // throw; the image itself is not kept.
                        var bmp = new BitmapImage(new Uri(od.FileName));
                        isImageCorrect = true;
                    }
                    catch (Exception ex)
                    {
                        BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                    }

                    if (isImageCorrect)
                    {
                        var str = Path.GetFullPath(od.FileName);

                        ctrlAttachedFiles.Items.Add(new AttachedFileItem() { 
                            Title = Path.GetFileName(str),
                            FilePath = str
                        });

                        UpdateAttachedFileUI();
                    }
                    else
                    {
                        BBDialog.Show(Properties.Resources.Failed_loading_image, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
                    }
                }
            }
            else
            {
                IsFileDialogOpened = false;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        void UpdateAttachedFileUI()
        {
            // At most 3 attachments: the attach button is disabled once the third is added and
            // enabled again after one is removed.
            btnReportAttachFile.IsEnabled = ctrlAttachedFiles.Items.Count < 3;
        }
        #endregion

        #region License

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            BBUtils.NavigateWeb(FBCommon.LicenseFaqsLink);
        }
        private void FBPackIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Reuses the link handler; it ignores both arguments, so passing nulls is enough.
            Hyperlink_Click(null, null);
        }

        internal void UpdateLicenseUI()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // A company license shows its key passed through BBUtils.SecureKey with 4; any other
            // license shows the full key, or nothing when no license details exist.
            if (FBCommon.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                edtLicenseKey.Text = BBUtils.SecureKey(FBCommon.LicenseDetails?.LicenceInfo?.Key, 4);
            }
            else
            {
                edtLicenseKey.Text = FBCommon.LicenseDetails?.LicenceInfo?.Key;
            }

            edtMaintenanceId.Text = FBCommon.MaintenanceId;
            // The maintenance-id row is hidden whenever the id is null or empty.
            gridMaintenanceId.Visibility = string.IsNullOrEmpty(FBCommon.MaintenanceId) ? Visibility.Collapsed : Visibility.Visible;
            
            // Only one of the add or existing-license grids is visible at a time: the
            // existing-license grid when the status is Valid, and the add grid otherwise.
            gridLicenseAdd.Visibility = FBCommon.LicenseStatus != RegSysLicenceStatus.Valid ? Visibility.Visible : Visibility.Collapsed;
            gridLicenseExists.Visibility = FBCommon.LicenseStatus == RegSysLicenceStatus.Valid ? Visibility.Visible : Visibility.Collapsed;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        private void btnLicenseCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            string str = FBCommon.LicenseDetails?.LicenceInfo?.Key;
            if (FBCommon.LicenseDetails?.LicenceInfo?.IsCompany == true)
            {
                // For a company license, only the first 12 characters of the unformatted key are
                // copied, then re-formatted. For example, a key that unformats to 20 characters
                // becomes its first 12, formatted again.
                str = CDSLicense.UnformatLicenseKey(FBCommon.LicenseDetails?.LicenceInfo?.Key);
                if (str.Length > 12)
                {
                    str = CDSLicense.FormatLicenseKey(str.Substring(0, 12));
                }
            }
            // A failed clipboard copy shows an error dialog; there is no retry.
            if (!BBUtils.TryCopyToClipboard(str))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBConst.AppNameFriendly,
                    BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnMaintenanceIdCopy_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (!BBUtils.TryCopyToClipboard(FBCommon.MaintenanceId))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, FBConst.AppNameFriendly,
                    BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void ShowLicenseDialog(string licenseKey)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // The license UI is refreshed only when the entry dialog reports success. Add passes
            // an empty key, and edit passes the current one.
            if (EnterLicenseDialog.Show(this, false, null, licenseKey))
            {
                UpdateLicenseUI();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnLicenseAdd_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            ShowLicenseDialog("");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void btnLicenseEdit_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            ShowLicenseDialog(FBCommon.LicenseDetails?.LicenceInfo?.Key);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #endregion
    }
}

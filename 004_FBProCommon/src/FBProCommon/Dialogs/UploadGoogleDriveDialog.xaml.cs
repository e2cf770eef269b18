/*
 * A WPF dialog that exports a video to a temporary file and uploads it to Google Drive, moving
 * through the Stage values while UpdateUI shows the panel for the current stage. On load, Init
 * checks any stored token pair. A missing or rejected pair leads to the Connect panel, where
 * StartAuthWithBrowser runs a browser sign-in and then calls Init again. From the Main panel an
 * upload runs PrepareVideo to export the file, then DoUpload and UploadVideo send it in a
 * resumable session, ending in Complete, UploadingRetry or an error message. Slow work runs in
 * Task.Run and its results return to the UI thread through Dispatcher.Invoke, where stage changes
 * and saving the settings happen. One cancellation source, cancelled on closing, stops sign-in,
 * export and upload.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrideVex;
using PrideVex.Social;
using FBThirdPartyToolkit;
using FBTypesCore;
using FBUtils;
using BBLogLibraryCore;
using BBCustomControlsNew;
using System.Threading;

namespace FBProCommon.Dialogs
{
    /// <summary>
    /// Interaction logic for UploadGoogleDrive.xaml
    /// </summary>
    public partial class UploadGoogleDriveDialog : BBDialogBase
    {
        /// <summary>
        /// Each value picks which grid UpdateUI shows; SavingVideo, Uploading, UploadingRetry and
        /// Complete switch from gridMain to gridUploading, the others keep gridMain.
        /// </summary>
        private enum Stage
        {
            Connect,
            Connecting,
            Init,
            InitRetry,
            Main,
            SavingVideo,
            Uploading,
            UploadingRetry,
            Complete
        }

        /// <summary>
        /// Every assignment happens on the UI thread, either in a handler or inside
        /// Dispatcher.Invoke, so UpdateUI reads it without locking.
        /// </summary>
        private Stage stage;
        private string uploadTitle;
        /// <summary>
        /// Holds the GoogleDriveAuth token pair; each change to it is followed by Save keyed with
        /// the hardware id so it survives restarts.
        /// </summary>
        private FBSecureSettings secureSettings;
        private Data.ExportParams exportParams;
        /// <summary>
        /// Cancelled only in OnClosing; its token goes to sign-in, export and the upload loop, and
        /// it is checked so no error box appears after the user closed the dialog.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// The title is used for the label and, with the export extension, for the temp file name
        /// and the Drive file name; the progress subscription moves pbProgress while exporting.
        /// </summary>
        public UploadGoogleDriveDialog(Window owner, string uploadTitle, FBSecureSettings secureSettings, Data.ExportParams exportParams)
        {
            InitializeComponent();
            this.Owner = owner;

            this.secureSettings = secureSettings;
            this.exportParams = exportParams;

            this.exportParams.ProgressEvent += ExportParams_ProgressEvent;
            this.uploadTitle = uploadTitle;
            this.lblVideoTitle.Text = uploadTitle;
        }

        /// <summary>
        /// The close button from the template gets the cancel handler, so it also goes through
        /// Close and OnClosing.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.btnClose.Click += btnCancel_Click;
        }

        /// <summary>
        /// Only Top is set, centring the dialog vertically on the owner; e.g. owner Top 100, owner
        /// height 800, dialog height 400 gives Top 100 + (800 - 400) / 2 = 300. ActualHeight is
        /// known here because layout has run.
        /// </summary>
        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            //adjust position
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
            this.Top = this.Owner.Top + (this.Owner.ActualHeight - this.ActualHeight) / 2;

            Init();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Set by UploadVideo to the exported temp file and kept across UploadingRetry, so a retry
        /// re-reads the same file; it is deleted on close or when an upload ends without a pending
        /// retry.
        /// </summary>
        private string uploadFilePath;
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            // Cancelling first lets the background export and upload loops stop before their file
            // is deleted.
            this.cancellationTokenSource.Cancel();
            BBUtils.TryDeleteFile(this.uploadFilePath);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Maps stage to panel visibility; Init, Connect, Connecting, InitRetry and Main each show
        /// one sub-grid inside gridMain, and the upload stages show progress, retry or completion
        /// inside gridUploading.
        /// </summary>
        private void UpdateUI()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            bool uploading = stage == Stage.SavingVideo || stage == Stage.Uploading
                || stage == Stage.UploadingRetry || stage == Stage.Complete;

            gridMain.Visibility = uploading ? Visibility.Collapsed : Visibility.Visible;
            gridUploading.Visibility = uploading ? Visibility.Visible : Visibility.Collapsed;

            gridInit.Visibility = (stage == Stage.Init) ? Visibility.Visible : Visibility.Collapsed;
            gridConnect.Visibility = (stage == Stage.Connect) ? Visibility.Visible : Visibility.Collapsed;
            gridConnecting.Visibility = (stage == Stage.Connecting) ? Visibility.Visible : Visibility.Collapsed;
            gridInitRetry.Visibility = (stage == Stage.InitRetry) ? Visibility.Visible : Visibility.Collapsed;

            gridOptions.Visibility = (stage == Stage.Main) ? Visibility.Visible : Visibility.Collapsed;

            gridProgress.Visibility =
                (stage == Stage.SavingVideo || stage == Stage.Uploading) ?
                Visibility.Visible : Visibility.Collapsed;

            gridUploadingRetry.Visibility = (stage == Stage.UploadingRetry) ? Visibility.Visible :
                Visibility.Collapsed;
            gridComplete.Visibility =
                (stage == Stage.Complete) ? Visibility.Visible : Visibility.Collapsed;

            // Each stage's first UpdateUI resets the progress bar and label, so export progress
            // and upload progress each start from zero.
            switch (stage)
            {
                case Stage.SavingVideo:
                    lblUpload.Text = Properties.Resources.Saving_video_d;
                    // Hidden rather than Collapsed keeps the size label's layout space while
                    // exporting.
                    lblProgressSize.Visibility = Visibility.Hidden;
                    pbProgress.Value = 0;
                    break;
                case Stage.Uploading:
                    lblUpload.Text = Properties.Resources.Uploading_d;
                    lblProgressSize.Text = "";
                    lblProgressSize.Visibility = Visibility.Visible;
                    pbProgress.Value = 0;
                    break;
                case Stage.Complete:
                    // Empty text when no file info came back from the finish step.
                    edtUploadVideoUrl.Text = uploadFileInfo != null ? uploadFileInfo.webViewLink : "";
                    break;
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            this.Close();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            StartAuthWithBrowser();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Shows the Connecting panel and builds sign-in data for openid, profile, email and
        /// drive.file scopes. Its url is shown in edtConnectUrl so the user can copy it with
        /// btnCopyUrl. A pool thread waits for the browser sign-in, which redirects to the success
        /// page. The continuation on the UI thread saves a returned pair and then runs Init. With
        /// no stored pair it goes back to Connect.
        /// </summary>
        private void StartAuthWithBrowser()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            stage = Stage.Connecting;
            UpdateUI();

            AuthInBrowserGoogleData authData = new AuthInBrowserGoogleData(
                FBConst.FBGoogleClientId,
                new string[] { "openid", "https://www.googleapis.com/auth/userinfo.profile",
                "https://www.googleapis.com/auth/userinfo.email", "https://www.googleapis.com/auth/drive.file" });

            edtConnectUrl.Text = authData.url;
            // Waiting on Result rethrows a failure wrapped in AggregateException; the catch logs
            // it and returns null, so the continuation sees a null result instead of a faulted
            // task.
            Task.Run(() =>
            {
                RefreshTokenResult tokenResult = null;
                try
                {
                    tokenResult = GoogleClient.AuthenticateInBrowser(
                        FBConst.FBGoogleClientId,
                        FBConst.FBGoogleClientSecret,
                        FBConst.PrimeUrl + "/google-auth-success/",
                        authData,
                        this.cancellationTokenSource.Token).Result;
                }
                catch (Exception ex)
                {
                    BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
                return tokenResult;
            }
            ).ContinueWith(t =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (t.Result != null)
                    {
                        this.secureSettings.GoogleDriveAuth = new FBAuthToken()
                        {
                            Access = t.Result.AccessToken,
                            Refresh = t.Result.RefreshToken
                        };
                        this.secureSettings.Save(BBHardwareId.Value.ToString());
                    }

                    // Brings the dialog to the front after the browser took focus.
                    this.Activate();
                    if (this.secureSettings.GoogleDriveAuth != null)
                        Init();
                    else
                    {
                        stage = Stage.Connect;
                        UpdateUI();
                    }
                }
                );
            }).ConfigureAwait(false);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// With no stored pair it goes straight to Connect. Otherwise it shows Init while
        /// CheckValidity runs on a pool thread. User info means Main; a connection error means
        /// InitRetry, whose button calls Init again; any other failure means Connect, so the user
        /// signs in again.
        /// </summary>
        private void Init()
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (this.secureSettings.GoogleDriveAuth == null)
            {
                stage = Stage.Connect;
                UpdateUI();
            }
            else
            {
                stage = Stage.Init;
                UpdateUI();

                bool connectionError = false;
                // Copied into locals that the lambda captures; CheckValidity may replace them
                // through ref, and the continuation reads the updated values once the task has
                // finished.
                string access = this.secureSettings.GoogleDriveAuth.Access, refresh = this.secureSettings.GoogleDriveAuth.Refresh;
                Task.Run(() =>
                {
                    return GoogleClient.CheckValidity(
                        ref access,
                        ref refresh,
                        FBConst.FBGoogleClientId,
                        FBConst.FBGoogleClientSecret,
                        out connectionError).Result;
                }).ContinueWith(t =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (t.Result != null)
                        {
                            // A refreshed pair is saved as the upload's AuthUpdateEvent does, so the upload uses it.
                            if (access != this.secureSettings.GoogleDriveAuth.Access)
                            {
                                this.secureSettings.GoogleDriveAuth = new FBAuthToken() { Access = access, Refresh = refresh };
                                this.secureSettings.Save(BBHardwareId.Value.ToString());
                            }
                            this.UpdateUserInfo(t.Result);
                            this.stage = Stage.Main;
                        }
                        else if (connectionError)
                            this.stage = Stage.InitRetry;
                        else
                            this.stage = Stage.Connect;

                        UpdateUI();
                    }
                    );
                }).ConfigureAwait(false);
            }
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// A picture that can't be loaded, for example a null or malformed URL, is only logged; the
        /// account name is still shown.
        /// </summary>
        private void UpdateUserInfo(UserInfoResult userInfo)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            try
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(userInfo.PictureUrl);
                bi.EndInit();
                this.brushAccountImage.ImageSource = bi;
            }
            catch (Exception ex)
            {
                BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
            }

            this.lblAccountName.Text = userInfo.Name;
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Revokes the stored pair synchronously on the UI thread, clears and saves it, then Init
        /// finds no pair and shows Connect.
        /// </summary>
        private void bntSignOut_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (this.secureSettings.GoogleDriveAuth != null)
            {
                using (GoogleClient client = new GoogleClient())
                {
                    client.RevokePermissions(FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret,
                        this.secureSettings.GoogleDriveAuth.Refresh,
                        this.secureSettings.GoogleDriveAuth.Access);
                }
            }

            this.secureSettings.GoogleDriveAuth = null;
            this.secureSettings.Save(BBHardwareId.Value.ToString());

            Init();

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Index 1 gives Private and index 2 gives Public; 0, -1 or any other index gives Unlisted.
        /// </summary>
        VideoPrivacy getPrivacy()
        {
            if (this.cbxPrivacy.SelectedIndex == 1)
                return VideoPrivacy.Private;
            if (this.cbxPrivacy.SelectedIndex == 2)
                return VideoPrivacy.Public;

            return VideoPrivacy.Unlisted;
        }

        /// <summary>
        /// Exports first under SavingVideo. An empty path means the export failed or was cancelled,
        /// so the dialog closes, with an error box only if not cancelled. Otherwise DoUpload starts
        /// a fresh session.
        /// </summary>
        private void btnUpload_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            stage = Stage.SavingVideo;
            UpdateUI();

            PrepareVideo().ContinueWith((t) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(t.Result))
                    {
                        if (!this.cancellationTokenSource.IsCancellationRequested)
                            BBDialog.Show(Properties.Resources.Failed_saving_file, this.Title,
                                BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                        this.Close();
                        return;
                    }

                    DoUpload(t.Result, true);
                }
                );
            }).ConfigureAwait(false);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Filled by the finish step; its webViewLink becomes the link shown on the Complete panel.
        /// </summary>
        private GoogleDriveFile uploadFileInfo = null;
        /// <summary>
        /// Written through an out argument on the upload's pool thread and read on the UI thread
        /// after the task ends; it separates a network failure, which offers a retry, from other
        /// failures, which close the dialog.
        /// </summary>
        private bool uploadConnectionError = false;

        /// <summary>
        /// Passes clearSession false so the kept uploadSession resumes instead of a new session
        /// starting.
        /// </summary>
        private void btnUploadingRetry_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            DoUpload(uploadFilePath, false);
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Result false with no cancel and no connection error shows an error and closes. A
        /// connection error leads to UploadingRetry. Anything else, including a cancelled run,
        /// leads to Complete.
        /// </summary>
        private void DoUpload(string path, bool clearSession)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            stage = Stage.Uploading;
            UpdateUI();
            UploadVideo(path, getPrivacy(), clearSession).ContinueWith((t) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (!t.Result && !this.cancellationTokenSource.IsCancellationRequested && !uploadConnectionError)
                    {
                        BBDialog.Show(Properties.Resources.Failed_uploading_video, this.Title,
                            BBMessageBoxButtons.Close, BBMessageBoxIcon.Error);
                        this.Close();
                    }
                    else
                    {
                        if (uploadConnectionError)
                            stage = Stage.UploadingRetry;
                        else
                            stage = Stage.Complete;
                        UpdateUI();
                    }

                    // The temp file is kept only while a retry is pending, because the retry
                    // uploads it again.
                    if (stage != Stage.UploadingRetry)
                        BBUtils.TryDeleteFile(uploadFilePath);
                });
            }).ConfigureAwait(false);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Export can raise this off the UI thread; BeginInvoke posts the update without blocking
        /// the export.
        /// </summary>
        private void ExportParams_ProgressEvent(object sender, Data.ExportParams.ProgressEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => {
                this.pbProgress.Maximum = e.Total;
                this.pbProgress.Value = e.Current;
            }));
        }

        /// <summary>
        /// Exports to a temp file named from the title and extension; a false return from Export,
        /// such as on failure or cancel, becomes null, which the upload handler treats as a failed
        /// save.
        /// </summary>
        private async Task<string> PrepareVideo()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            string result = await Task.Run(() =>
            {
                string videoPath = BBUtils.GetTempFile(uploadTitle + exportParams.FileExtension);
                if (!exportParams.Export(videoPath, this.cancellationTokenSource.Token))
                    videoPath = null;
                return videoPath;
            });
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", result != null);
            return result;
        }

        /// <summary>
        /// Truncates to a whole percent; e.g. Value 512 of Maximum 2048 gives (int)25.0 = 25%.
        /// </summary>
        private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.lblProgressPerc.Text = string.Format("{0}%", (int)(100 * this.pbProgress.Value / this.pbProgress.Maximum));
        }

        private void btnInitRetry_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            Init();
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the Drive link; a failed clipboard write shows a message over this dialog.
        /// </summary>
        private void btnCopyLink_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (!BBUtils.TryCopyToClipboard(edtUploadVideoUrl.Text))
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application,
                    this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Copies the sign-in URL, for a user whose browser did not open it.
        /// </summary>
        private void btnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            if (!BBUtils.TryCopyToClipboard(edtConnectUrl.Text))
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application,
                    this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Resumable upload state with the current StartOffset; kept across retries and set to null
        /// only when an upload starts fresh.
        /// </summary>
        private VideoUploadSession uploadSession = null;

        /// <summary>
        /// Returns true on success
        /// </summary>
        /// <param name="path"></param>
        /// <param name="privacy"></param>
        /// <returns></returns>
        private async Task<bool> UploadVideo(string path, VideoPrivacy privacy, bool clearSession = true)
        {
            // Returns true on success. The loop calls VideoUploadDrive repeatedly until the
            // session is Complete, the upload is cancelled or the session is lost. After each pass
            // it posts byte progress to the UI. A Complete session is finished with the chosen
            // privacy; any other remaining session is cancelled on the server.
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(path);
            if (fileInfo == null)
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Exit, file not found");
                return false;
            }

            // Recorded before the upload so OnClosing can delete the file and a retry can reuse
            // it.
            uploadFilePath = path;
            this.uploadConnectionError = false;
            using (GoogleClient client = new GoogleClient())
            {
                // If the client renews tokens during the upload, the new pair is saved so later
                // sessions use it.
                client.AuthUpdateEvent += (info) =>
                {
                    if (info != null)
                    {
                        this.secureSettings.GoogleDriveAuth = new FBAuthToken()
                        {
                            Access = info.AccessToken,
                            Refresh = info.RefreshToken
                        };
                        this.secureSettings.Save(BBHardwareId.Value.ToString());
                    }
                };

                try
                {
                    // A null stored pair would throw here; the catch below logs it and the method
                    // returns false.
                    client.SetAccessToken(null, null, this.secureSettings.GoogleDriveAuth.Access);
                    string totalLengthStr = BBUtils.GetSizeFormatted(fileInfo.Length);

                    // A new upload drops any session left from an earlier attempt.
                    if (clearSession)
                        this.uploadSession = null;

                    bool result = await Task.Run(() =>
                    {
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "UploadVideo task enter");

                        // A kept session is reused; a new one is requested only when none exists.
                        if (this.uploadSession == null)
                            this.uploadSession = client.InitVideoUploadDrive(path,
                            this.uploadTitle + this.exportParams.FileExtension);

                        while (this.uploadSession != null && this.uploadSession.State != VideoSessionState.Complete
                        && !this.cancellationTokenSource.IsCancellationRequested)
                        {
                            VideoUploadSession session = client.VideoUploadDrive(this.uploadSession, path,
                        out this.uploadConnectionError, this.cancellationTokenSource.Token);

                            // Breaking before the assignment keeps the last good session, so a
                            // retry continues from its offset.
                            if (this.uploadConnectionError)
                                break;
                            this.uploadSession = session;


                            // A null session or one back in Init state counts as failure and ends
                            // the loop.
                            if (this.uploadSession == null || this.uploadSession.State == VideoSessionState.Init)
                                break;

                            // E.g. StartOffset 5 MB of a 20 MB file sets the bar to 25% and the
                            // label to the two formatted sizes.
                            string uploadedLengthStr = BBUtils.GetSizeFormatted(this.uploadSession.StartOffset, fileInfo.Length);
                            long completedLength = this.uploadSession.StartOffset;
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                this.pbProgress.Maximum = fileInfo.Length;
                                this.pbProgress.Value = completedLength;
                                this.lblProgressSize.Text = uploadedLengthStr + " / " + totalLengthStr;
                            }));
                        }

                        // A session in Init state gives false, and a connection error or lost
                        // session skips this block and returns false.
                        if (this.uploadSession != null && !this.uploadConnectionError)
                        {
                            bool socialResult = this.uploadSession.State != VideoSessionState.Init;
                            if (this.uploadSession.State == VideoSessionState.Complete)
                            {
                                // This call can also report a connection error; DoUpload then
                                // offers a retry, and the kept Complete session skips the loop and
                                // goes straight back to this finish step.
                                this.uploadFileInfo = client.FinishVideoUploadDrive(this.uploadSession, privacy, out uploadConnectionError);
                                if (this.uploadFileInfo == null)
                                    socialResult = false;
                            }
                            else // Either failed or cancelled
                                client.CancelVideoUploadDrive(uploadSession);
                            return socialResult;
                        }
                        BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "UploadVideo task exit with false");
                        return false;
                    });
                    BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", result );
                    return result;
                }
                catch (Exception ex)
                {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "In catch block");
                    BBLog.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
                }
            }

            BBLog.Warning(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with false");
            return false;
        }

        /// <summary>
        /// Opens the uploaded file's Drive link in the browser.
        /// </summary>
        private void btnViewOnDrive_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            BBUtils.NavigateWeb(edtUploadVideoUrl.Text);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

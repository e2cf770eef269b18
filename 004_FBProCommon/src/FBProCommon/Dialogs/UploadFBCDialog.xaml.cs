/*
 * Runs a modal dialog that takes one export through a fixed sequence: connecting and
 * authenticating, checking quota and duration limits, exporting to a temp file, and then handing
 * that file to the upload manager. The stage field drives UpdateUI, which decides whether the
 * progress, failure or completion grid is shown. Work starts only after the window has rendered.
 * DoUpload runs the checks and the export, queues the upload and returns. After that, progress
 * arrives through the manager's item collection and the matched item's property-change events,
 * which move the stage to Complete or Failed. Closing cancels the shared token, unhooks the
 * handlers and deletes the exported file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using PrideVex;
using BBCustomControlsNew;
using FBProCommon.Data;
using FBUtils;
using System.Reflection;
using FBProCommon.Properties;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using System.IO;
using System.Collections.Specialized;
using System.Linq;
using BBLogLibraryCore;

namespace FBProCommon.Dialogs
{
    public partial class UploadFBCDialog : BBDialogBase
    {
        /// <summary>
        /// Stages in the order DoUpload and the upload item's status events move through them; only
        /// Complete makes closing return true.
        /// </summary>
        private enum Stage
        {
            Connecting,
            Exporting,
            Uploading,
            Complete,
            Failed
        }

        /// <summary>
        /// Every write is followed by UpdateUI, so the visible grids always match this value.
        /// </summary>
        private Stage stage;
        private string uploadTitle;
        private FBCommonSettings commonSettings;
        private FBSecureSettings secureSettings;
        private ExportParams exportParams;
        private FTSUploadManager ftsUploadManager;
        private FBIPCFBProductInfo FBProductInfo;
        private Func<BitmapSource> getVideoPreviewImage;

        /// <summary>
        /// One token source shared by authentication and export; OnClosing cancels it, so a connect
        /// or export still running stops when the window closes.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Stays null until the manager lists the movie with this movieGuid, which is why the open,
        /// close and UpdateUI paths test it.
        /// </summary>
        private FTSUploadItem ftsUploadItem;
        /// <summary>
        /// Set just before export; a non-empty value also tells OnClosing there is a file to remove
        /// from the manager and delete.
        /// </summary>
        private string exportPath;
        /// <summary>
        /// Fresh identifier for each upload, used to pick this dialog's item out of the manager's
        /// upload items and to attach the thumbnail and preview.
        /// </summary>
        private string movieGuid;

        public UploadFBCDialog(Window owner,
                               string uploadTitle,
                               FTSUploadManager ftsUploadManager,
                               FBIPCFBProductInfo fbProductInfo,
                               FBCommonSettings commonSettings,
                               FBSecureSettings secureSettings,
                               ExportParams exportParams,
                               Func<BitmapSource> getVideoPreviewImage)
        {
            Owner = owner;
            this.uploadTitle = uploadTitle;
            this.ftsUploadManager = ftsUploadManager;
            this.FBProductInfo = fbProductInfo;
            this.commonSettings = commonSettings;
            this.secureSettings = secureSettings;
            this.exportParams = exportParams;
            this.getVideoPreviewImage = getVideoPreviewImage;
            InitializeComponent();
            // Both subscriptions are on objects passed in from outside, so OnClosing removes them
            // to keep the closed dialog from staying reachable through them.
            this.exportParams.ProgressEvent += ExportParams_ProgressEvent;
            this.ftsUploadManager.UploadItems.CollectionChanged += UploadItems_CollectionChanged;
            // Starting in Connecting makes the bar indeterminate until export reports real
            // progress.
            this.stage = Stage.Connecting;
            UpdateUI();
        }

        // https://docs.microsoft.com/en-us/dotnet/api/system.windows.frameworkelement.onapplytemplate?view=net-5.0
        // In OnApplyTemplate, add handlers lines to controls existing in the template. Handlers for controls can NOT be added in constructor!
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Handler lines should be here. Add close button handler.
            btnClose.Click += (sender, e) =>
            {
                // Any stage other than Complete, including Failed, closes with false.
                DialogResult = stage == Stage.Complete ? true : false;
            };
        }


        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private void BBDialogBase_ContentRendered(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            // Started without awaiting, so the handler returns at once; DoUpload carries on alone
            // and closes the dialog itself on failure, while the window is already visible.
            DoUpload().ConfigureAwait(false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private async Task DoUpload()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            CancellationToken cancelToken = cancellationTokenSource.Token;
            // The client's quota and duration values are read only after authentication has
            // succeeded.
            FBCClient fbcClient = new FBCClient(ftsUploadManager.ipcManager, FBProductInfo, secureSettings);
            // Passing this window and the token lets authentication use the dialog and stop once
            // OnClosing cancels.
            bool isAuthenticated = await fbcClient.AuthenticateFBConnect(this, cancelToken);
            if (!isAuthenticated)
            {
                // Cancel and failure both come back as false, so the token state tells them apart
                // in the log.
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, connecting to FBC " + (cancelToken.IsCancellationRequested ? "cancelled" : "failed"), new object[] { });
                DialogResult = false;
                return;
            }
            // With 10 used of 10 allowed the upload is refused; the allowed count becomes the
            // message parameter.
            if (fbcClient.VideosUsed >= fbcClient.VideosAllowed)
            {
                ftsUploadManager.ShowUploadErrorMessage(new FTSUploadAgent.FTSIPCAddFile { Result = FTS.FTSClientErrorCode.VideosQuotaExceeded, Param = fbcClient.VideosAllowed.ToString() }, FBProductInfo, commonSettings, secureSettings, this);
                DialogResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, not enough videos quota. VideosAllowed: {0}, VideosUsed: {1}", fbcClient.VideosAllowed, fbcClient.VideosUsed);
                return;
            }
            // The message shows the limit divided by 60, e.g. a limit of 600 appears as 10.
            if (exportParams.ExportDuration > fbcClient.MaxVideoDuration)
            {
                ftsUploadManager.ShowUploadErrorMessage(new FTSUploadAgent.FTSIPCAddFile { Result = FTS.FTSClientErrorCode.VideoTooLong, Param = (fbcClient.MaxVideoDuration / 60).ToString() }, FBProductInfo, commonSettings, secureSettings, this);
                DialogResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, max video duration exceeded. MaxVideoDuration: {0}, ExportDuration: {1}", fbcClient.MaxVideoDuration, exportParams.ExportDuration);
                return;
            }
            // Assigned inside the worker task and read only after the await, which finishes after
            // the task has set it.
            BitmapSource previewBmp = null;
            stage = Stage.Exporting;
            UpdateUI();
            // Folder is set before UniqueFilePath is read, so the file path is taken after the
            // folder has changed to the temp subfolder.
            exportParams.Folder = Path.Combine(Path.GetTempPath(), "FTSUploadAgentTemp");
            BBUtils.TryCreateDirectory(exportParams.Folder);
            exportPath = exportParams.UniqueFilePath;
            // Export and preview capture run off the UI thread, and their progress returns through
            // ExportParams_ProgressEvent; a preview is captured only when the export succeeded.
            bool isExported = await Task.Run(() =>
            {
                bool exported = exportParams.Export(exportPath, cancelToken);
                if (exported && getVideoPreviewImage != null)
                {
                    previewBmp = getVideoPreviewImage();
                }
                return exported;
            });
            if (!isExported)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, export " + (cancelToken.IsCancellationRequested ? "cancelled" : "failed"), new object[] { });
                DialogResult = false;
                return;
            }
            // UpdateUI resets the bar to 0 for the upload phase before the manager starts
            // reporting.
            stage = Stage.Uploading;
            UpdateUI();
            // Earlier uploads are cleared before this one is queued; the collection handler still
            // matches only the Movie item carrying this movieGuid.
            ftsUploadManager.ClearAllUploads();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Start upload to FBC account: {0}", secureSettings.fbcSettings.Email);
            movieGuid = Guid.NewGuid().ToString();
            // Queued as private, with the duration multiplied by 1000 and truncated, e.g. 12.5
            // becomes 12500.
            FTSUploadAgent.FTSIPCAddFile ret = ftsUploadManager.UploadVideo(movieGuid, uploadTitle, "", "", FTS.FBCPublicity.Private, (int)exportParams.VideoFPS, exportPath, uploadTitle, "", exportParams.VideoWidth, exportParams.VideoHeight, (int)(exportParams.ExportDuration * 1000.0), "");
            // A null reply counts as failure too; the exported file is deleted and the error shown
            // before the dialog closes with false.
            if (ret == null || ret.Result != FTS.FTSClientErrorCode.Ok)
            {
                BBUtils.TryDeleteFile(exportPath);
                ftsUploadManager.ShowUploadErrorMessage(ret, FBProductInfo, commonSettings, secureSettings, this);
                DialogResult = false;
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, ftsUploadManager.UploadVideo returned {0}", ret?.Result);
                return;
            }
            // Thumbnail and preview are extras: any exception is logged and the queued upload goes
            // on.
            if (previewBmp != null)
            {
                try
                {
                    // Named after the title, made file-safe, inside the export folder.
                    string thumbnailPath = Path.Combine(exportParams.Folder, BBUtils.GetSafeFileName(uploadTitle, false) + ".jpg");
                    thumbnailPath = BBUtils.GetUniqueFilePath(thumbnailPath);
                    // A thumbnail is sent only when creation at the 360 by 360 limits reports
                    // success.
                    if (FBMediaFileInfo.CreateThumbnail(previewBmp, thumbnailPath, 360, 360))
                    {
                        ftsUploadManager.UploadMovieThumbnail(movieGuid, thumbnailPath);
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Failed creating thumbnail");
                    }
                    // A second file built from the same title holds the full preview image,
                    // PNG-encoded, and is attached by movieGuid.
                    string moviePreviewPath = Path.Combine(exportParams.Folder, BBUtils.GetSafeFileName(uploadTitle, false) + ".jpg");
                    moviePreviewPath = BBUtils.GetUniqueFilePath(moviePreviewPath);
                    using (var fileStream = new FileStream(moviePreviewPath, FileMode.Create))
                    {
                        BitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(previewBmp));
                        encoder.Save(fileStream);
                    }
                    ftsUploadManager.UploadMoviePreview(movieGuid, moviePreviewPath);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }
            // Reaching here means the upload is queued, not finished; completion arrives through
            // FtsUploadItem_PropertyChanged.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        /// <summary>
        /// Runs on every close, so it undoes what the constructor and the collection handler hooked
        /// up. Cancelling first stops a pending connect or export. The exported file is removed
        /// from the manager and deleted whether or not the upload finished.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            cancellationTokenSource.Cancel();
            exportParams.ProgressEvent -= ExportParams_ProgressEvent;
            ftsUploadManager.UploadItems.CollectionChanged -= UploadItems_CollectionChanged;
            if (ftsUploadItem != null)
            {
                ftsUploadItem.PropertyChanged -= FtsUploadItem_PropertyChanged;
            }
            if (!string.IsNullOrEmpty(exportPath))
            {
                ftsUploadManager.RemoveUpload(exportPath);
                BBUtils.TryDeleteFile(exportPath);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The percentage is truncated, e.g. a value of 37 against a maximum of 80 shows 46%.
            lblProgressPerc.Text = string.Format("{0}%", (int)(100.0 * pbProgress.Value / pbProgress.Maximum));
        }

        private void UpdateUI()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            // The percentage shows while exporting or uploading and the size text only while
            // uploading; the bar is indeterminate only while connecting.
            lblProgressPerc.Visibility = stage == Stage.Exporting || stage == Stage.Uploading ? Visibility.Visible : Visibility.Collapsed;
            lblProgressSize.Visibility = stage == Stage.Uploading ? Visibility.Visible : Visibility.Collapsed;
            pbProgress.IsIndeterminate = stage == Stage.Connecting;
            gridProgress.Visibility = stage != Stage.Complete && stage != Stage.Failed ? Visibility.Visible : Visibility.Collapsed;
            gridFailed.Visibility = stage == Stage.Failed ? Visibility.Visible : Visibility.Collapsed;
            gridComplete.Visibility = stage == Stage.Complete ? Visibility.Visible : Visibility.Collapsed;
            // Exporting and Uploading each reset the bar and the size text, because each phase
            // reports against its own total.
            switch (stage)
            {
                case Stage.Connecting:
                    lblCaption.Text = Properties.Resources.Connecting;
                    break;
                case Stage.Exporting:
                    lblCaption.Text = Properties.Resources.Exporting;
                    lblProgressSize.Text = "";
                    pbProgress.Value = 0;
                    break;
                case Stage.Uploading:
                    lblCaption.Text = Properties.Resources.Uploading;
                    lblProgressSize.Text = "";
                    pbProgress.Value = 0;
                    break;
                case Stage.Failed:
                    lblError.Visibility = Visibility.Visible;
                    lblErrorTooSkew.Visibility = Visibility.Collapsed;
                    break;
                case Stage.Complete:
                    // Null when the item was never matched, which leaves the field empty.
                    edtUploadVideoUrl.Text = ftsUploadItem?.FileUrl;
                    break;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            // Without a matched item there is no url to open, so the click is only logged.
            if (ftsUploadItem != null)
            {
                BBUtils.NavigateWeb($"{ftsUploadItem.FileUrl}&{ftsUploadManager.URLLoginParam}");
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "No ftsUploadItem");
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            // Same rule as the template handler; setting DialogResult closes the modal window,
            // which runs OnClosing.
            DialogResult = stage == Stage.Complete ? true : false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private void ExportParams_ProgressEvent(object sender, ExportParams.ProgressEventArgs e)
        {
            // Export reports from the worker task, so the update is posted to the UI dispatcher;
            // Maximum is set before Value so the value falls within the new range.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                pbProgress.Maximum = e.Total;
                pbProgress.Value = e.Current;
            }));
        }

        /// <summary>
        /// Only Status, Progress and ProgressInfo are handled; statuses other than Completed and
        /// Failed leave the stage unchanged.
        /// </summary>
        private void FtsUploadItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                if (ftsUploadItem.Status == FTSUploadAgent.FTSFileUploadStatus.Completed)
                {
                    stage = Stage.Complete;
                    UpdateUI();
                }
                else if (ftsUploadItem.Status == FTSUploadAgent.FTSFileUploadStatus.Failed)
                {
                    stage = Stage.Failed;
                    UpdateUI();
                }
            }
            else if (e.PropertyName == "Progress")
            {
                // Upload progress is a percentage, so the maximum goes back to 100 after the
                // export phase set it to the export's own total.
                pbProgress.Maximum = 100;
                pbProgress.Value = ftsUploadItem.Progress;
            }
            else if (e.PropertyName == "ProgressInfo")
            {
                lblProgressSize.Text = ftsUploadItem.ProgressInfo;
            }
        }

        /// <summary>
        /// Only the first match is kept; once an item is found, later collection changes are
        /// ignored.
        /// </summary>
        private void UploadItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (ftsUploadItem == null)
            {
                ftsUploadItem = ftsUploadManager.UploadItems.FirstOrDefault(x => (string.Compare(x.Type, "Movie", StringComparison.OrdinalIgnoreCase) == 0) && (x.Guid == movieGuid));
                if (ftsUploadItem != null)
                {
                    ftsUploadItem.PropertyChanged += FtsUploadItem_PropertyChanged;
                    // The item may already be Completed when first seen, which would otherwise
                    // never raise a Status change, so it is checked here as well.
                    if (ftsUploadItem.Status == FTSUploadAgent.FTSFileUploadStatus.Completed)
                    {
                        stage = Stage.Complete;
                    }
                    UpdateUI();
                }
            }
        }

        private void btnCopyLink_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            // When the clipboard can't be written, a warning is shown instead of failing silently.
            if (!BBUtils.TryCopyToClipboard(edtUploadVideoUrl.Text))
            {
                BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        private void hlTooSkewLink_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            BBUtils.NavigateWeb("https://www.makeuseof.com/tag/3-reasons-windows-computer-loses-time-date/");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit", new object[] { });
        }

        public static bool Show(Window owner,
                                             string uploadTitle,
                                             FTSUploadManager ftsUploadManager,
                                             FBIPCFBProductInfo fbProductInfo,
                                             FBCommonSettings commonSettings,
                                             FBSecureSettings secureSettings,
                                             ExportParams exportParams,
                                             Func<BitmapSource> getVideoPreviewImage)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter", new object[] { });
            // Only an explicit true counts; false or a null result from closing without one both
            // give false.
            bool ret = new UploadFBCDialog(owner, uploadTitle, ftsUploadManager, fbProductInfo, commonSettings, secureSettings, exportParams, getVideoPreviewImage).ShowDialog() == true;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", ret);
            return ret;
        }
    }
}

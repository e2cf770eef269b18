/*
 * Keeps a UI-bound list of movie and screenshot uploads in step with a separate upload agent
 * process, and sends that agent new uploads and queue commands over IPC. Incoming agent messages
 * arrive in IpcManager_Message, which hands every change to UploadItems to the WPF dispatcher;
 * UploadItemsSorted shows that same collection newest first. UploadVideo, UploadMovieThumbnail and
 * UploadMoviePreview build an FTSIPCFile request with the account email and token from fbcSettings
 * and wait for an FTSIPCAddFile reply, which ShowUploadErrorMessage can turn into a dialog. The
 * navigation methods open the web service, signing in through URLLoginParam, or a store or account
 * page.
 */
using PrideVex;
using BBCustomControlsNew;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBUtils;
using System;
using System.Threading.Tasks;
using System.Linq;
using FTSUploadAgent;
using System.Reflection;
using FBProCommon.Properties;

namespace FBProCommon.Data
{
    /// <summary>
    /// An instance needs a live IPC manager and settings when it is built; fbcSettings is read on
    /// every upload and navigation, so replacing it through the public setter changes the account
    /// used from then on.
    /// </summary>
    public class FTSUploadManager : BBModelBase
    {
        public BBIPCManager ipcManager { get; private set; }

        /// <summary>
        /// Type names here are lower case, and incoming Type values are lowered before the lookup,
        /// so "Movie" matches. Thumbnails and previews sent by this class are not in the set, so
        /// they never appear in UploadItems.
        /// </summary>
        private System.Collections.Generic.HashSet<string> allowedTypes = new System.Collections.Generic.HashSet<string>(new string[] { "movie", "screenshot" });

        /// <summary>
        /// Changed only inside dispatched actions in IpcManager_Message; FilePath is the key used
        /// to find an entry.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<FTSUploadItem> UploadItems {
            get;
            private set;
        } = new System.Collections.ObjectModel.ObservableCollection<FTSUploadItem>();

        public System.ComponentModel.ICollectionView UploadItemsSorted { get; private set; }

        public FBCSettings fbcSettings { get;  set; }

        /// <summary>
        /// Appended after '?' by NavigateFlashbackConnect; a null email or token becomes an empty
        /// value, giving "_aid=&amp;_tid=" instead of throwing.
        /// </summary>
        public string URLLoginParam {
            get {
                // Email and token are URL encoded, so characters such as '&' or '+' keep their
                // meaning in the query string.
                return "_aid=" + Uri.EscapeDataString(fbcSettings.Email ?? "") + "&_tid=" + Uri.EscapeDataString(fbcSettings.Token ?? "");
            }
        }

        public FTSUploadManager(BBIPCManager ipcManager, FBCSettings fbcSettings)
        {
            this.ipcManager = ipcManager;
            this.ipcManager.Message += new BBIPCManagerMessageHandler(IpcManager_Message);

            this.fbcSettings = fbcSettings;

            // The default view is shared by every binding that uses UploadItems through it, so
            // this sort applies wherever the collection is shown that way. The sort key is the
            // property name "FileDate" on FTSUploadItem, and the order is newest first.
            this.UploadItemsSorted = System.Windows.Data.CollectionViewSource.GetDefaultView(this.UploadItems);
            this.UploadItemsSorted.SortDescriptions.Add(new System.ComponentModel.SortDescription("FileDate", System.ComponentModel.ListSortDirection.Descending));

        }

        // Event handlers
        private void IpcManager_Message(object sender, BBIPCManagerMessageEventArgs e)
        {
            FBIPCMessageTypes msgType = (FBIPCMessageTypes)e.Type;

            // Message types numbered below 1006 are dropped before anything is logged, so only the
            // higher range handled below reaches the switch.
            if ((int)msgType < 1006) return;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Message type: {0}, from client: {1}, id: {2}", msgType, e.ClientName, e.ClientId);

            switch (msgType)
            {
                case FBIPCMessageTypes.FTSNotifyFileRemoved:

                    // The payload is a single status; only its Type and FilePath are used here.
                    FTSUploadAgent.FTSIPCFileStatus FTSUploadremoveMessage = e.MessageAs<FTSUploadAgent.FTSIPCFileStatus>();
                    if (allowedTypes.Contains(FTSUploadremoveMessage.Type.ToLower()))
                    {
                        // marshal it to the UI thread and remove it.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // If no item has that path, FirstOrDefault gives null and Remove(null)
                            // finds nothing, so the list is left unchanged.
                            var item = UploadItems.FirstOrDefault(x => x.FilePath == FTSUploadremoveMessage.FilePath);
                            UploadItems.Remove(item);
                        }));
                    }
                    break;

                case FBIPCMessageTypes.FTSNotifyFileStatus:

                    FTSUploadAgent.FTSIPCFileStatus FTSUploadStatusMessage = e.MessageAs<FTSUploadAgent.FTSIPCFileStatus>();
                    if (allowedTypes.Contains(FTSUploadStatusMessage.Type.ToLower()))
                    {
                        // The lookup and the add run inside the same dispatched action. Two status
                        // messages for a new path, queued in order, therefore produce one item:
                        // the first adds it and the second finds it.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var item = UploadItems.FirstOrDefault(x => x.FilePath == FTSUploadStatusMessage.FilePath);

                            if (item == null)
                            {
                                item = new FTSUploadItem(FTSUploadStatusMessage);
                                UploadItems.Add(item);
                            }
                            else
                            {
                                // An existing item is updated field by field rather than replaced,
                                // so the object bound in the UI stays the same and keeps its place
                                // in the collection. FilePath, FileDate and Type are not
                                // rewritten.
                                item.FileTitle = FTSUploadStatusMessage.FileTitle;
                                item.Progress = FTSUploadStatusMessage.Progress;
                                item.UploadedSize = FTSUploadStatusMessage.UploadedSize;
                                item.UploadedSpeed = FTSUploadStatusMessage.UploadSpeed;
                                item.TimeRemain = FTSUploadStatusMessage.TimeRemain;
                                item.CompleteDate = FTSUploadStatusMessage.CompleteDate;
                                item.Shared = FTSUploadStatusMessage.Shared;
                                item.Status = FTSUploadStatusMessage.Status;
                            }

                        }));
                    }
                    break;
                case FBIPCMessageTypes.FTSNotifyFileStatusList:

                    // A full snapshot of the agent's queue, which replaces the collection rather
                    // than merging into it.
                    FTSUploadAgent.FTSIPCFileStatus[] FTSUploadStatusListMessage = e.MessageAs<FTSUploadAgent.FTSIPCFileStatus[]>();

                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Clearing first makes entries that are absent from the snapshot
                        // disappear. Types outside allowedTypes are skipped, so a snapshot holding
                        // only thumbnails leaves the collection empty.
                        UploadItems.Clear();

                        foreach (var item in FTSUploadStatusListMessage)
                        {
                            if (allowedTypes.Contains(item.Type.ToLower()))
                            {
                                UploadItems.Add(new FTSUploadItem(item));
                            }
                        }


                    }));

                    break;

                // Other types at or above 1006 are logged on entry and exit but otherwise ignored.
                default:
                    break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #region api interface
        /// <summary>
        /// The message is posted without waiting for a reply, and UploadItems is not touched here.
        /// The list changes only when the agent later sends removal, status or list messages.
        /// </summary>
        public void ClearAllUploads()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Clear all items from the FTS Upload queue
            ipcManager.Post((int)FBUtils.FBIPCMessageTypes.FTSClearUploads, null, FBUtils.FBConst.IPCFTSUploadAgentName);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// filePath must match the agent's FilePath, which is the same key IpcManager_Message uses
        /// to find and drop the item once FTSNotifyFileRemoved comes back.
        /// </summary>
        public void RemoveUpload(string filePath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Remove the item from the FTS Upload queue
            ipcManager.Post((int)FBUtils.FBIPCMessageTypes.FTSRemoveFile, filePath, FBUtils.FBConst.IPCFTSUploadAgentName);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region helpers
        /// <summary>
        /// A null uploadRes gets the connection-problem text. Otherwise the Result code picks the
        /// text and, for the quota and duration limits, the button labels and styles. hasFBCLicense
        /// chooses between the paid and the free wording, and the OK handler sends the user to a
        /// web page for storage, license, quota and duration errors.
        /// </summary>
        public void ShowUploadErrorMessage(FTSIPCAddFile uploadRes, FBIPCFBProductInfo fbProductInfo, FBCommonSettings commonSettings, FBUtils.FBSecureSettings secureSettings, System.Windows.Window owner)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter {0}", uploadRes?.Result);

            BBDialogOptions opt = new BBDialogOptions();
            opt.Owner = owner;
            opt.Caption = FBProCommon.Properties.Resources.Flashback_Connect;
            opt.Buttons = BBMessageBoxButtons.OKCancel;
            opt.Icon = BBMessageBoxIcon.Question;

            // A non-guest profile counts as licensed. The same flag also decides the OK-button
            // destination below.
            var hasFBCLicense = !fbcSettings.IsGuest;


            if (uploadRes == null)
            {
                opt.Text = FBProCommon.Properties.Resources.Problem_connecting_to_Flashback_Connect_server;
            }
            else
            {
                switch (uploadRes.Result)
                {
                    case FTS.FTSClientErrorCode.BadXml:
                        opt.Text = FBProCommon.Properties.Resources.Failed_adding_file_for_upload_Bad_XML;
                        break;

                    case FTS.FTSClientErrorCode.IsOutsideOfend:
                        opt.Text = FBProCommon.Properties.Resources.Unable_to_connect_to_Flashback_Connect_server;
                        break;

                    case FTS.FTSClientErrorCode.InvalidUser:
                        opt.Text = FBProCommon.Properties.Resources.Incorrect_email_or_password;
                        break;

                    case FTS.FTSClientErrorCode.AccountLocked:
                        opt.Text = FBProCommon.Properties.Resources.Your_Flashback_Connect_account_has_been_disabled;
                        break;

                    case FTS.FTSClientErrorCode.DiskFull:
                        opt.Text = FBProCommon.Properties.Resources.Youve_exceeded_your_storage_quota;
                        break;

                    case FTS.FTSClientErrorCode.LicenseExpired:
                        opt.Text = FBProCommon.Properties.Resources.Flashback_Connect_license_has_expired;
                        break;

                    case FTS.FTSClientErrorCode.Forbidden:
                        opt.Text = FBProCommon.Properties.Resources.You_cannot_upload_to_a_Flashback_Connect_Subscriber_account;
                        break;

                    case FTS.FTSClientErrorCode.VideosQuotaExceeded:
                        opt.Buttons = BBMessageBoxButtons.OKCancel;
                        opt.Button2Name = FBProCommon.Properties.Resources.Close;

                        // A missing or non-numeric Param parses to 0 and gives an empty string. A
                        // Param of "50" becomes "50-", which is inserted into the paid message.
                        int.TryParse(uploadRes.Param, out int totalInQuota);
                        var totalInQuotaStr = totalInQuota > 0 ? $"{totalInQuota}-" : "";

                        if (hasFBCLicense)
                        {
                            opt.Text = String.Format(FBProCommon.Properties.Resources.FTSUploadError_VideosQuotaExceeded_Paid_p, totalInQuotaStr);

                            opt.Button1Name = FBProCommon.Properties.Resources.Open_Flashback_Connect;
                            opt.Button1CustomStyle = System.Windows.Application.Current.Resources["FBDialogBtnFBConnect"] as System.Windows.Style;
                        }
                        else
                        {
                            opt.Text = FBProCommon.Properties.Resources.FTSUploadError_VideosQuotaExceeded_Free;

                            opt.Button1Name = FBProCommon.Properties.Resources.Get_More_Storage;
                            opt.Button1CustomStyle = System.Windows.Application.Current.Resources["FBDialogBtnAmber"] as System.Windows.Style;
                        }

                        break;

                    case FTS.FTSClientErrorCode.VideoTooLong:
                        int.TryParse(uploadRes.Param, out int maxMinutes);

                        string maxSpanStr = "";
                        // Param gives the limit in minutes, and the label stays empty unless it is
                        // positive. For example, 1 gives one_minute, 60 gives one_hour, 45 and 89
                        // go into minutes_p, 90 gives "1.5" and 150 gives "2.5" in hours_p.
                        // Invariant culture keeps the decimal point a dot in every locale.
                        if (maxMinutes > 0)
                        {
                            var maxInSpan = TimeSpan.FromMinutes(maxMinutes);

                            if (maxInSpan.TotalMinutes == 1) maxSpanStr = FBProCommon.Properties.Resources.one_minute;
                            else if (maxInSpan.TotalHours == 1) maxSpanStr = FBProCommon.Properties.Resources.one_hour;
                            else if (maxInSpan.TotalMinutes < 90) maxSpanStr = String.Format(FBProCommon.Properties.Resources.minutes_p, (int)maxInSpan.TotalMinutes);
                            else maxSpanStr = String.Format(FBProCommon.Properties.Resources.hours_p, (maxInSpan.TotalHours).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));


                        }

                        if (hasFBCLicense)
                        {
                            opt.Text = String.Format(FBProCommon.Properties.Resources.FTSUploadError_MaxVideoDurationExceeded_Paid_p, maxSpanStr);
                        }
                        else
                        {
                            opt.Text = String.Format(FBProCommon.Properties.Resources.FTSUploadError_MaxVideoDurationExceeded_Free_p, maxSpanStr);
                            opt.Buttons = BBMessageBoxButtons.OKCancel;
                            opt.Button1Name = FBProCommon.Properties.Resources.Upload_Longer_Videos;
                            opt.Button1CustomStyle = System.Windows.Application.Current.Resources["FBDialogBtnAmber"] as System.Windows.Style;
                            opt.Button2Name = FBProCommon.Properties.Resources.Close;
                        }

                        break;

                    default:
                        opt.Text = FBProCommon.Properties.Resources.Undefined_error_occured_during_uploading_to_Flashback_Connect;
                        break;
                }
            }

            var dialog = BBDialog.Create(opt);

            // cancelAction is set to true only after OK is pressed on a disk, license, quota or
            // duration error, and only once navigation has been started. Every other button and
            // error leaves it false.
            dialog.BeforeActionEvent += new BBDialog.BeforeActionEventDelegate((BBDialogResult kind, out bool cancelAction) =>
            {
                cancelAction = false;

                if (kind == BBDialogResult.OK)
                {

                    // With a null uploadRes every comparison is false, so the connection-problem
                    // dialog opens no page.
                    if (uploadRes?.Result == FTS.FTSClientErrorCode.DiskFull ||
                        uploadRes?.Result == FTS.FTSClientErrorCode.LicenseExpired ||
                        uploadRes?.Result == FTS.FTSClientErrorCode.VideosQuotaExceeded ||
                        uploadRes?.Result == FTS.FTSClientErrorCode.VideoTooLong)
                    {

                        // navigate to web if user has active licesne
                        if (hasFBCLicense)
                        {
                            NavigateFlashbackConnect();
                        }
                        // if user has temporary license navigate to upgrade link
                        else if (fbProductInfo.IsLicenseLimited)
                        {
                            GoToUpgradeLink(commonSettings, fbProductInfo.LicenseKey);
                        }
                        // if no license navigate to account genlink2co.aspx
                        else
                        {
                            GoToAccount2CoLink(fbProductInfo.LicenseKey);
                        }



                        cancelAction = true;
                    }
                }
            });
            dialog.ShowDialog();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

        }

        /// <summary>
        /// Builds the store URL on the localized site. An empty LocalizationCulture falls back to
        /// "EN", and the value is then lower-cased, so "DE" becomes "de" before it is passed to
        /// FBConst.PrimeUrlLang. The license key is appended as l6 only when it is present.
        /// </summary>
        private static void GoToUpgradeLink(FBCommonSettings commonSettings, string licenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var lang = commonSettings.LocalizationCulture;

            if (String.IsNullOrEmpty(lang)) lang = "EN";
            lang = lang.ToLower();

            var url = $"{FBConst.PrimeUrlLang(lang)}/express/store/?refer=fbex7fbcupload";
            if (!String.IsNullOrEmpty(licenseKey))
            {
                url += $"&l6={licenseKey}";
            }

            BBUtils.NavigateWeb(url);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Follows the same pattern as GoToUpgradeLink but with no language; the key goes into lkey
        /// only when it is not empty.
        /// </summary>
        private static void GoToAccount2CoLink(string licenseKey)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var url = $"{FBConst.AccountUrl}/genlink2co.aspx?p1=fbex7connect";
            if (!String.IsNullOrEmpty(licenseKey))
            {
                url += $"&lkey={licenseKey}";
            }

            BBUtils.NavigateWeb(url);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region api to ftsagent
        /// <summary>
        /// This function simply adds all necessary items to the args which will be transferred to Ftsuploadagent.
        /// </summary>
        public FTSIPCAddFile UploadVideo(string movie_guid, string fileTitle, string origMovieFileName, string replaceMovieGuid, FTS.FBCPublicity shared, int fps, string videoPath, string title, string description, int Width, int Height, int Duration, string folderPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The target NodePath is "Movies/" plus the file's name, so two local files with the
            // same name map to the same node. DeleteOnComplete is true while DeleteTDFOnComplete
            // is false, unlike thumbnails and previews, which set both to true.
            FTSUploadAgent.FTSIPCFile message = new FTSUploadAgent.FTSIPCFile
            {
                FilePath = videoPath,
                FileTitle = fileTitle,
                NodePath = "Movies/" + System.IO.Path.GetFileName(videoPath),
                FTSWebServiceURL = $"{FBUtils.FBConst.FBConnectUrl}/FTS/FTSWebService.asmx",
                UserName = this.fbcSettings.Email,
                UserPassword = this.fbcSettings.Token,
                DeleteOnComplete = true,
                DeleteTDFOnComplete = false,
                Metadata = new FTS.FTSClientMetadata
                {
                    Type = "Movie",
                    SubType = "MP4",
                    Guid = movie_guid,
                    Title = title,
                    Description = description,
                    Width = Width,
                    Height = Height,
                    Duration = Duration,
                    Shared = shared,
                    FPS = fps,
                    OriginalFileName = origMovieFileName,
                    ReplaceMovieGuid = replaceMovieGuid,
                    FolderPath = folderPath
                }
            };

            // Preset to ServerError so that a missing reply, such as none arriving within the
            // 10-second wait, still returns a non-null result. ShowUploadErrorMessage has no
            // ServerError case and shows the undefined-error text for it.
            FTSIPCAddFile uploadRes = new FTSIPCAddFile { Result = FTS.FTSClientErrorCode.ServerError };

            var mngRes = ipcManager.SendObject((int)FBUtils.FBIPCMessageTypes.FTSAddFile, message, FBUtils.FBConst.IPCFTSUploadAgentName, true, TimeSpan.FromSeconds(10));

            if (mngRes != null)
            {
                uploadRes = mngRes.MessageAs<FTSUploadAgent.FTSIPCAddFile>();
            }



            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", uploadRes?.Result);

            return uploadRes;
        }

        /// <summary>
        /// Builds the same request shape as UploadVideo, but under "Thumbnails/", titled with the
        /// file name, and with only Type and Guid in the metadata.
        /// </summary>
        public FTSIPCAddFile UploadMovieThumbnail(string movie_guid, string thumbnailPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FTSUploadAgent.FTSIPCFile message = new FTSUploadAgent.FTSIPCFile
            {
                FilePath = thumbnailPath,
                FileTitle = System.IO.Path.GetFileName(thumbnailPath),
                NodePath = "Thumbnails/" + System.IO.Path.GetFileName(thumbnailPath),
                FTSWebServiceURL = $"{FBUtils.FBConst.FBConnectUrl}/FTS/FTSWebService.asmx",
                UserName = this.fbcSettings.Email,
                UserPassword = this.fbcSettings.Token,
                DeleteOnComplete = true,
                DeleteTDFOnComplete = true,
                Metadata = new FTS.FTSClientMetadata
                {
                    Type = "Thumbnail",
                    Guid = movie_guid
                }
            };

            FTSIPCAddFile uploadRes = new FTSIPCAddFile { Result = FTS.FTSClientErrorCode.ServerError };

            var mngRes = ipcManager.SendObject((int)FBUtils.FBIPCMessageTypes.FTSAddFile, message, FBUtils.FBConst.IPCFTSUploadAgentName, true, TimeSpan.FromSeconds(10));

            if (mngRes != null)
            {
                uploadRes = mngRes.MessageAs<FTSUploadAgent.FTSIPCAddFile>();
            }


            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", uploadRes?.Result);

            return uploadRes;
        }

        /// <summary>
        /// Same as UploadMovieThumbnail except that the node folder is "Previews/" and the metadata
        /// Type is "Preview".
        /// </summary>
        public FTSIPCAddFile UploadMoviePreview(string movie_guid, string previewPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            FTSUploadAgent.FTSIPCFile message = new FTSUploadAgent.FTSIPCFile
            {
                FilePath = previewPath,
                FileTitle = System.IO.Path.GetFileName(previewPath),
                NodePath = "Previews/" + System.IO.Path.GetFileName(previewPath),
                FTSWebServiceURL = $"{FBUtils.FBConst.FBConnectUrl}/FTS/FTSWebService.asmx",
                UserName = this.fbcSettings.Email,
                UserPassword = this.fbcSettings.Token,
                DeleteOnComplete = true,
                DeleteTDFOnComplete = true,
                Metadata = new FTS.FTSClientMetadata
                {
                    Type = "Preview",
                    Guid = movie_guid
                }
            };

            FTSIPCAddFile uploadRes = new FTSIPCAddFile { Result = FTS.FTSClientErrorCode.ServerError };

            var mngRes = ipcManager.SendObject((int)FBUtils.FBIPCMessageTypes.FTSAddFile, message, FBUtils.FBConst.IPCFTSUploadAgentName, true, TimeSpan.FromSeconds(10));

            if (mngRes != null)
            {
                uploadRes = mngRes.MessageAs<FTSUploadAgent.FTSIPCAddFile>();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", uploadRes?.Result);

            return uploadRes;
        }

        #endregion

        /// <summary>
        /// The only awaited step is the optional re-authentication; navigation happens afterwards
        /// in every branch.
        /// </summary>
        public async Task NavigateFlashbackConnectTryToConnectIfNeeded(FBIPCFBProductInfo fbProductInfo, FBSecureSettings secureSettings)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // if email is empty no need to auth with FBC site, it won't show any user data that way, we need email at least
            if (!String.IsNullOrEmpty(fbcSettings.Email))
            {
                bool isAuthenticationNeeded = false;

                // if current settings indicate to a guest profile but there's a FBC license, try to connect to FBC site
                if (fbcSettings.IsGuest)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Guest account, check if there's a FBC license");

                    // A reply that is missing or cannot be read as FBIPCFBCLicense counts as no
                    // license. The hub is given 5 seconds to answer.
                    var fbcLicense = ipcManager.Send((int)FBUtils.FBIPCMessageTypes.GetFBCLicense, null, FBUtils.FBConst.IPCHubName, false, TimeSpan.FromSeconds(5))?.MessageAs<FBUtils.FBIPCFBCLicense>();

                    if (fbcLicense != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "FBC license exists, try connecting to FBC");
                        isAuthenticationNeeded = true;

                    }
                    else {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "No FBC license exists, proceed as guest");
                    }
                }
                else
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Not a guest account, proceed with existing credentials");

                }
                // else just proceed as always

                if (isAuthenticationNeeded)
                {
                    var fbcClient = new FBCClient(this.ipcManager, fbProductInfo, secureSettings);
                    // A false result is only logged; the navigation below still runs with the
                    // current fbcSettings values.
                    var res = await fbcClient.AuthenticateFBConnect();
                    if (!res)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "fbcClient.AuthenticateFBConnect returned false");

                    }
                }
            }
            else
            {
                // With no email nothing is attempted, and NavigateFlashbackConnect then shows the
                // empty-account dialog instead of opening a page.
                BBLog.Info(MethodBase.GetCurrentMethod(), "No auth data yet, try connecting to FBC");

            }

            // if user is not guest or FBC license doesn't exist natvate FBC site
            // if user is guest but there's a FBC license,  FBC client should be authenticated in advance, we don't want to continue if FBC site couldn't be reached
            this.NavigateFlashbackConnect();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Opens the service home page with the query from URLLoginParam, giving the base URL plus
        /// "?_aid=...&amp;_tid=...". An empty email shows an information dialog instead.
        /// </summary>
        public void NavigateFlashbackConnect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter FBC account: {0}", fbcSettings.Email);

            // this helps to avoid annoying situation where user is logged out from the web
            if (String.IsNullOrEmpty(fbcSettings.Email))
            {
                BBCustomControlsNew.BBDialog.Show(Resources.Nothing_to_show_in_Flashback_Connect_yet, Resources.Flashback_Connect, BBMessageBoxButtons.OK);

            }
            else {

                BBUtils.NavigateWeb(FBConst.FBConnectUrl + "?" + URLLoginParam);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

    }
}

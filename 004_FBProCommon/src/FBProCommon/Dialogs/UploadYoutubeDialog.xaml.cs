/*
 * Exports the current video to a temporary file and uploads it to YouTube under the user's Google
 * account, driving the dialog through the stages of the Stage enum. On load, Init checks the
 * stored token in the background and either shows the upload options or asks the user to connect
 * through browser sign-in, which stores a new token and calls Init again. Upload runs
 * PrepareVideo, then DoUpload and UploadVideo, which resumes an upload session chunk by chunk; a
 * connection error keeps the session and temp file so a retry can continue. The stage field drives
 * UpdateUI. Background results return to the UI thread through the Dispatcher, and the shared
 * cancellation token is cancelled when the dialog closes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrideVex;
using PrideVex.Social;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProCommon.Data;
using FBUtils;

namespace FBProCommon.Dialogs
{
	public partial class UploadYoutubeDialog : BBDialogBase
	{
		/// <summary>
		/// Each value selects which panel UpdateUI shows; the values before SavingVideo belong to
		/// the main grid, the rest to the uploading grid.
		/// </summary>
		enum Stage
		{
			Connect,
			Connecting,
			Init,
			InitRetry,
			Main,
			SavingVideo,
			Uploading,
			UploadingRetry,
			Complete,
		}

		/// <summary>
		/// Created once for the dialog's whole life and cancelled only in OnClosing, so it stops
		/// the auth, export and upload work when the window closes.
		/// </summary>
		CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

		Stage stage;
		string uploadTitle;

		readonly FBSecureSettings secureSettings;
		readonly ExportParams exportParams;
		string uploadFilePath;

		/// <summary>
		/// Kept between calls so a retry after a connection error resumes the same session; cleared
		/// only when UploadVideo is called with clearSession true.
		/// </summary>
		PrideVex.VideoUploadSession uploadSession;
		/// <summary>
		/// Written by the background upload through out parameters and read on the UI thread by
		/// DoUpload to tell a retryable connection failure from a hard failure.
		/// </summary>
		bool uploadConnectionError = false;

		public UploadYoutubeDialog(Window owner, string uploadTitle, FBSecureSettings secureSettings, ExportParams exportParams)
		{
			InitializeComponent();
			this.Owner = owner;

			this.secureSettings = secureSettings;
			this.exportParams = exportParams;
			// Export progress is raised off the UI thread; the handler marshals it to the progress
			// bar.
			this.exportParams.ProgressEvent += this.ExportParams_ProgressEvent;

			this.uploadTitle = uploadTitle;
			this.edtTitle.Text = uploadTitle;
			this.lblVideoTitle.Text = uploadTitle;
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			this.btnClose.Click += this.btnCancel_Click;
		}

		private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.WindowStartupLocation = WindowStartupLocation.Manual;
			// Only Top is set, centring the dialog vertically over its owner; it needs
			// ActualHeight, so it runs in Loaded after layout.
			this.Top = Owner.Top + (Owner.ActualHeight - this.ActualHeight) / 2;
			
			Init();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void OnClosing(object sender, CancelEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Cancelling first stops any running export or upload before the temporary file it
			// uses is deleted.
			this.cancellationTokenSource.Cancel();
			BBUtils.TryDeleteFile(uploadFilePath);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void UpdateUI()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// SavingVideo, Uploading, UploadingRetry and Complete swap the whole view to the
			// uploading grid; each other stage shows one sub-grid inside the main grid.
			bool uploadingVisible = stage == Stage.SavingVideo || stage == Stage.Uploading || stage == Stage.UploadingRetry || stage == Stage.Complete;

			gridMain.Visibility = !uploadingVisible ? Visibility.Visible : Visibility.Collapsed;
			gridUploading.Visibility = uploadingVisible ? Visibility.Visible : Visibility.Collapsed;

			gridInit.Visibility = stage == Stage.Init ? Visibility.Visible : Visibility.Collapsed;
			gridConnect.Visibility = stage == Stage.Connect ? Visibility.Visible : Visibility.Collapsed;
			gridConnecting.Visibility = stage == Stage.Connecting ? Visibility.Visible : Visibility.Collapsed;
			gridInitRetry.Visibility = stage == Stage.InitRetry ? Visibility.Visible : Visibility.Collapsed;
			gridOptions.Visibility = stage == Stage.Main ? Visibility.Visible : Visibility.Collapsed;

			gridProgress.Visibility = (stage == Stage.SavingVideo || stage == Stage.Uploading) ? Visibility.Visible : Visibility.Collapsed;
			gridUploadingRetry.Visibility = stage == Stage.UploadingRetry ? Visibility.Visible : Visibility.Collapsed;
			gridComplete.Visibility = stage == Stage.Complete ? Visibility.Visible : Visibility.Collapsed;

			switch (stage)
			{
				case Stage.Main:
					// The description is reset to the default text each time the Main stage is
					// shown.
					edtDescription.Text = String.Format(Properties.Resources.Created_with_p, FBConst.AppNameLong);
					break;
				case Stage.SavingVideo:
					lblUpload.Text = Properties.Resources.Saving_video_d;
					lblProgressSize.Visibility = Visibility.Hidden;
					pbProgress.Value = 0;
					break;
				case Stage.Uploading:
					lblUpload.Text = Properties.Resources.Uploading_d;
					// The size text stays empty until the first uploaded chunk reports its offset.
					lblProgressSize.Text = "";
					lblProgressSize.Visibility = Visibility.Visible;
					pbProgress.Value = 0;
					break;
				case Stage.Complete:
					// If there is no session, the link ends without a video id.
					edtUploadVideoUrl.Text = "https://www.youtube.com/watch?v=" + this.uploadSession?.VideoId;
					break;
				default:
					break;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.Close();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void btnConnect_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			this.StartAuthWithBrowser();
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void StartAuthWithBrowser()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.stage = Stage.Connecting;
			this.UpdateUI();


			var scopes = new string[]{"openid", "https://www.googleapis.com/auth/userinfo.profile", "https://www.googleapis.com/auth/userinfo.email", "https://www.googleapis.com/auth/youtube.upload"};
			var authData = new AuthInBrowserGoogleData(FBConst.FBGoogleClientId, scopes);
			// The sign-in URL is shown so the user can copy it with btnCopyUrl if the browser does
			// not open.
			edtConnectUrl.Text = authData.url;

			Task.Run(() =>
			{
				try
				{
					// Blocking on Result is confined to the worker thread; any failure, including
					// cancellation on close, is logged and yields null.
					return GoogleClient.AuthenticateInBrowser(FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret, FBConst.PrimeUrl + "/google-auth-success/", authData, cancellationTokenSource.Token).Result;
				}
				catch (Exception ex)
				{
					BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
				}
				return null;
			}).ContinueWith((t) => this.Dispatcher.Invoke(() =>
			{
				if (t.Result != null)
				{
					this.secureSettings.GoogleYoutubeAuth = new FBAuthToken() { Access = t.Result.AccessToken, Refresh = t.Result.RefreshToken };
					this.secureSettings.Save(BBHardwareId.Value.ToString(), false);
				}

				Activate();
				// This checks the stored token rather than the new result, so a failed sign-in
				// with an older token still in settings goes on to Init.
				if (this.secureSettings.GoogleYoutubeAuth != null)
				{
					this.Init();
				}
				else
				{
					this.stage = Stage.Connect;
					this.UpdateUI();
				}
			})).ConfigureAwait(false);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void Init()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (this.secureSettings.GoogleYoutubeAuth == null)
			{
				this.stage = Stage.Connect;
				this.UpdateUI();

				return;
			}

			this.stage = Stage.Init;
			this.UpdateUI();

			bool connectionError = false;
			// Copies are passed by ref so CheckValidity can replace them with a refreshed pair,
			// which is compared with the stored one after the task.
			string access = this.secureSettings.GoogleYoutubeAuth.Access, refresh = this.secureSettings.GoogleYoutubeAuth.Refresh;

			Task.Run(() =>
			{
				try
				{
					// connectionError is a captured local set either by the out parameter or by
					// the catch below, and read in the continuation.
					return GoogleClient.CheckValidity(ref access, ref refresh, FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret, out connectionError).Result;
				}
				catch (WebException x)
				{
					BBLog.Exception(MethodBase.GetCurrentMethod(), x);
					// Only a no-internet error leads to InitRetry; any other failure falls through
					// to null and the Connect stage, asking the user to sign in again.
					if (x.IsNoInternetError())
					{
						connectionError = true;
					}
				}
				catch (Exception x)
				{
					BBLog.Exception(MethodBase.GetCurrentMethod(), x);
				}
				return null;
			}).ContinueWith((t) => this.Dispatcher.Invoke(() =>
			{
				if (t.Result != null)
				{
					// A refreshed pair is saved as the upload's AuthUpdateEvent does, so the upload uses it.
					if (access != this.secureSettings.GoogleYoutubeAuth.Access)
					{
						this.secureSettings.GoogleYoutubeAuth = new FBAuthToken() { Refresh = refresh, Access = access };
						this.secureSettings.Save(BBHardwareId.Value.ToString());
					}
					this.UpdateUserInfo(t.Result);
					this.stage = Stage.Main;
				}
				else if (connectionError)
				{
					this.stage = Stage.InitRetry;
				}
				else
				{
					this.stage = Stage.Connect;
				}

				this.UpdateUI();
			})).ConfigureAwait(false);


			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void UpdateUserInfo(UserInfoResult userInfo)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			try
			{
				// The picture loads from the account's URL; a bad URL throws here and is only
				// logged, so the account name is still shown below.
				BitmapImage picture = new BitmapImage();
				picture.BeginInit();
				picture.UriSource = new Uri(userInfo.PictureUrl);
				picture.EndInit();

				this.brushAccountImage.ImageSource = picture;
			}
			catch (Exception ex)
			{
				BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
			}

			this.lblAccountName.Text = userInfo.Name;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void bntSignOut_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (this.secureSettings.GoogleYoutubeAuth != null)
			{
				// Revocation runs synchronously on the UI thread and its outcome is not checked;
				// the token is cleared either way, so Init then shows the Connect stage.
				using (var client = new GoogleClient())
				{
					client.RevokePermissions(FBConst.FBGoogleClientId, FBConst.FBGoogleClientSecret,
						this.secureSettings.GoogleYoutubeAuth.Refresh, this.secureSettings.GoogleYoutubeAuth.Access, null, null);
				}
			}

			this.secureSettings.GoogleYoutubeAuth = null;
			this.secureSettings.Save(BBHardwareId.Value.ToString(), false);
			this.Init();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		VideoPrivacy GetPrivacy()
		{
			// Index 1 is Unlisted and 2 is Private; any other index, including 0 or no selection,
			// gives Public.
			if (this.cbxPrivacy.SelectedIndex == 1)
			{
				return VideoPrivacy.Unlisted;
			}
			else if (cbxPrivacy.SelectedIndex == 2)
			{
				return VideoPrivacy.Private;
			}
			else
			{
				return VideoPrivacy.Public;
			}
		}

		void btnUpload_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.stage = Stage.SavingVideo;
			this.UpdateUI();

			this.PrepareVideo().ContinueWith((t) => this.Dispatcher.Invoke(() =>
			{
				// The error box is suppressed when the export stopped because the dialog is
				// closing.
				if (String.IsNullOrEmpty(t.Result) && !this.cancellationTokenSource.IsCancellationRequested)
				{
					BBDialog.Show(Properties.Resources.Failed_saving_file, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
					this.Close();
					return;
				}

				// clearSession is true, so each new upload starts a fresh session.
				this.DoUpload(t.Result, true);
			})).ConfigureAwait(false);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void btnUploadingRetry_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// Reuses the temp file kept after a connection error and, with clearSession false,
			// resumes the existing session.
			this.DoUpload(this.uploadFilePath, false);
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void DoUpload(string path, bool clearSession)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.stage = Stage.Uploading;
			this.UpdateUI();

			this.UploadVideo(path, this.edtTitle.Text, this.edtDescription.Text, this.GetPrivacy(), clearSession).ContinueWith((t) => this.Dispatcher.Invoke(() =>
				  {
					  // A false result without a connection error is a hard failure and closes the
					  // dialog; a connection error moves to UploadingRetry; otherwise the upload
					  // is complete.
					  if (!t.Result && !this.uploadConnectionError)
					  {
						  if (!this.cancellationTokenSource.IsCancellationRequested)
						  {
							  BBDialog.Show(Properties.Resources.Failed_uploading_video, this.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
						  }

						  this.Close();
					  }
					  else
					  {
						  if (this.uploadConnectionError)
						  {
							  this.stage = Stage.UploadingRetry;
						  }
						  else
						  {
							  this.stage = Stage.Complete;
						  }
						  this.UpdateUI();
					  }

					  // The temporary file is kept only in the retry stage, since a retry uploads
					  // from it again.
					  if (this.stage != Stage.UploadingRetry)
					  {
						  BBUtils.TryDeleteFile(this.uploadFilePath);
					  }
				  })).ConfigureAwait(false);

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		void ExportParams_ProgressEvent(object sender, ExportParams.ProgressEventArgs e)
		{
			this.Dispatcher.BeginInvoke(new Action(() =>
			{
				// Setting Value raises pbProgress_ValueChanged, which refreshes the percentage
				// label.
				pbProgress.Maximum = e.Total;
				pbProgress.Value = e.Current;
			}));
		}

		async Task<string> PrepareVideo()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			string file = await Task.Run(() =>
			{
				// The temp file is named after the title plus the export's extension; a failed or
				// cancelled export returns null.
				string filePath = BBUtils.GetTempFile(this.uploadTitle + this.exportParams.FileExtension);
				if (!this.exportParams.Export(filePath, this.cancellationTokenSource.Token))
				{
					filePath = null;
				}

				return filePath;
			});

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", file != null);

			return file;
		}

		private void pbProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// For example, Value 250 with Maximum 1000 gives 100 * 250 / 1000 = 25, shown as 25%.
			this.lblProgressPerc.Text = string.Format("{0}%", (int)(100 * this.pbProgress.Value / this.pbProgress.Maximum));
		}

		private void btnInitRetry_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			this.Init();
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnCopyLink_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			if (!BBUtils.TryCopyToClipboard(edtUploadVideoUrl.Text))
			{
				BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, base.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
			}
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnCopyUrl_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			if (!BBUtils.TryCopyToClipboard(this.edtConnectUrl.Text))
			{
				BBDialog.Show(Properties.Resources.Access_to_the_clipboard_is_being_blocked_by_another_application, base.Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error, this);
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		async Task<bool> UploadVideo(string path, string title, string desc, VideoPrivacy privacy, bool clearSession = true)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			FileInfo fileInfo = new FileInfo(path);
			if (fileInfo == null)
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, file not found");
				return false;
			}

			// Remembered so a retry can upload the same file and so it can be deleted later; the
			// connection flag is reset for this attempt.
			this.uploadFilePath = path;
			this.uploadConnectionError = false;

			using (var client = new GoogleClient())
			{
				// If the client refreshes the token during the upload, the new pair is saved so
				// later sessions and dialogs use it.
				client.AuthUpdateEvent += (auth) =>
				{
					if (auth != null)
					{
						secureSettings.GoogleYoutubeAuth = new FBAuthToken() { Refresh = auth.RefreshToken, Access = auth.AccessToken };
						BBLog.Info(MethodBase.GetCurrentMethod(), "Access token changed, updating secure settings");
						this.secureSettings.Save(BBHardwareId.Value.ToString());
					}
				};
				try
				{
					client.SetAccessToken(null, null, this.secureSettings.GoogleYoutubeAuth.Access);
					// The total size text is computed once and reused for each progress update.
					string totalLengthStr = BBUtils.GetSizeFormatted(fileInfo.Length);
					if (clearSession)
					{
						this.uploadSession = null;
					}

					bool res = await Task.Run(() =>
					{
						BBLog.Info(MethodBase.GetCurrentMethod(), "UploadVideo task enter");

						// A new session is started only when none is kept, which is how a retry
						// resumes instead of restarting.
						if (this.uploadSession == null)
						{
							this.uploadSession = client.InitVideoUpload(path, title, desc, privacy);
						}
						// Each VideoUpload call sends more of the file and returns the session
						// with its new StartOffset; the loop ends on completion, cancellation or a
						// null session.
						while (this.uploadSession != null && this.uploadSession.State != VideoSessionState.Complete &&
							!this.cancellationTokenSource.IsCancellationRequested)
						{
							var ses = client.VideoUpload(this.uploadSession, path, out this.uploadConnectionError, this.cancellationTokenSource.Token);
							// On a connection error the previous session is left in place, so the
							// retry continues from its offset.
							if (this.uploadConnectionError)
							{
								break;
							}
							this.uploadSession = ses;

							if (this.uploadSession == null || this.uploadSession.State == VideoSessionState.Init)
							{
								break;
							}

							// Values are copied into locals so the queued UI update shows this
							// iteration's progress; e.g. an offset of 50 MB of a 200 MB file puts
							// the bar at 25%.
							string uploadedLengthStr = BBUtils.GetSizeFormatted(this.uploadSession.StartOffset, fileInfo.Length);
							long completedLength = this.uploadSession.StartOffset;
							Dispatcher.BeginInvoke(new Action(() =>
							{
								this.pbProgress.Maximum = fileInfo.Length;
								this.pbProgress.Value = completedLength;
								this.lblProgressSize.Text = uploadedLengthStr + " / " + totalLengthStr;
							}));
						}

						// A session still in Init gives false; a Complete session is finalised by
						// FinishVideoUpload, whose result and connection flag decide the outcome;
						// any other state, such as after cancellation, is cancelled on the server.
						if (this.uploadSession != null && !this.uploadConnectionError)
						{
							bool result = this.uploadSession.State != VideoSessionState.Init;

							if (this.uploadSession.State == VideoSessionState.Complete)
							{
								result = client.FinishVideoUpload(this.uploadSession, title, desc, privacy, out this.uploadConnectionError);
							}
							else
							{
								client.CancelVideoUpload(this.uploadSession);
							}
							return result;
						}

						BBLog.Info(MethodBase.GetCurrentMethod(), "UploadVideo task exit with false");
						// Reached for a null session or a connection error; DoUpload reads
						// uploadConnectionError to choose between the retry stage and failure.
						return false;
					});

					BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
					return res;
				}
				catch (Exception e)
				{
					// Any exception, such as a missing stored token, is logged and the method
					// falls through to return false.
					BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block");
					BBLog.Exception(MethodBase.GetCurrentMethod(), e);
				}
			}

			BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit with false");
			return false;
		}
	}
}

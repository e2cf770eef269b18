/*
 * Modal dialog that lists the uploads held by an FTSUploadManager and lets the user copy or open
 * their links or clear them all. The manager goes into a dependency property before
 * InitializeComponent loads the XAML, which binds to its UploadItems. The copy and open handlers
 * recover the clicked FTSUploadItem from the DataContext of the hyperlink's parent element and log
 * an error when none is found. Clear all is delegated to the manager itself. Show blocks until the
 * window closes and discards the dialog result.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProCommon.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static FBProCommon.Properties.Resources;

namespace FBProCommon.Dialogs
{
	/// <summary>
	/// Interaction logic for FTSUploadsDialog.xaml
	/// </summary>
	public partial class FTSUploadsDialog : BBDialogBase
	{
		#region Public variables

		/// <summary>
		/// The registered name must stay "ftsUploadManager", because the list binds to
		/// ftsUploadManager.UploadItems.
		/// </summary>
		public readonly static DependencyProperty ftsUploadManagerProperty = DependencyProperty.Register("ftsUploadManager", typeof(FTSUploadManager), typeof(FTSUploadsDialog));
		public FTSUploadManager ftsUploadManager
		{
			get { return (FTSUploadManager)GetValue(ftsUploadManagerProperty); }
			set { SetValue(ftsUploadManagerProperty, value); }
		}

		#endregion

		#region Constructors

		public FTSUploadsDialog(Window owner, FTSUploadManager ftsUploadManager)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.Owner = owner;
			this.ftsUploadManager = ftsUploadManager;
			InitializeComponent();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		#endregion

		#region Base class overrides

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			this.btnClose.Click += (sender, e) =>
			{
				this.DialogResult = false;
			};
		}

		#endregion

		#region Event handlers

		private void hlCopyLink_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Get the FTSUploadItem containing selected control
			FTSUploadItem item = (sender as Hyperlink)?.Parent is FrameworkElement parentControl ? parentControl.DataContext as FTSUploadItem : null;
			if (item != null)
			{
				// Copy link to clipboard
				if(BBUtils.TryCopyToClipboard(item.FileUrl))
				{
					// Show message 
					BBDialog.Show(Link_copied_to_the_clipboard, FBUtils.FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Success, this);
				}
				else
				{
					// Show message 
					BBDialog.Show(Access_to_the_clipboard_is_being_blocked_by_another_application, FBUtils.FBConst.AppNameFriendly, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning, this);
				}
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting FTSUploadItem from context");
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void hlOpenLink_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Get the FTSUploadItem containing selected control
			FTSUploadItem item = (sender as Hyperlink)?.Parent is FrameworkElement parentControl ? parentControl.DataContext as FTSUploadItem : null;
			if (item != null)
			{
				// Open link 
				BBUtils.NavigateWeb(item.FileUrl + "&" + ftsUploadManager.URLLoginParam);
			}
			else
			{
				BBLog.Error(MethodBase.GetCurrentMethod(), "Failed getting FTSUploadItem from context");
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void hlTooSkewLink_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// Open too skew link 
			BBUtils.NavigateWeb("https://www.makeuseof.com/tag/3-reasons-windows-computer-loses-time-date/");

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			this.DialogResult = true;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

        private void btnClearAll_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The manager is the caller's instance, not a copy, so clearing affects the caller's
            // upload list as well as this view.
            this.ftsUploadManager.ClearAllUploads();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        #endregion

        #region Public methods

        public static void Show(Window owner, FTSUploadManager ftsUploadManager)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			var dialog = new FTSUploadsDialog(owner, ftsUploadManager);
			// The result of ShowDialog is not returned, so callers cannot tell how the window was
			// closed.
			dialog.ShowDialog();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		#endregion
	}
}

/*
 * Shows a modal confirmation dialog for removing filler words and reports whether the user
 * confirmed. The static Show builds the dialog with its owner and data, runs it modally and
 * returns true only when the remove button set DialogResult to true. The close button sets it to
 * false. One license check picks both the credits label text and where its hyperlink leads.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.Properties;
using FBUtils;

// ReSharper disable once CheckNamespace
namespace FBProEditorUI.Dialogs
{
	public partial class AIFillerWordsRemovalDialog : BBDialogBase
	{
		public MainParams MainParams { get; }
		public CreditsData CreditsData { get; }

		private readonly App app = (App) Application.Current;

		public AIFillerWordsRemovalDialog(Window owner, MainParams mainParams, CreditsData creditsData)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			MainParams = mainParams;
			CreditsData = creditsData;
			// InitializeComponent must run before Init, because Init writes to lblMoreCredits,
			// which exists only once the markup is loaded.
			InitializeComponent();
			Owner = owner;
			Init();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Setting DialogResult closes the modal dialog, so Show returns false.
			btnClose.Click += (sender, e) =>
			{
				DialogResult = false;
			};
		}

		private void btnRemoveFillerWords_Click(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult to true ends ShowDialog with true, which Show reports as
			// confirmation.
			DialogResult = true;
		}

		private void Init()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			lblMoreCredits.Text = FBCommon.IsLicenseLimited ? Properties.Resources.Upgrade_for_more : Properties.Resources.Buy_credits;

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void hlMoreCredits_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// This uses the same license test as Init, so the link matches the label text the user
			// saw.
			if (FBCommon.IsLicenseLimited)
				FBCommon.GoToUpgradeLink("fbex7aifillerwordsremoval");
			else
				FBCommon.GoToBuyMoreCreditsLink();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public static bool Show(Window owner, MainParams mainParams, CreditsData creditsData)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// ShowDialog returns a nullable bool, and comparing it with true counts a null result
			// as not confirmed.
			bool Show = new AIFillerWordsRemovalDialog(owner, mainParams, creditsData).ShowDialog() == true;
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Show);
			return Show;
		}
	}
}

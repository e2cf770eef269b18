/*
 * Shows a modal dialog where the user picks a target language for translating all subtitles. Init
 * fills the language list from the supported languages and disables those the subtitles already
 * contain. The user's choice is held in SelectedLangItem. Show hands that choice back only when
 * the continue button closed the dialog with true. The credits label and its hyperlink follow the
 * same license check.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBProEditorUI.Properties;

// ReSharper disable once CheckNamespace

namespace FBProEditorUI.Dialogs
{
	public partial class AutoTranslateSubtitlesDialog : BBDialogBase
	{
		/// <summary>
		/// This is a dependency property so WPF binding can write the chosen language into it. Show
		/// reads it after the dialog closes.
		/// </summary>
		public static readonly DependencyProperty SelectedLangItemProperty = DependencyProperty.Register(nameof(SelectedLangItem), typeof(FBLanguageItem), typeof(AutoTranslateSubtitlesDialog));
		public FBLanguageItem SelectedLangItem
		{
			get => (FBLanguageItem) GetValue(SelectedLangItemProperty);
			set => SetValue(SelectedLangItemProperty, value);
		}

		public SubtitlesData SubtitlesData { get; }
		public CreditsData CreditsData { get; }

		public AutoTranslateSubtitlesDialog(Window owner, SubtitlesData subtitlesData, CreditsData creditsData)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			SubtitlesData = subtitlesData;
			CreditsData = creditsData;
			InitializeComponent();
			Owner = owner;
			Init();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			btnClose.Click += (sender, e) =>
			{
				DialogResult = false;
			};
		}

		private void btnContinue_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void Init()
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			lblSubtitlesMoreCredits.Text = FBUtils.FBCommon.IsLicenseLimited ? Properties.Resources.Upgrade_for_more : Properties.Resources.Buy_credits;

			// Puts the subtitles' current language into the localized heading.
			lblLanguage.Text = string.Format(Properties.Resources.Translate_all_subtitles_to_p, SubtitlesData.Language.ToString());
			var usedLanguages = SubtitlesData.GetLanguages();
			// Select runs lazily: the clones and IsEnabled flags are built when the combo box
			// enumerates ItemsSource, and again on each later enumeration.
			var langArr = FBLanguages.Supported.Select(x =>
			{
				// IsEnabled is set on the result of Clone, not on the entry held in
				// FBLanguages.Supported.
				var item = (FBLanguageItem) x.Clone();
				// Languages already used by the subtitles are disabled. For example, if the
				// subtitles contain English and French, those two entries show but can't be
				// chosen. The match uses FBLanguageItem's Equals.
				item.IsEnabled = !usedLanguages.Any(y => x.Equals(y));
				return item;
			});
			cbxLanguages.ItemsSource = langArr;
			
			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		private void hlSubtitlesMoreCredits_Click(object sender, RoutedEventArgs e)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

			// This is the same license test as in Init, so the link matches the label text.
			if (FBUtils.FBCommon.IsLicenseLimited)
				FBUtils.FBCommon.GoToUpgradeLink("fbex7subtitles");
			else
				FBUtils.FBCommon.GoToBuyMoreCreditsLink();

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
		}

		public static bool Show(Window owner, SubtitlesData subtitlesData, CreditsData creditsData, out FBLanguageItem langItem)
		{
			BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
			// The out value stays null unless the dialog was confirmed.
			langItem = null;
			var dialog = new AutoTranslateSubtitlesDialog (owner, subtitlesData, creditsData);
			// A null ShowDialog result counts as cancelled, as does false.
			var showDialog = dialog.ShowDialog() == true;
			if (showDialog)
			{
				langItem = dialog.SelectedLangItem;
			}

			BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", showDialog);
			return showDialog;
		}
	}
}

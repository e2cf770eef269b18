/*
 * Modal dialog for choosing an audio source, a spoken language and an optional translation
 * language before subtitles are generated. The static Show asks SubtitlesData for audio items. If
 * there are none, it shows a message and returns false. Otherwise it runs the dialog, and on OK it
 * copies the selected source and both combo box choices into out parameters. Init fills each
 * language combo box with a leading non-language entry followed by the language lists, and selects
 * the first source. UpdateSelectedLanguage runs on language changes. It pushes the chosen language
 * onto every source item and recomputes SubtitlesWithTranslate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using FBUtils;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for GenerateSubtitlesDialog.xaml
    /// </summary>
    public partial class GenerateSubtitlesDialog : BBDialogBase
    {
        public SubtitlesData SubtitlesData { get; private set; }
        public CreditsData CreditsData { get; private set; }
        public IEnumerable<SubtitlesSourceItem> SubtitleAudioItems { get; private set; }

        public SubtitlesSourceItem SelectedSourceItem
        {
            get { return (SubtitlesSourceItem)GetValue(SelectedSourceItemProperty); }
            set { SetValue(SelectedSourceItemProperty, value); }
        }

        /// <summary>
        /// A dependency property, so it supports binding and change notification; Init seeds it
        /// with the first source item.
        /// </summary>
        public static readonly DependencyProperty SelectedSourceItemProperty =
            DependencyProperty.Register("SelectedSourceItem", typeof(SubtitlesSourceItem), typeof(GenerateSubtitlesDialog));

        public bool SubtitlesWithTranslate
        {
            get { return (bool)GetValue(SubtitlesWithTranslateProperty); }
            set { SetValue(SubtitlesWithTranslateProperty, value); }
        }

        /// <summary>
        /// True only when a translation language is chosen and it differs from the spoken language;
        /// UpdateSelectedLanguage recomputes it.
        /// </summary>
        public static readonly DependencyProperty SubtitlesWithTranslateProperty =
            DependencyProperty.Register("SubtitlesWithTranslate", typeof(bool), typeof(GenerateSubtitlesDialog));

        App app = (App)Application.Current;

        public GenerateSubtitlesDialog(System.Windows.Window owner, SubtitlesData subtitlesData, CreditsData creditsData, IEnumerable<SubtitlesSourceItem> subtitleAudioItems)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Assigned before InitializeComponent and Init, because Init reads SubtitleAudioItems.
            SubtitlesData = subtitlesData;
            CreditsData = creditsData;
            SubtitleAudioItems = subtitleAudioItems;

            InitializeComponent();
            Owner = owner;

            Init();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            btnClose.Click += (sender, e) => {
                DialogResult = false;
            };
        }

        /// <summary>
        /// The OK path: a true DialogResult is what Show treats as acceptance.
        /// </summary>
        private void btnGenerateAutoSubtitles_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // FirstOrDefault would give null for an empty list, but Show never builds the dialog
            // when there are no items.
            SelectedSourceItem = SubtitleAudioItems.FirstOrDefault();

            lblSubtitlesMoreCredits.Text = FBCommon.IsLicenseLimited ? Properties.Resources.Upgrade_for_more : Properties.Resources.Buy_credits;

            // Index 0 is a plain resource string, not an FBLanguageItem, so the later "as
            // FBLanguageItem" casts yield null for it; null stands for auto-detect.
            cbxLanguage.Items.Add(Properties.Resources.Auto_detect);
            foreach (var language in FBLanguages.Transcription)
            {
                cbxLanguage.Items.Add(language);
            }
            cbxLanguage.SelectedIndex = 0;

            // Likewise, index 0 here yields a null translation item, meaning keep the spoken
            // language.
            cbxTranscriptionLanguage.Items.Add(Properties.Resources.Same_as_spoken_language);
            foreach (var language in FBLanguages.Translate)
            {
                cbxTranscriptionLanguage.Items.Add(language);
            }
            cbxTranscriptionLanguage.SelectedIndex = 0;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void hlSubtitlesMoreCredits_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (FBCommon.IsLicenseLimited)
            {
                // With a limited license the link leads to an upgrade; otherwise it leads to
                // buying more credits, matching the label text set in Init.
                FBCommon.GoToUpgradeLink("fbex7subtitles");
            }
            else
            {
                FBCommon.GoToBuyMoreCreditsLink();
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedLanguage();
        }

        private void UpdateSelectedLanguage()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Null when the auto-detect entry is selected.
            var audioLangItem = cbxLanguage.SelectedItem as FBLanguageItem;
            if (audioLangItem != null)
            {
                // Transcription
                audioLangItem = FBLanguages.GetSupportedLanguageFromWindowsCode(audioLangItem.WindowsCode);
            }

            var translateLangItem = cbxTranscriptionLanguage.SelectedItem as FBLanguageItem;

            foreach (var item in SubtitleAudioItems)
            {
                // The translation language wins over the spoken language. If both are null, every
                // item gets a null language.
                item.SelectedLanguage = translateLangItem ?? audioLangItem;
            }

            // Examples: with auto-detect and French selected, the first clause is true. With a
            // translation language whose short Windows code matches the spoken one, the result is
            // false. With "same as spoken" selected, translateLangItem is null, so the result is
            // always false.
            SubtitlesWithTranslate = (translateLangItem != null && audioLangItem == null) ||
                                     (translateLangItem != null && audioLangItem != null && FBLanguages.GetShortWindowsCode(audioLangItem?.WindowsCode) != FBLanguages.GetShortWindowsCode(translateLangItem?.WindowsCode));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool Show(System.Windows.Window owner, SubtitlesData subtitlesData, CreditsData creditsData, out SubtitlesSourceItem sourceItem, out FBLanguageItem langItem, out FBLanguageItem translateLangItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            sourceItem = null;
            langItem = null;
            translateLangItem = null;

            // Count() below enumerates the sequence before the dialog enumerates it again.
            var sourceItems = subtitlesData.CreateSubtitleAudioItems();
            if (sourceItems.Count() == 0)
            {
                BBDialog.Show(Properties.Resources.Flashback_needs_a_voice_track_to_generate_subtitles,
                              Properties.Resources.Auto_Generate_Subtitles_2);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, no audio items");
                return false;
            }

            var dialog = new GenerateSubtitlesDialog(owner, subtitlesData, creditsData, sourceItems);

            // ShowDialog returns bool?, so a null result counts as cancel along with false.
            var result = dialog.ShowDialog() == true;
            if (result)
            {
                sourceItem = dialog.SelectedSourceItem;
                // These are the raw combo box selections, null for the two leading entries, not
                // the mapped items assigned to the sources.
                langItem = dialog.cbxLanguage.SelectedItem as FBLanguageItem;
                translateLangItem = dialog.cbxTranscriptionLanguage.SelectedItem as FBLanguageItem;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
    }
}

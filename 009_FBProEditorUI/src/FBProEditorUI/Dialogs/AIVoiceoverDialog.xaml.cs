/*
 * Shows a modal picker for an AI voice and an optional translation language. Show builds the
 * dialog, and the constructor stores the parameters and calls Init, which fills the language combo
 * box and then the voice list through UpdateVoices. Each change of language rebuilds the voice
 * list and resets the selection to its first voice. Row buttons start or stop a voice preview
 * through MainParams.AIVoiceover. After the dialog closes, Show always stops playback and reads
 * the chosen voice and language from the dialog's properties and controls.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for AIVoiceoverDialog.xaml
    /// </summary>
    public partial class AIVoiceoverDialog : BBDialogBase
    {
        /// <summary>
        /// Bound voice selection; it is set by UpdateVoices and by clicking a row, and Show reads
        /// it only when the dialog is accepted.
        /// </summary>
        public static readonly DependencyProperty SelectedVoiceProperty = DependencyProperty.Register(nameof(SelectedVoice), typeof(Data.AIVoice), typeof(AIVoiceoverDialog), new PropertyMetadata(OnSelectedVoiceChanged));
        /// <summary>
        /// True whenever an actual translation language is selected rather than the leading "same
        /// as original" entry; UpdateVoices sets it.
        /// </summary>
        public static readonly DependencyProperty WithTranslateProperty = DependencyProperty.Register(nameof(WithTranslate), typeof(bool), typeof(AIVoiceoverDialog));

        public Data.MainParams MainParams { get; private set; }
        public Data.CreditsData CreditsData { get; private set; }
        public Data.AIVoice SelectedVoice { get => (Data.AIVoice)GetValue(SelectedVoiceProperty); set => SetValue(SelectedVoiceProperty, value); }
        public bool WithTranslate { get => (bool)GetValue(WithTranslateProperty); set => SetValue(WithTranslateProperty, value); }

        private App app = (App)App.Current;

        public AIVoiceoverDialog(Window owner, Data.MainParams mainParams, Data.CreditsData creditsData)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            MainParams = mainParams;
            CreditsData = creditsData;
            InitializeComponent();
            Owner = owner;
            Init();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Setting DialogResult on a modal window closes it, so the close button ends
            // ShowDialog with false.
            btnClose.Click += delegate (object sender, RoutedEventArgs e)
            {
                base.DialogResult = new bool?(false);
            };
        }

        private static void OnSelectedVoiceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private void btnGenerateAIVoiceover_Click(object sender, RoutedEventArgs e)
        {
            base.DialogResult = true;
        }

        /// <summary>
        /// The first combo item is a plain string, not an FBLanguageItem. Selecting index 0
        /// therefore makes UpdateVoices treat the state as "no translation" and list every voice.
        /// </summary>
        private void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            cbxTranslateLanguage.Items.Add(Properties.Resources.Same_as_original);
            foreach (var item in Data.FBLanguages.Translate)
            {
                cbxTranslateLanguage.Items.Add(item);
            }
            cbxTranslateLanguage.SelectedIndex = 0;

            UpdateVoices();

            // This label and hlMoreCredits_Click test the same license flag, so the text always
            // matches the link that opens.
            lblMoreCredits.Text = FBUtils.FBCommon.IsLicenseLimited ?
                Properties.Resources.Upgrade_for_more :
                Properties.Resources.Buy_credits;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateVoices()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Null both for the leading string entry and for an empty selection; either case means
            // no translation.
            Data.FBLanguageItem targetLang = cbxTranslateLanguage.SelectedItem as Data.FBLanguageItem;
            if (targetLang == null)
            {
                lvVoices.ItemsSource = MainParams.AIVoiceover.Voices;
            }
            else
            {
                // A voice matches when its language and the target language reduce to the same
                // short Windows code. Voices with an empty language are added as usable for any
                // target. Union already drops duplicates, and the query is lazy, so it runs again
                // each time the list is enumerated.
                IEnumerable<Data.AIVoice> filtered1 = MainParams.AIVoiceover.Voices.Where(x => Data.FBLanguages.GetShortWindowsCode(x.Language) == Data.FBLanguages.GetShortWindowsCode(targetLang.WindowsCode));
                IEnumerable<Data.AIVoice> filtered2 = MainParams.AIVoiceover.Voices.Where(x => String.IsNullOrEmpty(x.Language));
                lvVoices.ItemsSource = filtered1.Union(filtered2).Distinct();
            }
            // Null when no voice fits the language, so the caller can receive a null voice after
            // pressing generate.
            SelectedVoice = lvVoices.ItemsSource.Cast<Data.AIVoice>().FirstOrDefault();
            lvVoices.ScrollIntoView(SelectedVoice);
            WithTranslate = targetLang != null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateVoices();
        }

        private void btnPlayPause_Click(object sender, RoutedEventArgs e)
        {
            // The sender is a control inside a voice row, and its DataContext is that row's voice.
            Data.AIVoice voice = (sender as FrameworkElement).DataContext as Data.AIVoice;
            if (voice != null)
            {
                Data.AudioPlayerCore.State state = voice.AudioPlayerState;
                // Works as a toggle: Play or Download stops playback, Stop or Error starts this
                // voice, and any other state does nothing.
                if (state == Data.AudioPlayerCore.State.Play ||
                    state == Data.AudioPlayerCore.State.Download)
                {
                    MainParams.AIVoiceover.StopPlay();
                }
                else if (state == Data.AudioPlayerCore.State.Stop ||
                         state == Data.AudioPlayerCore.State.Error)
                {
                    MainParams.AIVoiceover.StartPlay(voice);
                }
            }
        }

        private void grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on any part of a row selects that row's voice.
            SelectedVoice = (sender as FrameworkElement).DataContext as Data.AIVoice;
        }

        private void hlMoreCredits_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (FBUtils.FBCommon.IsLicenseLimited)
            {
                FBUtils.FBCommon.GoToUpgradeLink("fbex7aivoiceover");
            }
            else
            {
                FBUtils.FBCommon.GoToBuyMoreCreditsLink();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool Show(Window owner, Data.MainParams mainParams, Data.CreditsData creditsData, out Data.AIVoice voice, out Data.FBLanguageItem translateLangItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The out values stay null unless the dialog is accepted.
            voice = null;
            translateLangItem = null;
            AIVoiceoverDialog d = new AIVoiceoverDialog(owner, mainParams, creditsData);
            bool? result = d.ShowDialog();
            bool res = result == true;
            // Runs whether the dialog was accepted or cancelled, so no preview keeps playing after
            // the dialog is gone.
            mainParams.AIVoiceover.StopPlay();
            if (res)
            {
                voice = d.SelectedVoice;
                // Null when "same as original" is selected, which tells the caller not to
                // translate.
                translateLangItem = d.cbxTranslateLanguage.SelectedItem as Data.FBLanguageItem;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
    }
}

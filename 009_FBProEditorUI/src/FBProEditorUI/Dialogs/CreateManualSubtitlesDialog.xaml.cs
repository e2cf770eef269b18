/*
 * Lets the user choose the language for a new, manually written subtitle track. Init offers every
 * supported language and disables those that SubtitlesData already uses. It preselects the default
 * language only if that language is still free. Show runs the dialog modally and returns the
 * selected language when the user continues.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for CreateManualSubtitlesDialog.xaml
    /// </summary>
    public partial class CreateManualSubtitlesDialog : BBDialogBase
    {
        public static readonly DependencyProperty SelectedLangItemProperty = DependencyProperty.Register(nameof(SelectedLangItem), typeof(Data.FBLanguageItem), typeof(CreateManualSubtitlesDialog));

        public Data.SubtitlesData SubtitlesData { get; private set; }
        public Data.FBLanguageItem SelectedLangItem { get => (Data.FBLanguageItem)GetValue(SelectedLangItemProperty); set => SetValue(SelectedLangItemProperty, value); }

        public CreateManualSubtitlesDialog(Window owner, Data.SubtitlesData subtitlesData)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            SubtitlesData = subtitlesData;
            InitializeComponent();
            Owner = owner;
            Init();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += delegate (object sender, RoutedEventArgs e)
            {
                base.DialogResult = new bool?(false);
            };
        }

        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            base.DialogResult = true;
        }

        private void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            IEnumerable<Data.FBLanguageItem> usedLanguages = SubtitlesData.GetLanguages();
            // Each supported item is cloned so that setting IsEnabled leaves the shared Supported
            // list unchanged. The Select is lazy, so the combo box and the FirstOrDefault below
            // each enumerate it and get their own fresh clones.
            var filteredLanguages = Data.FBLanguages.Supported.Select(x =>
            {
                var y = (Data.FBLanguageItem)x.Clone();
                y.IsEnabled = !usedLanguages.Any(z => x.Equals(z));
                return y;
            });
            cbxLanguages.ItemsSource = filteredLanguages;
            Data.FBLanguageItem defLang = Data.FBLanguages.GetDefaultSupportedLanguage();
            // The original defLang is assigned rather than a clone, so the combo box must match
            // its selection by Equals. If the default language is already in use, or is not in
            // Supported, nothing is preselected.
            SelectedLangItem = filteredLanguages.FirstOrDefault(x => x.Equals(defLang))?.IsEnabled == true ? defLang : null;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool Show(Window owner, Data.SubtitlesData subtitlesData, out Data.FBLanguageItem langItem)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Stays null on cancel. On continue it may still be null when no language was chosen.
            langItem = null;
            CreateManualSubtitlesDialog d = new CreateManualSubtitlesDialog(owner, subtitlesData);
            bool? result = d.ShowDialog();
            bool res = result == true;
            if (res)
            {
                langItem = d.SelectedLangItem;
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
    }
}

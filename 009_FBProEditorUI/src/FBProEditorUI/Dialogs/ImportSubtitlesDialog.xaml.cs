/*
 * Modal dialog for attaching an existing subtitles file to an audio or video source in a chosen
 * language. Show asks SubtitlesData for source items. If none exist, it shows a message and
 * returns false; otherwise it runs the dialog. Picking a file in the open-file dialog is what
 * closes this dialog with success. Afterwards the selected source, language and file path come
 * back through out parameters. A change callback on SelectedLangItem keeps the language on every
 * source item in step with the selection.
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

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for ImportSubtitlesDialog.xaml
    /// </summary>
    public partial class ImportSubtitlesDialog : BBDialogBase
    {
        public SubtitlesData SubtitlesData { get; private set; }
        public IEnumerable<SubtitlesSourceItem> SubtitleSourceItems { get; private set; }

        public SubtitlesSourceItem SelectedSourceItem
        {
            get { return (SubtitlesSourceItem)GetValue(SelectedSourceItemProperty); }
            set { SetValue(SelectedSourceItemProperty, value); }
        }

        public static readonly DependencyProperty SelectedSourceItemProperty =
            DependencyProperty.Register("SelectedSourceItem", typeof(SubtitlesSourceItem), typeof(ImportSubtitlesDialog));

        public FBLanguageItem SelectedLangItem
        {
            get { return (FBLanguageItem)GetValue(SelectedLangItemProperty); }
            set { SetValue(SelectedLangItemProperty, value); }
        }

        /// <summary>
        /// Static callback registered in the property metadata. It casts the sender back to the
        /// dialog and fires on every value change, including the first one made in Init.
        /// </summary>
        private static void OnSelectedLangItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            (d as ImportSubtitlesDialog).UpdateSelectedLanguage();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        // Using a DependencyProperty as the backing store for SelectedLangItem.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedLangItemProperty =
            DependencyProperty.Register("SelectedLangItem", typeof(FBLanguageItem), typeof(ImportSubtitlesDialog), new PropertyMetadata(OnSelectedLangItemChanged));

        /// <summary>
        /// Set only when the user confirms the open-file dialog.
        /// </summary>
        public string SRTFilePath { get; private set; }

        App app = (App)Application.Current;

        public ImportSubtitlesDialog(System.Windows.Window owner, SubtitlesData subtitlesData, IEnumerable<SubtitlesSourceItem> subtitleSourceItems)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SubtitlesData = subtitlesData;
            SubtitleSourceItems = subtitleSourceItems;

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

        private void btnImportSrtFile_Click(object sender, RoutedEventArgs e)
        {
            // Reuses this dialog's Title for the file dialog caption.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog() { Title = Title, Filter = Properties.Resources.Import_subtitles_filter };

            var result = openFileDialog.ShowDialog();
            // Cancelling the file dialog leaves this dialog open and SRTFilePath unchanged.
            if (result == true)
            {
                SRTFilePath = openFileDialog.FileName;

                // This is the only place in this class that closes the dialog with a true result.
                DialogResult = true;
            }
        }

        private void Init()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            SelectedSourceItem = SubtitleSourceItems.FirstOrDefault();
            // This assignment triggers OnSelectedLangItemChanged, so every source item gets a
            // language during construction. The default supported language is used when
            // SubtitlesData has no language.
            SelectedLangItem = SubtitlesData.Language ?? FBLanguages.GetDefaultSupportedLanguage();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void UpdateSelectedLanguage()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Maps the selection to its supported-language entry by Windows code, and assigns that
            // same entry to every source item.
            var langItem = FBLanguages.GetSupportedLanguageFromWindowsCode(SelectedLangItem.WindowsCode);

            foreach (var item in SubtitleSourceItems)
            {
                item.SelectedLanguage = langItem;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static bool Show(System.Windows.Window owner, SubtitlesData subtitlesData, out SubtitlesSourceItem sourceItem, out FBLanguageItem langItem, out string srtFilePath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            sourceItem = null;
            langItem = null;
            srtFilePath = null;

            var sourceItems = subtitlesData.CreateSubtitleSourceItems();
            // With no source items there is nothing to attach to, so the dialog is not shown at
            // all.
            if (sourceItems.Count() == 0)
            {
                BBDialog.Show(Properties.Resources.Flashback_needs_an_audio_or_video_track_to_attach,
                              Properties.Resources.Import_subtitles_file);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with false, no source items");
                return false;
            }

            var dialog = new ImportSubtitlesDialog(owner, subtitlesData, sourceItems);

            // A null or false ShowDialog result both count as cancel, leaving all out values null.
            var result = dialog.ShowDialog() == true;
            if (result)
            {
                sourceItem = dialog.SelectedSourceItem;
                // Returns the selected item itself, not the mapped entry assigned to the source
                // items.
                langItem = dialog.SelectedLangItem;
                srtFilePath = dialog.SRTFilePath;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
    }
}

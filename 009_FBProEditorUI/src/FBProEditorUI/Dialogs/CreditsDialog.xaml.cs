/*
 * Shows a message about AI credits for a feature (the kind) in one of three situations (the mode).
 * The wording depends on whether the license is limited. The constructor sets the title and a
 * minutes label from the kind, picks the header text from one of five string tables indexed by the
 * kind's integer value, and shows either upgrade or buy-credits controls. Show skips the
 * informational mode for unlimited licenses and returns true in that case, so callers continue as
 * if the user confirmed.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Interaction logic for CreditsDialog.xaml
    /// </summary>
    public partial class CreditsDialog : BBDialogBase
    {
        /// <summary>
        /// Each table is indexed by (int)CreditsDialogKind, so entry order must follow the enum's
        /// values. Entries 3 and 4 reuse the subtitle strings.
        /// </summary>
        private static readonly string[] ResourceStringsInfo = new string[]
        {
            Properties.Resources.Credits_free_info_subtitles,
            Properties.Resources.Credits_free_info_ai_voiceover,
            Properties.Resources.Credits_free_info_translate,
            Properties.Resources.Credits_free_info_subtitles,
            Properties.Resources.Credits_free_info_subtitles
        };

        /// <summary>
        /// Format strings that take two arguments, the credit count and the minutes, for limited
        /// licenses.
        /// </summary>
        private static readonly string[] ResourceStringsLowCreditsFree = new string[]
        {
            Properties.Resources.Credits_free_low_subtitles_p,
            Properties.Resources.Credits_free_low_ai_voiceover_p,
            Properties.Resources.Credits_free_low_translate_p,
            Properties.Resources.Credits_free_low_subtitles_p,
            Properties.Resources.Credits_free_low_subtitles_p
        };

        /// <summary>
        /// Same layout and arguments as the limited-license table, used when the license is not
        /// limited.
        /// </summary>
        private static readonly string[] ResourceStringsLowCreditsPaid = new string[]
        {
            Properties.Resources.Credits_paid_low_subtitles_p,
            Properties.Resources.Credits_paid_low_ai_voiceover_p,
            Properties.Resources.Credits_paid_low_translate_p,
            Properties.Resources.Credits_paid_low_subtitles_p,
            Properties.Resources.Credits_paid_low_subtitles_p
        };

        /// <summary>
        /// Plain texts with no format arguments, shown when credits have run out on a limited
        /// license.
        /// </summary>
        private static readonly string[] ResourceStringsNoCreditsFree = new string[]
        {
            Properties.Resources.Credits_free_not_enough_subtitles,
            Properties.Resources.Credits_free_not_enough_ai_voiceover,
            Properties.Resources.Credits_free_not_enough_translate,
            Properties.Resources.Credits_free_not_enough_subtitles,
            Properties.Resources.Credits_free_not_enough_subtitles
        };

        private static readonly string[] ResourceStringsNoCreditsPaid = new string[]
        {
            Properties.Resources.Credits_paid_not_enough_subtitles,
            Properties.Resources.Credits_paid_not_enough_ai_voiceover,
            Properties.Resources.Credits_paid_not_enough_translate,
            Properties.Resources.Credits_paid_not_enough_subtitles,
            Properties.Resources.Credits_paid_not_enough_subtitles
        };

        /// <summary>
        /// credits and minutes are used only in LowCredits mode, where they fill the header text.
        /// The other modes ignore them.
        /// </summary>
        public CreditsDialog(Window owner, CreditsDialogKind kind, CreditsDialogMode mode, uint credits, uint minutes)
        {
            InitializeComponent();
            Owner = owner;
            bool isLicenseLimited = FBUtils.FBCommon.IsLicenseLimited;
            if (!isLicenseLimited)
            {
                Width = 448;
            }
            // The kind picks the title and the number put into the minutes label: 75 for AI
            // voiceover and 120 for every other listed kind. A kind not listed leaves both at
            // their XAML values.
            switch (kind)
            {
                case CreditsDialogKind.Subtitles:
                    Title = Properties.Resources.Generate_subtitles;
                    lbl600Credits.Text = string.Format(Properties.Resources.d600_Credits_minutes_p, 120);
                    break;
                case CreditsDialogKind.AIVoiceover:
                    Title = Properties.Resources.Generate_AI_voice;
                    lbl600Credits.Text = string.Format(Properties.Resources.d600_Credits_minutes_p, 75);
                    break;
                case CreditsDialogKind.AIFillerWordsRemoval:
                    Title = Properties.Resources.AI_Remove_filler_words;
                    lbl600Credits.Text = string.Format(Properties.Resources.d600_Credits_minutes_p, 120);
                    break;
                case CreditsDialogKind.AIDirector:
                    Title = "AI Director";
                    lbl600Credits.Text = string.Format(Properties.Resources.d600_Credits_minutes_p, 120);
                    break;
                case CreditsDialogKind.Translate:
                    Title = Properties.Resources.Translating;
                    lbl600Credits.Text = string.Format(Properties.Resources.d600_Credits_minutes_p, 120);
                    break;
            }
            switch (mode)
            {
                case CreditsDialogMode.Info:
                    lblHeader.Text = ResourceStringsInfo[(int)kind];
                    break;
                case CreditsDialogMode.LowCredits:
                    // With a limited license, kind AIVoiceover and values credits 10, minutes 2,
                    // the limited-license voiceover string is formatted with 10 and 2.
                    lblHeader.Text = string.Format(isLicenseLimited ? CreditsDialog.ResourceStringsLowCreditsFree[(int)kind] : CreditsDialog.ResourceStringsLowCreditsPaid[(int)kind], credits, minutes);
                    break;
                // The error icon replaces the info icon, and the continue button is relabelled
                // Close. Pressing it still sets DialogResult to true.
                case CreditsDialogMode.NoCredits:
                    lblHeader.Text = (isLicenseLimited ? CreditsDialog.ResourceStringsNoCreditsFree[(int)kind] : CreditsDialog.ResourceStringsNoCreditsPaid[(int)kind]);
                    iconInfo.Visibility = Visibility.Collapsed;
                    iconError.Visibility = Visibility.Visible;
                    btnContinue.Content = Properties.Resources.Close;
                    break;
            }
            // Limited licenses see the feature panel and an upgrade button. Other licenses see
            // only a buy-credits button.
            brdFeatures.Visibility = (isLicenseLimited ? Visibility.Visible : Visibility.Collapsed);
            btnUpgrade.Visibility = (isLicenseLimited ? Visibility.Visible : Visibility.Collapsed);
            btnBuyCredits.Visibility = (!isLicenseLimited ? Visibility.Visible : Visibility.Collapsed);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            btnClose.Click += delegate (object sender, RoutedEventArgs e)
            {
                base.DialogResult = new bool?(false);
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Opens the upgrade link with this dialog's tag while the dialog stays open.
        /// </summary>
        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBUtils.FBCommon.GoToUpgradeLink("fbex7credits");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnBuyCredits_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            FBUtils.FBCommon.GoToBuyMoreCreditsLink();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Accepting makes Show return true. In NoCredits mode this is the relabelled Close button.
        /// </summary>
        private void btnContinue_Click(object sender, RoutedEventArgs e)
        {
            base.DialogResult = true;
        }

        public static bool Show(Window owner, CreditsDialogKind kind, CreditsDialogMode mode, uint credits, uint minutes)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Unlimited licenses never see Info mode. Returning true lets the caller carry on as
            // if the user had pressed continue.
            if (mode == CreditsDialogMode.Info && !FBUtils.FBCommon.IsLicenseLimited)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no Info message for paid mode");
                return true;
            }
            bool? result = new CreditsDialog(owner, kind, mode, credits, minutes).ShowDialog();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            // A cancel, or a window closed without a result, gives false.
            return result == true;
        }
    }
}

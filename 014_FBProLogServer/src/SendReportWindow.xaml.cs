/*
 * Modal dialog where the user picks how many log sessions to send, enters an email and describes
 * the problem. App fills the fields, calls UpdateLogCollect, and reads the fields back when
 * ShowDialog returns true. The Send button sets that result only after the email and description
 * checks pass.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FBThirdPartyToolkit;
using FBThirdPartyToolkit.MahApps;
using BBLogLibraryCore;
using FBUtils;
using PrideVex;
using BBCustomControlsNew;

namespace FBProLogServer
{
    public partial class SendReportWindow : MetroWindow
    {
        public SendReportWindow()
        {
            InitializeComponent();
        }

        private void ChromelessWindow_ContentRendered(object sender, EventArgs e)
        {
            // When the email was prefilled from the request, focus moves straight to the
            // description once the window is rendered.
            if (!String.IsNullOrEmpty(edtEmail.Text))
                edtDesc.Focus();
        }

        /// <summary>
        /// Relabels combo items from per-level session counts indexed by BBLogCollect value, so
        /// item i must match enum value i. Items beyond the array, or items that are not
        /// ComboBoxItem, keep their text. A count of 1 uses the singular text; a count of 3 fills
        /// n_sessions with 3.
        /// </summary>
        public void UpdateLogCollect(int[] logCollectCount)
        {
            for (int i = 0; i < cbxLogsToSend.Items.Count; i++)
            {
                var item = cbxLogsToSend.Items[i] as ComboBoxItem;
                if (item != null && i < logCollectCount.Length)
                {
                    BBLogCollect log = (BBLogCollect)i;

                    string session = logCollectCount[(int)log] == 1 ?
                        Properties.Resources.one_session : 
                        string.Format(Properties.Resources.n_sessions, logCollectCount[(int)log]);

                    switch (log)
                    {
                        case BBLogCollect.LastTwoSessions:
                            // This label carries no session count.
                            item.Content = Properties.Resources.Last_two_sessions;
                            break;
                        case BBLogCollect.LastDay:
                            item.Content = string.Format(Properties.Resources.Last_day_p, session);
                            break;
                        case BBLogCollect.TwoDays:
                            item.Content = string.Format(Properties.Resources.Last_2_days_p, session);
                            break;
case BBLogCollect.FiveDays:
                            item.Content = string.Format(Properties.Resources.Last_5_days_p, session);
                            break;
                    }
                }
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            // Each failed check shows an error and leaves the window open; only setting
            // DialogResult to true closes it for sending.
            if (String.IsNullOrWhiteSpace(edtEmail.Text))
            {
                BBDialog.Show(Properties.Resources.Empty_email, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                return;
            }

            if (!edtEmail.Text.IsValidEmail())
            {
                BBDialog.Show(Properties.Resources.Incorrect_email, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                return;
            }

            if (string.IsNullOrEmpty(edtDesc.Text.Trim()))
            {
                BBDialog.Show(Properties.Resources.Please_add_some_description, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                return;
            }

            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

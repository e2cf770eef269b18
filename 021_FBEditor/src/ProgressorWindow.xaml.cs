/*
 * Shows a cancellable progress bar whose percentage can be updated from any thread, as the update
 * is sent through the application dispatcher. The Cancel button records the request in a public
 * flag and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FBEditor
{
    /// <summary>
    /// Interaction logic for ProgressorWindow.xaml
    /// </summary>
    public partial class ProgressorWindow : Window
    {
        /// <summary>
        /// Set to true only by the Cancel button, just before the window closes; nothing here
        /// resets it.
        /// </summary>
        public bool bCancel;

        public ProgressorWindow()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            bCancel = true;
            this.Close();
        }

        private void SetProgressInternal(long lCurrent, long lTotal)
        {
            // Scales current/total to 0–100, e.g. 25 of 200 gives 100.0 / 200 * 25 = 12.5; a zero
            // total makes the double division yield infinity or NaN rather than throwing.
            pbProgressor.Value = 100.0 / lTotal * lCurrent;

            lbProgressor.Content = string.Format("{0:0.00} %", pbProgressor.Value);
        }

        public void SetProgress(long lCurrent, long lTotal)
        {
            // Dispatcher.Invoke runs the update on the UI thread and blocks the caller until it
            // finishes.
            Application.Current.Dispatcher.Invoke(new Action(() => { SetProgressInternal(lCurrent, lTotal); }));
        }

    }
}

// Stands in for the maker's older BBCustomControls progress dialog: a plain modal window with a text,
// a progress bar and a Cancel button that signals CancelToken.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BBCustomControls
{
    public class BBProgressDialogOptions
    {
        public string Caption = "";
        public string Text = "";
        public double Maximum = 100;
        public bool InfiniteProgress;
        /// <summary>Whether Cancel also closes the dialog; otherwise it only signals CancelToken.</summary>
        public bool HandleCancel = true;
    }

    public class BBProgressDialog : Window
    {
        private readonly BBProgressDialogOptions options;
        private readonly ProgressBar progressBar;
        private readonly CancellationTokenSource cancelSource = new CancellationTokenSource();
        private bool closeRequested;
        private double progress;

        private BBProgressDialog(BBProgressDialogOptions options)
        {
            this.options = options;
            Title = options.Caption;
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            progressBar = new ProgressBar { Maximum = options.Maximum, IsIndeterminate = options.InfiniteProgress, Height = 16, Margin = new Thickness(12, 6, 12, 6) };
            var cancel = new Button { Content = "Cancel", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 6, 12, 12), IsCancel = true };
            cancel.Click += (s, e) => RequestCancel();
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = options.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12, 12, 12, 0) });
            panel.Children.Add(progressBar);
            panel.Children.Add(cancel);
            Content = panel;
        }

        public CancellationToken CancelToken
        {
            get { return cancelSource.Token; }
        }

        /// <summary>Progress between 0 and Maximum; may be set from any thread.</summary>
        public double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                Dispatcher.BeginInvoke(new Action(() => progressBar.Value = value));
            }
        }

        private void RequestCancel()
        {
            cancelSource.Cancel();
            if (options.HandleCancel)
                Close();
        }

        /// <summary>Closes the dialog; closing it any other way is a Cancel.</summary>
        public new void Close()
        {
            closeRequested = true;
            base.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!closeRequested)
            {
                cancelSource.Cancel();
                e.Cancel = !options.HandleCancel;
            }
        }

        /// <summary>
        /// Runs func on a worker thread while the dialog is shown, and closes the dialog when it
        /// ends; Cancel then only signals CancelToken, which func is to watch. Returns func's
        /// result, false if it threw.
        /// </summary>
        public bool ShowWithAsyncTask(Func<bool> func)
        {
            options.HandleCancel = false;
            bool result = false;
            Task.Run(func).ContinueWith(task =>
            {
                result = task.Status == TaskStatus.RanToCompletion && task.Result;
                Dispatcher.BeginInvoke(new Action(Close));
            });
            ShowDialog();
            return result;
        }

        public static BBProgressDialog Create(BBProgressDialogOptions options)
        {
            return new BBProgressDialog(options);
        }
    }
}

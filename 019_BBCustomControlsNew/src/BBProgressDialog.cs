/*
 * A WPF progress dialog whose progress, result and closing can be driven from worker threads,
 * because those calls are sent to the application dispatcher. Create and Show build it from an
 * options object and copy the range and indeterminate flag into fields. OnApplyTemplate later
 * pushes those fields into the template's progress bar and labels. ShowWithAsyncTask runs a
 * callback on the thread pool while ShowDialog blocks the caller, then closes the dialog from the
 * task's continuation. Show and ShowDialog can hold back appearance by Options.VisibilityDelay; a
 * delay token shared under lock(this) lets Close or a DialogResult assignment cancel that wait, so
 * a short job never shows a window.
 */
namespace BBCustomControlsNew
{
    using PrideVex;
    using BBLogLibraryCore;
    using System;
    using System.ComponentModel;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;

    public class BBProgressDialog : BBDialogBase
    {
        /// <summary>
        /// Defaults for the range; Create overwrites both from the options before the template
        /// exists.
        /// </summary>
        private double _Min = 0.0;
        private double _Max = 100.0;
        /// <summary>
        /// Held here until OnApplyTemplate finds the progress bar, then pushed into it.
        /// </summary>
        private double _Progress;
        private bool _InfiniteProgress;
        /// <summary>
        /// Created per instance and exposed as CancelToken for the worker to observe; CanClose
        /// cancels it whenever cancel is not disabled.
        /// </summary>
        private CancellationTokenSource _cancelToken;
        /// <summary>
        /// Set by Close and OnCancelClick; OnClosing then skips the CanClose veto, and ShowDialog
        /// uses it to return early if closing happened before the window appeared.
        /// </summary>
        private bool DoClose;

        #region Controls
        // WPF TEMPLATE PARTS: strongly typed template parts
        protected TextBlock lblCaptionTop;
        protected TextBlock lblCaptionTopRight;
        protected ProgressBar pbProgress;
        protected TextBlock lblCaptionBottom;
        protected TextBlock lblCaptionBottomRight;
        protected Button btnCancel;
        #endregion

        #region Main
        /// <summary>
        /// Cast of BaseOptions; it is null unless a BBProgressDialogOptions was assigned, and most
        /// members dereference it, so it must be set first, as Create does.
        /// </summary>
        internal BBProgressDialogOptions Options
        {
            get { return BaseOptions as BBProgressDialogOptions; }
            set { BaseOptions = value; }
        }

        /// <summary>
        /// Exists only while a visibility delay is pending; null means none is pending or it was
        /// already disposed. Show and ShowDialog read and replace it under lock(this).
        /// </summary>
        private CancellationTokenSource delayToken;

        static BBProgressDialog()
        {
            // Makes WPF look up the default style keyed by this type rather than by the base
            // dialog type.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BBProgressDialog), new FrameworkPropertyMetadata(typeof(BBProgressDialog)));
        }

        public BBProgressDialog() : base()
        {
            _cancelToken = new CancellationTokenSource();
            SizeChanged += Window_SizeChanged;
        }

        ~BBProgressDialog()
        {
            SizeChanged -= Window_SizeChanged;
            _cancelToken.Dispose();
            DisposeDelayToken();
        }

        /// <summary>
        /// Setting the field to null matters: ShowDialog treats a null token after the delay as a
        /// cancelled wait.
        /// </summary>
        private void DisposeDelayToken()
        {
            if (delayToken != null)
            {
                delayToken.Dispose();
            }
            delayToken = null;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // With manual placement, the window's horizontal centre is kept at AlignCenterX and
            // its bottom edge at AlignBottomY, clamped at 0. Example: AlignCenterX 500 and width
            // 300 give Left 350; AlignBottomY 100 and height 150 give Top max(0, -50) = 0.
            if (WindowStartupLocation == WindowStartupLocation.Manual)
            {
                Left = Math.Max(0, Options.AlignCenterX - ActualWidth / 2);
                Top = Math.Max(0, Options.AlignBottomY - ActualHeight);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Dialog result for thread where dialog was not created
        /// </summary>
        public new bool? DialogResult
        {
            get
            {
                bool? res = null;
                // Invoke runs synchronously on the UI thread at Send priority, so the value can be
                // read from a worker; any exception leaves the result null.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        res = base.DialogResult;
                    }
                    catch { }
                }), DispatcherPriority.Send);
                return res;
            }
            set
            {
                // Cancelling a pending visibility delay first means a dialog that already has its
                // result is not shown afterwards.
                lock (this)
                {
                    if (delayToken != null && !delayToken.IsCancellationRequested)
                    {
                        delayToken.Cancel();
                    }
                }
                // The assignment is made on the UI thread; exceptions, such as those WPF raises
                // when the window is not shown modally, are swallowed.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        base.DialogResult = value;
                    }
                    catch { }
                }), DispatcherPriority.Send);
            }
        }

        public CancellationTokenSource CancelToken { get { return _cancelToken; } }

        /// <summary>
        /// Becomes true only through OnCancelClick when CanClose permits closing.
        /// </summary>
        public bool IsCancelled { get; private set; }

        public double Minimum
        {
            get { return _Min; }
            set
            {
                _Min = value;
                if (pbProgress != null)
                {
                    pbProgress.Minimum = value;
                }
            }
        }

        public double Maximum
        {
            get { return _Max; }
            set
            {
                _Max = value;
                if (pbProgress != null)
                {
                    pbProgress.Maximum = value;
                }
            }
        }

        public double Progress
        {
            get { return _Progress; }
            // The setters below touch pbProgress directly, so a caller on a worker thread must
            // marshal to the dispatcher itself.
            set
            {
                _Progress = value;
                // NaN is coerced to 0 so the progress bar always receives a number.
                if (double.IsNaN(_Progress))
                {
                    _Progress = 0.0;
                }
                if (pbProgress != null)
                {
                    pbProgress.Value = _Progress;
                }
            }
        }

        public bool InfiniteProgress
        {
            get { return _InfiniteProgress; }
            set
            {
                _InfiniteProgress = value;
                if (pbProgress != null)
                {
                    pbProgress.IsIndeterminate = value;
                }
            }
        }
        #endregion

        #region Close Dialog
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Closing not started by Close (title bar, keyboard) goes through CanClose. That call
            // cancels CancelToken even when it then vetoes the close.
            if (!DoClose && !CanClose())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Close Dialog
        /// </summary>
        public void Close()
        {
            // Set before dispatching so OnClosing lets this close through and a ShowDialog still
            // inside its delay sees it.
            DoClose = true;
            lock (this)
            {
                if (delayToken != null && !delayToken.IsCancellationRequested)
                {
                    delayToken.Cancel();
                }
            }
            // base.Close runs synchronously on the UI thread; exceptions are swallowed.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    base.Close();
                }
                catch { }
            }), DispatcherPriority.Send);
        }

        /// <summary>
        /// When cancel is allowed, the token is signalled and closing is permitted only if
        /// HandleCancel is set. ShowWithAsyncTask clears HandleCancel, so during a task a cancel
        /// only signals the worker, and the dialog waits for the task to finish.
        /// </summary>
        private bool CanClose()
        {
            if (!Options.DisableCancel)
            {
                CancelToken.Cancel();
                return Options.HandleCancel;
            }
            return false;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            if (CanClose())
            {
                IsCancelled = true;
                DoClose = true;
                Close();
            }
        }
        #endregion

        #region Apply Template
        /// <summary>
        /// Invoked whenever application code or internal processes (such as a rebuilding layout pass) call
        /// <see cref="M:System.Windows.Controls.Control.ApplyTemplate()"/>. In simplest terms, this means the method
        /// is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The content presenter's own template is applied first so its named children exist
            // before FindChild searches them; missing parts would throw here.
            ContentPresenter contentPresenter = Template.FindName("PART_Content", this) as ContentPresenter;
            contentPresenter.ApplyTemplate();
            lblCaptionTop = BBUtils.FindChild<TextBlock>(contentPresenter, "lblCaptionTop");
            lblCaptionTopRight = BBUtils.FindChild<TextBlock>(contentPresenter, "lblCaptionTopRight");
            pbProgress = BBUtils.FindChild<ProgressBar>(contentPresenter, "pbProgress");
            lblCaptionBottom = BBUtils.FindChild<TextBlock>(contentPresenter, "lblCaptionBottom");
            lblCaptionBottomRight = BBUtils.FindChild<TextBlock>(contentPresenter, "lblCaptionBottomRight");
            btnCancel = BBUtils.FindChild<Button>(contentPresenter, "btnCancel");

            btnCancel.Click += OnCancelClick;
            // btnClose comes from the base dialog; both buttons take the same cancel path.
            btnClose.Click += OnCancelClick;

            // TextUnderProgress picks which label pair is used and collapses the other pair; a
            // label whose initial text is empty is collapsed too.
            if (Options.TextUnderProgress)//Text under progress bar
            {
                lblCaptionTop.Visibility = Visibility.Collapsed;
                lblCaptionTopRight.Visibility = Visibility.Collapsed;
                lblCaptionBottom.Visibility = (string.IsNullOrEmpty(Options.Text)) ? Visibility.Collapsed : Visibility.Visible;
                lblCaptionBottom.Text = Options.Text;
                lblCaptionBottomRight.Visibility = (string.IsNullOrEmpty(Options.TextRight)) ? Visibility.Collapsed : Visibility.Visible;
                lblCaptionBottomRight.Text = Options.TextRight;
            }
            else//Text up progress bar
            {
                lblCaptionBottom.Visibility = Visibility.Collapsed;
                lblCaptionBottomRight.Visibility = Visibility.Collapsed;
                lblCaptionTop.Visibility = (string.IsNullOrEmpty(Options.Text)) ? Visibility.Collapsed : Visibility.Visible;
                lblCaptionTop.Text = Options.Text;
                lblCaptionTopRight.Visibility = (string.IsNullOrEmpty(Options.TextRight)) ? Visibility.Collapsed : Visibility.Visible;
                lblCaptionTopRight.Text = Options.TextRight;
            }
            // Pushes values that may have been set before the template existed.
            pbProgress.Minimum = _Min;
            pbProgress.Maximum = _Max;
            pbProgress.IsIndeterminate = Options.InfiniteProgress;
            pbProgress.Value = _Progress;

            btnCancel.Content = Properties.Resources.Cancel;
            btnCancel.Visibility = Options.HideCancel ? Visibility.Collapsed : Visibility.Visible;
            btnCancel.IsEnabled = !Options.DisableCancel;
        }
        #endregion

        #region Caption
        /// <summary>
        /// Writes to the pair chosen in OnApplyTemplate without changing visibility, so a label
        /// collapsed for empty initial text stays hidden.
        /// </summary>
        public void SetText(string text)
        {
            if (Options.TextUnderProgress)
            {
                lblCaptionBottom.Text = text;
            }
            else
            {
                lblCaptionTop.Text = text;
            }
        }

        public void SetTextRight(string text)
        {
            if (Options.TextUnderProgress)
            {
                lblCaptionBottomRight.Text = text;
            }
            else
            {
                lblCaptionTopRight.Text = text;
            }
        }
        #endregion

        #region Async
        /// <summary>
        /// Shows the dialog and perform func with it
        /// </summary>
        /// <param name="func">The function that should be executed with dialog</param>
        /// <param name="prm">Parameters for function</param>
        /// <returns>Result of function</returns>
        public bool ShowWithAsyncTask(Func<BBProgressDialog, object, bool> func, object prm = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // With HandleCancel off, a user cancel only signals CancelToken; the dialog stays open
            // until func returns.
            Options.HandleCancel = false;
            bool result = false;
            // func runs on the thread pool; an exception is logged and turns into false.
            Task.Run(() =>
           {
               try
               {
                   return func(this, prm);
               }
               catch (Exception e)
               {
                   BBLog.Error(MethodInfo.GetCurrentMethod(), "Func execution failed");
                   BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
               }
               return false;
           }).ContinueWith(task =>
           {
               result = task.Result;
               Close();
           });
            // Blocks the caller until the continuation's Close ends the modal loop, or until
            // ShowDialog returns early.
            ShowDialog();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }
        #endregion

        #region Creation
        /// <summary>
        /// Convenience overloads that build options from text and caption.
        /// </summary>
        public static BBProgressDialog Show(string Text, string Caption = "")
        {
            return Show(new BBProgressDialogOptions() { Text = Text, Caption = Caption });
        }

        /// <summary>
        /// Create, show and return new dialog
        /// </summary>
        /// <param name="Options">Dialog Options</param>
        /// <returns>New Dialog Window</returns>
        public static BBProgressDialog Show(BBProgressDialogOptions Options)
        {
            var dlg = Create(Options);
            dlg.Show();
            return dlg;
        }

        public static BBProgressDialog Create(string Text, string Caption = "")
        {
            return Create(new BBProgressDialogOptions() { Text = Text, Caption = Caption });
        }

        /// <summary>
        /// Create dialog
        /// </summary>
        /// <param name="Options">Dialog Options</param>
        /// <returns>New Dialog Window</returns>
        public static BBProgressDialog Create(BBProgressDialogOptions Options)
        {
            // Fields are set directly rather than through the property setters, since no template
            // part exists yet.
            return new BBProgressDialog()
            {
                Title = Options.Caption,
                Topmost = (Options.BringToFront || Options.Topmost),
                Options = Options,
                _Min = Options.Minimum,
                _Max = Options.Maximum,
                _InfiniteProgress = Options.InfiniteProgress
            };
        }
        #endregion

        public override void Show()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            lock (this)
            {
                // Drops any token left from an earlier show before a new delay starts.
                DisposeDelayToken();
            }
            if (Options.VisibilityDelay != TimeSpan.Zero)
            {
                lock (this)
                {
                    delayToken = new CancellationTokenSource();
                }
                // After the delay, cancellation closes the window; otherwise showing is marshalled
                // to the UI thread.
                Task.Delay(Options.VisibilityDelay, delayToken.Token).ContinueWith(task =>
                {
                    if (task.IsCanceled)
                    {
                        lock (this)
                        {
                            DisposeDelayToken();
                        }
                        Close();
                        return;
                    }
                    lock (this)
                    {
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The token is checked again on the UI thread, because Close may have
                            // cancelled it between the delay and this callback.
                            if (!delayToken.Token.IsCancellationRequested)
                            {
                                try
                                {
                                    base.Show();
                                }
                                catch { }
                            }
                            else
                            {
                                Close();
                            }
                            DisposeDelayToken();
                        }), DispatcherPriority.Send);
                    }
                }).ConfigureAwait(false);
            }
            else
            {
                // With no delay the window appears at once.
                base.Show();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public override bool? ShowDialog()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            lock (this)
            {
                DisposeDelayToken();
            }
            if (Options.VisibilityDelay != TimeSpan.Zero)
            {
                lock (this)
                {
                    delayToken = new CancellationTokenSource();
                }

                // The worker may already have finished and called Close; then the dialog is never
                // shown and true is returned.
                if (DoClose)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, dialog was closed before appear (due to fast execution of ShowWithAsyncTask)");
                    lock (this)
                    {
                        DisposeDelayToken();
                    }
                    return true;
                }

                // The nested dispatcher frame keeps the UI thread pumping during the delay, so
                // Close or DialogResult calls sent by Invoke from the worker can run here instead
                // of blocking.
                var frame = new DispatcherFrame();
                Task.Delay(Options.VisibilityDelay, delayToken.Token).ContinueWith(task =>
                {
                    lock (this)
                    {
                        if (task.IsCanceled)
                        {
                            DisposeDelayToken();
                        }
                    }
                    // Ends the nested loop whether the delay elapsed or was cancelled.
                    frame.Continue = false;
                }).ConfigureAwait(false);
                Dispatcher.PushFrame(frame);
                // A null token means the delay was cancelled (disposed in the continuation), so
                // the dialog closes without appearing.
                if (delayToken == null)
                {
                    Close();
                    return true;
                }
            }
            if (DoClose)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, dialog was closed before appear (due to fast execution of ShowWithAsyncTask) 2");
                return true;
            }
            bool showDialog = false;
            lock (this)
            {
                // Shows modally only if no cancellation arrived meanwhile; otherwise closes and
                // returns the default true.
                if (delayToken == null || !delayToken.IsCancellationRequested)
                {
                    DisposeDelayToken();
                    showDialog = true;
                }
            }
            bool? res = true;
            if (showDialog)
            {
                res = base.ShowDialog();
            }
            else
            {
                Close();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
    }
}

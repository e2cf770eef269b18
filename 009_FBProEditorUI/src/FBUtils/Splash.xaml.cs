/*
 * Splash window whose progress bar tracks SplashState steps and which other threads drive through
 * the di_ methods, each marshalling onto the window's dispatcher. The window refuses to close
 * unless its internal Close is called. Once closed it shuts down its dispatcher, and the closed
 * flag then makes the di_ methods do nothing.
 */
using BBLogLibraryCore;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Reflection;

namespace FBUtils
{
    /// <summary>
    /// Interaktionslogik für Splash.xaml
    /// </summary>
    public partial class Splash : Window
    {
        private bool closed = false;

        public IntPtr WndHandle { get; private set; }

        public Splash()
        {
            InitializeComponent();
            this.Title = FBConst.AppNameFriendly;
            // Maximum is the highest enum ordinal, so the final state fills the bar, given states
            // numbered from zero in order.
            progress.Maximum = Enum.GetNames(typeof(SplashState)).Length - 1;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WndHandle = new WindowInteropHelper(this).EnsureHandle();
        }

        /// <summary>
        /// Stays true until the internal Close runs; OnClosing cancels any earlier close, including
        /// Close called through a Window reference, which reaches the base method rather than this
        /// one.
        /// </summary>
        private bool skipClose = true;

        internal new void Close()
        {
            skipClose = false;
            base.Close();
        }

        internal void SetState(SplashState state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, state: {0}", state);
            progress.Value = (int)state;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void SetVersion(string version)
        {
            version = version.Substring(0, version.LastIndexOf('.'));
            version = version.Substring(0, version.LastIndexOf('.'));

            lblVersion.Text = "V" + version;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (skipClose)
            {
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            closed = true;
            // Ends this dispatcher's message loop so the thread running the window can finish;
            // Invoke calls are no longer serviced afterwards, which is why closed is checked
            // before each one.
            Dispatcher.InvokeShutdown();
        }

        internal void di_Close()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (closed)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Already closed");
                return;
            }

            this.Dispatcher.Invoke(() => this.Close());

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void di_Visible(bool visible)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, visible: {0}", visible);

            if (!closed)
            {
                this.Dispatcher.Invoke(() => this.Visibility = visible ? Visibility.Visible : Visibility.Hidden);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal void di_SetState(SplashState state)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!closed)
            {
                this.Dispatcher.Invoke(() => this.SetState(state));
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

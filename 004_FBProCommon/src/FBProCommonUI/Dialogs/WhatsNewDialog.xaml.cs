/*
 * A modal WPF dialog that shows one web page in a WebView2 control, with a loader until the first
 * navigation finishes, and closes itself on any failure or timeout. The constructor creates the
 * WebView2 environment asynchronously. Back on the UI thread it locks down the browser settings,
 * navigates and starts a 9-second timer. The first NavigationCompleted either reveals the page and
 * stops the timer or closes the dialog. After that, the shared webBrowserNavigated flag makes
 * NavigationStarting cancel every further navigation. New-window requests go to
 * BBUtils.NavigateWeb, and closing stops the timer and disposes the browser host.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBUtils;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FBProCommonUI.Dialogs
{
    public partial class WhatsNewDialog : BBDialogBase
    {
        private WebView2 webBrowser = null;
        /// <summary>
        /// Interval and Tick are set later in the constructor. The timer starts only after browser
        /// initialization, and it stops on a successful first navigation or on close.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        private string navigateUrl;
        /// <summary>
        /// False until the first NavigationCompleted. Once it is true, later navigations are
        /// cancelled and later completions ignored. Navigate resets it.
        /// </summary>
        private bool webBrowserNavigated;

        public WhatsNewDialog(string navigateUrl)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            InitializeComponent();

            BaseOptions.Topmost = true;
            Topmost = true;

            this.navigateUrl = navigateUrl;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before init web browser");
            webBrowser = new WebView2();
            gridWebView.Children.Add(webBrowser);
            // Disabling drops keeps dragged content from being dropped into the page.
            webBrowser.AllowDrop = webBrowser.AllowExternalDrop = false;

            // Handlers are attached before initialization begins, so the initialization result and
            // the first navigation's events are caught.
            webBrowser.NavigationStarting += WebBrowser_NavigationStarting;
            webBrowser.NavigationCompleted += WebBrowser_NavigationCompleted;
            webBrowser.CoreWebView2InitializationCompleted += WebBrowser_CoreWebView2InitializationCompleted;

            var path = FBSettings.GetPath("WebView2");
            // The environment is created without blocking the UI thread; the user data folder comes from
            // app settings rather than the default next to the executable.
            CoreWebView2Environment.CreateAsync(null, path, null)
                .ContinueWith(envTask => Dispatcher.Invoke(() => webBrowser.EnsureCoreWebView2Async(envTask.Result)))
                .Unwrap()
                .ContinueWith(t =>
                {
                    // This continuation has no condition, so it also runs when environment
                    // creation or EnsureCoreWebView2Async faulted. The null check below covers
                    // that case.
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Web browser initialized");
                    Dispatcher.Invoke(() =>
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Web browser update settings");
                        BBLog.Info(MethodBase.GetCurrentMethod(), "DialogResult is null: {0}, webBrowser.CoreWebView2 is null: {1}", !DialogResult.HasValue, webBrowser.CoreWebView2 == null);
                        // DialogResult already has a value if the dialog is closing, for example
                        // after the close button or a failed initialization. In that case the
                        // browser is neither configured nor navigated.
                        if (!DialogResult.HasValue && webBrowser.CoreWebView2 != null)
                        {
                            webBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                            webBrowser.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                            webBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                            webBrowser.CoreWebView2.Settings.IsScriptEnabled = false;
                            webBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;
                            webBrowser.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
                            Navigate();
                        }

                        // If the dialog is still open but CoreWebView2 is null, the timer still
                        // starts, so the dialog closes after 9 seconds instead of showing the
                        // loader forever.
                        if (!DialogResult.HasValue)
                        {
                            timer.Start();   // will close dialog if no navigation is complet within 9 seconds.
                        }
                    });
                });
            BBLog.Info(MethodBase.GetCurrentMethod(), "After init web browser");

            // The continuations reach the UI thread through Dispatcher.Invoke, so they cannot run
            // until this constructor returns. The interval and Tick handler are therefore in place
            // before the timer can start.
            timer.Interval = TimeSpan.FromSeconds(9);
            timer.Tick += Timer_Tick;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void BBDialogBase_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // EnsureHandle creates the native window handle if it doesn't exist yet. BBUtils then
            // uses that handle to show the window and bring it to the foreground.
            var handle = new WindowInteropHelper(this).EnsureHandle();
            BBUtils.ShowWindow(handle, 1);
            BBUtils.win32SetForegroundWindow(handle);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void BBDialogBase_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WebBrowser_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter IsSuccess: {0}", e.IsSuccess);

            // The exception is logged whenever one is reported, but only an unsuccessful result
            // closes the dialog.
            if (e.InitializationException != null)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e.InitializationException);
            }

            if (!e.IsSuccess)
            {
                DialogResult = false;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The close button comes from the template, so its handler can only be attached once
            // the template is applied.
            btnClose.Click += (object sender, RoutedEventArgs e) =>
            {
                DialogResult = false;
            };
        }

        private void BBDialogBase_Closed(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The timer is stopped first, so a pending Tick cannot try to set DialogResult after
            // the window has closed.
            timer.Stop();
            try
            {
                ((HwndHost)webBrowser).Dispose();
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Reached only when 9 seconds pass without a successful first navigation. Closing with
            // false matches every other failure path.
            DialogResult = false;

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CoreWebView2_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The requested URI is passed to BBUtils.NavigateWeb. Setting Handled stops WebView2
            // from opening its own popup window.
            BBUtils.NavigateWeb(e.Uri);
            e.Handled = true;
        }

        private void Navigate()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (webBrowser?.CoreWebView2 == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no webBrowser");
                return;
            }

            // The flag is reset so that the completion of this navigation is processed rather than
            // ignored.
            webBrowserNavigated = false;
            webBrowser.CoreWebView2.Navigate(navigateUrl);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WebBrowser_NavigationStarting(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // After the first page has completed, every further navigation, such as a link click
            // inside the page, is cancelled, so the shown page stays fixed.
            if (webBrowserNavigated)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Already navigated, cancelling");
                e.Cancel = true;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WebBrowser_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (webBrowserNavigated) return;

            try
            {
                // The flag is set before success is checked, so even a failed first navigation
                // blocks later ones.
                webBrowserNavigated = true;

                if (e.IsSuccess)
                {
                    timer.Stop();
                    gridWebView.Visibility = Visibility.Visible;
                    ctrLoader.Visibility = Visibility.Hidden;
                }
                else
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), $"Error code {e.WebErrorStatus}");
                    // A failed load closes the dialog with the same false result as a timeout.
                    DialogResult = false;
                }
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public static void Show(string navigateUrl)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // ShowDialog blocks until DialogResult is set or the window is closed.
            new WhatsNewDialog(navigateUrl).ShowDialog();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

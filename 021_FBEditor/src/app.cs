/*
 * Starts the editor. It sets up logging, waits for the log server, and logs version, OS, memory
 * and monitor details. It then loads the common and editor settings, creates and shows the main
 * window, and opens a video passed as the first command-line argument. On session end it closes
 * the main window, and on exit it stops the log server before the base exit handling.
 */
using System;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.IO;
using NorvoFen;
using System.Globalization;
using System.Threading;
using PrideVex;
using FBUtils;
using BBLogLibraryCore;
using System.Windows.Forms;
using System.Windows.Threading;

namespace FBEditor
{
    public partial class App : System.Windows.Application
    {
        public FBEditorSettings editorSettings;
        public FBCommonSettings commonSettings;

        protected override void OnStartup(StartupEventArgs sea)
        {
            base.OnStartup(sea);

            BBLog.SetUnhandledExceptionHandling();
            BBLog.StartLogger("FBLogServer.exe");

            // подождем, пока запустится сервер логов
            Mutex mutex=null;
            // Polls for the mutex named by FBConst.LogServerRunningMutexName: 51 tries with 100 ms
            // sleeps between them, so about 5 s at most. Startup continues whether or not the
            // mutex appears.
            for (int i = 50; (!Mutex.TryOpenExisting(FBConst.LogServerRunningMutexName, out mutex)) && i > 0; i--)
            {
                Thread.Sleep(100);
            }
            // The mutex serves only as a readiness signal, so the opened handle is released right
            // away.
            if (mutex != null)
            {
                mutex.Dispose();
            }

            BBLog.SetThreadName("main");

            string sVersion = PrideVex.BBUtils.GetApplicationVersion();
            BBLog.Info(MethodBase.GetCurrentMethod(), "FlashBack version {0}", sVersion);

            CultureInfo cultureInfo = null;
            // A failure reading the installed UI culture is logged and leaves cultureInfo null for
            // the next log line.
            try
            {
                cultureInfo = CultureInfo.InstalledUICulture;
            }
            catch (Exception exc)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block on CultureInfo.InstalledUICulture");
                BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
            }
            // The memory figure is divided by 1024 three times with integer division, so a value
            // of 17179869184 logs as 16, and any remainder is dropped.
            BBLog.Info(MethodBase.GetCurrentMethod(), "OS: {0} {1}, Locale: {2}, Total RAM: {3}Gb", PrideVex.BBUtils.GetOSName(), Environment.Is64BitOperatingSystem ? "x64" : "x86", cultureInfo, PrideVex.BBUtils.GetTotalPhysicalMemory() / 1024 / 1024 / 1024);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before NorvoFenHelper.Init()");
            NorvoFenHelper.Init();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before FBCommonSettings.Load()");
            commonSettings = FBCommonSettings.Load();
            BBLog.SetLevel(BBLogLevel.Info);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Before BBEditorSettings.Load()");
            editorSettings = FBEditorSettings.Load();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Monitors list");
            foreach (var screen in Screen.AllScreens)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Device name: {0}, Friendly name: {1}, Bounds: {2}, Type: {3}, Working area: {4}, Extra scale: {5}, Primary: {6}",
                            screen.DeviceName, screen.DeviceFriendlyName(), screen.Bounds, screen.GetType(), screen.WorkingArea, screen.GetScale(), screen.Primary);
            }

            MainWindow mainWindow = new MainWindow();
            this.MainWindow = mainWindow;
            // Only an existing file path as the first argument is imported. Editing starts only
            // when ImportVideo returns a non-empty name, and the window is shown either way.
            if (sea.Args.Count() > 0 && File.Exists(sea.Args[0]))
            {
                // command line with video file
                string sMovieFileName = mainWindow.videoEditor.ImportVideo(sea.Args[0], null);
                if (!string.IsNullOrEmpty(sMovieFileName))
                {
                    mainWindow.StartEdit(sMovieFileName);
                }
            }

            this.MainWindow.Show();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            base.OnSessionEnding(e);

            // The is test already fails for null, so the cast below cannot yield null.
            if (this.MainWindow != null && this.MainWindow is MainWindow)
            {
                (this.MainWindow as MainWindow).Close();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        protected override void OnExit(ExitEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // The log server is stopped and awaited before base.OnExit runs.
            BBLog.StopServerAndWaitForExit();

            base.OnExit(e);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

/*
 * Launches the external log server when its executable is in the working directory, waits for it
 * through a named mutex, then names the main thread and logs the application version.
 */
using System.Windows;
using BBLogLibraryCore;
using System.Reflection;
using System.IO;
using System.Threading;

using PrideVex;

namespace FBRecorderWPFTest
{
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs sea)
        {
            base.OnStartup(sea);

            if (System.IO.File.Exists("FBLogServer.exe"))
            {

                BBLog.StartLogger("FBLogServer.exe");
            }

            // Wait for logger
            Mutex OtherLogger;
            int i32MaxNoOfAttempts = 50;
            // Polls at most 50 times with 100 ms sleeps, about 5 s in all; the loop ends early
            // once the mutex opens, and startup continues either way.
            while (!Mutex.TryOpenExisting("FlashBack FBLogServer Running", out OtherLogger) && i32MaxNoOfAttempts > 0)
            {
                --i32MaxNoOfAttempts;
                Thread.Sleep(100);
            }
            if (OtherLogger != null)
            {
                OtherLogger.Dispose();
            }

            BBLog.SetThreadName("main");


            string sVersion = BBUtils.GetApplicationVersion();
            BBLog.Info(MethodBase.GetCurrentMethod(), "FlashBack version {0}", sVersion);

        }
    }
}

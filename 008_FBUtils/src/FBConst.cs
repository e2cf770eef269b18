/*
 * Static names, folder and file names, service addresses and timings shared across the
 * application. Most values are plain fields. The three service-address properties switch between
 * test and production hosts using a per-user registry flag. UpdateUseTestUrl reads that flag when
 * any of them is first read and caches it for the rest of the process.
 */
using System;
using Microsoft.Win32;

namespace FBUtils
{
    public class FBConst
    {
        /// <summary>
        /// Null until the registry has been consulted. After that it holds the cached choice, so
        /// later reads of the address properties skip the registry.
        /// </summary>
        private static bool? bUseTestSiteURL = null;

        public static string CompanyName = "Initech";
        public static string AppNameFriendly = "Flashback Express";
        public static string AppNameLong = "Flashback Express 7";
        public static string AppNameLongNS = "FlashbackExpress7";
        public static string AppNameShort = "FBEx7";
        /// <summary>
        /// Static field initializers run in textual order. AppNameFriendly and AppNameShort must
        /// stay declared above these two lines, or these fields would be initialized to null.
        /// </summary>
        public static string ProductNameLong = AppNameFriendly;
        public static string ProductNameShort = AppNameShort;
        public static string AppVersion = "7";
        public static string AppLangFull = "English";
        public static string LogFolder = "Logs";
        public static string SendReportUrl2 = "https://logs.initech.example/api/log/create";
        public static string SendReportEmail = "support@videotool.example";
        public static string RecorderRunningMutexName = "FlashBack Express" + " " + "v7 Recorder Running";
        public static string EditorRunningMutexName = "FlashBack Express" + " " + "v7 Editor Running";
        public static string HubRunningMutexName = "FlashBack Express" + " " + "v7 HUB Running";
        public static string LogServerRunningMutexName = "FlashBack Express" + " " + "v7 FBProLogServer Running";
        public static string IPCManagerServerId = "FlashBack Express" + " " + "v7 IPC Manager";
        public static string IPCHubName = "HUB";
        public static string IPCRecorderName = "Recorder";
        public static string IPCEditorName = "Editor";
        public static string IPCFTSUploadAgentName = "FTSUploadAgent";

        public static string AccountUrl = "https://account." + "videotool.example";
        /// <summary>
        /// Each of the three address properties calls UpdateUseTestUrl first, so whichever one is
        /// read first triggers the registry lookup.
        /// </summary>
        public static string CDSUrl
        {
            get
            {
                UpdateUseTestUrl();
                return bUseTestSiteURL == true ? "https://regsys.initech-test.example" : "https://regsys-ws.initech.example";
            }
        }

        public static string CDSStatUrl
        {
            get
            {
                UpdateUseTestUrl();
                return bUseTestSiteURL == true ? "http://ws.test.initech.example" : "https://stats-ws.initech.example";
            }
        }

        public static string FBConnectUrl
        {
            get
            {
                UpdateUseTestUrl();
                return bUseTestSiteURL == true ? "https://test.connect-videotool.example" : "https://connect.videotool.example";
            }
        }

        private static void UpdateUseTestUrl()
        {
            if (bUseTestSiteURL == null)
            {
                // Set before touching the registry. If the key can be neither opened nor created,
                // the flag stays false (production hosts) and later calls do not retry.
                bUseTestSiteURL = false;

                // The key path is SOFTWARE\<CompanyName>\<AppNameLong> under HKEY_CURRENT_USER,
                // built from the constants above.
                string regPath = @"SOFTWARE\" + FBConst.CompanyName + @"\" + FBConst.AppNameLong;

                //Check if the registry directory exists
                var key = Registry.CurrentUser.OpenSubKey(regPath, true);
                // The key is opened writable because a missing or wrong-typed value is written
                // back below. If the key is absent it is created, and the lookup is skipped only
                // when both calls return null.
                if ((key != null) || ((key = Registry.CurrentUser.CreateSubKey(regPath)) != null))
                {
                    var val = key.GetValue("UseTestSiteURL");

                    // A DWORD value reads back as int. A missing value, or one of another type
                    // such as a string, is overwritten with DWORD 0, so the flag falls back to
                    // production.
                    if ((val == null) || val.GetType() != typeof(int))
                    {
                        key.SetValue("UseTestSiteURL", 0, RegistryValueKind.DWord);
                        val = 0;
                    }

                    // Any nonzero DWORD, for example 1, selects the test hosts.
                    bUseTestSiteURL = ((int)val == 0) ? false : true;

                    if ((bool)bUseTestSiteURL)
                    {
                        BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "CDSUrl test server");
                    }
                }
            }
        }

        public static string PrimeUrl = "https://www." + "videotool.example";
        public static string PrimeUrlLang(string lang)
        {
            // Null, empty and "en" all give the bare address. Any other code is appended as a path
            // segment: "de" gives PrimeUrl + "/de".
            if (!string.IsNullOrEmpty(lang) && lang != "en")
            {
                return PrimeUrl + "/" + lang;
            }
            else
            {
                return PrimeUrl;
            }
        }
        public static string Mp3Url = "https://mp3." + "videotool.example";
        public static string TemplatesUrl = "https://templates." + "videotool.example";
        public static string BackgroundsUrl = "https://backgrounds." + "videotool.example";
        public static string FilesUrl = "https://files." + "videotool.example";
        public static string HelpUrl = "https://help." + "videotool.example";
        /// <summary>
        /// Unlike PrimeUrlLang, this always appends "/l/" plus the code, even for "en" or an empty
        /// string.
        /// </summary>
        public static string HelpUrlLang(string lang) { return HelpUrl + "/l/" + lang; }

        public static string VideolanX264Folder = "VideolanX264";
        public static string WebcamBackgroundImagesFolder = "WebcamBackground";
        public static string UpdatesFolder = "Updates";
        public static string TitleTemplatesFolder = "TitleTemplates";
        public static string BinFolder = "bin";

        public static string MovieStatFileName = "MovieStat.dat";
        public static string ProjectStatFileName = "ProjectStat.dat";
        public static string UsageStatFileName = "UsageStat.dat";

        public static string FBGoogleClientId = "YOUR_GOOGLE_CLIENT_ID";
        public static string FBGoogleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        public static string FBDropboxClientId = "YOUR_DROPBOX_CLIENT_ID";
        public static string FBDropboxClientSecret = "";
        public static string FBMicrosoftClientId = "YOUR_MICROSOFT_CLIENT_ID";
        public static string FBMicrosoftClientSecret = "";

        public static string CrashFileName = "CrashStat.dat";

        public static TimeSpan AppReadyWaitTime = TimeSpan.FromSeconds(10);
    }
}

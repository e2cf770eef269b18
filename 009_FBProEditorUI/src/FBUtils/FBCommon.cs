/*
 * Shared static helpers for application startup and running: module checks, a splash screen,
 * localization, update checks, license verification, launching companion processes over IPC, and
 * repairing or merging recordings left from a previous session. Init stores the settings object
 * and localized texts that later methods read, so it must run before them. License state sits in
 * the static LicenseDetails and LicenseStatus; assigning LicenseStatus rebuilds the limitation set
 * that IsLicenseLimitedFor reads. Updates flow from InitCheckForUpdate to the hourly timer from
 * StartCheckForUpdates and end with StopCheckForUpdates. The recording repair and merge paths save
 * a status on each record before long work, so an interrupted run can be recognised on the next
 * start.
 */
using PrideVex;
using BBCustomControlsNew;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBTypesCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using Application = System.Windows.Application;

namespace FBUtils
{
    /// <summary>
    /// Every member is static, so the license, settings and limitation state held here is shared by
    /// the whole process rather than per instance.
    /// </summary>
    public class FBCommon
    {
        #region StartupFlags

        /// <summary>
        /// Command-line switch strings; StartRecorder and StartEditor pass caller-built flag
        /// strings as process arguments, and these constants are the values kept for such strings.
        /// </summary>
        public static readonly string hiddenOnStartupFlag = "/hide";
        public static readonly string noSplashOnStartupFlag = "/nosplash";
        public static readonly string noNewProjectOnStartupFlag = "/nonewproject";
        public static readonly string startedFromEditorFlag = "/startedfromeditor";
        public static readonly string autostartFlag = "/autostart";

        #endregion

        #region Packaging

        /// <summary>
        /// Own modules that CheckAllModules requires, as paths relative to the executable's folder;
        /// each must exist and carry a product version equal to the running application's version.
        /// </summary>
        private static readonly string[] packageList = new string[]
        {
            // Core modules
            @"BBAsio.dll",
            @"BBAudioBase.dll",
            @"BBAudioCore.dll",
            @"BBCustomControlsNew.dll",
            @"BBAudioControls.dll",
            @"BBLogLibraryCore.dll",
            @"BBIPCManagerCore.dll",
            @"BBUtils.dll",
            @"FBEditorCore.dll",
            @"FBLogServer.exe",
            @"FBRecorderCore.dll",

            // FlashbackPro modules
            @"FBProHubUI.exe",
            @"FBProRecorderUI.exe",
            @"FBProEditorUI.exe",
            @"FBProCommon.dll",
            @"FBProSettings.dll",
            @"NorvoFenNew.dll",
            @"FBProStyle.dll",

            // Third party modules
            @"FBThirdPartyToolkit.dll",
            @"FBTypesCore.dll",
            @"PexelsLib.dll",

            // Editor UI wrappers and helpers
            @"FBEditorWrappersAndHelpers.dll",

            // MKL modules
            @"FBMklDnnModelsManager.dll",
            @"MklDnn\CPU\FBMklDnnModelCPU.dll",

            // Blueberry.S3FileTransfer
            @"Blueberry.S3FileTransfer.dll",

            // TDF handler
            @"Blueberry.TDFHandler.dll",

            // FTS
            @"FTSClient.dll",
            @"FTSUploadAgent.exe",
        };

        /// <summary>
        /// External modules that CheckAllModules requires only to exist; their versions are not
        /// compared, because they do not share the application's version number.
        /// </summary>
        private static readonly string[] packageList3rdParty = new string[]
        {
            // Third party modules
            @"Newtonsoft.Json.dll",
            @"MaterialDesignColors.dll",
            @"MaterialDesignThemes.Wpf.dll",
            @"XamlAnimatedGif.dll",
            @"Emoji.Wpf.dll",
            @"Stfu.dll",
            @"Typography.GlyphLayout.dll",
            @"Typography.OpenFont.dll",
            @"Microsoft.Xaml.Behaviors.dll",
            @"avcodec-58.dll",
            @"avformat-58.dll",
            @"avutil-56.dll",
            @"swresample-3.dll",
            @"swscale-5.dll",
            @"Microsoft.WindowsAPICodePack.dll",
            @"Microsoft.WindowsAPICodePack.Shell.dll",
            @"DotNetProjects.SVGImage.dll",

            // MKL modules
            @"MklDnn\CPU\dnnl.dll",

            // WebView2
            @"Microsoft.Web.WebView2.Core.dll",
            @"Microsoft.Web.WebView2.WinForms.dll",
            @"Microsoft.Web.WebView2.Wpf.dll",
            @"runtimes\win-x64\native\WebView2Loader.dll",

            // NAudio
            @"NAudio.dll",

            // AWS SDK
            @"AWSSDK.Core.dll",
            @"AWSSDK.S3.dll",
            @"AWSSDK.SQS.dll",
        };

        #endregion

        #region Fields

        /// <summary>
        /// Folder of the executing assembly; every relative module path, culture folder and child
        /// executable path in this class is resolved against it.
        /// </summary>
        public static string ExecutionFolderPath
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        /// <summary>
        /// Falls back to "EN" when the setting is null or empty and always lowercases, so an unset
        /// culture yields "en" and "DE" yields "de"; the link properties build their URLs from this
        /// value.
        /// </summary>
        public static string CurrentLanguage
        {
            get 
            {
                string culture = CommonSettings.LocalizationCulture;
                if (string.IsNullOrEmpty(culture))
                    culture = "EN";

                return culture.ToLower();
            }
        }

        /// <summary>
        /// Localized dialog texts supplied through Init and shown by the update download, restore
        /// and merge progress dialogs.
        /// </summary>
        private static string DownloadingUpdateText;
        private static string FailedDownloadingUpdateText;
        private static string RestoreRecordingsText;
        private static string MergingRecordingsText; 

        /// <summary>
        /// Settings object set by Init; CurrentLanguage, SetupLocalization, the update checks and
        /// the license update all dereference it, so reading them before Init throws.
        /// </summary>
        private static FBCommonSettings CommonSettings;

        /// <summary>
        /// Features that can be restricted; only ScheduleRecording is ever added to the limitation
        /// set by the LicenseStatus setter.
        /// </summary>
        public enum FBLimitation
        {
            PCAudio,
            HDVideo,
            RecordingTime,
            ScheduleRecording
        }

        /// <summary>
        /// Answer an error callback gives CheckLicense: Unhandled shows the standard error message
        /// and stops, Continue proceeds with a guest status, Retry loops again, and Exit stops with
        /// failure.
        /// </summary>
        public enum LicenseErrorDialogResult
        {
            Unhandled,
            Continue,
            Exit,
            Retry
        }

        #endregion

        /// <summary>
        /// Must be called once before any member that reads CommonSettings or the localized texts;
        /// it only stores the references.
        /// </summary>
        internal static void Init(FBCommonSettings commonSettings, string downloadingUpdateText, string failedDownloadingUpdateText, string restoreRecordingsText, string mergingRecordingsText)
        {
            CommonSettings = commonSettings;
            DownloadingUpdateText = downloadingUpdateText;
            FailedDownloadingUpdateText = failedDownloadingUpdateText;
            RestoreRecordingsText = restoreRecordingsText;
            MergingRecordingsText = mergingRecordingsText;
        }

        /// <summary>
        /// Compares the license's status text with "PASTDUE" in upper-case invariant form, so
        /// "PastDue" also matches; with no license details it is false.
        /// </summary>
        internal static bool IsLicensePastDue
        {
            get { return (LicenseDetails != null) ? (LicenseDetails.LicenceInfo.Status.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "PASTDUE") : false; }
        }

        /// <summary>
        /// Expiry date moved back by the grace period, e.g. expiry on the 30th with a grace period
        /// of 7 gives the 23rd; with no license details it returns yesterday.
        /// </summary>
        internal static DateTime LicensePastDueDate
        {
            get
            {
                if (LicenseDetails != null)
                    return LicenseExpireDate.AddDays(-LicenseDetails.LicenceInfo.GracePeriod);
                else
                    return DateTime.Now.AddDays(-1);
            }
        }

        internal static bool IsLicenseValidBeta
        {
            get { return LicenseStatus == RegSysLicenceStatus.ValidBeta; }
        }

        /// <summary>
        /// True for any of the three guest statuses.
        /// </summary>
        internal static bool IsLicenseGuest
        {
            get { return LicenseStatus == RegSysLicenceStatus.ValidGuest || LicenseStatus == RegSysLicenceStatus.ValidGuest2 || LicenseStatus == RegSysLicenceStatus.ValidGuest3; }
        }

        /// <summary>
        /// Guest and beta statuses never count as trial even if the license mode says "TRIAL";
        /// otherwise the mode is compared case-insensitively and a missing mode gives false.
        /// </summary>
        internal static bool IsLicenseTrial
        {
            get
            {
                if (IsLicenseGuest || IsLicenseValidBeta)
                    return false;

                return (LicenseDetails?.LicenceInfo?.Mode?.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "TRIAL");
            }
        }

        /// <summary>
        /// Every status other than Valid and ValidBeta is limited, including Unknown, the guest
        /// statuses and Expired.
        /// </summary>
        internal static bool IsLicenseLimited
        {
            get { return LicenseStatus != RegSysLicenceStatus.Valid && LicenseStatus != RegSysLicenceStatus.ValidBeta; }
        }

        /// <summary>
        /// Returns yesterday when there are no details, DateTime.MaxValue when ExpiredOn is "never"
        /// in any casing, and yesterday again, with a warning, when the text fails invariant
        /// parsing or parses to the default date.
        /// </summary>
        internal static DateTime LicenseExpireDate
        {
            get
            {
                if (LicenseDetails == null)
                    return DateTime.Now.AddDays(-1);

                DateTime result = DateTime.MaxValue;
                if (LicenseDetails.LicenceInfo.ExpiredOn.ToUpper() != "NEVER")
                {
                    // Parsing uses the invariant culture so the server's date text is read the
                    // same on every machine locale.
                    if (!DateTime.TryParse(LicenseDetails.LicenceInfo.ExpiredOn, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result) || result == default(DateTime))
                    {
                        BBLog.Warning(MethodBase.GetCurrentMethod(), "Incorrect license expired on: {0}", LicenseDetails.LicenceInfo.ExpiredOn);
                        result = DateTime.Now.AddDays(-1);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Whole days from today's midnight to the expiry, truncated and never negative: an expiry
        /// 10.6 days away gives 10 and a past expiry gives 0; a MaxValue expiry gives a count in
        /// the millions that still fits an int.
        /// </summary>
        internal static int LicenseExpireDaysRemain
        {
            get { return Math.Max(0, (int)((LicenseExpireDate - DateTime.Today).TotalDays)); }
        }

        internal static bool IsLicenseExpired
        {
            get { return LicenseStatus == RegSysLicenceStatus.Expired; }
        }

        /// <summary>
        /// Limitation set rebuilt by the LicenseStatus setter; IsLicenseLimitedFor only reads it.
        /// </summary>
        private static HashSet<FBLimitation> _LicenseLimitations = new HashSet<FBLimitation>();
        internal static bool IsLicenseLimitedFor(FBLimitation limit)
        {
            return _LicenseLimitations.Contains(limit);
        }

        /// <summary>
        /// Key of the first linked license whose product name, upper-cased, equals the fixed plan
        /// name; null when there are no linked licenses or none matches.
        /// </summary>
        internal static string MaintenanceId
        {
            get 
            {
                string result = null;
                if (LicenseDetails?.LinkedLicences != null)
                    result = LicenseDetails?.LinkedLicences.Where(x => (x.Product.Name.ToUpper() == "MAINTENANCE PLAN")).Select(x => x.Licence.Key).FirstOrDefault();
                return result; 
            }
        }

        /// <summary>
        /// Process-wide license data; note that CheckLicense and both UpdateLicense overloads have
        /// ref parameters with this same name, so inside those methods the name refers to the
        /// parameter, not this property.
        /// </summary>
        internal static LicenceData LicenseDetails { get; set; }
        private static RegSysLicenceStatus _LicenseStatus = RegSysLicenceStatus.Unknown;
        private static bool _LicenseStatusSet = false;

        /// <summary>
        /// The setter overrides any assigned value with ValidGuest while the license is past due,
        /// and only rebuilds the limitations when the status actually changes or on the first
        /// assignment.
        /// </summary>
        public static RegSysLicenceStatus LicenseStatus
        {
            get { return _LicenseStatus; }
            set
            {
                if (IsLicensePastDue) 
                    value = RegSysLicenceStatus.ValidGuest;

                // The _LicenseStatusSet flag makes the first assignment rebuild the limitations
                // even when it assigns the initial Unknown value.
                if (_LicenseStatus != value || !_LicenseStatusSet)
                {
                    _LicenseStatus = value;
                    _LicenseStatusSet = true;

                    // Limitations are cleared before being recomputed, so moving to Valid or
                    // ValidBeta removes any earlier restriction.
                    _LicenseLimitations.Clear();
                    if (IsLicenseLimited)
                    {
                        // The switch has only a default branch, so every limited status currently
                        // gets just the ScheduleRecording limitation.
                        switch (_LicenseStatus)
                        {
                            default:
                                _LicenseLimitations.Add(FBLimitation.ScheduleRecording);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds an IPC license object from the first linked license that matches the fixed
        /// product name case-insensitively, is not in Trial mode, and either never expires or
        /// expires after the current UTC time; returns null otherwise.
        /// </summary>
        public static FBIPCFBCLicense FBCLicense
        {
            get 
            {
                // The predicate logs on every linked license it inspects, so the log shows one
                // entry per candidate checked before a match.
                LinkedLicence l = LicenseDetails?.LinkedLicences?.FirstOrDefault(x => {
                    BBLog.Info("FBCLicense enum", new object[0]);
                    if (x.Product.Name.Equals("Flashback Connect", StringComparison.OrdinalIgnoreCase) && !x.Licence.Mode.Equals("Trial", StringComparison.OrdinalIgnoreCase))
                    {
                        BBLog.Info("FBCLicense enum, FBC license, not Trial mode", new object[0]);
                        DateTime dt = DateTime.MaxValue;
                        if ((x.Licence.ExpiredOn.Equals("Never", StringComparison.OrdinalIgnoreCase) ||
                            (DateTime.TryParse(x.Licence.ExpiredOn, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt) && dt > DateTime.UtcNow)))
                        {
                            BBLog.Info("FBCLicense enum, FBC license with correct ExpireOn, exit", new object[0]);
                            return true;
                        }
                    }
                    BBLog.Info("FBCLicense enum exit with null", new object[0]);
                    return false; 
                }); 
                
                // The linked license supplies the key while the owner email comes from the main
                // license's info.
                if (l != null)
                    return new FBIPCFBCLicense(l.Licence.Key, LicenseDetails.LicenceInfo.OwnerEmail);
                else
                    return null;
            }
        }

        /// <summary>
        /// Packs the product name and version joined by a space, the main license key, the limited
        /// flag and the application version for IPC; null when no license is loaded.
        /// </summary>
        public static FBIPCFBProductInfo FBProductInfo
        {
            get 
            {
                if (LicenseDetails != null)
                    return new FBIPCFBProductInfo(LicenseDetails.Product.Name + " " + LicenseDetails.Product.Version, LicenseDetails.LicenceInfo.Key, IsLicenseLimited, PrideVex.BBUtils.GetApplicationVersion());
                else
                    return null; 
            }
        }

        #region Links

        /// <summary>
        /// Each link joins a language-specific base URL from FBConst, built from CurrentLanguage,
        /// with a fixed path.
        /// </summary>
        public static string HelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/category/ay2x1j45vc"; } }

        public static string LicenseFaqsLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/ocp8fh9zdk"; } }

        public static string LicenseHelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/jniaxc0uhm"; } }

        public static string ChangeLogLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/express7/changelog"; } }

        public static string FirstRunLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/pro/thanksforbuying"; } }

        public static string WebcamRequirementsHelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/x29n47sgpy"; } }

        public static string SupportLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/contact-support/"; } }

        public static string SalesLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/contact-sales/"; } }

        public static string UpgradeLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/express/store/"; } }

        public static string BuyMoreCreditsLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/express/credits/store/"; } }

        /// <summary>
        /// Passes null instead of the current language, so this link is built without a language.
        /// </summary>
        public static string VideoConverterLink { get { return FBConst.PrimeUrlLang(null) + "/video-converter"; } }

        public static string HowToUpdateFBv5VideoLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/ffwi4xz5nt"; } }

        public static string TransitionsHelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/batg6k94wx"; } }

        public static string VoiceOverHelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/vlbfp8ku4q"; } }

        public static string ZoomPanHelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/ev1d5bf9az"; } }

        public static string CursorHelpLink { get { return FBConst.HelpUrlLang(FBCommon.CurrentLanguage) + "/article/10prnn5oi1"; } }

        public static string WhatsNewLink { get { return FBConst.PrimeUrlLang(FBCommon.CurrentLanguage) + "/popup-whatsnew/"; } }

        #endregion

        #region Common

        /// <summary>
        /// Returns false when any listed module is missing or, for the own modules, when its file
        /// ProductVersion differs from the application version string; every failure is logged and
        /// checking continues so one run reports them all.
        /// </summary>
        internal static bool CheckAllModules(out bool needReinstall)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            string appVersion = PrideVex.BBUtils.GetApplicationVersion();
            string executionFolderPath = ExecutionFolderPath;
            needReinstall = false;

            bool result = true;

            foreach (string fileName in packageList)
            {
                string filePath = Path.Combine(executionFolderPath, fileName);
                bool found = File.Exists(filePath);
                if (found)
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    // An exact string comparison, so the versions must match character for
                    // character, not just numerically.
                    if (appVersion != versionInfo.ProductVersion)
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Incorrect version");
                        found = false;
                    }
                }

                // Results are combined with &=, so a single failed file makes the whole check fail
                // without stopping the loop.
                result &= found;

                if (!found)
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed check '{0}'", filePath);
            }

            foreach (string fileName in packageList3rdParty)
            {
                string filePath = Path.Combine(executionFolderPath, fileName);
                bool found = File.Exists(filePath);
                result &= found;

                if (!found)
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed check '{0}'", filePath);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// A null splash is ignored; Close, Hide and Show map to their own di_ calls and every
        /// other state is forwarded to di_SetState.
        /// </summary>
        internal static void UpdateSplashState(Splash splash, SplashState state)
        {
            if (splash == null)
                return;

            switch (state)
            {
                case SplashState.Close:
                    splash.di_Close();
                    break;

                case SplashState.Hide:
                    splash.di_Visible(false);
                    break;

                case SplashState.Show:
                    splash.di_Visible(true);
                    break;
                    
                default:
                    splash.di_SetState(state);
                    break;
            }
        }

        /// <summary>
        /// Creates the splash window on its own STA thread running a WPF dispatcher loop, so it
        /// keeps drawing while the calling thread does blocking startup work.
        /// </summary>
        internal static Splash ShowSplash(SplashState state = SplashState.Init)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            Splash splashUi = null;

            Thread myThread = new Thread(() =>
            {
                splashUi = new Splash();
                splashUi.SetState(state);
                splashUi.SetVersion(PrideVex.BBUtils.GetApplicationVersion());
                splashUi.Show();

                // Dispatcher.Run blocks this thread and pumps its messages until the dispatcher is
                // shut down; the splash window belongs to this thread.
                System.Windows.Threading.Dispatcher.Run();
            });
            myThread.Priority = ThreadPriority.Highest;
            myThread.SetApartmentState(ApartmentState.STA);
            myThread.Start();

            // Polls every 50 ms until the other thread has created the window, so the caller never
            // receives null; other code here reaches the splash only through its di_ methods.
            while (splashUi == null)
                Thread.Sleep(50);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return splashUi;
        }

        /// <summary>
        /// Starts the log server process and waits up to 50 tries of 100 ms, about five seconds,
        /// for its named mutex to appear; it continues even if the mutex never shows up.
        /// </summary>
        internal static void StartLogServer()
        {
            // Set handler for unhandled exceptions
            BBLog.SetUnhandledExceptionHandling();

            BBLog.StartLogger("FBLogServer.exe");

            Mutex sync;

            for (int i = 50; !Mutex.TryOpenExisting(FBConst.LogServerRunningMutexName, out sync) && i > 0; i--)
                Thread.Sleep(100);

            // The mutex is opened only to detect that the server is running, so the handle is
            // released straight away.
            if (sync != null)
                sync.Dispose();

            // Set name for main thread
            BBLog.SetThreadName("main");
        }

        /// <summary>
        /// Writes the application version, OS, architecture, installed UI culture, RAM, .NET
        /// versions and one line per monitor to the log.
        /// </summary>
        internal static void LogPCInfo()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Flashback version {0}", PrideVex.BBUtils.GetApplicationVersion());

            // The UI culture installed with the operating system.
            System.Globalization.CultureInfo installedCultureInfo = null;
                
            // Reading InstalledUICulture is guarded so a failure only logs and the culture is
            // logged as empty.
            try
            {
                installedCultureInfo = System.Globalization.CultureInfo.InstalledUICulture;
            }
            catch (Exception eGetUICulture)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "In catch block on CultureInfo.InstalledUICulture");
                BBLog.Exception(MethodBase.GetCurrentMethod(), eGetUICulture);
            }

            // RAM is divided by 1024 three times with integer division, so 17,179,869,184 bytes
            // prints as 16 and 8.5 GB prints as 8.
            BBLog.Info(MethodBase.GetCurrentMethod(), "OS: {0} {1}, Locale: {2}, Total RAM: {3}Gb",
                PrideVex.BBUtils.GetOSName(),
                Environment.Is64BitOperatingSystem ? "x64" : "x86",
                installedCultureInfo,
                PrideVex.BBUtils.GetTotalPhysicalMemory() / 1024 / 1024 / 1024);

            BBLog.Info(MethodBase.GetCurrentMethod(), ".NET versions: {0}", PrideVex.BBUtils.GetNETVersions());

            // get monitors info
            BBLog.Info(MethodBase.GetCurrentMethod(), "Monitors list");

            foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                System.Windows.Point scale = ScreenInterrogatory.GetScale(screen);
                System.Drawing.Point dpi = ScreenInterrogatory.GetDpi(screen);
                // DPI is shown as a percentage of 96, e.g. 144 DPI prints as 150%.
                BBLog.Info(MethodBase.GetCurrentMethod(), "Device name: {0}, Friendly name: {1}, Bounds: {2}, Working area: {3}, DPI: {4}%x{5}%, Extra scale: {6}x{7}, Primary: {8}",
                    screen.DeviceName, ScreenInterrogatory.DeviceFriendlyName(screen),
                    screen.Bounds, screen.WorkingArea,
                    (dpi.X * 100) / 96, (dpi.Y * 100) / 96,
                    scale.X, scale.Y,
                    screen.Primary);
            }
        }

        /// <summary>
        /// Applies the culture named in settings when a folder of that name exists next to the
        /// executable, e.g. "de" needs a "de" subfolder; otherwise it clears the setting and
        /// applies defaultCultureInfo if one was given.
        /// </summary>
        internal static System.Globalization.CultureInfo SetupLocalization(System.Globalization.CultureInfo defaultCultureInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Save current UI culture
            System.Globalization.CultureInfo tempCultureInfo = Thread.CurrentThread.CurrentUICulture;

            // Try set localization culture in settings
            if (!string.IsNullOrEmpty(CommonSettings.LocalizationCulture) && System.IO.Directory.Exists(Path.Combine(FBCommon.ExecutionFolderPath, CommonSettings.LocalizationCulture)))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Set locale to {0}", CommonSettings.LocalizationCulture);
                Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(CommonSettings.LocalizationCulture);
            }
            else
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Reset locale");
                // Clearing the setting makes CurrentLanguage fall back to "en" from now on.
                CommonSettings.LocalizationCulture = "";

                // Try set default culture info
                if (defaultCultureInfo != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Reset locale to default {0}", defaultCultureInfo);
                    Thread.CurrentThread.CurrentUICulture = defaultCultureInfo;
                }
            }

            // If no default culture info, try to use temp culture info
            if (defaultCultureInfo == null)
                defaultCultureInfo = tempCultureInfo;

            // The return is defaultCultureInfo, or the thread's UI culture captured before any
            // change when no default was given; it is never the culture taken from settings.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return defaultCultureInfo;
        }

        /// <summary>
        /// Suffix pattern appended to the short app name and passed unformatted to BBUpdate as the
        /// installer file name pattern.
        /// </summary>
        private static readonly string updateFileNamePattern = "_v{0}.exe";

        /// <summary>
        /// Folder for downloaded installers under the custom data path; InitCheckForUpdate cleans
        /// it when no newer version is found.
        /// </summary>
        public static string UpdatesPath
        {
            get { return Path.Combine(FBSettings.GetCustomDataPath(), FBConst.UpdatesFolder); }
        }
        
        /// <summary>
        /// Returns the BBUpdate object for later background checks, or null after a successful
        /// immediate install or after the forced update path, whether or not that install happened.
        /// </summary>
        internal static BBUpdate InitCheckForUpdate(Splash splash)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            string appVersion = PrideVex.BBUtils.GetApplicationVersion();

            BBUpdate CheckForUpdate = new BBUpdate(UpdatesPath, FBConst.AppNameShort + updateFileNamePattern);
            string updateVersion;
            string updateUrl;
            // A forced update is a separate query, with the third argument true, whose version
            // must also be newer than the running one; it decides whether the download dialog
            // below is shown.
            if (IsNewVersionAvailable(out updateVersion, out updateUrl))
            {
                string forcedUpdateVersion, forcedUpdateUrl;
                bool forcedUpdate = (BBUpdate.GetLastUpdate(FBConst.AppNameShort, !CommonSettings.AllowAlphaUpdates, true, out forcedUpdateVersion, out forcedUpdateUrl) &&
                                     (new Version(forcedUpdateVersion) > new Version(appVersion)));
                BBLog.Info(MethodBase.GetCurrentMethod(), "Found update {0}", updateVersion);
                if (forcedUpdate)
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Force update mode (found {0})", forcedUpdateVersion);

                CheckForUpdate.SetDesiredVersion(updateVersion, updateUrl);
                // When BBUpdate already reports the desired version as available, it is installed
                // at once without a download dialog.
                if (CheckForUpdate.IsAvailableUpdate)
                {
                    if (splash != null)
                        splash.di_Close();

                    // Only a successful install clears the object; after a failed install the
                    // caller still gets it for background checks.
                    if (InstallUpdate(CheckForUpdate))
                        CheckForUpdate = null;
                }
                else if (forcedUpdate)
                {
                    if (splash != null)
                        splash.di_Close();

                    bool needInstall = false;

                    // Repeats the download until it succeeds or the user gives up by cancelling
                    // the progress dialog or choosing Cancel in the failure message.
                    while (!needInstall)
                    {
                        BBProgressDialogOptions options = new BBProgressDialogOptions();
                        options.Caption = FBConst.AppNameFriendly;
                        options.Text = DownloadingUpdateText;
                        options.Topmost = true;
                        options.BringToFront = true;

                        BBProgressDialog progressDlg = BBProgressDialog.Create(options);
                        // The task runs off the UI thread; the dialog result is the value returned
                        // here, true only when the download finished without a cancel request.
                        needInstall = progressDlg.ShowWithAsyncTask((dlg, prm) =>
                        {
                            bool result = true;
                            // Called by BBUpdate during the download; it checks the cancel token
                            // and marshals progress to the UI dispatcher at Send priority.
                            BBUpdate.ProgressHandler progresscallback = (current, total) =>
                            {
                                if (dlg.CancelToken.IsCancellationRequested)
                                    result = false;

                                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    if (result)
                                    {
                                        progressDlg.Maximum = total;
                                        progressDlg.Progress = current;
                                    }
                                    else
                                    {
                                        // On cancel the download is stopped from the dispatcher
                                        // rather than from the progress callback itself.
                                        CheckForUpdate.StopDownloadUpdate();
                                    }
                                }), System.Windows.Threading.DispatcherPriority.Send);
                            };

                            CheckForUpdate.Progress += progresscallback;

                            CheckForUpdate.StartDownloadUpdate();
                            CheckForUpdate.WaitDownloadUpdateFinish();

                            // The handler is removed after the wait so a later download, including
                            // one from the background timer, does not update a closed dialog.
                            CheckForUpdate.Progress -= progresscallback;

                            return result;
                        }, null);

                        // A finished task that still leaves no installable update counts as a
                        // failure, so the user is asked again.
                        if (!needInstall || !CheckForUpdate.IsAvailableUpdate)
                        {
                            needInstall = false;
                            if (progressDlg.CancelToken.IsCancellationRequested || BBDialog.Show(FailedDownloadingUpdateText, FBConst.AppNameFriendly, BBMessageBoxButtons.OKCancel, BBMessageBoxIcon.Warning) == BBDialogResult.Cancel)
                                break;
                        }
                    }

                    if (needInstall)
                        InstallUpdate(CheckForUpdate);

                    // The forced path always returns null so no background checking follows it.
                    CheckForUpdate = null;
                }
            }
            else
            {
                // With no newer version, leftover installers in the updates folder are cleared.
                BBUpdate.CleanDownloads(FBCommon.UpdatesPath);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return CheckForUpdate;
        }

        /// <summary>
        /// True only when the service returns a version strictly greater than the running one,
        /// compared as System.Version so "6.10" beats "6.9"; the out values are nulled when false.
        /// </summary>
        internal static bool IsNewVersionAvailable(out string updateVersion, out string updateUrl)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool found = (BBUpdate.GetLastUpdate(FBConst.AppNameShort, !CommonSettings.AllowAlphaUpdates, false, out updateVersion, out updateUrl) 
                         && (new Version(updateVersion) > new Version(PrideVex.BBUtils.GetApplicationVersion()))
                         );

            if (!found)
            {
                updateVersion = null;
                updateUrl = null;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", found);
            return found;
        }

        /// <summary>
        /// Runs the downloaded installer with a fixed argument string and returns what BBUpdate
        /// reports.
        /// </summary>
        internal static bool InstallUpdate(BBUpdate CheckForUpdate)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool result = CheckForUpdate.InstallUpdate("SIMPLIFIED_UI=yes");
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// Checks right away and then every hour (3600 × 1000 ms) on a thread-pool timer; the
        /// caller owns the returned timer and passes it to StopCheckForUpdates.
        /// </summary>
        internal static System.Threading.Timer StartCheckForUpdates(BBUpdate CheckForUpdate)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            int period = 3600 * 1000;
            System.Threading.Timer CheckForUpdatesTimer = new System.Threading.Timer((object arg) =>
            {
                string updateVersion;
                string updateUrl;
                // A check is skipped while a download is still running, so overlapping ticks do
                // not start a second download.
                if (!CheckForUpdate.IsDownloading && IsNewVersionAvailable(out updateVersion, out updateUrl))
                {
                    BBLog.Info("CheckForUpdatesTimer new version is available {0}", updateVersion);

                    CheckForUpdate.SetDesiredVersion(updateVersion, updateUrl);
                    // Only starts a download when the desired version is not already available, so
                    // each newer version is fetched once in the background.
                    if (!CheckForUpdate.IsAvailableUpdate)
                        CheckForUpdate.StartDownloadUpdate();
                }
            }, null, 0, period);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return CheckForUpdatesTimer;
        }

        /// <summary>
        /// Disposes the timer first so no new tick can start a download, then stops any running
        /// download, waiting up to three seconds; both arguments may be null.
        /// </summary>
        internal static void StopCheckForUpdates(BBUpdate CheckForUpdate, System.Threading.Timer timer)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (timer != null)
                timer.Dispose();

            if (CheckForUpdate != null)
                CheckForUpdate.StopDownloadUpdate(TimeSpan.FromSeconds(3));

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The ref parameters shadow the static LicenseDetails and LicenseStatus, so this method
        /// fills the caller's variables, not the static properties, unless the caller passes those
        /// in. Returns true for Valid or Missing results, or when the callback answers Continue.
        /// </summary>
        internal static bool CheckLicense(FBStats fbStats, Splash splash, ref LicenceData LicenseDetails, ref RegSysLicenceStatus LicenseStatus, out bool needUpdateUI,
                                          Func<CDSLicense.VerifyLicenseResult, LicenseErrorDialogResult> errorCallback = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Check license
            CDSLicense.VerifyLicenseResult verifyRes;
            bool licenseValid;
            while (true)
            {
                string newLicenseText;
                // Each loop pass reloads the license file, so a Retry sees any license saved
                // meanwhile.
                LicenseDetails = CDSLicense.LoadLicense(FBSettings.GetLicenseFilePath(), out newLicenseText);

                // Try to update license info from http-server
                verifyRes = FBCommon.UpdateLicense(fbStats, LicenseDetails?.LicenceInfo?.Key, newLicenseText, true, ref LicenseDetails, ref LicenseStatus, out needUpdateUI);

                // Try to create guest license, if the check was cancelled, or no license or only a trial license was found
                if ((verifyRes == CDSLicense.VerifyLicenseResult.Cancelled) || ((verifyRes != CDSLicense.VerifyLicenseResult.Valid) && ((LicenseDetails == null) || ((LicenseDetails.LicenceInfo?.Mode != null) && (LicenseDetails.LicenceInfo.Mode.ToUpper() == "TRIAL")))))
                {
                    // The guest license request runs on a thread pool task and .Result blocks this
                    // thread until it finishes.
                    var r = Task.Run(() =>
                    {
                        using (CDSRestClient cds = new CDSRestClient(FBConst.CDSUrl))
                            return cds.CreateGuestLicense(FBConst.ProductNameShort);
                    }).Result;

                    // Only a reply with result code 0 is used; its key is then verified through
                    // the same UpdateLicense path.
                    if ((r != null) && (r.Result == 0))
                        verifyRes = FBCommon.UpdateLicense(fbStats, r.LicenceKey, null, true, ref LicenseDetails, ref LicenseStatus, out needUpdateUI);
                }

                // Missing counts as valid, so having no license at all does not stop startup.
                licenseValid = IsVerifyLicenseValid(verifyRes);
                if (licenseValid)
                    break;

                //
                // License has some problems, display a message dialog and ask what to do next
                //
                if (splash != null)
                    splash.di_Close();

                LicenseErrorDialogResult res = LicenseErrorDialogResult.Unhandled;
                if (errorCallback != null)
                   res = errorCallback(verifyRes);

                if (res == LicenseErrorDialogResult.Unhandled)
                {
                    // With no callback, or an Unhandled answer, the standard error message is
                    // shown and the loop ends with licenseValid false.
                    CDSLicense.ShowLicenseErrorMessage(null, verifyRes, FBConst.AppNameFriendly, FBConst.AppNameLong, FBCommon.SupportLink, FBCommon.LicenseHelpLink, FBConst.AccountUrl, FBCommon.SalesLink, FBCommon.UpgradeLink, LicenseDetails, false, false);
                    break;
                }
                else if (res == LicenseErrorDialogResult.Continue)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Proceed as free user");

                    // Continue forces a guest status so the application runs as a free user.
                    LicenseStatus = RegSysLicenceStatus.ValidGuest;
                    verifyRes = CDSLicense.VerifyLicenseResult.Valid;

                    licenseValid = IsVerifyLicenseValid(verifyRes);
                    break;
                }
                else if (res == LicenseErrorDialogResult.Retry)
                {
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "Retry checking license again");
                    // Retry goes back to reloading and reverifying without closing anything else.
                    continue;
                }

                break;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", licenseValid);
            return licenseValid;
        }

        /// <summary>
        /// Valid and Missing are accepted; every other verify result is a failure.
        /// </summary>
        private static bool IsVerifyLicenseValid(CDSLicense.VerifyLicenseResult verifyRes)
        {
            return (verifyRes == CDSLicense.VerifyLicenseResult.Valid) || (verifyRes == CDSLicense.VerifyLicenseResult.Missing);
        }

        /// <summary>
        /// With no license details the result is Missing and the status ValidGuest3; otherwise
        /// CDSLicense decides both from the details and text.
        /// </summary>
        private static CDSLicense.VerifyLicenseResult VerifyLicenseInternal(LicenceData LicenseDetails, string licenseText, out RegSysLicenceStatus LicenseStatus)
        {
            // Check license
            CDSLicense.VerifyLicenseResult result = CDSLicense.VerifyLicenseResult.Missing;

            RegSysLicenceStatus RegSysStatus = RegSysLicenceStatus.ValidGuest3;
            if (LicenseDetails != null)
                result = CDSLicense.VerifyLicense(LicenseDetails, licenseText,
                                                  FBConst.ProductNameLong, FBConst.AppVersion, FBConst.AppLangFull, out RegSysStatus);

            LicenseStatus = RegSysStatus;

            return result;
        }

        /// <summary>
        /// Returns Missing at once for an empty key without any network call. Otherwise asks the
        /// server for the license details and new text, saves or deletes the local license through
        /// the other overload, then verifies the text.
        /// </summary>
        internal static CDSLicense.VerifyLicenseResult UpdateLicense(FBStats fbStats, string licenseKey, string licenseText,
                                                          bool updateUI, ref LicenceData LicenseDetails, ref RegSysLicenceStatus LicenseStatus, out bool needUpdateUI)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            needUpdateUI = false;

            if (string.IsNullOrEmpty(licenseKey))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, empty license key");
                return CDSLicense.VerifyLicenseResult.Missing;
            }
            string newLT = null;
            // The server call runs on a thread pool task and .Result blocks the caller until it
            // returns.
            var r = Task.Run(() =>
            { 
                using (CDSRestClient cds = new CDSRestClient(FBConst.CDSUrl))
                    return cds.GetLicenseDetails(licenseKey, out newLT);
            }).Result;

            // With no reply the passed-in text and details are kept and verified as they are; with
            // a reply its text replaces the passed-in text even when the result code is nonzero.
            if (r != null)
            {
                licenseText = newLT;
                LicenceData prod = null;
                // A nonzero result code leaves prod null, which makes the other overload clear the
                // details and delete the local license file.
                if (r.Result == 0)
                    prod = r.ProductLicence;

                needUpdateUI = UpdateLicense(fbStats, prod, licenseText, r.ExtraDetails, updateUI, ref LicenseDetails, ref LicenseStatus);
            }

            // An empty text gives Invalid without verifying, and LicenseStatus is then left as it
            // was.
            CDSLicense.VerifyLicenseResult result = CDSLicense.VerifyLicenseResult.Invalid;
            if (!string.IsNullOrEmpty(licenseText))
                result = VerifyLicenseInternal(LicenseDetails, licenseText, out LicenseStatus);
            else
                BBLog.Warning(MethodBase.GetCurrentMethod(), "license text is empty");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        // Return true, if license was updated
        internal static bool UpdateLicense(FBStats fbStats, LicenceData newLD, string newLT, ExtraLicenceDetails extraDetails, 
                                    bool updateUI, ref LicenceData LicenseDetails, ref RegSysLicenceStatus LicenseStatus)
        {
            // Saves or deletes the license file, updates the details only when updateUI is set,
            // copies them into fbStats and updates the alpha updates setting; returns true when
            // reverification changed the status.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBLog.Info(MethodBase.GetCurrentMethod(), "Current AllowAlphaUpdates: {0}", CommonSettings.AllowAlphaUpdates);

            bool needUpdateUI = false;

            // The current setting is kept when the new license comes without extra details.
            bool newAllowAlphaUpdates = CommonSettings.AllowAlphaUpdates;
            if (newLD != null)
            {
                // The file is written even when updateUI is false; only the in-memory details are
                // left alone then.
                CDSLicense.SaveLicense(newLT, FBSettings.GetLicenseFilePath());
                if (updateUI)
                    LicenseDetails = newLD;

                if (extraDetails != null)
                    newAllowAlphaUpdates = extraDetails.AllowAlphaUpdates;
            }
            else
            {
                if (updateUI)
                    LicenseDetails = null;

                // Losing the license always turns alpha updates off.
                newAllowAlphaUpdates = false;
                CDSLicense.DeleteLicense(FBSettings.GetLicenseFilePath());
            }

            if (fbStats != null)
                fbStats.LicenseDetails = LicenseDetails;

            CommonSettings.AllowAlphaUpdates = newAllowAlphaUpdates;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Updated AllowAlphaUpdates: {0}", CommonSettings.AllowAlphaUpdates);

            if (updateUI)
            {
                RegSysLicenceStatus oldLicenseStatus = LicenseStatus;
                VerifyLicenseInternal(LicenseDetails, newLT, out LicenseStatus);

                // Comparing against the status before reverification tells the caller whether the
                // UI must refresh.
                needUpdateUI = (oldLicenseStatus != LicenseStatus);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with needUpdateUI: {0}", needUpdateUI);
            return needUpdateUI;
        }

        /// <summary>
        /// Polls the IPC client list every 200 ms for a client named appName that reports ready;
        /// waitTime sets how many polls may run without such a client, e.g. 10 s gives 50 polls.
        /// </summary>
        private static bool GetAppReady(BBIPCManager ipcManager, string appName, TimeSpan waitTime, CancellationToken cancellationToken)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, appName: {0}, waitTime: {1}s",
                appName,
                waitTime.TotalSeconds);

            bool result = false;

            // The count is only spent while the client is absent; once it is used up a present but
            // unready client is still waited for, until it becomes ready or the token is
            // cancelled.
            int iter = (int)waitTime.TotalMilliseconds / 200;
            while (!result && !cancellationToken.IsCancellationRequested)
            {
                BBIPCClient client = ipcManager.EnumClients().FirstOrDefault(x => x.Name == appName);
                if (client != null && client.IsReady)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found client with ready state");

                    result = true;
                    break;
                }

                if (iter > 0)
                {
                    iter--;

                    BBLog.Info(MethodBase.GetCurrentMethod(), "Wait for client with ready state");

                    try
                    {
                        // Cancelling the token makes the delay throw; the exception is swallowed
                        // and the loop condition then ends the wait.
                        Task.Delay(200, cancellationToken).Wait();
                    }
                    catch
                    {
                    }
                }
                else if (client != null)
                {
                    // Client has started, but not ready yet, keep waiting for it.
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Client has started, but not ready yet");
                    try
                    {
                        Task.Delay(200, cancellationToken).Wait();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // No client after the allowed polls means the process never registered, so the
                    // wait gives up with false.
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Cannot get client with ready state");

                    return false;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        /// <summary>
        /// True while CheckAndStartApp runs, so other code can tell that a launch is in progress.
        /// </summary>
        internal static bool IsStartingApp { get; private set; }

        /// <summary>
        /// Starts the process only when no client of that name exists, waits for it to report ready
        /// over IPC, optionally waits for its AppStarted message, then posts AppStart naming srcApp
        /// and this process ID. Returns false when the app is not ready in time or a Shutdown
        /// message arrives.
        /// </summary>
        internal static async Task<bool> CheckAndStartApp(BBIPCManager ipcManager, FBApplication srcApp, string appName, string appPath, string appArgs, bool waitAppStarted)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, srcApp: {0}, appName: {1}, appPath: {2}",
                srcApp,
                appName,
                appPath);

            IsStartingApp = true;
            bool result = false;

            // A client that is already ready skips launching and waiting entirely.
            BBIPCClient client = ipcManager.EnumClients().FirstOrDefault(x => x.Name == appName);
            if (client != null && client.IsReady)
                result = true;
            else
            {
                // Cancelled by a Shutdown message to end the readiness wait early.
                var cancellationToken = new CancellationTokenSource();
                // Cancelled when the new process sends AppStarted; it starts cancelled when the
                // caller does not want that wait, or when a client already exists.
                var waitAppToken = new CancellationTokenSource();

                if (!waitAppStarted)
                    waitAppToken.Cancel();

                int newProcessId = 0;

                BBIPCManagerMessageHandler messageEvtDelegate = (sender, e) =>
                {
                    switch ((FBIPCMessageTypes)e.Type)
                    {
                        case FBIPCMessageTypes.AppStarted:
                            {
                                FBIPCAppStarted msg = e.MessageAs<FBIPCAppStarted>();
                                // AppStarted from any other process is ignored so an older
                                // instance cannot end the wait for the new one.
                                if (msg.ProcessId != newProcessId)
                                    break;

                                waitAppToken.Cancel();
                            }
                            break;

                        case FBIPCMessageTypes.Shutdown:
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Shutdown message received");
                            cancellationToken.Cancel();
                            break;
                    }
                };

                if (client == null)
                {
                    // Start new process
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Start new app process");
                    // UseShellExecute lets the shell launch the executable with its own defaults.
                    Process p = Process.Start(new ProcessStartInfo
                    {
                        FileName = appPath,
                        Arguments = appArgs,
                        UseShellExecute = true
                    });

                    BBLog.Info(MethodBase.GetCurrentMethod(), "App started");
                    newProcessId = p.Id;
                    // Grants the new process permission to bring its window to the foreground,
                    // which Windows otherwise refuses to a process not started by the foreground
                    // one.
                    PrideVex.BBUtils.win32AllowSetForegroundWindow((uint)newProcessId);

                    // The handler is attached only after a new process is launched; for an
                    // existing client no message is awaited.
                    ipcManager.Message += messageEvtDelegate;
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Message delegate set");
                }
                else
                {
                    waitAppToken.Cancel();
                }

                // The blocking poll runs on a thread pool task so awaiting it does not block the
                // caller's thread.
                result = await Task.Run(() =>
                {
                    return GetAppReady(ipcManager, appName, FBConst.AppReadyWaitTime, cancellationToken.Token);
                });

                // After readiness, waits up to AppReadyWaitTime in 100 ms steps for AppStarted,
                // giving the new process time to finish with the previous client session before it
                // is sent messages.
                if (result && !waitAppToken.IsCancellationRequested)
                {
                    await Task.Run(async () =>
                    {
                        DateTime dt = DateTime.Now;
                        // Wait a little for clean up previous client session, we won't receive response from it yet
                        while (!waitAppToken.IsCancellationRequested && (DateTime.Now - dt) < FBConst.AppReadyWaitTime)
                        {
                            try
                            {
                                await Task.Delay(100, waitAppToken.Token);
                            }
                            catch
                            {
                            }
                        }
                    });
                }

                // Removing the handler here also covers the case where none was attached.
                ipcManager.Message -= messageEvtDelegate;
            }

            // AppStart is posted only on success and tells the target which application and
            // process asked for it.
            if (result)
                ipcManager.PostObject((int)FBIPCMessageTypes.AppStart, new FBIPCAppStart(srcApp, Process.GetCurrentProcess().Id), appName, true);

            IsStartingApp = false;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        internal static async Task<bool> StartRecorder(BBIPCManager ipcManager, string flags)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Starts or finds the recorder without waiting for AppStarted, then asks it to
            // activate.
            bool res = await CheckAndStartApp(ipcManager, FBApplication.HUB, FBConst.IPCRecorderName, Path.Combine(ExecutionFolderPath, @"FBProRecorderUI.exe"), flags, false);
            if (res)
                ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCRecorderName, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }
        
        /// <summary>
        /// Waits for AppStarted and activates by default; callers can turn off either.
        /// </summary>
        internal static async Task<bool> StartEditor(BBIPCManager ipcManager, string flags, bool waitAppStarted = true, bool activate = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool res = await CheckAndStartApp(ipcManager, FBApplication.HUB, FBConst.IPCEditorName, Path.Combine(ExecutionFolderPath, @"FBProEditorUI.exe"), flags, waitAppStarted);
            if (res && activate)
                ipcManager.Post((int)FBIPCMessageTypes.Activate, null, FBConst.IPCEditorName, true);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        internal static async Task<bool> StartFTSUploadAgent(BBIPCManager ipcManager)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Starts the upload agent with no arguments and does not activate it.
            bool res = await CheckAndStartApp(ipcManager, FBApplication.HUB, FBConst.IPCFTSUploadAgentName, Path.Combine(ExecutionFolderPath, @"FTSUploadAgent.exe"), null, false);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Lets an already registered client process take the foreground, looked up by its IPC
        /// name; a missing client is only logged.
        /// </summary>
        internal static void IPCClientAllowSetForegroundWindow(BBIPCManager ipcManager, string name)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter name: {0}", name);
            BBIPCClient editorClient = ipcManager.EnumClients().FirstOrDefault(x => x.Name == name);
            if (editorClient != null)
                PrideVex.BBUtils.win32AllowSetForegroundWindow((uint)editorClient.ProcessId);
            else
                BBLog.Error(MethodBase.GetCurrentMethod(), "No client: {0}", name);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal static void GoToUpgradeLink(string refer)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The refer value is appended as given; the license key is added as a second query
            // parameter only when one is loaded.
            string link = FBCommon.UpgradeLink + "?refer=" + refer; 
            if (!string.IsNullOrEmpty(FBCommon.LicenseDetails?.LicenceInfo?.Key))
                link += "&l6=" + FBCommon.LicenseDetails?.LicenceInfo?.Key;

            PrideVex.BBUtils.NavigateWeb(link);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        internal static void GoToBuyMoreCreditsLink()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // This link has no query of its own, so the key parameter starts with "?".
            string link = FBCommon.BuyMoreCreditsLink;
            if (!string.IsNullOrEmpty(FBCommon.LicenseDetails?.LicenceInfo?.Key))
                link += "?l6=" + FBCommon.LicenseDetails?.LicenceInfo?.Key;

            PrideVex.BBUtils.NavigateWeb(link);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Formats seconds as HH:MM:SS from one hour up, MM:SS from one minute up and 00:SS below
        /// that, with at least one second shown: 3725 gives "01:02:05", 75 gives "01:15", 0.4 gives
        /// "00:01".
        /// </summary>
        internal static string GetDurationStr(double duration)
        {
            TimeSpan totalTime = TimeSpan.FromSeconds(duration);
            if (totalTime.TotalHours >= 1.0d)
                return string.Format("{0:D2}:{1:D2}:{2:D2}", totalTime.Hours, totalTime.Minutes, totalTime.Seconds);
            else if (totalTime.TotalMinutes >= 1.0d)
                return string.Format("{0:D2}:{1:D2}", totalTime.Minutes, totalTime.Seconds);
            else
                return string.Format("00:{0:D2}", Math.Max(totalTime.Seconds, 1));
        }

        /// <summary>
        /// Runs inside a progress dialog task; prm must be an FBRecordInfo array. Files that media
        /// info marks unusable are recovered into a temp file that then replaces the original.
        /// Returns true when any recovery yielded audio or video samples.
        /// </summary>
        internal static bool RestoreRecordings(FBRecordsList recordsList, BBProgressDialog progressDlg, object prm)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool res = false;
            FBRecordInfo[] restoreFiles = (FBRecordInfo[])prm;
            int count = restoreFiles.Count();
            for (int i = 0; i < restoreFiles.Count(); ++i)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Restore file {0}", restoreFiles[i].Path);

                // The MP4Restoring status is saved before the work starts, so if the process dies
                // mid-recovery the next RestoreRecordingsUI finds the record and deletes it.
                restoreFiles[i].Status = FBRecordStatus.MP4Restoring;
                recordsList.Save(false);

                BBLog.Info(MethodBase.GetCurrentMethod(), "Check file media info");
                TFBMediaInformationCore mediaInfo = TFBMediaInformationCore.ReadMediaInformation(restoreFiles[i].Path, TMediaReaderProviderCore.MediaReaderProviderFBP, null);
                BBLog.Info(MethodBase.GetCurrentMethod(), "Media info: CanUse {0}, video tracks {1}, audio tracks {2}", mediaInfo.CanUse, mediaInfo.VideoTracks.Count(), mediaInfo.AudioTracks.Count());
                // Usable files are left untouched and just marked Ready.
                if (!mediaInfo.CanUse)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Restore file");
                    string recPath = PrideVex.BBUtils.GetTempFile("recovered.mp4");
                    TMP4RecoverResultCore result = TFBMP4RecoverCore.Recover(restoreFiles[i].Path, recPath, false,
                        (i64Current, i64Total) =>
                        {
                            if (progressDlg != null)
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    progressDlg.Maximum = count;
                                    // Progress counts whole files, e.g. with three files and the
                                    // second half done it shows 1.5 of 3.
                                    progressDlg.Progress = i + ((double)i64Current / (double)i64Total);
                                }));
                            }

                            return true;
                        });

                    if (result != null)
                    {
                        // Results are combined with |=, so one successful recovery makes the whole
                        // call return true.
                        res |= ((result.ui32AudioSamplesRecovered > 0) || (result.ui32VideoSamplesRecovered > 0));
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Restored result: video samples recovered {0}, audio samples recovered {1}",
                            result.ui32VideoSamplesRecovered, result.ui32AudioSamplesRecovered);
                    }

                    // The original is deleted before the recovered file is moved in, since
                    // File.Move does not overwrite; if no recovered file exists the original is
                    // simply gone.
                    if (File.Exists(restoreFiles[i].Path))
                        PrideVex.BBUtils.TryDeleteFile(restoreFiles[i].Path);
                    if (File.Exists(recPath))
                        File.Move(recPath, restoreFiles[i].Path);
                }

                // Every file ends Ready whatever the recovery outcome.
                restoreFiles[i].Status = FBRecordStatus.Ready;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        /// <summary>
        /// Deletes records left in MP4Restoring by an interrupted earlier run, then repairs the
        /// Recovering ones in a modal progress dialog that cannot be cancelled, and adds each
        /// repaired record whose file still exists to recoveredRecs.
        /// </summary>
        internal static bool RestoreRecordingsUI(Splash splash, FBRecordsList recordsList, List<FBRecordInfo> recoveredRecs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool res = false;
            // MP4Restoring still set at startup means the earlier recovery never finished, so file
            // and record are discarded.
            FBRecordInfo[] badFiles = recordsList.Files.Where(x => x.Status == FBRecordStatus.MP4Restoring).ToArray();
            foreach (var f in badFiles)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Failed to recover in prev session, delete {0}", f.Path);
                if (File.Exists(f.Path))
                    PrideVex.BBUtils.TryDeleteFile(f.Path);

                recordsList.Remove(f.Id);
            }

            FBRecordInfo[] restoreFiles = recordsList.Files.Where(x => x.Status == FBRecordStatus.Recovering).ToArray();
            if (restoreFiles.Count() > 0)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Need to restore {0} records", restoreFiles.Count());

                FBCommon.UpdateSplashState(splash, SplashState.Hide);

                BBProgressDialogOptions options = new BBProgressDialogOptions();
                options.Caption = FBConst.AppNameFriendly;
                options.Text = RestoreRecordingsText;
                options.Topmost = true;
                options.BringToFront = true;
                options.DisableCancel = true;

                BBProgressDialog progressDlg = BBProgressDialog.Create(options);
                res |= progressDlg.ShowWithAsyncTask((dlg, prms) =>
                {
                    return RestoreRecordings(recordsList, progressDlg, prms);
                }, restoreFiles);

                // Records whose file was lost during recovery are not reported back.
                foreach (var rest in restoreFiles)
                {
                    if (File.Exists(rest.Path))
                        recoveredRecs.Add(rest);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        /// <summary>
        /// Argument passed through the progress dialog to MergeRecordings: the ordered records of
        /// one sequence and a window handle.
        /// </summary>
        internal class MergeParams
        {
            public FBRecordInfo[] sequence;
            public IntPtr hWnd;
        }

        /// <summary>
        /// Merges the existing video files of one sequence into a temp file, optionally keeps only
        /// the last TrimLength seconds, then moves the result to the first record's path and
        /// removes the other records. On failure it splits the sequence into standalone records.
        /// </summary>
        internal static bool MergeRecordings(FBRecordsList recordsList, BBProgressDialog progressDlg, object prm)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MergeParams p = (MergeParams)prm;

            // The first record's TrimLength is turned into milliseconds here and back into seconds
            // for the trim, so 30 becomes 30000 ms and then 30 s; zero means no trim.
            long durationMS = p.sequence.Length > 0 ? p.sequence[0].TrimLength : 0;
            durationMS *= 1000;

            // With a trim the merge fills 70% of the bar and the trim the rest; without one the
            // merge fills it all.
            double startPerc = (durationMS > 0) ? (0.7d) : 1.0d;

            string sequenceTempDir = PrideVex.BBUtils.GetTempDirectory(@"FBv6MergeProject");
            System.IO.Directory.CreateDirectory(sequenceTempDir);
            string projectPath = Path.Combine(sequenceTempDir, @"merged.mp4");

            // The Merging status is saved first so an interrupted run can be spotted by
            // MergeRecordingsUI on the next start.
            foreach (var r in p.sequence)
                r.Status = FBRecordStatus.Merging;

            recordsList.Save(false);

            double recordsLength = 0;
            List<string> mergeSequence = new List<string>();

            // Missing files are skipped; the others must contain a usable video track to join the
            // merge.
            foreach (var path in p.sequence.Where(x => File.Exists(x.Path)).Select(x => x.Path))
            {
                try
                {
                    TFBMediaInformationCore mediaInfo = TFBMediaInformationCore.ReadMediaInformation(path, TMediaReaderProviderCore.MediaReaderProviderFBP, null);
                    if (mediaInfo != null && mediaInfo.VideoTracks.Length > 0)
                    {
                        // Mouse pointer, webcam overlay, webcam mask and cursor-area tracks are
                        // left out, as are tracks with one sample or fewer.
                        var vTracks = mediaInfo.VideoTracks.Where(x => !x.IsMousePointer()
                                                                && !x.bIsScreenUnderWebCam && !x.bIsScreenUnderWebCamInfo
                                                                && !x.bIsWebCamMask
                                                                && !x.bIsAreaUnderMouseCursor && !x.bIsAreaUnderMouseCursorInfo
                                                                && x.i64SamplesNumber > 1).ToArray();

                        // A screen track is preferred and a webcam track is used only when no
                        // other track is left.
                        var vTrack = vTracks.FirstOrDefault(x => !x.bIsWebCam) ?? vTracks.FirstOrDefault();
                        if (vTrack != null)
                        {
                            // Track length is a fraction, e.g. (9000, 90) adds 100 seconds to the
                            // total used for trimming.
                            recordsLength += vTrack.tTrackLengthSecs.Item1 / (double)vTrack.tTrackLengthSecs.Item2;
                            mergeSequence.Add(path);
                        }
                    }
                    else
                        BBLog.Error(MethodBase.GetCurrentMethod(), "No video tracks in file: {0}", path);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }
            }

            bool mergeRes = false;
            // Two or more files are merged, a single file is copied as it is, and none leaves
            // mergeRes false.
            if (mergeSequence.Count > 1)
            {
                mergeRes = TFBMP4ToolsCore.MergeMP4Files(mergeSequence, projectPath, 3,
                    (i64Current, i64Total) =>
                    {
                        if (progressDlg != null)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                progressDlg.Maximum = i64Total;
                                progressDlg.Progress = i64Current * startPerc;
                            }));
                        }

                        return true;
                    });
            }
            else if (mergeSequence.Count == 1)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Single video file, just copy");
                File.Copy(mergeSequence[0], projectPath);

                mergeRes = true;
            }
            else
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "No video files to merge");
            }

            if (mergeRes && durationMS > 0)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Need to trim video to {0} ms", durationMS);

                try
                {
                    double trimFrom = 0;
                    double trimDuration = (double)durationMS / 1000;
                    // Keeps the end of the recording: 120 s in total with a 30 s trim keeps 90 to
                    // 120 s, while a trim of 150 s keeps all 120 s from zero.
                    if (trimDuration >= recordsLength)
                    {
                        trimDuration = recordsLength;
                    }
                    else
                    {
                        trimFrom = recordsLength - trimDuration;
                    }

                    string resultTrimPath = PrideVex.BBUtils.GetTempFile("trim.mp4");
                    bool trimRes = TFBRawMP4ClipExporterCore.Trim(projectPath, resultTrimPath, trimFrom, trimDuration,
                        (i64Current, i64Total) =>
                        {
                            if (progressDlg != null)
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    progressDlg.Maximum = i64Total;
                                    // The trim phase starts where the merge phase ended, e.g. 50
                                    // of 100 gives 100 × 0.7 + 50 × 0.3 = 85.
                                    progressDlg.Progress = i64Total * startPerc + (i64Current * (1d - startPerc));
                                }));
                            }

                            return true;
                        });

                    // A failed trim keeps the untrimmed merged file as the result.
                    if (trimRes)
                    {
                        PrideVex.BBUtils.TryDeleteFile(projectPath);
                        projectPath = resultTrimPath;
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "TFBRawMP4ClipExporterCore.Trim returned false");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during trimming is only logged, so the untrimmed merge is
                    // still used.
                    BBLog.Exception(ex);
                }
            }

            // Every source file is deleted and every record except the first is removed from the
            // list; the first record then points to the merged file.
            if (mergeRes)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Delete sequence records");

                foreach (var r in p.sequence)
                {
                    r.Status = FBRecordStatus.Ready;

                    if (File.Exists(r.Path))
                        PrideVex.BBUtils.TryDeleteFile(r.Path);

                    if (r != p.sequence[0])
                        recordsList.Remove(r.Id);
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), "Move merged record file");
                // The first record's file was deleted in the loop above, so the move can take its
                // path.
                File.Move(projectPath, p.sequence[0].Path);
            }
            else
            {
                if (File.Exists(projectPath))
                    PrideVex.BBUtils.TryDeleteFile(projectPath);

                foreach (var r in p.sequence)
                {
                    // Setting SequenceId to the record's own Id makes each record standalone, so
                    // MergeRecordingsUI will not try this sequence again.
                    r.SequenceId = r.Id;
                    r.Status = FBRecordStatus.Ready;
                }
            }

            // The temp folder is removed whatever the outcome.
            if (Directory.Exists(sequenceTempDir))
                PrideVex.BBUtils.TryDeleteDirectory(sequenceTempDir);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", mergeRes);
            return mergeRes;
        }

        /// <summary>
        /// Resets records left in Merging to Ready, then merges each sequence of two or more
        /// records in a modal progress dialog that cannot be cancelled, and reports the first
        /// record of each sequence whose file still exists through recoveredRecs.
        /// </summary>
        internal static bool MergeRecordingsUI(Splash splash, FBRecordsList recordsList, List<FBRecordInfo> recoveredRecs)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool res = false;
            // Leftover Merging records keep their SequenceId, so they are picked up and merged
            // again below.
            FBRecordInfo[] badFiles = recordsList.Files.Where(x => x.Status == FBRecordStatus.Merging).ToArray();
            foreach (var f in badFiles)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Failed to merge in prev session, set to ready {0}", f.Path);
                f.Status = FBRecordStatus.Ready;
            }

            // A record whose SequenceId differs from its Id belongs to a sequence headed by
            // another record; the distinct SequenceIds give one entry per sequence to merge.
            string[] mergeFiles = recordsList.Files.Where(x => x.SequenceId != x.Id).Select(x => x.SequenceId).Distinct().ToArray();
            if (mergeFiles.Count() > 0)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Need to merge {0} sequences", mergeFiles.Count());

                foreach (string sequenceId in mergeFiles)
                {
                    // Ordering by CreationTime puts the earliest record first, and MergeRecordings
                    // uses that first record's path and TrimLength for the result.
                    FBRecordInfo[] mergeSequence = recordsList.Files.Where(x => x.SequenceId == sequenceId).OrderBy(x => x.CreationTime).ToArray();
                    if (mergeSequence.Count() > 1)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), "Sequence of {0} records, merge them", mergeSequence.Count());

                        UpdateSplashState(splash, SplashState.Hide);

                        BBProgressDialogOptions options = new BBProgressDialogOptions();
                        options.Caption = FBConst.AppNameFriendly;
                        options.Text = MergingRecordingsText;
                        options.Topmost = true;
                        options.BringToFront = true;
                        options.DisableCancel = true;

                        BBProgressDialog progressDlg = BBProgressDialog.Create(options);

                        // A window handle is needed for MergeParams; without a splash a temporary
                        // hidden window supplies one and is closed after the merge.
                        IntPtr hWnd;
                        Window tmpWnd = null;
                        if (splash != null)
                            hWnd = splash.WndHandle;
                        else
                        {
                            tmpWnd = new Window();
                            hWnd = new WindowInteropHelper(tmpWnd).EnsureHandle();
                        }

                        res |= progressDlg.ShowWithAsyncTask((dlg, prms) =>
                        {
                            return FBCommon.MergeRecordings(recordsList, progressDlg, prms);
                        }, new MergeParams { sequence = mergeSequence, hWnd = hWnd});

                        if (tmpWnd != null)
                            tmpWnd.Close();
                    }
                    else if (mergeSequence.Count() > 0)
                    {
                        // A sequence of a single record is made standalone so it is not picked up
                        // again.
                        mergeSequence[0].SequenceId = mergeSequence[0].Id;
                    }

                    // The first record is reported whether or not a merge took place, as long as
                    // its file exists.
                    if (mergeSequence.Count() > 0 && File.Exists(mergeSequence[0].Path))
                        recoveredRecs.Add(mergeSequence[0]);

                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with result {0}", res);
            return res;
        }

        #endregion
    }
}

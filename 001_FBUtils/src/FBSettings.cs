/*
 * Persists settings objects as indented JSON files under the user's application-data folder,
 * optionally encrypted with a key, and reloads them with a fallback first to a .bak copy and then
 * to a fresh default instance. FBSettings is the base: SaveToPath writes through a .tmp file and
 * records the written path in lastPath, and a primary load does the same. Once lastPath is set and
 * Updated has a subscriber, UpdateFileWatcher watches that file, and changes are debounced through
 * a one-shot timer before being reported through Updated. FBCommonSettings, FBEditorSettings and
 * FBEditorState are the concrete payloads, each resetting its defaults in its constructor. FBConst
 * holds shared names and endpoints, with a registry flag choosing between two sets of service
 * addresses.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows;
using PrideVex;
using Newtonsoft.Json;
using BBLogLibraryCore;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Threading;
using System.Linq;

namespace FBUtils
{
    public delegate void FBSettingsUpdatedHandler(object sender, FBSettingsUpdatedArgs e);

    /// <summary>
    /// Base for persisted settings: it holds the file watcher state, and its static helpers turn a
    /// file name into a per-user path and move objects to and from JSON. Json.NET writes only
    /// public members by default, so the private and protected state below is not part of the saved
    /// file.
    /// </summary>
    public class FBSettings : IDisposable
    {
        /// <summary>
        /// Custom accessors rebuild the file watcher on every subscribe and unsubscribe, so a
        /// watcher exists only while there is at least one handler and a known lastPath; removing
        /// the last handler tears it down.
        /// </summary>
        public event FBSettingsUpdatedHandler Updated
        {
            add { OnUdated = (FBSettingsUpdatedHandler)Delegate.Combine(OnUdated, value); UpdateFileWatcher(); }
            remove { OnUdated = (FBSettingsUpdatedHandler)Delegate.Remove(OnUdated, value); UpdateFileWatcher(); }
        }

        /// <summary>
        /// Copies the delegate to a local first so a handler removed on another thread between the
        /// null check and the call cannot cause a null invocation.
        /// </summary>
        protected void raise_Updated(object sender, FBSettingsUpdatedArgs e)
        {
            FBSettingsUpdatedHandler handler = OnUdated;
            if (handler != null)
                handler(sender, e);
        }

        /// <summary>
        /// Backing multicast delegate for Updated; OnTimer and UpdateFileWatcher also read it
        /// directly.
        /// </summary>
        private FBSettingsUpdatedHandler OnUdated;
        private FileSystemWatcher fileWatcher;
        private System.Threading.Timer fileWatcherTimer;
        /// <summary>
        /// True while SaveToPath runs, so change notifications caused by this instance's own write
        /// can be told apart.
        /// </summary>
        private bool savingFile;
        /// <summary>
        /// Snapshot of savingFile taken at the first change of a burst; later changes in the same
        /// burst do not overwrite it.
        /// </summary>
        private bool savingFileOnTimer;
        /// <summary>
        /// Full path last written or loaded; the file watcher targets this path.
        /// </summary>
        protected string lastPath;

        /// <summary>
        /// Runs on a thread-pool thread once changes have been quiet for 100 ms. The flag passed to
        /// FBSettingsUpdatedArgs is true when the burst did not start during this instance's own
        /// save and false when it did. The timer is then disposed so the next change starts a fresh
        /// burst and takes a new savingFile snapshot.
        /// </summary>
        private void OnTimer(object state)
        {
            bool isInitial = !savingFileOnTimer;

            FBSettingsUpdatedArgs args = new FBSettingsUpdatedArgs(isInitial);

            FBSettingsUpdatedHandler handler = OnUdated;
            if (handler != null)
                handler(this, args);

            if (fileWatcherTimer != null)
            {
                fileWatcherTimer.Dispose();
                fileWatcherTimer = null;
            }
        }

        /// <summary>
        /// Debounce: each change event disposes any pending timer and starts a new 100 ms one-shot,
        /// so a write that fires several Changed events yields one OnTimer call 100 ms after the
        /// last one. The savingFile snapshot is taken only when no timer is pending, that is, at
        /// the first event of a burst.
        /// </summary>
        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (fileWatcherTimer != null)
            {
                fileWatcherTimer.Dispose();
            }
            else
            {
                savingFileOnTimer = savingFile;
            }
            fileWatcherTimer = new System.Threading.Timer(OnTimer, null, 100, System.Threading.Timeout.Infinite);
        }

        public FBSettings()
        {
            fileWatcher = null;
            fileWatcherTimer = null;
            savingFile = false;
        }

        /// <summary>
        /// Builds ApplicationData\CompanyName\AppNameLongNS\fileName for the current user.
        /// Path.Combine returns its second argument unchanged when that argument is rooted, so a
        /// full path passed as fileName comes back as given; the .tmp check and the .bak recovery
        /// loads rely on this.
        /// </summary>
        public static string GetPath(string fileName)
        {
            string pathDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FBConst.CompanyName, FBConst.AppNameLongNS);
            return Path.Combine(pathDir, fileName);
        }

        public static string GetCustomDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FBConst.CompanyName, FBConst.AppNameLongNS, "CustomData");
        }

        /// <summary>
        /// Machine-wide location under CommonApplicationData, shared by all users rather than
        /// stored per user.
        /// </summary>
        public static string GetLicenseFilePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FBConst.CompanyName, "Licences", FBConst.AppNameLongNS + ".json");
        }

        /// <summary>
        /// Load by file name that falls back to a usable object, a restored .bak or a new default,
        /// instead of returning null.
        /// </summary>
        protected static object Load(string fileName, Type type, string cryptoKey)
        {
            return Load(fileName, type, cryptoKey, true);
        }

        /// <summary>
        /// defaultOnFail false is used for probe loads, the .tmp check and the .bak recovery: it
        /// returns null on failure, makes no timestamped copy, does not fall back further and does
        /// not set lastPath on the result.
        /// </summary>
        private static object Load(string fileName, Type type, string cryptoKey, bool defaultOnFail)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            object obj = LoadFromPath(GetPath(fileName), type, cryptoKey, defaultOnFail);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", obj != null);
            return obj;
        }

        /// <summary>
        /// Only a real change of path rebuilds the watcher, so repeated saves to the same file keep
        /// the existing watcher and any pending debounce timer.
        /// </summary>
        protected void UpdateLastPath(string lastPath)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (this.lastPath != lastPath)
            {                
                this.lastPath = lastPath;
                UpdateFileWatcher();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Tears down any pending debounce timer and the current watcher, then creates a new
        /// watcher only when lastPath is set and Updated has subscribers. The watcher filters on
        /// the exact file name in lastPath's directory and handles only Changed, so creation,
        /// deletion and renaming of the file are not reported. Dropping the pending timer discards
        /// a notification not yet delivered.
        /// </summary>
        protected void UpdateFileWatcher()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (fileWatcherTimer != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Delete file watcher timer");
                if (fileWatcherTimer != null)
                    fileWatcherTimer.Dispose();
                fileWatcherTimer = null;
            }
            if (fileWatcher != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Delete file watcher");
                if (fileWatcher != null)
                    fileWatcher.Dispose();
                fileWatcher = null;
            }
            if (!string.IsNullOrEmpty(lastPath) && OnUdated != null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Create file watcher");

                FileSystemWatcher _fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(lastPath), Path.GetFileName(lastPath));
                fileWatcher = _fileWatcher;
                _fileWatcher.IncludeSubdirectories = false;
                _fileWatcher.Changed += new FileSystemEventHandler(OnFileChanged);
                _fileWatcher.EnableRaisingEvents = true;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Saves under the per-user folder from GetPath; SaveToPath performs the write sequence.
        /// </summary>
        protected bool Save(string fileName, object obj, string cryptoKey, bool checkLoad)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool retVal = SaveToPath(GetPath(fileName), obj, cryptoKey, checkLoad);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", retVal);
            return retVal;
        }

        /// <summary>
        /// Writes obj through a sibling .tmp file and returns true only after the target has been
        /// replaced. With checkLoad, the .tmp is first read back, and if that yields null the
        /// existing file is left alone and false is returned. Any exception is logged and yields
        /// false. lastPath is recorded on this instance, not on obj.
        /// </summary>
        protected bool SaveToPath(string filePath, object obj, string cryptoKey, bool checkLoad)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool bLoaded = false;
            // Set before any I/O so that Changed events raised by this write are snapshotted as
            // own-save events; cleared after the try/catch on both success and failure.
            savingFile = true;

            try
            {
                string strSerialised = JsonConvert.SerializeObject(obj, Formatting.Indented);
                if (!string.IsNullOrEmpty(cryptoKey))
                    strSerialised = BBCrypto.SimpleEncryptWithPassword(strSerialised, cryptoKey);

                // Example: Settings.json gives Settings.tmp beside it, and later Settings.bak.
                string tmpFilePath = Path.ChangeExtension(filePath, ".tmp");

                BBUtils.TryCreateDirectory(Path.GetDirectoryName(tmpFilePath));

                StreamWriter sw = new StreamWriter(tmpFilePath, false, Encoding.UTF8);
                sw.Write(strSerialised);
                sw.Flush();
                sw.Close();

                // The probe load passes defaultOnFail false so a bad .tmp returns null instead of
                // a default object, which would otherwise make every check pass.
                if (checkLoad && Load(tmpFilePath, obj.GetType(), cryptoKey, false) == null)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed loading tmp json file, leave the existing");
                }
                else
                {
                    if (checkLoad)
                    {
                        // Copying rather than moving keeps the .tmp, which is then moved into
                        // place as the new .bak, so after a verified save the .bak holds the same
                        // content as the target and serves as LoadFromPath's recovery copy.
                        // File.Move fails if the destination exists, hence the delete first.
                        File.Copy(tmpFilePath, filePath, true);

                        string bakPath = Path.ChangeExtension(filePath, ".bak");
                        if (File.Exists(bakPath))
                            File.Delete(bakPath);
                        File.Move(tmpFilePath, bakPath);
                    }
                    else
                    {
                        // Unverified path: the target is deleted and then replaced by the .tmp; no
                        // .bak is produced.
                        if (File.Exists(filePath))
                            File.Delete(filePath);
                        File.Move(tmpFilePath, filePath);
                    }

                    bLoaded = true;

                    UpdateLastPath(filePath);
                }
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }

            savingFile = false;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", bLoaded);
            return bLoaded;
        }

        /// <summary>
        /// Reads, optionally decrypts and deserializes filePath as the given type. A missing file,
        /// a null result or any exception all lead to the recovery stage. With defaultOnFail, a
        /// file that exists but failed to load is first copied aside under a timestamped name, then
        /// the .bak sibling is tried, and finally a new instance is returned. Without defaultOnFail
        /// the method returns null.
        /// </summary>
        protected static object LoadFromPath(string filePath, Type type, string cryptoKey, bool defaultOnFail)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Exception exception = null;
            try
            {
                if (File.Exists(filePath))
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "File exists, load object");

                    StreamReader sr = new StreamReader(filePath, Encoding.UTF8, false);
                    string strSerialised = sr.ReadToEnd();
                    sr.Close();

                    // The text is decrypted only when a key is given, so loading needs the same
                    // cryptoKey that was used at save time.
                    if (!string.IsNullOrEmpty(cryptoKey))
                        strSerialised = BBCrypto.SimpleDecryptWithPassword(strSerialised, cryptoKey);

                    object o = JsonConvert.DeserializeObject(strSerialised, type);

                    if (o != null)
                    {
                        // Only primary loads, those with defaultOnFail, attach the path, which
                        // lets the loaded object start file watching once it has subscribers.
                        if (defaultOnFail && o is FBSettings)
                        {
                            ((FBSettings)o).UpdateLastPath(filePath);
                        }

                        BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with loaded object");
                        return o;
                    }
                    else
                    {
                        // Falls through to recovery with exception still null, so the timestamped
                        // copy gets no error text appended.
                        BBLog.Error(MethodInfo.GetCurrentMethod(), "Loaded object is null");
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "In catch block 1");
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
                exception = e;
            }

            try
            {
                // Only a file that exists but failed to load is copied aside; a missing file skips
                // straight to the .bak attempt.
                if (File.Exists(filePath) && defaultOnFail)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Failed to load object from file, do backup");

                    string ext = System.IO.Path.GetExtension(filePath);
                    // The backup name is the file name without extension, a space and the current
                    // time as yyyy-MM-dd HH_mm, then the original extension. If that name exists,
                    // _1, _2 and so on are inserted before the extension until a free name is
                    // found, so several failures within the same minute each keep their copy.
                    string backupPath = System.IO.Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath))
                    + " " + DateTime.Now.ToString("yyyy-MM-dd HH_mm");
                    string backupPathExpand = "";
                    int num = 1;
                    while (File.Exists(backupPath + backupPathExpand + ext))
                    {
                        backupPathExpand = "_" + num++;
                    }
                    backupPath = backupPath + backupPathExpand + ext;

                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Backup to: {0}", backupPath);

                    File.Copy(filePath, backupPath);

                    // The exception's message and stack trace, and those of its inner exception if
                    // there is one, are appended after the original content of the copied file.
                    if (exception != null)
                    {
                        string tempString;
                        tempString = "\r\n\r\nException, Message: " + exception.Message;
                        tempString += "\r\nException, StackTrace: " + exception.StackTrace;
                        if (exception.InnerException != null)
                        {
                            tempString += "\r\nInnerException, Message: " + exception.InnerException.Message;
                            tempString += "\r\nInnerException, StackTrace: " + exception.InnerException.StackTrace;
                        }
                        StreamWriter sw = new StreamWriter(backupPath, true, Encoding.UTF8);
                        sw.Write(tempString);
                        sw.Flush();
                        sw.Close();
                    }
                }
            }
            catch (Exception e)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "In catch block 2");
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }

            // Recovery reads the .bak written by the last verified save, using a probe load that
            // cannot recurse further. The default comes from Activator.CreateInstance, which needs
            // a public parameterless constructor; for the settings classes here that constructor
            // runs Reset. Either way the result gets filePath, not the .bak path, as its lastPath,
            // so later saves go to the primary file.
            if (defaultOnFail)
            {
                object o = Load(Path.ChangeExtension(filePath, ".bak"), type, cryptoKey, false);
                if (o == null)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Default object created");
                    o = Activator.CreateInstance(type);
                }
                else
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Settings restored from .bak");
                }

                if (o is FBSettings)
                    ((FBSettings)o).UpdateLastPath(filePath);

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with object");
                return o;
            }

            BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit with null");
            return null;
        }

        #region IDisposable Support
        /// <summary>
        /// Disposes the debounce timer and the file watcher; the derived classes' constructors also
        /// call this when Reset throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (fileWatcherTimer != null)
                    fileWatcherTimer.Dispose();

                if (fileWatcher != null)
                    fileWatcher.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }

    /// <summary>
    /// Statistics holder. Update fills IsVCRedistInstalled only while it is still null, so once the
    /// value is known, including from a saved file, the check is not repeated. If the check throws,
    /// the exception is logged and the value stays null, so the next Update tries again.
    /// </summary>
    [Serializable()]
    public class FBCommonStatBase
    {
        public Nullable<bool> IsVCRedistInstalled { get; set; }

        public void Update()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            try
            {
                IsVCRedistInstalled = IsVCRedistInstalled ?? BBUtils.IsVCRedistInstalled();
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodInfo.GetCurrentMethod(), e);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }

    /// <summary>
    /// Application-wide settings. When Json.NET deserializes this type it calls the parameterless
    /// constructor first, so every field starts at its Reset default and members absent from the
    /// file keep that default.
    /// </summary>
    [Serializable()]
    public class FBCommonSettings : FBSettings
    {
        public string Version;
        public bool AllowAlphaUpdates;
        public BBLogLevel LogLevel;
        public bool XCloseNoWarning;
        public int XCloseOption;
        public bool UsageDataAllowed;
        public bool AutoUpdateAllowed;
        public bool AutoStart;
        public DateTime LastFeedbackShow;
        public WindowState VideosWindowState;
        public Rect VideosWindowRect;
        public bool MessageOnFullLicense;
        public bool ShowEx7Advert;
        public bool ShowSelectionTooltip;
        public string LocalizationCulture;
        public bool MessageOnTranscribe;

        public FBCommonStatBase CommonStat;

        /// <summary>
        /// If Reset throws, the finally block disposes the instance and the exception still
        /// propagates to the caller.
        /// </summary>
        public FBCommonSettings()
        {
            bool bOk = false;
            try
            {
                Reset();
                bOk = true;
            }
            finally
            {
                if (!bOk)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Restores defaults but leaves Version untouched. It also ensures the CustomData folder
        /// exists, so every construction, including each deserialization, touches the file system.
        /// </summary>
        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            AllowAlphaUpdates = false;
            LogLevel = BBLogLevel.INFO;
            XCloseNoWarning = false;
            XCloseOption = 0;
            UsageDataAllowed = true;
            AutoUpdateAllowed = true;
            AutoStart = false;
            LastFeedbackShow = DateTime.MinValue;
            VideosWindowState = WindowState.Normal;
            VideosWindowRect = new Rect(0, 0, 0, 0);
            MessageOnFullLicense = true;
            ShowEx7Advert = true;
            ShowSelectionTooltip = true;
            MessageOnTranscribe = true;
            LocalizationCulture = "";
            CommonStat = new FBCommonStatBase();

            BBUtils.TryCreateDirectory(GetCustomDataPath());

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }

    /// <summary>
    /// Static names and endpoints shared across the application.
    /// </summary>
    public class FBConst
    {
        private static bool? bUseTestSiteURL = null;
        /// <summary>
        /// Lazily reads a per-user registry flag once per process. The cache is set to false before
        /// the registry is touched, so it holds a definite value on every exit path and later calls
        /// skip the lookup. The subkey is opened writable and created when absent; a missing value,
        /// or one that is not a 32-bit integer, is rewritten as DWORD 0. Any nonzero value selects
        /// the test addresses.
        /// </summary>
        private static void UpdateUseTestUrl()
        {
            if (bUseTestSiteURL == null)
            {
                bUseTestSiteURL = false;
                int retVal;

                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + FBConst.CompanyName + @"\" + "Flashback Express", true);
                if (key == null)
                {
                    key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + FBConst.CompanyName + @"\" + "Flashback Express");
                }

                if (key != null)
                {
                    object val = key.GetValue("UseTestSiteURL");
                    if (val == null || val.GetType() != typeof(Int32))
                    {
                        key.SetValue("UseTestSiteURL", 0, RegistryValueKind.DWord);
                        val = 0;
                    }

                    retVal = (int)val;

                    bUseTestSiteURL = retVal != 0;
                    if ((bool)bUseTestSiteURL)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "CDSUrl test server");
                    }
                }
            }
        }

        /// <summary>
        /// The getter triggers the one-time registry check, then picks between the two service base
        /// addresses.
        /// </summary>
        public static string CDSUrl
        {
            get
            {
                UpdateUseTestUrl();
                return (bool)bUseTestSiteURL ? "https://regsys.test.example" : "https://regsys.vendor.example";
            }
        }

        public static string CDSStatUrl
        {
            get
            {
                UpdateUseTestUrl();
                return (bool)bUseTestSiteURL ? "http://stats.test.example" : "https://stats.vendor.example";
            }
        }

        public static string CompanyName = "Taltebex Software";
        public static string AppNameFriendly = "Flashback";
        public static string AppNameLong = "Flashback Express";
        public static string AppNameLongNS = "FlashbackExpress6";
        public static string AppNameShort = "FBv6Recorder";
        public static string ProductNameLong = "Flashback Express";
        public static string ProductNameShort = "FBv6Recorder";
        public static string AppVersion = "6";
        public static string AppLangFull = "English";
        public static string LogFolder = "Logs";
        public static string SendReportUrl2 = "https://logsys.vendor.example/api/log/create";
        public static string SendReportEmail = "support@product.example";
        public static string RecorderRunningMutexName = "FlashBack v6 Recorder Running";
        public static string LogServerRunningMutexName = "FlashBack v6 FBLogServer Running";
        public static string AccountUrl = "https://account." + "product.example";
        public static string PrimeUrl = "https://www." + "product.example";
        public static string FBConnectUrl = "https://connect.product.example";
        public static string HelpUrl = "https://help." + "product.example";
        public static string VideolanX264Folder = "VideolanX264";
        public static string WebcamBackgroundImagesFolder = "WebcamBackground";
        public static string UpdatesFolder = "Updates";
        public static string MovieStatFileName = "MovieStat.dat";
        public static string UsageStatFileName = "UsageStat.dat";

        public static string FBGoogleClientId = "YOUR_GOOGLE_CLIENT_ID";
        public static string FBGoogleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        public static string FBDropboxClientId = "YOUR_DROPBOX_CLIENT_ID";
        public static string FBDropboxClientSecret = "";
        public static string FBMicrosoftClientId = "YOUR_MICROSOFT_CLIENT_ID";
        public static string FBMicrosoftClientSecret = "";

        /// <summary>
        /// The code "en" returns PrimeUrl unchanged; any other code is appended as a path segment,
        /// so "de" gives PrimeUrl + "/de".
        /// </summary>
        public static string PrimeUrlLang(string lang)
        {
            if (lang == "en")
                return PrimeUrl;
            return PrimeUrl + "/" + lang;
        }

        /// <summary>
        /// Unlike PrimeUrlLang, this always adds /l/ and the code, "en" included.
        /// </summary>
        public static string HelpUrlLang(string lang)
        {
            return HelpUrl + "/l/" + lang;
        }

        public static string CrashFileName = "CrashStat.dat";
    }

    /// <summary>
    /// Editor settings; as with FBCommonSettings, deserialization runs the constructor, so the
    /// default folders are computed and created before the file's values replace them.
    /// </summary>
    [Serializable()]
    public class FBEditorSettings : FBSettings
    {
        public string Version;
        public WindowState MainWindowState;
        public Rect MainWindowRect;
        public double MasterVolume;
        public double TimelineScale;
        public string ProjectsFolder;
        public string ExportPath;

        /// <summary>
        /// Chooses the user's Videos folder, or Documents if Videos is not found, appends an
        /// AppNameLong folder and tries to create it. If neither known folder exists, the failure
        /// is only logged and the combined path is still returned.
        /// </summary>
        private string GetBaseDefaultPath()
        {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create);

            if (!Directory.Exists(basePath))
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed accessing MyVideos folder: {0}", basePath);
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
                if (!Directory.Exists(basePath))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed accessing MyDocuments folder: {0}", basePath);
                }
            }

            basePath = Path.Combine(basePath, FBConst.AppNameLong); ;
            if (!Directory.Exists(basePath))
            {
                BBUtils.TryCreateDirectory(basePath);
            }

            return basePath;
        }

        /// <summary>
        /// ProjectsFolder is assigned before the folder is created, so it holds the default path
        /// whatever TryCreateDirectory does.
        /// </summary>
        private void SetDefaultProjectsFolder()
        {
            string basePath = Path.Combine(GetBaseDefaultPath(), "Projects");

            ProjectsFolder = basePath;
            if (!Directory.Exists(basePath))
            {
                BBUtils.TryCreateDirectory(ProjectsFolder);
            }
        }

        /// <summary>
        /// ExportPath is assigned before the folder is created, in the same way as ProjectsFolder.
        /// </summary>
        private void SetDefaultExportPath()
        {
            string basePath = Path.Combine(GetBaseDefaultPath(), "Exports");

            ExportPath = basePath;
            if (!Directory.Exists(basePath))
            {
                BBUtils.TryCreateDirectory(ExportPath);
            }
        }

        public FBEditorSettings()
        {
            bool bOk = false;
            try
            {
                Reset();
                bOk = true;
            }
            finally
            {
                if (!bOk)
                {
                    Dispose(true);
                }
            }
        }

        /// <summary>
        /// Resets layout, volume and scale to their defaults and recomputes both folders; Version
        /// is not changed.
        /// </summary>
        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            MainWindowState = WindowState.Normal;
            MainWindowRect = new Rect(0, 0, 0, 0);
            MasterVolume = 1.0;
            TimelineScale = 1.0;

            SetDefaultProjectsFolder();
            SetDefaultExportPath();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }

    [Serializable()]
    public class FBStateItem
    {
        public string FileName;
    }

    /// <summary>
    /// CreationTime is nullable so an unknown time can be stored as null.
    /// </summary>
    [Serializable()]
    public class FBMediaItem
    {
        public string FileName;
        public bool IsPermanent;
        public Nullable<DateTime> CreationTime;
    }

    [Serializable()]
    public class FBMediaInUseItem
    {
        public string FileName;
    }

    /// <summary>
    /// Per-project editor state, saved to a caller-supplied full path without encryption.
    /// </summary>
    [Serializable()]
    public class FBEditorState : FBSettings
    {
        /// <summary>
        /// Reset stamps this value into Version, so newly created states carry it.
        /// </summary>
        private static string ThisVersion = "1.0.0.0";

        public string Version;
        public List<FBMediaInUseItem> MediaInUse;
        public double Position;
        public double ScrollPosition;

        /// <summary>
        /// Writes without checkLoad: the target is replaced directly from the .tmp and no .bak is
        /// kept.
        /// </summary>
        internal bool Save(string path)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            bool retVal = SaveToPath(path, this, null, false);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", retVal);
            return retVal;
        }

        /// <summary>
        /// Probe-style load: returns null for a missing or unreadable file instead of a default,
        /// makes no timestamped copy and does not set lastPath on the result.
        /// </summary>
        internal static FBEditorState Load(string path)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            FBEditorState obj = (FBEditorState)LoadFromPath(path, typeof(FBEditorState), null, false);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", obj != null);
            return obj;
        }

        public FBEditorState()
        {
            bool bOk = false;
            try
            {
                // MediaInUse must exist before Reset runs, because Reset clears it.
                MediaInUse = new List<FBMediaInUseItem>();
                Reset();
                bOk = true;
            }
            finally
            {
                if (!bOk)
                {
                    Dispose(true);
                }
            }
        }

        public void Reset()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            Version = ThisVersion;
            MediaInUse.Clear();
            Position = 0;
            ScrollPosition = 0;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}

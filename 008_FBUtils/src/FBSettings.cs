/*
 * Settings objects persisted as indented JSON, optionally encrypted, under the user's
 * application-data folder. LoadFromPath falls back first to a .bak copy and then to a fresh
 * default. It stamps the result with the running application version and records its path.
 * SaveToPath writes a .tmp file, optionally re-reads it, then copies it over the real file and the
 * .bak. While a path is recorded and Updated has handlers, a FileSystemWatcher raises Updated
 * after a 100 ms quiet period. FBCommonSettings supplies defaults in Reset and fixes the file
 * name.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace FBUtils
{
    public class FBSettingsUpdatedArgs : EventArgs
    {
        /// <summary>
        /// Set to the negation of savingFileOnTimer. It is false when the burst of file events that
        /// produced this notification began while this object was inside SaveToPath.
        /// </summary>
        public bool IsInitial;

        public FBSettingsUpdatedArgs(bool _bIsInitial)
        {
            this.IsInitial = _bIsInitial;
        }
    }

    #region FBSettings
    //---
    public class FBSettings : IDisposable
    {
        #region Protected/Private
        //---
        FBSettingsUpdatedHandler OnUpdated;
        /// <summary>
        /// Created only by UpdateFileWatcher, and only while lastPath is set and OnUpdated has at
        /// least one handler.
        /// </summary>
        FileSystemWatcher fileWatcher;
        /// <summary>
        /// One-shot debounce timer. It is non-null only while a notification is pending.
        /// </summary>
        System.Threading.Timer fileWatcherTimer;
        /// <summary>
        /// True for the whole duration of SaveToPath, including when that save fails.
        /// </summary>
        bool savingFile;
        /// <summary>
        /// Snapshot of savingFile taken at the first file event of a burst. OnTimer reports it
        /// through IsInitial.
        /// </summary>
        bool savingFileOnTimer;

        /// <summary>
        /// Runs on a thread-pool thread once 100 ms pass with no further file events. The handler
        /// list is copied to a local first so a concurrent unsubscribe cannot null it between the
        /// check and the call. The timer is then disposed and cleared, so the next event starts a
        /// new burst.
        /// </summary>
        private void OnTimer(object state)
        {
            FBSettingsUpdatedArgs e = new FBSettingsUpdatedArgs(!savingFileOnTimer);
            var onUp = OnUpdated;
            if (onUp != null)
            {
                onUp(this, e);
            }
            if (fileWatcherTimer != null)
            {
                fileWatcherTimer.Dispose();
                fileWatcherTimer = null;
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // A pending timer means a burst is already in progress. It is dropped and restarted,
            // so a rapid series of writes yields a single Updated call.
            if (fileWatcherTimer != null)
            {
                fileWatcherTimer.Dispose();
            }
            else    //First reset, get the state once
            {
                // Only the first event of a burst records whether a save is running. Later events
                // in the same burst keep that first answer.
                savingFileOnTimer = savingFile;
            }

            //Just wait a little before calling the raise
            fileWatcherTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnTimer), null, 100, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Renames get the same debounce as changes, since replacing the file by rename would not
        /// raise Changed.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            if (fileWatcherTimer != null)
            {
                fileWatcherTimer.Dispose();
            }
            else    //First reset, get the state once
            {
                savingFileOnTimer = savingFile;
            }

            //Just wait a little before calling the raise
            fileWatcherTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.OnTimer), null, 100, System.Threading.Timeout.Infinite);
        }
        //---

        protected static object Load(string fileName, Type type, string cryptoKey)
        {
            // Public-facing loads always fall back to a .bak copy or a default object instead of
            // returning null.
            return Load(fileName, type, cryptoKey, true);
        }

        static object Load(string fileName, Type type, string cryptoKey, bool defaultOnFail)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            // GetPath uses Path.Combine, which returns a rooted second argument unchanged. Callers
            // may therefore pass either a bare file name or a full path such as the .tmp or .bak
            // paths used below.
            var retVal = LoadFromPath(GetPath(fileName), type, cryptoKey, defaultOnFail);
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", (retVal != null));
            return retVal;
        }

        /// <summary>
        /// Moves the stored Version into previousVersion and replaces it with the running
        /// application's version. After a load, Version holds the current build and previousVersion
        /// holds what the file contained; HasVersionChanged compares the two.
        /// </summary>
        protected virtual void UpdateVersion()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            previousVersion = Version;
            Version = PrideVex.BBUtils.GetApplicationVersion();
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Lets LoadFromPath stamp the version and return in one expression. Objects that are not
        /// FBSettings pass through unchanged.
        /// </summary>
        static object UpdateVersion(object obj)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter static");
            var settings = obj as FBSettings;
            if (settings != null)
            {
                settings.UpdateVersion();
            }
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit static");
            return obj;
        }

        /// <summary>
        /// Unparsable input, including null or an empty string, gives new Version(), i.e. 0.0.
        /// "7.1.2" gives 7.1.2.
        /// </summary>
        static Version StringToVersion(string v)
        {
            Version verObj = null;
            if (!System.Version.TryParse(v, out verObj))
            {
                verObj = new Version();
            }
            return verObj;
        }
        //---

        protected void UpdateLastPath(string lastPath)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            // The watcher is rebuilt only when the path actually changes. Repeated saves to the
            // same file keep the existing watcher.
            if (this.lastPath != lastPath)
            {
                this.lastPath = lastPath;
                UpdateFileWatcher();
            }
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        protected void UpdateFileWatcher()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            // Any pending debounced notification is discarded along with the old watcher.
            if (fileWatcherTimer != null)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Delete file watcher timer");
                if (fileWatcherTimer != null) { fileWatcherTimer.Dispose(); }
                fileWatcherTimer = null;
            }

            if (fileWatcher != null)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Delete file watcher");
                if (fileWatcher != null) { fileWatcher.Dispose(); }
                fileWatcher = null;
            }

            // Both a path and a subscriber are needed. Subscribing before any load or save creates
            // no watcher; one appears once a path is recorded.
            if (!string.IsNullOrEmpty(lastPath) && OnUpdated != null)
            {
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Create file watcher");
                // Watches only the one file name in its directory, not subdirectories. Only
                // Changed and Renamed are hooked, so Created and Deleted raise nothing.
                fileWatcher = new FileSystemWatcher(Path.GetDirectoryName(lastPath), Path.GetFileName(lastPath));
                fileWatcher.IncludeSubdirectories = false;
                fileWatcher.Changed += OnFileChanged;
                fileWatcher.Renamed += OnFileRenamed;
                fileWatcher.EnableRaisingEvents = true;
            }
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }
        //---
        #endregion Protected/Private

        #region Protected
        protected bool Save(string fileName, object obj, string cryptoKey, bool checkLoad)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            // With a bare file name the target is %AppData%\<company
            // folder>\<AppNameLongNS>\fileName.
            var retVal = SaveToPath(GetPath(fileName), obj, cryptoKey, checkLoad);
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", retVal);
            return retVal;
        }

        /// <summary>
        /// Returns true only when the real file has been replaced. If serialization, the write or
        /// the verification fails, the existing file stays as it was and false is returned.
        /// </summary>
        protected bool SaveToPath(string filePath, object obj, string cryptoKey, bool checkLoad)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            bool retVal = false;
            savingFile = true;

            try
            {
                string jsonStr = JsonConvert.SerializeObject(obj, Formatting.Indented);
                if (!string.IsNullOrEmpty(cryptoKey))
                {
                    jsonStr = PrideVex.BBCrypto.SimpleEncryptWithPassword(jsonStr, cryptoKey, null);
                }
                // "CommonSettings.json" becomes "CommonSettings.tmp" in the same folder. The
                // watcher filter names the real file, so writes to the .tmp file do not match it.
                string tmpPath = Path.ChangeExtension(filePath, ".tmp");

                //Create new directory
                PrideVex.BBUtils.TryCreateDirectory(Path.GetDirectoryName(tmpPath));

                //Save it to the tmp file
                StreamWriter stw = null;
                stw = new StreamWriter(tmpPath, false, System.Text.Encoding.UTF8);
                stw.Write(jsonStr);
                stw.Flush();
                stw.Close();
                stw = null;

                //Disable the file watch
                if (fileWatcher != null)
                {
                    // Events are suspended around the verify-and-copy step, so copying over the
                    // watched file does not itself trigger an Updated notification.
                    fileWatcher.EnableRaisingEvents = false;
                }

                //Do the check
                if (checkLoad && (Load(tmpPath, obj.GetType(), cryptoKey, false) == null))
                {
                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed loading tmp json file, leave the existing");
                }
                else
                {
                    //On success, copy the file
                    System.IO.File.Copy(tmpPath, filePath, true);

                    //Create a copy backup
                    if (checkLoad)
                    {
                        // The .bak file is refreshed only when checkLoad is true, so only verified
                        // content becomes the fallback that LoadFromPath restores.
                        File.Copy(tmpPath, Path.ChangeExtension(filePath, ".bak"), true);
                    }

                    //Remove it
                    try
                    {
                        // A leftover .tmp file does not fail the save; the next save overwrites
                        // it.
                        File.Delete(tmpPath);
                    }
                    catch (Exception e)
                    {
                        BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed deleting tmp file: {0}", tmpPath);
                        BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), e);
                    }

                    retVal = true;
                }

                //Re-Enable the file watch
                if (fileWatcher != null)
                {
                    fileWatcher.EnableRaisingEvents = true;
                }

                //Keep the path
                if (retVal)
                {
                    // Recording the path also creates or moves the watcher if there are
                    // subscribers.
                    UpdateLastPath(filePath);
                }
            }
            catch (Exception excp)
            {
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), excp);
            }

            savingFile = false;
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}", retVal);
            return retVal;
        }

        /// <summary>
        /// Works in three stages. First it tries to read and deserialize the file. On failure, if
        /// defaultOnFail is true, it keeps a timestamped copy of the bad file. Last, again only if
        /// defaultOnFail is true, it restores from .bak or constructs a default. With defaultOnFail
        /// false, any failure returns null.
        /// </summary>
        protected static object LoadFromPath(string filePath, Type type, string cryptoKey, bool defaultOnFail)
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

            Exception jsonExcp = null;

            //Try to load
            try
            {
                if (File.Exists(filePath))
                {
                    BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "File exists, load object");
                    StreamReader str = new StreamReader(filePath, System.Text.Encoding.UTF8, false);
                    string jsonStr =  str.ReadToEnd();
                    str.Close();

                    if (!string.IsNullOrEmpty(cryptoKey))
                    {
                        // Decryption must use the same key the save used to encrypt. Any failure
                        // here lands in the first catch and takes the fallback route.
                        jsonStr = PrideVex.BBCrypto.SimpleDecryptWithPassword(jsonStr, cryptoKey, 0);
                    }

                    var obj = JsonConvert.DeserializeObject(jsonStr, type);
                    if (obj != null)
                    {
                        // Only loads that may fall back adopt the path. Verification reads of .tmp
                        // or .bak files therefore do not point the object at those files.
                        if (defaultOnFail && typeof(FBSettings).IsInstanceOfType(obj))
                        {
                            ((FBSettings)obj).UpdateLastPath(filePath);
                        }
                        BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with loaded object");
                        return UpdateVersion(obj);
                    }
                    else
                    {
                        BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "Loaded object is null");
                    }
                }
            }
            catch (Exception excp)
            {
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "In catch block 1");
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), excp);
                jsonExcp = excp;
            }

            //Continue with default
            try
            {
                // Reached after a missing file, a null deserialization result or an exception. A
                // backup copy is made only if the file exists, and its text gets exception details
                // only when an exception occurred.
                if (File.Exists(filePath) && defaultOnFail)
                {
                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Failed to load object from file, do backup");
                    string ext = Path.GetExtension(filePath);
                    // The copy is named after the file, followed by a space and the current time
                    // as yyyy-MM-dd HH_mm. If that name is taken, _1, _2 and so on are added
                    // before the original extension.
                    string bakFilePath = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath)) + " " + DateTime.Now.ToString("yyyy-MM-dd HH_mm");
                    string appendDigit = "";
                    int i = 1;
                    while (System.IO.File.Exists(bakFilePath + appendDigit + ext))
                    {
                        appendDigit = "_" + (i++);
                    }
                    bakFilePath += appendDigit + ext;

                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Backup to: {0}", bakFilePath);
                    File.Copy(filePath, bakFilePath);
                    if (jsonExcp != null)
                    {
                        string excpeStr = "\r\n\r\nException, Message: " + jsonExcp.Message;
                        excpeStr += "\r\nException, StackTrace: " + jsonExcp.StackTrace;
                        if(jsonExcp.InnerException != null)
                        {
                            excpeStr += "\r\nInnerException, Message: " + jsonExcp.InnerException.Message;
                            excpeStr += "\r\nInnerException, StackTrace: " + jsonExcp.InnerException.StackTrace;
                        }
                        // Opened in append mode, so the exception details follow the copied file
                        // content.
                        StreamWriter stw = new StreamWriter(bakFilePath, true, System.Text.Encoding.UTF8);
                        stw.Write(excpeStr);
                        stw.Flush();
                        stw.Close();
                    }
                }
            }
            catch (Exception excp)
            {
                BBLogLibraryCore.BBLog.Error(System.Reflection.MethodInfo.GetCurrentMethod(), "In catch block 2");
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), excp);
            }

            //Default code
            if (defaultOnFail)
            {
                // Loading the .bak file with defaultOnFail false stops after one level. A bad .bak
                // yields null here and is neither copied nor used as a fallback.
                var defObj = Load(Path.ChangeExtension(filePath, ".bak"), type, cryptoKey, false);
                if (defObj == null)
                {
                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Default object created");
                    // Requires a public parameterless constructor on the requested type.
                    defObj = Activator.CreateInstance(type);
                }
                else
                {
                    BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Settings restored from .bak");
                }
                
                // The path recorded is the original file, not the .bak, so later saves and the
                // watcher target the main file.
                if (typeof(FBSettings).IsInstanceOfType(defObj))
                {
                    ((FBSettings)defObj).UpdateLastPath(filePath);
                }
                BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with object");
                // A new default object has a null Version, so after this call previousVersion is
                // null, Version is the current build and HasVersionChanged is true.
                return UpdateVersion(defObj);
            }

            BBLogLibraryCore.BBLog.Warning(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with null");
            return null;
        }
        //---
        #endregion Protected

        #region Constructor/Destructor
        public FBSettings()
        {
            fileWatcher = null;
            fileWatcherTimer = null;
            savingFile = false;
        }

        private void DisposeResources()
        {
            // Disposes without clearing the fields. The object is not meant to be reused after
            // Dispose.
            if (fileWatcherTimer != null) { fileWatcherTimer.Dispose(); }
            if (fileWatcher != null) { fileWatcher.Dispose(); }
        }
        #endregion Constructor/Destructor

        #region Public
        /// <summary>
        /// Each add or remove rebuilds the watcher. A watcher therefore exists only while there is
        /// at least one handler and a known path.
        /// </summary>
        public event FBSettingsUpdatedHandler Updated
        {
            add
            {
                OnUpdated += value;
                UpdateFileWatcher();
            }
            remove
            {
                OnUpdated -= value;
                UpdateFileWatcher();
            }
        }

        /// <summary>
        /// Public, so it is written to and read from the JSON. previousVersion below is private and
        /// is not part of the file.
        /// </summary>
        public string Version;

        private string previousVersion;

        [JsonIgnore]
        public Version VersionAsSV
        {
            get
            {
                return StringToVersion(Version);
            }
        }

        [JsonIgnore]
        public string PreviousVersion
        {
            get
            {
                return previousVersion;
            }
        }

        [JsonIgnore]
        public Version PreviousVersionAsSV
        {
            get
            {
                return StringToVersion(previousVersion);
            }
        }

        [JsonIgnore]
        public bool HasVersionChanged
        {
            get
            {
                return (previousVersion != Version);
            }
        }

        /// <summary>
        /// Set by a successful load, fallback or save. UpdateFileWatcher uses it to decide which
        /// file to watch.
        /// </summary>
        protected string lastPath;

        //Disposable implement start
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)  //Free other state (managed objects)
            {
                DisposeResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        public static string GetPath(string fileName)
        {
            string fpath;

            // A rooted fileName replaces the earlier segments, so a full path is returned
            // unchanged.
            fpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Initech", FBConst.AppNameLongNS, fileName);

            return fpath;
        }

        public static string GetCustomDataPath()
        {
            string fpath;
            fpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Initech", FBConst.AppNameLongNS, "CustomData");
            return fpath;
        }

        public static string GetLicenseFilePath()
        {
            string fpath;
            // Uses the machine-wide CommonApplicationData folder rather than the per-user AppData
            // used by the other paths.
            fpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Initech", "Licences");

            //Files
            fpath = Path.Combine(fpath, FBConst.AppNameLongNS + ".json");
            return fpath;
        }

        public static string GetFTSPath()
        {
            string fpath;
            fpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Initech", FBConst.AppNameLongNS, "FTSUploadAgent");
            return fpath;
        }
        #endregion Public
    } //End of class FBSettings
    #endregion FBSettings

    #region FBCommonSettings
    [Serializable]
    public class FBCommonStatBase
    {
        private bool? isVCRedistInstalled;

        /// <summary>
        /// Null means "not yet checked". Being public, the value is saved in the JSON, so once
        /// determined it is not checked again until Reset replaces CommonStat.
        /// </summary>
        public bool? IsVCRedistInstalled
        {
            get { return isVCRedistInstalled; }
            set { isVCRedistInstalled = value; }
        }

        public void Update()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            try
            {
                // If the check throws, the value stays null and the next Update retries it.
                if (isVCRedistInstalled == null)
                {
                    isVCRedistInstalled = PrideVex.BBUtils.IsVCRedistInstalled();
                }
            }
            catch (Exception excp)
            {
                BBLogLibraryCore.BBLog.Exception(System.Reflection.MethodInfo.GetCurrentMethod(), excp);
            }

            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }
    }

    [Serializable]
    public class FBCommonSettings : FBSettings
    {
        #region Public
        public bool AllowAlphaUpdates;
        public BBLogLibraryCore.BBLogLevel LogLevel;
        public bool XCloseNoWarning;
        public int XCloseOption;
        public bool UsageDataAllowed;
        public bool AutoUpdateAllowed;
        public bool AutoStart;
        public DateTime LastFeedbackShow;
        public bool MessageOnFullLicense;
        public bool MessageOnTranscribe;
        public string LocalizationCulture;
        public bool ScanForFB5Videos;
        public bool ScanForEx6Videos;
        public FBCommonStatBase CommonStat;
        public bool UseDrawModeWritableBitmap;
        public bool TestWhatsNewPopup;
        public double ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan;
        //---
        #endregion Public

        #region Constructor/Destructor
        public FBCommonSettings()
        {
            // If Reset throws, the finally block releases the watcher and timer, and the exception
            // still propagates because there is no catch.
            bool bOk = false;
            try
            {
                // Json.NET builds the object through this constructor and then fills it from JSON.
                // Fields missing from an older file keep the defaults set in Reset.
                Reset();
                bOk = true;
            }
            finally
            {
                if (!bOk)
                {
                    base.Dispose(true);
                }
            }
        }
        //---
        #endregion Constructor/Destructor

        #region Public
        public void Reset()
        {
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
            AllowAlphaUpdates = false;
            LogLevel = BBLogLibraryCore.BBLogLevel.Debug;
            XCloseNoWarning = false;
            XCloseOption = 0;
            UsageDataAllowed = true;
            AutoUpdateAllowed = true;
            AutoStart = false;
            LastFeedbackShow = DateTime.MinValue;
            MessageOnFullLicense = true;
            MessageOnTranscribe = true;
            LocalizationCulture = "";
            ScanForFB5Videos = true;
            ScanForEx6Videos = true;
            UseDrawModeWritableBitmap = false;
            TestWhatsNewPopup = false;
            ExportVideoMasterTrackImageSizeMultiplierForHQZoomPan = 3;
            CommonStat = new FBCommonStatBase();
            // A side effect of every construction, including each deserialization: the CustomData
            // folder is created if it does not already exist.
            PrideVex.BBUtils.TryCreateDirectory(GetCustomDataPath());
            BBLogLibraryCore.BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// The file is stored unencrypted. With the default checkLoad of true, the write is
        /// verified and the .bak file is refreshed.
        /// </summary>
        public void Save(bool checkLoad = true)
        {
            Save("CommonSettings.json", this, null, checkLoad);
        }

        public static FBCommonSettings Load()
        {
            // Loads with fallback enabled, so the result is the file's content, the .bak copy or a
            // fresh default, never null.
            return (FBCommonSettings)Load("CommonSettings.json", typeof(FBCommonSettings), null);
        }
        //---
        #endregion Public
    } //End of class FBCommonSettings
    #endregion FBCommonSettings
}

/*
 * Keeps a media library as a list with the newest item first, plus the serializable editor state
 * saved alongside it. Adding a file first checks that it exists. If a local item with an equal
 * path is already in the list, that item moves to the front instead of being added again.
 * Otherwise a new item gets its type, duration, uri and a 640x640 thumbnail in a thumbs folder
 * under the storage path; ".fbr" recordings go through an import helper instead of a media probe.
 * FBEditorState loads and saves through its FBSettings base, replaces null lists with empty ones,
 * and moves subtitle settings from older state files into a per-language dictionary.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using PrideVex;
using System.IO;
using BBLogLibraryCore;
using System.Reflection;
using System.Windows.Media.Imaging;
using FBMediaInfoCore;
using FBEditorCore;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Threading;
using FBEditorWrappersAndHelpers;



namespace FBUtils
{
    [Serializable]
    public class FBMediaLibrary : IDisposable
    {
        /// <summary>
        /// Root folder for item storage and the thumbs subfolder. It is set through SetStoragePath
        /// and passed to each new item, so it should be set before any media is added.
        /// </summary>
        private string storagePath;
        /// <summary>
        /// Only ever set to null in this class; Cleanup cancels it if something has assigned it.
        /// </summary>
        private BBFileDownloader fileDownloader;

        /// <summary>
        /// Returns null with Added false when the probe reports Unknown. An Unknown requested type
        /// falls back to the probed type. Video and Recording always get a thumbnail; other
        /// requested types get one only if the probe says Image. For example, Audio requested for a
        /// file that probes as Image still gets a thumbnail.
        /// </summary>
        private FBMediaLibraryItem CreateMediaItem(string MediaPath, FBMediaFileInfo mediaInfo, FBMediaFileType MediaType, out bool Added)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Added = false;
            FBMediaLibraryItem Result = null;

            if (mediaInfo.Type != FBMediaFileType.Unknown)
            {
                if (MediaType == FBMediaFileType.Unknown)
                    MediaType = mediaInfo.Type;

                Result = new FBMediaLibraryItem(this);

                // The storage path is set before Result.Thumb.LocalPath is read for the thumbnail
                // below.
                Result.SetStoragePath(storagePath);

                Result.ItemType = MediaType;
                Result.Duration = mediaInfo.Duration;
                Result.uri = new Uri(MediaPath);

                // The thumbs folder must exist before a thumbnail can be written into it.
                BBUtils.TryCreateDirectory(System.IO.Path.Combine(storagePath, FBMediaLibraryItem.ThumbsFolderName));
                switch (MediaType)
                {
                    case FBMediaFileType.Video:
                    case FBMediaFileType.Recording:
                        mediaInfo.CreateThumbnail(Result.Thumb.LocalPath, 640, 640);
                        break;

                    default:
                        if (mediaInfo.Type == FBMediaFileType.Image)
                            mediaInfo.CreateThumbnail(Result.Thumb.LocalPath, 640, 640);
                        break;
                }

                // Index 0 holds the most recently added or re-added item.
                MediaList.Insert(0, Result);
                Added = true;
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, unknown media type");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Result != null);
            return Result;
        }

        public event FBMediaLibraryItemUpdatedHandler ItemUpdated;

        internal void ItemUpdatedInternal(FBMediaLibraryItem item)
        {
            FBMediaLibraryItemUpdatedArgs e = new FBMediaLibraryItemUpdatedArgs(item);
            // Copying the delegate to a local first means a handler removed after the null check
            // cannot cause a null invocation.
            var onItemUpdated = ItemUpdated;
            if (onItemUpdated != null)
            {
                onItemUpdated(this, e);
            }
        }

        /// <summary>
        /// Sets mediaLibrary on every item already in MediaList to this library.
        /// </summary>
        internal void Init()
        {
            List<FBMediaLibraryItem>.Enumerator enumerator = MediaList.GetEnumerator();
            while (enumerator.MoveNext())
                enumerator.Current.mediaLibrary = this;
        }

        public FBMediaLibrary()
        {
            MediaList = new List<FBMediaLibraryItem>();
            fileDownloader = null;
        }

        /// <summary>
        /// Cancels any downloader, disposes every non-null item and empties the list, so the
        /// library can still be used afterwards.
        /// </summary>
        private void Cleanup()
        {
            if (fileDownloader != null)
            {
                fileDownloader.Cancel();
            }
            fileDownloader = null;
            foreach (var item in MediaList)
            {
                if (item != null)
                    item.Dispose();
            }
            MediaList.Clear();
        }

        /// <summary>
        /// Runs only when disposing is true; the finalizer path has nothing to release here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Public so that it is serialized with the library; ordered newest first by the add
        /// methods.
        /// </summary>
        public List<FBMediaLibraryItem> MediaList;

        /// <summary>
        /// Not serialized, so it is false after deserialization until it is set again.
        /// </summary>
        [JsonIgnore]
        public bool IsFileWatcherEnabled
        {
            get { return _IsFileWatcherEnabled; }
            set
            {
                // Item watchers are refreshed only when the value actually changes.
                if (_IsFileWatcherEnabled != value)
                {
                    _IsFileWatcherEnabled = value;

                    foreach (var item in MediaList)
                        item.UpdateFileWatcher();
                }
            }
        }

        private bool _IsFileWatcherEnabled;

        /// <summary>
        /// Updates existing items here; items added later receive the path when they are created.
        /// </summary>
        public void SetStoragePath(string StoragePath)
        {
            storagePath = StoragePath;
            foreach (var item in MediaList)
                item.SetStoragePath(StoragePath);
        }

        /// <summary>
        /// Returns null with Added false if the file is missing. A matching local item is moved to
        /// the front and returned with Added false, so callers can tell a reused item from a new
        /// one.
        /// </summary>
        public FBMediaLibraryItem AddMedia(string MediaPath, TFBMediaInformationCore mediaInfoCore, FBMediaFileType MediaType, out bool Added)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!File.Exists(MediaPath))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, file doesn't exist");
                Added = false;
                return null;
            }

            Added = false;

            foreach (var item in MediaList)
            {
                if (item.IsLocal && BBUtils.PathsEqual(item.Path, MediaPath))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, item already exists");

                    // The list changes inside the foreach, but the method returns at once, so the
                    // enumerator is never advanced after the change.
                    MediaList.Remove(item);
                    MediaList.Insert(0, item);

                    return item;
                }
            }

            FBMediaFileInfo mediaInfo = new FBMediaFileInfo(MediaPath, mediaInfoCore);
            FBMediaLibraryItem Result = CreateMediaItem(MediaPath, mediaInfo, MediaType, out Added);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Result != null);
            return Result;
        }

        /// <summary>
        /// Same duplicate handling as the other overload; files ending in ".fbr" are read as
        /// recordings instead of being probed.
        /// </summary>
        public FBMediaLibraryItem AddMedia(string MediaPath, TMediaReaderProviderCore mediaProvider, FBMediaFileType MediaType, out bool Added)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!File.Exists(MediaPath))
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, file doesn't exist");
                Added = false;
                return null;
            }

            Added = false;

            foreach (var item in MediaList)
            {
                if (item.IsLocal && BBUtils.PathsEqual(item.Path, MediaPath))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, item already exists");

                    MediaList.Remove(item);
                    MediaList.Insert(0, item);

                    return item;
                }
            }

            FBMediaLibraryItem Result = null;

            // Lowercasing makes the extension check case-insensitive, so "x.FBR" also takes this
            // branch.
            if (System.IO.Path.GetExtension(MediaPath).ToLower() == ".fbr")
            {
                using (TFBRImportHelper pFBRImportHelper = new TFBRImportHelper(MediaPath, false))
                {
                    if (pFBRImportHelper.CanUse())
                    {
                        // A requested type of Unknown becomes Recording for ".fbr" files.
                        if (MediaType == FBMediaFileType.Unknown)
                            MediaType = FBMediaFileType.Recording;

                        Result = new FBMediaLibraryItem(this);
                        Result.SetStoragePath(storagePath);

                        Result.ItemType = MediaType;

                        Result.uri = new Uri(MediaPath);

                        // Duration is frame count divided by FPS, e.g. 300 frames at 30 FPS gives
                        // 10.0 seconds. When FPS is 0, Duration keeps its default.
                        if (pFBRImportHelper.FBRContainerCore.FPS != 0)
                            Result.Duration = (double)pFBRImportHelper.FBRContainerCore.FramesCount / pFBRImportHelper.FBRContainerCore.FPS;

                        // The temp file name is built from a new GUID, so separate calls do not
                        // overwrite each other's bitmap.
                        string firstFrame = BBUtils.GetTempFile(Guid.NewGuid().ToString() + ".bmp");

                        if (pFBRImportHelper.FBRContainerCore.ExportFirstFrameAsBitmap(firstFrame))
                        {
                            BitmapImage bitmap = new BitmapImage();
                            FileStream stream = File.OpenRead(firstFrame);
                            bitmap.BeginInit();
                            // OnLoad reads the whole image during EndInit, which is why the stream
                            // can be disposed right after.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = stream;
                            bitmap.EndInit();
                            stream.Dispose();

                            BBUtils.TryCreateDirectory(System.IO.Path.Combine(storagePath, FBMediaLibraryItem.ThumbsFolderName));


                            FBMediaFileInfo.CreateThumbnail(bitmap, Result.Thumb.LocalPath, 640, 640);
                            BBUtils.TryDeleteFile(firstFrame);
                        }
                        else
                        {
                            BBLog.Error(MethodBase.GetCurrentMethod(), "ExportFirstFrameAsBitmap failed");
                        }

                        // The item is added even if the first-frame export failed; it just has no
                        // thumbnail.
                        MediaList.Insert(0, Result);
                        Added = true;
                    }
                    else
                    {
                        // An unusable recording leaves Result null and Added false.
                        BBLog.Error(MethodBase.GetCurrentMethod(), "pFBRImportHelper.CanUse() returned false");
                    }
                }
            }
            else
            {
                FBMediaFileInfo mediaInfo = new FBMediaFileInfo(MediaPath, mediaProvider);
                Result = CreateMediaItem(MediaPath, mediaInfo, MediaType, out Added);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Result != null);
            return Result;
        }

        /// <summary>
        /// Takes the item out of the list, then calls its Remove, then disposes it.
        /// </summary>
        public void RemoveMedia(FBMediaLibraryItem item)
        {
            MediaList.Remove(item);
            item.Remove();
            if (item != null) item.Dispose();
        }
    }

    /// <summary>
    /// Records the running application version when constructed; Info starts empty.
    /// </summary>
    [Serializable]
    public class FBStateItem
    {
        public string FileName;
        public string Info;

        public string EditorVersion;

        public FBStateItem()
        {
            EditorVersion = BBUtils.GetApplicationVersion();
            Info = "";
        }
    }


    /// <summary>
    /// Serializable record that pairs a source file name with a file name, a permanence flag and an
    /// optional creation time.
    /// </summary>
    [Serializable]
    public class FBMediaItem
    {
        public string SourceFileName;
        public string FileName;
        public bool IsPermanent;

        public DateTime? CreationTime;

        public FBMediaItem()
        {
        }
    }

    [Serializable]
    public class FBMediaInUseItem
    {
        public string FileName;

        public FBMediaInUseItem()
        {
        }
    }

    [Serializable]
    public class FBCacheInUseItem
    {
        public string FileName;

        public FBCacheInUseItem()
        {
        }
    }

    /// <summary>
    /// Objects nest through Siblings; a new object starts with an empty sibling list.
    /// </summary>
    [Serializable]
    public class FBMovieObject
    {
        public int Id;
        public int SegmentId;
        public List<FBMovieObject> Siblings;

        public FBMovieObject()
        {
            Siblings = new List<FBMovieObject>();
        }
    }

    [Serializable]
    public class FBTrack
    {
        /// <summary>
        /// Starts empty; each entry is a movie object placed on this track.
        /// </summary>
        public List<FBMovieObject> Items;

        public FBTrack()
        {
            Items = new List<FBMovieObject>();
        }
    }

    /// <summary>
    /// Clone returns a boxed member-wise copy; the string fields are shared, which is harmless
    /// because strings are immutable.
    /// </summary>
    public struct FBSubtitlesProps : ICloneable
    {
        public string Font;
        public double FontSize;
        public string Foreground;
        public TLocationCore Position;
        public bool ShowBackground;
        public string Background;
        public Thickness Padding;
        public CornerRadius CornerRadius;

        /// <summary>
        /// Kept so that older state files can still be read; Load copies it into
        /// FBEditorState.HideSubtitles.
        /// </summary>
        [Obsolete("Use HideSubtitles property of the FBEditorState class")]
        public bool HideSubtitles;

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    [Serializable]
    public class FBEditorState : FBSettings
    {
        public List<FBMediaInUseItem> MediaInUse;
        public List<FBCacheInUseItem> CacheInUse;
        public List<FBTrack> Tracks;

        public double Position;
        public double ScrollPosition;
        public bool AspectRatioFromVideo;

        public string SubtitlesLanguage;
        public bool HideSubtitles;

        /// <summary>
        /// Read only during Load's migration of older files into SubtitlesPropsDict.
        /// </summary>
        [Obsolete("Use SubtitlesPropsDict instead")]
        public FBSubtitlesProps SubtitlesProps;
        public Dictionary<string, FBSubtitlesProps> SubtitlesPropsDict;

        /// <summary>
        /// Returns the base class's save result without any extra checks.
        /// </summary>
        internal bool Save(string path)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var Result = SaveToPath(path, this, null, false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", Result);
            return Result;
        }

        /// <summary>
        /// Returns null if the base load fails. Null lists are replaced with empty ones so callers
        /// can iterate them directly.
        /// </summary>
        internal static FBEditorState Load(string path)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var settings = (FBEditorState)LoadFromPath(path, typeof(FBEditorState), null, false);
            if (settings != null)
            {
                if (settings.MediaInUse == null)
                    settings.MediaInUse = new List<FBMediaInUseItem>();
                if (settings.CacheInUse == null)
                    settings.CacheInUse = new List<FBCacheInUseItem>();
                if (settings.Tracks == null)
                    settings.Tracks = new List<FBTrack>();

                #region Update from older settings
                // State written before the dictionary version has its single SubtitlesProps stored
                // under "en", and its hide flag copied to the state-level HideSubtitles.
                if (settings.PreviousVersionAsSV < new Version(SubtitlesDictVersion))
                {
                    settings.SubtitlesPropsDict.Add("en", settings.SubtitlesProps);
                    settings.HideSubtitles = settings.SubtitlesProps.HideSubtitles;
                }
                #endregion
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", settings != null);
            return settings;
        }

        /// <summary>
        /// The first state version that uses SubtitlesPropsDict; it currently equals ThisVersion.
        /// </summary>
        static string SubtitlesDictVersion = "1.0.0.1";

        static private string ThisVersion = "1.0.0.1";

        /// <summary>
        /// Calls the base first, then stamps this class's own version over the result.
        /// </summary>
        protected override void UpdateVersion()
        {
            base.UpdateVersion();

            Version = ThisVersion;
        }

        /// <summary>
        /// The lists are created before Reset because Reset clears them. doCleanup turns true only
        /// after all setup has finished, so an exception thrown earlier leads to Dispose(true) in
        /// the finally block.
        /// </summary>
        public FBEditorState()
        {
            bool doCleanup = false;
            try
            {
                MediaInUse = new List<FBMediaInUseItem>();
                CacheInUse = new List<FBCacheInUseItem>();
                Tracks = new List<FBTrack>();

                Reset();

                doCleanup = true;
            }
            finally
            {
                if (!doCleanup)
                    Dispose(true);
            }
        }

        /// <summary>
        /// Clears MediaInUse and CacheInUse and swaps in a fresh subtitles dictionary. Tracks is
        /// left unchanged.
        /// </summary>
        public void Reset()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Version = ThisVersion;

            MediaInUse.Clear();
            CacheInUse.Clear();

            Position = 0;
            ScrollPosition = 0;
            AspectRatioFromVideo = false;

            SubtitlesLanguage = "";
            HideSubtitles = false;
            SubtitlesPropsDict = new Dictionary<string, FBSubtitlesProps>();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }

}

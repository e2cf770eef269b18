/*
 * Keeps a project's on-disk layout and its media list. A project file sits in a folder beside
 * Media, State, Library, Cache and Temp subfolders, and every path helper here derives from the
 * directory of the stored project path. Only Save(string) or Load sets that path, so the helpers
 * need one of those calls first. The AddMedia overloads link or copy an outside file into Media
 * under a unique name and record it in MediaList. The editor and segments state methods read and
 * write side files in State, named after a base name the caller gives. Save and Load also point
 * both media libraries at the Library folder and leave serialization to the base settings class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows;
using PrideVex;
using BBLogLibraryCore;
using Newtonsoft.Json;

namespace FBUtils
{
    [Serializable]
    public class FBProjectSettings : FBSettings
    {
        /// <summary>
        /// Version written into the settings by Reset and by UpdateVersion.
        /// </summary>
        static private string ThisVersion = "1.0.0.0";

        /// <summary>
        /// Subfolder names under the project folder. CheckDirectories creates all five, and the
        /// path helpers combine them with the project folder.
        /// </summary>
        static private string MediaFolderName    = "Media";
        static private string LibraryFolderName  = "Library";
        static private string CacheFolderName    = "Cache";
        static private string TempFolderName     = "Temp";
        static private string StateFolderName    = "State";

        /// <summary>
        /// Suffixes added to a state base name. The longer ones begin with the plain state suffix,
        /// so "s1" gives s1.state, s1.state.editor and s1.state.segments side by side.
        /// </summary>
        static private string StateExtension             = ".state";
        static private string EditorStateExtension       = ".state.editor";
        static private string SegmentsStateExtension     = ".state.segments";

        public   static string ProjectExtension = ".fbprj";

        /// <summary>
        /// Full path of the project file. It is null until Save(string) or Load sets it, and its
        /// directory is the root of every derived path.
        /// </summary>
        private string CurrentPath;

        /// <summary>
        /// Per-project lists. Reset empties both, and Dispose disposes any MediaList entry that
        /// implements IDisposable.
        /// </summary>
        public List<FBStateItem> StateList;
        public List<FBMediaItem> MediaList;
        /// <summary>
        /// Index into StateList. Reset sets it to -1 when no state is current.
        /// </summary>
        public int CurrentState;

        /// <summary>
        /// On Save and Load, both libraries get the same Library subfolder as their storage path.
        /// </summary>
        public FBMediaLibrary       MediaLibrary;
        public FBMediaLibrary       BackgroundImageLibrary;

        /// <summary>
        /// Builds the State-folder path for a base name with no extension; callers then add one of
        /// the state suffixes. For example, "s1" gives &lt;project folder&gt;\State\s1.
        /// </summary>
        private string GetStateRawPath(string StateFileName)
        {
            return Path.Combine(Path.GetDirectoryName(CurrentPath), StateFolderName, StateFileName);
        }

        /// <summary>
        /// Makes sure the five subfolders exist. Every Save(string) and Load calls it before
        /// anything is written there.
        /// </summary>
        private void CheckDirectories()
        {
            BBUtils.TryCreateDirectory(Path.Combine(Path.GetDirectoryName(CurrentPath), MediaFolderName));
            BBUtils.TryCreateDirectory(Path.Combine(Path.GetDirectoryName(CurrentPath), StateFolderName));
            BBUtils.TryCreateDirectory(Path.Combine(Path.GetDirectoryName(CurrentPath), LibraryFolderName));
            BBUtils.TryCreateDirectory(Path.Combine(Path.GetDirectoryName(CurrentPath), CacheFolderName));
            BBUtils.TryCreateDirectory(Path.Combine(Path.GetDirectoryName(CurrentPath), TempFolderName));
        }

        /// <summary>
        /// Lets the base logic run first, then overwrites Version with this class's own value, so
        /// that value is the one saved.
        /// </summary>
        protected override void UpdateVersion()
        {
            base.UpdateVersion();
            Version = ThisVersion;
        }

        /// <summary>
        /// Path to *.fbprj project file
        /// </summary>
        [JsonIgnore]
        public string ProjectPath
        {
            get
            {
                return this.CurrentPath; } }

        /// <summary>
        /// Path to folder containing this document(fbprj)
        /// </summary>
        [JsonIgnore]
        public string ProjectFolder
        {
            get
            {
                return Path.GetDirectoryName(this.CurrentPath); }
        }

        /// <summary>
        /// The lists and libraries are created before Reset, because Reset clears both lists and
        /// would fail on null ones. If any step throws, base resources are released and the
        /// exception is rethrown, since the caller never receives an object to dispose.
        /// </summary>
        public FBProjectSettings()
        {
            this.CurrentPath  = null;

            try
            {
                    this.StateList            = new List<FBStateItem>();
                    this.MediaList            = new List<FBMediaItem>();

                    this.MediaLibrary         = new FBMediaLibrary();
                    this.BackgroundImageLibrary = new FBMediaLibrary();

                    this.Reset();
            }
            catch
            {
                base.Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Explicit disposal releases the owned media items and both libraries. The base release
        /// sits in finally, so it still runs if one of them throws. The finalizer path releases
        /// only the base.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(bool Explicit)
        {
            if( Explicit )
            {
                try
                {
                    foreach(var Item in this.MediaList)
                    {
                        if( Item is IDisposable )
                        {
                            ((IDisposable)Item).Dispose(); } }
                    // Clearing drops the references to items already disposed, so later code
                    // cannot reuse them.
                    this.MediaList.Clear();

                    if( MediaLibrary != null ) { MediaLibrary.Dispose(); }

                    if( BackgroundImageLibrary != null ) { BackgroundImageLibrary.Dispose(); }
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }


        /// <summary>
        /// Загружает состояние редактора
        /// </summary>
        /// <param name="StateFileName"></param>
        /// <returns></returns>
        public FBEditorState LoadEditorState(string StateFileName)
        {
            // Reads the editor state from the State folder with the .state.editor suffix, the same
            // path GetEditorStateFilePath reports.
            return FBEditorState.Load( GetStateRawPath(StateFileName) + EditorStateExtension );
        }

        /// <summary>
        /// Сохраняет состояние редактора
        /// </summary>
        /// <param name="StateFileName"></param>
        /// <param name="EditorState"></param>
        /// <returns></returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SaveEditorState(string StateFileName, FBEditorState EditorState)
        {
            string RawPath = GetStateRawPath(StateFileName);

            // Writes to the path that LoadEditorState reads, so the same base name round-trips.
            // The result is whatever the state object's Save returns.
            return EditorState.Save(RawPath + EditorStateExtension);
        }

        /// <summary>
        /// Получает полный путь к файлу в котором содержится сериализованное состояние редактора
        /// </summary>
        /// <param name="StateFileName"></param>
        /// <returns></returns>
        public string GetEditorStateFilePath(string StateFileName)
        {
            return GetStateRawPath(StateFileName) + EditorStateExtension;
        }


        /// <summary>
        /// Returns the raw bytes of the segments side file, or null when no such file exists. This
        /// lets callers tell a state that was never saved from an empty one.
        /// </summary>
        public byte[] LoadSegmentsState(string StateFileName)
        {
            string FilePath = GetStateRawPath(StateFileName) + SegmentsStateExtension;

            if( File.Exists(FilePath) )
            {
                using( var File = new FileStream(FilePath, FileMode.Open) )
                {
                    byte[] Buffer = new byte[File.Length];

                    File.Read(Buffer, 0, (int)File.Length);

                    return Buffer; }
            }

            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool SaveSegmentsState(string StateFileName, byte[] SegmentsState)
        {
            string FilePath = GetStateRawPath(StateFileName) + SegmentsStateExtension;

            // FileMode.Create replaces any earlier segments file for this name. The method returns
            // true whenever the write does not throw.
            using( var File = new FileStream(FilePath, FileMode.Create) )
            {
                File.Write(SegmentsState, 0, SegmentsState.Length);
            }

            return true;
        }

        /// <summary>
        /// fully qualified name of file containing segments state
        /// </summary>
        /// <param name="StateFileName"></param>
        /// <returns></returns>
        public string GetSegmentsStateFilePath(string StateFileName)
        {
            var RawPath = GetStateRawPath(StateFileName);
            return RawPath + SegmentsStateExtension;
        }

        /// <summary>
        /// Full path of a media file inside the Media folder. GetMediaPathRelative gives the same
        /// path without the project folder.
        /// </summary>
        public string GetMediaPath(string MediaFileName)
        {
            string RelPath = Path.Combine(MediaFolderName, MediaFileName);

            return Path.Combine(Path.GetDirectoryName(this.CurrentPath), RelPath);
        }

        public string GetMediaPathRelative(string MediaFileName)
        {
            return Path.Combine(MediaFolderName, MediaFileName);
        }

        /// <summary>
        /// Brings an outside file into the Media folder and records it. With keepName false the
        /// file gets a new GUID name that keeps the source extension; with keepName true the source
        /// name is used as is. AlwaysCopy forces a plain copy instead of a hard-link attempt.
        /// Returns the new item, or null if the source is missing or the link or copy fails. A call
        /// with exactly a string and one bool binds to the two-parameter overload below, because C#
        /// prefers the overload that needs no default arguments.
        /// </summary>
        public FBMediaItem AddMedia(string MediaPath, [MarshalAs(UnmanagedType.U1)] bool keepName = false, [MarshalAs(UnmanagedType.U1)] bool AlwaysCopy = false)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            FBMediaItem Item = null;

            if( !File.Exists(MediaPath) )
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Media doesn't exist: {0}", MediaPath); return null; }

            var FileName = Path.GetFileName(MediaPath);

            bool Rename = false;

            if( !keepName )
            {
                var BaseName = Guid.NewGuid().ToString();
                var END = Path.GetExtension(MediaPath);

                FileName = BaseName + END;

                int i = 1;
                // On a name clash the suffix counts up from 1 until a free name is found. For
                // example, a taken GUID.mp4 becomes GUID_1.mp4, then GUID_2.mp4.
                if( File.Exists(GetMediaPath(FileName)) )
                {
                    do {
                        int x = i;
                        FileName = BaseName + "_" + x.ToString() + END;
                        i++;
                    } while( File.Exists(GetMediaPath(FileName)) );
                }
            }

            bool CopyFinished = false;

            if( AlwaysCopy )
            {
                if( BBUtils.CopyFile(MediaPath, GetMediaPath(FileName)) ) { CopyFinished = true; }
            }
            else
            {
                if( BBUtils.CreateHardLinkOrCopyFile(MediaPath, GetMediaPath(FileName), ref Rename ) ) { CopyFinished = true; }
            }
            

            // Only a finished copy or link produces an item. SourceFileName keeps the original
            // name, while FileName holds the name inside Media.
            if( CopyFinished )
            {
                // add new item, fill default values
                Item = new FBMediaItem();
                Item.SourceFileName = Path.GetFileName(MediaPath);
                Item.FileName       = FileName;
                Item.IsPermanent    = false;
                Item.CreationTime   = DateTime.Now;

                MediaList.Add(Item);
            }
            else if( AlwaysCopy )
            {
                    // The log names which of the two helpers failed, according to the AlwaysCopy
                    // choice.
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed BBUtils::CopyFile"); }
            else
            {
                    BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed BBUtils::CreateHardLinkOrCopyFile"); }

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(),
                        "Exit with {0}",
                        Item );
            return Item;
        }

        /// <summary>
        /// Same import path as the overload above, with these differences: it always renames with a
        /// GUID, always tries a hard link before copying, takes IsPermanent from the caller and
        /// leaves SourceFileName unset.
        /// </summary>
        public FBMediaItem AddMedia(string MediaPath, bool IsPermanent)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            if (!File.Exists(MediaPath))
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Media doesn't exist: {0}", MediaPath);
                return null;
            }

            string BaseName = Guid.NewGuid().ToString();
            string NewFileName = BaseName + Path.GetExtension(MediaPath);
            // Same clash handling as above: the GUID name gets _1, _2 and so on until it is free
            // in Media.
            if (File.Exists(GetMediaPath(NewFileName)))
            {
                int i = 1;
                while (File.Exists(GetMediaPath(NewFileName)))
                {
                    NewFileName = BaseName + "_" + (i++).ToString() + Path.GetExtension(MediaPath);
                }
            }

            bool hardLinkCreated = false;
            FBMediaItem MediaItem = null;
            if (BBUtils.CreateHardLinkOrCopyFile(MediaPath, GetMediaPath(NewFileName), ref hardLinkCreated))
            {
                MediaItem = new FBMediaItem();
                MediaItem.FileName = NewFileName;
                MediaItem.IsPermanent = IsPermanent;
                MediaItem.CreationTime = DateTime.Now;
                MediaList.Add(MediaItem);
            }
            else
            {
                BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Failed BBUtils::CreateHardLinkOrCopyFile");
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", MediaItem);
            return MediaItem;
        }

        /// <summary>
        /// Registers a file already inside the project folder without copying it. MediaPath is
        /// checked relative to the project folder, and only its file-name part is stored, as both
        /// SourceFileName and FileName.
        /// </summary>
        public FBMediaItem AddMediaRelative(string MediaPath)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");
            FBMediaItem Item = null;

            if( !File.Exists(Path.Combine(Path.GetDirectoryName(CurrentPath), MediaPath)) ) { BBLog.Error(System.Reflection.MethodBase.GetCurrentMethod(), "Media doesn't exist: {0}", MediaPath); return null; }

            var FileName = Path.GetFileName(MediaPath);

            // add new item, fill default values
            Item = new FBMediaItem();
            Item.SourceFileName = FileName;
            Item.FileName       = FileName;
            Item.IsPermanent    = false;
            Item.CreationTime   = DateTime.Now;

            MediaList.Add(Item);

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(),
                        "Exit with {0}",
                        Item );
            return Item;
        }

        /// <summary>
        /// Path of the plain state side file for a base name, next to the editor and segments
        /// files.
        /// </summary>
        public string GetStateFilePath(string StateFileName)
        {
            return GetStateRawPath(StateFileName) + StateExtension;
        }

        /// <summary>
        /// Cache and Temp paths take a bare file name, and the name helpers below return bare names
        /// rather than paths.
        /// </summary>
        public string GetCacheFilePath(string file)
        {
            return Path.Combine(Path.GetDirectoryName(this.CurrentPath), CacheFolderName, file);
        }

        public string GetTempFilePath(string file)
        {
            return Path.Combine(Path.GetDirectoryName(this.CurrentPath), TempFolderName, file);
        }

        /// <summary>
        /// Bare file names built from an id, such as thumbnails_&lt;id&gt;.dat with its .index
        /// pair, or wave_&lt;id&gt;.dat. None of them include a folder.
        /// </summary>
        public string GetThumbsFile(string Id)
        {
            return "thumbnails_" + Id + ".dat";
        }

        public string GetThumbsIndexFile(string Id)
        {
            return "thumbnails_" + Id + ".index";
        }

        public string GetWaveFile(string Id)
        {
            return "wave_" + Id + ".dat";
        }

        /// <summary>
        /// Restores defaults without touching CurrentPath or the libraries, so a reset project
        /// still saves to the same place.
        /// </summary>
        public void Reset()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            Version          = ThisVersion;
            StateList.Clear();
            MediaList.Clear();
            CurrentState     = -1;

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(),
                        "Exit");
        }

        /// <summary>
        /// Stores the new path before anything else, because CheckDirectories and the storage paths
        /// derive from it. Saving to a new path therefore also moves where the later helpers point.
        /// Returns the base serializer's result.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Save(string ProjectPath)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            this.CurrentPath             = ProjectPath;

            this.CheckDirectories();

            this.MediaLibrary.SetStoragePath(Path.Combine(Path.GetDirectoryName(this.CurrentPath), LibraryFolderName));
            this.BackgroundImageLibrary.SetStoragePath(Path.Combine(Path.GetDirectoryName(this.CurrentPath), LibraryFolderName));

            bool Rtn = this.SaveToPath(CurrentPath, this, null, false);

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(),
                        "Exit with {0}",
                        Rtn);
            return Rtn;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool Save()
        {
            // Saves again to the stored path. It needs an earlier Save(string) or Load, since with
            // no stored path the path combining fails.
            return this.Save(CurrentPath);
        }

        /// <summary>
        /// Deserializes through the base loader and returns null when that fails. A loaded object
        /// takes its path from the argument and gets its folders created. Each library is created
        /// if the file lacked it, then initialized and pointed at Library. StateList is replaced
        /// with an empty list when missing.
        /// </summary>
        static public FBProjectSettings Load(string ProjectPath)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            var Rtn = (FBProjectSettings)FBSettings.LoadFromPath(ProjectPath, typeof(FBProjectSettings), null, false);

            if( Rtn != null )
            {
                Rtn.CurrentPath = ProjectPath;
                Rtn.CheckDirectories();

                if( Rtn.MediaLibrary == null ) { Rtn.MediaLibrary = new FBMediaLibrary(); }
                Rtn.MediaLibrary.Init();
                Rtn.MediaLibrary.SetStoragePath(Path.Combine(Path.GetDirectoryName(Rtn.CurrentPath), LibraryFolderName));

                if( Rtn.BackgroundImageLibrary == null ) { Rtn.BackgroundImageLibrary = new FBMediaLibrary(); }
                Rtn.BackgroundImageLibrary.Init();
                Rtn.BackgroundImageLibrary.SetStoragePath(Path.Combine(Path.GetDirectoryName(Rtn.CurrentPath), LibraryFolderName));

                if( Rtn.StateList == null ) { Rtn.StateList = new List<FBStateItem>(); }
            }

            BBLog.Info( System.Reflection.MethodBase.GetCurrentMethod(),
                        "Exit with {0}",
                        Rtn != null);
            return Rtn;
        }

    }
}

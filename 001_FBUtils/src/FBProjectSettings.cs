/*
 * Holds a project's version, its state and media lists and the selected state index, and maps bare
 * state and media file names to paths under "State" and "Media" folders beside the project file.
 * CurrentPath is set only by Save(path) or Load, and every path helper takes its folder from it,
 * so Save(path) or Load must come first; while CurrentPath is null, Path.GetDirectoryName returns
 * null and Path.Combine throws ArgumentNullException. Load reads through the base class, and Save
 * creates both folders before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using Newtonsoft.Json;

namespace FBUtils
{
    [Serializable]
    public class FBProjectSettings : FBSettings
    {
        private static string ThisVersion = "1.0.0.0";
        private static string MediaFolderName = "Media";
        private static string StateFolderName = "State";
        private static string StateExtension = ".state";
        private static string EditorStateExtension = ".state.editor";
        public static string ProjectExtension = ".fbprj";

        public string Version;
        public List<FBStateItem> StateList;
        public List<FBMediaItem> MediaList;

        public int CurrentState;

        /// <summary>
        /// Full path of the project file; null until Save(path) or Load sets it.
        /// </summary>
        private string CurrentPath = null;

        /// <summary>
        /// Returns the state path without extension, e.g. CurrentPath "D:\Proj\demo.fbprj" and "s1"
        /// give "D:\Proj\State\s1", to which callers append ".state" or ".state.editor".
        /// </summary>
        private string GetStateRawPath(string StateFileName)
        {
            return Path.Combine(Path.GetDirectoryName(CurrentPath), StateFolderName, StateFileName);
        }

        /// <summary>
        /// Newtonsoft.Json skips this property, since it is derived from CurrentPath rather than
        /// held as project data.
        /// </summary>
        [JsonIgnore]
        public string ProjectPath { get { return CurrentPath; } }
        [JsonIgnore]
        public string ProjectFolder { get { return Path.GetDirectoryName(CurrentPath); } }

        public FBProjectSettings()
        {
            CurrentPath = null;

            try
            {
                this.StateList = new List<FBStateItem>();
                this.MediaList = new List<FBMediaItem>();
                Reset();
            }
            catch (Exception)
            {
                // On failure the partly built object goes to Dispose(true) and the original
                // exception is rethrown.
                Dispose(true);
                throw;
            }
        }

        public FBEditorState LoadEditorState(string StateFileName)
        {
            return FBEditorState.Load(GetStateRawPath(StateFileName) + EditorStateExtension);
        }

        public bool SaveEditorState(string StateFileName, FBEditorState EditorState)
        {
            var EditorStatePath = GetStateRawPath(StateFileName) + EditorStateExtension;
            return EditorState.Save(EditorStatePath);
        }

        public string GetEditorStateFilePath(string StateFileName)
        {
            return GetStateRawPath(StateFileName) + EditorStateExtension;
        }

        public string GetMediaPath(string MediaFileName)
        {
            var relativePath = Path.Combine(MediaFolderName, MediaFileName);
            return Path.Combine(Path.GetDirectoryName(CurrentPath), relativePath);
        }

        /// <summary>
        /// Gives "Media\name" relative to the project folder, unlike GetMediaPath, which prefixes
        /// that folder.
        /// </summary>
        public string GetMediaPathRelative(string MediaFileName)
        {
            return Path.Combine(MediaFolderName, MediaFileName);
        }

        public string GetStateFilePath(string StateFileName)
        {
            return GetStateRawPath(StateFileName) + StateExtension;
        }

        public void Reset()
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            Version = ThisVersion;
            StateList.Clear();
            MediaList.Clear();
            // -1 lies outside every StateList index.
            CurrentState = -1;

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit");
        }

        public bool Save(string ProjectPath)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            // Stored first so that the folder creation below and any later Save() without an
            // argument use this path.
            this.CurrentPath = ProjectPath;

            var MediaFolderPath = Path.Combine(Path.GetDirectoryName(ProjectPath), MediaFolderName);
            // The Media and State folders are created beside the project file before the file
            // itself is written.
            BBUtils.TryCreateDirectory(MediaFolderPath);

            var StateFolderPath = Path.Combine(Path.GetDirectoryName(CurrentPath), StateFolderName);
            BBUtils.TryCreateDirectory(StateFolderPath);

            bool Ret = this.SaveToPath(CurrentPath, this, null, false);

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", Ret);
            return Ret;
        }

        public bool Save()
        {
            // Reuses the last path; before any Save(path) or Load, CurrentPath is null and the
            // path lookup throws.
            return Save(this.CurrentPath);
        }

        public static FBProjectSettings Load(string ProjectPath)
        {
            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Enter");

            FBProjectSettings Settings = (FBProjectSettings)FBSettings.LoadFromPath(ProjectPath, typeof(FBProjectSettings), null, false);
            if (Settings != null)
            {
                // Loaded settings carry no path of their own, so the file's location is stored
                // here for the path helpers.
                Settings.CurrentPath = ProjectPath;
                // If deserializing left StateList null, an empty list replaces it so callers can
                // iterate without a null check.
                if (Settings.StateList == null)
                    Settings.StateList = new List<FBStateItem>();
            }

            BBLog.Info(System.Reflection.MethodBase.GetCurrentMethod(), "Exit with {0}", Settings != null);
            return Settings;
        }
    }
}

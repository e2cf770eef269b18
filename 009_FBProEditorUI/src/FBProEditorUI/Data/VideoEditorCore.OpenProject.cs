using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBProEditorUI.MovieObjects;
using FBUtils;
using FBv5UtilitiesCore;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FBProEditorUI.Data
{
    public partial class VideoEditorCore
    {
        private static readonly int DefaultProjectAudioChannels = 2;
        private static readonly int DefaultProjectAudioSampleRate = 44100;
        private static readonly int DefaultProjectHeight = 1080;

        /// <summary>
        /// Opens a project (*.fbprj): creates the engine core, loads the current undo state (or the newest
        /// one that loads), and creates the undo and movie object managers. A project without a loadable
        /// state is made from its first media file: an FBR recording is imported, any other media becomes
        /// the initial video; with no media an empty default project is made.
        /// </summary>
        public OpenProjectResult OpenProject(string path, MainWindow mainWindow, MainParams mainParams, IntPtr hFocusWnd, bool createAudioVideoPlayer)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, path = {0}", path);
            CloseVideo();
            OpenProjectResult res = OpenProjectResult.Error;
            MOManager.MOManagerInitMode initMode = MOManager.MOManagerInitMode.Normal;
            lock (this)
            {
                // CloseVideo turned async operations off; the player's refresh context is queued on open.
                enableAsyncOps = true;
                FBEditorCore = new TFBEditorCore(GraphicsManagerType, hFocusWnd);
                FBEditorCore.SetMediaReaderProvider(MediaReaderProvider);
                FBEditorCore.SetGMUseSurfacePool(GMUseSurfacePool);
                ProjectPath = path;
                fbProjectSettings = FBProjectSettings.Load(path);
                if (fbProjectSettings == null)
                {
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "Failed loading project settings");
                    res = OpenProjectResult.FailedLoadingProjectJson;
                }
                else
                {
                    UndoManager = new FBUndoManager(this);
                    bool loaded = fbProjectSettings.CurrentState >= 0 && UndoManager.LoadState(fbProjectSettings.CurrentState);
                    for (int i = fbProjectSettings.StateList.Count - 1; !loaded && i >= 0; i--)
                    {
                        loaded = UndoManager.LoadState(i);
                    }
                    if (loaded)
                    {
                        res = OpenProjectResult.Success;
                    }
                    else
                    {
                        res = CreateNewProject(out initMode);
                    }
                }
                if (res == OpenProjectResult.Success && !ReopenFBEditorCore(createAudioVideoPlayer))
                {
                    res = OpenProjectResult.Error;
                }
            }
            if (res == OpenProjectResult.Success)
            {
                OpenManagers(mainWindow, mainParams, initMode);
            }
            else
            {
                CloseVideo();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        /// <summary>
        /// Makes the engine project of a project that has no state yet. The initial video and the FBR
        /// import save their first undo state when the movie object manager preprocesses them; the empty
        /// project saves it here.
        /// </summary>
        private OpenProjectResult CreateNewProject(out MOManager.MOManagerInitMode initMode)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            initMode = MOManager.MOManagerInitMode.Normal;
            OpenProjectResult res = OpenProjectResult.FailedCreatingNewProject;
            string folder = fbProjectSettings.ProjectFolder;
            FBMediaItem first = fbProjectSettings.MediaList.OrderBy(x => x.CreationTime).FirstOrDefault();
            int height = DefaultProjectHeight;
            int width = (int)Math.Round(height * DefaultProjectAspectRatio);
            long frameDurationMs = (long)Math.Ceiling(1000.0 * DefaultProjectFPS.Item2 / DefaultProjectFPS.Item1);
            if (first == null)
            {
                if (FBEditorCore.CreateEmptyProject(folder, width, height, DefaultProjectFPS, frameDurationMs, DefaultProjectAudioChannels, DefaultProjectAudioSampleRate)
                    && UndoManager.SaveState("New project") && UndoManager.SaveEditorState(false))
                {
                    res = OpenProjectResult.Success;
                }
            }
            else if (Path.GetExtension(first.FileName).ToLower() == ".fbr")
            {
                res = OpenProjectResult.FailedImportingFBv5Video;
                try
                {
                    using (TFBRImportHelper importHelper = new TFBRImportHelper(fbProjectSettings.GetMediaPath(first.FileName), false))
                    {
                        // The empty project takes the recording's rate, length and size in SetupProject.
                        if (importHelper.CanUse() && FBEditorCore.CreateEmptyProject(folder, width, height, DefaultProjectFPS, frameDurationMs, DefaultProjectAudioChannels, DefaultProjectAudioSampleRate))
                        {
                            importHelper.SetupProject(FBEditorCore.Project);
                            if (importHelper.Import(FBEditorCore.Project, fbProjectSettings.GetMediaPathRelative("")))
                            {
                                initMode = MOManager.MOManagerInitMode.ProcessFBv5Project;
                                // The recording's features the editor cannot bring over are listed to the user after opening.
                                TFBRFeatureCore[] unsupported = { TFBRFeatureCore.Blur, TFBRFeatureCore.Button, TFBRFeatureCore.Crop, TFBRFeatureCore.MouseCursorHighlight, TFBRFeatureCore.ObjectFadeInOut, TFBRFeatureCore.Pause, TFBRFeatureCore.VideoTransition, TFBRFeatureCore.ZoomPan };
                                FBv5VideoImportUnsupportedFeatures.AddRange(unsupported.Except(importHelper.FBRContainerCore.HasFeatures(unsupported)));
                                res = OpenProjectResult.Success;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodInfo.GetCurrentMethod(), ex);
                }
            }
            else if (FBEditorCore.CreateProject(folder, fbProjectSettings.GetMediaPathRelative(first.FileName)))
            {
                initMode = MOManager.MOManagerInitMode.ProcessInitialVideo;
                res = OpenProjectResult.Success;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, mode {1}", res, initMode);
            return res;
        }
    }
}

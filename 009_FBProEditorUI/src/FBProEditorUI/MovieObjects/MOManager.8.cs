using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBProEditorUI.Data;
using PrideVex;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
    public partial class MOManager
    {
        /// <summary>
        /// Adds a media file to the project and one object per track. The screen video is the main object:
        /// the recorder's inner videos (screen under webcam, area under cursor), the cursor and the audio
        /// tracks become its siblings (the microphone joins the webcam when there is one); the webcam keeps
        /// its own track. Unless import is disabled the file also goes to the project's media library.
        /// </summary>
        public CommandResult ImportMedia(double position, MovieObjectTrack track, string mediaPath, TMediaTrackInfoCore[] infos, TFBMetaData metaData,
            bool deleteSourceFile, MainWindow mainWindow, MovieObjectUISubType? subType, Func<MovieObject, bool> callbackFunc, bool isImportDisabled, out MovieObject mainObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, mediaPath: {mediaPath}, tracks: {infos?.Length}");
            mainObj = null;
            ResetWidthHeightChanged();

            var item = EditorCore.fbProjectSettings.AddMedia(mediaPath);
            if (item == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed adding media to project");
                return CommandResult.Failed;
            }
            if (!isImportDisabled)
                mainWindow?.Dispatcher.Invoke(() => mainWindow.ProjectData?.ImportMedia(mediaPath));
            if (deleteSourceFile)
                BBUtils.TryDeleteFile(mediaPath);

            MovieObject firstObj = null, mainVideo = null, webcam = null, cursor = null, mic = null, pcSounds = null, audioFile = null;
            var children = new System.Collections.Generic.List<MovieObject>();
            // Tracks of the recorder's webcam and inner videos come last, after the screen video they belong to.
            foreach (var info in infos.OrderBy(x => x.bIsWebCam || x.bIsScreenUnderWebCam || x.bIsAreaUnderMouseCursor))
            {
                var obj = AddMediaTrack(position, DefaultObjectDuration, item, info, metaData, subType).FirstOrDefault(x => x != null);
                if (obj == null)
                    continue;
                firstObj = firstObj ?? obj;
                if (obj is MovieObjectCursor)
                    cursor = cursor ?? obj;
                else if (obj.MOType == TFBMovieObjectType.Video && (info.bIsScreenUnderWebCam || info.bIsAreaUnderMouseCursor))
                    children.Add(obj);
                else if (obj.MOType == TFBMovieObjectType.Video && info.bIsWebCam)
                    webcam = webcam ?? obj;
                else if (obj.MOType == TFBMovieObjectType.Video)
                    mainVideo = mainVideo ?? obj;
                else if (obj.MOType == TFBMovieObjectType.Audio && info.i32TrackIndex == metaData?.AudioMicTrackId)
                    mic = mic ?? obj;
                else if (obj.MOType == TFBMovieObjectType.Audio && info.i32TrackIndex == metaData?.AudioPCSoundsTrackId)
                    pcSounds = pcSounds ?? obj;
                else if (obj.MOType == TFBMovieObjectType.Audio)
                    audioFile = audioFile ?? obj;
            }
            // Without a screen video the webcam is the main video.
            if (mainVideo == null)
            {
                mainVideo = webcam;
                webcam = null;
            }
            if (mainVideo != null)
            {
                foreach (var child in children.Concat(new[] { cursor, pcSounds, audioFile }).Where(x => x != null))
                    AttachObjectToParent(mainVideo, child);
                if (mic != null)
                    AttachObjectToParent(webcam ?? mainVideo, mic);
            }

            mainObj = mainVideo ?? pcSounds ?? mic ?? audioFile ?? cursor ?? firstObj;
            bool res = mainObj != null;
            if (res && track != null)
                MoveMovieObjectToTrack(mainObj, track, position);
            // The callback can refuse the new object; the command then fails and its state is reloaded.
            if (res && callbackFunc != null)
                res = callbackFunc(mainObj);

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {res}");
            return res ? CommandResult.Success : CommandResult.Failed;
        }

        /// <summary>
        /// True when the file is comma separated text: its first line holds more than one field.
        /// </summary>
        public static bool IsCsv(string path)
        {
            try
            {
                string firstLine = File.ReadLines(path).FirstOrDefault();
                return firstLine != null && firstLine.Split(',').Length > 1;
            }
            catch (Exception ex)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                return false;
            }
        }
    }
}

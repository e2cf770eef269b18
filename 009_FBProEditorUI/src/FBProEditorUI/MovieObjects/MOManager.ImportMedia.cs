/*
 * Imports one media file into the editor. It registers the file with the project settings,
 * optionally adds it to the media library on the window's UI thread, and optionally deletes the
 * source file. It then creates timeline objects for each track info and sorts each track's first
 * object into a role: webcam, main video, cursor, screen under webcam, area under cursor, or
 * microphone, PC sounds or file audio. Around the main video it attaches overlays and audio or
 * moves audio onto new tracks, picks a main object and moves that to the requested track. A
 * caller's callback can still turn the result into failure. IsCsv is a separate first-line check
 * for comma-separated files.
 */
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
        /// Adds a media file to the project and one object per track, grouped as a recording's tracks belong
        /// together. Unless import is disabled the file
        /// also goes to the project's media library.
        /// </summary>
        public CommandResult ImportMedia(double position, MovieObjectTrack track, string mediaPath, TMediaTrackInfoCore[] infos, TFBMetaData metaData,
            bool deleteSourceFile, MainWindow mainWindow, MovieObjectUISubType? subType, Func<MovieObject, bool> callbackFunc, bool isImportDisabled, out MovieObject mainObj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter, mediaPath: {mediaPath}, tracks: {infos?.Length}");
            // The early failure below returns with mainObj still null.
            mainObj = null;
            //for detect if changed WidthHeight 
            ResetWidthHeightChanged();

            // A null item ends the import before the library import, the file deletion or any
            // object creation.
            var item = EditorCore.fbProjectSettings.AddMedia(mediaPath, false, false);

            if (item == null)
                return CommandResult.Failed;
            // Dispatcher.Invoke runs the library import synchronously on the window's thread; a
            // null mainWindow skips it.
            if (!isImportDisabled)
                mainWindow?.Dispatcher.Invoke(() => mainWindow.ProjectData?.ImportMedia(mediaPath));
            // The file is deleted only after both uses of mediaPath above.
            if (deleteSourceFile)
                BBUtils.TryDeleteFile(mediaPath);

            // Fallback for mainObj when no object takes any of the roles below.
            MovieObject firstObj = null;

            //webCam на отдельной дорожке будет
            MovieObject webCamObj = null;
            // Most role slots below keep the first object of their kind; the screen-under-webcam
            // and area-under-cursor slots are overwritten, so the last one wins.
            MovieObject cursorObj = null;
            MovieObject areaUnderCursorObj = null;
            MovieObject mainVideoObj = null;
            MovieObject screenUnderWebcamObj = null;

            MovieObject audioMic = null;
            MovieObject audioPCSounds = null;
            MovieObject audioFile = null;

            // Number of objects AddMediaTrack returned for the webcam track; the visibility test
            // after the loop requires exactly one.
            int webCamInfoLength = 0;

            // Becomes true as soon as any track yields at least one object.
            bool resAddObjs = false;

            // OrderBy on a bool puts false first and keeps the input order, so ordinary tracks
            // come before webcam-related ones and claim the main video slot first. Example:
            // webcam, screen, mic is processed as screen, mic, webcam.
            foreach (var info in infos.OrderBy(x => x.bIsWebCam || x.bIsScreenUnderWebCam ||
                                                    x.bIsAreaUnderMouseCursor))
            {
                // Only the first object of each returned array is classified below.
                var objs = AddMediaTrack(position, MOManager.DefaultObjectDuration, item, info, metaData,
                    subType);
                
                resAddObjs |= objs.Length > 0;
                
                var curMovieObj = objs.FirstOrDefault();

                if (curMovieObj != null && firstObj == null)
                    firstObj = curMovieObj;

                // The first webcam video becomes webCamObj; any other video, including the flagged
                // screen or area tracks, fills mainVideoObj if it is still empty.
                if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Video)
                {
                    if (info.bIsWebCam && webCamObj == null)
                    {
                        webCamObj = curMovieObj;
                        webCamInfoLength = objs.Length;
                    }
                    else if (mainVideoObj == null)
                        mainVideoObj = curMovieObj;
                }

                if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.CursorOverlay &&
                    cursorObj == null)
                    cursorObj = curMovieObj;

                if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Audio)
                {
                    // Audio is classed as microphone, then PC sounds, then any other audio as file
                    // audio; each slot keeps its first object.
                    if (info.bIsMic && audioMic == null)
                        audioMic = curMovieObj;
                    else if (info.bIsPCSounds && audioPCSounds == null)
                        audioPCSounds = curMovieObj;
                    else if (audioFile == null)
                        audioFile = curMovieObj;
                }

                if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Video &&
                    info.bIsScreenUnderWebCam)
                    screenUnderWebcamObj = curMovieObj;
                if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Video &&
                    info.bIsAreaUnderMouseCursor)
                    areaUnderCursorObj = curMovieObj;
            }
            
            // The webcam counts as visible when it exists, produced one object, and no
            // capture-track metadata has Visible false; missing metadata counts as visible because
            // of the != true test.
            var webCamInfoWasVisible = webCamObj != null && webCamInfoLength == 1 &&
                                       metaData?.VideoCaptureTrackMetadataCore?.Any(x => !x.Visible) != true;

            bool moveAudioOnWebcam = false;
            
            // With no other video, the webcam is promoted to main video and webCamObj is cleared,
            // so later code treats it as the main video.
            if (mainVideoObj == null)
            {
                mainVideoObj = webCamObj;
                webCamObj = null;
                moveAudioOnWebcam = true;
            }

            // Despite its name, this is false only when the webcam was promoted and was not
            // visible; that case sends every audio object to its own new track.
            var webcamWasNotVisible = !moveAudioOnWebcam || webCamInfoWasVisible;
            
            // for webcam screen under webcam
            if (mainVideoObj != null && screenUnderWebcamObj != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group screenUnderWebcamObj");
                
                // Every object on that track is attached, not only the classified one; ToArray
                // takes a snapshot before attaching.
                foreach (var objId in screenUnderWebcamObj.MOTrack.Objects.ToArray()) // always 1 media info for webcam
                    AttachObjectToParent(mainVideoObj, objId);

                BBLog.Info(MethodBase.GetCurrentMethod(), $"End group screenUnderWebcamObj");
            }

            //for mouse cursor area under cursor
            if (mainVideoObj != null && areaUnderCursorObj != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group areaUnderMouseCursorObj");
                
                // Same as above: every object on the area-under-cursor track is attached to the
                // main video.
                foreach (var objId in areaUnderCursorObj.MOTrack.Objects.ToArray()) // always 1 media info for webcam
                    AttachObjectToParent(mainVideoObj, objId);
                
                BBLog.Info(MethodBase.GetCurrentMethod(), $"End group areaUnderMouseCursorObj");
            }
            
            //for audio
            if (mainVideoObj != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group audio");

                if (webcamWasNotVisible)
                {
                    if (audioMic != null)
                    {
                        // webCamObj is non-null here only when the webcam was not promoted, so the
                        // mic then joins the visible webcam.
                        if (webCamInfoWasVisible && webCamObj != null)
                        {
                            AttachObjectToParent(webCamObj, audioMic);
                        }
                        else
                        {
                            // Example: a screen video, mic and PC sounds with no webcam. The mic
                            // goes to a new track and the PC sounds attach to the main video.
                            if (moveAudioOnWebcam || audioPCSounds == null)
                            {
                                AttachObjectToParent(mainVideoObj, audioMic);
                            }
                            else
                            {
                                // The new track is placed directly after the webcam's track, or
                                // after the main video's track when there is no separate webcam.
                                var newTrackForMic = InsertNewTrack((webCamObj ?? mainVideoObj).MOTrackIndex + 1);

                                MoveMovieObjectToTrack(audioMic, newTrackForMic, audioMic.StartTime);

                            }
                        }
                    }

                    if (audioPCSounds != null)
                    {
                        // The PC sounds get their own track only when the webcam was promoted and
                        // a mic exists.
                        if (!moveAudioOnWebcam || audioMic == null)
                        {
                            AttachObjectToParent(mainVideoObj, audioPCSounds);
                        }
                        else
                        {
                            var newTrackForPC = InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                            MoveMovieObjectToTrack(audioPCSounds, newTrackForPC, audioPCSounds.StartTime);
                        }
                    }

                    if (audioFile != null)
                    {
                        // File audio attaches to the main video only when there are no PC sounds
                        // and either no mic or a visible webcam.
                        if ((!webCamInfoWasVisible && audioMic != null) || audioPCSounds != null)
                        {
                            var newTrackForFile = InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                            MoveMovieObjectToTrack(audioFile, newTrackForFile, audioFile.StartTime);
                        }
                        else
                        {
                            AttachObjectToParent(mainVideoObj, audioFile);
                        }
                    }
                }
                else
                {
                    // This is the promoted, hidden webcam case: each audio object goes to a new
                    // track inserted after the main video or webcam track.
                    if (audioMic != null)
                    {
                        var newTrackForMic = InsertNewTrack((webCamObj ?? mainVideoObj).MOTrackIndex + 1);

                        MoveMovieObjectToTrack(audioMic, newTrackForMic, audioMic.StartTime);
                    }

                    if (audioPCSounds != null)
                    {
                        var newTrackForPC = InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                        MoveMovieObjectToTrack(audioPCSounds, newTrackForPC, audioPCSounds.StartTime);
                    }

                    if (audioFile != null)
                    {
                        var newTrackForFile = InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                        MoveMovieObjectToTrack(audioFile, newTrackForFile, audioFile.StartTime);
                    }
                }

                BBLog.Info(MethodBase.GetCurrentMethod(), $"End group audio");
            }

            //for cursor
            if (mainVideoObj != null && cursorObj != null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group cursor");
                
                // The cursor overlay always follows the main video when both exist.
                AttachObjectToParent(mainVideoObj, cursorObj);
                
                BBLog.Info(MethodBase.GetCurrentMethod(), $"End group cursor");
            }

            // Priority order: main video, PC sounds, mic, file audio, cursor, then the first
            // object created.
            mainObj = mainVideoObj ?? audioPCSounds ?? audioMic ?? audioFile ?? cursorObj ?? firstObj;
            
            //чтобwy move можно было подвинуть главному объекту, а трэки прицепились за ним
            if (resAddObjs && track != null)
                MoveMovieObjectToTrack(mainObj, track, position);

            // The callback runs only when objects were added, and its answer replaces the success
            // flag.
            if (resAddObjs && callbackFunc != null)
                resAddObjs = callbackFunc(mainObj);
            
            // A failure here leaves the created objects in place and mainObj set.
            if (!resAddObjs)
                return CommandResult.Failed;
            
            return CommandResult.Success;
        }

        /// <summary>
        /// True when the file is comma separated text: its first line holds more than one field.
        /// </summary>
        public static bool IsCsv(string path)
        {
            // Any exception while reading, such as a missing file, is logged and gives false.
            try
            {
                // File.ReadLines reads lazily, so only the first line is read; an empty file gives
                // null and false.
                string firstLine = File.ReadLines(path).FirstOrDefault();
                // Example: "a,b" splits into 2 fields and gives true; "abc" gives 1 field and
                // false.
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

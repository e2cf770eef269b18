using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBEditorWrappersAndHelpers;
using FBMediaInfoCore;
using FBProSettings;
using FBThirdPartyToolkit.MahApps;
using FBTypesCore;
using FBv5UtilitiesCore;
using FBProEditorUI.Data;
using FBProEditorUI.Data.VideoEditorCore;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBProEditorUI.TimelineControlsLogic;
using FBProEditorUI.Utils;

namespace FBProEditorUI
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private enum CommandLoaderMode
        {
            Hide,
            Show,
            ShowWithDelay
        }
        
        public enum ImportMediaFromUrlResult
        {
            Failed = -1,
            
            Success = 0,
            
            Cancelled = 1
        }

        
        #region MOM commands

        private Task<CommandResult> ExecuteCommand(Func<CommandResult> func, string undoInfo,
            CommandLoaderMode loaderMode = CommandLoaderMode.Show, bool updateAfterCommand = true,
            bool updateRefreshContext = true)
        {
            return ExecuteCommand(new ExecuteCommandItem()
            {
                func = func
            }, undoInfo, loaderMode, updateAfterCommand, updateRefreshContext);
        }

        private async Task<CommandResult> ExecuteCommand(ExecuteCommandItem item, string undoInfo,
            CommandLoaderMode loaderMode = CommandLoaderMode.Show, bool updateAfterCommand = true,
            bool updateRefreshContext = true)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(),
                $"Enter updateAfterCommand: {updateAfterCommand}, updateRefreshContext: {updateRefreshContext}, loaderMode: {loaderMode}, isAsync: {item.funcAsync != null}");

            // Pending edits from the movie objects and subtitle properties are flushed before the
            // command runs, so the command and the undo step after it see the current values.
            SaveAllMovieObjects();
            
            SaveSubtitlesProps();

            // Only the outermost call clears ExecutingCommand in the finally block, so a command
            // started while another is running leaves the flag set for the outer one.
            var changeExecutingCommand = ExecutingCommand == false;

            var isAsync = item.funcAsync != null;

            try
            {
                ExecutingCommand = true;

                UpdateCurrentMonitor();

                timeline.IsEnabled = false;

                // This is captured before the command runs, so a timeline that starts without
                // movie objects is sized by the video duration alone once the command is done. A
                // null manager gives false here, not true.
                var isTimelineEmptyOfMO = moManager?.AllObjects?.Count() == 0;

                //remember video position
                videoPlayer.Stop();

                videoPlayer.EnableDrawing(false);

                //перед тем как получить позицию плеера дождемся завершения всех асинхронных выолнадящихся команд
                EditorCore.WaitForAsyncOpComplete();

                var prevVideoPos = videoPlayer.Position;

                var prevTimelinePos = timeline.Position;

                var prevTimelineScroll = timeline.ScrollPosition;


                //скрывать плеер будем лишь в том случае если это не для команды, коорая не приводит к большому отличию итоговых изменений
                //так как показ лоадера на длительное время превращается в моргание
                if (loaderMode != CommandLoaderMode.Hide)
                {
                    TimeSpan? delayTimeSpan = null;
                    // The half-second delay applies only to synchronous commands. Async commands
                    // show the loader at once even when ShowWithDelay is asked for.
                    if (item.func != null &&
                        loaderMode ==
                        CommandLoaderMode.ShowWithDelay)
                        delayTimeSpan = TimeSpan.FromSeconds(.5f);
                    ShowPlayerLoaderWithDelay(delayTimeSpan);
                }

                //for detect if changed WidthHeight 
                moManager.ResetWidthHeightChanged();

                BBLog.Info(MethodBase.GetCurrentMethod(), "ExecuteCommand, before func call");
                
                CommandResult res;
                
                if (isAsync)
                {
                    res = await item.funcAsync();
                }
                else
                {
                    res = item.func();
                }

                // After success the objects are invalidated and the duration is checked before
                // MainParams and the UI are rebuilt. The saved timeline position, scroll and
                // player position are then restored, so the view does not jump.
                if (res == CommandResult.Success)
                {
                    moManager.InvalidateMovieObjects();

                    moManager
                        .CheckProjectDuration(); //проверим нужно ли увеличить длительность из за начала/конца переходов

                    MainParams.Init();

                    InitUI(); //например сменился тип проекта, или повторный рендеринг, или AddMediaTrack

                    UpdateVideoProps();

                    timeline.SetVideoProps(videoPlayer.VideoDuration, calcMinSize: false,
                        ignoreMovieObjectsLengthCounting: isTimelineEmptyOfMO, resetProjectDuration: false); // обновим у таймлайна состояние MOManager, та же длительность

                    timeline.SetPositionNoCheckMovieObject(prevTimelinePos);

                    timeline.ScrollPosition = prevTimelineScroll;

                    videoPlayer.Position = prevVideoPos;

                    lblTime.Text = GetVideoPosition(prevTimelinePos);

                    //обновим текст для необходимости для верного обновления
                    SubtitlesData.OnVideoTime(prevTimelinePos);

                    if (updateAfterCommand)
                        UpdateAfterCommand(updateRefreshContext, moManager.WidthHeightChanged);

                    // The undo step is created last, after the UI has been refreshed. If it cannot
                    // be created, the command counts as failed even though its changes remain
                    // applied.
                    if (!CreateUndoStep(undoInfo))
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false, failed creating undo step");
                        res = CommandResult.Failed;
                    }
                }
                else if (res == CommandResult.Failed)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "func call failed, we should reload current state");

                    // On failure the editor reloads the state of the current undo step to throw
                    // away partial changes. Async commands pass ignoreLogic, and the exception
                    // path below does the same.
                    await UndoRedoStep(ignoreLogic: isAsync);
                }
                else if (res == CommandResult.Cancelled)
                    BBLog.Warning(MethodBase.GetCurrentMethod(), "func call cancelled");


                BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with res = {res}");
                return res;
            }
            catch (Exception e)
            {
                BBLog.Exception(MethodBase.GetCurrentMethod(), e);

                //надо вернуть состояние редактора как и перед началом операции
                await UndoRedoStep(ignoreLogic: isAsync);
            }
            finally
            {
                // The timeline is always re-enabled here, even after an exception. The loader is
                // not hidden in this method.
                if (changeExecutingCommand)
                    ExecutingCommand = false;

                timeline.IsEnabled = true;
            }

            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit with false");
            // This is reached only when an exception was caught, because every normal path returns
            // inside the try block.
            return CommandResult.Failed;
        }
        
        #endregion

        /// <summary>
        /// Returns true only for CreateProjectResult.Success. Any other result ends with false once
        /// the retry loop stops.
        /// </summary>
        public async Task<bool> CreateProject(string projectPath, string mediaPath)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var res = await EditorCore.CreateProject(projectPath, mediaPath);

            // A save failure lets the user pick another projects folder and try again. The loop
            // repeats for as long as saving keeps failing.
            while (res == CreateProjectResult.FailedSaveProject)
            {
                var dlgOptions = new BBDialogOptions
                {
                    Caption = Resources.Cannot_create_project,
                    Text = string.Format(
                        Resources
                            .Flashback_cant_save_the_project_to_p,
                        app.editorSettings.ProjectsFolder),
                    Icon = BBMessageBoxIcon.Warning,
                    Buttons = BBMessageBoxButtons.YesNo,
                    Button1Name = Resources.Select_a_different_folder
                };

                var dlg = BBDialog.Create(dlgOptions);

                dlg.ShowDialog();

                // The loop ends when the user declines or cancels the folder dialog. The chosen
                // folder is saved to settings before the retry, so it is kept even if the next
                // attempt fails as well.
                if (dlg.ModalResult != BBDialogResult.Button1 ||
                    !PrideVex.BBUtils.OpenFolderDialog(
                        ref app.editorSettings.ProjectsFolder))
                    break;

                app.editorSettings.Save();

                res = await EditorCore.CreateProject(projectPath, mediaPath);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), $"Exit with {res}");

            return res == CreateProjectResult.Success;
        }

        #region Grab media props and insert

        /// <summary>
        /// Returns Failed when the media file cannot be opened, or when the command fails. Only
        /// Success and Cancelled are passed through from the command.
        /// </summary>
        public async Task<ImportMediaResult> GrabMediaPropsAndInsert(
            string mediaPath, Point offset,
            TMOTrackOffset getPositionAndTrack, bool updateAfterCommand = true, Func<MovieObject, bool> callbackFunc = null,
            bool deleteSourceFile = false, MovieObjectUISubType? subType = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), $"Enter with mediaPath: {mediaPath}, offset: {offset}, getPositionAndTrack: {getPositionAndTrack}, updateAfterCommand: {updateAfterCommand}");

            double position = 0;
            SV_HAlign horzAlign;
            SV_VAlign vertAlign;

            MovieObject mainObj = null;

            // This runs as a continuation on a thread-pool thread, so the UI work is sent to the
            // dispatcher. The source file is deleted whatever the result was, including Cancelled.
            void FinalActions(Task<CommandResult> res)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // For Cancelled this stays null. It is set to the new main object only on
                    // success.
                    LastAddedMovieObject = null;
                    
                    switch (res.Result)
                    {
                        case CommandResult.Success:
                        {
                            UpdateAfterCommand(true, moManager.WidthHeightChanged);

                            timeline.CreateMovieObjects();

                            timeline.Redraw();

                            if (mainObj != null)
                                timeline.SetSelectedMovieObject(mainObj, false, true);

                            //для панели до того как отрисовываться регулярно пользователь добавят новый медиа-контент чтобы у него кнопку не переставляло на новое место
                            LastAddedMovieObject = mainObj;

                            break;
                        }
                        case CommandResult.Failed:
                            BBCustomControlsNew.BBDialog.Show(Resources.Failed_performing_operation, Resources.Import_media);
                            break;
                    }

                    if (deleteSourceFile)
                        //delete file if it needs
                        PrideVex.BBUtils.TryDeleteFile(mediaPath);
                });
            }

            var mediaInfo = MediaInfo.OpenFromFileCore(mediaPath, out var metaData);
            
            if (mediaInfo != null)
            {
                timeline.GetPositionAndHorzVertAlignment(getPositionAndTrack, out position,
                    out horzAlign, out vertAlign);

                var infos = mediaInfo.GetInfo();

                var track = getPositionAndTrack.track;

                Func<CommandResult> commandFunc = () =>
                {
                    //for detect if changed WidthHeight 
                    moManager.ResetWidthHeightChanged();

                    var item = EditorCore.fbProjectSettings.AddMedia(mediaPath, false, false);

                    if (item == null)
                        return CommandResult.Failed;

                    MovieObject firstObj = null;

                    //webCam на отдельной дорожке будет
                    MovieObject webCamObj = null;
                    MovieObject cursorObj = null;
                    MovieObject areaUnderCursorObj = null;
                    MovieObject mainVideoObj = null;
                    MovieObject screenUnderWebcamObj = null;

                    MovieObject audioMic = null;
                    MovieObject audioPCSounds = null;
                    MovieObject audioFile = null;

                    int webCamInfoLength = 0;

                    bool resAddObjs = false;

                    // OrderBy is stable and false sorts before true. Screen and other tracks are
                    // added first, and webcam, screen-under-webcam and area-under-cursor tracks
                    // are added last, keeping their relative order.
                    foreach (var info in infos.OrderBy(x => x.bIsWebCam || x.bIsScreenUnderWebCam ||
                                                            x.bIsAreaUnderMouseCursor))
                    {
                        var objs = moManager.AddMediaTrack(position, MOManager.DefaultObjectDuration, item, info, metaData,
                            subType);
                        
                        // The command succeeds if at least one track produced an object. Empty
                        // results are otherwise ignored.
                        resAddObjs |= objs.Length > 0;
                        
                        var curMovieObj = objs.FirstOrDefault();

                        if (curMovieObj != null && firstObj == null)
                            firstObj = curMovieObj;

                        if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Video)
                        {
                            if (info.bIsWebCam && webCamObj == null)
                            {
                                webCamObj = curMovieObj;
                                // The number of objects from the webcam track is counted. A count
                                // of exactly 1 is one of the conditions for treating the webcam as
                                // visible.
                                webCamInfoLength = objs.Length;
                            }
                            else if (mainVideoObj == null)
                                mainVideoObj = curMovieObj;
                        }

                        if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Cursor &&
                            cursorObj == null)
                            cursorObj = curMovieObj;

                        if (curMovieObj != null && curMovieObj.MOType == TFBMovieObjectType.Audio)
                        {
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
                    
                    // The webcam counts as visible only when a webcam object exists, its track
                    // produced one object, and no capture-track metadata is marked not visible.
                    // Missing metadata does not block this.
                    var webCamInfoWasVisible = webCamObj != null && webCamInfoLength == 1 &&
                                               metaData?.VideoCaptureTrackMetadataCore?.Any(x => !x.Visible) != true;

                    bool moveAudioOnWebcam = false;
                    
                    // If there is no screen video, the webcam is promoted to the main video. Its
                    // audio is then arranged against it instead of against a separate webcam
                    // object.
                    if (mainVideoObj == null)
                    {
                        mainVideoObj = webCamObj;
                        webCamObj = null;
                        moveAudioOnWebcam = true;
                    }

                    // This is false only when the webcam was promoted to the main video and was
                    // not visible. In that case every audio track goes onto its own new track
                    // instead of being grouped.
                    var webcamWasNotVisible = !moveAudioOnWebcam || webCamInfoWasVisible;
                    
                    // for webcam screen under webcam
                    if (mainVideoObj != null && screenUnderWebcamObj != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group screenUnderWebcamObj");
                        
                        // ToArray takes a snapshot, because attaching can change the track's
                        // object list while it is being enumerated.
                        foreach (var objId in screenUnderWebcamObj.MOTrack.Objects.ToArray()) // always 1 media info for webcam
                            moManager.AttachObjectToParent(mainVideoObj, objId);

                        BBLog.Info(MethodBase.GetCurrentMethod(), $"End group screenUnderWebcamObj");
                    }

                    //for mouse cursor area under cursor
                    if (mainVideoObj != null && areaUnderCursorObj != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group areaUnderMouseCursorObj");
                        
                        foreach (var objId in areaUnderCursorObj.MOTrack.Objects.ToArray()) // always 1 media info for webcam
                            moManager.AttachObjectToParent(mainVideoObj, objId);
                        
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
                                // The microphone is grouped with a visible webcam that stays
                                // separate. Otherwise it is grouped with the main video, unless
                                // system sounds are also present and the webcam was not promoted,
                                // in which case it gets its own track under the webcam or main
                                // video.
                                if (webCamInfoWasVisible && webCamObj != null)
                                {
                                    moManager.AttachObjectToParent(webCamObj, audioMic);
                                }
                                else
                                {
                                    if (moveAudioOnWebcam || audioPCSounds == null)
                                    {
                                        moManager.AttachObjectToParent(mainVideoObj, audioMic);
                                    }
                                    else
                                    {
                                        var newTrackForMic = moManager.InsertNewTrack((webCamObj ?? mainVideoObj).MOTrackIndex + 1);

                                        moManager.MoveMovieObjectToTrack(audioMic, newTrackForMic, audioMic.StartTime);

                                    }
                                }
                            }

                            if (audioPCSounds != null)
                            {
                                if (!moveAudioOnWebcam || audioMic == null)
                                {
                                    moManager.AttachObjectToParent(mainVideoObj, audioPCSounds);
                                }
                                else
                                {
                                    var newTrackForPC = moManager.InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                                    moManager.MoveMovieObjectToTrack(audioPCSounds, newTrackForPC, audioPCSounds.StartTime);
                                }
                            }

                            if (audioFile != null)
                            {
                                // An audio file gets its own track whenever a mic, not grouped
                                // with a visible webcam, or system sounds were also imported.
                                // Otherwise it is grouped with the main video.
                                if ((!webCamInfoWasVisible && audioMic != null) || audioPCSounds != null)
                                {
                                    var newTrackForFile = moManager.InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                                    moManager.MoveMovieObjectToTrack(audioFile, newTrackForFile, audioFile.StartTime);
                                }
                                else
                                {
                                    moManager.AttachObjectToParent(mainVideoObj, audioFile);
                                }
                            }
                        }
                        else
                        {
                            if (audioMic != null)
                            {
                                var newTrackForMic = moManager.InsertNewTrack((webCamObj ?? mainVideoObj).MOTrackIndex + 1);

                                moManager.MoveMovieObjectToTrack(audioMic, newTrackForMic, audioMic.StartTime);
                            }

                            if (audioPCSounds != null)
                            {
                                var newTrackForPC = moManager.InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                                moManager.MoveMovieObjectToTrack(audioPCSounds, newTrackForPC, audioPCSounds.StartTime);
                            }

                            if (audioFile != null)
                            {
                                var newTrackForFile = moManager.InsertNewTrack(mainVideoObj.MOTrackIndex + 1);

                                moManager.MoveMovieObjectToTrack(audioFile, newTrackForFile, audioFile.StartTime);
                            }
                        }

                        BBLog.Info(MethodBase.GetCurrentMethod(), $"End group audio");
                    }

                    //for cursor
                    if (mainVideoObj != null && cursorObj != null)
                    {
                        BBLog.Info(MethodBase.GetCurrentMethod(), $"Start group cursor");
                        
                        moManager.AttachObjectToParent(mainVideoObj, cursorObj);
                        
                        BBLog.Info(MethodBase.GetCurrentMethod(), $"End group cursor");
                    }

                    // The main object is chosen in this order: video, then system sounds,
                    // microphone, audio file, cursor, and finally the first object created.
                    mainObj = mainVideoObj ?? audioPCSounds ?? audioMic ?? audioFile ?? cursorObj ?? firstObj;
                    
                    //чтобwy move можно было подвинуть главному объекту, а трэки прицепились за ним
                    if (resAddObjs && track != null)
                        moManager.MoveMovieObjectToTrack(mainObj, track, position);

                    // The callback can veto a successful import. Returning false makes the command
                    // fail, which reloads the previous state.
                    if (resAddObjs && callbackFunc != null)
                        resAddObjs = callbackFunc(mainObj);
                    
                    if (!resAddObjs)
                        return CommandResult.Failed;
                    
                    return CommandResult.Success;
                };

                var commandTask = ExecuteCommand(commandFunc, "Grab Media Props", CommandLoaderMode.Show, updateAfterCommand);

                // FinalActions is awaited before the result is read, so the UI updates and file
                // deletion are finished when this method returns.
                await commandTask.ContinueWith(FinalActions);

                switch (commandTask.Result)
                {
                    case CommandResult.Success:
                        return ImportMediaResult.Success;
                    case CommandResult.Cancelled:
                        return ImportMediaResult.Cancelled;
                }
            }

            return ImportMediaResult.Failed;
        }

        #endregion
    }
}

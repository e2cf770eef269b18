/*
 * Adds AI-driven editing, template titles and zip export to the main editor window.
 * ProcessAIDirectorItem takes a screen video's audio track and cursor events and checks credits.
 * It can extract the audio to a temporary file, transcribe it into sentences and pass those
 * sentences with the mouse events to an AI director, then applies the returned cuts, zoom-pans and
 * webcam moves in one ExecuteCommandAsync command. Title creation runs as a chain:
 * CreateTitleFromTemplate unpacks a template zip and finds its project file,
 * CreateTitleFromProject opens that project in a separate VideoEditorCore, and
 * CreateTitleFromEditor builds the title on the timeline from it. ExportToZip saves the current
 * state and zips the project folder.
 */
using PrideVex;
using PrideVex.Social;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBProEditorUI.AIDirector;
using FBProEditorUI.AIDirector.Contracts;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using NorvoFenNew;
using FBTypesCore;
using FBUtils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace FBProEditorUI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Runs the AI Director flow for one screen video object, from the UI thread. Each early
        /// return leaves the timeline unchanged, and edits are applied only when the error value is
        /// still Success after transcription and analysis.
        /// </summary>
        private void ProcessAIDirectorItem(MovieObject obj)
        {
            Data.SubtitlesData.AutoTranscribeError error;
            // Declared here, not at first use, because the extraction lambda below assigns it and
            // the transcription task reads it.
            string mediaPath;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            var moVideo = obj as MovieObjectVideo;
            if (moVideo == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, not a video object");
                return;
            }
            if (moVideo.MOBase.SubType == MovieObjectUISubType.VideoWebcam)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, not allowed for webcam video");
                return;
            }
            // Only the first webcam video in the project is used; it is null when there is none,
            // and every later webcam step is skipped in that case.
            var moWebcam = moManager.GetAllObjects<MovieObjectVideo>().Where(x => x.MOBase.SubType == MovieObjectUISubType.VideoWebcam).FirstOrDefault();

            // Audio from the webcam recording is preferred; the screen video's own audio object is
            // the fallback.
            var moAudio = moWebcam?.GetAllObjects<MovieObjectAudio>().FirstOrDefault();
            if (moAudio == null)
            {
                moAudio = obj.GetAllObjects<MovieObjectAudio>().FirstOrDefault();
            }

            if (moAudio == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no audio object");
                return;
            }

            // The cursor object must be a child of the selected video, because its mouse events
            // are the second input to the analysis.
            var moCursor = obj.GetAllObjects<MovieObjectCursor>().FirstOrDefault();
            if (moCursor == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no cursor object");
                return;
            }

            bool bAudioNeedsRemove;
            // When bAudioNeedsRemove comes back true, the audio is first extracted to a separate
            // file, and that file is deleted after the analysis.
            var mediaInfo = moManager.GetAudioTrackMediaInfo(moAudio, out mediaPath, out bAudioNeedsRemove);
            if (mediaInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit failed GetAudioTrackMediaInfo");
                return;
            }
            // This duration is used for the credit check, the extraction progress and the
            // transcription request.
            double audioDuration = moManager.GetAudioTrackDuration(moAudio, mediaInfo);

            // The one-element array is passed to CheckEnoughCredits and later to GetMinutesLeft,
            // so both calls share whatever value it holds.
            CreditsMode[] mode = new CreditsMode[1];
            // Result waits synchronously for the asynchronous credit check before the dialogs
            // below can run.
            error = Data.SubtitlesData.CheckCreditsResultToAutoTranscribeError(SubtitlesData.CheckEnoughCredits(mode, audioDuration).Result);
            if (error == SubtitlesData.AutoTranscribeError.LowCredits)
            {
                var minsLeft = CreditsData.GetMinutesLeft(mode);
                // Accepting the low-credits dialog resets the error to Success so the run
                // continues. Declining keeps LowCredits, which has no case in the switch below, so
                // nothing more is shown and no edits are made.
                if (CreditsDialog.Show(this, CreditsDialogKind.AIDirector, CreditsDialogMode.LowCredits, CreditsData.Credits, minsLeft))
                {
                    error = SubtitlesData.AutoTranscribeError.Success; 
                }
            }

            Data.SubtitlesData.AutoTranscribeResult atRes = null;
            AiDirectorOutput aiDirectorOutput = null;

            if (error == SubtitlesData.AutoTranscribeError.Success)
            {
                BBProgressDialog progressDlg;
                if (bAudioNeedsRemove)
                {
                    progressDlg = BBProgressDialog.Create(Properties.Resources.Extracting_speech_from_audio_track_d, "AI Director");
                    // The code after this call reads mediaPath, so it relies on the call returning
                    // only after the extraction has finished.
                    progressDlg.ShowWithAsyncTask((dlg, prm) =>
                    {
                        // The progress callback runs off the UI thread, so it updates the dialog
                        // through Dispatcher.Invoke. Returning false once cancellation is
                        // requested tells ExtractAudioTrack to stop.
                        mediaPath = moManager.ExtractAudioTrack(moAudio, mediaPath, audioDuration, (current, total) =>
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                dlg.Maximum = total;
                                dlg.Progress = current;
                            });
                            return !dlg.CancelToken.IsCancellationRequested;
                        });
                        return true;
                    });
                    // A null path means the extraction did not finish; the token tells a user
                    // cancel apart from a failure so each is logged differently.
                    if (mediaPath == null)
                    {
                        if (progressDlg.CancelToken.IsCancellationRequested)
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, cancelled");
                            return;
                        }
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed ExtractAudioTrack");
                        return;
                    }
                }

                progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions() { Caption = "AI Director", Text = Properties.Resources.Analysing_speech_d, InfiniteProgress = true });
                // The token and SubtitlesData are read here on the UI thread and captured, so the
                // background task does not read them from the window.
                var cancelToken = progressDlg.CancelToken.Token;
                var subtitlesDataLocal = SubtitlesData;

                // The task returns true only after the AI Director has produced output; every
                // other path returns false.
                Task.Run(async () =>
                {
                    try
                    {
                        PrideVex.Social.TranscribeSentence[] TranscribeSentences = null;
                        // Call speech engine with audio track file
                        atRes = await subtitlesDataLocal.AutoTranscribe(mediaPath, audioDuration, "",
                                                                            "en", null, null, FBConnectClient.TranscribeAudioMode.Sentences, cancelToken);
                        // A non-Success transcription result returns false with atRes kept, so the
                        // continuation can pass that error on to the switch.
                        if (atRes.Error == SubtitlesData.AutoTranscribeError.Success)
                        {
                            // Download JSON
                            using (var stream = await FBConnectClient.GetStreamFromUrl(atRes.Url))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    string result = reader.ReadToEnd();
                                    // Transform JSON into PrideVex.Social.TranscribeSentence[] array;
                                    TranscribeSentences = JsonConvert.DeserializeObject <PrideVex.Social.TranscribeSentence[]>(result);

                                }
                            }
                        }
                        else
                        {
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "subtitlesDataLocal.AutoTranscribe returned {0}",atRes.Error);
                            return false;
                        }

                        // Call the AI Director engine with the sentences and mouse events
                        var aiDirector = new FBProEditorUI.AIDirector.AiDirector();
                        var input = new AiDirectorInput();
                        // The duration is converted from seconds to whole milliseconds, for
                        // example 12.5 s becomes 12500.
                        input.Settings = new ProjectSettings { ProjectId = "id", ScreenResolution = new ScreenResolution { Width = EditorCore.VideoWidth, Height = EditorCore.VideoHeight },
                                                                SourceDurationMs = (uint)(EditorCore.VideoDuration * 1000)};
                        if (moWebcam != null)
                        {
                            var webcamRect = moWebcam.GetBoundingBox();
                            // The webcam's bounding box is truncated to whole pixels.
                            input.Settings.InitialWebcamBounds = new BoundingBox { X = (int)webcamRect.X, Y = (int)webcamRect.Y, Width = (int)webcamRect.Width, Height = (int)webcamRect.Height };
                        }
                        input.Sentences = TranscribeSentences;
                        // Each cursor sample is converted to the AI Director contract, with its
                        // time in milliseconds, for example 3.25 s becomes 3250.
                        input.MouseEvents = moCursor.MovieObjectCore.GetMouseEvents().Select(x => new MouseEvent
                        {
                            X = (int)x.X,
                            Y = (int)x.Y,
                            TimestampMs = (uint)(x.SampleTimeSecs * 1000),
                            EventType = x.MouseEvent == TMouseEventCore.MEVENT_MOVE ? MouseEventType.Move :
                                             x.MouseEvent == TMouseEventCore.MEVENT_BUTTONLEFTDOWN || x.MouseEvent == TMouseEventCore.MEVENT_BUTTONRIGHTDOWN || x.MouseEvent == TMouseEventCore.MEVENT_WHEELDOWN ? MouseEventType.Click :
                                             x.MouseEvent == TMouseEventCore.MEVENT_BUTTONLEFTUP || x.MouseEvent == TMouseEventCore.MEVENT_BUTTONRIGHTUP || x.MouseEvent == TMouseEventCore.MEVENT_WHEELUP ? MouseEventType.Move : MouseEventType.Move,
                            Button = x.MouseEvent == TMouseEventCore.MEVENT_BUTTONLEFTDOWN || x.MouseEvent == TMouseEventCore.MEVENT_BUTTONLEFTUP ? AIDirector.Contracts.MouseButton.Left :
                                      x.MouseEvent == TMouseEventCore.MEVENT_BUTTONRIGHTDBLCLICK || x.MouseEvent == TMouseEventCore.MEVENT_BUTTONRIGHTDOWN || x.MouseEvent == TMouseEventCore.MEVENT_BUTTONRIGHTUP ? AIDirector.Contracts.MouseButton.Right :
                                      x.MouseEvent == TMouseEventCore.MEVENT_WHEELDBLCLICK || x.MouseEvent == TMouseEventCore.MEVENT_WHEELDOWN || x.MouseEvent == TMouseEventCore.MEVENT_WHEELUP ? AIDirector.Contracts.MouseButton.Middle : AIDirector.Contracts.MouseButton.Left
                        }).ToArray();

                        aiDirectorOutput = await aiDirector.ProcessAsync(input, null, cancelToken);
                        // Clearing atRes makes the continuation create a fresh result object,
                        // which it marks Success.
                        atRes = null;
                    }
                    catch (Exception exc)
                    {
                        BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                        if (atRes == null)
                        {
                            atRes = new Data.SubtitlesData.AutoTranscribeResult();
                        }
                        if (exc is TaskCanceledException || exc is OperationCanceledException)
                        {
                            atRes.Error = SubtitlesData.AutoTranscribeError.Cancelled;
                        }
                        else
                        {
                            atRes.Error = SubtitlesData.AutoTranscribeError.Undefined;
                        }
                        // Returning false makes the continuation overwrite Error with
                        // Undefined, so the Cancelled and Undefined values set here do not reach
                        // the switch below.
                        return false;
                    }
                    return true;
                }).ContinueWith(t =>
                {
                    // The task catches all exceptions itself and returns a bool, so t.Result is
                    // read here without an exception check.
                    if (atRes == null)
                    {
                        atRes = new Data.SubtitlesData.AutoTranscribeResult();
                    }
                    // This runs for both outcomes. A failed run keeps an error that the
                    // transcription returned, so the switch below shows its dialog; any other
                    // failure becomes Undefined.
                    atRes.Error = t.Result ? SubtitlesData.AutoTranscribeError.Success :
                                  atRes.Error > SubtitlesData.AutoTranscribeError.Success ? atRes.Error : SubtitlesData.AutoTranscribeError.Undefined;
                    // Closing the dialog on the UI thread ends the ShowDialog call below and lets
                    // the method continue.
                    this.Dispatcher.Invoke(() =>
                    {
                        progressDlg.Close();
                    });
                });

                // This blocks the method, while keeping the window responsive, until the
                // continuation closes the dialog.
                progressDlg.ShowDialog();

                if (atRes == null)
                {
                    atRes = new Data.SubtitlesData.AutoTranscribeResult { Error = SubtitlesData.AutoTranscribeError.Undefined };
                }
                error = atRes.Error;

                // A user cancel reaches this point as Undefined, so the token is checked again.
                // Cancelled has no case in the switch, so a cancelled run shows no error dialog.
                if (atRes.Error == SubtitlesData.AutoTranscribeError.Undefined && cancelToken.IsCancellationRequested)
                {
                    error = SubtitlesData.AutoTranscribeError.Cancelled;
                }

                // Only a file produced by ExtractAudioTrack is deleted; when no extraction took
                // place, mediaPath is the track's own media path and is kept.
                if (bAudioNeedsRemove)
                {
                    BBUtils.TryDeleteFile(mediaPath);
                }
            }

            // Maps the final error to a message. Success, Cancelled, LowCredits and any other
            // value fall through to the default case without a dialog.
            switch (error)
            {
                case Data.SubtitlesData.AutoTranscribeError.NotEnoughCredits:
                    // The mode array filled during the credit check is reused here to work out the
                    // minutes left.
                    var minuites = CreditsData.GetMinutesLeft(mode);
                    CreditsDialog.Show(this, CreditsDialogKind.AIDirector, CreditsDialogMode.NoCredits, CreditsData.Credits, minuites);
                    break;
                case Data.SubtitlesData.AutoTranscribeError.LanguageNotDetected:
                    BBDialog.Show(Properties.Resources.No_speech_detected, "AI Director");
                    break;
                case Data.SubtitlesData.AutoTranscribeError.TranslateError:
                case Data.SubtitlesData.AutoTranscribeError.TranscribeError:
                    BBDialog.Show(Properties.Resources.Failed_generating_transcript, "AI Director");
                    break;
                case Data.SubtitlesData.AutoTranscribeError.Undefined:
                    BBDialog.Show(Properties.Resources.Failed_performing_operation, "AI Director");
                    break;
                default:
                    break;
            }

            if (error == SubtitlesData.AutoTranscribeError.Success)
            {
                // No cancel button is configured, and the dialog is closed from the command's
                // continuation.
                var progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions() { Owner = this, InfiniteProgress = true, Text = Properties.Resources.Processing_d });

                var methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj);
                // All timeline edits run inside one command. The lambda always reports Success,
                // and objects that return null from a call are skipped rather than failing the
                // command.
                ExecuteCommandAsync(() =>
                {
                    // Working from the latest cut backwards means a ripple delete, which closes
                    // the gap left by the removed piece, does not move the positions of cuts still
                    // to be processed.
                    foreach (var cut in aiDirectorOutput.Cuts.OrderByDescending(x => x.SourceStartMs))
                    {
                        var timeStartSecs = (double)cut.SourceStartMs / 1000;
                        var timeEndSecs = (double)cut.SourceEndMs / 1000;
                        // Splitting at the end first and then at the start isolates the cut span.
                        // For a cut of 5000 to 8000 ms, the splits fall at 8.0 s and then 5.0 s,
                        // and the object returned by the second split is the one ripple deleted.
                        moManager.SplitMovieObject(moVideo, timeEndSecs);
                        var moSplit = moManager.SplitMovieObject(moVideo, timeStartSecs);
                        if (moSplit != null)
                        {
                            moManager.RippleDeleteMovieObject(moSplit);
                        }
                        if (moWebcam != null)
                        {
                            // The webcam is split and deleted at the same times so it stays in
                            // step with the screen video.
                            moManager.SplitMovieObject(moWebcam, timeEndSecs);
                            moSplit = moManager.SplitMovieObject(moWebcam, timeStartSecs);
                            if (moSplit != null)
                            {
                                moManager.RippleDeleteMovieObject(moSplit);
                            }
                        }
                    }

                    foreach (var zoomPan in aiDirectorOutput.ScreenZoomPans)
                    {
                        var timeSecs = zoomPan.StartMs / 1000.0;
                        var transitionSecs = zoomPan.TransitionInMs / 1000.0;
                        // After the cuts, the screen video may be split into several pieces, so
                        // the piece that lies at the zoom-pan's start time is looked up on the
                        // track. When no piece lies there, that zoom-pan is skipped.
                        var moVideoAtStart = moVideo.MOTrack.GetObjectsByTime(timeSecs).FirstOrDefault();
                        if (moVideoAtStart != null)
                        {
                            var moZoomPan = moManager.CreateZoomPan(timeSecs, transitionSecs, moVideoAtStart);
                            if (moZoomPan != null)
                            {
                                // The rectangle from the AI output is copied unchanged;
                                // UpdateProperties is then called so the object uses the new
                                // value.
                                moZoomPan.MOZoomPan.ZoomRect = new Rect(zoomPan.Rect.X, zoomPan.Rect.Y, zoomPan.Rect.Width, zoomPan.Rect.Height);
                                moZoomPan.UpdateProperties();
                            }
                        }
                    }

                    if (moWebcam != null)
                    {
                        for (int i = 0; i < aiDirectorOutput.WebcamPositionEvents.Count; i++)
                        {
                            var webcamPos = aiDirectorOutput.WebcamPositionEvents[i];
                            var timeSecs = webcamPos.StartMs / 1000.0;
                            var transitionSecs = webcamPos.TransitionMs / 1000.0;
                            // The result of the lookup is cast to MovieObjectVideo, so an object
                            // of another type at that time is skipped like an empty slot.
                            var moWebcamAtStart = moWebcam.MOTrack.GetObjectsByTime(timeSecs).FirstOrDefault() as MovieObjectVideo;
                            if (moWebcamAtStart != null)
                            {
                                var moWebcamLayout = moManager.CreateLayoutKeyframe(timeSecs, transitionSecs, moWebcamAtStart);
                                if (moWebcamLayout != null)
                                {
                                    // Origin and size come from the AI output, while the crop is
                                    // copied from the webcam object found earlier so each keyframe
                                    // uses that crop.
                                    moWebcamLayout.MOLayoutKeyframe.Origin = new Point(webcamPos.X, webcamPos.Y);
                                    moWebcamLayout.MOLayoutKeyframe.Size = new Size(webcamPos.Width, webcamPos.Height);
                                    moWebcamLayout.MOLayoutKeyframe.CropRect = moWebcam.MOVisualBase.CropRect;
                                    moWebcamLayout.UpdateProperties();
                                }
                            }

                        }
                    }

                    return CommandResult.Success;
                }, methodInfo, true, true, CommandLoaderMode.Hide).ContinueWith(t =>
                {
                    // The continuation does not run on the UI thread, so closing the dialog and
                    // rebuilding the timeline are marshalled through the Dispatcher.
                    this.Dispatcher.Invoke(() =>
                    {
                        progressDlg.Close();
                        if (t.Result == CommandResult.Success)
                        {
                            timeline.CreateMovieObjects();
                            timeline.Redraw();
                        }
                    });
                });
            }
            else
            {
                // Reached for every non-Success outcome, including a cancel and a declined
                // low-credits dialog.
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, SubtitlesData.AutoTranscribe returned: {0}",error);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Create a title from a template with file
        /// </summary>
        public void CreateTitleFromTemplate(double position, MovieObjectTrack track, Data.TitleTemplate titleTemplate)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            string path;
            // The result is compared with true and false separately, so any third value, such as
            // null from a nullable bool, skips both branches with no message.
            var res = titleTemplate.VerifyTemplateLocalFile(out path);

            if (res == true)
            {
                // The template zip is unpacked into a temporary directory that is removed again
                // below once a project file has been looked for.
                string tempDir = BBUtils.GetTempDirectory("BBTitleTemplate");

                try
                {
                    // An extraction failure is only logged; the directory and file checks below
                    // decide whether anything can still be loaded.
                    ZipFile.ExtractToDirectory(path, tempDir);
                }
                catch (Exception ex)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                }

                if (Directory.Exists(tempDir))
                {
                    // The project file is searched for first at the top level of the unpacked
                    // folder and then in its first subdirectory only.
                    var projPath = Directory.EnumerateFiles(tempDir, "*" + FBProjectSettings.ProjectExtension).FirstOrDefault();
                    // File.Exists returns false for a null path, so this also covers the case
                    // where no project file was found.
                    if (!File.Exists(projPath))
                    {
                        var subDir = Directory.EnumerateDirectories(tempDir).FirstOrDefault();
                        if (subDir != null)
                        {
                            projPath = Directory.EnumerateFiles(subDir, "*" + FBProjectSettings.ProjectExtension).FirstOrDefault();
                        }
                    }

                    if (File.Exists(projPath))
                    {
                        // The template id is passed down the chain to CreateTitle.
                        CreateTitleFromProject(position, track, projPath, titleTemplate.Id);
                    }
                    else
                    {
                        BBLog.Error(MethodBase.GetCurrentMethod(), "Project directory doesn't contain " + FBProjectSettings.ProjectExtension + " file");
                    }
                    BBUtils.TryDeleteDirectory(tempDir);
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Project directory doesn't exist");
                }
            }
            else if (res == false)
            {
                BBDialog.Show(Properties.Resources.Failed_downloading_media_file, Properties.Resources.Create_titles);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Opens the title project in its own VideoEditorCore, which is disposed when this method
        /// returns, so title creation must finish inside CreateTitleFromEditor.
        /// </summary>
        public void CreateTitleFromProject(double position, MovieObjectTrack track, string projectPath, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            using (var editor = new VideoEditorCore())
            {
                var progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions() { Caption = Properties.Resources.Title,  Text = Properties.Resources.Loading_title_c, InfiniteProgress = true, HideCancel = true });

                // MainParams and the window handle are read here, before the background task,
                // which only uses the captured values.
                var prm = MainParams;
                var hFocusWnd = new WindowInteropHelper(this).EnsureHandle();
                OpenProjectResult res = OpenProjectResult.Error;
                // res starts as Error, so if OpenProject throws or never assigns it, the failure
                // dialog is shown.
                progressDlg.ShowWithAsyncTask((d, p) =>
                {
                    res = editor.OpenProject(projectPath, null,  prm, hFocusWnd, false);
                    return true;
                });
                if (res == OpenProjectResult.Success)
                {
                    CreateTitleFromEditor(position, track, editor, templateId);
                }
                else
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Failed opening titles project");
                    BBDialog.Show(Properties.Resources.Failed_opening_titles_project, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Builds a title from the loaded editor inside one command; a failed command leaves the
        /// timeline and the selection as they were.
        /// </summary>
        public void CreateTitleFromEditor(double position, MovieObjectTrack track, VideoEditorCore editor, string templateId)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectTitle title = null;
            var methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, track, editor, templateId);
            var cmdRes = ExecuteCommand(() =>
            {
                title = moManager.CreateTitle(position, editor, templateId);
                // When no track is given, the title stays wherever CreateTitle placed it;
                // otherwise it is moved to the requested track at the same position.
                if (title != null && track != null)
                {
                    moManager.MoveMovieObjectToTrack(title, track, position);
                }
                if (title == null)
                {
                    return CommandResult.Failed;
                }
                return CommandResult.Success;
            }, methodInfo, true, true, CommandLoaderMode.Show);
            if (cmdRes == CommandResult.Success)
            {
                // The timeline objects are rebuilt before the new title is selected, so that the
                // title exists in the timeline when it is selected.
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(title, false, true);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Zips the folder that holds the project file and returns Success only when the archive
        /// was written.
        /// </summary>
        private CommandResult ExportToZip(string path)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Movie objects and subtitle properties are saved first so the folder on disk matches
            // the editor state, and playback is stopped before the files are read.
            SaveAllMovieObjects(false, true, false);
            SaveSubtitlesProps(true);
            videoPlayer.Stop();
            var res = CommandResult.Failed;
            BBProgressDialog.Create(new BBProgressDialogOptions() { Caption = this.Title, Text = Properties.Resources.Exporting_project_to_zip_file, InfiniteProgress = true, HideCancel = true }).ShowWithAsyncTask((d, p) =>
            {
                try
                {
                    // ZipFile.CreateFromDirectory throws if the destination file already exists,
                    // so any existing archive is removed first.
                    BBUtils.TryDeleteFile(path);
                    ZipFile.CreateFromDirectory(Path.GetDirectoryName(EditorCore.ProjectPath), path);
                    res = CommandResult.Success;
                }
                catch (Exception exc)
                {
                    BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                }
                // The task always returns true; success or failure is carried only through res.
                return true;
            });
            
            if (res == CommandResult.Success)
            {
                // The usage statistic is recorded only for a successful export.
                app.fbStats.AddUsageStat(UsageStatAction.EditorExportToZipUsed, "", 1);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", res);

            return res;
        }
    }
}

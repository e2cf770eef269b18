/*
 * These are the MainWindow edit actions that split, paste, import and create objects on the
 * timeline, change the aspect ratio, export the project and generate subtitles from an audio
 * object. Most of them follow one pattern: return early when moManager is missing, build a log
 * string with BBLog.CreateMethodInfo, run the actual change inside a lambda passed to
 * ExecuteCommand or ExecuteCommandAsync, and refresh the timeline only when that lambda reports
 * Success. The lambdas hand their results back to the outer method through captured locals such as
 * newObjs, obj, changed and mainObj. Import and transcription run asynchronously, so those methods
 * return before their work ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using FBMediaInfoCore;
using FBProEditorUI.Data;
using FBProEditorUI.MovieObjects;
using FBThirdPartyToolkit.MahApps;
using FBUtils;
using PrideVex.Social;
using BBLogLibraryCore;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using static FBProEditorUI.Controls.VideoPlayer;
using System.Drawing.Imaging;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using FBEditorWrappersAndHelpers;
using BBCustomControlsNew;
using FBProCommon.Data;
using System.Windows.Automation.Peers;


namespace FBProEditorUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {

        /// <summary>
        /// Performs split to given movie objects at given position
        /// </summary>
        /// <param name="objs">the movie objects</param>
        /// <param name="position">position to split</param>
        public void SplitMovieObjects(MovieObject[] objs, double position)
        {
            // Each object is split through moManager at the same position, and the new objects are
            // then selected. The command succeeds when at least one object actually splits.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            if (objs == null || objs.Count() == 0)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object");
                return;
            }

            // Only a strictly interior position counts. For an object spanning 2.0 to 5.0, a
            // position of 2.0 or 5.0 is rejected and 3.0 is accepted. At least one of the given
            // objects must qualify, or nothing is done.
            if (!objs.Any(x=> position > x.StartTime && position < x.EndTime)) 
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no object that intersects with position");
                return;
            }
                        
            // This is an exact double comparison, so it is true only when the split was requested
            // at the player's current position. It decides below whether the timeline position is
            // moved onto the first new object.
            var isSaveVideoPlayerPosition = position == videoPlayer.Position; //saving playhead position

            // This list is filled inside the command lambda and read after the command returns, to
            // select the results and to pick the new position.
            List<MovieObject> newObjs = new List<MovieObject>();
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), objs, position);
            if (ExecuteCommand(() =>
                    {
                        foreach (var obj in objs)
                        {
                            // A null result is skipped, so objects that SplitMovieObject does not
                            // split add nothing to the list.
                            var newObj = moManager.SplitMovieObject(obj, position);
                            if (newObj != null)
                                newObjs.Add(newObj);
                        }

                        // One split is enough for Success. When no object split, Failed is
                        // returned and the timeline refresh below is skipped.
                        if (newObjs.Count > 0)
                            return CommandResult.Success;
                        else
                            return CommandResult.Failed;
                    },
                    methodInfo) == CommandResult.Success)
            {
                app.fbStats.AddUsageStat(UsageStatAction.EditorSplitUsed, "", 1);
                // The timeline's object views are rebuilt before redrawing, so the newly created
                // pieces exist when they are selected on the next lines.
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(newObjs.ToArray());

                // For example, with the playhead at 3.0 and a split at 3.0, the timeline moves to
                // the start of newObjs[0]. Only the first new object is used, even when several
                // objects were split.
                if (isSaveVideoPlayerPosition && newObjs.Count > 0)
                {
                    timeline.Position = newObjs[0].StartTime;
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

      

        /// <summary>
        /// Pastes movie objects from clipboard
        /// </summary>
        public void PasteMovieObjectsFromClipboard()
        {
            // Pasted objects come from moManager. A successful paste updates the view with the
            // size-change flag, and a failure is reported to the user in a warning dialog.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObject[] newObjs = null;
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod());
            var result = ExecuteCommand(() =>
            {
                // The flag is reset before pasting, so moManager.WidthHeightChanged afterwards
                // reflects only this paste when it is passed to UpdateAfterCommand.
                moManager.ResetWidthHeightChanged();
                newObjs = moManager.PasteMovieObjectsFromClipboard();
                // The null-conditional comparison is false both for a null array and for an empty
                // one, so either outcome gives Failed.
                if (newObjs?.Length > 0)
                    return CommandResult.Success;
                else
                    return CommandResult.Failed;
            }, methodInfo, false, true, CommandLoaderMode.ShowWithDelay);

            // Only Failed shows the warning dialog. Any other non-success result returns silently.
            if (result == CommandResult.Success)
            {
               UpdateAfterCommand(true, moManager.WidthHeightChanged);
                timeline.CreateMovieObjects();
                timeline.Redraw();            
            }
            else if (result == CommandResult.Failed)
            {
                BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Paste_movie_object_from_clipboard, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Gets last added movie object
        /// </summary>
        public MovieObject LastAddedMovieObject { get; private set; }

        /// <summary>
        /// Import media
        /// </summary>
        /// <param name="position">recommended position to add, usually position of cursor in timeline</param>
        /// <param name="track">track, to add media object to, use null to add automatically</param>
        /// <param name="mediaPath">path to media file</param>
        private void ImportMediaInternal(double position, MovieObjectTrack track, string mediaPath, TMediaTrackInfoCore[] infos, TFBMetaData metaData, bool deleteSourceFile, MovieObjectUISubType? subType, Func<MovieObject, bool> callbackFunc)
        {
            // The import runs through ExecuteCommandAsync, and the method logs Exit without
            // waiting for it. LastAddedMovieObject and the cleanup of a CSV source file are
            // handled when the command task finishes.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            MovieObject mainObj = null;
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, track, System.IO.Path.GetFileName(mediaPath), infos, metaData, deleteSourceFile, subType, callbackFunc);
            this.ExecuteCommandAsync(() =>
            {
                // This flag is true only when a subtype is given and it is neither None nor Gif.
                // For example, null gives false, Gif gives false, and any other value gives true.
                bool isImportDisabled = subType.HasValue
                    && !(subType == MovieObjectUISubType.None || subType == MovieObjectUISubType.Gif);
                var importResult = moManager.ImportMedia(position, track, mediaPath, infos, metaData, deleteSourceFile, this, subType, callbackFunc, isImportDisabled, out mainObj);
                // The property is set as soon as ImportMedia returns its out value, so it is
                // available before the continuation runs.
                LastAddedMovieObject = mainObj;
                return importResult;
            }, methodInfo, false, true, CommandLoaderMode.ShowWithDelay).
                ContinueWith((taskResult) =>
                {
                    // The property is assigned again after the task completes, from the same
                    // captured mainObj.
                    LastAddedMovieObject = mainObj;
                    // The continuation runs however the task ended. A path ending in "csv" that
                    // MOManager.IsCsv also accepts is deleted, and the existence check avoids
                    // deleting a file that is already gone.
                    if (mediaPath.EndsWith("csv") && MOManager.IsCsv(mediaPath))
                    {
                        if (File.Exists(mediaPath))
                        {
                            File.Delete(mediaPath);
                        }
                    }
                });

            // This is logged right after the import is scheduled, without waiting for it to
            // finish.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Sets aspect ratio of current presentation and all selected_not resized objects
        /// </summary>
        /// <param name="aspectRatio">new aspect ratio</param>
        /// <param name="isOriginal">true if aspectRatio is set to file's original aspect ratio</param>
        public void SetAspectRatio(double aspectRatio, bool isOriginal)
        {
            // The new ratio is applied through moManager. The previous selection is restored after
            // the timeline is redrawn.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // The selection is captured before the command so it can be reapplied after the redraw
            // at the end.
            MovieObject[] selectedObjs = timeline.GetSelectedObjects(false);
            bool changed = false;

            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), aspectRatio, isOriginal);
            if (ExecuteCommand(() => {
                // The lambda always returns Success. The changed value returned by moManager is
                // passed on to UpdateAfterCommand as its second argument.
                changed = this.moManager.SetAspectRatio(aspectRatio, isOriginal);
                return CommandResult.Success;
            },
                methodInfo, false, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
            {
                UpdateAfterCommand(true, changed);
                app.fbStats.AddUsageStat(UsageStatAction.EditorAspectRatioChanged, "", 1);
                timeline.Redraw();
                timeline.SetSelectedMovieObjects(selectedObjs);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Creates textbox in presentation
        /// </summary>
        /// <param name="position">position to add text box</param>
        /// <param name="textProps">text properties</param>
        public void CreateTextBox(double position, MovieObjectTrack track, MOText textProps, System.Windows.Point? centerPoint=null)
        {
            // The text object is created at the position with MOManager.DefaultObjectDuration and
            // is moved onto the given track when one is supplied. On success it becomes the
            // timeline's selected object.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectText obj = null;
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, track, textProps, centerPoint);
            if (ExecuteCommand(() =>
            {
            // A null track leaves the object where CreateText placed it. A non-null track triggers
            // an explicit move to that track at the same position.
            obj = moManager.CreateText(position, MOManager.DefaultObjectDuration, textProps, centerPoint);
            if (obj != null &&
                track != null)
            {
                moManager.MoveMovieObjectToTrack(obj, track, position);
            }

            // A null object returns Failed, so the timeline is neither rebuilt nor given a
            // selection.
            if (obj == null)
                return CommandResult.Failed;

            return CommandResult.Success;
        },
        methodInfo) == CommandResult.Success)
            {
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CreateSvgInternal(double position, MovieObjectTrack track, string filePath, string templateId, bool fixedStrokeWidth, System.Windows.Media.Color? overrideColor=null, System.Windows.Point? centerPoint = null, Func<MovieObject, bool> callbackFunc=null)
        {
            // SVG objects follow the same create, move and select flow as text, with an optional
            // callback that runs on the new object.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // The file is read on the calling thread before any command starts. A missing or
            // unreadable file throws from here, after Enter has been logged and before anything is
            // changed.
            string svg = File.ReadAllText(filePath);
            MovieObjectSvg obj = null;
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, track, System.IO.Path.GetFileName(filePath), templateId, fixedStrokeWidth, overrideColor, centerPoint, callbackFunc);
            if (ExecuteCommand(() =>
            {
                obj = moManager.CreateSvg(svg, position, MOManager.DefaultObjectDuration, templateId, fixedStrokeWidth,
                    overrideColor, centerPoint, null);
                bool isSuccess = obj != null;
                if (isSuccess && track != null)
                {
                    moManager.MoveMovieObjectToTrack(obj, track, position);
                }

                // The callback runs only for a created object and only after any track move. Its
                // bool return value is ignored.
                if (isSuccess && callbackFunc != null)
                {
                    callbackFunc(obj);
                }

                if (obj == null)
                    return CommandResult.Failed;

                return CommandResult.Success;
            },
        methodInfo) == CommandResult.Success)
            {
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Creates wpf shapes
        /// </summary>
        /// <param name="position">position to add shape</param>
        /// <param name="type">type of the shape</param>
        /// <param name="strokeColor">color of shape</param>
        /// <param name="track">track number to place shape to</param>
        public void CreateWpfShape(double position, MovieObjectTrack track, MOWpfShapeType type, System.Windows.Media.Color? strokeColor=null, System.Windows.Point? centerPoint = null)
        {
            // Shapes use the same flow as text: create with the default duration, move to the
            // track when one is given, then rebuild, redraw and select.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectWpfShape obj = null;
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, track, type, strokeColor, centerPoint);
            if (ExecuteCommand(() =>
            {
                obj = moManager.CreateWpfShape(type, position, MOManager.DefaultObjectDuration, strokeColor, centerPoint);
                if (obj != null &&
                    track != null)
                {
                    moManager.MoveMovieObjectToTrack(obj, track, position);
                }

                if (obj == null)
                    return CommandResult.Failed;

                return CommandResult.Success;
            },
            methodInfo) == CommandResult.Success)
            {
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void CreateEmoji(double position, MovieObjectTrack track, string emoji, System.Windows.Point? centerPoint = null)
        {
            // Emoji use the same flow as text: create with the default duration, move to the track
            // when one is given, then rebuild, redraw and select.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            MovieObjectEmoji obj = null;
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, track, emoji, centerPoint);
            if (ExecuteCommand(() =>
            {
                obj = moManager.CreateEmoji(emoji, position, MOManager.DefaultObjectDuration, centerPoint);
                if (obj != null &&
                    track != null)
                {
                    moManager.MoveMovieObjectToTrack(obj, track, position);
                }

                if (obj == null)
                    return CommandResult.Failed;

                return CommandResult.Success;
            },
            methodInfo) == CommandResult.Success)
            {
                timeline.CreateMovieObjects();
                timeline.Redraw();
                timeline.SetSelectedMovieObject(obj);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Exports presentation
        /// </summary>
        /// <returns>true if success</returns>
        private CommandResult Export(ExportParams exportParams)
        {
            // The export runs inside a progress dialog with a cancel token. Its outcome is mapped
            // to Cancelled, Success or Failed, and only Failed shows a warning.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Objects and subtitle properties are saved, playback is stopped and pending async
            // editor work is awaited, so the export starts only after all of these have finished.
            SaveAllMovieObjects(false, true, false);
            SaveSubtitlesProps(true);
            videoPlayer.Stop();

            EditorCore.WaitForAsyncOpComplete();

            BBProgressDialog progressDlg = BBProgressDialog.Create(Properties.Resources.Exporting_your_project_Please_wait_d, Properties.Resources.Export);
            // Progress events are applied through Dispatcher.Invoke because the dialog is a WPF
            // element that may only be changed on its UI thread.
            exportParams.ProgressEvent += (sender, e) => 
            {
                Dispatcher.Invoke(() => 
                {
                    progressDlg.Maximum = e.Total;
                    progressDlg.Progress = e.Current;
                });                
            };
            bool result = progressDlg.ShowWithAsyncTask((dlg, prm) => 
            {                
                // The dialog's cancel token is passed in so that cancelling in the dialog reaches
                // the running export.
                return exportParams.Export(exportParams.UniqueFilePath, progressDlg.CancelToken.Token);                
            }, null);

            // Cancellation wins over the export's return value. When a cancel was requested the
            // result is Cancelled even if Export returned true; otherwise true gives Success and
            // false leaves Failed.
            CommandResult exportResult = CommandResult.Failed;
            if (progressDlg.CancelToken.IsCancellationRequested)
            {
                exportResult = CommandResult.Cancelled;
            }
            else if (result)
                exportResult = CommandResult.Success;

            if (exportResult == CommandResult.Failed)
            {
                BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.Export, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", exportResult);
            return exportResult;
        }


        private void AutoTranscribe(MovieObjectAudio moAudio, string assemblyAILangCode, string translateLangCode)
        {
            // Transcription runs as an async command. It checks credits, optionally extracts the
            // audio, transcribes and optionally translates it, downloads the SRT text and attaches
            // it to the audio object or its parent.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (this.moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // The target code is the translation code when it is non-empty and the transcription
            // code otherwise. Translation is needed only when the two short codes differ; for
            // example, an empty translation code always gives needTranslate false.
            var srtLangCode = FBLanguages.GetShortWindowsCode(string.IsNullOrEmpty(translateLangCode) ? assemblyAILangCode : translateLangCode);
            var needTranslate = srtLangCode != FBLanguages.GetShortWindowsCode(assemblyAILangCode);
            // The informational credits dialog is shown once, because the setting is cleared
            // immediately after it appears.
            if (app.editorSettings.ShowCreditsInfoMessage && FBCommon.IsLicenseLimited)
            {
                Dialogs.CreditsDialog.Show(this, Dialogs.CreditsDialogKind.Subtitles, Dialogs.CreditsDialogMode.Info, 0, 0);
                app.editorSettings.ShowCreditsInfoMessage = false;
            }

            string mediaPath;
            bool needExtract;
            // needExtract reports whether the audio must first be written to its own file. A null
            // mediaInfo ends the method before any command or credit check.
            TFBMediaInformationCore mediaInfo = moManager.GetAudioTrackMediaInfo(moAudio, out mediaPath, out needExtract);
            if (mediaInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit failed GetAudioTrackMediaInfo");
                return;
            }
            var audioDuration = moManager.GetAudioTrackDuration(moAudio, mediaInfo);

            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), moAudio, assemblyAILangCode, translateLangCode);
            var transcribeTask = this.ExecuteCommandAsync(async () =>
            {
                // Subtitles credits are always checked, and Translation credits are added only
                // when translating. The check is made against the audio duration.
                var creditModes = new CreditsMode[] { CreditsMode.Subtitles };
                if (needTranslate)
                    creditModes = creditModes.Union(new CreditsMode[] { CreditsMode.Translation }).ToArray();
                var checkRes = SubtitlesData.CheckCreditsResultToAutoTranscribeError(await this.SubtitlesData.CheckEnoughCredits(creditModes, audioDuration));
                // On LowCredits the user can confirm in the dialog to proceed as Success.
                // Otherwise the value stays LowCredits and is mapped to Cancelled below.
                if (checkRes == SubtitlesData.AutoTranscribeError.LowCredits)
                {
                    var low = CreditsData.GetMinutesLeft(creditModes);
                    if (Dialogs.CreditsDialog.Show(this, Dialogs.CreditsDialogKind.Subtitles, Dialogs.CreditsDialogMode.LowCredits, CreditsData.Credits, low))
                        checkRes = SubtitlesData.AutoTranscribeError.Success;
                }

                string srt = null;
                if (checkRes == SubtitlesData.AutoTranscribeError.Success)
                {
                    // The flag stays set while extraction, transcription and download run, and it
                    // is cleared just before the result is returned.
                    this.SubtitlesData.IsTranscribing = true;
                    if (needExtract)
                    {
                        // The extracted file replaces mediaPath. A null result skips transcription
                        // and becomes Undefined, which maps to Failed.
                        mediaPath = moManager.ExtractAudioTrack(moAudio, mediaPath, audioDuration);
                    }

                    if (mediaPath != null)
                    {
                        // The target language is passed only when translation is needed; otherwise
                        // null is passed.
                        var res = await this.SubtitlesData.AutoTranscribe(
                            mediaPath,
                            audioDuration,
                            assemblyAILangCode,
                            (needTranslate) ? srtLangCode : null);
                        checkRes = res.Error;
                        if (checkRes == SubtitlesData.AutoTranscribeError.Success)
                        {
                            //get subtitles
                            using (var stream = await FBConnectClient.GetStreamFromUrl(res.Url))
                            using (var reader = new StreamReader(stream))
                            {
                                // The subtitle text is the whole body downloaded from the URL that
                                // the transcription result returns.
                                srt = reader.ReadToEnd();
                            }
                            // When no target code was known, the language code reported in the
                            // result is used instead.
                            if (string.IsNullOrEmpty(srtLangCode))
                                srtLangCode = res.LangCode;
                        }

                        // The extracted file is deleted whether or not transcription succeeded.
                        // The original media path is never deleted here.
                        if (needExtract)
                        {
                            PrideVex.BBUtils.TryDeleteFile(mediaPath);
                        }
                    }
                    else
                    {
                        checkRes = SubtitlesData.AutoTranscribeError.Undefined;
                    }
                }

                // Dialogs are shown here only for these three errors. Cancelled, LowCredits and
                // Undefined end without a message at this point.
                switch (checkRes)
                {
                    case SubtitlesData.AutoTranscribeError.NotEnoughCredits:
                        var left= CreditsData.GetMinutesLeft(creditModes);
                        Dialogs.CreditsDialog.Show(this, Dialogs.CreditsDialogKind.Subtitles, Dialogs.CreditsDialogMode.NoCredits, CreditsData.Credits, left);
                        break;
                    case SubtitlesData.AutoTranscribeError.LanguageNotDetected:
                        BBDialog.Show(String.Format(Properties.Resources.Language_was_not_detected, FBLanguages.GetTranscriptionTitleByAssemblyAICode(assemblyAILangCode)), Properties.Resources.Auto_generate_subtitles, BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                        break;
                    case SubtitlesData.AutoTranscribeError.TranscribeError:
                        BBDialog.Show(Properties.Resources.Failed_generating_transcript, Properties.Resources.Auto_generate_subtitles, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                        break;
                }

                // Cancelled, LowCredits and NotEnoughCredits give Cancelled, any other non-success
                // error gives Failed, and Success stays Success.
                var result = CommandResult.Success;
                if (checkRes == SubtitlesData.AutoTranscribeError.Cancelled
                    || checkRes == SubtitlesData.AutoTranscribeError.LowCredits
                    || checkRes == SubtitlesData.AutoTranscribeError.NotEnoughCredits)
                    result = CommandResult.Cancelled;
                else if (checkRes != SubtitlesData.AutoTranscribeError.Success)
                    result = CommandResult.Failed;

                if (result == CommandResult.Success)
                {
                    // Subtitles are attached to the parent object when there is one, and to the
                    // audio object itself otherwise.
                    var parent = moAudio.Parent == null ? moAudio : moAudio.Parent;
                    result = this.SubtitlesData.UpdateMovieObjectSubtitles(parent, srt, srtLangCode) ? CommandResult.Success : CommandResult.Failed;
                    //update language
                    if (result == CommandResult.Success)
                    {
                        // The subtitle language is updated only after the subtitles were stored
                        // successfully.
                        this.SubtitlesData.Language = FBLanguages.GetSupportedLanguageFromWindowsCode(srtLangCode);
                    }
                }

                this.SubtitlesData.IsTranscribing = false;
                return result;
            }, methodInfo, true, true, CommandLoaderMode.Hide);

            // The usage stat is recorded on the UI thread and only when the command result is
            // Success.
            transcribeTask.ContinueWith(res =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (res.Result == CommandResult.Success)
                        {
                            app.fbStats.AddUsageStat(UsageStatAction.EditorAutoTranscriptionUsed, "", 1);
                        }
                    });
                });

            // This is logged as soon as the command is scheduled, without waiting for the
            // transcription to finish.
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");

        }

    }
}

/*
 * Handles the movie-object actions of the main window: cursor highlight, cursor auto-smooth,
 * cursor zoom, zoom-pan, layout keyframe and AI voiceover. Each edit runs inside a lambda passed
 * to ExecuteCommand with a method-info string built by BBLog.CreateMethodInfo, and the lambda
 * returns a CommandResult. When a new object is created and the command returns Success, the
 * timeline is rebuilt, redrawn and the new object selected, in that order. The voiceover path
 * chains a settings dialog, a credits check, optional audio extraction, a remote voice generation
 * shown in a blocking progress dialog, a download, and finally the insertion of a new audio track.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using PrideVex;
using PrideVex.Social;
using BBCustomControlsNew;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBProEditorUI.Controls;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using FBProEditorUI.MovieObjects;
using FBProEditorUI.Properties;
using FBTypesCore;
using FBUtils;
using FBThirdPartyToolkit.MahApps;

namespace FBProEditorUI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Needs a MovieObjectCursor among the object's siblings. If the playhead is inside the
        /// object, the editor is opened with the highlight switched on in its control. Otherwise
        /// the highlight is switched on through a command, but only if it is off. When the playhead
        /// is outside and the highlight is already on, nothing happens.
        /// </summary>
        private void ProcessCursorItem(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Takes the first sibling of cursor type; the "as" cast yields null when there is
            // none, which the guard below catches.
            var moCursor = obj.Siblings.FirstOrDefault(x => x is MovieObjectCursor) as MovieObjectCursor;
            if (moCursor == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no MovieObjectCursor sibling");
                return;
            }
            // The span is half-open. For an object spanning 2.0–5.0, a position of 5.0 falls into
            // the else branch, not the editor branch.
            if (timeline.Position >= obj.StartTime && timeline.Position < obj.EndTime)
            {
                var editObjs = this.EditMovieObject(obj, false);
                if (editObjs != null)
                {
                    // The edit result holds its own sibling entries, and the cursor entry is found
                    // by the type of its Object, not by the entry itself.
                    var editObjCursor = editObjs.Siblings.FirstOrDefault(x => x.Object is MovieObjectCursor);
                    if (editObjCursor != null)
                        (editObjCursor.Control.Props as MOCursor).ShowHighlight = true;
                }
            }
            else if (!moCursor.MOCursor.ShowHighlight)
            {
                string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj);
                if (this.ExecuteCommand(() => 
                {
                    moCursor.MOCursor.ShowHighlight = true;
                    // UpdateProperties is called after the flag is set, so it sees the new value.
                    moCursor.UpdateProperties();
                    return CommandResult.Success; 
                }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
                {
                    // The usage stat is recorded only when the command reports Success.
                    this.app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorCursorHighlightUsed);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Needs the same cursor sibling as above. Runs AutoSmoothCursor as one command; the
        /// command result is ignored and the timeline is not rebuilt here.
        /// </summary>
        private void ProcessCursorAutoSmoothItem(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            var moCursor = obj.Siblings.FirstOrDefault(x => x is MovieObjectCursor) as MovieObjectCursor;
            if (moCursor == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no MovieObjectCursor sibling");
                return;
            }
            string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj);
            this.ExecuteCommand(() =>
            {
                moCursor.AutoSmoothCursor();
                return CommandResult.Success;
            }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// If any effect sibling covers the position, that effect is opened in the editor only when
        /// it is a cursor zoom; any other effect there blocks the action silently. A new cursor
        /// zoom is created only when no effect covers the position.
        /// </summary>
        private void ProcessCursorZoomItem(double position, MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            bool hasCursor = obj.Siblings.Any(x => x is MovieObjectCursor);
            if (!hasCursor)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, no MovieObjectCursor sibling");
                return;
            }
            // Uses the same half-open span as ProcessCursorItem, so an effect ending exactly at
            // the position does not count as covering it.
            var effectObj = obj.Siblings.FirstOrDefault(x => (x is MovieObjectEffectBase) && position >= x.StartTime && position < x.EndTime) as MovieObjectEffectBase;
            if (effectObj != null)
            {
                if (effectObj is MovieObjectCursorZoom)
                    this.EditMovieObject(effectObj, false);
            }
            else
            {
                string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, obj);
                if (this.ExecuteCommand(() => 
                {
                    // Twice the icon width is turned into seconds by dividing by the timeline
                    // scale, with a floor of 2 seconds. At 10 pixels per second, an icon width of
                    // 30 gives 6.0 seconds; at 100 pixels per second it gives 0.6, which is raised
                    // to 2.0.
                    double duration = Math.Max(MOBaseTimeline.CursorZoomIconWidth * 2 / timeline.PixelsPerSecond, 2.0);
                    // effectObj is captured by the lambda and reassigned here; the selection call
                    // after the command reads the new object.
                    effectObj = moManager.CreateCursorZoom(position, duration, obj);
                    if (effectObj == null)
                        return CommandResult.Failed;
                    return CommandResult.Success;
                }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
                {
                    // The objects are rebuilt before selection, so that the newly created effect
                    // exists on the timeline when it is selected.
                    timeline.CreateMovieObjects();
                    timeline.Redraw();
                    timeline.SetSelectedMovieObject(effectObj, false, true);
                    this.app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorZoomFollowUsed);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// A zoom-pan is created only if the object type allows dropping one. Creation is also
        /// blocked when the first matching sibling is an effect other than a zoom-pan.
        /// </summary>
        private void ProcessZoomPanItem(double position, MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!obj.IsCustomDropObjectAllowed(TFBMovieObjectType.ZoomPanEffect, null))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, TFBMovieObjectType.ZoomPanEffect isn't allowed for {0}", obj.MOType);
                return;
            }
            // && binds tighter than ||. A sibling matches if it is an effect covering the
            // position, or if it is not a zoom-pan and starts at or after the position. A match
            // that is not an effect becomes null through "as", so creation still proceeds.
            // Example: at position 3 with a cursor zoom from 5 to 7 and no earlier match, the
            // cursor zoom matches and no zoom-pan is created.
            var effectObj = obj.Siblings.FirstOrDefault(x => (x is MovieObjectEffectBase) && position >= x.StartTime && position < x.EndTime || (!(x is MovieObjectZoomPan) && position <= x.StartTime)) as MovieObjectEffectBase;
            if (effectObj == null || effectObj is MovieObjectZoomPan)
            {
                string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, obj);
                if (this.ExecuteCommand(() => 
                {
                    // The duration is at least the default zoom-in time and at least 50 pixels'
                    // worth of seconds. At 25 pixels per second that floor is 2.0 seconds.
                    double duration = Math.Max(MOZoomPan.DefaultZoomInDuration, 50.0 / timeline.PixelsPerSecond);
                    effectObj = moManager.CreateZoomPan(position, duration, obj);
                    if (effectObj == null)
                        return CommandResult.Failed;
                    return CommandResult.Success;
                }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
                {
                    timeline.CreateMovieObjects();
                    timeline.Redraw();
                    timeline.SetSelectedMovieObject(effectObj, false, true);
                    // Scrolls to the new effect's start, after it has been selected.
                    timeline.ScrollAndPosition(effectObj.StartTime);

                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        /// <summary>
        /// Follows the same pattern as ProcessZoomPanItem, with layout keyframes in place of
        /// zoom-pans. Creation is blocked when the first matching sibling is an effect that is not
        /// a layout keyframe.
        /// </summary>
        private void ProcessLayoutKeyframeItem(double position, MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (!obj.IsCustomDropObjectAllowed(TFBMovieObjectType.LayoutKeyframe, MovieObjectUISubType.LayoutKeyframe))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, TFBMovieObjectType.ZoomPanEffect isn't allowed for {0}", obj.MOType);
                return;
            }
            var effectObj = obj.Siblings.FirstOrDefault(x => (x is MovieObjectEffectBase) && position >= x.StartTime && position < x.EndTime || (!(x is MovieObjectLayoutKeyframe) && position <= x.StartTime)) as MovieObjectEffectBase;
            if (effectObj == null || effectObj is MovieObjectLayoutKeyframe)
            {
                string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), position, obj);
                if (this.ExecuteCommand(() =>
                {
                    // The duration is the larger of the default transition time and 50 pixels
                    // converted to seconds at the current zoom.
                    double duration = Math.Max(MOLayoutKeyframe.DefaultTransitionDuration, 50.0 / timeline.PixelsPerSecond);
                    effectObj = moManager.CreateLayoutKeyframe(position, duration, obj);
                    if (effectObj == null)
                        return CommandResult.Failed;
                    return CommandResult.Success;
                }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay) == CommandResult.Success)
                {
                    timeline.CreateMovieObjects();
                    timeline.Redraw();
                    timeline.SetSelectedMovieObject(effectObj, false, true);
                    timeline.ScrollAndPosition(effectObj.StartTime);
                }
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Generates a new voice for the first audio object under obj and inserts it as a new track
        /// aligned with that audio. Each failure before generation returns early. Failures during
        /// or after generation end in a message box or a log entry.
        /// </summary>
        private void ProcessAIVoiceoverItem(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            // Only the first audio object found is used; without one the method returns without
            // any message.
            MovieObjectAudio moAudio = obj.GetAllObjects<MovieObjectAudio>().FirstOrDefault();
            if (moAudio == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                return;
            }

            // Show voiceover dialog
            AIVoice voice;
            FBLanguageItem targetLang;
            // Returns false on cancel. On success it supplies the chosen voice and the target
            // language, which may be null when no translation was picked.
            if (!AIVoiceoverDialog.Show(this, MainParams, CreditsData, out voice, out targetLang))
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, voiceover dialog cancelled");
                return;
            }

            // Show info if needed
            if (app.editorSettings.ShowCreditsInfoMessage)
            {
                // The info dialog is shown once: the setting is cleared after it is shown, and
                // only for limited licenses.
                if (FBUtils.FBCommon.IsLicenseLimited)
                {
                    CreditsDialog.Show(this, CreditsDialogKind.AIVoiceover, CreditsDialogMode.Info, 0, 0);
                    app.editorSettings.ShowCreditsInfoMessage = false;
                }
            }

            // Start processing...
            string newMediaPath = null;

            // Maybe extract audio track if needed
            string mediaPath;
            bool extracted;
            // extracted tells whether the track has to be extracted to a separate file before
            // upload. That file is produced later and deleted after generation.
            TFBMediaInformationCore mediaInfo = moManager.GetAudioTrackMediaInfo(moAudio, out mediaPath, out extracted);
            if (mediaInfo == null)
            {
                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit failed GetAudioTrackMediaInfo");
                return;
            }

            // Check if translation of the AI Voice is created. 
            string translationWCode = FBLanguages.GetShortWindowsCode(targetLang?.WindowsCode);
            // A translation is requested only when the target language yields a non-empty short
            // code; a null target language gives no translation.
            bool hasTranslation = !string.IsNullOrEmpty(translationWCode);

            // Audio duration of the files
            double audioDuration = moManager.GetAudioTrackDuration(moAudio, mediaInfo);

            // Credits check
            CreditsMode[] credsMode = new CreditsMode[] { CreditsMode.AIVoiceover };
            // Translation adds a second credits mode, so the check covers both modes for the same
            // audio duration.
            if (hasTranslation)
                credsMode = credsMode.Union(new CreditsMode[] { CreditsMode.Translation }).ToArray();
            var crdRes = SubtitlesData.CheckEnoughCredits(credsMode, audioDuration);

            // Convert wrong credit error
            var autoTranscribeError = SubtitlesData.CheckCreditsResultToAutoTranscribeError(crdRes.Result);
            // When credits are low, the user can still choose to go on. A true dialog result turns
            // the error into Success, so processing continues.
            if (autoTranscribeError == SubtitlesData.AutoTranscribeError.LowCredits)
            {
                uint minsLeft = CreditsData.GetMinutesLeft(credsMode); // 0 min means not enough
                if (CreditsDialog.Show(this, CreditsDialogKind.AIVoiceover, CreditsDialogMode.LowCredits, CreditsData.Credits, minsLeft))
                {
                    autoTranscribeError = SubtitlesData.AutoTranscribeError.Success;
                }
            }

            // Check auto transcribe error
            SubtitlesData.AutoTranscribeResult res = null;
            // Any other error skips generation and goes straight to the message switch below.
            if (autoTranscribeError == SubtitlesData.AutoTranscribeError.Success)
            {
                // Maybe extract audio
                BBProgressDialog progressDlg;
                if (extracted)
                {
                    // Show dialog
                    progressDlg = BBProgressDialog.Create(Properties.Resources.Extracting_speech_from_audio_track_d, Properties.Resources.Generating_AI_voice);
                    // Progress updates are marshalled to the UI thread. The callback returns false
                    // once cancel is requested, which lets the extraction stop. mediaPath is
                    // replaced by the extracted file, and it is null on failure or cancel.
                    progressDlg.ShowWithAsyncTask((dlg, prm) =>
                    {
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
                    }, null);

                    // Check for error
                    if (mediaPath == null)
                    {
                        // The cancel token tells a user cancel apart from an extraction failure;
                        // only the log level differs.
                        if (progressDlg.CancelToken.IsCancellationRequested)
                            BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, cancelled");
                        else
                            BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed ExtractAudioTrack");
                        return;
                    }
                }

                // Show dialog
                var mainParamsLocal = MainParams;
                // The progress dialog has no percentage; it stays open until the continuation
                // below closes it.
                progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions() { Caption = Properties.Resources.Generating_AI_voice, Text = Properties.Resources.Generating_new_voice_d, InfiniteProgress = true });
                // When translating, an empty source language code is passed; otherwise the code is
                // derived from the voice's language. The dialog's cancel token is handed to the
                // task.
                SubtitlesData.AutoTranscribe(mediaPath, audioDuration, hasTranslation ? "" : FBLanguages.GetAssemblyAICodeFromVoiceover(voice.Language), translationWCode, voice.ShortName, voice.Language, FBConnectClient.TranscribeAudioMode.SRT, progressDlg.CancelToken.Token).ContinueWith((t) =>
                {
                    // Store new media file
                    res = t.Result;
                    if (res.Error == SubtitlesData.AutoTranscribeError.Success)
                    {
                        try
                        {
                            // Create new media
                            string trackName;
                            // The track name comes from the recording name, or up to the first 8
                            // characters of the title (for example "Interview notes" gives
                            // "Intervie"), or a generic audio name.
                            if (mainParamsLocal.IsFileNameOfRecording(moAudio.SourceFileName)) // filename of recording?
                                trackName = Properties.Resources.Recording;
                            else if (!string.IsNullOrEmpty(moAudio.Title))
                                trackName = moAudio.Title.Substring(0, Math.Min(moAudio.Title.Length, 8)); // first 8 chars of title
                            else
                                trackName = Properties.Resources.Audio;
                            // The name of the chosen target language is preferred. Otherwise the
                            // language reported in res.LangCode is used, or an empty string if
                            // that language is not supported.
                            string tgtLng = targetLang != null ? targetLang.Name : (FBLanguages.GetSupportedLanguageFromWindowsCode(res.LangCode)?.Name ?? "");
                            trackName = string.Format(Properties.Resources.Voice_track_name_p, trackName, tgtLng);
                            newMediaPath = moManager.GetTempFileInProject(trackName + ".mp3");
                            // .Result blocks this continuation until the download finishes. A
                            // false result is recorded as a VoiceoverError on the same result
                            // object.
                            if (!FBConnectClient.CopyAzureAudioFromUrl(res.Url, newMediaPath).Result)
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Failed downloading azure result archive");
                                res.Error = SubtitlesData.AutoTranscribeError.VoiceoverError;
                            }
                        }
                        catch (Exception exc)
                        {
                            BBLog.Exception(MethodBase.GetCurrentMethod(), exc);
                            res.Error = SubtitlesData.AutoTranscribeError.Undefined;
                        }
                    }

                    // Close...
                    this.Dispatcher.Invoke(() =>
                    {
                        // The close must go through the Dispatcher because the continuation does
                        // not run on the UI thread.
                        progressDlg.Close();
                    });
                });
                // ShowDialog blocks until the continuation closes the dialog, so res is read only
                // after that.
                progressDlg.ShowDialog();
                // If res was never set, the outcome is treated as Cancelled.
                autoTranscribeError = res?.Error ?? SubtitlesData.AutoTranscribeError.Cancelled;

                // Remove extracted audio - if any
                if (extracted)
                    BBUtils.TryDeleteFile(mediaPath);
            }

            // Show message box if needed
            switch (autoTranscribeError)
            {
                // Only these errors show a message. Success, Cancelled, and low credits declined
                // by the user pass through without one.
                case SubtitlesData.AutoTranscribeError.NotEnoughCredits:
                    uint minsLeft = CreditsData.GetMinutesLeft(credsMode); // 0 min means not enough
                    CreditsDialog.Show(this, CreditsDialogKind.AIVoiceover, CreditsDialogMode.NoCredits, CreditsData.Credits, minsLeft);
                    break;
                case SubtitlesData.AutoTranscribeError.LanguageNotDetected:
                    // The message names the voice's language, looked up from its Windows code.
                    BBDialog.Show(string.Format(Properties.Resources.No_speech_was_detected_p, FBLanguages.GetTitleByVoiceoverWindowsCode(voice.Language)),
                        Properties.Resources.No_speech_detected,
                        BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                    break;
                case SubtitlesData.AutoTranscribeError.TranscribeError:
                    BBDialog.Show(Properties.Resources.Failed_generating_transcript,
                        Properties.Resources.Generate_AI_voice,
                        BBMessageBoxButtons.RetryCancel, BBMessageBoxIcon.Warning);
                    break;
                case SubtitlesData.AutoTranscribeError.VoiceoverError:
                    BBDialog.Show(Properties.Resources.Failed_generating_voiceover,
                        Properties.Resources.Generate_AI_voice,
                        BBMessageBoxButtons.RetryCancel, BBMessageBoxIcon.Warning);
                    break;
                case SubtitlesData.AutoTranscribeError.Undefined:
                    BBDialog.Show(Properties.Resources.Failed_performing_operation,
                        Properties.Resources.Generate_AI_voice,
                        BBMessageBoxButtons.RetryCancel, BBMessageBoxIcon.Warning);
                    break;
            }

            if (autoTranscribeError == SubtitlesData.AutoTranscribeError.Success)
            {
                // Insert new track...
                string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), obj);
                // The downloaded file is read, added as project media and placed as a new track,
                // all in one command.
                var cmdSatus = this.ExecuteCommand(() =>
                {
                    // Create new movie object. The new track will be on the bottom most
                    MovieObject newObj = null;
                    TFBMediaInformationCore fileMediaInfo = this.ReadMediaInfo(newMediaPath);
                    if (fileMediaInfo != null)
                    {
                        // Get media item
                        FBMediaItem mediaItem = EditorCore.fbProjectSettings.AddMedia(newMediaPath);

                        // Create track
                        newObj = moManager.AddMediaTrack(0, MOManager.DefaultObjectDuration, mediaItem, fileMediaInfo.AudioTracks[0], fileMediaInfo.GetFBMetaData()).FirstOrDefault();

                        if (newObj != null)
                        {
                            // Set to the same start time as original audio
                            newObj.MoveResize(MovieObject.ResizeMode.ResizeLeft, moAudio.StartMediaTime);
                            newObj.MoveResize(MovieObject.ResizeMode.Move, moAudio.StartTime);
                            newObj.MOBase.Speed = moAudio.MOBase.Speed;
                            newObj.UpdateProperties();
                            newObj.MoveResize(MovieObject.ResizeMode.ResizeRight, moAudio.EndTime);

                            // Move track
                            newObj.MOTrack = moManager.InsertNewTrack(obj.MOTrackIndex + 1);
                        }
                    }

                    // Return success or failed
                    return (newObj != null) ? CommandResult.Success : CommandResult.Failed;
                }, methodInfo, true, true, CommandLoaderMode.ShowWithDelay);

                // Success refreshes the timeline and confirms; Failed shows an error; any other
                // result shows nothing.
                if (cmdSatus == CommandResult.Success)
                {
                    timeline.CreateMovieObjects();
                    timeline.Redraw();
                    this.app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorAIVoiceChangerUsed);
                    BBDialog.Show(Properties.Resources.The_AI_voice_has_been_added,
                        Properties.Resources.AI_voice_added,
                        BBMessageBoxButtons.OK, BBMessageBoxIcon.Information);
                }
                else if (cmdSatus == CommandResult.Failed)
                {
                    BBDialog.Show(Properties.Resources.Failed_performing_operation,
                        Properties.Resources.Generate_AI_voice,
                        BBMessageBoxButtons.RetryCancel, BBMessageBoxIcon.Warning);
                }
                // The downloaded temporary file is deleted after the command, whatever its result.
                BBUtils.TryDeleteFile(newMediaPath);
            }
            else
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, SubtitlesData.AutoTranscribe returned: {0}", autoTranscribeError);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

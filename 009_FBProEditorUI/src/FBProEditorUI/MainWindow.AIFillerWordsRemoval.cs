/*
 * Creates a filler-word-free copy of the first audio object inside a movie object and places it on
 * a new track directly below the original. The work runs on the UI thread through a settings
 * dialog and credit checks, and may first extract the audio track under a progress dialog. A
 * background task then separates vocals from accompaniment, transcribes the vocals into timed
 * words and writes a new audio file without the filler words to a temporary MP3 in the project.
 * The task and the UI thread share atRes and newMediaPath by closure capture. These are read only
 * after the modal progress dialog returns, because the task's continuation is what closes that
 * dialog. On success the new file is added as project media through ExecuteCommand, and the
 * temporary file is then deleted.
 */
using BBCustomControlsNew;
using BBLogLibraryCore;
using PrideVex.Social;
using FBMediaInfoCore;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using FBProEditorUI.MovieObjects;
using FBUtils;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using static FBProEditorUI.Data.SubtitlesData;

namespace FBProEditorUI
{
    public partial class MainWindow : FBThirdPartyToolkit.MahApps.MetroWindow
    {
        /// <summary>
        /// Does nothing without a movie object manager or when obj holds no audio object; only the
        /// first audio object returned by GetAllObjects is processed.
        /// </summary>
        void ProcessAIFillerWordsRemovalItem(MovieObject obj)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (moManager == null)
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, no moManager");
                return;
            }
            MovieObjectAudio moAudio = obj.GetAllObjects<MovieObjectAudio>().FirstOrDefault();
            if (moAudio != null)
            {
                // Cancelling the settings dialog ends the operation before any credit or media
                // work starts.
                if (!AIFillerWordsRemovalDialog.Show(this, MainParams, CreditsData))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, dialog cancelled");
                    return;
                }
                // The informational credits dialog appears once for limited licenses, since the
                // setting is cleared right after it is shown.
                if (app.editorSettings.ShowCreditsInfoMessage && FBCommon.IsLicenseLimited)
                {
                    CreditsDialog.Show(this, CreditsDialogKind.AIFillerWordsRemoval, CreditsDialogMode.Info, 0, 0);
                    app.editorSettings.ShowCreditsInfoMessage = false;
                }
                string newMediaPath = null;
                string mediaPath;
                bool isAudioTrackExtracted;
                // isAudioTrackExtracted decides whether mediaPath must first be turned into a
                // separate extracted file, which is removed again at the end.
                TFBMediaInformationCore mediaInfo = moManager.GetAudioTrackMediaInfo(moAudio, out mediaPath, out isAudioTrackExtracted);
                if (mediaInfo == null)
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit failed GetAudioTrackMediaInfo");
                    return;
                }
                string spleeterPath;
                string ffmpegPath;
                // Both tool paths must be available before credits are checked; if they are not,
                // an error box is shown and the method returns.
                if (!MainParams.UpdateFillerWordsRemovalTools(out spleeterPath, out ffmpegPath))
                {
                    BBLog.Error(MethodBase.GetCurrentMethod(), "Exit failed updating tools");
                    BBDialog.Show(Properties.Resources.Failed_updating_tools, Properties.Resources.AI_Remove_filler_words, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                    return;
                }
                double audioDuration;
                audioDuration = moManager.GetAudioTrackDuration(moAudio, mediaInfo);
                // The same one-element array is passed to CheckEnoughCredits and later to
                // GetMinutesLeft, so both work with one credits mode.
                CreditsMode[] creditsMode = new CreditsMode[1];
                // Result blocks the UI thread until the credit check completes; mapping it to
                // AutoTranscribeError lets one switch report every outcome.
                AutoTranscribeError error = SubtitlesData.CheckCreditsResultToAutoTranscribeError(SubtitlesData.CheckEnoughCredits(creditsMode, audioDuration).Result);
                // Low credits are not fatal: confirming the dialog turns the error into Success,
                // otherwise LowCredits skips processing and the switch shows nothing more.
                if (error == AutoTranscribeError.LowCredits)
                {
                    var minutesLeft = CreditsData.GetMinutesLeft(creditsMode);
                    var ret = CreditsDialog.Show(this, CreditsDialogKind.AIFillerWordsRemoval, CreditsDialogMode.LowCredits,
                        CreditsData.Credits, minutesLeft);
                    if (ret)
                    {
                        error = AutoTranscribeError.Success;
                    }
                }
                AutoTranscribeResult atRes = null;
                if (error == AutoTranscribeError.Success)
                {
                    BBProgressDialog progressDlg;
                    // The progress callback marshals Maximum and Progress onto the UI thread and
                    // returns false once cancellation is requested, signalling ExtractAudioTrack
                    // to stop.
                    if (isAudioTrackExtracted)
                    {
                        progressDlg = BBProgressDialog.Create(Properties.Resources.Extracting_speech_from_audio_track_d, Properties.Resources.AI_Removing_filler_words);
                        progressDlg.ShowWithAsyncTask((bDlg, prm) =>
                        {
                            mediaPath = moManager.ExtractAudioTrack(moAudio, mediaPath, audioDuration, delegate (long current, long total)
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    bDlg.Maximum = total;
                                    bDlg.Progress = current;
                                });
                                return !bDlg.CancelToken.IsCancellationRequested;
                            });
                            return true;
                        }, null);
                        // A null mediaPath means no extracted file exists; cancellation is logged
                        // as a warning and any other failure as an error, with no message box in
                        // either case.
                        if (mediaPath == null)
                        {
                            if (progressDlg.CancelToken.IsCancellationRequested)
                            {
                                BBLog.Warning(MethodBase.GetCurrentMethod(), "Exit, cancelled");
                                return;
                            }
                            else
                            {
                                BBLog.Error(MethodBase.GetCurrentMethod(), "Exit, failed ExtractAudioTrack");
                                return;
                            }
                        }
                    }
                    // The background task reads these locals and the token instead of window
                    // members.
                    var mainParamsLocal = MainParams;
                    progressDlg = BBProgressDialog.Create(new BBProgressDialogOptions()
                    {
                        Caption = Properties.Resources.AI_Removing_filler_words,
                        Text = Properties.Resources.Analysing_speech_d,
                        InfiniteProgress = true
                    });
                    var cancelToken = progressDlg.CancelToken.Token;
                    var subtitlesDataLocal = SubtitlesData;
                    // Every failure path in the task calls Cleanup and returns false. A
                    // transcription failure leaves its error code in atRes, while an exception
                    // sets atRes.Error to Undefined.
                    Task.Run(async () =>
                    {
                        FillerWordsRemover fillerWordsRemover = new FillerWordsRemover(spleeterPath, ffmpegPath);
                        try
                        {
                            var separateAudio = await fillerWordsRemover.SeparateAudio(mediaPath, cancelToken);
                            if (separateAudio == null)
                            {
                                fillerWordsRemover.Cleanup();
                                return false;
                            }
                            // The returned Url is read as a JSON array of TranscribeWord entries,
                            // which ProcessAudio uses to cut the vocals.
                            atRes = await subtitlesDataLocal.AutoTranscribe(separateAudio.VocalsPath, audioDuration, "", null, null, null, FBConnectClient.TranscribeAudioMode.Words, cancelToken);
                            if (atRes.Error != AutoTranscribeError.Success)
                            {
                                fillerWordsRemover.Cleanup();
                                return false;
                            }
                            TranscribeWord[] words;
                            using (Stream stream = await FBConnectClient.GetStreamFromUrl(atRes.Url))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    words = JsonConvert.DeserializeObject<TranscribeWord[]>(reader.ReadToEnd());
                                }
                            }
                            // From this point the outcome is decided by the task's bool result in
                            // the continuation, not by a transcription error code.
                            atRes = null;
                            string dstFileName;
                            // The base name is the recording resource for recorded files,
                            // otherwise the first eight characters of the title (for example
                            // "Interview with guest" gives "Intervie"), otherwise the generic
                            // audio resource; it is then passed through p_cleaned.
                            if (mainParamsLocal.IsFileNameOfRecording(moAudio.SourceFileName))
                            {
                                dstFileName = Properties.Resources.Recording;
                            }
                            else if (!string.IsNullOrEmpty(moAudio.Title))
                            {
                                dstFileName = moAudio.Title.Substring(0, Math.Min(moAudio.Title.Length, 8)); 
                            }
                            else
                            {
                                dstFileName = Properties.Resources.Audio;
                            }
                            dstFileName = string.Format(Properties.Resources.p_cleaned, dstFileName);
                            // The output lives in the project's temp area and is deleted after the
                            // command that adds it as media has run.
                            newMediaPath = moManager.GetTempFileInProject(dstFileName + ".mp3");
                            var res = await fillerWordsRemover.ProcessAudio(separateAudio.VocalsPath, separateAudio.AccompanimentPath,
                                newMediaPath, words, cancelToken);
                            fillerWordsRemover.Cleanup();
                            return res;
                        }
                        catch (Exception ex)
                        {
                            BBLog.Exception(MethodBase.GetCurrentMethod(), ex);
                            if (atRes == null)
                            {
                                atRes = new AutoTranscribeResult();
                            }
                            atRes.Error = AutoTranscribeError.Undefined;
                            fillerWordsRemover.Cleanup();
                            return false;
                        }
                    }).ContinueWith(t =>
                    {
                        if (atRes == null)
                        {
                            atRes = new AutoTranscribeResult();
                        }
                        if (!t.Result && atRes.Error == AutoTranscribeError.Success)
                        {
                            atRes.Error = AutoTranscribeError.Undefined;
                        }
                        Dispatcher.Invoke(() =>
                        {
                            progressDlg.Close();
                        });
                    });
                    // Blocks until the continuation closes the dialog; cancelling here sets the
                    // token used by separation, transcription and processing.
                    progressDlg.ShowDialog();
                    // Covers the case where no result was recorded by the time the dialog closed.
                    if (atRes == null)
                    {
                        atRes = new AutoTranscribeResult() { Error = AutoTranscribeError.Undefined };
                    }
                    error = atRes.Error;
                    // An Undefined error with a requested cancellation is reported as Cancelled,
                    // which the switch ignores, so no error box appears.
                    if (atRes.Error == AutoTranscribeError.Undefined)
                    {
                        if (cancelToken.IsCancellationRequested)
                        {
                            error = AutoTranscribeError.Cancelled;
                        }
                    }
                    // The extracted track was only an intermediate input and is removed whatever
                    // the outcome.
                    if (isAudioTrackExtracted)
                    {
                        PrideVex.BBUtils.TryDeleteFile(mediaPath);
                    }
                }
                // Codes without a case here, such as Success, Cancelled and LowCredits, show no
                // message.
                switch (error)
                {
                    case AutoTranscribeError.NotEnoughCredits:
                        {
                            var minutesLeft = CreditsData.GetMinutesLeft(creditsMode);
                            CreditsDialog.Show(this, CreditsDialogKind.AIFillerWordsRemoval, CreditsDialogMode.NoCredits, CreditsData.Credits, minutesLeft);
                        }
                        break;
                    case AutoTranscribeError.LanguageNotDetected:
                        BBDialog.Show(Properties.Resources.No_speech_detected, Properties.Resources.AI_Remove_filler_words, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                        break;
                    case AutoTranscribeError.TranscribeError:
                        BBDialog.Show(Properties.Resources.Failed_generating_transcript, Properties.Resources.AI_Remove_filler_words, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                        break;
                    case AutoTranscribeError.Undefined:
                        BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.AI_Remove_filler_words, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                        break;
                }
                if (error == AutoTranscribeError.Success)
                {
                    string methodInfo = BBLog.CreateMethodInfo(MethodBase.GetCurrentMethod(), new object[] { obj });
                    // The command reads the cleaned file's media info, adds it as project media
                    // and builds a movie object from its first audio track; a missing media info
                    // or object yields Failed.
                    CommandResult res = ExecuteCommand(() =>
                    {
                        MovieObject newObj = null;
                        var newMediaInfo = ReadMediaInfo(newMediaPath);
                        if (newMediaInfo != null)
                        {
                            FBMediaItem item = EditorCore.fbProjectSettings.AddMedia(newMediaPath);
                            newObj = moManager.AddMediaTrack(0, MOManager.DefaultObjectDuration, item, newMediaInfo.AudioTracks[0], newMediaInfo.GetFBMetaData()).FirstOrDefault();
                            if (newObj != null)
                            {
                                // The left edge, position and speed come from the original object
                                // before the right edge is set, so the original end time is
                                // applied to an object that already has its final speed.
                                newObj.MoveResize(MovieObject.ResizeMode.ResizeLeft, moAudio.StartMediaTime, false);
                                newObj.MoveResize(MovieObject.ResizeMode.Move, moAudio.StartTime, false);
                                newObj.MOBase.Speed = moAudio.MOBase.Speed;
                                newObj.UpdateProperties();
                                newObj.MoveResize(MovieObject.ResizeMode.ResizeRight, moAudio.EndTime, false);
                                // The new object goes on a freshly inserted track just below the
                                // original object's track.
                                newObj.MOTrack = moManager.InsertNewTrack(obj.MOTrackIndex + 1);
                            }
                        }
                        if (newObj == null)
                        {
                            return CommandResult.Failed;
                        }
                        else
                        {
                            return CommandResult.Success;
                        }
                    }, methodInfo, true, true);
                    // Only Success rebuilds and redraws the timeline; results other than Success
                    // or Failed produce no message.
                    if (res == CommandResult.Success)
                    {
                        timeline.CreateMovieObjects();
                        timeline.Redraw();
                    }
                    else if (res == CommandResult.Failed)
                    {
                        BBDialog.Show(Properties.Resources.Failed_performing_operation, Properties.Resources.AI_Remove_filler_words, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                    }
                    // The temporary file is deleted whatever the command returned.
                    PrideVex.BBUtils.TryDeleteFile(newMediaPath);
                }
                else
                {
                    // Records which code stopped the operation, including cancellation and
                    // declined low credits.
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, SubtitlesData.AutoTranscribe returned: {0}", error);
                }
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

/*
 * Runs scheduled recordings and automatic file splitting from a timer tick, and hands finished
 * recordings to another process over IPC. Each tick either ends the active scheduled task once its
 * EndTime has passed, or asks the scheduler for the next task and starts recording its region.
 * SetScheduledTaskStopRecording writes the outcome back to the scheduler. Auto-trimming swaps in a
 * second recorder that was set up in advance, then sets up the other one again for the next split.
 * CreateWebcamMetadata turns the webcam frame into track metadata, placed relative to the capture
 * region. These methods share scheduledTaskRecording, pFBRecorder/pFBRecorderSecond,
 * curRecordInfo/nextRecordInfo and startStopRecordingInProcess.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BBAudioControls;
using BBAudioCore;
using PrideVex;
using BBCustomControlsNew;
using BBIPCManagerCore;
using BBLogLibraryCore;
using FBEditorCore;
using FBMediaInfoCore;
using FBProRecorderUI.Properties;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using NorvoFenNew;
using FBThirdPartyToolkit.MahApps;
using FBTypesCore;
using FBUtils;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using Orientation = System.Windows.Controls.Orientation;

namespace FBProRecorderUI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Passes progress on only when a settings dialog is open; with none open the call just
        /// logs.
        /// </summary>
        internal void UpdateProgress(bool isCompleted, int progressPerc)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter isCompleted: {0}, progressPerc: {1}", isCompleted, progressPerc);
            if (currentSettingsDialog != null)
            {
                currentSettingsDialog.UpdateProgress(isCompleted, progressPerc);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns at once when no scheduled task is active. For repeating tasks only LastError
        /// changes; only tasks with Repeat None are moved to Completed or Failed.
        /// </summary>
        private void SetScheduledTaskStopRecording(bool success)
        {
            if (scheduledTaskRecording == null)
            {
                return;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, success: {0}", success);

            // Puts the selection frame back on the normal recording area, because the tick set it
            // to the task's RegionRect when the task started.
            regionFrame.SetSelectionRect(GetRecordingAreaRect());

            if (success)
            {
                scheduledTaskRecording.LastError = FBScheduledTaskError.None;
                if (scheduledTaskRecording.Repeat == FBScheduledTaskRepeat.None)
                {
                    scheduledTaskRecording.Status = FBUtils.FBScheduledTaskStatus.Completed;
                }
            }
            else
            {
                scheduledTaskRecording.LastError = FBScheduledTaskError.FailedStartRecording;
                if (scheduledTaskRecording.Repeat == FBScheduledTaskRepeat.None)
                {
                    scheduledTaskRecording.Status = FBUtils.FBScheduledTaskStatus.Failed;
                }
            }

            // The task is saved before CheckTasks runs, so the scheduler checks the updated
            // status.
            Scheduler.UpdateTask(scheduledTaskRecording);
            Scheduler.CheckTasks();

            // The preview was stopped when the task started; here it is stopped once more and then
            // started again.
            regionFrame.StopWebcamPreview(false, false, false);
            StartWebcamPreview(false);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Does two separate jobs on each tick: ending or starting scheduled tasks, then
        /// auto-trimming. While a start or stop is in progress it does nothing, so the recorder
        /// state is never handled halfway through a change.
        /// </summary>
        private void TimerSchedulerAndAutoTrimming_Tick(object sender, EventArgs e)
        {
            if (startStopRecordingInProcess)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, start or stop recording in process");
                return;
            }

            // A task whose recording no longer runs, for example because it was stopped by hand,
            // is dropped so the else branch can look for a new task.
            if ((scheduledTaskRecording != null) && !IsRecording)
            {
                scheduledTaskRecording = null;
            }

            if (scheduledTaskRecording != null)
            {
              // Example: with EndTime 10:30:00, the first tick at or after 10:30:00 stops the
              // recording.
              if (DateTime.Now >= scheduledTaskRecording.EndTime)
              {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Task recording should be stopped: {0}", scheduledTaskRecording.Name);
                if (CurrentSessionState == PrideVex.SessionNotification.Lock)
                {
                  BBLog.Info(MethodBase.GetCurrentMethod(), "Session is locked");
                }

                StopRecordingUI();

                // Exit, sleep and shutdown run only when the session state is Unlock. In any other
                // state the action is skipped, and a message is logged unless the action is
                // Nothing.
                if (CurrentSessionState == PrideVex.SessionNotification.Unlock)
                {
                  switch (scheduledTaskRecording.FinishAction)
                  {
                    case FBScheduledTaskEnd.Exit:
                      ExitApplication();
                      break;
                    case FBScheduledTaskEnd.SleepPC:
                      // SleepPC puts the machine to sleep (hibernate false).
                      PrideVex.BBUtils.SetSuspendState(hibernate: false, forceCritical: true);
                      break;
                    case FBScheduledTaskEnd.ShutdownPC:
                      PrideVex.BBUtils.ShutdownPC();
                      break;
                  }
                }
                else
                {
                  if (scheduledTaskRecording.FinishAction != FBScheduledTaskEnd.Nothing)
                  {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Session is locked, don't execute finish action");
                  }
                }

                // Cleared after stopping, so the next tick looks for the next task.
                scheduledTaskRecording = null;
              }
            }
            else
            {
                scheduledTaskRecording = Scheduler.GetNextTaskToRecord();
                // With a license limit on scheduled recording, any task found is thrown away, so
                // no scheduled recording starts.
                if (FBCommon.IsLicenseLimitedFor(FBCommon.FBLimitation.ScheduleRecording))
                {
                    scheduledTaskRecording = null;
                }

                if (scheduledTaskRecording != null)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Found a task to record: {0}", scheduledTaskRecording.Name);
                    // The task's region and the webcam preview stop are applied before
                    // StartRecordingUI, so the recording uses that region.
                    regionFrame.SetSelectionRect(scheduledTaskRecording.RegionRect);
                    regionFrame.StopWebcamPreview(true, false, false);

                    StartRecordingUI(true);
                }
            }

            // Splits only when the session is unlocked and the recorder is really recording. The
            // flag is checked again because StartRecordingUI above may have set it. Example: with
            // AutoTrimmingMinutes 30, a stopwatch at 30.2 minutes starts a new file.
            if (app.recorderSettings.AutoTrimmingEnabled && (CurrentSessionState == PrideVex.SessionNotification.Unlock) && pFBRecorder.IsRecording() && !startStopRecordingInProcess)
            {
                if (recordStopwatch.Elapsed.TotalMinutes >= app.recorderSettings.AutoTrimmingMinutes)
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Auto trimming time ({0} min) elapsed, start new video", recordStopwatch.Elapsed.TotalMinutes);
                    // With webcam as a separate track, the preview is detached before the stop and
                    // attached again only after the new recording has started.
                    if (IsVideoCaptureAsSeparateTrack)
                    {
                        regionFrame.DetachPreviewFromCoreWebcam();
                    }

                    StopRecordingInternal();

                    // ReadySequence marks the finished file as one part of a split sequence when a
                    // next recording is prepared; otherwise it is a plain Ready file.
                    if (nextRecordInfo != null)
                    {
                        curRecordInfo.Status = FBUtils.FBRecordStatus.ReadySequence;
                    }
                    else
                    {
                        curRecordInfo.Status = FBUtils.FBRecordStatus.Ready;
                    }

                    bool ok = false;

                    // With no prepared nextRecordInfo, ok stays false and recording ends through
                    // StopRecordingUI after the list is saved.
                    if (nextRecordInfo != null)
                    {
                        // The recorder set up in advance becomes the active one, and the old one
                        // becomes the spare that is set up again below.
                        TFBRecorderCore pFBRecorderTmp = pFBRecorder;
                        pFBRecorder = pFBRecorderSecond;
                        pFBRecorderSecond = pFBRecorderTmp;

                        string sequenceId = curRecordInfo.SequenceId;
                        curRecordInfo = nextRecordInfo;
                        nextRecordInfo = null;

                        // The new record takes over the sequence id, so all parts of one session
                        // can be grouped.
                        curRecordInfo.SequenceId = sequenceId;
                        app.recordsList.Add(curRecordInfo);
                        // The new recorder's first webcam metadata entry is replaced, not appended
                        // to, so it shows the current frame position.
                        CreateWebcamMetadata(replaceMetadata: true);
                        if (IsVideoCaptureAsSeparateTrack)
                        {
                            pFBRecorder.VideoCaptureDevicesEarlierStart();
                        }
                        ok = StartRecordingInternal();
                        if (ok)
                        {
                            if (IsVideoCaptureAsSeparateTrack)
                            {
                                regionFrame.StartPreviewFromCoreWebcam();
                            }

                            nextRecordInfo = CreateNexRecordInfo();
                            BBLog.Info(MethodBase.GetCurrentMethod(), "Init second recorder");
                            // Runs without waiting. If setup fails, nextRecordInfo is cleared, so
                            // the next split ends recording instead of swapping.
                            InitRecording(pFBRecorderSecond, nextRecordInfo, startVideoCapture: false).ContinueWith((task) =>
                            {
                                if (task.Result != InitRecorderResult.Success)
                                {
                                    nextRecordInfo = null;
                                }
                            }).ConfigureAwait(false);

                            // Keeps the two newest files of the sequence. Example: parts A, B and
                            // C sorted by CreationTime; A's data is deleted and A is removed from
                            // the list, leaving B and C.
                            List<FBUtils.FBRecordInfo> filesWithSameSequenceId = app.recordsList.Files.Where(x => x.SequenceId == curRecordInfo.SequenceId).OrderBy(x => x.CreationTime).ToList();
                            while (filesWithSameSequenceId.Count > 2)
                            {
                                FBUtils.FBRecordInfo firstFile = filesWithSameSequenceId[0];
                                DeleteRecordingData(firstFile);
                                filesWithSameSequenceId.RemoveAt(0);
                                app.recordsList.Files.Remove(firstFile);
                            }
                        }
                    }
                    // Saved on both paths, so the finished file's new status is stored even when
                    // the new recording failed.
                    app.recordsList.Save();

                    if (!ok)
                    {
                        StopRecordingUI();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the record to the IPC hub and hides the main UI only if the file exists. A null
        /// recInfo gives a null path; File.Exists returns false for it, so the warning branch runs.
        /// </summary>
        private void OpenRecordingForPreview(FBUtils.FBRecordInfo recInfo)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter path: {0}", recInfo?.Path);

            if (File.Exists(recInfo?.Path))
            {
                FBCommon.IPCClientAllowSetForegroundWindow(app.ipcManager, FBConst.IPCHubName);
                app.ipcManager.PostObject(12, new FBIPCVideoInfo(recInfo), FBConst.IPCHubName);
                app.fbStats.AddUsageStat(FBUtils.UsageStatAction.PlayerRunAfterRecord);
                ShowAllMainUI(false);
            }
            else
            {
                BBLog.Warning(MethodBase.GetCurrentMethod(), "Recording doesn't exist");
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void btnCursorOptions_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CursorOptionsDialog.Show(this);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Starts the editor in the background and blocks on a modal progress dialog. The
        /// continuation closes the dialog through the Dispatcher, which ends ShowDialog;
        /// editorStarted is read after that.
        /// </summary>
        private bool StartEditor()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            BBProgressDialog progressDialog = BBProgressDialog.Create(new BBProgressDialogOptions
            {
                HideCancel = true,
                Text = Properties.Resources.Opening_editor,
                InfiniteProgress = true
            });

            bool editorStarted = false;
            FBCommon.StartEditor(app.ipcManager, FBCommon.noSplashOnStartupFlag, true, false).ContinueWith((startTask) =>
            {
                editorStarted = startTask.Result;
                Dispatcher.Invoke(() =>
                {
                    progressDialog.Close();
                });
            });

            progressDialog.ShowDialog();

            // The main UI is hidden only when the editor reports a successful start.
            if (editorStarted)
            {
                ShowAllMainUI(false);
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", editorStarted);
            return editorStarted;
        }

        private void btnOpenLastRecording_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Enumerable.Last with a predicate throws InvalidOperationException when no record has
            // a non-empty Path.
            OpenRecordingForPreview(app.recordsList.Files.Last(x => !string.IsNullOrEmpty(x.Path)));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Exits early with no recorder or when the webcam is not a separate track. With no
        /// settings object, the metadata goes to the active recorder; with one, it is stored there
        /// as the initial metadata.
        /// </summary>
        internal void CreateWebcamMetadata(bool closeWebcam = false, bool checkLastPosAndSize = false, bool replaceMetadata = false,
            FBRecorderCore.TFBRecorderSettingsCore FBRecorderSettingsCore = null)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (pFBRecorder == null)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, pFBRecorder = null");
                return;
            }

            if (!IsVideoCaptureAsSeparateTrack)
            {
                BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, IsVideoCaptureAsSeparateTrack = false");
                return;
            }

            TVideoCaptureTrackMetadataCore TVideoCaptureTrackMetadataCore = new TVideoCaptureTrackMetadataCore();
            // closeWebcam or webcam capture being off gives invisible metadata, which is still
            // sent so the track can hide the webcam.
            TVideoCaptureTrackMetadataCore.Visible = (!closeWebcam) && app.recorderSettings.VideoCaptureEnabled;

            // Any shape other than Oval or Cirlce maps to Rectangle.
            switch (app.recorderSettings.VideoCaptureShape)
            {
                case FBVideoCaptureShape.Oval:
                    TVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.Oval;
                    break;
                case FBVideoCaptureShape.Cirlce:
                    TVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.Circle;
                    break;
                default:
                    TVideoCaptureTrackMetadataCore.Shape = TVideoCaptureShapeCore.Rectangle;
                    break;
            }

            Int32Rect webcamRect;
            // Coordinates are made relative to the captured region. Example: webcam at (1200,700)
            // and selection at (100,50) give (1100,650).
            if (app.recorderSettings.ScreenCaptureEnabled)
            {
                var screenCaptureVideoRegion = regionFrame.GetSelectionRect();
                webcamRect = regionFrame.GetWebcamRect();
                webcamRect.X -= screenCaptureVideoRegion.X;
                webcamRect.Y -= screenCaptureVideoRegion.Y;
            }
            else
            {
                // With no screen capture the webcam fills its capture format; for Cirlce it is cut
                // to a square of the shorter side, for example 1280x720 becomes 720x720.
                webcamRect = new Int32Rect(0, 0, VideoCaptureFormatWidth, VideoCaptureFormatHeight);
                if (app.recorderSettings.VideoCaptureShape == FBVideoCaptureShape.Cirlce)
                {
                    webcamRect.Width = webcamRect.Height = Math.Min(webcamRect.Width, webcamRect.Height);
                }
            }

            TVideoCaptureTrackMetadataCore.Radius = regionFrame.brdWebcam.CornerRadius.TopLeft;
            TVideoCaptureTrackMetadataCore.Left = webcamRect.X;
            TVideoCaptureTrackMetadataCore.Top = webcamRect.Y;
            TVideoCaptureTrackMetadataCore.Width = webcamRect.Width;
            TVideoCaptureTrackMetadataCore.Height = webcamRect.Height;

            // lastWebcamRect tracks only visible metadata. With checkLastPosAndSize, an unchanged
            // visible rect sends nothing.
            if (TVideoCaptureTrackMetadataCore.Visible)
            {
                if (checkLastPosAndSize && (lastWebcamRect == webcamRect))
                {
                    BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, lastWebcamRect = webcamRect");
                    return;
                }

                lastWebcamRect = webcamRect;
            }

            if (FBRecorderSettingsCore == null)
            {
                if (replaceMetadata)
                {
                    pFBRecorder.ReplaceFirstWebcamMetadata(TVideoCaptureTrackMetadataCore);
                }
                else
                {
                    // Metadata that is appended gets TimestampMs -1; replaced metadata keeps its
                    // default timestamp.
                    TVideoCaptureTrackMetadataCore.TimestampMs = -1;
                    pFBRecorder.AppendVideoCaptureDeviceMetadata(TVideoCaptureTrackMetadataCore);
                }
            }
            else
            {
                FBRecorderSettingsCore.pInitialDrawVideoCaptureDeviceOnScreenMetadata = TVideoCaptureTrackMetadataCore;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

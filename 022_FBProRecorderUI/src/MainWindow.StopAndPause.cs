/*
 * Stops, pauses, resumes, restarts and discards recordings for the main window, and works out the
 * screen rectangle to record. StopRecordingUI is the main stop path. It calls StopRecording to
 * halt the recorder, clears the secondary recorder and the pending next record, and restores the
 * main UI and webcam preview. It then either deletes the current recording or finalises it,
 * merging multipart sequences first, and saves the records list. StopRecordingUI,
 * RestartRecordingUI, PauseRecording and ResumeRecording all return early while the shared
 * startStopRecordingInProcess flag is set, so only one of them runs at a time.
 * GetRecordingAreaRectInternal picks a display or the saved region, clips it to the desktop, falls
 * back to a centred rectangle when nothing is left, and enforces a minimum frame size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Media;
using System.Windows.Interop;
using BBAudioControls;
using PrideVex;
using BBCustomControlsNew;
using BBAudioCore;
using BBLogLibraryCore;
using FBProRecorderUI.Data;
using BBIPCManagerCore;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using FBProRecorderUI.Properties;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using FBTypesCore;
using FBUtils;
using Application = System.Windows.Forms.Application;
using FBEditorCore;
using TrayIcon = System.Windows.Forms.NotifyIcon;
using System.IO;
using System.Windows.Media.Converters;
using Brush = System.Windows.Media.Brush;
using NorvoFenNew;
using System.Threading.Tasks;
using System.Windows.Controls.Ribbon;
using FBThirdPartyToolkit.MahApps;
using Image = System.Windows.Controls.Image;
using Size = System.Windows.Size;
using static BBCustomControlsNew.BBDialogBase;
using Point = System.Windows.Point;
using System.Windows.Media.Media3D;
using System.Windows.Controls.Ribbon.Primitives;
using System.Drawing;
using ComboBox = System.Windows.Controls.ComboBox;
using RibbonGroup = System.Windows.Controls.Ribbon.RibbonGroup;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using System.Windows.Markup;

namespace FBProRecorderUI
{
    public partial class MainWindow : MetroWindow, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Ends the current recording and hands the result to the records list. deleteVideo
        /// discards every part of the recording instead of keeping it. stopOnTimeLimit is stored as
        /// LimitedTimeMode on the record and in the movie stat. openForPreview opens the kept file
        /// once it is confirmed to exist on disk.
        /// </summary>
        internal void StopRecordingUI(bool deleteVideo = false, bool stopOnTimeLimit = false, bool openForPreview = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // A stop request that arrives while a stop, restart, pause or resume is already
            // running returns without doing anything.
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }
            startStopRecordingInProcess = true;
            bRecordOnWakeup = false;

            // The recorder is stopped before its files are merged, deleted or checked further
            // down.
            StopRecording();

            if (pFBRecorderSecond != null)
            {
                pFBRecorderSecond.Dispose();
                pFBRecorderSecond = null;
            }

            // The record prepared for a following part is not needed once recording stops. Only
            // its file is deleted here; it is not removed from the records list.
            if (nextRecordInfo != null)
            {
                DeleteRecordingData(nextRecordInfo);
                nextRecordInfo = null;
            }

            UpdateTrayIcon();

            SetScheduledTaskStopRecording(true);
            if (sidePanel != null)
            {
                sidePanel.SetVisible(false);
            }
            // While the window is closing, the main UI and webcam preview are not brought back,
            // but the region frame is still made visible.
            if (!windowClosing)
            {
                ShowMainUI(true);
                if (IsVideoCaptureAsSeparateTrack || !mainUIVisible)
                {
                    // The running preview is stopped first so that StartWebcamPreview, which
                    // returns early when a preview is already started, can start it again in the
                    // right mode.
                    regionFrame.StopWebcamPreview(false, app.recorderSettings.VideoCaptureEnabled && mainUIVisible);
                }
                StartWebcamPreview();
            }
            regionFrame.SetVisible(true);
            if (sidePanel != null)
            {
                // Closing the side panel is queued on the dispatcher, so it runs after this method
                // returns. The null check is repeated inside because the field may already be
                // cleared by then.
                Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if (sidePanel != null)
                        {
                            sidePanel.DoClose();
                        }
                        sidePanel = null;
                    }));
            }

            // bSuccess turns false only when a merge fails. After a deletion curRecordInfo is
            // null, so the final preview block is skipped anyway.
            bool bSuccess = true;
            if (deleteVideo)
            {
                DeleteCurrentRecording();
            }
            else if (curRecordInfo != null)
            {
                curRecordInfo.Status = FBRecordStatus.Ready;
                // check if video recording is multipart
                var multipartRecordings = app.recordsList.Files.Where(x => x.SequenceId == curRecordInfo.SequenceId).OrderBy(x => x.CreationTime).ToArray();
                // All records that share the current SequenceId are the parts of one recording,
                // ordered oldest first. More than one part means they are merged into a single
                // file.
                if (multipartRecordings.Count() > 1)
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Sequence of {0} records, merge them", multipartRecordings.Count());
                    // The recordings file watcher is switched off for the length of the merge and
                    // switched back on afterwards, whether the merge succeeded or not.
                    app.ipcManager.SendObject((UInt32)FBIPCMessageTypes.SetRecordingsFileWatcher,
                        new FBIPCSetRecordingsFileWatcher(false), FBConst.IPCHubName, true);

                    BBProgressDialogOptions pParams = new BBProgressDialogOptions();
                    pParams.Caption = Title;
                    pParams.Text = Properties.Resources.Finalising_recording_c;
                    pParams.DisableCancel = true;
                    var pFinalizeRecordingDialog = BBProgressDialog.Create(pParams);
                    var pMergeParams = new FBCommon.MergeParams
                    {
                        sequence = multipartRecordings,
                        hWnd = new WindowInteropHelper(this).EnsureHandle(),
                    };
                    // Only an unlocked session gets the progress dialog and the failure message.
                    // Otherwise the merge runs directly on this thread with no dialog.
                    if (CurrentSessionState == SessionNotification.Unlock)
                    {
                        bSuccess = pFinalizeRecordingDialog.ShowWithAsyncTask((dlg, p) => FBCommon.MergeRecordings(app.recordsList, dlg, p), pMergeParams);
                    }
                    else
                    {
                        bSuccess = FBCommon.MergeRecordings(app.recordsList, null, pMergeParams);
                    }
                    if (bSuccess)
                    {
                        // After a merge the oldest part becomes the current record. For example,
                        // parts A, B and C leave A, which the rest of this method finalises.
                        curRecordInfo = multipartRecordings[0];
                    }
                    else
                    {
                        if (CurrentSessionState == SessionNotification.Unlock)
                        {
                            BBDialog.Show(Properties.Resources.Failed_merging_recordings, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                        }
                    }
                    app.ipcManager.SendObject((UInt32)FBIPCMessageTypes.SetRecordingsFileWatcher,
                        new FBIPCSetRecordingsFileWatcher(true), FBConst.IPCHubName, true);
                }
                else
                {
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Single recording");
                }
                // This runs for single recordings, for merged ones, and also after a failed merge.
                // The sources are taken from the capture settings as they stand at stop time.
                curRecordInfo.New = true;
                curRecordInfo.LimitedTimeMode = stopOnTimeLimit;
                if (app.recorderSettings.ScreenCaptureEnabled) curRecordInfo.Sources.Add(FBRecordSource.Screen);
                if (app.recorderSettings.VideoCaptureEnabled) curRecordInfo.Sources.Add(FBRecordSource.Webcam);
                if (app.recorderSettings.AudioMicEnabled) curRecordInfo.Sources.Add(FBRecordSource.Microphone);
                if (app.recorderSettings.AudioPCEnabled) curRecordInfo.Sources.Add(FBRecordSource.PCAudio);

                //create preview cache file
                curRecordInfo.CreateCache();

                //Save new record, will notify subscriber with new item
                app.recordsList.Save();

                UpdateNewVideosProps();
                CreateMovieStat(curRecordInfo, stopOnTimeLimit);
                app.fbStats.AddUsageStat(UsageStatAction.Record);
            }

            // The list is refreshed and the preview opened only if no merge failed and the current
            // record's file exists on disk.
            if (bSuccess && curRecordInfo != null && File.Exists(curRecordInfo.Path))
            {
                UpdateRecordsList();
                if (openForPreview)
                {
                    OpenRecordingForPreview(curRecordInfo);
                }
            }
            // The current record and the in-process flag are cleared on every path that gets this
            // far.
            curRecordInfo = null;
            startStopRecordingInProcess = false;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops the recorder, then reads how many captures used the fallback mode. Any nonzero
        /// count sets LastGDIFallbackUsed: for example, 0 fallbacks in 120 captures gives false,
        /// and 1 fallback gives true. The recording stopwatch is then reset.
        /// </summary>
        internal void StopRecordingInternal()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            pFBRecorder.StopRecording();
            int fallbacksCount = 0;
            int capturesCount = 0;
            pFBRecorder.GetCaptureModeStat(ref fallbacksCount, ref capturesCount);
            app.recorderSettings.LastGDIFallbackUsed = fallbacksCount > 0;
            if (recordStopwatch != null)
            {
                recordStopwatch.Reset();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Detaches the webcam preview from the core first when the webcam is recorded as a
        /// separate track. This method does not check the in-process flag; its callers set or check
        /// it.
        /// </summary>
        internal void StopRecording()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (IsVideoCaptureAsSeparateTrack)
            {
                regionFrame.DetachPreviewFromCoreWebcam();
            }
            if (CurrentSessionState == SessionNotification.Unlock)
            {
                // In an unlocked session the stop runs through a progress dialog that cannot be
                // cancelled and has a five-second visibility delay. A locked session stops
                // directly with no dialog.
                BBProgressDialog.Create(new BBProgressDialogOptions()
                {
                    Caption = Properties.Resources.Save_progress,
                    Text = Properties.Resources.Saving_your_recording_Please_wait_d,
                    InfiniteProgress = true,
                    DisableCancel = true,
                    VisibilityDelay = TimeSpan.FromSeconds(5.0)
                }).ShowWithAsyncTask((_, __) => { StopRecordingInternal(); return true; }, null);
            }
            else
            {
                StopRecordingInternal();
            }
            // The crash statistic for the recording state is closed and the UI refreshed only
            // after the recorder has stopped.
            app.crashStat.EndState(FBApplication.Recorder, FBState.Recording);
            UpdateUI();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Throws away the current recording and starts a new one without showing the main UI. With
        /// prompt set, the recording is paused while the user is asked. If the user does not
        /// confirm, it is resumed, but only if this method was the one that paused it.
        /// </summary>
        internal void RestartRecordingUI(bool prompt = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, prompt: {0}", prompt);
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }
            bool bRestart = true;
            if (prompt)
            {
                var bWasPaused = pFBRecorder.IsRecordingPaused();
                if (!bWasPaused)
                {
                    PauseRecording();
                }
                if (BBDialog.Show(new BBDialogOptions()
                {
                    Caption = Properties.Resources.Restrart_recording,
                    Text = Properties.Resources.Do_you_want_to_cancel_this_recording_q,
                    Buttons = BBMessageBoxButtons.YesNo,
                    Button1Name = Properties.Resources.Restrart_recording,
                    Button2Name = Properties.Resources.Resume
                }) != BBDialogResult.Yes)
                {
                    bRestart = false;
                    if (!bWasPaused)
                    {
                        ResumeRecording();
                    }
                }
            }
            if (bRestart)
            {
                // The flag is set for the stop and delete steps and cleared in finally, so an
                // exception there cannot leave it set. The new recording is then started with noUI
                // and isRestart.
                startStopRecordingInProcess = true;
                try
                {
                    StopRecording();
                    DeleteCurrentRecording();
                }
                finally
                {
                    startStopRecordingInProcess = false;
                }
                StartRecordingUI(noUI: true, isRestart: true);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Cancels the recording and deletes its files through StopRecordingUI(true). The prompt
        /// works like the one in RestartRecordingUI, except that the dialog is topmost. If a stop
        /// is already in progress, StopRecordingUI's own guard ignores the request.
        /// </summary>
        internal void DiscardRecordingUI(bool prompt = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, prompt: {0}", prompt);
            var bOk = true;
            if (prompt)
            {
                var bWasPaused = pFBRecorder.IsRecordingPaused();
                if (!bWasPaused)
                {
                    PauseRecording();
                }
                if (BBDialog.Show(new BBDialogOptions()
                {
                    Caption = Properties.Resources.Cancel_recording,
                    Text = Properties.Resources.Do_you_want_to_cancel_this_recording_and_lost_q,
                    Buttons = BBMessageBoxButtons.YesNo,
                    Button1Name = Properties.Resources.Cancel_recording,
                    Button2Name = Properties.Resources.Resume,
                    Topmost = true
                }) != BBDialogResult.Yes)
                {
                    bOk = false;
                    if (!bWasPaused)
                    {
                        ResumeRecording();
                    }
                }
            }
            if (bOk)
            {
                StopRecordingUI(true);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Decides whether a recording may start. It returns false when the window is hidden and
        /// not parked in the tray, or when the thread is running a modal dialog. It also returns
        /// false when the start button is disabled, and only in that case does it show a warning
        /// explaining why.
        /// </summary>
        private bool CanStartRecording()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (Visibility != Visibility.Visible && !hiddenToTray)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with false, main window isn't visible");
                return false;
            }
            if (ComponentDispatcher.IsThreadModal)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with false, main thread is in modal state");
                return false;
            }
            if (!btnStartRecording.IsEnabled)
            {
                // An oversized area gets its own message. Otherwise the hint lists the sources to
                // select, and the DevMode text also mentions audio.
                if (IsLargeRecordArea)
                {
                    BBDialog.Show(Properties.Resources.Maximum_resolution_exceeded, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                }
                else if (MainParams.DevMode)
                {
                    BBDialog.Show(Properties.Resources.Select_Screen_Webcam_or_Audio_to_start_recording, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                }
                else
                {
                    BBDialog.Show(Properties.Resources.Select_Screen_or_Webcam_to_start_recording, Title, BBMessageBoxButtons.OK, BBMessageBoxIcon.Warning);
                }
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with false, btnStartRecording.IsEnabled = false");
                return false;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with true");
            return true;
        }

        /// <summary>
        /// Removes every part of the current recording's sequence: each file is deleted and each
        /// entry removed from the list. The list is saved once at the end and the current record
        /// cleared. Nothing happens when there is no current record.
        /// </summary>
        private void DeleteCurrentRecording()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (curRecordInfo != null)
            {
                // check if video recording is multipart
                var multipartRecordings = app.recordsList.Files.Where(x => x.SequenceId == curRecordInfo.SequenceId).OrderBy(x => x.CreationTime).ToArray();
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Delete {0} records", multipartRecordings.Count());
                foreach (var pRecord in multipartRecordings)
                {
                    DeleteRecordingData(pRecord);
                    app.recordsList.Remove(pRecord.Id);
                }
                app.recordsList.Save();
                curRecordInfo = null;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Deletes only the file at the record's path; it leaves the records list as it is. Callers
        /// remove the entry themselves when needed.
        /// </summary>
        private void DeleteRecordingData(FBRecordInfo recordInfo)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter {0}", recordInfo.Path);

            //delete current incomplete video file if it exists
            PrideVex.BBUtils.TryDeleteFile(recordInfo.Path);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Pauses the recorder under the in-process flag. On failure an error dialog is shown and
        /// the flag is cleared before returning, so later stop or resume calls are not blocked. The
        /// UI and tray icon are updated only on success.
        /// </summary>
        internal void PauseRecording()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }
            startStopRecordingInProcess = true;
            bool bRes = pFBRecorder.PauseRecording();
            if (bRes == false)
            {
                BBDialog.Show(Properties.Resources.Unable_to_pause_recording, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to pause recording");
                startStopRecordingInProcess = false;
                return;
            }
            UpdateUI();
            UpdateTrayIcon();
            startStopRecordingInProcess = false;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Resumes the recorder and mirrors PauseRecording, with the same guard, flag handling and
        /// failure dialog.
        /// </summary>
        internal void ResumeRecording()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (startStopRecordingInProcess)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, startStopRecordingInProcess");
                return;
            }
            startStopRecordingInProcess = true;
            bool bRes = pFBRecorder.ContinueRecording();
            if (bRes == false)
            {
                BBDialog.Show(Properties.Resources.Unable_to_resume_recording, Properties.Resources.Error, BBMessageBoxButtons.OK, BBMessageBoxIcon.Error);
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, unable to resume recording");
                startStopRecordingInProcess = false;
                return;
            }
            UpdateUI();
            UpdateTrayIcon();
            startStopRecordingInProcess = false;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Computes the record area from the saved settings and writes it back into RegionRect. As
        /// a result the stored region is replaced by the clipped and size-corrected rectangle, in
        /// fullscreen mode too, before the webcam location is checked.
        /// </summary>
        internal Int32Rect GetRecordingAreaRect()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            app.recorderSettings.RegionRect = GetRecordingAreaRectInternal(app.recorderSettings.RecordingAreaMode, app.recorderSettings.RecordingDisplay, app.recorderSettings.RegionRect);
            regionFrame.CheckWebcamLocation();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", app.recorderSettings.RegionRect);
            return app.recorderSettings.RegionRect;
        }

        internal Int32Rect GetRecordingAreaRectInternal(FBRecordingAreaMode recordingAreaMode, string recordingDisplay, Int32Rect regionRect)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Area mode: {0}", recordingAreaMode);
            var pRes = new Int32Rect();
            // In fullscreen mode a named display is looked up by sName, falling back to the first
            // adapter. With no adapters at all the rect is zero-sized, which triggers the fallback
            // further down. Without a display name, the whole desktop rectangle is used.
            if (recordingAreaMode == FBRecordingAreaMode.Fullscreen)
            {
                TDisplayAdapterOutputCore pSelectedDisplay = null;
                if (!string.IsNullOrEmpty(recordingDisplay))
                {
                    pSelectedDisplay = displayAdaptersList.Where(x => x.sName == recordingDisplay).FirstOrDefault();
                    if (pSelectedDisplay == null) pSelectedDisplay = displayAdaptersList.FirstOrDefault();
                    if (pSelectedDisplay != null)
                    {
                        pRes = pSelectedDisplay.AsInt32Rect;
                    }
                    else
                    {
                        pRes = new Int32Rect(0, 0, 0, 0);
                    }
                }
                else
                {
                    pRes = GetDesktopRect();
                }
            }
            else
            {
                // In region mode the passed region is used unchanged up to this point.
                pRes = regionRect;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Record rect before corrected to coverage area: {0}", pRes);

            //correct record area
            var pDesktopRect = GetDesktopRect();
            // Intersects the rect with the desktop. For example, (-100, 50, 800, 600) on a desktop
            // of (0, 0, 1920, 1080) gives start (0, 50) and end (700, 650), so the result is (0,
            // 50, 700, 600). A rect entirely outside the desktop ends up with zero width or
            // height.
            var start_x = Math.Max(pRes.X, pDesktopRect.X);
            var start_y = Math.Max(pRes.Y, pDesktopRect.Y);
            var fin_x = Math.Min(pRes.X + pRes.Width, pDesktopRect.X + pDesktopRect.Width);
            var fin_y = Math.Min(pRes.Y + pRes.Height, pDesktopRect.Y + pDesktopRect.Height);
            pRes = new Int32Rect(start_x, start_y, Math.Max(fin_x - start_x, 0), Math.Max(fin_y - start_y, 0));
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Record rect after corrected to coverage area: {0}", pRes);

            //fallback
            if (pRes.Width == 0 || pRes.Height == 0)
            {
                // The fallback uses the primary display, or else the first one, and centres a
                // 1080x720 area on it. A 1920x1080 display gives (420, 180, 1080, 720). If the
                // display is smaller than that in either dimension, both sides shrink to 67%: a
                // 1024x768 display at the origin gives (169, 127, 686, 514).
                var pDisplay = displayAdaptersList.Where(x => x.bPrimary).FirstOrDefault();
                if (pDisplay == null) pDisplay = displayAdaptersList.FirstOrDefault();
                if (pDisplay != null)
                {
                    int width = 1080; int height = 720;
                    if (pDisplay.Width < width || pDisplay.Height < height)
                    {
                        width = (int)(pDisplay.Width * 0.67);
                        height = (int)(pDisplay.Height * 0.67);
                    }
                    pRes = new Int32Rect(pDisplay.Left + (pDisplay.Width - width) / 2, pDisplay.Top + (pDisplay.Height - height) / 2, width, height);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Zero width/height, reset rect: {0}", pRes);
                }
                else
                {
                    // With no display the rect stays zero-sized and still goes through the
                    // minimum-size correction below.
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "No display!");
                }
            }
            // check record area for minimum resolution settings
            pRes = GetCorrectedRecordingRect(pRes);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", pRes);
            return pRes;
        }

        // correct minimum resolution for recording area
        private Int32Rect GetCorrectedRecordingRect(Int32Rect recordRect)
        {
            // The minimum is RegionFrame.frameMinSize converted from WPF units to pixels for the
            // primary screen. Dimensions that are already large enough are left untouched.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Check rect: {0}", recordRect);
            var pDesktopRect = GetDesktopRect();
            var frameMinSize = PrideVex.BBUtils.WPFToPixels(System.Windows.Forms.Screen.PrimaryScreen, new Rect(0, 0, RegionFrame.frameMinSize, RegionFrame.frameMinSize));
            if (recordRect.Width < frameMinSize.Width)
            {
                // Grow a too-narrow area to the minimum width, but never past the desktop's right
                // edge. Whatever width is lost there is taken back by moving X left, so the area
                // stays at least the minimum width overall. Example: min 200, X 1850, desktop
                // right 1920 gives Width 70, then X becomes 1850-130=1720. Width then becomes
                // 200.
                recordRect.Width = Math.Min((int)frameMinSize.Width, pDesktopRect.X + pDesktopRect.Width - recordRect.X);
                recordRect.X -= (int)frameMinSize.Width - recordRect.Width;
                recordRect.Width = (int)frameMinSize.Width;
            }
            if (recordRect.Height < frameMinSize.Height)
            {
                // This applies the same adjustment vertically. For example, with a minimum of 200,
                // Y of 1000 and a desktop bottom of 1080, Height is first limited to 80, then Y
                // moves up by 120 to 880 and Height becomes 200.
                recordRect.Height = Math.Min((int)frameMinSize.Height, pDesktopRect.Y + pDesktopRect.Height - recordRect.Y);
                recordRect.Y -= (int)frameMinSize.Height - recordRect.Height;
                recordRect.Height = (int)frameMinSize.Height;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", recordRect);
            return recordRect;
        }

        /// <summary>
        /// The start button toggles recording, and clicks are ignored during the countdown.
        /// Stopping keeps the file and opens it for preview, and the stop is counted under the
        /// StopViaTray usage action.
        /// </summary>
        private void btnStartRecording_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (isCountdown)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, in countdown mode");
                return;
            }
            if (pFBRecorder.IsRecording())
            {
                app.fbStats.AddUsageStat(UsageStatAction.StopViaTray);
                StopRecordingUI(false, false, true);
            }
            else
            {
                StartRecordingUI();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Returns early when webcam capture is off or a preview is already running. While the main
        /// UI is hidden, it also returns unless mandatory is set, except during a recording whose
        /// webcam is not a separate track.
        /// </summary>
        private void StartWebcamPreview(bool mandatory = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (app.recorderSettings.VideoCaptureEnabled == false)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, !VideoCaptureEnabled");
                return;
            }
            if (regionFrame.IsWebcamPreviewStarted)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, already in preview");
                return;
            }
            if (!mandatory && !mainUIVisible)
            {
                if (!IsRecording || IsVideoCaptureAsSeparateTrack)
                {
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, main window is hidden");
                    return;
                }
            }

            // The configured device must appear among the webcam menu items whose header is a
            // device description with a matching SymbolicName. Otherwise no preview is started.
            TFBVideoCaptureDeviceDescriptionCore pSelctedDevice =
                menuVideoCapture.Items.Cast<object>().Where(x => (x is MenuItem && (x as MenuItem).Header is TFBVideoCaptureDeviceDescriptionCore))
                .Cast<MenuItem>().Select(x => x.Header as TFBVideoCaptureDeviceDescriptionCore).
                Where(x => x.SymbolicName == app.recorderSettings.VideoCaptureDevice).FirstOrDefault();
            if (pSelctedDevice == null)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, no video capture device is selected");
                return;
            }
            regionFrame.SetWebcamSizeMode(true);
            regionFrame.StartWebcamPreview();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only acts while a preview is running. During a recording it also writes webcam metadata
        /// after the size mode changes.
        /// </summary>
        public void SetWebcamSizeMode()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (regionFrame.IsWebcamPreviewStarted == false)
            {
                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Exit, preview turned off");
                return;
            }
            regionFrame.SetWebcamSizeMode(false);
            if (IsRecording)
            {
                CreateWebcamMetadata(false, true);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only acts when the webcam toggle is checked. During a recording, webcam metadata is
        /// written before the toggle is unchecked. The click handler is then called with null
        /// arguments, so turning the webcam off follows the same path as a user click.
        /// </summary>
        public void TurnOffWebcam()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (tbVideoCaptureEnabled.IsChecked.Value == true)
            {
                if (IsRecording)
                {
                    CreateWebcamMetadata(true);
                }
                tbVideoCaptureEnabled.IsChecked = false;
                tbVideoCaptureEnabled_Click(null, null);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}

/*
 * Picks a webcam capture format, connects the microphone and PC-sound meters to the audio menus
 * and the settings slider, reacts to session lock and unlock, display changes and window state
 * changes, and applies recording-area menu choices. Menu clicks save the audio settings and then
 * rebuild the meter devices. Slider moves write back into `app.recorderSettings` and the meter
 * level, and `holdUpdatingMic` keeps that path from feeding back into meter callbacks. On lock,
 * the Topmost flags and the recording and pause state are stored in fields that the unlock branch
 * reads back to restore the windows and restart recording. Recording-area clicks set
 * `RecordingAreaMode`, `RegionRect` or `RecordingDisplay` first, then refresh `regionFrame`, the
 * screen-capture toggle and the menu check marks.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using BBAudioCore;
using BBAudioControls;
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBRecorderCore;
using FBRecorderWrappersAndHelpers;
using NorvoFenNew;
using FBThirdPartyToolkit.MahApps;
using FBTypesCore;
using FBUtils;
using Newtonsoft.Json;
using Path = System.IO.Path;
using Timer = System.Timers.Timer;

namespace FBProRecorderUI
{
    /// <summary>
    /// Logika interakcji dla klasy MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Returns the chosen format's index in the device's own enumeration order, and gives its
        /// size through `formatWidth` and `formatHeight`. It returns -1, with both sizes 0, when
        /// `captureDevice` is null or the stream has no formats. With `preferredHeight` 0 it takes
        /// the largest 4:3 format, and if there is none, the largest format. Otherwise it looks for
        /// the smallest 4:3 format at least `preferredHeight` high.
        /// </summary>
        public int GetPreferredVideoCaptureFormat(TFBVideoCaptureDeviceDescriptionCore captureDevice, int captureStream, int preferredHeight, out int formatWidth, out int formatHeight)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, preferredHeight: {0}", preferredHeight);

            formatWidth = 0;
            formatHeight = 0;
            if (captureDevice == null)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "Exit, captureDevice is null");
                return -1;
            }

            // The list is sorted and pruned below, so an unsorted copy is kept in
            // `formatsOriginal`. The chosen entry is looked up there at the end to turn the result
            // back into an enumeration index.
            var formats = captureDevice.EnumerateFormats(captureStream).ToList();
            TFBVideoCaptureDeviceFormatDescriptionCore[] formatsOriginal = new TFBVideoCaptureDeviceFormatDescriptionCore[formats.Count];
            formats.CopyTo(formatsOriginal);

            // Sort descending by height, then width, then ascending by the three order keys. After
            // this, the first entry of each size is the one with the lowest AM format, subtype and
            // FPS order.
            formats.Sort((wcf1, wcf2) =>
            {
                if (wcf1.Height > wcf2.Height)
                {
                    return -1;
                }
                if (wcf1.Height < wcf2.Height)
                {
                    return 1;
                }

                if (wcf1.Width > wcf2.Width)
                {
                    return -1;
                }
                if (wcf1.Width < wcf2.Width)
                {
                    return 1;
                }

                if (wcf1.GetAMFormatOrder() < wcf2.GetAMFormatOrder())
                {
                    return -1;
                }
                if (wcf1.GetAMFormatOrder() > wcf2.GetAMFormatOrder())
                {
                    return 1;
                }

                if (wcf1.GetSubtypeOrder() < wcf2.GetSubtypeOrder())
                {
                    return -1;
                }
                if (wcf1.GetSubtypeOrder() > wcf2.GetSubtypeOrder())
                {
                    return 1;
                }

                if (wcf1.GetFPSOrder() < wcf2.GetFPSOrder())
                {
                    return -1;
                }
                if (wcf1.GetFPSOrder() > wcf2.GetFPSOrder())
                {
                    return 1;
                }

                return 0;
            });
            foreach (var wcf in formats)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "All format {0}x{1}, {2} {3} {4} FPS {5}",
                  wcf.Width, wcf.Height, wcf.MF_MT_AM_FORMAT_TYPE, wcf.MF_MT_SUBTYPE, wcf.ImageType, wcf.MF_MT_FRAME_RATE);
            }

            //remove duplicates
            int prevWidth = 0, prevHeight = 0;
            // Equal sizes are adjacent after the sort, so comparing with the previous entry drops
            // every later duplicate of a size. Only the first one survives, which has the lowest
            // format, subtype and FPS order. After `RemoveAt`, `i--` re-examines the element that
            // moved into slot i. For example, two 1280x720 entries that differ only in subtype
            // leave just the one that sorted first.
            for (int i = 0; i < formats.Count; i++)
            {
                var wcf = formats[i];
                if (wcf.Width == prevWidth && wcf.Height == prevHeight)
                {
                    formats.RemoveAt(i);
                    i--;
                }

                prevWidth = wcf.Width;
                prevHeight = wcf.Height;
            }

            foreach (var wcf in formats)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Selected format {0}x{1}, {2} {3} {4} FPS {5}",
                  wcf.Width, wcf.Height, wcf.MF_MT_AM_FORMAT_TYPE, wcf.MF_MT_SUBTYPE, wcf.ImageType, wcf.MF_MT_FRAME_RATE);
            }

            int nSelectedFormatIndex = -1;
            if (formats.Count > 0)
            {
                // The aspect test uses a 0.01 tolerance around 4/3. Both 640x480 and 1440x1080
                // give exactly 1.333 and match, while 720x480 gives 1.5 and counts as a different
                // aspect ratio.
                double preferredAR = 4.0 / 3.0;
                int firstFormatWithDifferentAR = -1;

                //choose format
                for (int i = 0; i < formats.Count; i++)
                {
                    //select minimal format with width/height ~= preferredAR
                    if (formats[i].Height < preferredHeight && (nSelectedFormatIndex != -1 || firstFormatWithDifferentAR != -1))
                    {
                        break;
                    }

                    if (Math.Abs((double)formats[i].Width / formats[i].Height - preferredAR) < 0.01)
                    {
                        // A nonzero `preferredHeight` lets each later match overwrite the index,
                        // which leaves the smallest qualifying format. With `preferredHeight` 0
                        // the break above never fires, and only the first (largest) match is kept.
                        // For example, with heights 1080 (4:3), 720 (4:3) and 480 and
                        // `preferredHeight` 720, index 0 is overwritten by index 1, and 480
                        // triggers the break, giving 960x720.
                        if (nSelectedFormatIndex == -1 || preferredHeight != 0)
                        {
                            nSelectedFormatIndex = i;
                        }
                    }
                    else
                    {
                        //width/height != preferredAR
                        if (firstFormatWithDifferentAR == -1 || preferredHeight != 0)
                        {
                            // Same overwrite rule for non-4:3 formats. With 1920x1080, 1280x720
                            // and 640x480 and `preferredHeight` 600, index 1 is kept, 480 breaks
                            // the loop, and 1280x720 is returned because no 4:3 format qualified.
                            firstFormatWithDifferentAR = i;
                        }
                    }
                } //foreach format

                // Fallback order: a 4:3 match first, then a format of another aspect ratio, then
                // the largest format at index 0.
                if (nSelectedFormatIndex == -1)
                {
                    nSelectedFormatIndex = firstFormatWithDifferentAR != -1 ? firstFormatWithDifferentAR : 0;
                }

                //get index in original entity
                var selectedFormat = formats[nSelectedFormatIndex];
                // `Array.IndexOf` finds the same element in the unsorted copy, so the caller
                // receives an index that matches `EnumerateFormats` order.
                nSelectedFormatIndex = Array.IndexOf(formatsOriginal, selectedFormat);

                formatWidth = selectedFormat.Width;
                formatHeight = selectedFormat.Height;

                BBLog.Info(MethodInfo.GetCurrentMethod(), "Preferred format {0}x{1}, {2} {3} {4} FPS {5}",
                  selectedFormat.Width, selectedFormat.Height, selectedFormat.MF_MT_AM_FORMAT_TYPE, selectedFormat.MF_MT_SUBTYPE, selectedFormat.ImageType, selectedFormat.MF_MT_FRAME_RATE);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", nSelectedFormatIndex);
            return nSelectedFormatIndex;
        } //GetPreferredVideoCaptureFormat


        /// <summary>
        /// One slider scale covers both level and gain. Values 0 to 100 are the input level and
        /// values above 100 are 100 plus the gain percent. A level below 100 zeroes the stored gain
        /// and puts the slider at the level. A full level clamps the stored gain to 50 and puts the
        /// slider at 100 plus that gain, so a saved gain of 70 becomes 50 and a slider value of
        /// 150.
        /// </summary>
        internal void SetMicSliderPositionUsingGain(double dMicLevel_0_100)
        {
            if (dMicLevel_0_100 < 100)
            {
                //mute -> volume slider
                app.recorderSettings.AudioMicVolumeGainPercents = 0;
                if (currentSettingsDialog != null)
                {
                    currentSettingsDialog.slMicVolume.Value = dMicLevel_0_100;
                }
            }
            else
            {
                app.recorderSettings.AudioMicVolumeGainPercents = Math.Min(app.recorderSettings.AudioMicVolumeGainPercents, 50);
                if (currentSettingsDialog != null)
                {
                    currentSettingsDialog.slMicVolume.Value = 100 + app.recorderSettings.AudioMicVolumeGainPercents;
                }
            }
        }

        /// <summary>
        /// Reverses the slider encoding for the level part. A value below 100 is the level itself;
        /// anything at or above 100, or a closed settings dialog, gives a full level of 100.
        /// </summary>
        private double GetRealMicLevel()
        {
            return currentSettingsDialog != null && currentSettingsDialog.slMicVolume.Value < 100 ?
              currentSettingsDialog.slMicVolume.Value : 100;
        }

        /// <summary>
        /// The gain part of the encoding: slider 130 gives 30, any value below 100 gives 0, and 0
        /// is returned when no settings dialog is open.
        /// </summary>
        private double GetRealMicGain()
        {
            return currentSettingsDialog != null ?
              currentSettingsDialog.slMicVolume.Value >= 100 ? currentSettingsDialog.slMicVolume.Value - 100 : 0 : 0;
        }


        /// <summary>
        /// Creates the ASIO meter only when the mic toggle is on, no meter device exists yet, and
        /// the checked mic menu entry describes an ASIO device. Channels 0 and 1 are used as left
        /// and right. The level comes from the stored ASIO percent, so 80 becomes 0.8.
        /// </summary>
        private void StartASIOMeter()
        {
            var selectedItem = menuSoundSrcMic.Items.Cast<object>().Where(x => (x is MenuItem))
              .Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);
            if (tbAudioMicEnabled.IsChecked.Value && smSoundSrcMic.Device == null &&
              selectedItem != null && selectedItem.Header is TFBAudioDeviceDescriptionCore &&
              (selectedItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.FBASIO)
            {
                smSoundSrcMic.Device = new BBSoundMeterDevice
                {
                    Name = (selectedItem.Header as TFBAudioDeviceDescriptionCore).sDeviceId,
                    Type = BBAudioInfoType.BBASIO,
                    LeftChannel = 0,
                    RightChannel = 1
                };
                smSoundSrcMic.AudioInfo.Level = app.recorderSettings.AudioAsioVolumePercents / 100.0;
            }
        }


        internal void UpdateSoundSrcMic()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The meter device is cleared first so that the branches below start from scratch.
            // This also lets the `Device == null` test in `StartASIOMeter` pass.
            smSoundSrcMic.Device = null;

            if (tbAudioMicEnabled.IsChecked.Value)
            {
                // Only a checked item whose header is a device description counts. If the mic is
                // off or nothing matches, the meter is left without a device.
                var selectedItem = menuSoundSrcMic.Items.Cast<object>().Where(x => (x is MenuItem))
                  .Cast<MenuItem>().FirstOrDefault(x => x.IsChecked && x.Header is TFBAudioDeviceDescriptionCore);
                if (selectedItem != null)
                {
                    var desc = selectedItem.Header as TFBAudioDeviceDescriptionCore;
                    if (desc.FBAudioDeviceType == TFBAudioDeviceTypeCore.FBASIO)
                    {
                        if (currentSettingsDialog != null)
                        {
                            // For ASIO the slider shows the stored ASIO percent directly, without
                            // the level-plus-gain encoding used for ordinary microphones.
                            currentSettingsDialog.slMicVolume.Value = app.recorderSettings.AudioAsioVolumePercents;
                        }

                        if (tbAudioMicEnabled.IsChecked.Value == true)
                        {
                            StartASIOMeter();
                        }
                    }
                    else
                    {
                        smSoundSrcMic.Device = new BBSoundMeterDevice
                        {
                            Name = desc.sDeviceId,
                            Type = BBAudioInfoType.BBMicrophone,
                        };
                        // Meter levels are fractions, so 0.6 becomes slider 60 with zero gain. A
                        // full level of 1.0 moves the slider to 100 plus the stored gain.
                        SetMicSliderPositionUsingGain(smSoundSrcMic.AudioInfo.Level * 100);

                        if (tbAudioMicEnabled.IsChecked.Value == true)
                        {
                            // From here on, level reports from the meter move the slider through
                            // `AudioInfo_OnLevelMic`.
                            smSoundSrcMic.AudioInfo.OnLevel += AudioInfo_OnLevelMic;
                        }
                    }
                }
            } //if tbAudioMicEnabled is checked

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //UpdateSoundSrcMic

        private void SoundSourceMicMenuItem_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            //update menu
            if (!holdUpdateSound)
            {
                foreach (var mi in menuSoundSrcMic.Items.Cast<object>().Where(x => (x is MenuItem)).Cast<MenuItem>())
                {
                    //item stays checked, when click on menu button
                    mi.IsChecked = mi == sender ? true : false;
                }
                // The settings are saved after the check marks change, and only then are the meter
                // and title rebuilt from the menu.
                SaveAudioMicSettings();

                UpdateSoundSrcMic();
                UpdateSoundSrcMicTitle();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //SoundSourceMicMenuItem_Click


        private void UpdateSoundSrcPC()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            if (tbAudioPCEnabled.IsChecked.Value)
            {
                // The PC-sound meter is created with an empty device name and the `BBPCSound`
                // type. Its volume comes from the stored PC volume percent, cast to `uint`.
                string sDeviceName = "";
                smSoundSrcPC.Device = new BBSoundMeterDevice
                {
                    Name = sDeviceName,
                    Type = BBAudioInfoType.BBPCSound,
                };
                smSoundSrcPC.AudioVolumeLevelPercents = (uint)app.recorderSettings.AudioPCVolumePercents;
            }
            else
            {
                smSoundSrcPC.Device = null;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //UpdateSoundSrcPC


        private void SoundSourcePCMenuItem_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            //update menu
            if (!holdUpdateSound)
            {
                foreach (var mi in menuSoundSrcPC.Items.Cast<object>().Where(x => (x is MenuItem)).Cast<MenuItem>())
                {
                    // Same radio-style selection and save-then-rebuild order as the microphone
                    // menu, applied to the PC-sound menu.
                    mi.IsChecked = mi == sender ? true : false;
                }

                SaveAudioPCSettings();

                UpdateSoundSrcPC();
                UpdateSoundSrcPCTitle();
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //SoundSourcePCMenuItem_Click

        internal void slMicVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // `holdUpdatingMic` blocks re-entry. Setting the slider from code inside this handler,
            // or from `AudioInfo_OnLevelMic`, does not write the value back into the settings or
            // the meter.
            if (!holdUpdatingMic)
            {
                holdUpdatingMic = true;

                var selectedItem = menuSoundSrcMic.Items.Cast<object>().Where(x => (x is MenuItem))
                  .Cast<MenuItem>().FirstOrDefault(x => x.IsChecked);

                if (selectedItem != null && selectedItem.Header is TFBAudioDeviceDescriptionCore &&
                  (selectedItem.Header as TFBAudioDeviceDescriptionCore).FBAudioDeviceType == TFBAudioDeviceTypeCore.FBASIO)
                {
                    //asio device
                    if (currentSettingsDialog != null)
                    {
                        // For an ASIO device the slider value is a plain 0–100 percent. It is
                        // stored as an `int` and applied to the meter as a fraction, so 65 gives a
                        // level of 0.65.
                        app.recorderSettings.AudioAsioVolumePercents = (int)currentSettingsDialog.slMicVolume.Value;
                        if (smSoundSrcMic.Device != null)
                        {
                            smSoundSrcMic.AudioInfo.Level = currentSettingsDialog.slMicVolume.Value / 100.0;
                        }
                    }
                }
                else
                {
                    //microphone device
                    app.recorderSettings.AudioMicVolumeGainPercents = (int)GetRealMicGain();
                    if (smSoundSrcMic.Device != null)
                    {
                        smSoundSrcMic.AudioInfo.Level = GetRealMicLevel() / 100.0;
                    }
                } //for microphone device

                currentSettingsDialog?.UpdateMicVolume();

                holdUpdatingMic = false;
            } //if (!holdUpdatingMic)


            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //slMicVolume_ValueChanged

        private void AudioInfo_OnLevelMic(object sender, BBAudioLevelEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Level reports can arrive off the UI thread, so the slider update is posted to the
            // dispatcher. The hold flag is raised around it so that the resulting `ValueChanged`
            // does not push the level back into the meter.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                holdUpdatingMic = true;
                SetMicSliderPositionUsingGain(e.Level * 100);
                holdUpdatingMic = false;
            }));

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Only logs the new power mode; nothing else reacts to it here.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter {0}", e.Mode);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SessionNotificationUtil_SessionChanged(object sender, SessionNotificationEventArgs e)
        {

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter {0}", e.Notification);

            // A notification equal to the stored `CurrentSessionState` is ignored, so a repeated
            // lock or unlock does not save or restore state twice.
            if (CurrentSessionState != e.Notification)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "SessionState changed");

                CurrentSessionState = e.Notification;

                switch (e.Notification)
                {
                    case SessionNotification.Lock:
                        // Each window's Topmost flag is saved to a field before it is cleared, and
                        // the unlock branch restores those fields. The side panel and the
                        // scheduled-task dialogs are handled only when they exist.
                        topmostOnWakeup = Topmost;
                        Topmost = false;
                        topmostRegionFrameOnWakeup = regionFrame.Topmost;
                        regionFrame.Topmost = false;
                        if (sidePanel != null)
                        {
                            topmostSidePanelOnWakeup = sidePanel.Topmost;
                            sidePanel.Topmost = false;
                        }
                        if (scheduledTasksDialog != null)
                        {
                            topmostScheduledTasksOnWakeup = scheduledTasksDialog.Topmost;
                            scheduledTasksDialog.Topmost = false;
                        }
                        if (CurrentScheduledTaskDialog != null)
                        {
                            topmostScheduledTaskOnWakeup = CurrentScheduledTaskDialog.Topmost;
                            CurrentScheduledTaskDialog.Topmost = false;
                        }

                        // The recording and pause state are captured before `StopRecording`.
                        // Unlock uses them to decide whether to start a new recording and whether
                        // to pause it.
                        bRecordOnWakeup = pFBRecorder.IsRecording();
                        bPauseOnWakeup = pFBRecorder.IsRecordingPaused();
                        if (bRecordOnWakeup)
                        {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "In recording state, stop recording");
                            StopRecording();

                            // When a second recorder and a prepared next record exist, the stopped
                            // record is marked `ReadySequence`; otherwise it is marked `Ready`.
                            // The records list is saved right after.
                            if (pFBRecorderSecond != null && nextRecordInfo != null)
                            {
                                curRecordInfo.Status = FBRecordStatus.ReadySequence;
                            }
                            else
                            {
                                curRecordInfo.Status = FBRecordStatus.Ready;
                            }
                            app.recordsList.Save();
                        }
                        regionFrame.StopWebcamPreview(false);
                        break;

                    case SessionNotification.Unlock:
                        //return back to the old components to be on top
                        regionFrame.Topmost = topmostRegionFrameOnWakeup;
                        Topmost = topmostOnWakeup;
                        if (sidePanel != null)
                        {
                            sidePanel.Topmost = topmostSidePanelOnWakeup;
                        }
                        if (scheduledTasksDialog != null)
                        {
                            scheduledTasksDialog.Topmost = topmostScheduledTasksOnWakeup;
                        }
                        if (CurrentScheduledTaskDialog != null)
                        {
                            CurrentScheduledTaskDialog.Topmost = topmostScheduledTaskOnWakeup;
                        }

                      // The webcam preview is restarted here except when recording resumes with
                      // video capture as a separate track. In that case the preview is taken from
                      // the core webcam once recording has started.
                      if (!bRecordOnWakeup || !IsVideoCaptureAsSeparateTrack)
                        {
                            StartWebcamPreview(bRecordOnWakeup);
                        }

                       if (bRecordOnWakeup)
                       {
                            BBLog.Info(MethodInfo.GetCurrentMethod(), "Start recording after session unlock");
                            // `startStopRecordingInProcess` keeps this restart from overlapping
                            // another start or stop. If the flag is already set, only a warning is
                            // logged.
                            if (!startStopRecordingInProcess)
                            {
                                startStopRecordingInProcess = true;
                                var recInfo = curRecordInfo;
                                string sPathOld = nextRecordInfo != null ? nextRecordInfo.Path : null;
                                // `bRecordOnWakeup` is cleared before the asynchronous start, so a
                                // later unlock does not try to resume the same recording again.
                                bRecordOnWakeup = false;
                                // A new record is created for the resumed recording, using the
                                // path of the prepared next record when there is one.
                                curRecordInfo = CreateNexRecordInfo(sPathOld);
                                InitRecording(pFBRecorder, curRecordInfo, true).ContinueWith(t =>
                                {
                                    // The continuation may run on a pool thread, so the result is
                                    // handled on the UI dispatcher.
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        if (t.Result == InitRecorderResult.Success && StartRecording())
                                        {
                                            if (IsVideoCaptureAsSeparateTrack)
                                            {
                                                regionFrame.StartPreviewFromCoreWebcam();
                                                regionFrame.SetVisible(true);
                                            }

                                            // The new record takes the `SequenceId` of the record
                                            // stopped at lock, which ties the two records into one
                                            // sequence in the records list.
                                            curRecordInfo.SequenceId = recInfo.SequenceId;
                                            app.recordsList.Add(curRecordInfo);
                                            app.recordsList.Save();

                                            // PauseRecording refuses to run while a start is in progress.
                                            startStopRecordingInProcess = false;
                                            if (bPauseOnWakeup)
                                            {
                                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Pause recording after session unlock");
                                                PauseRecording();
                                            }

                                            if (pFBRecorderSecond != null && nextRecordInfo != null)
                                            {
                                                BBLog.Info(MethodInfo.GetCurrentMethod(), "Init second recorder");
                                                // The second recorder is prepared without blocking.
                                                // If its initialisation fails, `nextRecordInfo` is
                                                // dropped so no sequence continues into it.
                                                InitRecording(pFBRecorderSecond, nextRecordInfo, false).ContinueWith(task =>
                                                {
                                                    if (task.Result != InitRecorderResult.Success)
                                                    {
                                                        nextRecordInfo = null;
                                                    }
                                                }).ConfigureAwait(false);
                                            }
                                        }
                                        else
                                        {
                                            // If initialisation or `StartRecording` fails, the old
                                            // record is restored, the side panel is closed and the
                                            // main UI and webcam preview come back. The in-process
                                            // flag is cleared before `StopRecordingUI`.
                                            curRecordInfo = recInfo;
                                            if (sidePanel != null)
                                            {
                                                sidePanel.DoClose();
                                                sidePanel = null;
                                            }
                                            ShowMainUI(true);
                                            StartWebcamPreview(false);
                                            UpdateUI();

                                            startStopRecordingInProcess = false;

                                            StopRecordingUI(false);
                                        }
                                    }));
                                });
                            }
                            else
                            {
                                BBLog.Warning(MethodInfo.GetCurrentMethod(), "Can't start recording, startStopRecordingInProcess == true");
                            }
                        }

                        break;
                } //switch
            } //if

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void WndProcUtil_DisplayChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // The adapter list is refreshed first, and the adapter setup, screen title and webcam
            // size mode are redone from it. Then the region frame is resized and given the
            // recording rectangle recomputed for the new display layout.
            UpdateDisplayAdaptersList();
            SetupDisplayAdapters();
            UpdateScreenTitle();
            SetWebcamSizeMode();

            regionFrame.UpdateSize();
            regionFrame.SetSelectionRect(GetRecordingAreaRect());
            UpdateUI();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// True when `GetX264ExePath` finds any executable.
        /// </summary>
        public bool IsX264ExeExists()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            bool bResult = false;

            string x265Path = GetX264ExePath();
            bResult = x265Path != null;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", bResult);
            return bResult;
        } //IsX264ExeExists

        /// <summary>
        /// Returns the full path of the first `*.exe` in the x264 folder under the custom data
        /// path. The order of `GetFiles` results is not guaranteed, so with several executables any
        /// one of them may be picked. Returns null if the folder is missing or holds no executable.
        /// </summary>
        public string GetX264ExePath()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string sResult = null;
            string x264FolderPath = Path.Combine(FBSettings.GetCustomDataPath(), FBConst.VideolanX264Folder);
            if (Directory.Exists(x264FolderPath))
            {
                DirectoryInfo di = new DirectoryInfo(x264FolderPath);
                sResult = di.GetFiles("*.exe").Select(x => x.FullName).FirstOrDefault();
            } //if

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", sResult);
            return sResult;
        }

        private Int32Rect GetRegionFromMenu(MenuItem mi)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Starts from the saved region. A menu item that is not one of the four aspect-ratio
            // presets keeps the region's current width/height ratio.
            Int32Rect rectResult = app.recorderSettings.RegionRect;

            double dProportion = (double)rectResult.Width / rectResult.Height;
            if (mi == miAR16x9Size)
            {
                dProportion = 16.0 / 9.0;
            }
            else if (mi == miAR4x3Size)
            {
                dProportion = 4.0 / 3.0;
            }
            else if (mi == miAR1x1Size)
            {
                dProportion = 1.0;
            }
            else if (mi == miAR9x16Size)
            {
                dProportion = 9.0 / 16;
            }

            // The new width is the average of the current width and the width the current height
            // would need at the target ratio. For 800x600 and 16:9 that is (800 + 1066.7) / 2 =
            // 933, and the height then becomes 933 / 1.778 = 524.
            int nWidth = (int)((rectResult.Width + rectResult.Height * dProportion) / 2);

            Int32Rect monitorRect = GetDesktopRect();
            // The size is clamped to the desktop. Width is limited first. If the derived height is
            // still too tall, the height is clamped and the width recomputed from the ratio, so
            // the aspect ratio holds.
            if (nWidth > monitorRect.Width)
            {
                nWidth = monitorRect.Width;
            }

            int nHeight = (int)(nWidth / dProportion);
            if (nHeight > monitorRect.Height)
            {
                nHeight = monitorRect.Height;
                nWidth = (int)(nHeight * dProportion);
            }

            // The rectangle is resized around its old centre. In the 800x600 example, X moves by
            // (800 − 933) / 2 = −66 and Y by (600 − 524) / 2 = 38, using integer division.
            rectResult.X += (rectResult.Width - nWidth) / 2;
            rectResult.Width = nWidth;

            rectResult.Y += (rectResult.Height - nHeight) / 2;
            rectResult.Height = nHeight;

            // A rectangle that overruns the desktop's right or bottom edge is shifted back inside
            // it, but never to a negative coordinate.
            if (rectResult.X + rectResult.Width > monitorRect.X + monitorRect.Width)
            {
                rectResult.X = Math.Max(0, monitorRect.X + monitorRect.Width - rectResult.Width);
            }

            if (rectResult.Y + rectResult.Height > monitorRect.Y + monitorRect.Height)
            {
                rectResult.Y = Math.Max(0, monitorRect.Y + monitorRect.Height - rectResult.Height);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", rectResult);
            return rectResult;
        } //GetRegionFromMenu

        private void RecordingAreaMenu_Item_Click(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Items under `miRegion` switch to custom-size mode. `miCustomSize` opens interactive
            // editing with a free aspect ratio. Each preset computes a rectangle through
            // `GetRegionFromMenu` and locks the aspect ratio.
            if ((sender as MenuItem).Parent == miRegion)
            {
                app.recorderSettings.ScreenCaptureEnabled = true;
                UpdateScreenCaptureUI();
                app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.CustomSize;
                bool bEditMode = (sender == miCustomSize);
                if (bEditMode)
                {
                    regionFrame.SwitchMode(RegionFrame.Mode.CustomSize);
                }
                else
                {
                    regionFrame.SwitchMode(RegionFrame.Mode.Normal);
                    app.recorderSettings.RegionRect = GetRegionFromMenu(sender as MenuItem);

                    regionFrame.SetSelectionRect(GetRecordingAreaRect());
                    UpdateUI();
                }
                MainParams.RegionSizeARLocked = !bEditMode;
            }
            else if (sender == miWindow)
            {
                app.recorderSettings.ScreenCaptureEnabled = true;
                UpdateScreenCaptureUI();
                app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Window;
                regionFrame.SwitchMode(RegionFrame.Mode.Window);
            }
            else
            {
                // Fullscreen selection only takes effect when at least one display adapter is
                // known.
                if (displayAdaptersList.Length > 0)
                {
                    app.recorderSettings.ScreenCaptureEnabled = true;
                    UpdateScreenCaptureUI();
                    app.recorderSettings.RecordingAreaMode = FBRecordingAreaMode.Fullscreen;
                    if (sender == miFullscreen || (sender as MenuItem).Tag == null)
                    {
                        // The generic fullscreen item, or any untagged item, records the first
                        // adapter's name when `miFullscreen` is the first menu item. Otherwise it
                        // records an empty name, which `SetFullscreenSelection` treats as the
                        // untagged entry. A tagged item records the name of its own adapter.
                        app.recorderSettings.RecordingDisplay = menuScreenCapture.Items.IndexOf(miFullscreen) == 0 ? displayAdaptersList[0].sName : "";
                    }
                    else
                    {
                        TDisplayAdapterOutputCore taoi = (sender as MenuItem).Tag as TDisplayAdapterOutputCore;
                        app.recorderSettings.RecordingDisplay = taoi.sName;
                    }
                    regionFrame.SwitchMode(RegionFrame.Mode.Normal);
                    regionFrame.SetSelectionRect(GetRecordingAreaRect());
                    UpdateUI();
                }
            }

            // The screen-capture toggle is synced to the setting, and its click handler is invoked
            // with null arguments so that the change is applied exactly as a user click would.
            tbScreenCaptureEnabled.IsChecked = app.recorderSettings.ScreenCaptureEnabled;

            tbScreenCaptureEnabled_Click(null, null);

            SetFullscreenSelection();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //RecordingAreaMenu_Item_Click

        private void RecordingAreaMenu_Item_MouseEnter(object sender, MouseEventArgs e)
        {
            TDisplayAdapterOutputCore[] areaGroupList;
            string sTitle;
            // An untagged item highlights all display adapters, and a tagged item highlights only
            // its own adapter. The item's header is shown as the title in both cases.
            if ((sender as MenuItem).Tag == null)
            {
                areaGroupList = displayAdaptersList;
                sTitle = (sender as MenuItem).Header.ToString();
            }
            else
            {
                var taoi = (sender as MenuItem).Tag as TDisplayAdapterOutputCore;
                areaGroupList = new TDisplayAdapterOutputCore[] { taoi };
                sTitle = (sender as MenuItem).Header.ToString();

            }
            regionFrame.ShowMonitorTitle(areaGroupList, sTitle);
        } //RecordingAreaMenu_Item_MouseEnter

        private void RecordingAreaMenu_Item_MouseLeave(object sender, MouseEventArgs e)
        {
            regionFrame.HideMonitorTitle();
        }

        private void SetFullscreenSelection()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Per-monitor check marks are used only when other items sit above `miFullscreen`.
            // Items from index 0 through `miFullscreen` are checked only in fullscreen mode. A
            // tagged item is checked when its adapter name equals `RecordingDisplay`, and an
            // untagged item when `RecordingDisplay` is empty.
            if (menuScreenCapture.Items.IndexOf(miFullscreen) > 0)
            {
                for (int i = 0; i <= menuScreenCapture.Items.IndexOf(miFullscreen); i++)
                {
                    MenuItem mi = menuScreenCapture.Items[i] as MenuItem;
                    mi.IsChecked = app.recorderSettings.RecordingAreaMode == FBRecordingAreaMode.Fullscreen
                      && (
                      (mi.Tag != null && (mi.Tag as TDisplayAdapterOutputCore).sName == app.recorderSettings.RecordingDisplay)
                      ||
                      (mi.Tag == null && string.IsNullOrEmpty(app.recorderSettings.RecordingDisplay))
                      );
                }
            }
            else
            {
                miFullscreen.IsChecked = false;
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MetroWindow_StateChanged(object sender, EventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, state: {0}", WindowState);

            // Once content has been rendered, any window state change makes the region frame
            // visible again.
            if (contentRendered)
            {
                regionFrame.SetVisible(true);
            }

            // Minimising stops the webcam preview unless recording is running. Any other state
            // restarts it when video capture is enabled and nothing is recording.
            if (WindowState == WindowState.Minimized)
            {
                if (!IsRecording)
                {
                  regionFrame.StopWebcamPreview(false);
                }
            }
            else
            {
                if (!IsRecording && app.recorderSettings.VideoCaptureEnabled)
                {
                    StartWebcamPreview(false);
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        } //MetroWindow_StateChanged

    }
}

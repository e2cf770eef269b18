/*
 * Records a voice-over from the microphone and places it in the project. StartRecording stores the
 * video player's position and a new temporary .m4a path, then starts an audio-only recorder.
 * StopRecording imports that file into the main window at the stored position. The import callback
 * keeps the created movie object, which is what lets RestartRecording delete the previous take
 * before recording again. Dispose stops and keeps any running take, then releases the recorder and
 * the sound meter.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using BBAudioControls;
using BBAudioCore;
using BBLogLibraryCore;
using FBProEditorUI.MovieObjects;
using FBRecorderCore;
using FBTypesCore;

namespace FBProEditorUI.Dialogs
{
    /// <summary>
    /// Voice-over recording of SoundRecordDialog: after the dialog's countdown the microphone is
    /// recorded (audio-only AAC) from the current video position; on stop the recording is added
    /// to the project at that position. Restart drops the last recording and starts a new one.
    /// </summary>
    public class SoundRecordParams : IDisposable
    {
        private readonly SoundRecordDialog dialog;
        private readonly BBSoundMeter soundMeter;
        /// <summary>
        /// A single recorder per dialog, reused for every take and disposed in Dispose.
        /// </summary>
        private readonly TFBRecorderCore recorder = new TFBRecorderCore(new TFBGlobalDataCore());
        private string recordPath;
        private double recordPosition;
        private MovieObject recordedObject;

        /// <summary>
        /// This is null when the dialog's owner is not a MainWindow, and IsRecordingAllowed is then
        /// false.
        /// </summary>
        private MainWindow mainWindow => dialog.Owner as MainWindow;

        public SoundRecordParams(SoundRecordDialog dialog, BBSoundMeter soundMeter)
        {
            this.dialog = dialog;
            this.soundMeter = soundMeter;
            soundMeter.Device = new BBSoundMeterDevice() { Name = "Microphone", Type = BBAudioInfoType.BBMicrophone };
        }

        public bool IsRecording => recorder.IsRecording();

        /// <summary>
        /// Recording needs an idle recorder and a main window in editing mode; a missing owner
        /// counts as not allowed.
        /// </summary>
        public bool IsRecordingAllowed => !IsRecording && mainWindow?.IsEditing == true;

        /// <summary>
        /// True only from the import callback of a take until a restart deletes that take.
        /// </summary>
        public bool IsRestartAllowed => recordedObject != null;

        public void StartRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Nothing starts if recording is not allowed or the countdown returns false.
            if (!IsRecordingAllowed || !dialog.Countdown(null))
                return;

            // The position is read after the countdown, so the take is placed where the player
            // stands when recording begins.
            recordPosition = mainWindow.videoPlayer.Position;
            // Each take gets its own temporary file.
            recordPath = PrideVex.BBUtils.GetTempFile("voiceover.m4a");
            var settings = new TFBRecorderSettingsCore()
            {
                OutputFormat = TFBVideoAudioExportTypeCore.TFBVideoAudioExportTypeAAC,
                sRecordingFilename = recordPath,
                bRecordScreen = false
            };
            // The system's default microphone, as the recorder picks it when no device is chosen.
            var mic = TFBRecorderCore.EnumerateAudioOutputs().FirstOrDefault(x => x.bDefault && x.FBAudioDeviceType != TFBAudioDeviceTypeCore.FBAUDIODEVICETYPEcore_Playback);
            // If no default capture device is found, the device list stays empty.
            if (mic != null)
                settings.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices.Add(mic);
            // StartRecording runs only if InitRecording succeeded. The result is only logged, so
            // after a failure IsRecording stays false and the next Start can try again.
            var res = recorder.InitRecording(settings) && recorder.StartRecording();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, path: {1}", res, recordPath);
        }

        public void StopRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // The file is imported only when a take was running, stopped successfully, and its
            // file exists.
            if (IsRecording && recorder.StopRecording() && File.Exists(recordPath))
            {
                // With deleteSourceFile the import takes over the temporary file. The callback
                // stores the new object for a later restart.
                mainWindow.ImportMedia(recordPosition, null, recordPath, deleteSourceFile: true, callbackFunc: obj =>
                {
                    recordedObject = obj;
                    return true;
                });
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void RestartRecording()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // A running take is stopped here without being imported, and StartRecording then picks
            // a new path.
            if (IsRecording)
                recorder.StopRecording();
            else if (recordedObject != null)
            {
                // With no take running, the last imported take is removed from the project before
                // the new one starts.
                mainWindow.DeleteMovieObjects(new[] { recordedObject });
                recordedObject = null;
            }
            // The new take is still subject to IsRecordingAllowed and the countdown, so it may not
            // start.
            StartRecording();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>A recording still running when the dialog closes is stopped and kept.</summary>
        public void Dispose()
        {
            // StopRecording does nothing when no take is running, so disposing after a stopped
            // take imports nothing twice.
            StopRecording();
            recorder.Dispose();
            soundMeter.Dispose();
        }
    }
}

// Stand-in for the recorder of the maker's capture engine (FBRecorderCore): no capture, no encoding. It keeps
// the settings, state, webcam metadata and blur areas it is given; on stop it writes the output file in the
// media description format that the media information stand-in reads: the tracks it was asked to record
// (screen, webcams, cursor, microphone, system sound) over the time spent recording, the webcam placements,
// the cursor settings and the custom movie data. Its audio device list is one stand-in microphone and one system-sound device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FBEditorCore;
using FBMediaInfoCore;
using FBTypesCore;

namespace FBRecorderCore
{
    public class TFBRecorderCore : IDisposable
    {
        private readonly TFBGlobalDataCore pFBGlobalData;
        private TFBRecorderSettingsCore pSettings;
        private readonly Stopwatch pRecordingTime = new Stopwatch();
        private bool bRecording;
        private readonly List<TVideoCaptureTrackMetadataCore> listWebcamMetadata = new List<TVideoCaptureTrackMetadataCore>();
        private readonly Dictionary<int, System.Windows.Int32Rect> dictAreasToBeBlurred = new Dictionary<int, System.Windows.Int32Rect>();
        private int iNextAreaId;
        private Action<TVideoPacketManaged> pWPFPlayerWindowCallback;

        public TFBRecorderCore(TFBGlobalDataCore pFBGlobalData)
        {
            this.pFBGlobalData = pFBGlobalData;
        }

        #region Devices

        /// <summary>The screens of this machine, as WinForms reports them.</summary>
        public static List<TDisplayAdapterOutputCore> EnumerateDisplayAdapterOutputs()
        {
            return System.Windows.Forms.Screen.AllScreens.Select(x => new TDisplayAdapterOutputCore
            {
                sName = x.DeviceName,
                sFriendlyName = x.DeviceName.TrimStart('\\', '.'),
                bPrimary = x.Primary,
                Left = x.Bounds.Left,
                Top = x.Bounds.Top,
                Right = x.Bounds.Right,
                Bottom = x.Bounds.Bottom
            }).ToList();
        }

        /// <summary>One stand-in microphone and one system-sound (playback) device, both the default of their kind.</summary>
        public static List<TFBAudioDeviceDescriptionCore> EnumerateAudioOutputs()
        {
            return new List<TFBAudioDeviceDescriptionCore>
            {
                new TFBAudioDeviceDescriptionCore { FBAudioDeviceType = TFBAudioDeviceTypeCore.AEP_DEVICE_TYPE_INPUT, sDeviceId = "Stand-in microphone", bDefault = true },
                new TFBAudioDeviceDescriptionCore { FBAudioDeviceType = TFBAudioDeviceTypeCore.FBAUDIODEVICETYPEcore_Playback, sDeviceId = "Stand-in system sound", bDefault = true }
            };
        }

        /// <summary>No graphics engine is driven by the stand-in.</summary>
        public static bool AreFeaturesOfGraphicsEngineSupported(TFBGraphicsManagerTypeCore GraphicsManagerType)
        {
            return false;
        }

        public static TMklDnnBackgroundRemovalCPUTypeCore TestMklDnnBackgroundRemovalCPUType()
        {
            return TMklDnnBackgroundRemovalCPUTypeCore.All;
        }

        #endregion

        #region Recording

        public bool InitRecording(TFBRecorderSettingsCore pSettings)
        {
            if (bRecording || pSettings == null || string.IsNullOrEmpty(pSettings.sRecordingFilename))
                return false;
            this.pSettings = pSettings;
            listWebcamMetadata.Clear();
            if (pSettings.pInitialDrawVideoCaptureDeviceOnScreenMetadata != null)
                listWebcamMetadata.Add(pSettings.pInitialDrawVideoCaptureDeviceOnScreenMetadata);
            return true;
        }

        public bool VideoCaptureDevicesEarlierStart()
        {
            return pSettings != null;
        }

        public bool StartRecording()
        {
            if (bRecording || pSettings == null)
                return false;
            bRecording = true;
            pRecordingTime.Restart();
            return true;
        }

        public bool PauseRecording()
        {
            if (!bRecording || !pRecordingTime.IsRunning)
                return false;
            pRecordingTime.Stop();
            return true;
        }

        public bool ContinueRecording()
        {
            if (!bRecording || pRecordingTime.IsRunning)
                return false;
            pRecordingTime.Start();
            return true;
        }

        public bool IsRecording()
        {
            return bRecording;
        }

        public bool IsRecordingPaused()
        {
            return bRecording && !pRecordingTime.IsRunning;
        }

        /// <summary>Ends the recording and writes its output file.</summary>
        public bool StopRecording()
        {
            if (!bRecording)
                return false;
            pRecordingTime.Stop();
            bRecording = false;
            var settings = pSettings;
            pSettings = null;
            try
            {
                WriteRecording(settings, pRecordingTime.Elapsed.TotalSeconds);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Drops an initialised recording that was not started.</summary>
        public void DestroyRecorder()
        {
            if (!bRecording)
                pSettings = null;
        }

        public void Dispose()
        {
            StopRecording();
            pWPFPlayerWindowCallback = null;
        }

        /// <summary>No encoder runs, so no fallback is used.</summary>
        public bool MSMFSoftwareEncoderFallbackWasUsed()
        {
            return false;
        }

        /// <summary>No frame is captured, so both counters stay as they are.</summary>
        public void GetCaptureModeStat(ref int i32GDIFramesUsed, ref int i32DuplicationAPIFramesUsed)
        {
        }

        /// <summary>No setting gives an audio rate: the stand-in's audio tracks are 48 kHz.</summary>
        private const int AudioSampleRate = 48000;

        /// <summary>Writes the recording from its settings: the screen area (its resized size when set) at the
        /// frame rate, each webcam that has its own track at its format size (after its crop filter), the cursor
        /// track when cursor data is recorded, and one audio track per device (one mixed track when several are
        /// mixed); with the webcam placements, the cursor settings and the custom movie data's bools.</summary>
        private void WriteRecording(TFBRecorderSettingsCore settings, double dLengthSecs)
        {
            var tracks = new List<TMediaDescriptionTrackCore>();
            Tuple<long, long> fps = settings.FBVideoEncoderParametersCore.tFPS;
            int width = settings.i32ResizedRegionWidth > 0 ? settings.i32ResizedRegionWidth : settings.i32RegionRight - settings.i32RegionLeft;
            int height = settings.i32ResizedRegionHeight > 0 ? settings.i32ResizedRegionHeight : settings.i32RegionBottom - settings.i32RegionTop;
            if (settings.bRecordScreen)
                tracks.Add(new TMediaDescriptionTrackCore { Width = width, Height = height, FPS = fps, Role = "screen" });
            if (settings.bCreateTrackPerVideoCaptureDevice)
                foreach (TFBRecorderVideoCaptureDevice device in settings.listVideoCaptureDevices)
                {
                    TFBVideoCaptureDeviceFormatDescriptionCore format = device.pFBVideoCaptureDeviceDescriptionCore.Streams[device.i32StreamIndex][device.i32FormatIndex];
                    Dictionary<string, object> crop = device.listFBVideoFilterParametersCore.Select(x => x.dictParameters).FirstOrDefault(x => x.ContainsKey(TFBVideoFilterParametersCore.key_crop_width_core));
                    tracks.Add(new TMediaDescriptionTrackCore
                    {
                        Width = crop != null ? (int)crop[TFBVideoFilterParametersCore.key_crop_width_core] : format.Width,
                        Height = crop != null ? (int)crop[TFBVideoFilterParametersCore.key_crop_height_core] : format.Height,
                        FPS = device.rDesiredFPS ?? fps, Role = "webcam"
                    });
                }
            TMouseCursorCaptureParametersCore cursor = settings.pMouseCursorCaptureParametersCore;
            bool bCursorTrack = settings.bRecordScreen && cursor.RecordForm == TRecordMouseCursorFormCore.RecordHighQualityCursor;
            if (bCursorTrack)
                tracks.Add(new TMediaDescriptionTrackCore { Width = width, Height = height, FPS = fps, Role = "cursor" });
            List<string> audioRoles = settings.FBRecorderAudioSettingsCore.vecFBRecorderAudioDevices
                .Select(x => x.FBAudioDeviceType == TFBAudioDeviceTypeCore.FBAUDIODEVICETYPEcore_Playback ? "system" : "mic").ToList();
            if (!settings.bCreateTrackPerAudioOutput && audioRoles.Count > 1)
                audioRoles = new List<string> { "" };
            tracks.AddRange(audioRoles.Select(x => new TMediaDescriptionTrackCore { SampleRate = AudioSampleRate, Role = x }));
            TFBMetaData recordingData = new TFBMetaData { CustomBool = new bool[settings.dictCustomMovieData.Keys.DefaultIfEmpty(-1).Max() + 1] };
            foreach (KeyValuePair<int, object> data in settings.dictCustomMovieData)
                recordingData.CustomBool[data.Key] = data.Value is bool bValue && bValue;
            if (bCursorTrack)
            {
                recordingData.EditorHighlightMouseCursor = cursor.bEditorHighlightMouseCursor; recordingData.EditorHighlightMouseCursorColor = cursor.ui32EditorHighlightMouseCursorColor;
                recordingData.EditorShowMouseCursorClicks = cursor.bEditorShowMouseCursorClicks; recordingData.EditorShowMouseCursorClicksColor = cursor.ui32EditorShowMouseCursorClicksColor;
            }
            TFBMediaInformationCore.WriteMediaDescription(settings.sRecordingFilename, dLengthSecs, tracks, listWebcamMetadata, recordingData);
        }

        #endregion

        #region Webcam metadata and blurred areas

        public bool AppendVideoCaptureDeviceMetadata(TVideoCaptureTrackMetadataCore pMetadata)
        {
            if (!bRecording || pMetadata == null)
                return false;
            if (pMetadata.TimestampMs < 0) // -1: now, in recording time
                pMetadata.TimestampMs = pRecordingTime.ElapsedMilliseconds;
            listWebcamMetadata.Add(pMetadata);
            return true;
        }

        public bool ReplaceFirstWebcamMetadata(TVideoCaptureTrackMetadataCore pMetadata)
        {
            if (pMetadata == null)
                return false;
            if (listWebcamMetadata.Count == 0)
                listWebcamMetadata.Add(pMetadata);
            else
                listWebcamMetadata[0] = pMetadata;
            return true;
        }

        /// <summary>Adds an area (edges in screen pixels) to blur in the recording; returns its id, or -1 when not recording.</summary>
        public int TestAndAddAreaToBeBlurrred(int i32Left, int i32Top, int i32Right, int i32Bottom)
        {
            if (!bRecording || i32Right <= i32Left || i32Bottom <= i32Top)
                return -1;
            dictAreasToBeBlurred[iNextAreaId] = new System.Windows.Int32Rect(i32Left, i32Top, i32Right - i32Left, i32Bottom - i32Top);
            return iNextAreaId++;
        }

        public bool UpdateAreaToBeBlurrred(int iAreaId, int i32Left, int i32Top, int i32Right, int i32Bottom)
        {
            if (!dictAreasToBeBlurred.ContainsKey(iAreaId) || i32Right <= i32Left || i32Bottom <= i32Top)
                return false;
            dictAreasToBeBlurred[iAreaId] = new System.Windows.Int32Rect(i32Left, i32Top, i32Right - i32Left, i32Bottom - i32Top);
            return true;
        }

        public bool RemoveAreaToBeBlurred(int iAreaId)
        {
            return dictAreasToBeBlurred.Remove(iAreaId);
        }

        #endregion

        #region Frames

        public void SetWPFPlayerWindowCallback(Action<TVideoPacketManaged> pCallback)
        {
            pWPFPlayerWindowCallback = pCallback;
        }

        public bool GetDataForWPFPlayerWindow(TVideoPacketManaged pVideoPacket, IntPtr pBuffer, int iStride, int iWidth, int iHeight)
        {
            return TVideoCaptureDevicePreview.CopyBlank(pVideoPacket, pBuffer, iStride, iWidth, iHeight);
        }

        /// <summary>No Direct3D surface exists: returns a null pointer.</summary>
        public IntPtr GetCaptureDeviceImageAsD3D9SurfacePtr(int i32VideoCaptureDeviceIndex, ref System.Drawing.Size size, ref ulong u64DrawTime)
        {
            return IntPtr.Zero;
        }

        #endregion
    }
}

// Stand-in for the recorder of the maker's capture engine (FBRecorderCore): no capture, no encoding. It keeps
// the settings, state, webcam metadata and blur areas it is given; on stop it writes the output file as a
// small valid MP4 container (no tracks) whose length is the time spent recording.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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

        public static List<TFBAudioDeviceDescriptionCore> EnumerateAudioOutputs()
        {
            return new List<TFBAudioDeviceDescriptionCore>();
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
                WriteMP4(settings.sRecordingFilename, (uint)pRecordingTime.ElapsedMilliseconds);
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

        private static void WriteMP4(string sFilename, uint u32DurationMs)
        {
            using (var writer = new BinaryWriter(File.Create(sFilename)))
            {
                void Box(string type, int size) { WriteUInt32(writer, (uint)size); writer.Write(Encoding.ASCII.GetBytes(type)); }

                Box("ftyp", 24);
                writer.Write(Encoding.ASCII.GetBytes("isom"));
                WriteUInt32(writer, 0x200);
                writer.Write(Encoding.ASCII.GetBytes("isommp41"));

                Box("moov", 8 + 108);
                Box("mvhd", 108);
                WriteUInt32(writer, 0); // version, flags
                WriteUInt32(writer, 0); // creation time
                WriteUInt32(writer, 0); // modification time
                WriteUInt32(writer, 1000); // time scale: milliseconds
                WriteUInt32(writer, u32DurationMs);
                WriteUInt32(writer, 0x00010000); // rate 1.0
                writer.Write(new byte[] { 1, 0 }); // volume 1.0
                writer.Write(new byte[10]);
                foreach (var v in new uint[] { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 }) // unity matrix
                    WriteUInt32(writer, v);
                writer.Write(new byte[24]);
                WriteUInt32(writer, 1); // next track id
            }
        }

        private static void WriteUInt32(BinaryWriter writer, uint value)
        {
            writer.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        #endregion

        #region Webcam metadata and blurred areas

        public bool AppendVideoCaptureDeviceMetadata(TVideoCaptureTrackMetadataCore pMetadata)
        {
            if (!bRecording || pMetadata == null)
                return false;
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

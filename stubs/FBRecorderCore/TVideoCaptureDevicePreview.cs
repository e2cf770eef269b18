// Stand-in for the webcam preview of the maker's capture engine (FBRecorderCore): no capture; a started
// preview hands its WPF player one blank frame (the engine's TVideoPacketManaged) of the device's format size.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FBEditorCore;
using FBTypesCore;

namespace FBRecorderCore
{
    public class TVideoCaptureDevicePreview : IDisposable
    {
        private readonly TFBRecorderVideoCaptureDevice pDevice;
        private Action<TVideoPacketManaged> pWPFPlayerWindowCallback;
        private bool bStarted;

        public TCaptureDevicePreviewMode CaptureDevicePreviewMode { get; private set; }
        private TFBBackgroundTypesCore BackgroundType;
        private TFBFlipTypesCore FlipType;
        private bool FPSDisplayed;

        public TVideoCaptureDevicePreview(TCaptureDevicePreviewMode CaptureDevicePreviewMode, IntPtr hWnd, TFBGraphicsManagerTypeCore GraphicsManagerType,
            TFBRecorderVideoCaptureDevice pFBRecorderVideoCaptureDevice, TFBGlobalDataCore pFBGlobalData)
        {
            this.CaptureDevicePreviewMode = CaptureDevicePreviewMode;
            pDevice = pFBRecorderVideoCaptureDevice;
        }

        public bool CanUse()
        {
            return pDevice != null;
        }

        public bool Start()
        {
            bStarted = CanUse();
            SendBlankFrame();
            return bStarted;
        }

        public void Stop()
        {
            bStarted = false;
        }

        public void Dispose()
        {
            Stop();
            pWPFPlayerWindowCallback = null;
        }

        public void ChangeBackgroundType(TFBBackgroundTypesCore BackgroundType)
        {
            this.BackgroundType = BackgroundType;
        }

        public void ChangeFlipType(TFBFlipTypesCore FlipType)
        {
            this.FlipType = FlipType;
        }

        public void DisplayFPS(bool bDisplay)
        {
            FPSDisplayed = bDisplay;
        }

        /// <summary>No Direct3D surface exists: returns a null pointer.</summary>
        public IntPtr GetD3D9SurfacePtr(ref System.Drawing.Size size, ref ulong u64DrawTime)
        {
            return IntPtr.Zero;
        }

        public void SetWPFPlayerWindowCallback(Action<TVideoPacketManaged> pCallback)
        {
            pWPFPlayerWindowCallback = pCallback;
            SendBlankFrame();
        }

        public bool GetDataForWPFPlayerWindow(TVideoPacketManaged pVideoPacket, IntPtr pBuffer, int iStride, int iWidth, int iHeight)
        {
            return CopyBlank(pVideoPacket, pBuffer, iStride, iWidth, iHeight);
        }

        /// <summary>Fills the caller's buffer with a blank (all-zero) frame of the asked size.</summary>
        internal static bool CopyBlank(TVideoPacketManaged pVideoPacket, IntPtr pBuffer, int iStride, int iWidth, int iHeight)
        {
            if (pVideoPacket == null || pBuffer == IntPtr.Zero || iStride < iWidth * 4)
                return false;
            Marshal.Copy(new byte[iStride * iHeight], 0, pBuffer, iStride * iHeight);
            return true;
        }

        /// <summary>Hands the player one blank frame shortly after it is attached, from another thread as a capture would.</summary>
        private void SendBlankFrame()
        {
            var pCallback = pWPFPlayerWindowCallback;
            if (bStarted && pCallback != null)
                Task.Delay(100).ContinueWith(t =>
                {
                    if (bStarted && pWPFPlayerWindowCallback == pCallback)
                        pCallback(new TVideoPacketManaged(
                            pDevice.pFBVideoCaptureDeviceDescriptionCore.FormatWidth(pDevice.i32StreamIndex, pDevice.i32FormatIndex),
                            pDevice.pFBVideoCaptureDeviceDescriptionCore.FormatHeight(pDevice.i32StreamIndex, pDevice.i32FormatIndex)));
                });
        }
    }
}

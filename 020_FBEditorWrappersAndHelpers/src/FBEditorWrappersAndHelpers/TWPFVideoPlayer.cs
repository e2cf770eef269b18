/*
 * Hands decoded video frames from a player to a WPF Image through a single-slot mailbox.
 * OnNewFrameReady, registered as the player's callback by Attach, stores the newest packet under
 * _latestLock, disposes any unread older one and bumps _latestVersion. On each WPF render tick
 * OnUiRendering takes that packet, has the player copy its pixels into a reused WriteableBitmap,
 * shows it and disposes the packet. Detach removes the callback and render hook and frees any
 * pending packet, while GetCurrentImage returns a standalone bitmap snapshot.
 */
using BBLogLibraryCore;

using FBEditorCore;

using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBEditorWrappersAndHelpers
{
    public class TWPFVideoPlayer
    {
        Image pPlayerImage;
        TFBVideoAudioPlayerCore pAudioVideoPlayer = null;
        /// <summary>
        /// Guards _latestPacket and _latestVersion, which OnNewFrameReady writes and OnUiRendering,
        /// Detach and GetCurrentImage read.
        /// </summary>
        private readonly object _latestLock = new object();
        private TVideoPacketManaged _latestPacket = null;
        private int _latestVersion = 0;
        /// <summary>
        /// Version of the last frame drawn; when it equals _latestVersion there is nothing new to
        /// show.
        /// </summary>
        private int _renderedVersion = 0;
        /// <summary>
        /// Kept across frames and replaced only when the frame size changes; it is the bitmap
        /// assigned to pPlayerImage.Source.
        /// </summary>
        WriteableBitmap _reusableBmp = null;
        private bool bDrawingEnabled = true;    // true if drawing is currently enabled
        private bool _isRenderingHooked;        // Subscribé/désabonné à CompositionTarget.Rendering ?
        int iObjectId;                          // To debug with TWPFVideoPlayer multiple instances running

        public bool DrawingEnabled
        {
            set
            {
                bDrawingEnabled = value;
            }
            get
            {
                return bDrawingEnabled;
            }
        }

        public TWPFVideoPlayer( Image pPlayerImage)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                this.pPlayerImage = pPlayerImage;

                /// get GC unique hash code
                iObjectId = RuntimeHelpers.GetHashCode(this);
            }
        }

        /// <summary>
        /// Called when the window gets the keyboard focus
        /// </summary>
        public void Attach(TFBVideoAudioPlayerCore pAudioVideoPlayer)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "ObjectID {0}", iObjectId);

                // Drop old bitmap to be able to bind the size changes
                _reusableBmp = null;

                // Until the next line stores the player, OnNewFrameReady sees a null field and
                // disposes incoming frames rather than queuing them.
                pAudioVideoPlayer.SetWPFPlayerWindowCallback(new TNewFrameReady(OnNewFrameReady));

                this.pAudioVideoPlayer = pAudioVideoPlayer;

                // The Rendering hook is added on the UI thread through a synchronous Invoke, and
                // the flag stops repeated Attach calls from subscribing twice.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!_isRenderingHooked)
                    {
                        CompositionTarget.Rendering += OnUiRendering;
                        _isRenderingHooked = true;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ObjectID {0}, CompositionTarget.Rendering set", iObjectId);
                    }
                });
            }
        }

        private void EnsureReusableBitmap(ref WriteableBitmap _reusableBmp, int w, int h)
        {
            // The ref parameter shadows the field; a new 96-DPI Bgr32 bitmap is created only when
            // none exists or the size or format differ, for example a 1920x1080 frame after
            // 1280x720.
            if (_reusableBmp != null && _reusableBmp.PixelWidth == w && _reusableBmp.PixelHeight == h && _reusableBmp.Format == PixelFormats.Bgr32)
                return;

            _reusableBmp = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
        }

        private void CopyFromPacket(TVideoPacketManaged pkt, WriteableBitmap pBitmap)
        {
            // The player writes pixels straight into the back buffer using its stride, so the
            // bitmap stays locked until the whole frame is marked dirty for WPF to redraw.
            pBitmap.Lock();
            nint pBitmapData = pBitmap.BackBuffer;
            int iStride = pBitmap.BackBufferStride;

            if (pAudioVideoPlayer.GetDataForWPFPlayerWindow(pkt, pBitmapData, iStride, pkt.Width, pkt.Height) == false)
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "GetDataForWPFPlayerWindow error");
            }

            pBitmap.AddDirtyRect(new Int32Rect(0, 0, pkt.Width, pkt.Height));
            pBitmap.Unlock();
        }

        private void OnUiRendering(object sender, EventArgs e)
        {
            // With drawing off, frames still arrive, but each one replaces and disposes the unread
            // previous one.
            if (!bDrawingEnabled) return;

            TVideoPacketManaged pkt = null;
            int head;

            // The packet is taken out under the lock so the producer cannot dispose it, while the
            // slow pixel copy runs after the lock is released.
            lock (_latestLock)
            {
                head = _latestVersion;
                if (head == _renderedVersion || _latestPacket == null)
                    return;

                pkt = _latestPacket;
                _latestPacket = null;
            }

            EnsureReusableBitmap(ref _reusableBmp, pkt.Width, pkt.Height);
            CopyFromPacket(pkt, _reusableBmp);

            // Reassigning Source only when the bitmap object changed, as after a resize, avoids
            // resetting the Image on every frame.
            if (pPlayerImage.Source != _reusableBmp)
                pPlayerImage.Source = _reusableBmp;

            // Records the version seen under the lock; if more frames came during the copy, the
            // next tick finds a newer version and draws again.
            _renderedVersion = head;
            // The renderer took ownership of the packet when it emptied the slot, so it frees it
            // here.
            pkt.Dispose();
        }

        /// <summary>
        /// Called when the window looses the keyboard focus
        /// </summary>
        public void Detach(TFBVideoAudioPlayerCore pAudioVideoPlayer)
        {
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "ObjectID {0}", iObjectId);

                // Clearing the callback first stops new frames before the render hook and pending
                // packet are removed.
                pAudioVideoPlayer.SetWPFPlayerWindowCallback(null);

                // Unset the callback called at each video frame to display it
                // This avoids a crash while closing VLC editor in Windows XP (in the video packed queue flush procedure)
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (_isRenderingHooked)
                    {
                        CompositionTarget.Rendering -= OnUiRendering;
                        _isRenderingHooked = false;
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "ObjectID {0}, CompositionTarget.Rendering cleared", iObjectId);
                    }
                });

                // Free anything not yet free in the VideoPacket queue (to avoid this queue to grow each time the eiditor displays 1 frame, because the Detach method is not called while windows changes state (ex. a promopt opens)
                TVideoPacketManaged pkt;
                // A packet left in the slot would never be rendered or freed once the hook is
                // gone.
                lock (_latestLock)
                {
                    pkt = _latestPacket;
                    _latestPacket = null;
                }
                pkt?.Dispose();

                // With the field null, any frame still arriving through the callback is disposed
                // at once.
                this.pAudioVideoPlayer = null;
            }
        }

        /// <summary>
        /// Takes ownership of each packet: it is either stored as the newest frame or disposed,
        /// never kept alongside another.
        /// </summary>
        public void OnNewFrameReady(TVideoPacketManaged pVideoPacket)
        {
            if (pAudioVideoPlayer == null)
            {
                // Free it to avoid leaks while stopping while frames are sent
                pVideoPacket?.Dispose();
                return;
            }

            TVideoPacketManaged old;

            lock (_latestLock)
            {
                old = _latestPacket;         // non lu, on recyclera
                _latestPacket = pVideoPacket;
                // Each delivery increments the version, so the renderer can tell a new frame from
                // one it already drew.
                _latestVersion++;
            }

            old?.Dispose();                  // jeter non lu si besoin
        }

        public WriteableBitmap GetCurrentImage()
        {
            // Returns a copy of the last drawn bitmap if one exists; with drawing off and a frame
            // pending, that frame is copied instead; otherwise a new 800x600 bitmap is returned
            // rather than null.
            using (new AutoLog(MethodInfo.GetCurrentMethod()))
            {
                WriteableBitmap bmpResult = null;

                lock (_latestLock)
                {
                    if (bDrawingEnabled)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "bDrawingEnabled true");
                        if (_reusableBmp != null)
                        {
                            return _reusableBmp.Clone();
                        }
                        else
                        {
                            BBLog.Warning(MethodInfo.GetCurrentMethod(), "_reusableBmp null");
                            WriteableBitmap nullBmp = null;
                            EnsureReusableBitmap(ref nullBmp, 800, 600);
                            return nullBmp;
                        }
                    }
                    else if (_latestPacket == null)
                    {
                        BBLog.Info(MethodInfo.GetCurrentMethod(), "_latestPacket == null");
                        if (_reusableBmp != null)
                        {
                            return _reusableBmp.Clone();
                        }
                        else
                        {
                            BBLog.Warning(MethodInfo.GetCurrentMethod(), "_reusableBmp null");
                            EnsureReusableBitmap(ref bmpResult,800,600);
                            return bmpResult;
                        }
                    }

                    // The pending packet is read but left in the slot, so the renderer can still
                    // draw it and dispose it later.
                    EnsureReusableBitmap(ref bmpResult, _latestPacket.Width, _latestPacket.Height);

                    CopyFromPacket(_latestPacket, bmpResult);
                }

                return bmpResult;
            }
        }
    }
}

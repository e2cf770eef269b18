/*
 * Shows live video frames in a WPF Image by running a background play thread between a frame
 * source and the UI dispatcher. Attach registers OnNewFrameReady as the callback of either a
 * capture-device preview or a recorder core. That callback queues packets and wakes the thread,
 * which renders only the newest packet through DrawFrame and disposes the rest. Pixels are written
 * into a locked WriteableBitmap's back buffer off the UI thread, while locking, unlocking and
 * swapping the Image source are marshalled synchronously to the dispatcher. Bitmaps replaced on
 * screen are pooled for reuse, and Detach or Dispose unregisters the callback, stops the thread
 * and empties the packet queue.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FBEditorCore;
using FBRecorderCore;

namespace FBRecorderWrappersAndHelpers;

public class TWPFVideoPlayer : IDisposable
{
    /// <summary>
    /// DrawFrame replaces this control's Source with each new frame and reads the previous one back
    /// for reuse.
    /// </summary>
    private Image pPlayerImage;
    /// <summary>
    /// At most one of this and pFBRecorderCore is non-null, since each Attach and Detach clears the
    /// other; DrawFrame and OnNewFrameReady treat both being null as not attached.
    /// </summary>
    private TVideoCaptureDevicePreview pVideoCaptureDevicePreview;
    private TFBRecorderCore pFBRecorderCore;

    /// <summary>
    /// Throws ObjectDisposedException once Dispose has run.
    /// </summary>
    private void CheckDisposed()
    {
        if (_disposed) throw new ObjectDisposedException("TWPFVideoPlayer");
    }

    /// <summary>
    /// Detaches whichever source is attached, checking the recorder core first; the flag makes
    /// repeated calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                if (pFBRecorderCore != null)
                    Detach(pFBRecorderCore);
                else if (pVideoCaptureDevicePreview != null) Detach(pVideoCaptureDevicePreview);
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #region Constructor, destructor

    /// <summary>
    /// Stores the target Image only; no play thread runs until one of the Attach overloads is
    /// called.
    /// </summary>
    public TWPFVideoPlayer(Image pPlayerImage)
    {
        using (new AutoLog(MethodBase.GetCurrentMethod()))
        {
            this.pPlayerImage = pPlayerImage;
        }
    }

    #endregion

    #region Callback for Playing previews

    #region public functions

    /// <summary>
    /// Disposes packets left from an earlier session and resets the stop event so the new thread
    /// does not exit at once, then starts the thread before registering the callback so queued
    /// frames have a consumer. Frames delivered before the field below is set are logged and
    /// dropped by OnNewFrameReady.
    /// </summary>
    public void Attach(TVideoCaptureDevicePreview pVideoCaptureDevicePreview)
    {
        using (new AutoLog(MethodBase.GetCurrentMethod()))
        {
            ClearQueue();

            pStopPlayEvent.Reset();
            pPlayThread = new Thread(PlayThread);
            pPlayThread.Start();

            pVideoCaptureDevicePreview.SetWPFPlayerWindowCallback(OnNewFrameReady);

            this.pVideoCaptureDevicePreview = pVideoCaptureDevicePreview;
            pFBRecorderCore = null;
        }
    }

    /// <summary>
    /// Same sequence as the preview overload, for a recorder core; afterwards the preview field is
    /// cleared so only this source feeds DrawFrame.
    /// </summary>
    public void Attach(TFBRecorderCore pFBRecorderCore)
    {
        using (new AutoLog(MethodBase.GetCurrentMethod()))
        {
            ClearQueue();

            pStopPlayEvent.Reset();
            pPlayThread = new Thread(PlayThread);
            pPlayThread.Start();

            pFBRecorderCore.SetWPFPlayerWindowCallback(OnNewFrameReady);

            this.pFBRecorderCore = pFBRecorderCore;
            pVideoCaptureDevicePreview = null;
        }
    }

    /// <summary>
    /// Unregisters the callback first so no new packets arrive, then stops and joins the play
    /// thread, then disposes whatever packets are still queued.
    /// </summary>
    public void Detach(TVideoCaptureDevicePreview pVideoCaptureDevicePreview)
    {
        using (new AutoLog(MethodBase.GetCurrentMethod()))
        {
            pVideoCaptureDevicePreview.SetWPFPlayerWindowCallback(null);

            if (pPlayThread != null)
            {
                pStopPlayEvent.Set();

                // Ожидание с прокачкой диспетчера, чтобы избежать взаимных блокировок 
                // (когда send-вызов между главным потоком и потоком), -
                // при простом pPlayThread.Join() в главном потоке поток ждал бы Dispatcher.Invoke

                while (!pPlayThread.Join(10))
                    Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }

            // Cleared after the join so a later Detach or Dispose skips waiting.
            pPlayThread = null;

            ClearQueue();

            this.pVideoCaptureDevicePreview = null;
            pFBRecorderCore = null;
        }
    }

    /// <summary>
    /// Mirrors the preview Detach, for a recorder core.
    /// </summary>
    public void Detach(TFBRecorderCore pFBRecorderCore)
    {
        using (new AutoLog(MethodBase.GetCurrentMethod()))
        {
            pFBRecorderCore.SetWPFPlayerWindowCallback(null);

            if (pPlayThread != null)
            {
                pStopPlayEvent.Set();

                // Ожидание с прокачкой диспетчера, чтобы избежать взаимных блокировок 
                // (когда send-вызов между главным потоком и потоком), -
                // при простом pPlayThread.Join() в главном потоке поток ждал бы Dispatcher.Invoke

                while (!pPlayThread.Join(10))
                    Application.Current?.Dispatcher?.Invoke(DispatcherPriority.Background, new Action(() => { }));
            }

            pPlayThread = null;

            ClearQueue();

            pVideoCaptureDevicePreview = null;
            this.pFBRecorderCore = null;
        }
    }

    #endregion

    #region private functions

    /// <summary>
    /// Encodes a bitmap as a single-frame PNG, creating the directory if needed and overwriting an
    /// existing file; argument and I/O errors are shown in a message box and reported as false
    /// rather than thrown.
    /// </summary>
    public static bool SaveWriteableBitmapToPng(WriteableBitmap bitmap, string filePath)
    {
        try
        {
            if (bitmap == null)
                throw new ArgumentNullException("bitmap");

            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty");

            // Создаем директорию, если она не существует
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Создаем PNG кодировщик
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            // Сохраняем файл
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(stream);
            }

            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Error saving image: {exception.Message}", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Bitmaps taken off screen by DrawFrame, offered for reuse by CreateWriteableBitmapAndLock.
    /// </summary>
    private ConcurrentQueue<WriteableBitmap> queueAvailableBitmaps = new();
    /// <summary>
    /// Manual-reset, so it stays signaled until the next Attach resets it; the play thread exits
    /// when it is set.
    /// </summary>
    private ManualResetEvent pStopPlayEvent = new(false);

    /// <summary>
    /// Runs on the play thread: gets a locked bitmap, lets the attached source write pixels
    /// straight into its back buffer, unlocks it, then swaps it into the Image. A failed
    /// GetDataForWPFPlayerWindow is logged but the bitmap is still shown. Each frame makes three
    /// synchronous dispatcher calls, which is why Detach pumps the dispatcher while joining.
    /// </summary>
    public void DrawFrame(TVideoPacketManaged pVideoPacket)
    {
        if (pVideoCaptureDevicePreview == null && pFBRecorderCore == null)
        {
            BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(),
                "(pVideoCaptureDevicePreview == null) && (pFBRecorderCore == null)");
            return;
        }

        var iWidth = pVideoPacket.Width;
        var iHeight = pVideoPacket.Height;

        // Fixed 96 DPI and Bgra32 match what the reuse check compares, so pooled bitmaps fit while
        // frame size stays the same; a 1920-pixel-wide frame gets a stride of 7680 bytes at 4
        // bytes per pixel.
        var pBitmap = CreateWriteableBitmapAndLock(iWidth, iHeight, 96, 96, PixelFormats.Bgra32, out var pBuffer,
            out var iStride);

        if (pVideoCaptureDevicePreview != null)
            if (!pVideoCaptureDevicePreview.GetDataForWPFPlayerWindow(pVideoPacket, pBuffer, iStride, iWidth, iHeight))
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(),
                    "pVideoCaptureDevicePreview.GetDataForWPFPlayerWindow error");

        if (pFBRecorderCore != null)
            if (!pFBRecorderCore.GetDataForWPFPlayerWindow(pVideoPacket, pBuffer, iStride, iWidth, iHeight))
                BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(),
                    "pFBRecorderCore.GetDataForWPFPlayerWindow error");

        UnlockWriteableBitmap(pBitmap, iWidth, iHeight);

        // The previous Source goes into the pool only after it is off screen, so a recycled bitmap
        // is one no longer displayed.
        Application.Current?.Dispatcher?.Invoke(new Action(() =>
        {
            var pOldBitmap = (WriteableBitmap)pPlayerImage.Source;
            pPlayerImage.Source = pBitmap;
            if (pOldBitmap != null) queueAvailableBitmaps.Enqueue(pOldBitmap);
        }));
    }

    #endregion

    #region Events handlers

    /// <summary>
    /// Packets from the source callback, consumed by the play thread; each dequeued packet is
    /// disposed either there or in ClearQueue.
    /// </summary>
    private ConcurrentQueue<TVideoPacketManaged> queueAvailableVideoPackets = new();
    /// <summary>
    /// Auto-reset: several Sets before a wait wake the thread once, which suffices because the
    /// thread drains the whole queue.
    /// </summary>
    private AutoResetEvent pNewFrameEvent = new(false);

    /// <summary>
    /// Invoked through the callback registered in Attach; it only enqueues and signals, so the
    /// callback returns without waiting for rendering.
    /// </summary>
    public void OnNewFrameReady(TVideoPacketManaged pVideoPacket)
    {
        if (pVideoCaptureDevicePreview == null && pFBRecorderCore == null)
        {
            BBLogLibraryCore.BBLog.Error(MethodBase.GetCurrentMethod(),
                "(pVideoCaptureDevicePreview == null) && (pFBRecorderCore == null)");
            return;
        }

        queueAvailableVideoPackets.Enqueue(pVideoPacket);

        pNewFrameEvent.Set();
    }

    private Thread pPlayThread;

    /// <summary>
    /// Tries one pooled bitmap and keeps it if size, DPI and format match, otherwise drops it and
    /// creates a new one. Locking happens on the dispatcher thread, which owns the bitmap. The
    /// back-buffer pointer and stride pass through locals because a lambda cannot assign out
    /// parameters.
    /// </summary>
    private WriteableBitmap CreateWriteableBitmapAndLock(int pixelWidth, int pixelHeight, double dpiX, double dpiY,
        PixelFormat pixelFormat, out nint pBuffer, out int iStride)
    {
        WriteableBitmap pBitmap = null;
        nint pBufferLocal = 0;
        int iStrideLocal = 0;

        if (queueAvailableBitmaps.Count > 0)
            if (queueAvailableBitmaps.TryDequeue(out pBitmap))
            {
                // Если это bitmap нужного размера, просто выделяем буфер
                Application.Current?.Dispatcher?.Invoke(new Action(() =>
                {
                    if (pBitmap.PixelWidth == pixelWidth && pBitmap.PixelHeight == pixelHeight &&
                        pBitmap.DpiX == dpiX && pBitmap.DpiY == dpiY && pBitmap.Format == pixelFormat)
                    {
                        pBitmap.Lock();
                        pBufferLocal = pBitmap.BackBuffer;
                        iStrideLocal = pBitmap.BackBufferStride;
                    }
                    else
                    {
                        pBitmap = null;
                    }
                }));
            }

        if (pBitmap == null)
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                pBitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpiX, dpiY, pixelFormat, null);
                pBitmap.Lock();
                pBufferLocal = pBitmap.BackBuffer;
                iStrideLocal = pBitmap.BackBufferStride;
            }));

        pBuffer = pBufferLocal;
        iStride = iStrideLocal;

        return pBitmap;
    }

    /// <summary>
    /// Marks the whole frame dirty so WPF re-renders it, then releases the lock taken in
    /// CreateWriteableBitmapAndLock.
    /// </summary>
    private void UnlockWriteableBitmap(WriteableBitmap pBitmap, int iWidth, int iHeight)
    {
        Application.Current?.Dispatcher?.Invoke(new Action(() =>
        {
            pBitmap.AddDirtyRect(new Int32Rect(0, 0, iWidth, iHeight));
            pBitmap.Unlock();
        }));
    }

    /// <summary>
    /// Waits up to 100 ms for stop or a new frame; stop returns, while a new frame or a timeout
    /// both fall through to drain the queue.
    /// </summary>
    private void PlayThread()
    {
        using (new AutoLog(MethodBase.GetCurrentMethod()))
        {
            BBLogLibraryCore.BBLog.SetThreadName("TWPFVideoPlayer.PlayThread");

            while (true)
            {
                var eventsToWaitAsArray = new EventWaitHandle[] { pStopPlayEvent, pNewFrameEvent };
                var iEventFired = WaitHandle.WaitAny(eventsToWaitAsArray, 100);
                switch (iEventFired)
                {
                    case 0: //pStopPlayEvent
                        BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "pStopPlayEvent is signaled");
                        return;
                }

                while (queueAvailableVideoPackets.Count > 0)
                {
                    TVideoPacketManaged pVideoPacket = null;
                    if (queueAvailableVideoPackets.TryDequeue(out pVideoPacket))
                    {
                        DrawFrame(pVideoPacket);
                        pVideoPacket.Dispose();
                    }

                    // More than two packets left after drawing one means frames arrive faster than
                    // they are drawn, which is logged.
                    if (queueAvailableVideoPackets.Count > 2)
                        BBLogLibraryCore.BBLog.Warning(MethodBase.GetCurrentMethod(), "queueAvailableVideoPackets.Count {0} > 2", queueAvailableVideoPackets.Count);

                    // Disposes all but the newest packet, so the outer loop draws only the latest
                    // frame; with four queued, three are discarded and the fourth is drawn next.
                    while (queueAvailableVideoPackets.Count > 1)
                    {
                        queueAvailableVideoPackets.TryDequeue(out pVideoPacket); // Очищаем очередь, оставляя только последний
                        pVideoPacket.Dispose();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disposes every queued packet, so no packet from a previous session is drawn after Attach or
    /// left behind by Detach.
    /// </summary>
    private void ClearQueue()
    {
        while (queueAvailableVideoPackets.Count > 0)
        {
            TVideoPacketManaged pVideoPacket = null;
            if (queueAvailableVideoPackets.TryDequeue(out pVideoPacket)) pVideoPacket.Dispose();
        }
    }

    /// <summary>
    /// Set by Dispose(bool), which uses it so disposal runs once; CheckDisposed throws when it is
    /// set.
    /// </summary>
    private bool _disposed;

    #endregion

    #endregion
}

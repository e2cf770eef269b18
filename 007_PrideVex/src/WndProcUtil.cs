/*
 * Hooks a WPF window's native message loop and turns chosen Windows messages into .NET events:
 * clipboard changes, session lock and unlock, display and DPI changes, global hotkeys, and arrival
 * or removal of capture device interfaces. The constructor attaches WndProc to the window's
 * HwndSource. WndProc sends each message to a private On... method, which raises the matching
 * event when there are subscribers. Clipboard, session and device notices are registered lazily:
 * the first subscriber turns registration on, the last one to leave turns it off, and a handle or
 * flag field records the current state. Dispose turns all three off, and the small EventArgs
 * classes at the end carry the payloads.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PrideVex
{
    public class WndProcUtil : IDisposable
    {
        /// <summary>
        /// True while session notifications are registered for this window. It stops registering or
        /// unregistering twice.
        /// </summary>
        bool registeredSessionEvents;
        /// <summary>
        /// Kept so every native call below can get the window handle through EnsureHandle whenever
        /// it needs it.
        /// </summary>
        WindowInteropHelper interopHelper;

        public WndProcUtil(Window window)
        {
            this.interopHelper = new WindowInteropHelper(window);

            // EnsureHandle creates the native window if it does not exist yet, so the hook can be
            // attached before the window is shown.
            var source = HwndSource.FromHwnd(this.interopHelper.EnsureHandle());
            source.AddHook(WndProc);
        }

        /// <summary>
        /// Each disable call checks its own state first, so Dispose does nothing harmful for a
        /// feature that was never turned on or is already off.
        /// </summary>
        public void Dispose()
        {
            this.EnableRaisingClipboardEvents(false);
            this.EnableRaisingSessionEvents(false);
            this.RegisterDeviceNotification(false);
        }

        /// <summary>
        /// Handle returned by device notification registration. Zero means not registered.
        /// </summary>
        IntPtr notificationHandle = IntPtr.Zero;

        #region Clipboard listener +
        /// <summary>
        /// Next window in the clipboard viewer chain. A non-zero value marks this window as joined,
        /// and WndProc forwards chain messages to it.
        /// </summary>
        IntPtr clipboardViewerNext = IntPtr.Zero;

        protected void EnableRaisingClipboardEvents(bool enable)
        {
            if (enable)
            {
                // Joins the chain only when not already joined, so a second enable does not insert
                // the window twice.
                if (clipboardViewerNext == IntPtr.Zero)
                    this.clipboardViewerNext = BBUtils.SetClipboardViewer(this.interopHelper.EnsureHandle());
            }
            else
            {
                if (clipboardViewerNext != IntPtr.Zero)
                {
                    // Leaving tells the system which window followed this one, so the chain stays
                    // linked around it.
                    BBUtils.ChangeClipboardChain(this.interopHelper.EnsureHandle(), clipboardViewerNext);
                    clipboardViewerNext = IntPtr.Zero;
                }
            }
        }

        event EventHandler<EventArgs> _ClipboardChanged;
        public event EventHandler<EventArgs> ClipboardChanged
        {
            add
            {
                // The first subscriber triggers joining the clipboard chain.
                if (this._ClipboardChanged == null)
                {
                    EnableRaisingClipboardEvents(true);
                }
                this._ClipboardChanged += value;
            }
            remove
            {
                this._ClipboardChanged -= value;
                // Once the last handler is removed, the window leaves the chain so it stops
                // receiving clipboard messages.
                if (this._ClipboardChanged == null)
                {
                    EnableRaisingClipboardEvents(false);
                }
            }
        }

        void OnClipboardChanged()
        {
            if (_ClipboardChanged != null)
                _ClipboardChanged(this, new EventArgs());
        }
        #endregion -

        #region Session Changes +

        protected void EnableRaisingSessionEvents(bool enable)
        {
            if (enable)
            {
                if (registeredSessionEvents == false)
                {
                    // Asks only for lock and unlock notices of the current session.
                    BBUtils.WTSRegisterSessionNotification(this.interopHelper.EnsureHandle(), BBUtils.NOTIFY_FOR_THIS_SESSION);
                    this.registeredSessionEvents = true;
                }
            }
            else
            {
                if (registeredSessionEvents)
                {
                    BBUtils.WTSUnRegisterSessionNotification(this.interopHelper.EnsureHandle());
                    this.registeredSessionEvents = false;
                }
            }
        }

        public event EventHandler<EventArgs> DisplayChanged;
        void OnDisplayChange()
        {
            if (DisplayChanged != null)
                DisplayChanged(this, new EventArgs());
        }

        public event EventHandler<DpiChangedEventArgs> DpiChanged;
        void OnDpiChanged(int dpi)
        {
            if (DpiChanged != null)
                DpiChanged(this, new DpiChangedEventArgs(dpi));
        }

        /// <summary>
        /// Registers for WM_DEVICECHANGE notices about device interfaces in the capture class set
        /// in the filter. The filter struct is marshalled into unmanaged memory because
        /// registration takes a pointer.
        /// </summary>
        void RegisterDeviceNotification(bool enable)
        {
            if (enable)
            {
                if (notificationHandle == IntPtr.Zero)
                {
                    BBUtils.DEV_BROADCAST_DEVICEINTERFACE deviceInterface = new BBUtils.DEV_BROADCAST_DEVICEINTERFACE();
                    deviceInterface.dbcc_devicetype = BBUtils.DBT_DEVTYP_DEVICEINTERFACE;
                    deviceInterface.dbcc_classguid = BBUtils.KSCATEGORY_CAPTURE;
                    deviceInterface.dbcc_reserved = 0;
                    deviceInterface.dbcc_name = null;
                    // Set before allocating, because this value both sizes the unmanaged block and
                    // fills the header's own size field.
                    deviceInterface.dbcc_size = Marshal.SizeOf(deviceInterface);
                    IntPtr devicePtr = Marshal.AllocHGlobal(deviceInterface.dbcc_size);
                    Marshal.StructureToPtr(deviceInterface, devicePtr, true);

                    this.notificationHandle = BBUtils.RegisterDeviceNotification(this.interopHelper.EnsureHandle(), devicePtr, BBUtils.DeviceNotifyFlags.WindowHandle);
                }
            }
            else
            {
                if (notificationHandle != IntPtr.Zero)
                {
                    BBUtils.UnregisterDeviceNotification(notificationHandle);
                    notificationHandle = IntPtr.Zero;
                }
            }
        }
        event EventHandler<VideoCaptureDeviceNotificationEventArgs> _VideoCaptureDeviceNotification;
        public event EventHandler<VideoCaptureDeviceNotificationEventArgs> VideoCaptureDeviceNotification
        {
            add
            {
                if (this._VideoCaptureDeviceNotification == null)
                {
                    // The first subscriber starts device registration, and removing the last one
                    // below stops it.
                    RegisterDeviceNotification(true);
                }
                this._VideoCaptureDeviceNotification += value;
            }
            remove
            {
                this._VideoCaptureDeviceNotification -= value;
                if (this._VideoCaptureDeviceNotification == null)
                {
                    RegisterDeviceNotification(false);
                }
            }
        }
        void OnVideoCaptureDeviceNotification(VideoCaptureDeviceNotificationType type, string name)
        {
            if (this._VideoCaptureDeviceNotification!= null)
            {
                this._VideoCaptureDeviceNotification(this, new VideoCaptureDeviceNotificationEventArgs(type, name));
            }
        }
        event EventHandler<SessionNotificationEventArgs> _SessionChanged;
        public event EventHandler<SessionNotificationEventArgs> SessionChanged
        {
            add
            {
                if (this._SessionChanged == null)
                {
                    // The first subscriber registers for session notices, and removing the last
                    // one below unregisters.
                    EnableRaisingSessionEvents(true);
                }
                this._SessionChanged += value;
            }
            remove
            {
                this._SessionChanged -= value;
                if (this._SessionChanged == null)
                {
                    EnableRaisingSessionEvents(false);
                }
            }
        }
        void OnSessionLock()
        {
            if (_SessionChanged != null)
                _SessionChanged(this, new SessionNotificationEventArgs(SessionNotification.Lock));
        }

        void OnSessionUnLock()
        {
            if (_SessionChanged != null)
                _SessionChanged(this, new SessionNotificationEventArgs(SessionNotification.Unlock));
        }

        #endregion -

        /// <summary>
        /// Leaves handled false and returns zero for every message, so WPF still does its default
        /// processing after these events are raised.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
            case BBUtils.WM_WTSSESSION_CHANGE:
                {
                    // wParam carries the reason for the session change. Only lock and unlock
                    // become events, and other reasons are ignored.
                    if (wParam.ToInt32() == BBUtils.WTS_SESSION_LOCK )
                    {
                        this.OnSessionLock();
                    }
                    else if(wParam.ToInt32() == BBUtils.WTS_SESSION_UNLOCK)
                    {
                        this.OnSessionUnLock();
                    }
                }
                break;
            case BBUtils.WM_DRAWCLIPBOARD:
                {
                    // ---- Clipboard Changed ----
                    this.OnClipboardChanged();
                    // A member of the chain must pass WM_DRAWCLIPBOARD on, or windows later in the
                    // chain stop seeing clipboard changes.
                    if (this.clipboardViewerNext != IntPtr.Zero)
                    {
                        BBUtils.SendMessage(this.clipboardViewerNext, (uint)msg, wParam, lParam); // Pass the message to the next window in clipboard chain
                    }
                }
                break;
            case BBUtils.WM_CHANGECBCHAIN:
                {
                    // ---- Clipboard Chain Changed ----
                    if (wParam == this.clipboardViewerNext)
                    {
                        // The window leaving the chain is the one this window forwards to. wParam
                        // names it and lParam is its successor, so this window links past it
                        // instead of forwarding.
                        this.clipboardViewerNext = lParam;      // Bypass this control
                    }
                    else
                    {
                        // The removal concerns a window further down the chain, so the message is
                        // passed along for that window to handle.
                        if (this.clipboardViewerNext != IntPtr.Zero)
                        {
                            BBUtils.SendMessage(this.clipboardViewerNext, (uint)msg, wParam, lParam); // Pass the message to the next window in clipboard chain
                        }
                    }
                }
                break;
            case BBUtils.WM_DISPLAYCHANGE:
                this.OnDisplayChange();
                break;
            case BBUtils.WM_DPICHANGED:
                // The low word of wParam holds the horizontal DPI. For example, wParam 0x00900090
                // gives 0x90 = 144.
                int dpi = wParam.ToInt32() & 0xffff;
                this.OnDpiChanged(dpi);
                break;

            case BBUtils.WM_HOTKEY:
                // wParam is the id given to RegisterHotkey, which lets handlers tell which
                // registration was pressed.
                this.OnHotkeyPressed(wParam.ToInt32());
                break;
            case BBUtils.WM_DEVICECHANGE:
                switch ((int)wParam)
                {
                case BBUtils.DBT_DEVICEARRIVAL:
                    // Offset 4 skips the header's size field to read its device type. Only
                    // device-interface broadcasts are read into the struct, and other device types
                    // are ignored.
                    if (lParam != IntPtr.Zero && Marshal.ReadInt32(lParam, 4) == BBUtils.DBT_DEVTYP_DEVICEINTERFACE)
                    {
                        BBUtils.DEV_BROADCAST_DEVICEINTERFACE dev = (BBUtils.DEV_BROADCAST_DEVICEINTERFACE)
                                Marshal.PtrToStructure(lParam, typeof(BBUtils.DEV_BROADCAST_DEVICEINTERFACE));
                        this.OnVideoCaptureDeviceNotification(VideoCaptureDeviceNotificationType.Added, dev.dbcc_name);
                    }
                    break;
                case BBUtils.DBT_DEVICEREMOVECOMPLETE:
                    if (lParam != IntPtr.Zero && Marshal.ReadInt32(lParam, 4) == BBUtils.DBT_DEVTYP_DEVICEINTERFACE)
                    {
                        BBUtils.DEV_BROADCAST_DEVICEINTERFACE dev = (BBUtils.DEV_BROADCAST_DEVICEINTERFACE)
                                Marshal.PtrToStructure(lParam, typeof(BBUtils.DEV_BROADCAST_DEVICEINTERFACE));
                        this.OnVideoCaptureDeviceNotification(VideoCaptureDeviceNotificationType.Removed, dev.dbcc_name);
                    }
                    break;
                }
                break;
            }
            return IntPtr.Zero;
        }

        #region HotKeys

        /// <summary>
        /// Maps WPF modifiers onto native modifier bits: Alt 0x1, Control 0x2, Shift 0x4. For
        /// example, Ctrl+Shift gives fs = 0x6. The Windows modifier is not mapped, so it is
        /// dropped. The result is whatever the native registration reports.
        /// </summary>
        public bool RegisterHotkey(int id, BBKeyGesture hotkey)
        {
            uint fs = 0;

            if (hotkey.Modifiers.HasFlag(ModifierKeys.Control))
                fs |= 0x2;
            if (hotkey.Modifiers.HasFlag(ModifierKeys.Shift))
                fs |= 0x4;
            if (hotkey.Modifiers.HasFlag(ModifierKeys.Alt))
                fs |= 0x1;

            return BBUtils.RegisterHotKey(this.interopHelper.EnsureHandle(), id, fs, hotkey.VKey);
        }

        /// <summary>
        /// The id must match the one used in RegisterHotkey for the same window.
        /// </summary>
        public bool UnregisterHotkey(int id)
        {
            return BBUtils.UnregisterHotKey(this.interopHelper.EnsureHandle(), id);
        }

        public event EventHandler<HotkeyEventArgs> HotkeyPressed;
        private void OnHotkeyPressed(int id)
        {
            if (this.HotkeyPressed != null)
            {
                HotkeyPressed(this, new HotkeyEventArgs(id));
            }
        }

        #endregion
    }
    public class SessionNotificationEventArgs : EventArgs
    {
        private SessionNotification _notification;
        private DateTime _timestamp;

        public SessionNotificationEventArgs(SessionNotification notification)
        {
            this._notification = notification;
            // Local time when the args are built, which is when WndProc raised the event.
            this._timestamp = DateTime.Now;
        }

        public SessionNotification Notification
        {
            get { return _notification; }
        }

        public DateTime TimeStamp
        {
            get { return _timestamp; }
        }

    }
    public class HotkeyEventArgs : EventArgs
    {
        public HotkeyEventArgs(int id)
        {
            this.Id = id;
        }

        public int Id { get; private set; }
    }
    public class DpiChangedEventArgs : EventArgs
    {
        public DpiChangedEventArgs(int dpi)
        {
            this.Dpi = dpi;
        }

        public int Dpi { get; private set; }
    }
    /// <summary>
    /// Name is taken from dbcc_name in the broadcast, the string that identifies the device
    /// interface that arrived or was removed.
    /// </summary>
    public class VideoCaptureDeviceNotificationEventArgs : EventArgs
    {
        public VideoCaptureDeviceNotificationEventArgs(VideoCaptureDeviceNotificationType type, string name)
        {
            this.Type = type;
            this.Name = name;
        }

        public VideoCaptureDeviceNotificationType Type { get; private set; }
        public string Name { get; private set; }
    }
}

/*
 * Covers the whole desktop with an overlay that highlights the top-level window of another process
 * under the cursor and reports the user's pick. Once loaded it registers for background raw
 * keyboard and mouse input and hooks WndProc, which does all the work: cursor movement finds the
 * window under the cursor, walks up to its top-level ancestor, measures it and sizes brdSelection
 * around it, while a left click raises the Action event with that window's pixel rect and ESC
 * raises it with null. Cache fields skip work when the cursor, window or rect is unchanged,
 * brdTitle follows the cursor, and the window closes only through DoClose.
 */
using PrideVex;
using BBCustomControlsNew;
using BBLogLibraryCore;

using NorvoFenNew;
using FBUtils;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

// For Screen and Point
using System.Windows.Forms;
using P = System.Drawing;

namespace FBProRecorderUI
{
    public partial class WindowFrame : Window
    {
        /// <summary>
        /// Bubbling routed event exposed as Action; its WindowRect carries the picked window's
        /// bounds in screen pixels, or null when ESC was pressed.
        /// </summary>
        public static readonly RoutedEvent ActionEvent = EventManager.RegisterRoutedEvent("Action", RoutingStrategy.Bubble, typeof(ActionHandler), typeof(WindowFrame));

        public class ActionEventArgs : RoutedEventArgs
        {
            public Int32Rect? WindowRect { get; private set; }
            public ActionEventArgs(RoutedEvent id, Int32Rect? windowRect) : base(id)
            {
                WindowRect = windowRect;
            }
        }

        public delegate void ActionHandler(object sender, ActionEventArgs e);
        public event ActionHandler Action
        {
            add { AddHandler(ActionEvent, value); }
            remove { RemoveHandler(ActionEvent, value); }
        }
        private void RaiseActionEvent(Int32Rect? windowRect)
        {
            var eventArgs = new ActionEventArgs(ActionEvent, windowRect);
            RaiseEvent(eventArgs);
        }

        private MainWindow mainWindow { get { return System.Windows.Application.Current.MainWindow as MainWindow; } }

        /// <summary>
        /// WPF-unit bounds of the whole desktop, set by UpdateSize; the window is placed at this
        /// rect, and every cursor or window position turned into a margin has its Left and Top
        /// subtracted.
        /// </summary>
        private Rect desktopRect;
        /// <summary>
        /// These fields cache the last cursor point, the window first found under it, its top-level
        /// ancestor and that ancestor's pixel rect, so WndProc repeats work only when one of them
        /// changes.
        /// </summary>
        private BBUtils.POINT? lastMousePnt = null;
        private IntPtr lastWnd = IntPtr.Zero;
        private IntPtr lastParentWnd = IntPtr.Zero;
        private BBUtils.RECT? lastWndRect = null;
        /// <summary>
        /// Set only by DoClose; until then Window_Closing cancels every close request.
        /// </summary>
        private bool allowClose;

        public WindowFrame()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Title = FBConst.AppNameFriendly;
            // Called from the constructor so the window already spans the desktop before it is
            // shown.
            UpdateSize();

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void UpdateSize()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            desktopRect = mainWindow.GetDesktopRectInWpf();

            Left = desktopRect.Left;
            Top = desktopRect.Top;
            Width = desktopRect.Width;
            Height = desktopRect.Height;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var hWnd = new WindowInteropHelper(this).Handle;
            var style = (int)BBUtils.GetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_STYLE);
            // Stop menu from appearing for the window.
            style &= ~0x00080000; //WS_SYSMENU
            BBUtils.SetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_STYLE, new IntPtr(style));

            // Set the Extended window style to allow click-through
            var exStyle = (int)BBUtils.GetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE);
            exStyle |= (int)BBUtils.ExtendedWindowStyles.WS_EX_TRANSPARENT;
            // The tool window style keeps this overlay off the taskbar and the Alt+Tab list.
            exStyle |= (int)BBUtils.ExtendedWindowStyles.WS_EX_TOOLWINDOW;
            BBUtils.SetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE, new IntPtr(exStyle));

            // Register Raw input for keyboard and mouse messages
            var devices = new BBUtils.RAWINPUTDEVICE[2];
            devices[0].Usage = BBUtils.HIDUsage.HID_USAGE_GENERIC_KEYBOARD;
            devices[0].UsagePage = BBUtils.HIDUsagePage.HID_USAGE_PAGE_GENERIC;
            // RIDEV_INPUTSINK makes the system deliver WM_INPUT to this window even when it is not
            // in the foreground, which is how moves and clicks over other applications are seen
            // here.
            devices[0].Flags = BBUtils.RawInputDeviceFlags.RIDEV_INPUTSINK;
            devices[0].WindowHandle = hWnd;
            devices[1].Usage = BBUtils.HIDUsage.HID_USAGE_GENERIC_MOUSE;
            devices[1].UsagePage = BBUtils.HIDUsagePage.HID_USAGE_PAGE_GENERIC;
            devices[1].Flags = BBUtils.RawInputDeviceFlags.RIDEV_INPUTSINK;
            devices[1].WindowHandle = hWnd;
            // A failure is only logged; no WM_INPUT then arrives here, so nothing is highlighted
            // or reported.
            if (!BBUtils.RegisterRawInputDevices(devices, devices.Length, Marshal.SizeOf(typeof(BBUtils.RAWINPUTDEVICE))))
            {
                BBLog.Error(MethodInfo.GetCurrentMethod(), "RegisterRawInputDevices returned false");
            }
            var source = HwndSource.FromHwnd(hWnd);
            // WndProc sees every message to this window, acts only on WM_INPUT and never sets
            // handled, so WPF still processes each message as usual.
            source.AddHook(WndProc);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == (int)BBUtils.Msgs.WM_INPUT)
            {               
                var raw = new BBUtils.RAWINPUT();
                int size = Marshal.SizeOf(typeof(BBUtils.RAWINPUT));
                // size starts at the full RAWINPUT size so the whole packet is copied into raw; a
                // result of -1 means the read failed and is logged below.
                if (BBUtils.GetRawInputData(lParam, BBUtils.RawInputCommand.RID_INPUT, ref raw, ref size, Marshal.SizeOf(typeof(BBUtils.RAWINPUTHEADER))) != -1)
                {
                    if (raw.Header.Type == BBUtils.RawInputType.RIM_TYPEKEYBOARD && raw.Data.Keyboard.VKey == 27) // keyboard ESC
                    {
                        RaiseActionEvent(null);
                    }
                    if (raw.Header.Type == BBUtils.RawInputType.RIM_TYPEMOUSE)
                    {
                        // Only relative motion counts as a move; packets carrying just a button
                        // change have zero deltas and go straight to the button check.
                        if (raw.Data.Mouse.lLastX != 0 || raw.Data.Mouse.lLastY != 0) // mouse move
                        {
                            var pnt = BBUtils.GetCursorPos();                            
                            // The same-point check skips the window lookup when raw motion did not
                            // move the cursor, for example when it is pinned at a screen edge.
                            if (!lastMousePnt.HasValue || (lastMousePnt.Value != pnt))
                            {
                                lastMousePnt = pnt;
                                                                                                                              
                                var wnd = BBUtils.WindowFromPhysicalPoint(pnt);
                                // lastWnd keeps the window first found under the cursor, before
                                // the parent walk below replaces wnd, so moving within the same
                                // child window skips all further work.
                                if (wnd != lastWnd)
                                {
                                    lastWnd = wnd;
                                    var proceed = true;
                                    uint threadProcessId;
                                    BBUtils.GetWindowThreadProcessId(wnd, out threadProcessId);
                                    // Only windows owned by another process are highlighted; a
                                    // window of this process leaves proceed true and clears the
                                    // selection below.
                                    if (threadProcessId != System.Diagnostics.Process.GetCurrentProcess().Id)
                                    {
                                        var desktopWnd = BBUtils.GetDesktopWindow();
                                        var isDesktop = false;
                                        var isFullscreenDesktop = false;
                                        IntPtr parentWnd;
                                        // Walks up to the top-level window, the last ancestor
                                        // before the desktop window. A SHELLDLL_DefView directly
                                        // under a WorkerW marks the desktop background, and any
                                        // other class in between clears both flags, so only the
                                        // last ancestors reached decide them.
                                        while ((parentWnd = BBUtils.GetAncestor(wnd, BBUtils.GetAncestorFlags.GetParent)) != IntPtr.Zero && parentWnd != desktopWnd)
                                        {
                                            wnd = parentWnd;
                                            var wndClass = BBUtils.GetClassName(wnd);
                                            if (wndClass == "SHELLDLL_DefView")
                                                isDesktop = true;
                                            else if (wndClass == "WorkerW" && isDesktop)
                                                isFullscreenDesktop = true;
                                            else
                                            {
                                                isDesktop = false;
                                                isFullscreenDesktop = false;
                                            }
                                        }
                                        // Re-measures only when the top-level window changes;
                                        // hovering different children of the same window keeps the
                                        // current highlight.
                                        if (wnd != lastParentWnd)
                                        {
                                            lastParentWnd = wnd;
                                            var rect = BBUtils.RECT.Empty;
                                            if (isFullscreenDesktop) // Get the screen return by GetWindowRect() is not correct when desktop is busy loading, so use Screen.FromPoint() instead
                                            {
                                                var scr = Screen.FromPoint(new P::Point(pnt.X, pnt.Y));
                                                if (scr != null)
                                                    rect = new BBUtils.RECT(scr.Bounds.Left, scr.Bounds.Top, scr.Bounds.Right, scr.Bounds.Bottom);
                                            }
                                            if (rect.IsEmpty)
                                            {
                                                // DWM extended frame bounds leave out the invisible
                                                // resize border; a nonzero, failed result falls back
                                                // to GetWindowRect.
                                                if (BBUtils.DwmGetWindowAttribute(wnd, BBUtils.DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS, ref rect, Marshal.SizeOf(typeof(BBUtils.RECT))) != 0)
                                                    rect = BBUtils.GetWindowRect(wnd);
                                            }
                                            // Only a changed rect updates the selection border, so
                                            // the same bounds are not laid out again.
                                            if (!lastWndRect.HasValue || lastWndRect.Value != rect)
                                            {
                                                var maximized = BBUtils.IsWindowMaximized(wnd);
                                                Screen scr;
                                                if (maximized) // Get the taskbar out of the way by centering screen on full rect and clipping to working area
                                                    scr = Screen.FromPoint(new P::Point(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2));
                                                else
                                                    scr = Screen.FromPoint(new P::Point(rect.Left, rect.Top));
                                                if (scr == null)
                                                    scr = Screen.PrimaryScreen;
                                                // Example: a window maximized on a 1920x1080 screen
                                                // may report -8,-8 to 1928,1048; its centre 960,520
                                                // picks that screen, and clipping to a working area
                                                // of 0,0 to 1920,1040 gives 0,0 to 1920,1040, clear
                                                // of a bottom taskbar.
                                                if (maximized)
                                                {
                                                    rect.Left = Math.Max(rect.Left, scr.WorkingArea.Left);
                                                    rect.Top = Math.Max(rect.Top, scr.WorkingArea.Top);
                                                    rect.Right = Math.Min(rect.Right, scr.WorkingArea.Right);
                                                    rect.Bottom = Math.Min(rect.Bottom, scr.WorkingArea.Bottom);
                                                }
                                                // lastWndRect keeps the clipped pixel rect, which a
                                                // later click reports, while the border gets the WPF
                                                // conversion below.
                                                lastWndRect = rect;
                                                // PixelsToWPF converts using the chosen screen, then
                                                // the desktop origin is subtracted because the
                                                // border's margin is relative to this window, which
                                                // starts at desktopRect.
                                                var r = BBUtils.PixelsToWPF(scr, new Rect(rect.Left, rect.Top, rect.Width, rect.Height));
                                                r.Offset(-desktopRect.Left, -desktopRect.Top);
                                                brdSelection.Margin = new Thickness(r.Left, r.Top, 0, 0);
                                                brdSelection.Width = r.Width;
                                                brdSelection.Height = r.Height;
                                            }
                                        }
                                        // proceed is cleared for any other process's window
                                        // whether or not the highlight changed, so the reset below
                                        // runs only for this process's windows.
                                        proceed = false;

                                    }
                                    if (proceed)
                                    {
                                        // Clearing both caches hides the border and makes a return
                                        // to the same external window measure it afresh; a click
                                        // in the meantime reports nothing.
                                        if (lastParentWnd != IntPtr.Zero || lastWndRect.HasValue)
                                        {
                                            lastParentWnd = IntPtr.Zero;
                                            lastWndRect = null;
                                            brdSelection.Width = 0;
                                            brdSelection.Height = 0;
                                        }
                                    }
                                }
                                // The title moves on every real cursor move, even when the window
                                // under it has not changed.
                                UpdateTitlePos(pnt);
                            }
                        }
                        // Checked for every mouse packet, with or without movement; a click
                        // reports the last highlighted rect in screen pixels and does nothing if
                        // no window is highlighted.
                        if ((raw.Data.Mouse.usButtonFlags & BBUtils.RawMouseButtonFlags.RI_MOUSE_LEFT_BUTTON_DOWN) == BBUtils.RawMouseButtonFlags.RI_MOUSE_LEFT_BUTTON_DOWN) // mouse left button
                        {
                            if (lastWndRect.HasValue)
                            {
                                RaiseActionEvent(new Int32Rect(lastWndRect.Value.Left, lastWndRect.Value.Top, lastWndRect.Value.Width, lastWndRect.Value.Height));
                            }
                        }
                    }
                }
                else
                {
                    BBLog.ErrorV(MethodInfo.GetCurrentMethod(), "GetRawInputData returned -1");
                }
            }            
            return IntPtr.Zero;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");            
            e.Cancel = !allowClose;                        
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Closes once; later calls do nothing because allowClose is already true.
        /// </summary>
        public void DoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (!allowClose)
            {
                allowClose = true;
                Close();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Minimizing the overlay closes it for good, through the same path as DoClose.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                DoClose();
            }
        }

        private void UpdateTitlePos(BBUtils.POINT pnt)
        {
            // The screen under the cursor drives the pixel-to-WPF conversion, falling back to the
            // primary screen when none is found.
            var scr = Screen.FromPoint(new P::Point(pnt.X, pnt.Y));
            if (scr == null)
                scr = Screen.PrimaryScreen;
            var r = BBUtils.PixelsToWPF(scr, new Rect(pnt.X, pnt.Y, 0, 0));
            r.Offset(-desktopRect.Left, -desktopRect.Top);

            // Puts the title 20 WPF units right of and below the cursor, with negative right and
            // bottom margins equal to its rendered size.
            brdTitle.Margin = new Thickness(r.Left + 20, r.Top + 20, -brdTitle.ActualWidth, -brdTitle.ActualHeight);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Places the title at the current cursor before showing it, so it appears there before
            // any mouse movement reaches WndProc.
            var pnt = BBUtils.GetCursorPos();
            UpdateTitlePos(pnt);
            brdTitle.Visibility = Visibility.Visible;
        }
    }
}

/*
 * Shows a movable, resizable frame over one monitor for picking a screen region, with edges that
 * can snap to lines found in a screenshot of that monitor. SetScreenAndRect must run first:
 * SetScreen caches the monitor and its pixel and WPF bounds, and then the window is placed;
 * GetRect later returns the region relative to the monitor's origin. Pressing the mouse on the
 * move panel or on a resize border captures the mouse. Window_MouseMove recomputes the frame and
 * may snap it through linesOnBitmap, and Window_MouseLeftButtonUp clamps it and may switch
 * monitor. Changing IsRecording swaps the selection and recording layouts through UpdateForm,
 * saving and then restoring the window rect.
 */
using PrideVex;
using BBLogLibraryCore;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Point = System.Windows.Point;
using WForms = System.Windows.Forms;

namespace FBRecorderWPFTest
{
    //*******************************************************************
    public partial class RegionSelection : Window
    {
        #region private ------------------------------------------------------
        /// <summary>
        /// Width in pixels of the recording border. UpdateForm grows the record rect by this much
        /// on each side so the border lies outside the recorded area, and converts the width to
        /// DIPs for brdRecordFrame.
        /// </summary>
        private int frameRectInPx = 2;
        /// <summary>
        /// Span size passed to the line lookups while snapping.
        /// </summary>
        private const int LinesSpanSize = 7;

        /// <summary>
        /// Set only by SetScreen; screenRect holds its Bounds in virtual-screen pixels,
        /// screenRectWpf holds the same area after BBUtils.PixelsToWPF, and screenExtraScale is the
        /// factor GetRect multiplies by and SetScreenAndRect divides by.
        /// </summary>
        private WForms.Screen screen;
        private System.Windows.Point screenExtraScale;
        private Rect screenRect;
        private Rect screenRectWpf;
        /// <summary>
        /// Rebuilt from a new screenshot by UpdateLines and null before the first call, so
        /// Window_MouseMove does no snapping until then.
        /// </summary>
        private VertHoriLinesOnBitmap linesOnBitmap;
        private MainWindow mainWindow;

        /// <summary>
        /// Window rect and frame top margin saved when recording starts, and used to restore the
        /// window when it stops.
        /// </summary>
        private Rect lastWndRect;
        private double lastBorderMargin;

        /// <summary>
        /// Set while a screenshot rebuild is blocked; UpdateLines clears it 500 ms later, and calls
        /// made in between are dropped, not queued.
        /// </summary>
        private bool updatingLines;

        /// <summary>
        /// Offset of the press point inside the grabbed element; Window_MouseMove subtracts it so
        /// the pointer moves the edge and not the press point.
        /// </summary>
        private Point mouseShift;
        private object mouseHandleEl = null;
        #endregion

        #region DependencyProperty -------------------------------------------
        // IsRecording & OnIsRecordingChanged
        public static readonly DependencyProperty IsRecordingProperty = DependencyProperty.Register(
            "IsRecording",
            typeof(bool),
            typeof(RegionSelection),
            new PropertyMetadata(false, OnIsRecordingChanged));
        /// <summary>
        /// Every change runs UpdateForm through OnIsRecordingChanged, so setting this switches the
        /// whole layout.
        /// </summary>
        public bool IsRecording
        {
            get { return (bool)GetValue(IsRecordingProperty); }
            set { SetValue(IsRecordingProperty, value); }
        }
        private static void OnIsRecordingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            RegionSelection regionSelection = sender as RegionSelection;
            regionSelection.UpdateForm();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        // IsRecordEnabled & OnIsRecordEnabled
        public static readonly DependencyProperty IsRecordEnabledProperty = DependencyProperty.Register(
            "IsRecordEnabled",
            typeof(bool),
            typeof(RegionSelection),
            new PropertyMetadata(true, OnIsRecordEnabled));
        public bool IsRecordEnabled
        {
            get { return (bool)GetValue(IsRecordEnabledProperty); }
            set { SetValue(IsRecordEnabledProperty, value); }
        }
        /// <summary>
        /// Keeps the Stop button enabled exactly when recording is not enabled, on every change of
        /// the value.
        /// </summary>
        private static void OnIsRecordEnabled(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            RegionSelection regionSelection = sender as RegionSelection;
            regionSelection.btnStop.IsEnabled = !(bool)e.NewValue;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region StartRecord && StopRecord ---------------------------------------------
        public event RoutedEventHandler StartRecord
        {
            add { this.AddHandler(StartRecordEvent, value); }
            remove { this.RemoveHandler(StartRecordEvent, value); }
        }
        /// <summary>
        /// Both events bubble from this window; the Record and Stop buttons only raise them and
        /// leave IsRecording unchanged.
        /// </summary>
        void RaiseStartRecordEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(RegionSelection.StartRecordEvent);
            RaiseEvent(newEventArgs);
        }
        public static readonly RoutedEvent StartRecordEvent = EventManager.RegisterRoutedEvent(
           "StartRecord", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RegionSelection));

        //=================================================================
        public event RoutedEventHandler StopRecord
        {
            add { this.AddHandler(StopRecordEvent, value); }
            remove { this.RemoveHandler(StopRecordEvent, value); }
        }
        void RaiseStopRecordEvent()
        {
            RoutedEventArgs newEventArgs = new RoutedEventArgs(RegionSelection.StopRecordEvent);
            RaiseEvent(newEventArgs);
        }
        public static readonly RoutedEvent StopRecordEvent = EventManager.RegisterRoutedEvent(
            "StopRecord", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(RegionSelection));
        #endregion

        //###################################################################
        #region Constructor && Window
        public RegionSelection(MainWindow mainWindow)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();
            this.mainWindow = mainWindow;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Runs once the native handle exists. It clears WS_SYSMENU from the style, which removes
        /// the title-bar system menu and its buttons, and sets WS_EX_TOOLWINDOW in the extended
        /// style.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // https://stackoverflow.com/a/17142141
            IntPtr hWnd = new WindowInteropHelper(this).Handle;

            int style = (int)BBUtils.GetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_STYLE);
            style &= ~0x00080000; // WS_SYSMENU
            BBUtils.SetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_STYLE, (IntPtr)style);

            int exstyle = (int)BBUtils.GetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE);
            exstyle |= 0x00000080; // ExStyles.WS_EX_TOOLWINDOW
            BBUtils.SetWindowLong(hWnd, BBUtils.GetWindowLongFields.GWL_EXSTYLE, (IntPtr)exstyle);
        }
        #endregion

        #region Window_Activated / GetRecordRectInPixels / UpdateForm / UpdateLines
        /// <summary>
        /// Takes a new screenshot for snapping each time the window is activated, but not while
        /// recording.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            if (IsRecording == false)
            {
                UpdateLines();
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }


        /// <summary>
        /// Returns the record area, which is the window without the navbar strip when gridFrame has
        /// a top margin, in pixels. A visible window is converted relative to itself; a hidden one
        /// is first offset by Left/Top and converted with the cached screen. The corners are
        /// rounded, not the size, so Left 10.4 and Right 210.6 give 10 and 211, a width of 201.
        /// </summary>
        private Rect GetRecordRectInPixels()
        {
            Rect res;
            if (this.gridFrame.Margin.Top > 0d)
            {
                res = new Rect(0d, this.gridFrame.Margin.Top, this.ActualWidth, this.ActualHeight - this.gridFrame.Margin.Top);
            }
            else
            {
                res = new Rect(0d, 0d, this.ActualWidth, this.ActualHeight);
            }
            if (IsVisible)
            {
                res = BBUtils.WPFWindowToPixels(this, res);
            }
            else
            {
                res.Offset(this.Left, this.Top);
                res = BBUtils.WPFToPixels(screen, res);
            }
            res = new Rect(
                new Point(Math.Round(res.Left), Math.Round(res.Top)),
                new Point(Math.Round(res.Right), Math.Round(res.Bottom)));

            return res;
        }

        /// <summary>
        /// Starting: saves the window rect and then places the window so the frame border lies just
        /// outside the record area and the navbar sits above it. Stopping: shows the selection
        /// panels again and restores the saved rect.
        /// </summary>
        private void UpdateForm()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            if (IsRecording)
            {
                //#################
                // Starting recording
                if (IsMouseCaptured)
                {
                    ReleaseMouseCapture();
                }

                lastWndRect = new Rect(
                    this.Left, this.Top, this.ActualWidth, this.ActualHeight);
                lastBorderMargin = gridFrame.Margin.Top;

                // DIPs per pixel; a 1920 px wide screen at 150 % is 1280 DIPs wide, so scale is
                // about 0.667.
                double scale = screenRectWpf.Width / screenRect.Width;
                Rect rectPx = GetRecordRectInPixels();
                // Example: a pixel rect (100,200,400,300) with a 2 px frame becomes
                // (98,198,404,304), so Right and Bottom are both 502.
                rectPx.Inflate(frameRectInPx, frameRectInPx);
                double right = rectPx.Right;
                double bottom = rectPx.Bottom;

                rectPx.X = Math.Floor(rectPx.X);
                // The navbar height is in DIPs, so dividing by scale gives pixels: 30 / 0.667 =
                // 45, so Y = floor(198 - 45) = 153. Flooring the top-left and ceiling the
                // bottom-right keeps whole pixels covered, giving Width 502 - 98 = 404 and Height
                // 502 - 153 = 349.
                rectPx.Y = Math.Floor(rectPx.Y - gridNavbar.Height / scale);
                rectPx.Width = Math.Ceiling(right) - rectPx.X;
                rectPx.Height = Math.Ceiling(bottom) - rectPx.Y;
                rectPx = BBUtils.PixelsToWPF(screen, rectPx);

                // The recording layout puts the frame below a navbar that sits flush at the top.
                gridFrame.Margin = new Thickness(0d, this.gridNavbar.Height, 0d, 0d);                
                brdRecordFrame.BorderThickness = new Thickness(this.frameRectInPx * scale);
                this.gridNavbar.Margin = new Thickness();
                this.pnlNormal.Visibility = Visibility.Hidden;
                this.pnlRecord.Visibility = Visibility.Visible;

                this.gridSelectionFrame.Visibility = Visibility.Hidden;
                this.gridRecordingFrame.Visibility = Visibility.Visible;

                this.Left = rectPx.Left;
                this.Top = rectPx.Top;
                this.Width = rectPx.Width;
                this.Height = rectPx.Height;
            }
            else
            {
                //#################
                // Stop recording
                this.pnlNormal.Visibility = Visibility.Visible;
                this.pnlRecord.Visibility = Visibility.Hidden;

                this.gridSelectionFrame.Visibility = Visibility.Visible;
                this.gridRecordingFrame.Visibility = Visibility.Hidden;

                // A zero margin when recording started means the navbar overlaid the frame, so
                // that layout, with the navbar inset by the selection border, is put back.
                if (lastBorderMargin == 0)
                {
                    this.gridFrame.Margin = new Thickness();
                    this.gridNavbar.Margin = this.brdSelectionFrame.BorderThickness;
                }

                this.Left = lastWndRect.Left;
                this.Top = lastWndRect.Top;
                this.Width = lastWndRect.Width;
                this.Height = lastWndRect.Height;
            }

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Captures the whole monitor into a bitmap whose point 0,0 is the monitor's top-left
        /// corner, which is why snapping works in screen-local pixels.
        /// </summary>
        public void UpdateLines()
        {
            if (updatingLines != true)
            {
                updatingLines = true;
                Bitmap bmp = new Bitmap(screen.Bounds.Width, screen.Bounds.Height);
                Graphics gScreen = Graphics.FromImage(bmp);

                gScreen.CopyFromScreen(screen.Bounds.Left, screen.Bounds.Top, 0, 0, bmp.Size);

                // A higher slider value gives a lower threshold; a value of 200 gives 55. The
                // bitmap is disposed right after, so line data must be built inside the
                // constructor, as GetVHLines does.
                linesOnBitmap = new VertHoriLinesOnBitmap(bmp, (byte)(255 - slSensitivity.Value), 50);
                gScreen.Dispose();
                bmp.Dispose();

                // The continuation runs on a thread-pool thread and only resets the flag.
                Task.Delay(500).ContinueWith(_ => updatingLines = false);
            }
        }
        #endregion

        #region Window_Closing / btnClose_Click / slSensitivity_DragCompleted
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Setting Cancel keeps the window open, so it cannot be closed while recording.
            if (IsRecording)
            {
                // disable close window while recording
                e.Cancel = true;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Rebuilds the lines so the new threshold takes effect.
        /// </summary>
        private void slSensitivity_DragCompleted(object sender, RoutedEventArgs e)
        {
            UpdateLines();
        }
        #endregion


        #region SetLocationSizeFromScreenRect / SetScreen / ScreenFromPoint
        /// <summary>
        /// The coordinates are truncated to whole pixels before the monitor is looked up.
        /// </summary>
        private WForms.Screen ScreenFromPoint(System.Windows.Point pnt)
        {
            return WForms.Screen.FromPoint(new System.Drawing.Point((int)pnt.X, (int)pnt.Y));
        }

        //-----------------------------------------
        // Sets everything
        private void SetScreen(WForms.Screen screen)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter screen: {0}, bounds {1}", screen.DeviceName, screen.Bounds);
            this.screen = screen;
            this.screenRect = new Rect(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);
            this.screenRectWpf = BBUtils.PixelsToWPF(screen, this.screenRect);
            this.screenExtraScale = ScreenInterrogatory.GetScale(screen);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Takes a pixel rect in virtual-screen coordinates. It clips the rect to the current
        /// monitor, or uses the full monitor if nothing is left. It converts the rect to DIPs and
        /// clamps it so the area keeps its minimum size and its navbar stays on the monitor.
        /// </summary>
        private void SetLocationSizeFromScreenRect(Rect rect)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter rect: {0}", rect);

            // set screen region to screen visibility
            rect.Intersect(screenRect);
            if (rect.IsEmpty || rect.Width <= 0 || rect.Height <= 0)
            {
                rect = new Rect(screenRect.Location, screenRect.Size); // Full screen
            }
            
            BBLog.Info(MethodBase.GetCurrentMethod(), "Before pixels to WPF: {0}", rect);
            rect = BBUtils.PixelsToWPF(screen, rect);
            BBLog.Info(MethodBase.GetCurrentMethod(), "After pixels to WPF: {0}", rect);
            
            // set everything
            rect.X = Math.Max(screenRectWpf.Left, Math.Min(rect.Left, rect.Right - this.MinWidth));
            // The top limit adds the frame's top margin so the navbar above the area cannot go
            // above the monitor.
            rect.Y = Math.Max(screenRectWpf.Top + gridFrame.Margin.Top, Math.Min(rect.Top, rect.Bottom - this.MinHeight));
            rect.Width = Math.Max(rect.Width, this.MinWidth);
            rect.Height = Math.Max(rect.Height, this.MinHeight);
            // The limits are twice the monitor's pixel size, compared with the window size in
            // DIPs.
            this.MaxWidth = 2 * screen.Bounds.Width;
            this.MaxHeight = 2 * screen.Bounds.Height;

            SetRecordFrame(rect);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// rect is the record area in DIPs. The window grows upward by the navbar height so the
        /// navbar sits above the area, not over it.
        /// </summary>
        private void SetRecordFrame(Rect rect)
        {
            this.Left = rect.Left;
            this.Width = rect.Width;
            this.Top = rect.Top - gridNavbar.Height;
            this.Height = rect.Height + gridNavbar.Height;

            // Moves from the overlay layout to the layout with the frame below the navbar; once
            // the margin is set this does nothing.
            if (gridFrame.Margin.Top == 0)
            {
                 gridFrame.Margin = new Thickness(0d, gridNavbar.Height, 0d, 0d);
                gridNavbar.Margin = new Thickness();
            }
        }
        #endregion

        #region GetScreen / SetScreenAndRect
        public WForms.Screen GetScreen()
        {
            return screen;
        }

        /// <summary>
        /// r is relative to the monitor's origin in the units GetRect returns, so it is divided by
        /// screenExtraScale and offset by the monitor position. A width or height that truncates to
        /// 0 means full monitor, and null means the centered half: a 1920x1080 monitor at 0,0 gives
        /// (480,270,960,540).
        /// </summary>
        public void SetScreenAndRect(WForms.Screen screen, Rect? r)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter rect {0}", r);
            SetScreen(screen);

            Rect rect;
            if (r != null)
            {
                if ((int)r.Value.Width == 0 || (int)r.Value.Height == 0)
                {
                    rect = new Rect(screenRect.Location, screenRect.Size); // Full screen
                }
                else
                {
                    rect = new Rect(r.Value.Left / screenExtraScale.X, r.Value.Top / screenExtraScale.Y, r.Value.Width / screenExtraScale.X, r.Value.Height / screenExtraScale.Y);
                    rect.Offset(screenRect.Left, screenRect.Top);
                }
            }
            else
            {
                rect = new Rect(
                    screenRect.X + screenRect.Width / 4, screenRect.Y + screenRect.Height / 4,
                    screenRect.Width / 2, screenRect.Height / 2); // Center 1/2
            }
            SetLocationSizeFromScreenRect(rect);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Works in reverse to SetScreenAndRect. The rect is made relative to the monitor's origin;
        /// if its truncated values cover the whole monitor, an empty Rect is returned, whose zero
        /// width SetScreenAndRect reads as full monitor. Otherwise the rect is multiplied by
        /// screenExtraScale.
        /// </summary>
        public Rect GetRect()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            Rect r = this.GetRecordRectInPixels();
            r.Offset(-screenRect.Left, -screenRect.Top); // Remove screen location, adapt to record rect to 0-point screen
            if ((int)r.Left == 0 && (int)r.Top == 0 && (int)r.Width == (int)screenRect.Width && (int)r.Height == (int)screenRect.Height)
            {
                r = new Rect(); // Entire screen choosen
            }
            else
            {
                r = new Rect(r.Left * screenExtraScale.X, r.Top * screenExtraScale.Y, r.Width * screenExtraScale.X, r.Height * screenExtraScale.Y);
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}", r);
            return r;
        }
        #endregion


        #region Mouse
        /// <summary>
        /// Ignored while recording. The press records which element was grabbed and where, sets its
        /// cursor for the whole drag, and captures the mouse so moves outside the element still
        /// arrive.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsRecording == false)
            {
                mouseHandleEl = sender;
                if (mouseHandleEl == this.pnlMove)
                {
                    mouseShift = e.GetPosition(this);
                    // Makes the move offset relative to the record area's top instead of the
                    // window's top, which includes the navbar.
                    mouseShift.Y -= this.gridFrame.Margin.Top;
                }
                else
                {
                    this.mouseShift = e.GetPosition(sender as IInputElement);
                    // For right and bottom handles the shift becomes negative, measured from the
                    // far edge, so the computed point lands on the outer edge of the area.
                    if (mouseHandleEl == this.brdResizeRight || mouseHandleEl == brdResizeRightTop || mouseHandleEl == brdResizeRightBottom)
                    {
                        mouseShift.X -= (mouseHandleEl as FrameworkElement).ActualWidth;
                    }
                    if (mouseHandleEl == brdResizeBottom || mouseHandleEl == brdResizeLeftBottom || mouseHandleEl == brdResizeRightBottom)
                    {
                        mouseShift.Y -= (mouseHandleEl as FrameworkElement).ActualHeight;
                    }
                }
                Mouse.OverrideCursor = (mouseHandleEl as FrameworkElement).Cursor;
                CaptureMouse();
            }
        }

        /// <summary>
        /// Runs the final placement only when a drag was captured. After a move, the monitor is
        /// found from the area's top-left corner, with its center as fallback; a different monitor
        /// is cached again and given a new screenshot before clamping.
        /// </summary>
        private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
                Mouse.OverrideCursor = null;
                Rect rectPx = this.GetRecordRectInPixels();

                if (this.mouseHandleEl == this.pnlMove)
                {
                    WForms.Screen newScreen = ScreenFromPoint(rectPx.TopLeft);
                    if (newScreen == null)
                        newScreen = ScreenFromPoint(new Point(rectPx.Left + rectPx.Width / 2, rectPx.Top + rectPx.Height / 2));
                    if (newScreen != null && newScreen.DeviceName != this.screen.DeviceName)
                    {
                        SetScreen(newScreen);
                        UpdateLines();
                    }
                }
                // Clamps to the monitor cached now, which may just have changed.
                SetLocationSizeFromScreenRect(rectPx);
            }
        }

        /// <summary>
        /// Turns the pointer position into the new position of the grabbed edge or corner in screen
        /// DIPs, builds the new area, may snap it and then places the window.
        /// </summary>
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsMouseCaptured)
            {
                Point pt = e.GetPosition(this);
                pt.Offset(this.Left - mouseShift.X, this.Top - mouseShift.Y);
                // Only resize handles are kept on the monitor, with the top below the navbar;
                // moves are clamped when the mouse is released.
                if (mouseHandleEl != pnlMove)
                {
                    pt.X = Math.Max(Math.Min(pt.X, screenRectWpf.Right), screenRectWpf.Left);
                    pt.Y = Math.Max(Math.Min(pt.Y, screenRectWpf.Bottom), screenRectWpf.Top + gridFrame.Margin.Top);
                }

                // Current edges of the record area, without the navbar strip above it.
                double left = this.Left;
                double top = this.Top + gridFrame.Margin.Top;
                double right = left + this.ActualWidth;
                double bottom = top + this.ActualHeight - gridFrame.Margin.Top;
                Rect rectPoint = new Rect(this.Left, this.Top + gridFrame.Margin.Top, this.ActualWidth, this.ActualHeight - gridFrame.Margin.Top);

                if (mouseHandleEl == brdResizeLeft || mouseHandleEl == brdResizeTop || mouseHandleEl == brdResizeLeftTop || mouseHandleEl == brdResizeLeftBottom || mouseHandleEl == brdResizeRightTop)
                {
                    if (mouseHandleEl == brdResizeLeft || mouseHandleEl == brdResizeLeftTop || mouseHandleEl == brdResizeLeftBottom)
                    {
                        // Left and top edges stop at the minimum size from the opposite edge, and
                        // the right and bottom edges below do the same.
                        left = Math.Min(pt.X, (right - this.MinWidth));
                    }
                    if (mouseHandleEl == brdResizeTop || mouseHandleEl == brdResizeLeftTop || mouseHandleEl == brdResizeRightTop)
                    {
                        top = Math.Min(pt.Y, (bottom - this.MinHeight));
                    }
                }

                if (mouseHandleEl == brdResizeRight || mouseHandleEl == brdResizeBottom || mouseHandleEl == brdResizeRightBottom || mouseHandleEl == brdResizeLeftBottom || mouseHandleEl == brdResizeRightTop)
                {
                    if (mouseHandleEl == brdResizeRight || mouseHandleEl == brdResizeRightBottom || mouseHandleEl == brdResizeRightTop)
                    {
                        right = Math.Max(pt.X, (left + this.MinWidth));
                    }
                    if (mouseHandleEl == brdResizeBottom || mouseHandleEl == brdResizeRightBottom || mouseHandleEl == brdResizeLeftBottom)
                    {
                        bottom = Math.Max(pt.Y, (top + this.MinHeight));
                    }
                }

                // A move keeps the size and puts the top-left corner at the pointer.
                if (mouseHandleEl == pnlMove)
                {
                    right = pt.X + right - left;
                    left = pt.X;
                    bottom = pt.Y + bottom - top;
                    top = pt.Y;
                }
                rectPoint.X = left;
                rectPoint.Y = top;
                rectPoint.Width = right - left;
                rectPoint.Height = bottom - top;

                if (linesOnBitmap != null)
                {
                    // Snapping needs the checkbox checked and no Ctrl key held; holding either
                    // Ctrl key turns it off for this move.
                    if ((cbSnapToBorders.IsChecked.Value) && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        Rect rectPx = BBUtils.WPFToPixels(screen, rectPoint);
                        // The line data is indexed from the monitor's top-left pixel, so the rect
                        // is shifted to monitor-local pixels.
                        rectPx.Offset(-screenRect.Left, -screenRect.Top);

                        left = rectPx.Left;
                        top = rectPx.Top;
                        right = rectPx.Right;
                        bottom = rectPx.Bottom;
                        bool ixIsDifferentX = false, ixIsDifferentY = false;
                        // A move snaps only its left and top edges and looks for lines with End;
                        // right and bottom handles use Start.
                        if (mouseHandleEl == pnlMove || mouseHandleEl == brdResizeLeft || mouseHandleEl == brdResizeLeftTop || mouseHandleEl == brdResizeLeftBottom)
                        {
                            left = linesOnBitmap.GetVerticalLine((int)left, (int)top, (int)bottom, VertHoriLinesAlign.End, LinesSpanSize, out ixIsDifferentX);
                        }
                        if (mouseHandleEl == brdResizeRight || mouseHandleEl == brdResizeRightTop || mouseHandleEl == brdResizeRightBottom)
                        {
                            right = linesOnBitmap.GetVerticalLine((int)right, (int)top, (int)bottom, VertHoriLinesAlign.Start, LinesSpanSize, out ixIsDifferentX);
                        }
                        if (mouseHandleEl == pnlMove || mouseHandleEl == brdResizeTop || mouseHandleEl == brdResizeLeftTop || mouseHandleEl == brdResizeRightTop)
                        {
                            top = linesOnBitmap.GetHorizontalLine((int)top, (int)left, (int)right, VertHoriLinesAlign.End, LinesSpanSize, out ixIsDifferentY);
                        }
                        if (mouseHandleEl == brdResizeBottom || mouseHandleEl == brdResizeLeftBottom || mouseHandleEl == brdResizeRightBottom)
                        {
                            bottom = linesOnBitmap.GetHorizontalLine((int)bottom, (int)left, (int)right, VertHoriLinesAlign.Start, LinesSpanSize, out ixIsDifferentY);
                        }

                        // After a move snaps, the original pixel size is added back so the area is
                        // not resized.
                        if (mouseHandleEl == pnlMove)
                        {
                            right = left + rectPx.Width;
                            bottom = top + rectPx.Height;
                        }
                        // The rect is rebuilt from pixels only if a lookup reported a different
                        // index; otherwise the unsnapped DIP rect is used as it is.
                        if (ixIsDifferentX || ixIsDifferentY)
                        {
                            rectPx = new Rect(left + screenRect.Left, top + screenRect.Top, right - left, bottom - top);
                            rectPoint = BBUtils.PixelsToWPF(screen, rectPx);
                        }
                    }
                }
                // The window starts one navbar height above the area and is that much taller.
                this.Left = rectPoint.Left;
                this.Top = rectPoint.Top - gridFrame.Margin.Top;
                this.Width = rectPoint.Width;
                this.Height = rectPoint.Height + gridFrame.Margin.Top;
            }
        }
        #endregion

        #region btnRecord_Click / btnStop_Click
        private void btnRecord_Click(object sender, RoutedEventArgs e)
        {
            RaiseStartRecordEvent();
        }

        private void btnStop_Click(object sender, RoutedEventArgs e)
        {
            RaiseStopRecordEvent();
        }
        #endregion
    }
}

/*
 * Manages a transparent window over the whole desktop rectangle that hosts the recording frame,
 * the countdown text, the webcam preview, a monitor title banner and annotations drawn during a
 * recording. The selection is stored as a pixel Int32Rect; ToWpf and ToPixels convert through the
 * current monitor and the DesktopRect origin, and PlaceFrame keeps the frame, ink canvas, thumbs
 * and the separate RegionFrameCover in step. A drag changes only the WPF frame until it ends, when
 * the pixel rect is recomputed and SelectionChanged is raised. SetVisible derives each element's
 * visibility from the stored flag, mode, IsRecording and settings, so it is re-run after any of
 * these change; the window refuses to close until DoClose.
 */
using PrideVex;
using BBLogLibraryCore;
using FBRecorderCore;
using FBUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FBProRecorderUI
{
    /// <summary>
    /// Desktop-wide transparent overlay: the recording area frame (moved and sized by its thumbs,
    /// or set through the custom-size dialog or a picked window), the countdown, the webcam
    /// preview, the monitor title on the screen menu, and the drawings made during a recording.
    /// Positions inside are WPF units relative to DesktopRect; the selection is kept in pixels.
    /// </summary>
    public partial class RegionFrame : Window
    {
        /// <summary>
        /// Window mode lasts while the pick window is open; CustomSize only lasts during the size
        /// dialog, since SwitchMode returns to Normal afterwards.
        /// </summary>
        public enum Mode { Normal, CustomSize, Window }

        /// <summary>
        /// Pen and Highlighter use the InkCanvas's own ink; Arrow, Rect, Ellipse and Text add WPF
        /// elements as children of the canvas.
        /// </summary>
        public enum DrawMode { None, Pen, Highlighter, Arrow, Rect, Ellipse, Text }

        /// <summary>
        /// Carries the new selection in pixels and how it was chosen.
        /// </summary>
        public class SelectionChangedEventArgs : EventArgs
        {
            public Int32Rect NewRect { get; private set; }
            public FBRecordingAreaMode Mode { get; private set; }
            public SelectionChangedEventArgs(Int32Rect newRect, FBRecordingAreaMode mode)
            {
                NewRect = newRect;
                Mode = mode;
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>
        /// Smallest side of the recording area, in WPF units.
        /// </summary>
        public static readonly int frameMinSize = 100;

        /// <summary>
        /// The text shows 3, then 2, 1 and 0 on one-second ticks, and the wait ends on the tick
        /// that shows 0.
        /// </summary>
        private const int countdownSeconds = 3;
        /// <summary>
        /// Distance in WPF units within which a dragged frame sticks to a desktop edge.
        /// </summary>
        private const double snapDistance = 10;

        private MainWindow mainWindow { get { return Application.Current.MainWindow as MainWindow; } }
        private App app { get { return Application.Current as App; } }

        private RegionFrameCover cover;
        private WindowFrame windowFrame;
        private WebcamWindow webcamWindow;
        private Mode mode = Mode.Normal;
        /// <summary>
        /// The selection in screen pixels, which is what listeners get; it changes only through
        /// SetSelectionRect, a finished drag or the custom-size dialog.
        /// </summary>
        private Int32Rect selectionRect;
        /// <summary>
        /// The last value given to SetVisible, reused whenever other state changes so the shown or
        /// hidden state is kept.
        /// </summary>
        private bool visible;
        /// <summary>
        /// Set only by DoClose; until then Window_Closing cancels every close.
        /// </summary>
        private bool allowClose;
        private bool countdownCancelled;
        /// <summary>
        /// Non-null only while Countdown runs its nested message loop; Escape uses it to tell that
        /// a countdown is in progress.
        /// </summary>
        private DispatcherFrame countdownFrame;
        private bool webcamPreviewStarted;
        private DrawMode drawMode = DrawMode.None;
        private bool drawingsEraseMode;
        private Point shapeStart;
        private Shape currentShape;
        /// <summary>
        /// Ink strokes and shape elements in drawing order, kept for undo; strokes erased with the
        /// eraser stay here and are skipped by UndoDrawing.
        /// </summary>
        private readonly List<object> drawings = new List<object>();

        public Rect DesktopRect { get; private set; }
        public bool IsRecording { get; set; }
        public bool IsRecordingPaused { get; set; }
        public Color InitialColor { get; set; } = Color.FromRgb(247, 107, 21);
        public double InitialThickness { get; set; } = 6;
        public bool IsWebcamPreviewStarted { get { return webcamPreviewStarted; } }
        /// <summary>
        /// True only when SetVisible was last called with true and the frame itself is shown, which
        /// also needs screen capture on and no window pick.
        /// </summary>
        public bool IsFrameVisible { get { return visible && brdFrame.Visibility == Visibility.Visible; } }

        public RegionFrame()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            InitializeComponent();

            Title = FBConst.AppNameFriendly;
            // cover is still null at this point, so UpdateSize sizes only this window.
            UpdateSize();
            cover = new RegionFrameCover();
            cover.SetVisible(false);
            cover.Show();
            // Each finished ink stroke is recorded for undo; shapes and text boxes are added in
            // the mouse handler instead.
            inkCanvas.StrokeCollected += (s, e) => drawings.Add(e.Stroke);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public override string ToString()
        {
            return string.Format("RegionFrame mode: {0}, selection: {1}, webcam: {2}", mode, selectionRect, webcamPreviewStarted ? GetWebcamRect().ToString() : "off");
        }

        public void UpdateSize()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Canvas coordinates are offsets from this rectangle's top-left, which is why ToWpf
            // and ToPixels shift by DesktopRect.
            DesktopRect = mainWindow.GetDesktopRectInWpf();
            Left = DesktopRect.Left;
            Top = DesktopRect.Top;
            Width = DesktopRect.Width;
            Height = DesktopRect.Height;
            cover?.UpdateSize();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Pixels are converted for the current monitor first, then shifted so the desktop's
        /// top-left becomes 0,0 of the canvas; ToPixels undoes these in reverse order.
        /// </summary>
        private Rect ToWpf(Int32Rect rect)
        {
            var r = BBUtils.PixelsToWPF(mainWindow.CurrentMonitor, new Rect(rect.X, rect.Y, rect.Width, rect.Height));
            r.Offset(-DesktopRect.X, -DesktopRect.Y);
            return r;
        }

        private Int32Rect ToPixels(Rect rect)
        {
            rect.Offset(DesktopRect.X, DesktopRect.Y);
            var r = BBUtils.WPFToPixels(mainWindow.CurrentMonitor, rect);
            // Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            return new Int32Rect((int)Math.Round(r.X), (int)Math.Round(r.Y), (int)Math.Round(r.Width), (int)Math.Round(r.Height));
        }

        /// <summary>
        /// The frame's placement read back from the canvas, which is what drags and the countdown
        /// work from while selectionRect may be behind.
        /// </summary>
        private Rect FrameRect
        {
            get { return new Rect(Canvas.GetLeft(brdFrame), Canvas.GetTop(brdFrame), brdFrame.Width, brdFrame.Height); }
        }

        public void SetSelectionRect(Int32Rect rect)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, rect: {0}", rect);
            selectionRect = rect;
            // No SelectionChanged is raised here; callers that need listeners told raise it
            // themselves.
            PlaceFrame(ToWpf(rect));
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public Int32Rect GetSelectionRect()
        {
            return selectionRect;
        }

        /// <summary>
        /// The ink canvas takes the frame's bounds so drawings stay inside the recorded area; the
        /// move thumb is centred, the size thumb sits in the bottom-right corner, and the cover
        /// gets the same rect.
        /// </summary>
        private void PlaceFrame(Rect r)
        {
            Canvas.SetLeft(brdFrame, r.Left);
            Canvas.SetTop(brdFrame, r.Top);
            brdFrame.Width = r.Width;
            brdFrame.Height = r.Height;
            Canvas.SetLeft(inkCanvas, r.Left);
            Canvas.SetTop(inkCanvas, r.Top);
            inkCanvas.Width = r.Width;
            inkCanvas.Height = r.Height;
            Canvas.SetLeft(thumbMove, r.Left + (r.Width - thumbMove.Width) / 2);
            Canvas.SetTop(thumbMove, r.Top + (r.Height - thumbMove.Height) / 2);
            Canvas.SetLeft(thumbSize, r.Right - thumbSize.Width);
            Canvas.SetTop(thumbSize, r.Bottom - thumbSize.Height);
            cover.SetSelectedRect(r);
        }

        private void thumbMove_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var r = FrameRect;
            // The frame is first kept fully on the desktop; a 1000-wide frame on a 1920-wide
            // overlay keeps X between 0 and 920.
            r.X = Math.Max(0, Math.Min(r.X + e.HorizontalChange, Width - r.Width));
            r.Y = Math.Max(0, Math.Min(r.Y + e.VerticalChange, Height - r.Height));
            if (app.recorderSettings.SnapRegionDragging)
            {
                // Edges within snapDistance of a desktop edge stick to it.
                if (r.X < snapDistance) r.X = 0;
                if (r.Y < snapDistance) r.Y = 0;
                // Right and bottom snaps run after left and top, so a frame close to both opposite
                // edges ends against the right or bottom one.
                if (Width - r.Right < snapDistance) r.X = Width - r.Width;
                if (Height - r.Bottom < snapDistance) r.Y = Height - r.Height;
            }
            PlaceFrame(r);
        }

        private void thumbSize_DragDelta(object sender, DragDeltaEventArgs e)
        {
            var r = FrameRect;
            if (app.recorderSettings.RegionSizeARLocked)
            {
                // A preset aspect ratio is kept: the height follows the width.
                double ratio = r.Height / r.Width;
                // Only the horizontal drag counts; the width is capped by the room to the right
                // and by the room below divided by the ratio, so the height stays on screen. A
                // 400x300 frame (ratio 0.75) with 300 units below can grow no wider than 400.
                r.Width = Math.Max(frameMinSize, Math.Min(r.Width + e.HorizontalChange, Math.Min(Width - r.X, (Height - r.Y) / ratio)));
                r.Height = r.Width * ratio;
                PlaceFrame(r);
                return;
            }
            // Each side stays between frameMinSize and the room left to the desktop edge, measured
            // from the fixed top-left corner.
            r.Width = Math.Max(frameMinSize, Math.Min(r.Width + e.HorizontalChange, Width - r.X));
            r.Height = Math.Max(frameMinSize, Math.Min(r.Height + e.VerticalChange, Height - r.Y));
            PlaceFrame(r);
        }

        private void thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // The pixel selection is recomputed only when a drag ends, so listeners hear once per
            // drag rather than on every move.
            selectionRect = ToPixels(FrameRect);
            RaiseSelectionChanged(FBRecordingAreaMode.CustomSize);
        }

        private void RaiseSelectionChanged(FBRecordingAreaMode areaMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Selection {0}, mode {1}", selectionRect, areaMode);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(selectionRect, areaMode));
        }

        /// <summary>
        /// CustomSize asks for the size (the frame keeps its top-left corner), Window lets the
        /// user pick a window on the desktop; both end in Normal mode.
        /// </summary>
        public void SwitchMode(Mode newMode)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, mode: {0}", newMode);
            // Any window pick in progress is closed first, whatever mode is asked for.
            CloseWindowFrame();
            mode = newMode;
            if (mode == Mode.CustomSize)
            {
                // The dialog starts from the current pixel size and edits width and height in
                // place.
                int width = selectionRect.Width, height = selectionRect.Height;
                var frame = FrameRect;
                // The frame's position on screen in WPF units, given to the dialog for its
                // placement.
                var pos = new Point(Left + frame.Left, Top + frame.Top);
                if (RegionFrameCustomSizeDialog.Show(pos, ref width, ref height))
                {
                    var desktop = mainWindow.GetDesktopRect();
                    // The new size is cut so the selection ends at the desktop's right or bottom
                    // edge and is at least 1 pixel; X 1500 on a 1920-pixel desktop starting at 0
                    // allows at most 420.
                    selectionRect.Width = Math.Max(1, Math.Min(width, desktop.X + desktop.Width - selectionRect.X));
                    selectionRect.Height = Math.Max(1, Math.Min(height, desktop.Y + desktop.Height - selectionRect.Y));
                    SetSelectionRect(selectionRect);
                    // Mode is Normal before the event so listeners see the settled state; when the
                    // dialog is cancelled nothing is raised and the selection stays.
                    mode = Mode.Normal;
                    RaiseSelectionChanged(FBRecordingAreaMode.CustomSize);
                }
                mode = Mode.Normal;
            }
            else if (mode == Mode.Window)
            {
                // The pick window reports back through Action; until then mode stays Window, which
                // hides the frame.
                windowFrame = new WindowFrame();
                windowFrame.Action += WindowFrame_Action;
                windowFrame.Show();
            }
            // Re-running SetVisible with the stored flag applies the new mode to the frame and
            // thumbs.
            SetVisible(visible);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void WindowFrame_Action(object sender, WindowFrame.ActionEventArgs e)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, rect: {0}", e.WindowRect);
            CloseWindowFrame();
            mode = Mode.Normal;
            // A null rect means the pick ended without a window; mode still returns to Normal and
            // the selection is kept.
            if (e.WindowRect.HasValue)
            {
                SetSelectionRect(e.WindowRect.Value);
                RaiseSelectionChanged(FBRecordingAreaMode.Window);
            }
            SetVisible(visible);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private void CloseWindowFrame()
        {
            if (windowFrame != null)
            {
                // Unsubscribing before closing means no further Action from this pick window
                // reaches WindowFrame_Action.
                windowFrame.Action -= WindowFrame_Action;
                windowFrame.DoClose();
                windowFrame = null;
            }
        }

        /// <summary>
        /// The frame and its dimmed surround show only with screen capture on and while the window
        /// pick is not running; the thumbs and the cover only while no recording runs.
        /// </summary>
        public void SetVisible(bool visible)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, visible: {0}", visible);
            this.visible = visible;
            // The frame needs visible, screen capture on and no window pick; the other elements
            // below build on this.
            bool frame = visible && app.recorderSettings.ScreenCaptureEnabled && mode != Mode.Window;
            canvasMain.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            brdFrame.Visibility = frame ? Visibility.Visible : Visibility.Collapsed;
            // The ink canvas, by contrast, appears only while recording, so drawings are made over
            // the live capture area.
            inkCanvas.Visibility = frame && IsRecording ? Visibility.Visible : Visibility.Collapsed;
            thumbMove.Visibility = thumbSize.Visibility = frame && !IsRecording ? Visibility.Visible : Visibility.Collapsed;
            cover.SetVisible(frame && !IsRecording);
            // The webcam border does not depend on the frame or the screen-capture setting, only
            // on visible and a started preview; the separate webcam window copies its visibility.
            brdWebcam.Visibility = visible && webcamPreviewStarted ? Visibility.Visible : Visibility.Collapsed;
            if (webcamWindow != null)
                webcamWindow.Visibility = brdWebcam.Visibility;
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Counts down over the selection and returns when it ends: false when Escape cancelled it.
        /// </summary>
        public bool Countdown()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            countdownCancelled = false;
            int left = countdownSeconds;
            var frame = FrameRect;
            txtCountdown.Text = left.ToString();
            txtCountdown.Visibility = Visibility.Visible;
            // Measuring with unlimited room gives the text's natural size, so it can be centred in
            // the frame before layout has run.
            txtCountdown.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(txtCountdown, frame.Left + (frame.Width - txtCountdown.DesiredSize.Width) / 2);
            Canvas.SetTop(txtCountdown, frame.Top + (frame.Height - txtCountdown.DesiredSize.Height) / 2);
            // Activating gives this window keyboard focus so Escape can cancel the countdown.
            Activate();

            countdownFrame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) =>
            {
                left--;
                txtCountdown.Text = left.ToString();
                if (left <= 0)
                    countdownFrame.Continue = false;
            };
            timer.Start();
            // PushFrame runs a nested message loop and returns only when the timer reaches 0 or
            // Escape clears Continue, so the method stays synchronous while the UI keeps working.
            Dispatcher.PushFrame(countdownFrame);
            // The timer is stopped after the loop, so a cancelled countdown leaves no further
            // ticks.
            timer.Stop();
            countdownFrame = null;

            txtCountdown.Visibility = Visibility.Collapsed;
            // The webcam is moved to or from its own window according to IsRecording as it stands
            // when the countdown ends.
            UpdateWebcamWindow();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit, cancelled: {0}", countdownCancelled);
            return !countdownCancelled;
        }

        /// <summary>
        /// The banner covers the bounding box of all given outputs, converted from pixels to canvas
        /// units; two 1920-wide outputs side by side give one 3840-pixel area. Null or empty input
        /// leaves the title as it was.
        /// </summary>
        public void ShowMonitorTitle(TDisplayAdapterOutputCore[] outputs, string title)
        {
            if (outputs == null || outputs.Length == 0)
                return;
            var area = new Int32Rect(outputs.Min(x => x.Left), outputs.Min(x => x.Top), 0, 0);
            area.Width = outputs.Max(x => x.Right) - area.X;
            area.Height = outputs.Max(x => x.Bottom) - area.Y;
            var r = ToWpf(area);
            Canvas.SetLeft(brdMonitorTitle, r.Left);
            Canvas.SetTop(brdMonitorTitle, r.Top);
            brdMonitorTitle.Width = r.Width;
            brdMonitorTitle.Height = r.Height;
            txtMonitorTitle.Text = title;
            brdMonitorTitle.Visibility = Visibility.Visible;
        }

        public void HideMonitorTitle()
        {
            brdMonitorTitle.Visibility = Visibility.Collapsed;
        }

        #region Webcam
        /// <summary>
        /// The webcam keeps its place in settings (VideoCaptureRect, WPF units relative to the
        /// desktop); a new or moved place is pulled inside the selection when screen capture is on.
        /// </summary>
        public void CheckWebcamLocation(Rect? rect = null, bool moved = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, rect: {0}, moved: {1}", rect, moved);
            // A null rect takes the stored place; width and height are always replaced by the size
            // from WebcamSize.
            var r = rect ?? app.recorderSettings.VideoCaptureRect;
            var size = WebcamSize();
            r.Width = size.Width;
            r.Height = size.Height;
            var area = app.recorderSettings.ScreenCaptureEnabled ? FrameRect : new Rect(0, 0, Width, Height);
            // A stored place of 0,0 counts as unset and, unless the user moved the webcam, puts it
            // 20 units in from the area's bottom-left corner.
            if (r.X == 0 && r.Y == 0 && !moved)
            {
                r.X = area.Left + 20;
                r.Y = area.Bottom - r.Height - 20;
            }
            // The place is then clamped inside the area; if the webcam is larger than the area,
            // Max is applied last, so the left or top edge wins.
            r.X = Math.Max(area.Left, Math.Min(r.X, area.Right - r.Width));
            r.Y = Math.Max(area.Top, Math.Min(r.Y, area.Bottom - r.Height));
            // The clamped place is written back as the stored place for the next call.
            app.recorderSettings.VideoCaptureRect = r;
            Canvas.SetLeft(brdWebcam, r.Left);
            Canvas.SetTop(brdWebcam, r.Top);
            brdWebcam.Width = r.Width;
            brdWebcam.Height = r.Height;
            // When moved is true the separate webcam window is left where it is.
            if (webcamWindow != null && !moved)
                webcamWindow.UpdateSizeAndPosition(r);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        private Size WebcamSize()
        {
            // Width is fixed at 240 units; a circle is square, other shapes follow the camera
            // format's aspect, so 1280x720 gives 240x135. Max(1, ...) avoids dividing by zero when
            // the format width is 0.
            double width = 240;
            double height = app.recorderSettings.VideoCaptureShape == FBVideoCaptureShape.Cirlce ? width : width * webcamPreviewControl.FormatHeight / Math.Max(1, webcamPreviewControl.FormatWidth);
            return new Size(width, height);
        }

        /// <summary>
        /// Applies the shape from settings to the webcam; on start the place is checked as well.
        /// </summary>
        public void SetWebcamSizeMode(bool start)
        {
            var size = WebcamSize();
            switch (app.recorderSettings.VideoCaptureShape)
            {
                case FBVideoCaptureShape.Cirlce:
                    // A radius of half the width turns the square into a circle.
                    brdWebcam.CornerRadius = new CornerRadius(size.Width / 2);
                    break;
                case FBVideoCaptureShape.RoundCorners:
                    brdWebcam.CornerRadius = new CornerRadius(16);
                    break;
                default:
                    brdWebcam.CornerRadius = new CornerRadius(0);
                    break;
            }
            // Clip uses the top-left radius for both axes, so the preview's content is cut to the
            // same shape as the border.
            brdWebcam.Clip = new RectangleGeometry(new Rect(size), brdWebcam.CornerRadius.TopLeft, brdWebcam.CornerRadius.TopLeft);
            // On start the stored place is used; otherwise the current place is kept and
            // re-clamped with the new size.
            CheckWebcamLocation(start ? (Rect?)null : GetWebcamNewLocation());
        }

        /// <summary>
        /// Webcam place in screen pixels.
        /// </summary>
        public Int32Rect GetWebcamRect()
        {
            // Converted from the border's current canvas place, not from settings.
            return ToPixels(GetWebcamNewLocation());
        }

        public Rect GetWebcamNewLocation()
        {
            return new Rect(Canvas.GetLeft(brdWebcam), Canvas.GetTop(brdWebcam), brdWebcam.Width, brdWebcam.Height);
        }

        public void StartWebcamPreview()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            webcamPreviewStarted = true;
            // The preview is given this window's native handle.
            webcamPreviewControl.StartPreview(new WindowInteropHelper(this).Handle);
            SetVisible(visible);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void RestartWebcamPreview()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            // Does nothing unless a preview was started.
            if (webcamPreviewStarted)
                webcamPreviewControl.RestartPreview(new WindowInteropHelper(this).Handle);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// keepDrawing leaves the last frame shown, keepVisible leaves the webcam on screen (as the
        /// recorder takes the device over), wait blocks until the preview thread let it go.
        /// </summary>
        public void StopWebcamPreview(bool keepDrawing, bool keepVisible = false, bool wait = false)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter, keepDrawing: {0}, keepVisible: {1}, wait: {2}", keepDrawing, keepVisible, wait);
            webcamPreviewControl.StopPreview(keepDrawing);
            // WaitForStateComplete blocks the calling thread until the preview's state change has
            // finished.
            if (wait)
                webcamPreviewControl.WaitForStateComplete(false);
            if (!keepVisible)
            {
                webcamPreviewStarted = false;
                // Dispatcher.Invoke lets this be called from a thread other than the UI one.
                Dispatcher.Invoke(() => SetVisible(visible));
            }
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        public void StartPreviewFromCoreWebcam()
        {
            webcamPreviewStarted = true;
            webcamPreviewControl.StartPreviewFromCoreWebcam();
            SetVisible(visible);
        }

        public void DetachPreviewFromCoreWebcam()
        {
            webcamPreviewControl.DetachPreviewFromCoreWebcam();
        }

        /// <summary>
        /// While a recording keeps the webcam as its own track, the preview moves to a window the
        /// screen capture leaves out; otherwise it is drawn here, inside the recorded screen.
        /// </summary>
        public void UpdateWebcamWindow()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            bool separate = IsRecording && mainWindow.IsVideoCaptureAsSeparateTrack;
            // Only a change of state acts: the one preview control moves from the border into a
            // new WebcamWindow, or back out of it into the border; when the state already matches
            // nothing moves.
            if (separate && webcamWindow == null)
            {
                // The control is detached from the border first because a WPF element can have
                // only one parent.
                brdWebcam.Child = null;
                webcamWindow = new WebcamWindow();
                webcamWindow.AddWebcamControl(webcamPreviewControl);
                webcamWindow.Show();
            }
            else if (!separate && webcamWindow != null)
            {
                var control = webcamWindow.ExcludeWebcamControl();
                webcamWindow.DoClose();
                webcamWindow = null;
                brdWebcam.Child = control;
            }
            SetVisible(visible);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Drawing
        public DrawMode CurrentDrawMode
        {
            get { return drawMode; }
            set
            {
                drawMode = value;
                UpdateInkCanvas();
            }
        }

        public bool IsDrawingsEraseMode
        {
            get { return drawingsEraseMode; }
            set
            {
                drawingsEraseMode = value;
                UpdateInkCanvas();
            }
        }

        private void UpdateInkCanvas()
        {
            // Erase mode on its own is enough to make the canvas active.
            bool active = drawMode != DrawMode.None || drawingsEraseMode;
            // A nearly transparent background takes the mouse; with none, clicks reach the desktop.
            inkCanvas.Background = active ? new SolidColorBrush(Color.FromArgb(1, 255, 255, 255)) : null;
            // Erase mode wins over any draw mode; shape and text tools get EditingMode None so the
            // canvas draws no ink while the mouse handlers build the element.
            if (drawingsEraseMode)
                inkCanvas.EditingMode = InkCanvasEditingMode.EraseByStroke;
            else if (drawMode == DrawMode.Pen || drawMode == DrawMode.Highlighter)
                inkCanvas.EditingMode = InkCanvasEditingMode.Ink;
            else
                inkCanvas.EditingMode = InkCanvasEditingMode.None;
            // Attributes are rebuilt on each call from InitialColor and InitialThickness, which is
            // how a changed colour or thickness reaches later strokes.
            inkCanvas.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = InitialColor,
                Width = InitialThickness,
                Height = InitialThickness,
                IsHighlighter = drawMode == DrawMode.Highlighter,
                FitToCurve = true
            };
            // Activating takes focus from other windows so keys such as Escape and Ctrl+Z reach
            // this overlay.
            if (active)
                Activate();
        }

        private void inkCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Ink modes are handled by the canvas; the colour and thickness may have changed since.
            if (inkCanvas.EditingMode == InkCanvasEditingMode.Ink)
            {
                UpdateInkCanvas();
                return;
            }
            if (drawingsEraseMode)
            {
                // Erase-by-stroke removes only ink; an element is removed here only when it is
                // itself the click's original source and a direct child of the canvas.
                var element = e.OriginalSource as UIElement;
                if (element != null && inkCanvas.Children.Contains(element))
                {
                    inkCanvas.Children.Remove(element);
                    drawings.Remove(element);
                }
                return;
            }
            // The press point anchors the shape; MouseMove and MouseLeftButtonUp stretch it from
            // there.
            shapeStart = e.GetPosition(inkCanvas);
            var brush = new SolidColorBrush(InitialColor);
            switch (drawMode)
            {
                case DrawMode.Arrow:
                    currentShape = new Path { Stroke = brush, StrokeThickness = InitialThickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                    break;
                case DrawMode.Rect:
                    currentShape = new Rectangle { Stroke = brush, StrokeThickness = InitialThickness };
                    break;
                case DrawMode.Ellipse:
                    currentShape = new Ellipse { Stroke = brush, StrokeThickness = InitialThickness };
                    break;
                case DrawMode.Text:
                    // InitialThickness serves as the font size; the box is placed at the click
                    // point and added to the undo list.
                    var textBox = new TextBox { Foreground = brush, FontSize = InitialThickness, Background = Brushes.Transparent, BorderThickness = new Thickness(0), MinWidth = 40, AcceptsReturn = true };
                    InkCanvas.SetLeft(textBox, shapeStart.X);
                    InkCanvas.SetTop(textBox, shapeStart.Y);
                    inkCanvas.Children.Add(textBox);
                    drawings.Add(textBox);
                    Activate();
                    // Focus is deferred to Input priority so the new box is in the tree before it
                    // takes focus.
                    Dispatcher.BeginInvoke((Action)(() => textBox.Focus()), DispatcherPriority.Input);
                    e.Handled = true;
                    return;
                // Any other mode, None included, adds nothing.
                default:
                    return;
            }
            inkCanvas.Children.Add(currentShape);
            drawings.Add(currentShape);
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the canvas.
            inkCanvas.CaptureMouse();
            // The shape starts with zero size at the press point.
            UpdateShape(shapeStart);
            e.Handled = true;
        }

        private void inkCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (currentShape != null)
                UpdateShape(e.GetPosition(inkCanvas));
        }

        private void inkCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (currentShape != null)
            {
                UpdateShape(e.GetPosition(inkCanvas));
                currentShape = null;
                inkCanvas.ReleaseMouseCapture();
            }
        }

        private void UpdateShape(Point end)
        {
            if (currentShape is Path path)
            {
                // Shaft plus two head strokes at 30 degrees either side of it.
                var v = shapeStart - end;
                // v points from the tip back to the start, so its two rotations give head strokes
                // that trail behind the tip.
                double len = v.Length;
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    ctx.BeginFigure(shapeStart, false, false);
                    ctx.LineTo(end, true, false);
                    // A zero-length arrow draws only the shaft, which avoids dividing by zero.
                    if (len > 0)
                    {
                        // Head strokes are 4 times the thickness plus 10 long, or the whole arrow
                        // if it is shorter; thickness 6 gives 34.
                        v *= Math.Min(len, 4 * InitialThickness + 10) / len;
                        var m1 = new RotateTransform(30).Value;
                        var m2 = new RotateTransform(-30).Value;
                        ctx.BeginFigure(end + m1.Transform(v), false, false);
                        ctx.LineTo(end, true, false);
                        ctx.LineTo(end + m2.Transform(v), true, false);
                    }
                }
                path.Data = geometry;
                return;
            }
            // Rect and ellipse fill the box spanned by the press and current points whichever way
            // the mouse went; pressing at 100,100 and dragging to 40,160 gives left 40, top 100,
            // 60 by 60.
            InkCanvas.SetLeft(currentShape, Math.Min(shapeStart.X, end.X));
            InkCanvas.SetTop(currentShape, Math.Min(shapeStart.Y, end.Y));
            currentShape.Width = Math.Abs(end.X - shapeStart.X);
            currentShape.Height = Math.Abs(end.Y - shapeStart.Y);
        }

        /// <summary>
        /// One call removes at most one drawing, and nothing when none remain.
        /// </summary>
        public void UndoDrawing()
        {
            // Strokes erased since are skipped, so the undo takes the last drawing still shown.
            while (drawings.Count > 0)
            {
                var last = drawings[drawings.Count - 1];
                drawings.RemoveAt(drawings.Count - 1);
                if (last is Stroke stroke && inkCanvas.Strokes.Contains(stroke))
                {
                    inkCanvas.Strokes.Remove(stroke);
                    return;
                }
                if (last is UIElement element && inkCanvas.Children.Contains(element))
                {
                    inkCanvas.Children.Remove(element);
                    return;
                }
            }
        }

        /// <summary>
        /// Ink, elements and the undo list are cleared together, so undo has nothing left
        /// afterwards.
        /// </summary>
        public void EraseAllDrawings()
        {
            inkCanvas.Strokes.Clear();
            inkCanvas.Children.Clear();
            drawings.Clear();
        }

        /// <summary>
        /// Ctrl+Z undoes the last drawing (also from the side panel, which forwards its keys).
        /// </summary>
        public void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl must be the only modifier; presses inside a text drawing are left to the text
            // box.
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control && !(e.OriginalSource is TextBox))
            {
                UndoDrawing();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Escape cancels the countdown, or ends the drawing tool in use.
        /// </summary>
        public void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            // Escape is checked in this order: a running countdown, then a focused text box, then
            // the drawing tools.
            if (countdownFrame != null)
            {
                countdownCancelled = true;
                countdownFrame.Continue = false;
            }
            else if (e.OriginalSource is TextBox)
            {
                // Leaving the text box keeps the text tool selected.
                Keyboard.ClearFocus();
            }
            else
            {
                CurrentDrawMode = DrawMode.None;
                IsDrawingsEraseMode = false;
            }
            e.Handled = true;
        }
        #endregion

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Ordinary close attempts such as Alt+F4 are cancelled until DoClose sets allowClose.
            e.Cancel = !allowClose;
        }

        public void DoClose()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            CloseWindowFrame();
            if (webcamWindow != null)
            {
                webcamWindow.DoClose();
                webcamWindow = null;
            }
            // DisposeWebcamExec is called on the preview control before the cover closes and
            // before this window closes.
            webcamPreviewControl.DisposeWebcamExec();
            cover.DoClose();
            // allowClose is set just before Close so Window_Closing lets this close through.
            allowClose = true;
            Close();
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
    }
}

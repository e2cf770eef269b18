using PrideVex;
using PrideVex.Social;
using BBLogLibraryCore;
using FBEditorCore;
using FBProEditorUI.Data;
using FBProEditorUI.Dialogs;
using FBProEditorUI.MovieObjects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FBProEditorUI.Controls
{
    /// <summary>
    /// Interaction logic for Timeline.xaml
    /// </summary>
    public partial class Timeline : UserControl
    {
        /// <summary>
        /// A moving object with its effect objects
        /// </summary>
        private class MOBaseTimelineGroup
        {
            /// <summary>
            /// Main control of the group. StartMoveObject builds one group for each selected or
            /// grabbed control whose object allows move and resize.
            /// </summary>
            public MOBaseTimeline obj;
            /// <summary>
            /// Effect controls of obj's object, taken from GetEffectControls.
            /// UpdateLockedMovieObject repositions them so they follow obj during a drag.
            /// </summary>
            public MOBaseTimeline[] relatedObjs;
        }

        /// <summary>
        /// Handler signature for TimelineTime; the event args carry a time in seconds and a
        /// TimelineTimeKind.
        /// </summary>
        public delegate void TimelineTimeEventHandler(object sender, TimelineTimeEventArgs e);
        public delegate void TimelinePopupEventHandler(object sender, TimelinePopupEventArgs e);

        #region Static properties
        /// <summary>
        /// Bubbling routed event, so any ancestor element can react. In this class it is raised
        /// with TimelineTimeKind.PosChanged after a click, after a thumb drag ends, and from
        /// ScrollAndPosition.
        /// </summary>
        public static readonly RoutedEvent TimelineTimeEvent = EventManager.RegisterRoutedEvent(nameof(TimelineTime), RoutingStrategy.Bubble, typeof(TimelineTimeEventHandler), typeof(Timeline));

        public event TimelineTimeEventHandler TimelineTime
        {
            add { AddHandler(TimelineTimeEvent, value); }
            remove { RemoveHandler(TimelineTimeEvent, value); }
        }

        private void RaiseTimelineTimeEvent(double time, TimelineTimeKind kind)
        {
            var args = new TimelineTimeEventArgs(TimelineTimeEvent, time, kind);
            RaiseEvent(args);
        }

        /// <summary>
        /// Bubbling routed event whose args carry an arbitrary object and a TimelinePopupKind.
        /// </summary>
        public static readonly RoutedEvent TimelinePopupEvent = EventManager.RegisterRoutedEvent(nameof(TimelinePopup), RoutingStrategy.Bubble, typeof(TimelinePopupEventHandler), typeof(Timeline));

        public event TimelinePopupEventHandler TimelinePopup
        {
            add { AddHandler(TimelinePopupEvent, value); }
            remove { RemoveHandler(TimelinePopupEvent, value); }
        }

        private void RaiseTimelinePopupEvent(object obj, TimelinePopupKind kind)
        {
            var args = new TimelinePopupEventArgs(TimelinePopupEvent, obj, kind);
            RaiseEvent(args);
        }

        /// <summary>
        /// Gates mouse editing of objects and keyboard navigation. It defaults to false, and
        /// UpdateState sets it to true only while MainWindow is not playing.
        /// </summary>
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(Timeline), new PropertyMetadata(false));
        public bool IsEditable
        {
            get { return (bool)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        public static readonly DependencyProperty DevModeProperty = DependencyProperty.Register("DevMode", typeof(bool), typeof(Timeline), new PropertyMetadata(false));
        public bool DevMode
        {
            get { return (bool)GetValue(DevModeProperty); }
            set { SetValue(DevModeProperty, value); }
        }

        /// <summary>
        /// Bound flag for the empty-timeline hint. UpdateDragDropPlaceholder sets it true when
        /// MOManager has no objects, and every DragOver with a recognised item forces it false.
        /// </summary>
        public static readonly DependencyProperty IsDragDropPlaceholderVisibleProperty = DependencyProperty.Register("IsDragDropPlaceholderVisible", typeof(bool), typeof(Timeline));
        public bool IsDragDropPlaceholderVisible
        {
            get { return (bool)GetValue(IsDragDropPlaceholderVisibleProperty); }
            set { SetValue(IsDragDropPlaceholderVisibleProperty, value); }
        }

        public static readonly DependencyProperty IsTransitionDragDropProperty = DependencyProperty.Register("IsTransitionDragDrop", typeof(bool), typeof(Timeline));
        public bool IsTransitionDragDrop
        {
            get { return (bool)GetValue(IsTransitionDragDropProperty); }
            set { SetValue(IsTransitionDragDropProperty, value); }
        }
        #endregion

        #region Public properties
        /// <summary>
        /// Play position in seconds. SetPosition keeps it within 0..VideoDuration.
        /// </summary>
        private double _Position;

        public double Position
        {
            get
            {
                return _Position;
            }
            set
            {
                // Assigning the current value does nothing. Any other value goes through
                // SetPosition, which clamps it, frame-aligns it at maximum zoom, scrolls the view
                // and syncs the open editors.
                if (_Position != value)
                    SetPosition(value, false);
            }
        }

        /// <summary>
        /// Zoom factor. At 0 the whole TimelineDuration fits the fit width; at 1 the zoom is
        /// MaxPixelsPerSecond pixels per second. The mapping between the two is done in CalcMarks.
        /// </summary>
        private double _Scale;
        public delegate void ScaleChangedHandler(double scale);
        /// <summary>
        /// Raised by RecalcScale and FitScale when they change _Scale. SetScale clamps and applies
        /// a new value without raising it.
        /// </summary>
        public event ScaleChangedHandler ScaleChanged;

        // From 0 to 1
        public double Scale
        {
            get
            {
                return _Scale;
            }
            set
            {
                SetScale(value);
            }
        }

        /// <summary>
        /// Time in seconds at the left edge of the view. Setting it asks ScrollTimeline to put that
        /// time exactly at the left edge; nothing scrolls while scroll.Maximum is 0.
        /// </summary>
        public double ScrollPosition
        {
            get
            {
                return scroll.Value / PixelsPerSecond;
            }
            set
            {
                ScrollTimeline(value, true);
            }
        }
        #endregion

        /// <summary>
        /// Auto-scroll ticker, started while the pointer or the dragged item is past the left or
        /// right edge during a scrub, an object drag or a drop (see OnMouseMoveTimer).
        /// </summary>
        private DispatcherTimer MouseMoveTimer = new DispatcherTimer();
        /// <summary>
        /// Scrolls the track viewer up or down while a dragged item is within 20 pixels of its top
        /// or bottom edge.
        /// </summary>
        private DispatcherTimer VertScrollTimer = new DispatcherTimer();
        /// <summary>
        /// Collects Ctrl+wheel zoom steps; the sum accumulated in curScaleChangeValue is applied on
        /// a tick.
        /// </summary>
        private DispatcherTimer ScaleScrollTimer = new DispatcherTimer();

        /// <summary>
        /// Width of the objects grid in pixels. The visible span in seconds is this width divided
        /// by PixelsPerSecond.
        /// </summary>
        private double TimelineWidth
        {
            get { return gridObjects.ActualWidth; }
        }

        /// <summary>
        /// Pixel width that the fully zoomed-out scale (Scale 0) fits the timeline into. SetScale
        /// and RecalcScale(true) set it to the current width with a floor of 1; before layout it is
        /// 1.
        /// </summary>
        private double MinScalePixels = 1.0;

        /// <summary>
        /// Used as the number of small steps per major ruler step, and elsewhere also as the ruler
        /// font size, as a 10-pixel gap, as the base in RoundMarksTime and as the vertical
        /// auto-scroll step.
        /// </summary>
        const double MarkCount = 10;
        /// <summary>
        /// Target pixel width of one small mark step. 15 × 10 = 150 pixels is the width that
        /// CalcMarks rounds to a major step.
        /// </summary>
        const double MarkWidthDefault = 15;
        /// <summary>
        /// Pixels per second at Scale 1. It also sets the resolution, 1/375 s, at which wave data
        /// is requested.
        /// </summary>
        const double MaxPixelsPerSecond = 375;

        private BBRelayCommand _PasteCommand;
        public BBRelayCommand PasteCommand
        {
            get
            {
                if (_PasteCommand is null)
                {
                    // Created on first access. It can execute only while MainWindow.HasPasteObject
                    // is true.
                    _PasteCommand = new BBRelayCommand(x => { OnPaste(); }, y => { return MainWindow.HasPasteObject; });
                }
                return _PasteCommand;
            }
        }

        private const double MovieObjectMargin = 8.0;

        private BBRelayCommand _DeleteEmptySpaceCommand;
        public BBRelayCommand DeleteEmptySpaceCommand
        {
            get
            {
                if (_DeleteEmptySpaceCommand is null)
                {
                    // No can-execute predicate is passed. OnDeleteEmptySpace itself does nothing
                    // unless curEmptySpaceTrack is set.
                    _DeleteEmptySpaceCommand = new BBRelayCommand(x => { OnDeleteEmptySpace(); }, null);
                }
                return _DeleteEmptySpaceCommand;
            }
        }

        public static readonly DependencyProperty DeleteEmptySpaceProperty = DependencyProperty.Register("DeleteEmptySpace", typeof(System.Windows.Input.ICommand), typeof(Timeline));

        /// <summary>
        /// Resolved once in the constructor. The moManager and videoPlayer properties go through it
        /// and return null while it is null.
        /// </summary>
        private MainWindow mainWindow;
        private App app
        {
            get { return Application.Current as App; }
        }

        internal MOManager moManager
        {
            get { return mainWindow?.moManager; }
        }

        private VideoPlayer videoPlayer
        {
            get { return mainWindow?.videoPlayer; }
        }

        /// <summary>
        /// Length in seconds of the loaded video; 0 means no video. SetVideoProps compares old and
        /// new values to decide whether to rescale.
        /// </summary>
        public double VideoDuration { get; private set; }

        private double TimelineDuration
        {
            get
            {
                // The ruler extends 70% past the video end, so a 100 s video gives a 170 s
                // timeline. With no video the span is MOManager.DefaultObjectDuration.
                if (VideoDuration != 0)
                    return VideoDuration * 1.7;
                return MOManager.DefaultObjectDuration;
            }
        }

        /// <summary>
        /// Ruler step in seconds between labelled marks. Set by CalcMarks and read by
        /// MarkTimeFormat and RedrawTimelineBack.
        /// </summary>
        double MajorMarkTime;

        // Calculate the time step between the marks
        private void CalcMarks()
        {
            // Works in seconds per pixel. margin is the value at Scale 0, where the whole timeline
            // fits MinScalePixels. minPixel is 1/MaxPixelsPerSecond unless margin is smaller
            // still. Scale interpolates linearly from margin down to minPixel.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Example: a 170 s timeline on 1000 pixels gives a margin of 0.17 s per pixel. Scale 0
            // then yields about 5.9 pixels per second and Scale 1 yields 375.
            double margin = TimelineDuration / MinScalePixels;
            double minPixel = Math.Min(1.0 / MaxPixelsPerSecond, margin);
            double pixel = minPixel + (margin - minPixel) * (1 - _Scale);

            // Seconds covered by 150 pixels. At 0.17 s per pixel that is 25.5 s, which
            // RoundMarksTime turns into a 50 s major step.
            double width = pixel * MarkWidthDefault * MarkCount;
            MajorMarkTime = RoundMarksTime(width);

            // pixel is zero when TimelineDuration is zero; in that case PixelsPerSecond falls back
            // to 1 instead of dividing by zero.
            PixelsPerSecond = pixel != 0 ? 1 / pixel : 1;

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Current zoom in pixels per second. Only CalcMarks writes it, and every seconds-to-pixels
        /// conversion in this control multiplies by it.
        /// </summary>
        public double PixelsPerSecond { get; private set; }

        public Timeline()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            InitializeComponent();
            // Taken from the running App. If Application.Current is not an App, or its MainWindow
            // is not a MainWindow, this stays null and the moManager and videoPlayer shortcuts
            // return null.
            mainWindow = app?.MainWindow as MainWindow;

            // Leaves room for one default-height track plus the 8-pixel gaps above and below it.
            cvObjects.MinHeight = MovieObject.TrackHeight + 16;

            MouseMoveTimer.Interval = TimeSpan.FromMilliseconds(120);
            MouseMoveTimer.Tick += OnMouseMoveTimer;
            VertScrollTimer.Interval = TimeSpan.FromMilliseconds(60);
            VertScrollTimer.Tick += OnVertScrollTimer;
            ScaleScrollTimer.Interval = TimeSpan.FromMilliseconds(60);
            ScaleScrollTimer.Tick += OnScaleScrollTimer;
            // Starts empty: duration 0, controls requested (CreateMovieObjects returns early
            // without an MOManager) and a full redraw.
            SetVideoProps(0, true, false, true);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void SetVideoProps(double Duration, bool updateObjects = true, bool fitTimelineScale = false, bool redrawTimeline = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter Duration: {0}, updateObjects: {1}, fitTimelineScale: {2}, redrawTimeline: {3}", Duration, updateObjects, fitTimelineScale, redrawTimeline);
            // Rescales only when switching from one real duration to another, so the
            // pixels-per-second zoom survives the change. When either the old or the new duration
            // is 0, the previous Scale is kept as is.
            bool recalcScale = (VideoDuration != Duration) && VideoDuration != 0 && Duration != 0;
            // A change of duration forces a redraw even if the caller passed false.
            redrawTimeline |= VideoDuration != Duration;
            VideoDuration = Duration;
            // Resets the play position and the scroll to the start. scroll.Maximum is zeroed here;
            // UpdateScroll recomputes it for the new duration.
            _Position = 0;
            scroll.Maximum = 0;
            scroll.Value = 0;

            // Fitting sets Scale to 0, so the whole timeline is visible. Otherwise RecalcScale
            // keeps the old PixelsPerSecond. CalcMarks below then turns the resulting Scale into
            // the new PixelsPerSecond and mark step.
            if (fitTimelineScale)
                FitScale();
            else if (recalcScale)
                RecalcScale(false);

            CalcMarks();
            if (updateObjects)
                CreateMovieObjects();
            // Passing -1 keeps the scroll value and lets ScrollTimelineEvent bring the play
            // position, now 0, into view and redraw.
            UpdateScroll(-1, redrawTimeline);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void RecalcScale(bool updateMinScale)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter updateMinScale: {0}", updateMinScale);
            // With updateMinScale, the fit width follows the current control width, with a floor
            // of 1.
            if (updateMinScale)
                MinScalePixels = Math.Max(1, TimelineWidth);

            double newScale = 0;
            if (TimelineDuration > 0)
            {
                // Inverts the mapping used in CalcMarks: it solves pixel = minPixel + (margin -
                // minPixel)(1 - Scale) for Scale using the current PixelsPerSecond, clamped to
                // 0..1. If the timeline grows so that the old zoom would now lie beyond full fit,
                // Scale becomes 0.
                double margin = TimelineDuration / MinScalePixels;
                double minPixel = Math.Min(1.0 / MaxPixelsPerSecond, margin);
                double pixel = 1.0 / PixelsPerSecond;
                newScale = 1 - Math.Min(Math.Max((pixel - minPixel) / (margin - minPixel), 0), 1);
            }
            // ScaleChanged fires only on a real change. Neither PixelsPerSecond nor the marks are
            // touched here; SetVideoProps calls CalcMarks afterwards.
            if (_Scale != newScale)
            {
                _Scale = newScale;
                ScaleChanged?.Invoke(_Scale);
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void FitScale()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Only changes the stored scale and notifies. CalcMarks must still run for it to take
            // effect, as SetVideoProps does.
            if (_Scale != 0)
            {
                _Scale = 0;
                ScaleChanged?.Invoke(_Scale);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Calculate scale value where video duration equals to timeline width
        public double GetVideoFitScale()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Uses the same interpolation as CalcMarks, solved for the pixel size at which
            // VideoDuration spans MinScalePixels. Example: a 100 s video on 1000 pixels gives
            // margin 0.17 and videoMargin 0.1, so the result is 1 - 0.0973/0.1673 ≈ 0.42. The
            // result is not clamped.
            double margin = TimelineDuration / MinScalePixels;
            double videoMargin = VideoDuration / MinScalePixels;
            double minPixel = Math.Min(1.0 / MaxPixelsPerSecond, margin);
            double result = 1 - (videoMargin - minPixel) / (margin - minPixel);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", result);
            return result;
        }

        // Round the mark step to 1, 2, 5 or 10 times a power of ten
        private static double RoundMarksTime(double value)
        {
            // Zero is returned unchanged, because Log10 of zero is negative infinity.
            if (value == 0)
                return 0;

            // exp is minus the decimal exponent of value, so value × 10^exp lies in [1, 10). For
            // example, 25.5 gives exp -1 and 0.3 gives exp 1.
            int exp = -(int)Math.Floor(Math.Log10(Math.Abs(value)));
            // Rounds to one significant digit. Math.Round cannot take a negative digit count, so
            // for exp < 0 the value is first scaled down by the power of ten. 25.5 becomes 30.
            double pow = (exp >= 0) ? Math.Round(value, exp) : Math.Round(value / Math.Pow(MarkCount, -exp)) * Math.Pow(MarkCount, -exp);
            // The leading digit: 3 for 25.5. A value such as 9.6 can round up to 10.
            double result = pow * Math.Pow(MarkCount, exp);

            // Digits above 5 become 10, digits 3 to 5 become 5, and 1 and 2 stay. So 25.5 gives
            // digit 3, then 5, returned as 50; 7 returns 10; 0.3 returns 0.5.
            if (result > 5)
                result = MarkCount;
            else if (result > 2)
                result = 5;

            return result / Math.Pow(MarkCount, exp);
        }

        private bool IsMaxZoom
        {
            // True when Scale is 1 within 0.0001 and an MOManager exists. Callers depend on this
            // before they read EditorCore.VideoFPS.
            get { return moManager != null && Math.Abs(_Scale - 1) < 0.0001; }
        }

        // Set the play position
        private void SetPosition(double value, bool resetSelection, bool checkMovieObject = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter value: {0}, checkMovieObject: {1}", value, checkMovieObject);
            _Position = value;
            // Clamped to 0..VideoDuration, so with no video the position is 0.
            _Position = Math.Max(Math.Min(_Position, VideoDuration), 0);
            // At maximum zoom the position snaps to a frame boundary. Normally it rounds down to
            // the previous frame, but a remainder within 1e-6 of a full frame counts as already
            // aligned and is pushed up to that frame. At 25 fps (0.04 s frames), 0.13 becomes 0.12
            // and 0.11999999 becomes 0.12.
            if (IsMaxZoom)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "MaxZoom is used, FPS: {0}", moManager.EditorCore.VideoFPS);
                double sampleTime = 1.0 / moManager.EditorCore.VideoFPS;
                if (Math.Abs(_Position % sampleTime - sampleTime) < 1e-6)
                {
                    _Position += sampleTime - (_Position % sampleTime);
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Position is aligned to FPS, just realign it: {0}", _Position);
                }
                else
                {
                    _Position -= _Position % sampleTime;
                    BBLog.Info(MethodInfo.GetCurrentMethod(), "Position is not aligned to FPS, align it: {0}", _Position);
                }
            }
            // Scrolls by whole pages if the new position left the view, and moves the position
            // mark. Passing checkMovieObject false skips syncing the open editors with the
            // selection and the play position.
            ScrollTimelineEvent(_Position, false);
            if (checkMovieObject)
                CheckMovieObject();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// For callers that sync the editors themselves, such as SetScale when it re-aligns the
        /// existing position after a zoom.
        /// </summary>
        internal void SetPositionNoCheckMovieObject(double value)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter value: {0}", value);
            SetPosition(value, false, false);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Set the zoom level
        private void SetScale(double value)
        {
            // Chooses an anchor time that must stay at the same screen x across the zoom. While a
            // Ctrl+wheel change is pending this is the time under the wheel, otherwise the play
            // position. If the anchor is not visible, the time at the left edge is kept instead.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter value: {0}", value);
            double centerTime = 0, centerTimeShift = 0;
            if (PixelsPerSecond != 0)
            {
                double time = ScaleScrollTimer.IsEnabled ? curScaleChangePosition : _Position;
                double timePos = time * PixelsPerSecond;
                // Example: position 10 s at 20 px/s lies at 200 px. With scroll 150 and width 800
                // it is visible at x = 50. If the new scale gives 40 px/s, UpdateScroll receives
                // 400 - 50 = 350, which keeps the anchor at x = 50.
                if (timePos >= scroll.Value && timePos < scroll.Value + scroll.ViewportSize)
                {
                    centerTime = time;
                    centerTimeShift = timePos - scroll.Value;
                }
                else
                    centerTime = ScrollPosition;
            }

            // MinScalePixels is refreshed before CalcMarks so that Scale 0 fits the current width.
            MinScalePixels = Math.Max(1, TimelineWidth);
            // Clamped to 0..1, without raising ScaleChanged.
            _Scale = Math.Max(0, Math.Min(1, value));
            CalcMarks();
            UpdateScroll((centerTime * PixelsPerSecond) - centerTimeShift, true);
            // Redraw is needed here because UpdateScroll with an explicit value only sets
            // scroll.Value and draws nothing.
            Redraw();
            // Re-applies the position so that it becomes frame-aligned if this zoom reached the
            // maximum.
            SetPositionNoCheckMovieObject(_Position);

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Pending Ctrl+wheel zoom delta, and the time under the pointer at the last wheel step.
        /// SetScale uses that time as its anchor.
        /// </summary>
        double curScaleChangeValue = 0, curScaleChangePosition = 0;

        private string MarkTimeFormat(double time, bool roundCeil = false)
        {
            // Zero prints as a plain 0, without the mm:ss form.
            if (time == 0)
                return "0";

            // roundCeil is requested for the label at the very end of the visible timeline.
            if (roundCeil)
                time = Math.Ceiling(time);
            else
            {
                // Snaps the fractional part according to the ruler step: below 0.2 s to tenths,
                // below 0.5 s to multiples of 0.2 s, otherwise to halves. Example with a 1 s step:
                // 75.3 s has fract 0.3, Math.Round(0.06, 1) = 0.1, times 5 = 0.5, giving 75.5.
                double fract = time - Math.Round(time);
                if (MajorMarkTime < 0.2)
                    time = Math.Round(time, 1);
                else if (MajorMarkTime < 0.5)
                    time = Math.Round(time) + Math.Round(fract / 2, 1) * 2;
                else
                    time = Math.Round(time) + Math.Round(fract / 5, 1) * 5;
            }

            // Formats as mm:ss, prefixed with hh: when there are hours and suffixed with a tenths
            // digit when milliseconds remain. So 75.5 s prints as 01:15.5.
            TimeSpan tsp = TimeSpan.FromSeconds(time);
            int h = tsp.Hours, m = tsp.Minutes, s = tsp.Seconds, ms = tsp.Milliseconds;
            string res = string.Format("{0:00}:{1:00}", m, s);
            if (h > 0)
                res = string.Format("{0:00}:", h) + res;
            if (ms > 0)
                res += string.Format(".{0}", ms / 100);
            return res;
        }

        private void RedrawTimelineBack()
        {
            // Rebuilt from scratch on every redraw; every ruler shape lives in cvTimelineBack.
            cvTimelineBack.Children.Clear();
            // Drawing stops at the canvas width or at the timeline end, whichever comes first in
            // view.
            double w = Math.Min(cvTimeline.ActualWidth, (TimelineDuration * PixelsPerSecond) - scroll.Value);
            double h = cvTimeline.ActualHeight;
            // Pixel distance between labelled marks, i.e. MajorMarkTime × PixelsPerSecond.
            double smallTabsTime = MajorMarkTime * PixelsPerSecond;
            // Dots are drawn five per label step, or one per video frame at maximum zoom.
            double minTabsTime = smallTabsTime / 5.0;
            if (IsMaxZoom)
                minTabsTime = PixelsPerSecond / moManager.EditorCore.VideoFPS;
            // Offset of the first mark at or left of x = 0, so that marks fall on whole multiples
            // of the step in timeline pixels. A 100-pixel step with scroll 250 gives -50.
            double pos = -(scroll.Value % smallTabsTime);

            // Draw base line
            Brush baseLineColor = Application.Current.Resources["FBSlate5Brush"] as Brush;
            Brush textColor = Application.Current.Resources["FBTextHighEmphasisBrush"] as Brush;
            Typeface typeface = new Typeface(Application.Current.Resources["FBFontFamily"] as FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            Path path = new Path();
            StreamGeometry pathGeometry = new StreamGeometry();
            path.Data = pathGeometry;
            path.Stroke = baseLineColor;
            RenderOptions.SetEdgeMode(path, EdgeMode.Aliased);
            cvTimelineBack.Children.Add(path);
            // Baseline along the bottom of the ruler, drawn aliased so the 1-pixel line stays
            // crisp.
            using (StreamGeometryContext sg = pathGeometry.Open())
            {
                sg.BeginFigure(new Point(0, h), false, false);
                sg.LineTo(new Point(cvTimeline.ActualWidth, h), true, false);
            }
            pathGeometry.Freeze();

            // Labels and dots need a nonzero duration and an MOManager, because IsMaxZoom and the
            // frame spacing read its frame rate.
            if (TimelineDuration != 0 && moManager != null)
            {
                // Draw time text
                path = new Path();
                GeometryGroup markGeometry = new GeometryGroup();
                path.Data = markGeometry;
                path.Fill = textColor;
                cvTimelineBack.Children.Add(path);

                List<Rect> rects = new List<Rect>();
                // Pixel x of the timeline end in the current view. When it lies within the drawn
                // width w, the last label is placed exactly at the end.
                double endTime = (TimelineDuration * PixelsPerSecond) - scroll.Value;
                bool markEndTimeExist = endTime <= w;

                // The end label is measured so that intermediate labels that would crowd it can be
                // dropped. MarkCount doubles as the font em size.
                FormattedText markEnd = new FormattedText(
                    MarkTimeFormat(TimelineDuration),
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    MarkCount,
                    Brushes.White);

                // When the end is visible, the step that would pass w is clamped to w, so exactly
                // one iteration lands on the end before the loop exits.
                for (double i = pos; i <= w; )
                {
                    double time = (i + scroll.Value) / PixelsPerSecond;

                    FormattedText markTimeText = new FormattedText(
                        MarkTimeFormat(time, markEndTimeExist && i == w),
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        typeface,
                        MarkCount,
                        Brushes.White);

                    // Labels are centred on their mark. The label at x = 0 is left-aligned and the
                    // end label is right-aligned so neither is cut off.
                    double markPos = i - (markTimeText.Width / 2);
                    if (i == 0)
                        markPos = i;
                    if (i == w && markEndTimeExist)
                        markPos = i - markTimeText.Width;

                    // An intermediate label is skipped if it would come within 10 pixels of the
                    // end label.
                    if (!markEndTimeExist || i == w || markPos + markTimeText.Width < endTime - markEnd.Width - MarkCount)
                    {
                        Point posMarkTime = new Point(markPos, (h - markTimeText.Height) / 2);
                        Geometry tg = markTimeText.BuildGeometry(posMarkTime);
                        markGeometry.Children.Add(tg);
                        // Each drawn label's box is grown by 2 pixels on every side and
                        // remembered, so that dots are not drawn under text.
                        posMarkTime.Offset(-2, -2);
                        rects.Add(new Rect(posMarkTime, new Size(markTimeText.Width + 4, markTimeText.Height + 4)));
                    }

                    // The clamp to w produces the exact equality with w that the end-label checks
                    // above depend on.
                    if (markEndTimeExist && i < w)
                        i = Math.Min(i + smallTabsTime, w);
                    else
                        i += smallTabsTime;
                }

                // Draw tabs
                path = new Path();
                GeometryGroup tabGeometry = new GeometryGroup();
                path.Data = tabGeometry;
                path.Fill = textColor;
                cvTimelineBack.Children.Add(path);

                double smallTabHalfHeight = h / 2.0;
                // Dots start from the same offset, but only those at x ≥ 0 are drawn, and a dot is
                // skipped if its 2×2 box touches any label box.
                for (double i = pos; i < w; i += minTabsTime)
                {
                    if (i >= 0 && !rects.Any(x => x.IntersectsWith(new Rect(i - 1, smallTabHalfHeight - 1, 2, 2))))
                        tabGeometry.Children.Add(new EllipseGeometry(new Point(i, smallTabHalfHeight), 1, 1));
                }
                tabGeometry.Freeze();
            }
        }

        #region Movie Objects

        // Create a template element
        private MOBaseTimeline CreateMOControl(MovieObject obj)
        {
            // Controls start hidden; the redraw paths show them once positioned, so an object
            // outside the view stays hidden.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            var mot = new MOBaseTimeline();
            mot.Timeline = this;
            mot.MovieObject = obj;
            mot.Style = Application.Current.Resources["FBEditorMOBaseTimeline"] as Style;
            // Initial height comes from the object. UpdateTrackObjectsHeight later replaces it
            // with the tallest object height of its track.
            mot.Height = obj.GetTrackHeight();
            mot.Visibility = Visibility.Hidden;
            // Only the press is wired per control. Moves and the release are handled at timeline
            // level after the press captures the mouse on cvTimeline.
            mot.MouseLeftButtonDown += MovieObject_MouseLeftButtonDown;

            mot.UpdateProperties();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            return mot;
        }

        private void UpdateDragDropPlaceholder()
        {
            // True only when an MOManager exists and has no objects. With a null MOManager the
            // null-conditional comparison is false, so the hint stays off.
            IsDragDropPlaceholderVisible = moManager?.AllObjects.Count() == 0;
        }

        internal void ClearMovieObjects()
        {
            // Each control is Reset before it is removed; the same pairing is used wherever
            // controls leave cvMovieObjects.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            foreach (var mot in cvMovieObjects.Children.Cast<MOBaseTimeline>())
                mot.Reset();

            cvMovieObjects.Children.Clear();
            UpdateDragDropPlaceholder();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Draw timeline elements on the canvas
        public void CreateMovieObjects()
        {
            // Full rebuild. It clears every control, adds one per object visible on the timeline,
            // then adds effect controls, applies track heights, vertical levels and header text in
            // that order; levels are computed from the heights.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            ClearMovieObjects();
            if (moManager == null)
            {
                BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, no moManager");
                return;
            }

            foreach (MovieObject obj in moManager.AllObjects)
            {
                if (obj.GetVisibleAtTimeline())
                    CreateMovieObject(obj);
            }
            UpdateEffectObjects();
            UpdateTrackObjectsHeight();
            UpdateObjectsLevel();
            UpdateObjectsContent();
            UpdateDragDropPlaceholder();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void UpdateMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, type: {0}", obj?.MOType);
            MovieObject[] selObjs = null;
            // A recreated control loses its IsSelected flag. So when the old control was selected,
            // the current track-object selection plus obj is captured here and re-applied
            // afterwards.
            if (cvMovieObjects.Children.OfType<MOBaseTimeline>().FirstOrDefault(x => x.MovieObject == obj)?.IsSelected == true)
                selObjs = GetSelectedObjects(false).Union(new MovieObject[] { obj }).ToArray();

            // The control is replaced rather than updated in place; the new one is appended at the
            // end of cvMovieObjects.
            DeleteMovieObject(obj, false);
            CreateMovieObject(obj);

            // Objects without a track of their own use their parent's track for the height update.
            var track = obj.MOTrack;
            if (track == null)
                track = obj.Parent?.MOTrack;
            UpdateTrackObjectsHeight(track);
            // Re-selection also runs the editor check, because skipCheck is false.
            if (selObjs != null)
                SetSelectedMovieObjects(selObjs, false);
            UpdateObjectsLevel();
            UpdateObjectsContent();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void UpdateEffectObjects()
        {
            // Recreates every effect control from the current object model instead of updating
            // existing ones.
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Remove old objects
            for (int i = 0; i < cvMovieObjects.Children.Count; i++)
            {
                // The i-- after RemoveAt keeps the index on the element that slid into the removed
                // slot.
                if (cvMovieObjects.Children[i] is MOBaseTimeline mot && mot.IsEffect)
                {
                    mot.Reset();
                    cvMovieObjects.Children.RemoveAt(i--);
                }
            }

            // Every object in MOManager.AllObjects is scanned, including ones not visible on the
            // timeline. Each of its effect objects gets a control sized to the effect's track and
            // placed at the top of its level.
            Tuple<double, double>[] levels = GetTrackLevels();
            foreach (MovieObject parent in moManager.AllObjects)
            {
                foreach (MovieObject item in GetEffectObjects(parent))
                {
                    MOBaseTimeline moControl = CreateMovieObject(item);
                    moControl.Height = GetTrackHeight(moControl.MOTrack);
                    double posY = levels[GetObjectLevel(moControl.MovieObject)].Item1;
                    Canvas.SetTop(moControl, posY);
                }
            }

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void UpdateTrackObjectsHeight(MovieObjectTrack track = null)
        {
            MovieObjectTrack[] allTracks = track == null ? moManager.Tracks.ToArray() : new MovieObjectTrack[] { track };
            // Sets every control on a track to that track's height (its tallest object, or the
            // default height when empty), so a row is drawn at one height.
            foreach (var tr in moManager.Tracks)
            {
                double height = GetTrackHeight(tr);
                foreach (MOBaseTimeline mot in cvMovieObjects.Children.Cast<MOBaseTimeline>().Where(x => x.MOTrack == tr))
                {
                    mot.Height = height;
                }
            }
        }

        /// <summary>
        /// Replaces the header text of the first control that shows obj; any later control for the
        /// same object is left alone.
        /// </summary>
        public void UpdateMovieObjectContent(MovieObject obj, string newContent)
        {
            for (int i = 0; i < cvMovieObjects.Children.Count; i++)
            {
                if (cvMovieObjects.Children[i] is MOBaseTimeline mot && mot.MovieObject == obj)
                {
                    UpdateObjectContent(mot, newContent);
                    return;
                }
            }
        }

        public void DeleteMovieObject(MovieObject obj, bool updateLevels)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Removes every control for obj, using the same i-- step as UpdateEffectObjects. With
            // updateLevels false a caller that recreates the control at once, as UpdateMovieObject
            // does, skips the relayout.
            for (int i = 0; i < cvMovieObjects.Children.Count; i++)
            {
                if (cvMovieObjects.Children[i] is MOBaseTimeline mot && mot.MovieObject == obj)
                {
                    mot.Reset();
                    cvMovieObjects.Children.RemoveAt(i--);
                }
            }
            if (updateLevels)
            {
                UpdateTrackObjectsHeight();
                UpdateObjectsLevel();
            }
            UpdateDragDropPlaceholder();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Same as DeleteMovieObject for a set of objects. objs must not be null, because Contains
        /// is called on it.
        /// </summary>
        public void DeleteMovieObjects(MovieObject[] objs, bool updateLevels)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            for (int i = 0; i < cvMovieObjects.Children.Count; i++)
            {
                if (cvMovieObjects.Children[i] is MOBaseTimeline mot && objs.Contains(mot.MovieObject))
                {
                    mot.Reset();
                    cvMovieObjects.Children.RemoveAt(i--);
                }
            }
            if (updateLevels)
            {
                UpdateTrackObjectsHeight();
                UpdateObjectsLevel();
            }
            UpdateDragDropPlaceholder();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Appends a hidden control for obj. Positioning and showing it are left to the callers and
        /// the redraw paths.
        /// </summary>
        private MOBaseTimeline CreateMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            MOBaseTimeline moControl = CreateMOControl(obj);
            cvMovieObjects.Children.Add(moControl);

            UpdateDragDropPlaceholder();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
            return moControl;
        }

        /// <summary>
        /// Controls taking part in the current move. StartMoveObject builds it and StopMoveObject
        /// clears it; it is null while no move is in progress.
        /// </summary>
        MOBaseTimelineGroup[] lockedMovingGroup;

        private void StartMoveObject()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // The grabbed control is added even if it is not selected. Controls whose object does
            // not allow move or resize are filtered out, so the group can be empty.
            lockedMovingGroup = GetSelectedControls().Union(new MOBaseTimeline[] { lockedMovieObject }).
                Where(x => x.MovieObject != null && x.MovieObject.IsMoveResizeAllowed()).
                Distinct().Select(x => new MOBaseTimelineGroup() { obj = x }).
                ToArray();
            foreach (MOBaseTimelineGroup group in lockedMovingGroup)
                group.relatedObjs = GetEffectControls(group.obj.MovieObject).ToArray();
            // Moving controls and their effects become half transparent. Effects get z-index 101,
            // above their parents' 100, so they stay drawn on top while dragged.
            foreach (MOBaseTimeline ctrl in lockedMovingGroup.Select(x => x.obj).Union(lockedMovingGroup.SelectMany(x => x.relatedObjs)))
                ctrl.Opacity = 0.5;
            foreach (MOBaseTimeline ctrl in lockedMovingGroup.Select(x => x.obj))
                Panel.SetZIndex(ctrl, 100);
            foreach (MOBaseTimeline ctrl in lockedMovingGroup.SelectMany(x => x.relatedObjs))
                Panel.SetZIndex(ctrl, 101);
            // The track-change placeholder is only sized for single-object moves; group moves keep
            // their tracks.
            if (lockedMovingGroup.Length == 1)
            {
                ctrlMOPlaceholder.Width = lockedMovieObject.Width;
                ctrlMOPlaceholder.Height = lockedMovieObject.Height;
                Canvas.SetLeft(ctrlMOPlaceholder, Canvas.GetLeft(lockedMovieObject));
                Canvas.SetTop(ctrlMOPlaceholder, Canvas.GetTop(lockedMovieObject));
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void StopMoveObject()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // The grabbed control is restored even if it was filtered out of the group.
            Panel.SetZIndex(lockedMovieObject, 0);
            lockedMovieObject.Opacity = 1;
            if (lockedMovingGroup != null)
            {
                foreach (MOBaseTimeline ctrl in lockedMovingGroup.Select(x => x.obj).Union(lockedMovingGroup.SelectMany(x => x.relatedObjs)))
                {
                    ctrl.Opacity = 1;
                    Panel.SetZIndex(ctrl, 0);
                    ctrl.IsOverlapping = false;
                }
                // For a single move the control returns to the top it had at mouse-down (lastY
                // minus the grab offset). A move to another track is carried out by MainWindow
                // after this call.
                if (lockedMovingGroup.Length == 1)
                {
                    Canvas.SetTop(lockedMovieObject, lastY - lockedMovieObjectY);
                    foreach (MOBaseTimeline ctrl in lockedMovingGroup.SelectMany(x => x.relatedObjs))
                        Canvas.SetTop(ctrl, lastY - lockedMovieObjectY);
                }
            }
            ctrlMOPlaceholder.Visibility = Visibility.Hidden;
            ctrlMOPlaceholderSplitter.Visibility = Visibility.Hidden;
            pathPosStackedLine.Visibility = Visibility.Hidden;
            // Clearing both fields ends the move. MovieObject_MouseLeftButtonUp reads what it
            // needs before calling this.
            lockedMovieObject = null;
            lockedMovingGroup = null;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Move selected object
        private void MoveObject(double posY)
        {
            // Only a single grabbed object follows the pointer vertically, and its effect controls
            // follow it; a group keeps its rows.
            if (lockedMovingGroup.Length == 1)
            {
                Canvas.SetTop(lockedMovieObject, posY);
                foreach (MOBaseTimeline ctrl in lockedMovingGroup.SelectMany(x => x.relatedObjs))
                    Canvas.SetTop(ctrl, posY);
            }
        }

        /// <summary>
        /// Control under the pressed mouse. Non-null together with a mouse capture on cvTimeline,
        /// it means a drag or resize is in progress.
        /// </summary>
        private MOBaseTimeline lockedMovieObject = null;
        /// <summary>
        /// Track that the dragged object or dropped item will land on. Null means a new track is to
        /// be inserted at lockedMovieObjectPlaceholderLevel.
        /// </summary>
        private MovieObjectTrack targetTrack = null;
        /// <summary>
        /// Set by the first captured mouse move. A press and release without it counts as a click.
        /// </summary>
        private bool lockedMovieObjectMoved = false;
        /// <summary>
        /// True when the press was a Move on an already selected control, so the whole selection
        /// moves together.
        /// </summary>
        private bool lockedMovieObjectMoveSelectedGroup = false;
        /// <summary>
        /// Horizontal pixel offset of the grab point from the control's left edge (from its right
        /// edge in ResizeRight), and vertical offset from its top.
        /// </summary>
        double lockedMovieObjectX, lockedMovieObjectY;
        /// <summary>
        /// Preview start and duration in seconds; updated during the drag and committed on release.
        /// </summary>
        double lockedMoviePosition, lockedMovieDuration;
        /// <summary>
        /// Preview transition length for zoom/pan and layout keyframe objects. The Adjust flags
        /// tell whether the press hit the handle that changes that transition.
        /// </summary>
        double lockedZoomPanTransition = 0;
        bool lockedZoomPanAdjustTransition = false;
        double lockedLayoutKeyframeTransition = 0;
        bool lockedLayoutKeyframeAdjustTransition = false;

        /// <summary>
        /// None, Move, ResizeLeft or ResizeRight, decided on press. None means the press only
        /// selects or edits.
        /// </summary>
        MovieObject.ResizeMode lockedMovieObjectMode = MovieObject.ResizeMode.None;
        /// <summary>
        /// Track index at which the placeholder or new track goes, and the start time in seconds at
        /// which the object or item would land.
        /// </summary>
        int lockedMovieObjectPlaceholderLevel;
        double lockedMovieObjectPlaceholderPosition;

        /// <summary>
        /// Last scroll value redrawn by scroll_Scroll, used to ignore repeated events for the same
        /// value.
        /// </summary>
        double lastScroll;
        /// <summary>
        /// lastX is the last pointer x on cvTimeline, used for scrub deltas. lastY is the pointer y
        /// on gridObjects at the object press.
        /// </summary>
        double lastX, lastY;

        private void MovieObject_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // A lock left behind without a mouse capture is dropped, so that a new press can start
            // a fresh drag.
            if (lockedMovieObject != null && !cvTimeline.IsMouseCaptured)
                lockedMovieObject = null;

            // Pressing an object stops playback.
            if (videoPlayer.IsPlaying)
                videoPlayer.Stop();

            if (IsEditable && lockedMovieObject == null)
            {
                lockedMovieObject = sender as MOBaseTimeline;
                lockedMovieObjectMoveSelectedGroup = false;
                lastX = e.GetPosition(cvTimeline).X;
                lastY = e.GetPosition(gridObjects).Y;
                lockedMoviePosition = lockedMovieObject.Position;
                lockedMovieDuration = lockedMovieObject.Duration;
                if (lockedMovieObject.IsZoomPan)
                    lockedZoomPanTransition = (lockedMovieObject.MovieObject as MovieObjectZoomPan).MOZoomPan.ZoomInDuration;
                if (lockedMovieObject.IsLayoutKeyframe)
                    lockedLayoutKeyframeTransition = (lockedMovieObject.MovieObject as MovieObjectLayoutKeyframe).MOLayoutKeyframe.TransitionDuration;
                // Grab offset in pixels: the pointer x in timeline pixels minus the object's start
                // pixel.
                lockedMovieObjectX = lastX + scroll.Value - (lockedMoviePosition * PixelsPerSecond);
                lockedMovieObjectY = lastY - Canvas.GetTop(lockedMovieObject);
                lockedMovieObjectMode = MovieObject.ResizeMode.None;
                targetTrack = null;

                if (!MainParams.IsMultiselectShortcutPressed)
                {
                    // Right edge used for the hit test. It is the object end, or, for zoom/pan and
                    // layout keyframe objects, the end of their transition.
                    double duration = lockedMovieDuration;
                    if (lockedMovieObject.IsZoomPan)
                        duration = lockedZoomPanTransition;

                    if (lockedMovieObject.IsLayoutKeyframe)
                        duration = lockedLayoutKeyframeTransition;

                    double positionStart = (lockedMoviePosition + duration) * PixelsPerSecond;

                    // Calculate how close the click was to each edge
                    double distLeft = lockedMovieObject.MovieObjectResizeWidth - lockedMovieObjectX + lockedMovieObject.MovieObjectResizeMargin;
                    // Both distances are positive only inside an edge zone of
                    // MovieObjectResizeWidth plus margin. With width 6, margin 2 and an object at
                    // 100–300 px, a click at 103 gives distLeft 5 and distRight -189, so
                    // ResizeLeft. A click at 200 gives -92 for both, so Move.
                    double distRight = lockedMovieObject.MovieObjectResizeWidth - positionStart + lockedMovieObject.MovieObjectResizeMargin + lastX + scroll.Value;

                    // Zoom/pan markers have their own zones: the icon start width at the left, and
                    // the arrow head at the transition end, checked only when the left zone
                    // missed. A press on neither is forced into ResizeLeft with the transition
                    // flag off. That shows a move cursor, and the release commits it as a Move.
                    if (lockedMovieObject.IsZoomPan)
                    {
                        lockedZoomPanAdjustTransition = true;
                        distLeft = MOBaseTimeline.ZoomPanIconStartWidth - lockedMovieObjectX;
                        distRight = distLeft < 0 ? MOBaseTimeline.ZoomPanIconArrowHeadWidth - positionStart + lastX + scroll.Value : 0;

                        if (distLeft < 0 && distRight < 0)
                        {
                            distLeft = 1;
                            distRight = 0;
                            lockedZoomPanAdjustTransition = false;
                        }
                    }

                    // Layout keyframes use the same scheme with their own icon widths.
                    if (lockedMovieObject.IsLayoutKeyframe)
                    {
                        lockedLayoutKeyframeAdjustTransition = true;
                        distLeft = MOBaseTimeline.LayoutKeyframeIconStartWidth - lockedMovieObjectX;
                        distRight = distLeft < 0 ? MOBaseTimeline.LayoutKeyframeIconArrowHeadWidth - positionStart + lastX + scroll.Value : 0;

                        if (distLeft < 0 && distRight < 0)
                        {
                            distLeft = 1;
                            distRight = 0;
                            lockedLayoutKeyframeAdjustTransition = false;
                        }
                    }

                    if (distLeft < 0 && distRight < 0)
                    {
                        // If the click was inside the object 
                        lockedMovieObjectMode = MovieObject.ResizeMode.Move;
                        Mouse.OverrideCursor = Cursors.SizeAll;
                    }
                    else if (distLeft > distRight)
                    {
                        // If the click was closer to the left edge
                        lockedMovieObjectMode = MovieObject.ResizeMode.ResizeLeft;
                        Mouse.OverrideCursor = ((lockedMovieObject.IsZoomPan && !lockedZoomPanAdjustTransition) || (lockedMovieObject.IsLayoutKeyframe && !lockedLayoutKeyframeAdjustTransition)) ? Cursors.SizeAll : Cursors.SizeWE;
                    }
                    else
                    {
                        // If the click was closer to the right edge
                        lockedMovieObjectMode = MovieObject.ResizeMode.ResizeRight;
                        // From here on the grab offset is measured from the right edge, so the
                        // pointer arithmetic in UpdateLockedMovieObject tracks the end instead of
                        // the start.
                        lockedMovieObjectX = lastX + scroll.Value - positionStart;
                        Mouse.OverrideCursor = Cursors.SizeWE;
                    }
                }

                // Effect objects cannot be moved, and transitions can be neither moved nor
                // resized; the press still goes through the selection and edit logic below.
                if ((lockedMovieObject.IsEffect && lockedMovieObjectMode == MovieObject.ResizeMode.Move) || lockedMovieObject.IsTransition)
                {
                    lockedMovieObjectMode = MovieObject.ResizeMode.None;
                    Mouse.OverrideCursor = null;
                }

                if (lockedMovieObject?.MovieObject != null)
                {
                    var selobjs = GetSelectedObjects(true);
                    // Moving an already selected control moves the whole selection, so selection
                    // and editing are left as they are.
                    lockedMovieObjectMoveSelectedGroup = lockedMovieObjectMode == MovieObject.ResizeMode.Move && lockedMovieObject.IsSelected;
                    if (!lockedMovieObjectMoveSelectedGroup)
                    {
                        // With the multi-select shortcut, a non-effect object is toggled in or out
                        // of an existing selection, and the lock is dropped so no drag follows.
                        if (MainParams.IsMultiselectShortcutPressed && !lockedMovieObject.IsEffect && selobjs.Length != 0)
                        {
                            if (lockedMovieObject.IsSelected)
                                RemoveSelectedMovieObject(lockedMovieObject?.MovieObject);
                            else
                                AddSelectedMovieObject(lockedMovieObject?.MovieObject);
                            lockedMovieObject = null;
                        }
                        else
                        {
                            // Otherwise the object is opened for editing. When MainWindow returns
                            // an editor, EditObjectLocked stays set until the release.
                            if (mainWindow.EditMovieObject(lockedMovieObject.MovieObject, true) != null)
                                mainWindow.EditObjectLocked = true;
                        }
                    }
                    if (lockedMovieObject != null)
                    {
                        if (lockedMovieObjectMode != MovieObject.ResizeMode.None)
                            StartMoveObject();
                        // OnMouseMove and OnMouseLeftButtonUp check this capture on cvTimeline
                        // before forwarding to the object handlers.
                        cvTimeline.CaptureMouse();
                    }
                }
                lockedMovieObjectMoved = false;
                // Marks the press handled, so bubbling handlers on ancestor elements do not
                // process it.
                e.Handled = true;
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Drop the element
        private void MovieObject_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Also reached from OnMouseLeftButtonUp, and from CancelLockedMovieObject with null
            // sender and args; this body reads neither.
            if (lockedMovieObject?.MovieObject != null)
            {
                MovieObject lmo = lockedMovieObject.MovieObject;
                double minWidth = lockedMovieObject.MovieObjectMinWidth;
                // Group state is read before StopMoveObject clears it. The flag is true when a
                // group exists and none of its members ended flagged as overlapping, which is the
                // condition for applying a group move.
                bool isMovingGroupOverlapping = lockedMovingGroup != null && !lockedMovingGroup.Any(x => x.obj.IsOverlapping);
                var movingGroup = lockedMovingGroup?.Select(x => x.obj.MovieObject);
                StopMoveObject();
                cvTimeline.ReleaseMouseCapture();
                // Resets the preview shifts, since lockedMovieObject is now null and other
                // controls no longer need to make room.
                UpdateObjectsPreviewPosition();
                MouseMoveTimer.Stop();
                Mouse.OverrideCursor = null;
                mainWindow.EditObjectLocked = false;
                bool needResize = false;
                if (lockedMovieObjectMoved)
                {
                    if (lmo != null)
                    {
                        // A group move shifts every member by the same amount. If any member would
                        // overlap, everything is redrawn back at its real position instead.
                        if (lockedMovieObjectMode == MovieObject.ResizeMode.Move && movingGroup != null && movingGroup.Count() > 1)
                        {
                            if (isMovingGroupOverlapping)
                            {
                                // Offset in seconds from the grabbed object's committed start to
                                // its preview start.
                                var shift = lockedMoviePosition - lmo.StartTime;
                                if (shift != 0)
                                {
                                    mainWindow.ShiftMovieObjects(movingGroup.ToArray(), shift);
                                }
                            }
                            else
                            {
                                Redraw();
                            }
                        }
                        else if (lockedMovieObjectMode != MovieObject.ResizeMode.Move || targetTrack == lmo.MOTrack)
                        {
                            // Resizes, and moves that stay on the same track, are committed as a
                            // time. ResizeRight passes the new end (start plus duration or
                            // transition); the other modes pass the new start.
                            double pos = lockedMoviePosition;
                            double dur = lockedMovieDuration;
                            if (lmo is MovieObjectZoomPan)
                                dur = lockedZoomPanTransition;
                            if (lmo is MovieObjectLayoutKeyframe)
                                dur = lockedLayoutKeyframeTransition;

                            if (lockedMovieObjectMode == MovieObject.ResizeMode.ResizeRight)
                                pos += dur;
                            switch (lockedMovieObjectMode)
                            {
                                case MovieObject.ResizeMode.Move:
                                case MovieObject.ResizeMode.ResizeLeft:
                                    // With a zero minimum width, the start is kept at least
                                    // GetSampleTime(2) before the end, and the end at least that
                                    // much after the start.
                                    if (minWidth == 0)
                                        pos = Math.Min(pos, lmo.EndTime - moManager.EditorCore.GetSampleTime(2));
                                    needResize = lmo.StartTime != pos;
                                    break;
                                case MovieObject.ResizeMode.ResizeRight:
                                    if (minWidth == 0)
                                        pos = Math.Max(pos, lmo.StartTime + moManager.EditorCore.GetSampleTime(2));
                                    // A right-edge drag on a zoom/pan or layout keyframe object
                                    // changed only the transition, which was already written to
                                    // the open editor's properties during the drag, so no resize
                                    // is issued.
                                    if (lmo is MovieObjectZoomPan || lmo is MovieObjectLayoutKeyframe)
                                        needResize = false;
                                    else
                                        needResize = lmo.EndTime != pos;
                                    break;
                            }
                            if (needResize)
                            {
                                var modeV = lockedMovieObjectMode;
                                // A press outside both handles of these marker objects is
                                // committed as a plain move to pos.
                                if ((lmo is MovieObjectZoomPan && lockedZoomPanAdjustTransition == false) || (lmo is MovieObjectLayoutKeyframe && lockedLayoutKeyframeAdjustTransition == false))
                                    modeV = MovieObject.ResizeMode.Move;
                                mainWindow.MoveResizeMovieObject(lmo, modeV, pos);
                            }
                        }
                        else
                        {
                            // Moving to another track: the object is saved first, a track is
                            // inserted if the placeholder pointed between tracks, and MainWindow
                            // moves the object there at the preview start.
                            mainWindow.SaveMovieObject(lmo, false, true, false);
                            if (targetTrack == null)
                                targetTrack = moManager.InsertNewTrack(lockedMovieObjectPlaceholderLevel);
                            mainWindow.MoveMovieObjectToTrack(lmo, targetTrack, lockedMoviePosition);
                        }
                    }
                }
                else if (lockedMovieObjectMoveSelectedGroup && GetSelectedObjects(true).Length != 1)
                {
                    // A plain click on one member of a multi-selection narrows the selection to
                    // that object, without expanding it to its group.
                    SetSelectedMovieObjectsInternal(new MovieObject[] { lmo }, false, false);
                }
                if (!needResize)
                {
                    // After a press on a zoom/pan or layout keyframe marker that did not resize
                    // it, the play position jumps to the marker's start, or to its transition end
                    // after a right-edge drag.
                    if (lmo is MovieObjectZoomPan || lmo is MovieObjectLayoutKeyframe)
                    {
                        double transition = (lmo as MovieObjectZoomPan)?.MOZoomPan?.ZoomInDuration ?? (lmo as MovieObjectLayoutKeyframe)?.MOLayoutKeyframe?.TransitionDuration ?? 0;
                        double pos = lmo.StartTime + (lockedMovieObjectMode == MovieObject.ResizeMode.ResizeRight ? transition : 0);
                        ScrollAndPosition(pos);
                    }
                }
                // Editors are synced with the new selection and position; then keyboard focus goes
                // to the object's editor or to the track viewer.
                CheckMovieObject();
                CheckMovieObjectFocus(lmo);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void CancelLockedMovieObject()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Clearing the moved flag first makes the release handler commit nothing; the redraw
            // then puts every control back at its model position.
            lockedMovieObjectMoved = false;
            MovieObject_MouseLeftButtonUp(null, null);
            RedrawMovieObjects();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void MovieObject_MouseMove(object sender, MouseEventArgs e)
        {
            // Runs only during a captured left-button drag on an object that may move or resize
            // and is not a transition.
            if (lockedMovieObject?.MovieObject != null && lockedMovieObject.MovieObject.IsMoveResizeAllowed() && !lockedMovieObject.IsTransition && cvTimeline.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                lockedMovieObjectMoved = true;

                if (lockedMovieObjectMode == MovieObject.ResizeMode.Move)
                {
                    // In Move mode the grabbed control follows the pointer vertically, keeping its
                    // grab offset, and BringIntoView scrolls the track viewer along.
                    double resY = e.GetPosition(gridObjects).Y - lockedMovieObjectY;
                    MoveObject(resY);
                    lockedMovieObject.BringIntoView();
                }

                double lmoPosX = e.GetPosition(cvTimeline).X;
                // Outside the horizontal view the timer takes over scrolling and updating the
                // drag; lastX is not updated in that case.
                if (lmoPosX < 0 || lmoPosX >= TimelineWidth)
                    MouseMoveTimer.Start();
                else
                {
                    MouseMoveTimer.Stop();
                    // The horizontal preview is updated first, then the placeholder, which reads
                    // the control's new top and the updated preview position.
                    UpdateLockedMovieObject();
                    UpdateMovieObjectPlaceholder();
                    lastX = lmoPosX;
                }
            }
        }

        /// <summary>
        /// Height of the tallest object on the track, or the default track height when the track is
        /// empty.
        /// </summary>
        private double GetTrackHeight(MovieObjectTrack track)
        {
            if (track.ObjectsCount == 0)
                return MovieObject.TrackHeight;
            return track.Objects.Select(x => x.GetTrackHeight()).Max();
        }

        // Find the level for the dragging track depending on the y position
        private int GetPlaceholderLevel(TFBMovieObjectType moType, double posY, out bool insertNewTrack, out double insertPosY)
        {
            // Only real tracks are tested; the last entry of GetTrackLevels is the bottom
            // sentinel. The first track whose bottom is below posY is taken, so the gap above a
            // track belongs to it. The gap and the top 8 pixels of a track mean a new track goes
            // there. A type not allowed on the track inserts above or below, depending on which
            // half was hit.
            Tuple<double, double>[] levels = GetTrackLevels();
            for (int level = 0; level < levels.Length - 1; ++level)
            {
                var l = levels[level];
                if (posY < l.Item2)
                {
                    insertNewTrack = posY < l.Item1 + 8;
                    // Example with tracks (8,48) and (56,116): posY 60 lies in the second track's
                    // top 8 pixels, giving a new track at level 1 with the splitter at y 52. posY
                    // 90 targets that track itself, with its centre at 86.
                    insertPosY = insertNewTrack ? l.Item1 - 4 : (l.Item1 + l.Item2) / 2;
                    if (!insertNewTrack && !MovieObject.AreObjectTypesAllowedOnSameTrack(GetTrack(level).MOType, moType))
                    {
                        insertNewTrack = true;
                        if (posY < (l.Item1 + l.Item2) / 2)
                        {
                            insertPosY = l.Item1 - 4;
                        }
                        else
                        {
                            insertPosY = l.Item2 + 4;
                            // The lower half inserts after the track, hence the next level.
                            ++level;
                        }
                    }
                    return level;
                }
            }
            // Below all tracks a new track is appended. With a single entry (no tracks), that
            // entry's Item2 is a height rather than a bottom, so the splitter is centred on the
            // default row.
            insertNewTrack = true;
            if (levels.Length == 1)
                insertPosY = levels.Last().Item1 + (levels.Last().Item2 / 2);
            else
                insertPosY = levels.Last().Item1 - 4;
            return levels.Length - 1;
        }

        private bool DoesDropItemNeedPlaceholder()
        {
            // Transitions and custom items are dropped onto existing objects, so they get no track
            // placeholder.
            return dropItem != null && !(dropItem is TransitionItem) && !(dropItem is CustomItem);
        }

        private void UpdateMovieObjectPlaceholder()
        {
            MovieObjectUISubType subType = MovieObjectUISubType.None;
            // The type and sub type come from the dragged item if there is one, otherwise from the
            // grabbed object.
            var type = dropItem != null ? GetDropItemType(out subType) : lockedMovieObject?.MovieObject?.MOType ?? default(TFBMovieObjectType);
            // A placeholder is needed for library drops and for a single non-effect object being
            // moved. Group moves and resizes only update the preview position.
            if (DoesDropItemNeedPlaceholder() || (lockedMovieObject?.MovieObject != null && !lockedMovieObject.IsEffect && lockedMovieObjectMode == MovieObject.ResizeMode.Move && lockedMovingGroup.Length == 1))
            {
                // Vertical probe: the drop point, or the centre of the grabbed control at its
                // current, pointer-following top.
                double posYVal = dropItem != null ? dropPnt.Y : Canvas.GetTop(lockedMovieObject) + (lockedMovieObject.Height / 2);
                lockedMovieObjectPlaceholderLevel = GetPlaceholderLevel(type, posYVal, out bool insertNewTrack, out double posY);
                double height = dropItem != null ? MovieObject.GetTrackHeightByType(type, subType) : lockedMovieObject.MovieObject.GetTrackHeight();
                targetTrack = insertNewTrack ? null : GetTrack(lockedMovieObjectPlaceholderLevel);
                // Between tracks only the horizontal splitter line is shown. It is placed in
                // viewport coordinates by subtracting the vertical scroll offset.
                if (insertNewTrack)
                {
                    lockedMovieObjectPlaceholderPosition = dropItem != null ? Math.Max(dropPnt.X + scroll.Value, 0) / PixelsPerSecond : lockedMoviePosition;
                    ctrlMOPlaceholder.Visibility = Visibility.Hidden;
                    ctrlMOPlaceholderSplitter.Margin = new Thickness(0, posY - (ctrlMOPlaceholderSplitter.Height / 2) - svObjects.VerticalOffset, 0, 0);
                    ctrlMOPlaceholderSplitter.Visibility = Visibility.Visible;
                }
                else if (targetTrack != null)
                {
                    MovieObject obj = null;
                    // When an object moves within its own track, it is passed itself to
                    // FindPlaceToMove; dropped items pass null.
                    if (dropItem == null && targetTrack == lockedMovieObject.MOTrack)
                        obj = lockedMovieObject.MovieObject;
                    double posVal = dropItem != null ? Math.Max(dropPnt.X + scroll.Value, 0) / PixelsPerSecond : lockedMoviePosition;
                    double durVal = dropItem != null ? GetDropItemDuration() : lockedMovieDuration;
                    // FindPlaceToMove returns the start the object would get on targetTrack, and
                    // the placeholder box is drawn at that time.
                    lockedMovieObjectPlaceholderPosition = targetTrack.FindPlaceToMove(obj, posVal, durVal);
                    double posX = (lockedMovieObjectPlaceholderPosition * PixelsPerSecond) - scroll.Value;
                    // A track whose MOType is None takes the incoming object's height; any other
                    // track uses its row height.
                    ctrlMOPlaceholder.Height = targetTrack.MOType == TFBMovieObjectType.None ? height : GetTrackHeight(targetTrack);
                    Canvas.SetLeft(ctrlMOPlaceholder, posX);
                    Canvas.SetTop(ctrlMOPlaceholder, posY - ctrlMOPlaceholder.Height / 2);
                    ctrlMOPlaceholder.Tag = false;
                    ctrlMOPlaceholder.Visibility = Visibility.Visible;
                    ctrlMOPlaceholderSplitter.Visibility = Visibility.Hidden;
                }
                else
                {
                    // No new track and no track at that level, so nothing is shown.
                    targetTrack = null;
                    ctrlMOPlaceholder.Visibility = Visibility.Hidden;
                    ctrlMOPlaceholderSplitter.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // Without a placeholder, the drop or move position is used as is.
                lockedMovieObjectPlaceholderPosition = dropItem != null ? Math.Max(dropPnt.X + scroll.Value, 0) / PixelsPerSecond : lockedMoviePosition;
                targetTrack = null;
                ctrlMOPlaceholder.Visibility = Visibility.Hidden;
                ctrlMOPlaceholderSplitter.Visibility = Visibility.Hidden;
            }

            // Other controls on targetTrack are then shifted in preview to make room.
            UpdateObjectsPreviewPosition();
        }

        /// <summary>
        /// Uses the same band test as GetPlaceholderLevel: a point in the gap above a track maps to
        /// that track, and a point below the last track gives null.
        /// </summary>
        private MovieObjectTrack GetTrackFromY(double posY, out double trackY, out double trackHeight)
        {
            trackY = trackHeight = 0;
            Tuple<double, double>[] levels = GetTrackLevels();
            for (int level = 0; level < levels.Length - 1; ++level)
            {
                var l = levels[level];
                if (posY < l.Item2)
                {
                    trackY = l.Item1;
                    trackHeight = l.Item2 - l.Item1;
                    return GetTrack(level);
                }
            }
            return null;
        }

        // Position and duration of the empty space under the mouse
        private void UpdateEmptySpacePlaceholder()
        {
            bool ctrlVisible = false;
            curEmptySpaceTrack = null;
            // Only while the timeline is editable, nothing is being dropped or dragged, the
            // pointer is over the track viewer and no multi-selection exists.
            if (IsEditable && dropItem == null && lockedMovieObject == null && svObjects.IsMouseOver)
            {
                if (!cvMovieObjects.Children.Cast<MOBaseTimeline>().Any(x => x.IsMultiSelected))
                {
                    // The pointer y is converted to content coordinates of svObjects, so it
                    // matches GetTrackLevels.
                    double posY = Mouse.GetPosition(svObjects).Y + svObjects.VerticalOffset;
                    MovieObjectTrack track = GetTrackFromY(posY, out double trackY, out double trackHeight);
                    if (track != null)
                    {
                        double posX = Mouse.GetPosition(cvTimeline).X + scroll.Value;
                        double time = Math.Max(0, posX / PixelsPerSecond);

                        double start, end;
                        // HasEmptySpace reports whether time falls in a gap on that track, and
                        // gives the gap's start and end.
                        if (track.HasEmptySpace(time, out start, out end))
                        {
                            var prevObj = track.GetPrevObject(time);
                            MOBaseTimeline ctrl = null;
                            if (prevObj != null)
                            {
                                ctrl = cvMovieObjects.Children.OfType<MOBaseTimeline>().FirstOrDefault(x => x.MovieObject == prevObj && x.MOTrack == track);
                            }
                            // A control drawn wider than its duration (because of its minimum
                            // width) can cover the start of the gap, so the highlight appears only
                            // beyond that control's drawn right edge.
                            if (ctrl == null || time >= prevObj.StartTime + (ctrl.ActualWidth / PixelsPerSecond))
                            {
                                // The left edge may overhang the view by up to 6 pixels, the width
                                // is capped at the view width plus 12, and it is at least 1 pixel.
                                double posX1 = Math.Max((start * PixelsPerSecond) - scroll.Value, -6);
                                Canvas.SetLeft(ctrlMOEmptySpace, posX1);
                                double posX2 = (end * PixelsPerSecond) - scroll.Value;
                                ctrlMOEmptySpace.Width = Math.Max(Math.Min(posX2 - posX1, TimelineWidth + 12), 1);
                                Canvas.SetTop(ctrlMOEmptySpace, trackY);
                                ctrlMOEmptySpace.Height = trackHeight;
                                ctrlVisible = true;
                                // These remembered values are used by OnDeleteEmptySpace and by
                                // cvObjects_MouseLeftButtonUp.
                                curEmptySpaceTrack = track;
                                curEmptySpaceTrackStart = start;
                                curEmptySpaceTrackDuration = end - start;
                            }
                        }
                    }

                }
            }
            ctrlMOEmptySpace.Visibility = ctrlVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        MovieObjectTrack curEmptySpaceTrack = null;
        /// <summary>
        /// Start and length in seconds of the highlighted gap.
        /// </summary>
        double curEmptySpaceTrackStart = 0, curEmptySpaceTrackDuration = 0;

        private void cvObjects_MouseEnter(object sender, MouseEventArgs e)
        {
            UpdateEmptySpacePlaceholder();
        }

        private void cvObjects_MouseLeave(object sender, MouseEventArgs e)
        {
            UpdateEmptySpacePlaceholder();
        }

        private void cvObjects_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateEmptySpacePlaceholder();
        }

        private void cvObjects_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on the track area that is not over a highlighted gap, without the
            // multi-select shortcut, saves all open objects and clears the selection.
            if (curEmptySpaceTrack == null && !MainParams.IsMultiselectShortcutPressed)
            {
                mainWindow.SaveAllMovieObjects(false, true, false);
                SetSelectedMovieObject(null);
            }
        }

        private void OnDeleteEmptySpace()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (curEmptySpaceTrack != null)
                mainWindow.DeleteEmptySpace(curEmptySpaceTrack, curEmptySpaceTrackStart, curEmptySpaceTrackDuration);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Snap distance in pixels; at 100 pixels per second it equals 0.05 s.
        /// </summary>
        private const double stackedArea = 5;

        // Test stacked time
        private bool TestStackTime(double checkTime, double time, ref double res)
        {
            // Accepts checkTime when it is within stackedArea pixels of time and closer than the
            // best so far. res starts at double.MaxValue, so the first candidate in range wins.
            // Returns whether res changed.
            if ((Math.Abs(checkTime - time) * PixelsPerSecond <= stackedArea) && (Math.Abs(checkTime - time) < Math.Abs(res - time)))
            {
                res = checkTime;
                return true;
            }
            return false;
        }

        // Snap the time to the play position and the edges of other objects
        double GetStackedObjectTime(double time, MOBaseTimeline targetCtrl, MovieObject.ResizeMode resizeMode, out double? stackedLineTime)
        {
            stackedLineTime = null;
            double res = double.MaxValue;
            // Holding Ctrl disables snapping.
            if (!PrideVex.BBUtils.IsCtrl)
            {
                // The play position is a snap target for the start, and in Move mode also for the
                // end (position minus duration). These targets set no guide line.
                TestStackTime(Position, time, ref res);
                if (resizeMode == MovieObject.ResizeMode.Move)
                    TestStackTime(Position - lockedMovieObject.Duration, time, ref res);
                if (!targetCtrl.IsEffect)
                {
                    // Other non-effect controls, excluding the target and the moving group, offer
                    // their start and end as targets. The guide line marks the other object's
                    // edge.
                    foreach (MOBaseTimeline ctrl in cvMovieObjects.Children.OfType<MOBaseTimeline>().Where(x => x != targetCtrl && !x.IsEffect).Except(lockedMovingGroup?.Select(x => x.obj) ?? new MOBaseTimeline[0]))
                    {
                        if (TestStackTime(ctrl.Position, time, ref res))
                            stackedLineTime = res;
                        if (TestStackTime(ctrl.Position + ctrl.Duration, time, ref res))
                            stackedLineTime = res;
                        if (resizeMode == MovieObject.ResizeMode.Move)
                        {
                            // In Move mode the dragged object's end may also snap to another
                            // object's start or end, shifting the start to match; the guide goes
                            // at the other object's edge.
                            if (TestStackTime(ctrl.Position - lockedMovieObject.Duration, time, ref res))
                                stackedLineTime = ctrl.Position;
                            if (TestStackTime(ctrl.Position + ctrl.Duration - lockedMovieObject.Duration, time, ref res))
                                stackedLineTime = ctrl.Position + ctrl.Duration;
                        }
                    }
                }
            }
            // Returns the unsnapped time when nothing was within reach.
            return res < double.MaxValue ? res : time;
        }
        /// <summary>
        /// Redraws the first selected zoom/pan control live with a new transition length, keeping
        /// its position and duration.
        /// </summary>
        internal void UpdateZoomPanControlDuration(double duration)
        {
            var ctrl = GetSelectedControls().Where(x => x.IsZoomPan).FirstOrDefault();
            if (ctrl != null)
            {
                RedrawMovieObject(ctrl, null, null, duration, null);
            }
        }

        /// <summary>
        /// Same as above for the first selected layout keyframe control.
        /// </summary>
        internal void UpdateLayoutKeyframeControlDuration(double duration)
        {
            var ctrl = GetSelectedControls().Where(x => x.IsLayoutKeyframe).FirstOrDefault();
            if (ctrl != null)
            {
                RedrawMovieObject(ctrl, null, null, duration, null);
            }
        }

        // Move and resize a single locked object
        private void UpdateLockedMovieObject()
        {
            if (lockedMovieObject?.MovieObject != null)
            {
                // Pointer x in timeline pixels minus the grab offset; this is the candidate start,
                // or the candidate end in ResizeRight.
                double posX = Mouse.GetPosition(cvTimeline).X + scroll.Value - lockedMovieObjectX;

                double minPosition, maxPosition, minDuration, maxDuration;
                // Movement limits come from the target track, or from MOManager-wide rules when no
                // track is targeted.
                if (targetTrack != null)
                    targetTrack.GetObjectMovementEdges(lockedMovieObject.MovieObject, out minPosition, out maxPosition, out minDuration, out maxDuration);
                else
                    MovieObjectTrack.GetObjectMovementEdges(moManager, lockedMovieObject.MovieObject, out minPosition, out maxPosition, out minDuration, out maxDuration);
                // While a marker's transition handle is dragged, the duration floor is reset here.
                if (lockedMovieObject.IsZoomPan && lockedZoomPanAdjustTransition || lockedMovieObject.IsLayoutKeyframe && lockedLayoutKeyframeAdjustTransition)
                    maxDuration = 0;

                // The candidate time never goes below 0.
                double timePos = Math.Max(0, posX / PixelsPerSecond);
                double? stackedLineTime;

                double futurePos = GetStackedObjectTime(timePos, lockedMovieObject, lockedMovieObjectMode, out stackedLineTime);

                // From here maxDuration serves as the shortest allowed duration, at least the
                // control's minimum width in seconds.
                maxDuration = Math.Max(lockedMovieObject.MovieObjectMinWidth / PixelsPerSecond, maxDuration);

                switch (lockedMovieObjectMode)
                {
                    case MovieObject.ResizeMode.Move:
                        {
                            // Move is bounded by the timeline only: the start stays at or above 0
                            // and the end within TimelineDuration. For a group, the leftmost
                            // member must also stay at or above 0: grabbing the member at 5 s in a
                            // group whose leftmost starts at 2 s keeps the grabbed start at 3 s or
                            // later.
                            lockedMoviePosition = futurePos;
                            if (lockedMovingGroup?.Length > 1)
                            { 
                                var minPosGrp = lockedMovingGroup.MinBy(x=>x.obj.Position);
                                lockedMoviePosition = Math.Max(lockedMovieObject.Position - minPosGrp.obj.Position, lockedMoviePosition);
                            }
                            lockedMoviePosition = Math.Min(TimelineDuration - lockedMovieDuration, lockedMoviePosition);
                            if (lockedMovingGroup?.Length > 1)
                            {
                                // The rightmost member's end must also stay within
                                // TimelineDuration, measured as an offset from the grabbed
                                // object's committed start.
                                var maxPosGrp = lockedMovingGroup.MaxBy(x => x.obj.Position);
                                var maxPosGrpOffset = maxPosGrp.obj.Position + maxPosGrp.obj.Duration - lockedMovieObject.Position;
                                lockedMoviePosition = Math.Min(TimelineDuration - maxPosGrpOffset, lockedMoviePosition);
                            }
                            break;
                        }
                    case MovieObject.ResizeMode.ResizeLeft:
                        {
                            // ResizeLeft keeps the end fixed and moves the start within the track
                            // limits, never closer to the end than the duration floor.
                            double end = lockedMoviePosition + lockedMovieDuration;
                            lockedMoviePosition = futurePos;
                            lockedMoviePosition = Math.Max(minPosition, Math.Min(maxPosition, Math.Min(end - maxDuration, lockedMoviePosition)));
                            // A zoom/pan start may not pass the end minus its transition. While
                            // the transition handle is dragged, the transition changes so that its
                            // end time stays put: start 10 s with a 2 s transition, dragged to 11
                            // s, leaves a 1 s transition.
                            if (lockedMovieObject.IsZoomPan)
                            {
                                var mo = lockedMovieObject.MovieObject as MovieObjectZoomPan;
                                lockedMoviePosition = Math.Min(lockedMoviePosition, mo.EndTime - mo.MOZoomPan.ZoomInDuration);
                                if (lockedZoomPanAdjustTransition)
                                    lockedZoomPanTransition = Math.Max(mo.StartTime + mo.MOZoomPan.ZoomInDuration - lockedMoviePosition, 0);
                            }
                            if (lockedMovieObject.IsLayoutKeyframe)
                            {
                                var mo = lockedMovieObject.MovieObject as MovieObjectLayoutKeyframe;
                                lockedMoviePosition = Math.Min(lockedMoviePosition, mo.EndTime - mo.MOLayoutKeyframe.TransitionDuration);
                                if (lockedLayoutKeyframeAdjustTransition)
                                    lockedLayoutKeyframeTransition = Math.Max(mo.StartTime + mo.MOLayoutKeyframe.TransitionDuration - lockedMoviePosition, 0);
                            }
                            lockedMovieDuration = end - lockedMoviePosition;
                            break;
                        }
                    case MovieObject.ResizeMode.ResizeRight:
                        {
                            // ResizeRight on a marker changes only the transition length: pointer
                            // time minus start, clamped to the minimum width, the object's
                            // transition minimum and maximum, and the object duration. The value
                            // is pushed into the open editor's properties so the change shows
                            // live.
                            if (lockedMovieObject.IsZoomPan || lockedMovieObject.IsLayoutKeyframe)
                            {
                                if(lockedMovieObject.IsZoomPan)
                                {
                                    lockedZoomPanTransition = futurePos - lockedMoviePosition;
                                    lockedZoomPanTransition = Math.Max(lockedMovieObject.MovieObjectMinWidth / PixelsPerSecond, lockedZoomPanTransition);
                                    lockedZoomPanTransition = Math.Max(lockedZoomPanTransition, (lockedMovieObject.MovieObject as MovieObjectZoomPan).MOZoomPan.ZoomDurationMin);
                                    lockedZoomPanTransition = Math.Min(lockedZoomPanTransition, (lockedMovieObject.MovieObject as MovieObjectZoomPan).MOZoomPan.ZoomDurationMax);
                                    lockedZoomPanTransition = Math.Min(lockedZoomPanTransition, lockedMovieDuration);
                                    var e = moManager.GetEditDataFromObject(lockedMovieObject.MovieObject);
                                    if (e != null)
                                        (e.Control.Props as MOZoomPan).ZoomInDuration = lockedZoomPanTransition;
                                }
                                else if (lockedMovieObject.IsLayoutKeyframe)
                                {
                                    lockedLayoutKeyframeTransition = futurePos - lockedMoviePosition;
                                    lockedLayoutKeyframeTransition = Math.Max(lockedMovieObject.MovieObjectMinWidth / PixelsPerSecond, lockedLayoutKeyframeTransition);
                                    lockedLayoutKeyframeTransition = Math.Max(lockedLayoutKeyframeTransition, (lockedMovieObject.MovieObject as MovieObjectLayoutKeyframe).MOLayoutKeyframe.TransitionDurationMin);
                                    lockedLayoutKeyframeTransition = Math.Min(lockedLayoutKeyframeTransition, (lockedMovieObject.MovieObject as MovieObjectLayoutKeyframe).MOLayoutKeyframe.TransitionDurationMax);
                                    lockedLayoutKeyframeTransition = Math.Min(lockedLayoutKeyframeTransition, lockedMovieDuration);
                                    var e = moManager.GetEditDataFromObject(lockedMovieObject.MovieObject);
                                    if (e != null)
                                        (e.Control.Props as MOLayoutKeyframe).TransitionDuration = lockedLayoutKeyframeTransition;
                                }
                            }
                            else
                            {
                                // For other objects the new duration follows the pointer, at least
                                // the floor and at most up to maxPosition.
                                lockedMovieDuration = futurePos - lockedMoviePosition;
                                lockedMovieDuration = Math.Max(maxDuration, lockedMovieDuration);
                                lockedMovieDuration = Math.Min(lockedMovieDuration, maxPosition - lockedMoviePosition);
                            }
                            break;
                        }
                }

                // Shows the snap guide line at the snapped edge, in view pixels.
                if (stackedLineTime != null)
                {
                    Canvas.SetLeft(pathPosStackedLine, stackedLineTime.Value * PixelsPerSecond - scroll.Value);
                    pathPosStackedLine.Visibility = Visibility.Visible;
                }
                else
                {
                    pathPosStackedLine.Visibility = Visibility.Hidden;
                }

                RedrawMovieObject(lockedMovieObject, lockedMoviePosition, lockedMovieDuration, lockedZoomPanTransition, lockedLayoutKeyframeTransition);

                if (lockedMovingGroup != null)
                {
                    // Every group member shifts by the grabbed object's preview displacement; the
                    // grabbed control was already drawn above.
                    double posShift = lockedMoviePosition - lockedMovieObject.Position;
                    foreach (MOBaseTimelineGroup lg in lockedMovingGroup)
                    {
                        double newPos = lg.obj.Position + posShift;
                        if (lg.obj != lockedMovieObject)
                        {
                            RedrawMovieObject(lg.obj, newPos, lg.obj.Duration);
                        }
                        // For a multi-object move, a member is flagged overlapping when it would
                        // start before 0 or intersect an unselected non-effect control on its own
                        // track.
                        if (lockedMovingGroup.Length > 1)
                        {
                            bool overlapping = newPos < 0;
                            if (!overlapping)
                            {
                                foreach (var item in cvMovieObjects.Children.OfType<MOBaseTimeline>().Where(x => x != lg.obj && !x.IsSelected && !x.IsEffect && x.MOTrack == lg.obj.MOTrack))
                                {
                                    overlapping = Math.Max(item.Position, newPos) < Math.Min(item.Position + item.Duration, newPos + lg.obj.Duration);
                                    if (overlapping) break;
                                }
                            }
                            lg.obj.IsOverlapping = overlapping;
                        }

                        // Effect controls follow their parent. Cross-fade-outs and fade-outs stay
                        // pinned to the parent's preview end; a cross-fade spans its own duration
                        // plus the related fade-in and is left alone during ResizeLeft.
                        // Fixed-length effects shift. Other effects shift on Move and are clipped
                        // to the parent's new span on resize.
                        double duration = lockedMovieObject == lg.obj ? lockedMovieDuration : lg.obj.Duration;
                        foreach (MOBaseTimeline rr in lg.relatedObjs)
                        {
                            if (rr.MovieObject is MovieObjectCrossFadeOut)
                            {
                                if(lockedMovieObjectMode != MovieObject.ResizeMode.ResizeLeft)
                                {
                                    double durOut = rr.MovieObject.Duration;
                                    double durIn = (rr.MovieObject as MovieObjectCrossFadeOut).GetRelatedCrossFadeInDuration();
                                    RedrawMovieObject(rr, newPos + duration - durOut, durOut + durIn);
                                }
                            }
                            else if (rr.MovieObject is MovieObjectFadeOut)
                            {
                                RedrawMovieObject(rr, newPos + duration - rr.Duration, rr.Duration);
                            }
                            else
                            {
                                if (rr.MovieObject.MOBase.HasFixedLength)
                                {
                                    RedrawMovieObject(rr, rr.Position + posShift, rr.Duration);
                                }
                                else
                                {
                                    switch (lockedMovieObjectMode)
                                    {
                                        case MovieObject.ResizeMode.Move:
                                            RedrawMovieObject(rr, rr.Position + posShift, rr.Duration);
                                            break;
                                        case MovieObject.ResizeMode.ResizeLeft:
                                        case MovieObject.ResizeMode.ResizeRight:
                                            {
                                                // Clipped to the overlap of the effect and the
                                                // parent's preview span; the width is 0 when they no
                                                // longer overlap.
                                                double start = Math.Max(rr.Position, lockedMoviePosition);
                                                double end = Math.Min(rr.Position + rr.Duration, lockedMoviePosition + lockedMovieDuration);
                                                RedrawMovieObject(rr, start, Math.Max(end - start, 0));
                                            }
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields fade-in, fade-out and cross-fade-out when present, then the siblings that are
        /// effect objects, in that order.
        /// </summary>
        private IEnumerable<MovieObject> GetEffectObjects(MovieObject parent)
        {
            if (parent.HasFadeIn)
            {
                yield return parent.FadeIn;
            }
            if (parent.HasFadeOut)
            {
                yield return parent.FadeOut;
            }
            if (parent.HasCrossFadeOut)
            {
                yield return parent.CrossFadeOut;
            }
            foreach (var sib in parent.Siblings.Where(x => x is MovieObjectEffectBase))
            {
                yield return sib;
            }
        }

        /// <summary>
        /// Maps those effect objects to their controls, skipping any without one.
        /// </summary>
        private IEnumerable<MOBaseTimeline> GetEffectControls(MovieObject parent)
        {
            foreach (var obj in GetEffectObjects(parent))
            {
                var ctrl = cvMovieObjects.Children.OfType<MOBaseTimeline>().FirstOrDefault(x => x.MovieObject == obj);
                if (ctrl != null)
                    yield return ctrl;
            }
        }

        private void UpdateObjectsPreviewPosition()
        {
            double startVisibleZoneSec = ScrollPosition;
            double endVisibleZoneSec = startVisibleZoneSec + TimelineWidth / PixelsPerSecond;

            List<MOBaseTimeline> changedList = new List<MOBaseTimeline>();
            List<MOBaseTimeline> affectedList = new List<MOBaseTimeline>();
            foreach (MOBaseTimeline mot in cvMovieObjects.Children.Cast<MOBaseTimeline>())
            {
                if (!mot.IsEffect)
                {
                    // Controls on targetTrack other than the grabbed one, during a move or a drop,
                    // are collected so they can be pushed aside. Every other non-effect control
                    // and its effects goes back to its real position, and those that moved are
                    // noted.
                    if (lockedMovieObject?.MovieObject != null && mot != lockedMovieObject && mot.MOTrack == targetTrack ||
                        dropItem != null && mot.MOTrack == targetTrack)
                    {
                        affectedList.Add(mot);
                    }
                    else
                    {
                        double pos = mot.Position;
                        mot.ResetPreviewPosition();
                        var effCtrls = GetEffectControls(mot.MovieObject);
                        foreach (MOBaseTimeline effCtrl in GetEffectControls(mot.MovieObject))
                            effCtrl.ResetPreviewPosition();
                        if (pos != mot.Position)
                        {
                            changedList.Add(mot);
                            changedList.AddRange(effCtrls);
                        }
                    }
                }
            }

            // Length of the incoming object: the dropped item's duration, or the grabbed object's
            // preview duration.
            double insertDuration = dropItem != null ? GetDropItemDuration() : lockedMovieDuration;

            double paddingPos = 0;
            // Walks in start order. The first control overlapping the insertion span is pushed to
            // its end; each later control that would start before the previous pushed end, held in
            // paddingPos, is pushed too. Inserting at 5–8 s: an object at 6–10 moves to 8–12, one
            // at 11 moves to 12, and one at 20 stays.
            foreach (MOBaseTimeline mot in affectedList.OrderBy(x => x.Position).ToArray())
            {
                double pos = mot.Position;
                mot.ResetPreviewPosition();
                var effCtrls = GetEffectControls(mot.MovieObject);
                foreach (MOBaseTimeline effCtrl in GetEffectControls(mot.MovieObject))
                    effCtrl.ResetPreviewPosition();
                if (paddingPos > 0)
                {
                    // Move objects after inserted one right
                    if (mot.Position < paddingPos)
                    {
                        mot.SetPreviewPosition(paddingPos);
                        paddingPos = mot.Position + mot.Duration;
                        // The effect controls shift by the same amount as their parent's preview.
                        double shift = mot.GetPreviewPositionShift();
                        foreach (MOBaseTimeline effCtrl in effCtrls)
                            effCtrl.ShiftPreviewPosition(shift);
                    }
                }
                else if (Math.Max(mot.Position, lockedMovieObjectPlaceholderPosition) < Math.Min(mot.Position + mot.Duration, lockedMovieObjectPlaceholderPosition + insertDuration))
                {
                    // Move objects at inserted one right
                    mot.SetPreviewPosition(lockedMovieObjectPlaceholderPosition + insertDuration);
                    paddingPos = mot.Position + mot.Duration;
                    double shift = mot.GetPreviewPositionShift();
                    foreach (MOBaseTimeline effCtrl in effCtrls)
                        effCtrl.ShiftPreviewPosition(shift);
                }
                if (pos != mot.Position)
                {
                    changedList.Add(mot);
                    changedList.AddRange(effCtrls);
                }
            }

            // Only controls whose displayed position changed are redrawn, or hidden if they are
            // now out of view.
            foreach (MOBaseTimeline mot in changedList)
            {
                if (mot.Position >= endVisibleZoneSec || mot.Position + mot.Duration <= startVisibleZoneSec)
                {
                    mot.Visibility = Visibility.Hidden;
                    mot.VisualDataReset();
                }
                else
                {
                    RedrawMovieObject(mot);
                }
            }
        }
        #endregion

        #region Selected objects
        public void SetSelectedMovieObject(MovieObject obj, bool skipCheck = false, bool selectGroup = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, type: {0}", obj?.MOType);
            // Passing null clears the selection.
            SetSelectedMovieObjectsInternal(obj == null ? new MovieObject[0] : new MovieObject[] { obj }, skipCheck, selectGroup);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void AddSelectedMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, type: {0}", obj?.MOType);
            var objs = GetSelectedObjects(true);
            // Adds obj to the current track-object selection, with group expansion.
            objs = objs.Union(new MovieObject[] { obj }).ToArray();
            SetSelectedMovieObjectsInternal(objs, false, true);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void RemoveSelectedMovieObject(MovieObject obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, type: {0}", obj?.MOType);
            var objs = GetSelectedObjects(true);
            // Group expansion is off, so removing one member does not pull the rest of its group
            // back in.
            objs = objs.Except(new MovieObject[] { obj }).ToArray();
            SetSelectedMovieObjectsInternal(objs, false, false);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void SetSelectedMovieObjects(MovieObject[] objs, bool skipCheck = false)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            SetSelectedMovieObjectsInternal(objs, skipCheck, true);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void SetSelectedMovieObjectsInternal(MovieObject[] objs, bool skipCheck, bool selectGroup)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // A single object that is not already selected brings in every object with the same
            // MOBase.GroupId.
            if (objs.Length == 1)
            {
                var selObjs = GetSelectedObjects(true);
                selectGroup |= !selObjs.Contains(objs[0]);
            }
            if (selectGroup)
            {
                objs = objs.Union(objs.SelectMany(x => moManager.AllObjects.Where(y => y.MOBase.GroupId == x.MOBase.GroupId))).ToArray();
            }
            objs = objs.Distinct().ToArray();
            // The selection is stored on the controls, and selected ones are scrolled into view.
            foreach (MOBaseTimeline ctrl in cvMovieObjects.Children.Cast<MOBaseTimeline>())
            {
                ctrl.IsSelected = objs?.Any(x => x == ctrl.MovieObject) ?? false;
                if (ctrl.IsSelected)
                    ctrl.BringIntoView();
            }
            // Unless skipCheck is set, editors are opened or saved to match the new selection.
            if (!skipCheck)
                CheckMovieObject();
            // IsMultiSelected is set only while more than one track object is selected.
            var isMulti = GetSelectedObjects(true).Length > 1;
            foreach (var control in cvMovieObjects.Children.Cast<MOBaseTimeline>())
                control.IsMultiSelected = control.IsSelected && isMulti;
            mainWindow.UpdateUI(false);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public MovieObject[] GetSelectedObjects(bool onlyTrackObjects)
        {
            // With onlyTrackObjects, objects whose MOTrack is null are left out.
            return cvMovieObjects.Children.OfType<MOBaseTimeline>().Where(x => x.IsSelected && (!onlyTrackObjects || x.MovieObject.MOTrack != null)).Select(x => x.MovieObject).ToArray();
        }

        public MOBaseTimeline[] GetSelectedControls()
        {
            return cvMovieObjects.Children.OfType<MOBaseTimeline>().Where(x => x.IsSelected).ToArray();
        }

        public void ScrollToObjectVert(MovieObject obj)
        {
            foreach (MOBaseTimeline mot in cvMovieObjects.Children)
            {
                if (mot.MovieObject == obj)
                {
                    mot.BringIntoView();
                    break;
                }
            }
        }
        #endregion

        private int GetObjectLevel(MovieObject obj)
        {
            // Row index of an object; a negative MOTrackIndex maps to row 0.
            return Math.Max(obj.MOTrackIndex, 0);
        }

        private Tuple<double, double>[] GetTrackLevels()
        {
            // Returns (top, bottom) pixel bands for each track, 8 pixels apart starting at y = 8,
            // followed by a (y, y) entry marking the bottom. Two tracks of 40 and 60 pixels give
            // (8,48), (56,116) and (124,124).
            List<Tuple<double, double>> levels = new List<Tuple<double, double>>();
            // With an MOManager and no tracks there is a single entry whose Item2 is a height,
            // sized for the dragged item or a video row, and no bottom entry.
            if (moManager?.TracksCount == 0)
            {
                MovieObjectUISubType subType;
                double height = dropItem != null ? MovieObject.GetTrackHeightByType(GetDropItemType(out subType), subType) : MovieObjectVideo.TrackHeight;
                levels.Add(new Tuple<double, double>(8, height));
            }
            else
            {
                double pos = 8;
                for (int i = 0; i < moManager?.TracksCount; ++i)
                {
                    MovieObjectTrack inf = moManager.GetTrack(i);
                    double trackHeight = GetTrackHeight(inf);
                    levels.Add(new Tuple<double, double>(pos, pos + trackHeight));
                    pos += trackHeight + 8;
                }
                levels.Add(new Tuple<double, double>(pos, pos));
            }
            return levels.ToArray();
        }

        // Place objects at the level of their tracks
        public void UpdateObjectsLevel()
        {
            Tuple<double, double>[] levels = GetTrackLevels();

            foreach (MOBaseTimeline moControl in cvMovieObjects.Children.Cast<MOBaseTimeline>())
            {
                // Each control's top is the top of its track's band.
                double posVal = levels[GetObjectLevel(moControl.MovieObject)].Item1;
                Canvas.SetTop(moControl, posVal);
            }
            // The canvas grows to the bottom entry's y so every track fits, but never below one
            // default row plus its gaps.
            cvObjects.MinHeight = Math.Max(MovieObject.TrackHeight + 16, levels.Last().Item1);
            RedrawObjectsBack();
        }

        private MovieObjectTrack GetTrack(int level)
        {
            if (level < 0 || level >= moManager.TracksCount)
                return null;
            return moManager.GetTrack(level);
        }

        private void RedrawObjectsBack()
        {
            cvObjectsBack.Children.Clear();
            Tuple<double, double>[] levels = GetTrackLevels();
            for (int i = 0; i < levels.Length - 1; ++i)
            {
                // Row backgrounds extend up to 6 pixels past each side where scrollable content
                // lies beyond it.
                double px1 = Math.Min(scroll.Value, 6);
                double px2 = Math.Min(scroll.Maximum - scroll.Value, 6);
                ContentControl ctrl = new ContentControl();
                ctrl.Style = Application.Current.Resources["FBEditorMOBaseTimelineBack"] as Style;
                ctrl.Height = levels[i].Item2 - levels[i].Item1;
                ctrl.Width = cvObjects.ActualWidth + px1 + px2;
                Canvas.SetLeft(ctrl, -px1);
                Canvas.SetTop(ctrl, levels[i].Item1);
                cvObjectsBack.Children.Add(ctrl);
            }
        }

        private void RedrawMovieObjects(MovieObject skipObject = null)
        {
            // Visible span in seconds. Controls entirely outside it are hidden and their visual
            // data is released.
            double start = ScrollPosition;
            double end = start + TimelineWidth / PixelsPerSecond;

            // Items that need thumbnails and waveforms
            Dictionary<ThumbGenerator, List<ThumbGenerator.GenThumbItem>> genThumbItemList = new Dictionary<ThumbGenerator, List<ThumbGenerator.GenThumbItem>>();
            HashSet<WaveGenerator> genWaveItemsList = new HashSet<WaveGenerator>();

            foreach (var mot in cvMovieObjects.Children.Cast<MOBaseTimeline>())
            {
                // skipObject lets auto-scroll during a drag leave the grabbed control as
                // UpdateLockedMovieObject drew it.
                if ((skipObject == null) || (mot.MovieObject != skipObject))
                {
                    if ((mot.Position >= end) || (mot.Position + mot.Duration <= start))
                    {
                        mot.Visibility = Visibility.Hidden;
                        mot.VisualDataReset();
                    }
                    else
                    {
                        // Thumbnail requests are grouped per ThumbGenerator, and each wave
                        // generator is triggered once, after all controls are laid out.
                        var thumbItem = DrawMovieObject(mot);

                        if (thumbItem != null)
                        {
                            var mVideo = mot.MovieObject as MovieObjectVideo;
                            if (!genThumbItemList.ContainsKey(mVideo.ThumbGenerator))
                                genThumbItemList[mVideo.ThumbGenerator] = new List<ThumbGenerator.GenThumbItem>();
                            genThumbItemList[mVideo.ThumbGenerator].Add(thumbItem);
                        }

                        var mAudio = mot.GetAudioObject();
                        if (mAudio != null)
                        {
                            genWaveItemsList.Add(mAudio.WaveGenerator);
                        }

                        mot.Visibility = Visibility.Visible;
                    }
                }
            }

            foreach (var kvp in genThumbItemList)
                kvp.Key.GenerateThumbnails(kvp.Value.ToArray());

            // Waves are generated at 1/MaxPixelsPerSecond seconds per point, enough detail for
            // maximum zoom.
            foreach (WaveGenerator item in genWaveItemsList)
                item.GenerateWave(1 / MaxPixelsPerSecond);

            RedrawTransitionPlaceholders();
            UpdateEmptySpacePlaceholder();
        }

        private void RedrawTransitionPlaceholders()
        {
            double start = ScrollPosition;
            double end = start + TimelineWidth / PixelsPerSecond;
            foreach (ContentControl ctrl in cvTransitionPlaceholders.Children)
            {
                if (ctrl.DataContext is TransitionPlaceholder tp)
                {
                    if (tp.Position >= end || tp.Position + tp.Duration <= start)
                        ctrl.Visibility = Visibility.Hidden;
                    else
                    {
                        var posX = tp.Position;
                        var durX = tp.Duration;
                        // Placed like object controls: start pixel minus scroll, at least
                        // DefaultMovieObjectMinWidth wide and at least 1 pixel.
                        double posW1 = posX * PixelsPerSecond - scroll.Value;
                        Canvas.SetLeft(ctrl, posW1);
                        double posW2 = posX * PixelsPerSecond + Math.Max(MOBaseTimeline.DefaultMovieObjectMinWidth, durX * PixelsPerSecond) - scroll.Value;
                        ctrl.Width = Math.Max(posW2 - posW1, 1);
                        ctrl.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        private ThumbGenerator.GenThumbItem CalcThumbItem(MOBaseTimeline ctrl, double x, double rr)
        {
            var mVideo = ctrl.MovieObject as MovieObjectVideo;
            if (mVideo != null)
            {
                // Seconds covered by one thumbnail at the current zoom.
                double step = mVideo.ThumbGenerator.ThumbWidth / PixelsPerSecond;
                // A NaN step is logged, and no thumbnails are produced.
                if (!double.IsNaN(step))
                {
                    double offset = 0;
                    if (lockedMovieObject == ctrl && lockedMovieObjectMode == MovieObject.ResizeMode.ResizeLeft)
                        offset = lockedMoviePosition - lockedMovieObject.Position;

                    double thumbStart = 0, addMargin = 0;
                    // When the control starts left of the view, whole hidden thumbnails are
                    // skipped. At x = -250 with 100-pixel thumbnails, x % 100 is -50, so addMargin
                    // is 200 and drawing starts two thumbnails in. During a left-edge drag the
                    // media offset is shifted by the preview change of the start.
                    if (x < 0)
                    {
                        addMargin = (x % mVideo.ThumbGenerator.ThumbWidth) - x;
                        thumbStart = addMargin / PixelsPerSecond;
                    }
                    thumbStart += offset;

                    // End of the visible part, in seconds from the object's start.
                    double thumbEnd = ((Math.Min(TimelineWidth, rr) - x) / PixelsPerSecond) + offset;

                    ctrl.ThumbnailMargin = new Thickness(addMargin, 0, 0, 0);

                    // Each thumbnail gets its own sample and the sample one step earlier. The
                    // visible sample span is returned as a request for the ThumbGenerator.
                    for (var pos = thumbStart; pos < thumbEnd; pos += step)
                    {
                        long thumbCurr = mVideo.StartSample + moManager.EditorCore.GetSampleByTime(pos);
                        long thumbNext = mVideo.StartSample + moManager.EditorCore.GetSampleByTime(pos - step);
                        ctrl.Thumbnails.Add(new MOTimelineThumb(mVideo, thumbCurr, thumbNext));
                    }

                    long thumbSampleStart = mVideo.StartSample + moManager.EditorCore.GetSampleByTime(thumbStart);
                    long thumbSampleEnd = mVideo.StartSample + moManager.EditorCore.GetSampleByTime(thumbEnd);
                    return new ThumbGenerator.GenThumbItem(thumbSampleStart, thumbSampleEnd - thumbSampleStart, step);
                }
                else
                    BBLog.Error(MethodInfo.GetCurrentMethod(), "freq == NaN, ThumbWidth: {0}, PixelsPerSecond: {1}", mVideo.ThumbGenerator.ThumbWidth, PixelsPerSecond);
            }
            return null;
        }

        private void CalcImageThumbItem(MOBaseTimeline ctrl, double x, double rr)
        {
            var mo = ctrl.MovieObject;
            if (mo != null && mo.GetHasTimelineImageThumb())
            {
                // Titles show a single image thumbnail after a 28-pixel margin.
                if (mo is MovieObjectTitle)
                {
                    ctrl.ThumbnailMargin = new Thickness(28, 0, 0, 0);
                    ctrl.ImageThumbnails.Add(new MOTimelineImageThumb(mo));
                    return;
                }

                // Other objects repeat the image every ImageThumbWidth plus 8 pixels, with a
                // 4-pixel leading margin, across the visible span only.
                double step = (mo.ImageThumbWidth + 8) / PixelsPerSecond;
                double offset = 0;
                if (lockedMovieObject == ctrl && lockedMovieObjectMode == MovieObject.ResizeMode.ResizeLeft)
                    offset = lockedMoviePosition - lockedMovieObject.Position;

                double thumbStart = 0, addMargin = 0;
                if (x < 0)
                {
                    addMargin = (x % mo.ImageThumbWidth) - x;
                    thumbStart = addMargin / PixelsPerSecond;
                }
                thumbStart += offset + 4;

                double thumbEnd = ((Math.Min(TimelineWidth, rr) - x) / PixelsPerSecond) + offset;

                addMargin += 4;

                ctrl.ThumbnailMargin = new Thickness(addMargin, 0, 0, 0);

                for (var pos = thumbStart; pos < (thumbEnd + 4); pos += step)
                {
                    ctrl.ImageThumbnails.Add(new MOTimelineImageThumb(mo));
                }
            }
        }

        private void CalcWaveItem(MOBaseTimeline ctrl, double x, double rr)
        {
            var mAudio = ctrl.GetAudioObject();
            if (mAudio != null)
            {
                // One pixel in seconds, so the wave is sampled per pixel between the visible start
                // and end samples.
                double step = 1 / PixelsPerSecond;

                double offset = 0;
                if (lockedMovieObject == ctrl && lockedMovieObjectMode == MovieObject.ResizeMode.ResizeLeft)
                    offset = lockedMoviePosition - lockedMovieObject.Position;

                double waveStart = 0, waveEnd = 0, addMargin = 0;
                if (x < 0)
                    waveStart = -x / PixelsPerSecond;
                waveStart += offset;

                waveEnd = ((Math.Min(TimelineWidth, rr) - x) / PixelsPerSecond) + offset;

                addMargin = Math.Max(0, -x);
                ctrl.WaveformMargin = new Thickness(addMargin, 0, 0, 0);

                ctrl.Waveform.SetWave(mAudio, mAudio.StartSample + moManager.EditorCore.GetSampleByTime(waveStart), mAudio.StartSample + moManager.EditorCore.GetSampleByTime(waveEnd), step);
            }
        }
        /// <summary>
        /// Lays out one control: left edge at the start pixel minus scroll, width at least
        /// MovieObjectMinWidth, and VisibleWidth as the part inside the view. It then rebuilds the
        /// wave and image thumbnails and returns a video thumbnail request, or null, for the caller
        /// to submit. position and duration override the model values for previews.
        /// </summary>
        private ThumbGenerator.GenThumbItem DrawMovieObject(MOBaseTimeline ctrl, double? position = null, double? duration = null, double? zoomPanTransition = null, double? layoutKeyframeTransition = null)
        {
            double x = position.HasValue ? position.Value : ctrl.Position;
            double dur = duration.HasValue ? duration.Value : ctrl.Duration;
            double posX = x * PixelsPerSecond - scroll.Value;
            Canvas.SetLeft(ctrl, posX);
            double r = x * PixelsPerSecond + Math.Max(ctrl.MovieObjectMinWidth, dur * PixelsPerSecond) - scroll.Value;
            double posW = r - posX;
            ctrl.Width = Math.Max(posW, 0);

            ctrl.OnWidthChanged(x, dur, zoomPanTransition, layoutKeyframeTransition);

            double rr = r;
            ctrl.VisibleWidth = Math.Min(TimelineWidth, rr) - Math.Max(posX, 0);

            // Remove old thumbnails
            ctrl.VisualDataReset();

            CalcWaveItem(ctrl, posX, rr);
            CalcImageThumbItem(ctrl, posX, rr);

            return CalcThumbItem(ctrl, posX, rr);
        }

        /// <summary>
        /// Draws the control, requests its thumbnails and wave at once, then shows it. Unlike
        /// RedrawMovieObjects it does not hide controls that are out of view.
        /// </summary>
        private void RedrawMovieObject(MOBaseTimeline ctrl, double? position = null, double? duration = null, double? zoomPanTransition = null, double? layoutKeyframeTransition = null)
        {
            if (ctrl == null) return;

            var thumbItem = DrawMovieObject(ctrl, position, duration, zoomPanTransition, layoutKeyframeTransition);

            if (thumbItem != null)
                (ctrl.MovieObject as MovieObjectVideo).ThumbGenerator.GenerateThumbnails(new ThumbGenerator.GenThumbItem[] { thumbItem });

            var mAudio = ctrl.GetAudioObject();
            if (mAudio != null)
            {
                mAudio.WaveGenerator?.GenerateWave(1 / MaxPixelsPerSecond);
            }

            ctrl.Visibility = Visibility.Visible;
        }

        public void RedrawMovieObject(MovieObject obj, double? position = null, double? duration = null)
        {
            // Public variant looked up by object; it does nothing if no control shows obj.
            var ctrl = cvMovieObjects.Children.OfType<MOBaseTimeline>().FirstOrDefault(x => x.MovieObject == obj);
            RedrawMovieObject(ctrl, position, duration);
        }

        // Update the header text of objects
        private void UpdateObjectsContent()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            foreach (MOBaseTimeline mot in cvMovieObjects.Children.Cast<MOBaseTimeline>())
            {
                UpdateObjectContent(mot);
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void UpdateObjectContent(MOBaseTimeline ctrl, string content = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter type: {0}", ctrl?.MovieObject?.MOType);
            // Null content means the object's own header text is used.
            if (content == null)
                content = ctrl.MovieObject.GetTimelineHeaderText();

            ctrl.Header = content;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #region Scroll timeline
        // Update the scroll bar options
        private void UpdateScroll(double newValue = -1, bool alwaysUpdateTimeline = true)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter value: {0}, alwaysUpdateTimeline: {1}", newValue, alwaysUpdateTimeline);
            // The scroll range is the timeline's pixel length minus the view width, never below 0.
            // For 170 s at 20 px/s on 1000 pixels the maximum is 2400.
            scroll.Maximum = Math.Max(0, Math.Floor(TimelineDuration * PixelsPerSecond) - TimelineWidth);
            scroll.ViewportSize = scroll.LargeChange = TimelineWidth;
            // An explicit value is clamped to the range and nothing is redrawn. -1 keeps the value
            // and lets ScrollTimelineEvent bring the play position into view and redraw.
            if (newValue != -1)
                scroll.Value = Math.Max(Math.Min(newValue, scroll.Maximum), 0);
            if (newValue == -1)
                ScrollTimelineEvent(_Position, alwaysUpdateTimeline);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void ScrollTimelineEvent(double time, bool alwaysUpdateTimeline)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            double timePos = time * PixelsPerSecond;
            double posv = scroll.Value;

            if (scroll.Maximum != 0)
            {
                // When the time is off screen the view jumps by whole pages: a time at 2350 px
                // with a 1000-pixel view scrolls to 2000.
                if (timePos < scroll.Value || timePos > scroll.Value + scroll.ViewportSize)
                    posv = Math.Floor(timePos / scroll.ViewportSize) * scroll.ViewportSize;
            }

            // Redraws only when the scroll moved, unless forced; the position mark is updated in
            // every case.
            if ((scroll.Value != posv) || alwaysUpdateTimeline)
            {
                scroll.Value = posv;
                RedrawTimelineBack();
                RedrawObjectsBack();
                RedrawMovieObjects();
            }
            SetPosMark();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Focus on a new position
        private void ScrollTimeline(double time, bool exact = false, MovieObject skipObject = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            double timePos = time * PixelsPerSecond;
            double posv = scroll.Value;

            if (scroll.Maximum != 0)
            {
                // With exact, the time goes to the left edge; otherwise the view scrolls just
                // enough to show it at the nearest edge. With no scroll range nothing moves.
                if (exact)
                    posv = timePos;
                else if (timePos < scroll.Value)
                    posv = timePos;
                else if (timePos > (scroll.Value + scroll.ViewportSize))
                    posv = timePos - scroll.ViewportSize;
            }

            if (scroll.Value != posv)
            {
                scroll.Value = posv;
                RedrawTimelineBack();
                RedrawObjectsBack();
                RedrawMovieObjects(skipObject);
            }

            SetPosMark();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void Redraw()
        {
            RedrawTimelineBack();
            RedrawObjectsBack();
            RedrawMovieObjects();
            SetPosMark();
        }

        private void scroll_Scroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Timeline scroll: {0}", scroll.Value);
            // Redraws only when the value differs from the last one drawn.
            if (lastScroll != scroll.Value)
            {
                lastScroll = scroll.Value;
                Redraw();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Align to the position
        private void SetPosMark()
        {
            // The position mark and its line sit at the play position in view pixels; they can lie
            // outside the canvas when the position is scrolled away.
            double posX = (_Position * PixelsPerSecond);
            Canvas.SetLeft(thumbPosMark, posX - scroll.Value);
            Canvas.SetLeft(pathPosMarkLine, posX - scroll.Value);
        }
        #endregion

        // Move the play position
        private void ChangePosition(double delta)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, delta: {0}", delta);
            // delta is in pixels; the new position is clamped to 0..VideoDuration.
            double posv = Math.Max(0, Math.Min(this.VideoDuration, _Position + (delta / PixelsPerSecond)));
            ScrollAndPosition(posv);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // Click to the timeline
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // The clicked x, converted to seconds, becomes the play position after playback is
            // paused.
            double time = (scroll.Value + e.GetPosition(cvTimeline).X) / PixelsPerSecond;
            lastX = e.GetPosition(cvTimeline).X;
            PausePlayback();
            SetPosition(time, true);
            RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);

            // The same press is replayed on the position thumb at Input priority, after this
            // handler returns, so the thumb can start a drag from it.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)delegate {
                thumbPosMark.RaiseEvent(e);
            });

            cvTimeline.CaptureMouse();
            lockedMovieObject = null;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void CheckMovieObject()
        {
            // While playing, both arrays stay empty: no editor is opened, and the second loop
            // saves only edit elements whose objects are not visible at the play position.
            MOBaseTimeline[] all = new MOBaseTimeline[0];
            MOBaseTimeline[] allSelected = new MOBaseTimeline[0];

            if (!videoPlayer.IsPlaying)
            {
                all = cvMovieObjects.Children.OfType<MOBaseTimeline>().ToArray();
                allSelected = all.Where(x => x.IsSelected).ToArray();
            }

            // Selected objects that have no edit element get one.
            foreach (MOBaseTimeline ctrl in allSelected.Where(x => !moManager.EditElements.Any(y => y.Object == x.MovieObject)))
            {
                mainWindow.EditMovieObject(ctrl.MovieObject, false, false, true);
            }
            // An edit element is saved when its object is not selected and either has a timeline
            // control or is not visible at the current position.
            foreach (var cObj in moManager.EditElements.ToArray().Where(x => !allSelected.Any(y => y.MovieObject == x.Object) && (all.Any(y => y.MovieObject == x.Object) || !x.Object.IsVisibleAtTime(_Position))))
            {
                mainWindow.SaveMovieObject(cObj.Object, true, true, false);
            }
        }

        #region Mouse handlers
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Only a release after a press that captured cvTimeline matters: an object drag is
            // finished by the object handler, and a scrub just ends.
            if (cvTimeline.IsMouseCaptured)
            {
                if (lockedMovieObject?.MovieObject != null)
                {
                    MovieObject_MouseLeftButtonUp(sender, e);
                }
                else
                {
                    MouseMoveTimer.Stop();
                    cvTimeline.ReleaseMouseCapture();
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (cvTimeline.IsMouseCaptured && (e.LeftButton == MouseButtonState.Pressed))
            {
                if (lockedMovieObject?.MovieObject != null)
                {
                    MovieObject_MouseMove(sender, e);
                }
                else
                {
                    // Move the position based on mouse movements
                    double pos = e.GetPosition(cvTimeline).X;
                    // Scrubbing: inside the view the position moves by the pointer delta; outside
                    // it, the timer keeps scrolling.
                    if ((pos < 0) || (pos >= TimelineWidth))
                        MouseMoveTimer.Start();
                    else
                    {
                        MouseMoveTimer.Stop();
                        ChangePosition(pos - lastX);
                        lastX = pos;
                    }
                }
            }
            else
            {
                // Moving without the capture or without the left button while an object is still
                // locked cancels that drag.
                if (lockedMovieObject?.MovieObject != null)
                    CancelLockedMovieObject();
            }
        }

        private void OnMouseMoveTimer(object sender, EventArgs e)
        {
            // During a drop the probe is the drag visual's centre, and the edge zones are half the
            // visual's width; otherwise the zones start at the view edges.
            var dropCtrlCenterSafe = dropItem != null ? dropCtrlCenter : new Point(0, 0);
            double posMode = dropItem != null ? dropPnt.X + dropCtrlCenter.X : Mouse.GetPosition(cvTimeline).X;
            if (posMode >= dropCtrlCenterSafe.X && posMode < (TimelineWidth - dropCtrlCenterSafe.X))
            {
                MouseMoveTimer.Stop();
                return;
            }
            if (MouseMoveTimer.IsEnabled)
            {
                if (dropItem != null)
                {
                    if (posMode < dropCtrlCenterSafe.X)
                        timerScrollValue = (scroll.Value + posMode - dropCtrlCenterSafe.X) / PixelsPerSecond;
                    else
                        timerScrollValue = (scroll.Value + posMode + dropCtrlCenterSafe.X - TimelineWidth) / PixelsPerSecond;
                }
                else
                {
                    // For scrubbing, posMode becomes the pixel overshoot: negative past the left
                    // edge, positive past the right edge.
                    if (posMode > 0)
                        posMode -= TimelineWidth;
                    timerScrollValue = (scroll.Value + posMode) / PixelsPerSecond;
                }
                // The target time is clamped to the timeline.
                timerScrollValue = Math.Max(0, Math.Min(TimelineDuration, timerScrollValue));
                // Only one background loop runs at a time. Each step is marshalled to the UI
                // thread with Dispatcher.Invoke, and the loop repeats while timerScrollValue
                // changed during the step, so ticks that arrive meanwhile are folded in.
                if (!isTimerScroll)
                {
                    isTimerScroll = true;
                    Task.Run(() => {
                        try
                        {
                            double tline;
                            do
                            {
                                tline = timerScrollValue;
                                Dispatcher.Invoke(() => {
                                    // During a drag or drop, the target time is scrolled to the
                                    // left edge without redrawing the grabbed control, then the
                                    // preview and placeholder are updated. During a scrub, the
                                    // position moves by the overshoot in pixels.
                                    if (dropItem != null || lockedMovieObject?.MovieObject != null)
                                    {
                                        ScrollTimeline(tline, true, lockedMovieObject?.MovieObject);
                                        UpdateLockedMovieObject();
                                        UpdateMovieObjectPlaceholder();
                                    }
                                    else
                                    {
                                        ChangePosition(posMode);
                                    }
                                });
                            }
                            while (tline != timerScrollValue);
                        }
                        catch { }
                        // Any exception ends the loop; the flag is cleared either way, so a later
                        // tick can start a new loop.
                        isTimerScroll = false;
                    });
                }
            }
        }

        private bool isTimerScroll = false;
        private double timerScrollValue = 0;
        #endregion

        #region Playback
        /// <summary>
        /// Whether playback was running when a scrub or thumb drag paused it;
        /// thumbPosMark_DragCompleted resumes playback and clears the flag.
        /// </summary>
        bool resumePlayback = false;

        private void PausePlayback()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Only the first pause records the state, so repeated calls during one drag cannot
            // overwrite true with false.
            if (!resumePlayback)
            {
                resumePlayback = mainWindow.IsPlaying;
                if (resumePlayback)
                    mainWindow.videoPlayer.Pause();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Timeline Thumb

        /// <summary>
        /// Set on the first DragDelta, so a thumb press without movement does not re-apply the
        /// position.
        /// </summary>
        private bool thumbPosMarkDragStarted = false;
        private void thumbPosMark_DragStarted(object sender, DragStartedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            PausePlayback();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void thumbPosMark_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (thumbPosMarkDragStarted)
            {
                MouseMoveTimer.Stop();
                // Re-applying the position frame-aligns it at maximum zoom and syncs the editors;
                // listeners then receive the final position.
                SetPosition(_Position, false);
                RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);

                CheckMovieObject();
                thumbPosMarkDragStarted = false;
            }
            // Playback paused by PausePlayback resumes whether or not the thumb moved.
            if (resumePlayback)
            {
                mainWindow.videoPlayer.Resume();
            }
            resumePlayback = false;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void thumbPosMark_DragDelta(object sender, DragDeltaEventArgs e)
        {
            thumbPosMarkDragStarted = true;
            // Where the mark would be after this delta, in view pixels. Outside the view the timer
            // scrolls instead of moving the position.
            double posX = (_Position * PixelsPerSecond) - scroll.Value + e.HorizontalChange;
            if (posX < 0 || posX >= TimelineWidth)
                MouseMoveTimer.Start();
            else
            {
                MouseMoveTimer.Stop();
                ChangePosition(e.HorizontalChange);
            }
        }

        public void ScrollAndPosition(double pos)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, pos: {0}");
            ScrollAndPosition(pos, true);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void ScrollAndPosition(double pos, bool resetSelection, MovieObject skipObject = null)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, pos: {0}, resetSelection: {1}", pos, resetSelection);

            // Clamped first, so a request that clamps to the current position (for example End
            // when already at the end) does nothing.
            pos = Math.Min(Math.Max(pos, 0), VideoDuration);
            if (pos != _Position)
            {
                // Scrolls minimally to the new time before setting it, which leaves the time
                // inside the view so SetPosition does not page-flip; then listeners are notified
                // and editors synced.
                ScrollTimeline(pos, skipObject: skipObject);
                SetPosition(pos, resetSelection);
                RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);
                CheckMovieObject();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        public void UpdateState()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Editing is disabled while the main window is playing.
            IsEditable = !mainWindow.IsPlaying;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        #region Resize Timeline
        private void cvTimeline_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Recomputes the marks for the current MinScalePixels and keeps the scroll value,
            // clamped to the new range.
            CalcMarks();
            UpdateScroll(scroll.Value);
            Redraw();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region Copy / Paste
        private void OnPaste()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            mainWindow.PasteMovieObjectsFromClipboard();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region DragDrop
        /// <summary>
        /// Item being dragged over the timeline or placed manually. While non-null, placeholders,
        /// timers and previews work in drop mode.
        /// </summary>
        private object dropItem;
        /// <summary>
        /// Drop point in gridObjects coordinates; it may be shifted for custom items and snapped to
        /// the play position.
        /// </summary>
        private Point dropPnt;
        /// <summary>
        /// Half the size of MainWindow's drag visual.
        /// </summary>
        private Point dropCtrlCenter;

        private double GetDropItemDuration()
        {
            // Duration in seconds of the dragged item; kinds without one use
            // MOManager.DefaultObjectDuration.
            if (dropItem is MediaLibraryItem)
                return (dropItem as MediaLibraryItem).Duration;
            if (dropItem is PexelsItem)
                return (dropItem as PexelsItem).Duration;
            if (dropItem is MusicTrack)
                return (dropItem as MusicTrack).Duration;
            if (dropItem is TransitionItem)
                return (dropItem as TransitionItem).Duration;
            if (dropItem is GiphyItem)
                return (dropItem as GiphyItem).Duration;
            if (dropItem is TitleTemplate)
                return (dropItem as TitleTemplate).Duration;
            return MOManager.DefaultObjectDuration;
        }

        private TFBMovieObjectType GetDropItemType(out MovieObjectUISubType moSubType)
        {
            // Maps the dragged item to the object type, and UI sub type, it will create; used for
            // the placeholder height and the track compatibility check.
            moSubType = MovieObjectUISubType.None;
            if (dropItem is MediaLibraryItem)
            {
                moSubType = (dropItem as MediaLibraryItem).MOSubType;
                return (dropItem as MediaLibraryItem).MOType;
            }
            if (dropItem is FBTextStyle)
            {
                moSubType = MovieObjectUISubType.Text;
                return TFBMovieObjectType.Title;
            }
            if (dropItem is PexelsItem)
                return (dropItem as PexelsItem).MOType;
            if (dropItem is MusicTrack)
                return TFBMovieObjectType.Audio;
            if (dropItem is TransitionItem)
                return TFBMovieObjectType.Fade;
            if (dropItem is GraphicsItem)
            {
                if ((dropItem as GraphicsItem).IsBlur)
                    return TFBMovieObjectType.Blur;
                if ((dropItem as GraphicsItem).IsSvg)
                    moSubType = MovieObjectUISubType.Svg;
                return TFBMovieObjectType.Title;
            }
            if (dropItem is EmojiItem)
            {
                moSubType = MovieObjectUISubType.Emoji;
                return TFBMovieObjectType.Title;
            }
            if (dropItem is GiphyItem)
                return TFBMovieObjectType.Video;
            if (dropItem is CustomItem)
            {
                moSubType = (dropItem as CustomItem).SubType;
                return (dropItem as CustomItem).MOType;
            }
            if (dropItem is TitleTemplate)
            {
                moSubType = MovieObjectUISubType.Title;
                return TFBMovieObjectType.WpfTextbox;
            }
            return TFBMovieObjectType.None;
        }

        /// <summary>
        /// Pixels by which SnapDropPoint moved the drop point in the current DragOver; reset to 0
        /// on every DragOver and on cancel.
        /// </summary>
        public double DropPointSnapShift { get; private set; } = 0;

        private void SnapDropPoint()
        {
            // Holding Ctrl disables the snap.
            if (PrideVex.BBUtils.IsCtrl)
                return;
            double time = Position * PixelsPerSecond - scroll.Value;

            // A drop point within 30 pixels of the play position snaps onto it.
            if (Math.Abs(dropPnt.X - time) < 30)
            {
                time = Position * PixelsPerSecond - scroll.Value;
                DropPointSnapShift = time - dropPnt.X;
                dropPnt.X = time;
            }
        }

        private object GetDropItemFromEvent(DragEventArgs e)
        {
            // The first payload found, in this fixed type order, wins; null when the data holds
            // none of these types.
            return ((e.Data.GetData(typeof(MediaLibraryItem)) ??
                e.Data.GetData(typeof(FBTextStyle)) ??
                e.Data.GetData(typeof(PexelsItem)) ??
                e.Data.GetData(typeof(MusicTrack)) ??
                e.Data.GetData(typeof(TransitionItem)) ??
                e.Data.GetData(typeof(TitleTemplate)) ??
                e.Data.GetData(typeof(GraphicsItem)) ??
                e.Data.GetData(typeof(EmojiItem)) ??
                e.Data.GetData(typeof(GiphyItem)) ?? 
                e.Data.GetData(typeof(CustomItem))));
        }

        // Start by dragging the item
        // Control.DragOver
        private void gridObjects_DragOver(object sender, DragEventArgs e)
        {
            // The snap shift and the item are recomputed on every DragOver.
            DropPointSnapShift = 0;
            dropItem = GetDropItemFromEvent(e);
            if (dropItem != null)
            {
                e.Effects = DragDropEffects.Copy;
                // The track canvas is disabled and the empty-timeline hint hidden during the drag;
                // CancelDrag restores both.
                cvObjects.IsEnabled = false;
                IsDragDropPlaceholderVisible = false;

                dropCtrlCenter = new Point(mainWindow.ctrlDragDrop.ActualWidth / 2, mainWindow.ctrlDragDrop.ActualHeight / 2);

                // Reads the DragEventArgs field named _dropPoint through BBUtils.GetInstanceField;
                // if that yields a default Point, e.GetPosition on gridObjects is used instead.
                Point dorPoint = PrideVex.BBUtils.GetInstanceField<Point>(typeof(DragEventArgs), e, "_dropPoint");
                if (dorPoint == default(Point))
                    dorPoint = e.GetPosition(gridObjects);
                dropPnt = dorPoint;
                if (dropItem is TransitionItem)
                {
                    UpdateTransitionPlaceholders();
                }
                else
                {
                    if (dropItem is CustomItem)
                    {
                        // For zoom/pan and layout keyframe items the drop point is shifted left by
                        // half the drag visual's width.
                        if (((dropItem as CustomItem).Type == CustomItemType.ZoomPan) || (dropItem as CustomItem).Type == CustomItemType.LayoutKeyframe)
                            dropPnt.X -= dropCtrlCenter.X;
                        SnapDropPoint();
                        UpdateCustomItemDropDown();
                    }
                    else
                    {
                        SnapDropPoint();
                        // Placeholder width is the item's duration in pixels, at least the default
                        // minimum width.
                        ctrlMOPlaceholder.Width = Math.Max(GetDropItemDuration() * PixelsPerSecond, MOBaseTimeline.DefaultMovieObjectMinWidth);
                    }
                }

                UpdateMovieObjectPlaceholder();

                // Vertical auto-scroll runs while the point is within 20 pixels of the top or
                // bottom of the viewer.
                double posY = dorPoint.Y - svObjects.VerticalOffset;
                if (posY < 20 || posY >= (svObjects.ActualHeight - 20))
                    VertScrollTimer.Start();
                else
                    VertScrollTimer.Stop();

                double posX = dorPoint.X;
                // Horizontal auto-scroll runs while the point is within half the drag visual's
                // width of either side.
                if (posX < dropCtrlCenter.X || posX >= (TimelineWidth - dropCtrlCenter.X))
                    MouseMoveTimer.Start();
                else
                    MouseMoveTimer.Stop();
            }
            e.Handled = true;
        }

        // Control.DragLeave
        private void gridObjects_DragLeave(object sender, DragEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            CancelDrag();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        // End by dragging the item
        // Control.Drop
        private void gridObjects_Drop(object sender, DragEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            if (dropItem != null)
            {
                if (dropItem is TransitionItem)
                {
                    // A transition goes to the placeholder under the pointer, if any, creating a
                    // transition of that placeholder's kind on its object.
                    var res = dropTransitionPlaceholders?.FirstOrDefault(x => x.IsMouseOver);
                    if (res != null)
                    {
                        mainWindow.CreateTransition(res.MovieObject, res.Kind, dropItem as TransitionItem);
                        app.fbStats.AddUsageStat((dropItem as TransitionItem).UsageStatAction);
                    }
                }
                else if (dropItem is CustomItem)
                {
                    var ctrls = cvMovieObjects.Children.Cast<MOBaseTimeline>();
                    // A custom item is applied to the first non-effect control that accepts its
                    // type and is under the drop point.
                    var ctrl = ctrls.FirstOrDefault(x => !x.IsEffect && x.CustomDropObjectType == (dropItem as CustomItem).MOType && x.IsCustomDropObjectAllowed && x.IsCustomDropObjectOver);
                    if (ctrl != null)
                        mainWindow.ProcessCustomItem(lockedMovieObjectPlaceholderPosition, ctrl.MovieObject, dropItem as CustomItem);
                }
                else
                {
                    // A new track is inserted at the placeholder level when no track was targeted,
                    // except for a MediaLibraryItem with IsFBv5, which is imported with a null
                    // track.
                    bool isFBv5Asset = (dropItem is MediaLibraryItem) && (dropItem as MediaLibraryItem).IsFBv5;
                    if (targetTrack == null && !isFBv5Asset)
                        targetTrack = moManager.InsertNewTrack(lockedMovieObjectPlaceholderLevel);

                    if (dropItem is MediaLibraryItem)
                    {
                        mainWindow.ImportMedia(lockedMovieObjectPlaceholderPosition, targetTrack, (dropItem as MediaLibraryItem).Path);
                    }
                    else if (dropItem is FBTextStyle fbts)
                    {
                        mainWindow.CreateTextBox(lockedMovieObjectPlaceholderPosition, targetTrack, fbts);
                        app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorTextBoxesAdded);
                    }
                    else if (dropItem is PexelsItem pxItem)
                    {
                        if (mainWindow.ImportMediaFromUrl(lockedMovieObjectPlaceholderPosition, targetTrack, pxItem.DownloadUrl, true))
                            app.fbStats.AddUsageStat(pxItem.UsageStatAction);
                    }
                    else if (dropItem is MusicTrack msItem)
                    {
                        if (mainWindow.ImportMediaFromUrl(lockedMovieObjectPlaceholderPosition, targetTrack, msItem.FileUrl, true))
                            app.fbStats.AddUsageStat(msItem.UsageStatAction);
                    }
                    else if (dropItem is GraphicsItem gItem)
                    {
                        if (gItem.IsBlur)
                            mainWindow.CreateBlur(gItem.BlurKind, lockedMovieObjectPlaceholderPosition, targetTrack);
                        else if (gItem.IsWpfShape)
                            mainWindow.CreateWpfShape(lockedMovieObjectPlaceholderPosition, targetTrack, gItem.WpfShapeType, gItem.Color);
                        else
                        {
                            // Local graphics are imported from disk and others from their path as
                            // a URL; both pass the template id, stroke width and colour.
                            if (gItem.IsLocalFile)
                            mainWindow.ImportMedia(lockedMovieObjectPlaceholderPosition, targetTrack, gItem.FilePath, templateId: gItem.Id, SVGFixedStrokeWidth: gItem.FixedStrokeWidth, SVGOverrideColor: gItem.Color);
                            else
                            mainWindow.ImportMediaFromUrl(lockedMovieObjectPlaceholderPosition, targetTrack, gItem.FilePath, false, templateId: gItem.Id, SVGFixedStrokeWidth: gItem.FixedStrokeWidth, SVGOverrideColor: gItem.Color);
                        }
                        app.fbStats.AddUsageStat(gItem.UsageStatAction);
                    }
                    else if (dropItem is GiphyItem)
                    {
                        // The GiphyItem kind selects the sub type; any other kind leaves it null.
                        MovieObjectUISubType? uiSubType = null;
                        switch ((dropItem as GiphyItem).Kind)
                        {
                            case ImageSearchKind.Sticker:
                                uiSubType = MovieObjectUISubType.Sticker;
                                break;
                            case ImageSearchKind.GIF:
                                uiSubType = MovieObjectUISubType.Gif;
                                break;
                        }
                        if (mainWindow.ImportMediaFromUrl(lockedMovieObjectPlaceholderPosition, targetTrack, (dropItem as GiphyItem).Data.url, true, subType: uiSubType))
                            app.fbStats.AddUsageStat((dropItem as GiphyItem).UsageStatAction);
                    }
                    else if (dropItem is EmojiItem)
                    {
                        mainWindow.CreateEmoji(lockedMovieObjectPlaceholderPosition, targetTrack, (dropItem as EmojiItem).Emoji);
                        app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorEmojisAdded);
                    }
                    else if (dropItem is TitleTemplate)
                    {
                        mainWindow.CreateTitleFromTemplate(lockedMovieObjectPlaceholderPosition, targetTrack, dropItem as TitleTemplate);
                        app.fbStats.AddUsageStat(FBUtils.UsageStatAction.EditorTitleAdded);
                    }
                }
            }
            // Cleanup runs whether or not anything was created.
            CancelDrag();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        internal void CancelDrag()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // dropItem is cleared first, so the placeholder and transition updates take their
            // non-drop paths, which hide the placeholders.
            dropItem = null;
            DropPointSnapShift = 0;
            MouseMoveTimer.Stop();
            VertScrollTimer.Stop();

            UpdateMovieObjectPlaceholder();
            UpdateDragDropPlaceholder();
            // During a manual drag-drop the transition placeholders stay until StopManualDragDrop.
            if (!manualDragDrop)
                UpdateTransitionPlaceholders();
            cvObjects.IsEnabled = true;
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void StartManualDragDrop(object obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Programmatic start: a transition builds its placeholders at once, and a custom item
            // tags each non-effect control with the target type so it can show whether it accepts
            // the item.
            dropItem = obj;
            if (dropItem is TransitionItem)
            {
                manualDragDrop = true;
                UpdateTransitionPlaceholders();
            }
            else if (dropItem is CustomItem)
            {
                var type = GetDropItemType(out var subType);
                if (type != TFBMovieObjectType.None)
                {
                    foreach (var ctrl in cvMovieObjects.Children.Cast<MOBaseTimeline>().Where(x=>!x.IsEffect))
                    {
                        ctrl.CustomDropObjectType = type;
                        ctrl.CustomDropObjectSubType = subType;
                    }
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void StopManualDragDrop()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // The flag and the control tags are cleared before CancelDrag, so the transition
            // placeholders are removed as well.
            manualDragDrop = false;
            foreach (var ctrl in cvMovieObjects.Children.Cast<MOBaseTimeline>().Where(x => !x.IsEffect))
            {
                ctrl.CustomDropObjectType = null;
            }
            CancelDrag();
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void CreateTransitionPlaceholder(MOBaseTimeline obj, TransitionKind kind, TransitionItem ti)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Only for objects on a track that allow fade drops. A fade-in needs no object
            // directly joined before it, a fade-out none directly after it, and a cross-fade
            // requires one joined after. ReplaceExist records that the object already has that
            // kind.
            if (obj != null && obj.MovieObject?.GetAllowFadeAsDragDrop() == true && obj.MOTrack != null)
            {
                bool isAllowed = true;
                bool replaceExist = false;
                switch (kind)
                {
                    case TransitionKind.FadeIn:
                        isAllowed = ti.IsFadeInAllowed;
                        replaceExist = obj.MovieObject.HasFadeIn;
                        if (isAllowed)
                        {
                            var prev = obj.MOTrack.GetPrevObject(obj.MovieObject);
                            isAllowed = (prev == null || !prev.AreObjectsJoint(obj.MovieObject));
                        }
                        break;
                    case TransitionKind.FadeOut:
                        isAllowed = ti.IsFadeOutAllowed;
                        replaceExist = obj.MovieObject.HasFadeOut;
                        if (isAllowed)
                        {
                            var next = obj.MOTrack.GetNextObject(obj.MovieObject);
                            isAllowed = (next == null || !next.AreObjectsJoint(obj.MovieObject));
                        }
                        break;
                    case TransitionKind.CrossFade:
                        isAllowed = ti.IsCrossFadeAllowed;
                        replaceExist = obj.MovieObject.HasCrossFadeOut;
                        if (isAllowed)
                        {
                            var next = obj.MOTrack.GetNextObject(obj.MovieObject);
                            isAllowed = (next != null && next.AreObjectsJoint(obj.MovieObject));
                        }
                        break;
                }
                if (isAllowed)
                {
                    TransitionPlaceholder transitionPlaceholder = new TransitionPlaceholder()
                    {
                        MovieObject = obj.MovieObject,
                        TransitionItem = ti,
                        Kind = kind,
                        ReplaceExist = replaceExist
                    };
                    ContentControl place = new ContentControl();
                    place.DataContext = transitionPlaceholder;
                    place.Style = Application.Current.Resources["FBEditorMOBaseTimelineTransitionPlaceholder"] as Style;
                    // Same height and top as the object's control; left and width are set by
                    // RedrawTransitionPlaceholders.
                    place.Height = obj.Height;
                    Canvas.SetTop(place, Canvas.GetTop(obj));

                    dropTransitionPlaceholders.Add(transitionPlaceholder);
                    cvTransitionPlaceholders.Children.Add(place);
                }
            }
            else
            {
                if (obj == null)
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "obj == null");
                else if (obj.MovieObject == null)
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "obj.MovieObject == null");
                else if (obj.MOTrack == null)
                    BBLog.Warning(MethodInfo.GetCurrentMethod(), "obj.MOTrack == null");
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Placeholder models for the current transition drag; null means none are built yet, which
        /// triggers building them.
        /// </summary>
        private List<TransitionPlaceholder> dropTransitionPlaceholders = null;

        private void UpdateTransitionPlaceholders()
        {
            if (dropItem is TransitionItem)
            {
                // Built once per drag: three candidates (fade-in, fade-out, cross-fade) for each
                // non-effect control.
                if (dropTransitionPlaceholders == null)
                {
                    dropTransitionPlaceholders = new List<TransitionPlaceholder>();
                    foreach (var ctrl in cvMovieObjects.Children.Cast<MOBaseTimeline>().Where(x=>!x.IsEffect))
                    {
                        CreateTransitionPlaceholder(ctrl, TransitionKind.FadeIn, dropItem as TransitionItem);
                        CreateTransitionPlaceholder(ctrl, TransitionKind.FadeOut, dropItem as TransitionItem);
                        CreateTransitionPlaceholder(ctrl, TransitionKind.CrossFade, dropItem as TransitionItem);
                    }

                    RedrawTransitionPlaceholders();
                }

                bool IsOverChecked = false;
                // The hit test runs from the last-added placeholder backwards and marks at most
                // one as under the pointer. Hit boxes are at least 28 pixels wide: at the start
                // for a fade-in, at the end for a fade-out, centred for a cross-fade.
                foreach (ContentControl ctrl in cvTransitionPlaceholders.Children.Cast<ContentControl>().Reverse())
                {
                    var tpl = ctrl.DataContext as TransitionPlaceholder;
                    if (IsOverChecked || ctrl.Visibility != Visibility.Visible)
                        tpl.IsMouseOver = false;
                    else
                    {
                        var rect = new Rect(Canvas.GetLeft(ctrl), Canvas.GetTop(ctrl), ctrl.Width, ctrl.Height);
                        double minWidth = Math.Max(rect.Width, 28);
                        switch (tpl.Kind)
                        {
                            case TransitionKind.FadeIn:
                                rect.Width = minWidth;
                                break;
                            case TransitionKind.FadeOut:
                                rect.X = rect.Right - minWidth;
                                rect.Width = minWidth;
                                break;
                            case TransitionKind.CrossFade:
                                rect.X = (rect.Left + rect.Right - minWidth) / 2;
                                rect.Width = minWidth;
                                break;
                        }

                        if (rect.Contains(dropPnt))
                        {
                            tpl.IsMouseOver = true;
                            IsOverChecked = true;
                        }
                        else
                            tpl.IsMouseOver = false;
                    }
                }
            }
            else
            {
                cvTransitionPlaceholders.Children.Clear();
                dropTransitionPlaceholders = null;
            }
        }

        private void UpdateCustomItemDropDown()
        {
            // Only controls tagged with a custom drop type that accept it track whether the drop
            // point is inside them.
            foreach(var ctrl in cvMovieObjects.Children.Cast<MOBaseTimeline>().Where(x => !x.IsEffect))
            {
                if (ctrl.CustomDropObjectType != null && ctrl.IsCustomDropObjectAllowed)
                    ctrl.IsCustomDropObjectOver = ctrl.IsPointInside(dropPnt);
            }
        }

        private bool manualDragDrop = false;
        #endregion

        private void OnVertScrollTimer(object sender, EventArgs e)
        {
            // Scrolls 10 pixels per tick toward the edge the drop point is near.
            if ((dropPnt.Y - svObjects.VerticalOffset) < 20)
                svObjects.ScrollToVerticalOffset(svObjects.VerticalOffset - MarkCount);
            else if ((dropPnt.Y - svObjects.VerticalOffset) > (svObjects.ActualHeight - 20))
                svObjects.ScrollToVerticalOffset(svObjects.VerticalOffset + MarkCount);
        }

        private void UserControl_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Shift+wheel scrolls horizontally by the wheel delta in pixels and redraws through
            // scroll_Scroll.
            if (PrideVex.BBUtils.IsShift)
            {
                scroll.Value -= e.Delta;
                scroll_Scroll(scroll, new System.Windows.Controls.Primitives.ScrollEventArgs(System.Windows.Controls.Primitives.ScrollEventType.ThumbTrack, scroll.Value));
                e.Handled = true;
            }
            else if (PrideVex.BBUtils.IsCtrl)
            {
                // Ctrl+wheel adds 0.04 per standard notch of 120, so two notches give 0.08. It
                // also records the time under the pointer as the zoom anchor; the timer applies
                // the sum.
                curScaleChangeValue += e.Delta / 120.0 * 0.04;
                curScaleChangePosition = Math.Max(e.GetPosition(gridObjects).X + scroll.Value, 0) / PixelsPerSecond;
                ScaleScrollTimer.Start();
                e.Handled = true;
            }
        }

        private void OnScaleScrollTimer(object sender, EventArgs e)
        {
            // The timer is stopped only after ChangeTimelineScale returns, so any code run during
            // that call that checks ScaleScrollTimer.IsEnabled, such as SetScale, still uses the
            // wheel anchor.
            mainWindow.ChangeTimelineScale(curScaleChangeValue);
            curScaleChangeValue = 0;
            ScaleScrollTimer.Stop();
        }

        public void NextFrame()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Steps one frame at EditorCore.VideoFPS; ScrollAndPosition clamps at both ends.
            double frameDuration = 1.0 / moManager.EditorCore.VideoFPS;
            double pos = Position + frameDuration;
            ScrollAndPosition(pos);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public void PrevFrame()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            double frameDuration = 1.0 / moManager.EditorCore.VideoFPS;
            double pos = Position - frameDuration;
            ScrollAndPosition(pos);
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        public bool ProcessKeyDown(KeyEventArgs e)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter, key: {0}", e.Key);
            bool res = false;
            // Keys act only when the track viewer has focus and the timeline is enabled and
            // editable. The return value tells the caller whether the key was used.
            if (svObjects.IsFocused && IsEnabled && IsEditable)
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Left:
                        PrevFrame();
                        res = true;
                        break;
                    case System.Windows.Input.Key.Right:
                        NextFrame();
                        res = true;
                        break;
                    // Page Up and Page Down move the position by one view width in seconds.
                    case System.Windows.Input.Key.Prior:
                        {
                            double pos = Position - (scroll.LargeChange / PixelsPerSecond);
                            ScrollAndPosition(pos);
                        }
                        res = true;
                        break;
                    case System.Windows.Input.Key.Next:
                        {
                            double pos = Position + (scroll.LargeChange / PixelsPerSecond);
                            ScrollAndPosition(pos);
                        }
                        res = true;
                        break;
                    case System.Windows.Input.Key.Home:
                        ScrollAndPosition(0);
                        res = true;
                        break;
                    case System.Windows.Input.Key.End:
                        ScrollAndPosition(VideoDuration);
                        res = true;
                        break;
                }
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}", res);
            return res;
        }

        public void UpdateSelectedObjects()
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Refreshes the displayed properties of the selected controls.
            foreach (var ctrl in GetSelectedControls())
            {
                ctrl.UpdateProperties();
            }
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        private void CheckMovieObjectFocus(MovieObject obj)
        {
            BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

            // Effect objects, and objects with no visible editor, send focus to the track viewer.
            // Otherwise the object's visible editor gets focus, or failing that any visible
            // editor.
            if (obj != null)
            {
                if (obj.IsEffect)
                {
                    obj = null;
                }
                else
                {
                    var editVisEl = moManager.EditElements.Where(x => x.Control is MOVisualBaseControl && x.Control.IsVisible);
                    var objEditor = editVisEl.FirstOrDefault(x => x.Object == obj);
                    if (objEditor == null)
                        objEditor = editVisEl.FirstOrDefault();

                    if (objEditor != null)
                        objEditor.Control.Focus();
                    else
                        obj = null;
                }
            }

            if (obj == null)
                svObjects.Focus();

            BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
    }
}

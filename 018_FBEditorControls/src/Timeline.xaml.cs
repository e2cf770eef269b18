/*
 * Draws a zoomable, scrollable time ruler with a playhead, a selection range and stacked rows of
 * movie-object segments, and turns mouse input on them into position, selection and segment edits.
 * A horizontal canvas coordinate is always time × PixelsPerSecond − scroll.Value, since the
 * scrollbar works in pixels. Changing Scale or the video length runs CalcMarks to derive
 * PixelsPerSecond, and the Redraw family then repositions the ruler, segments, playhead and
 * selection from that value. Drags that leave the canvas start a 100 ms timer that scrolls the
 * view step by step. Position and selection changes bubble out through TimelineTime, and segment
 * moves or resizes are committed to videoEditor only when the mouse button is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Timers;
using System.Windows.Threading;
using FBEditorControls.MovieObjects;

namespace FBEditorControls
{
	/// <summary>
	/// Interaction logic for Timeline.xaml
	/// </summary>
	public partial class Timeline : UserControl
	{
		private double _Position = 0;
		private bool hasSelection = false;
		private double _SelectionStart = 0;
		private double _SelectionEnd = 0;
		/// <summary>
		/// Zoom factor, kept in 0..1, that CalcMarks maps linearly onto
		/// MinPixelsPerSecond..MaxPixelsPerSecond.
		/// </summary>
		private double _Scale = 0;
		private const Int32 MinorMarkHeight = 5;
		private const Int32 MajorMarkHeight = 8;
		private const Double MarkCount = 10;
		private const Double MarkWidthDefault = 15;
		private const Double MinTimelineWidth = 1200;
		private const Double MinPixelsPerSecond = 2.5;
		private const Double MaxPixelsPerSecond = 150;
		private const Double MovieObjectHeight = 37;
		private const Double MovieObjectMinWidth = 10;
		private const Double MovieObjectResizeWidth = 6;
		private const Double SelectionMinWidth = 14;
		private const Double SelectionResizeWidth = 6;
		private const Double MovieObjectMargin = 0;
		private const Double MovieObjectBorder = 1;
		private const Int32 MinMovieObjectCount = 1;
		private const Int32 MaxMovieObjectCount = 5;

		/// <summary>
		/// Seconds between labelled major ticks, always 1, 2 or 5 times a power of ten, as produced
		/// by RoundMarksTime.
		/// </summary>
		private Double MajorMarkTime;
		/// <summary>
		/// Pixel spacing of the minor ticks, one tenth of a major interval.
		/// </summary>
		private Double MarkWidth;
		/// <summary>
		/// This System.Timers.Timer raises Elapsed on a thread-pool thread, so OnMouseMoveTimer
		/// marshals its work back to the dispatcher.
		/// </summary>
		private Timer MouseMoveTimer = new Timer(100);

		/// <summary>
		/// Segment control being dragged or resized. The fields below hold the drag state until the
		/// button is released, and the model is only updated at that point.
		/// </summary>
		private MOBaseTimeline lockedMovieObject = null;
		private bool lockedMovieObjectMoved = false;
		/// <summary>
		/// Pixel offset of the grab point from the segment's left edge, or from its right edge in
		/// ResizeRight mode. It keeps the dragged edge fixed relative to the cursor.
		/// </summary>
		private Double lockedMovieObjectX = 0;
		private Double lockedMoviePosition = 0;
		private Double lockedMovieDuration = 0;
		private VisualDragMode lockedMovieObjectMode = VisualDragMode.Normal;

		/// <summary>
		/// Snapping distance in pixels used by GetStackedObjectTime.
		/// </summary>
		private const Double stackedArea = 2;

		/// <summary>
		/// Last mouse x on cvTimeline. lastShift records whether the current drag edits the
		/// selection rather than the playhead.
		/// </summary>
		private Double lastX = 0;
		private bool lastShift = false;
		private bool LockMouseEvents = false;
		/// <summary>
		/// Grab offset for dragging the selection overlay, with the same meaning as
		/// lockedMovieObjectX.
		/// </summary>
		private Double lockedSelectionX = 0;
		private VisualDragMode lockedSelectionMode = VisualDragMode.Normal;

		public event TimelineTimeEventHandler TimelineTime
		{
			add { AddHandler(TimelineTimeEvent, value); }
			remove { RemoveHandler(TimelineTimeEvent, value); }
		}

		/// <summary>
		/// Raises the bubbling TimelineTime event with the time and kind given by the caller; every
		/// caller here passes the current playhead position.
		/// </summary>
		void RaiseTimelineTimeEvent(Double time, TimelineTimeKind kind)
		{
			TimelineTimeEventArgs e = new TimelineTimeEventArgs(TimelineTimeEvent, time, kind);
			base.RaiseEvent(e);
		}

		public static readonly RoutedEvent TimelineTimeEvent = EventManager.RegisterRoutedEvent(
			"TimelineTime", RoutingStrategy.Bubble, typeof(TimelineTimeEventHandler), typeof(Timeline));

		public delegate void TimelineTimeEventHandler(object sender, TimelineTimeEventArgs e);

		public event TimelinePopupEventHandler TimelinePopup
		{
			add { AddHandler(TimelinePopupEvent, value); }
			remove { RemoveHandler(TimelinePopupEvent, value); }
		}

		void RaiseTimelinePopupEvent(object obj, TimelinePopupKind kind)
		{
			TimelinePopupEventArgs newEventArgs = new TimelinePopupEventArgs(TimelinePopupEvent, obj, kind);
			base.RaiseEvent(newEventArgs);
		}

		public static readonly RoutedEvent TimelinePopupEvent = EventManager.RegisterRoutedEvent(
			"TimelinePopup", RoutingStrategy.Bubble, typeof(TimelinePopupEventHandler), typeof(Timeline));

		public delegate void TimelinePopupEventHandler(object sender, TimelinePopupEventArgs e);

		public static readonly DependencyProperty DevModeProperty =
			DependencyProperty.Register("DevMode", typeof(Boolean), typeof(Timeline), new PropertyMetadata(false));
		public bool DevMode
		{
			get { return (bool)GetValue(DevModeProperty); }
			set { SetValue(DevModeProperty, value); }
		}

		public static readonly DependencyProperty PanelOpacityProperty = 
			DependencyProperty.Register("PanelOpacity", typeof(Double), typeof(Timeline));
		public double PanelOpacity
		{
			get { return (double)GetValue(PanelOpacityProperty); }
			set { SetValue(PanelOpacityProperty, value); }
		}


		public Double Position
		{
			get { return _Position; }
			set { SetPosition(value, false, true); }
		}

		public Double SelectionStart
		{
			get { return _SelectionStart; }
		}

		public Double SelectionEnd
		{
			get { return _SelectionEnd; }
		}

		public Double Scale
		{
			get { return _Scale; }
			set { SetScale(value); }
		}

		/// <summary>
		/// Scrollbar offset converted from pixels to seconds. The setter scrolls so that the given
		/// time sits exactly at the left edge.
		/// </summary>
		public Double ScrollPosition
		{
			get { return scroll.Value / PixelsPerSecond; }
			set { ScrollTimeline(value, true); }
		}


		public VideoEditor videoEditor { get; set; }

        public MOManager moManager
        {
            get { return videoEditor?.moManager; }
        }

		public bool KeepSelection { get; set; }

        public Double VideoDuration { get; private set; }

        public Double PixelsPerSecond { get; private set; }


        /// <summary>
        /// Limits the object area to one row at minimum and five rows at most: (37 + 1) × 5 − 1 =
        /// 189 pixels.
        /// </summary>
        public Timeline()
		{
			InitializeComponent();
			cvObjects.MinHeight = MovieObjectHeight;
			svObjects.MinHeight = cvObjects.MinHeight;
			svObjects.MaxHeight = (MovieObjectHeight + MovieObjectBorder) * MaxMovieObjectCount - MovieObjectBorder;
			KeepSelection = false;

			MouseMoveTimer.Elapsed += OnMouseMoveTimer;

			// Starts with zero duration so that scroll, selection and object rows begin in a
			// defined empty state.
			SetVideoProps(0, true);
		}

		/// <summary>
		/// Rebuilds the timeline for a new duration. With Reset, the playhead goes to 0 and the
		/// selection is cleared. Without it, the old scroll offset in pixels, the playhead and the
		/// selection are restored after redrawing, each clamped to the new duration by the setters.
		/// </summary>
		public void SetVideoProps(Double Duration, bool Reset)
		{
			VideoDuration = Duration;

			Double oldPosition = _Position;
			Double oldSelectionStart = _SelectionStart;
			Double oldSelectionEnd = _SelectionEnd;
			Double oldScroll = scroll.Value;

			// Position and scroll are zeroed before CalcMarks and the rebuild, so the intermediate
			// redraws work from a known origin.
			_Position = 0;

			scroll.Maximum = 0;
			scroll.Value = 0;

			CalcMarks();
			CreateMovieObjects();

			if (Reset)
			{
                UpdateScroll();
				SetSelectionInternal(0, 0, false);
			}
			else
			{
				RedrawTimelineBack();
				RedrawObjectsBack();
				RedrawMovieObjects();
                UpdateScroll(oldScroll);

                Position = oldPosition;
				SetSelection(oldSelectionStart, oldSelectionEnd);
			}
		}

		/// <summary>
		/// Inverse of the linear mapping in CalcMarks. It ignores the minimum-width clamp, so the
		/// result can fall outside 0..1 when pps lies outside 2.5..150.
		/// </summary>
		public Double GetScaleFromPixelsPerSecond(Double pps)
		{
			return (pps - MinPixelsPerSecond) / (MaxPixelsPerSecond - MinPixelsPerSecond);
		}

		/// <summary>
		/// Derives the pixel scale and tick spacing from _Scale and VideoDuration. Example: scale 0
		/// and 60 s gives 1/2.5 = 0.4 s per pixel, which is clamped to 60/1200 = 0.05 s. That makes
		/// PixelsPerSecond 20, the candidate major interval 0.05 × 15 × 10 = 7.5 s, which rounds to
		/// 10 s, and MarkWidth 20 px.
		/// </summary>
		private void CalcMarks()
		{
			// With no duration, PixelsPerSecond and the tick values keep their previous values,
			// which are 0 right after construction.
			if (VideoDuration == 0) return;

			Double TimeWidth = 1 / (MinPixelsPerSecond + (MaxPixelsPerSecond - MinPixelsPerSecond) * _Scale);
			// Ensures the whole video spans at least MinTimelineWidth pixels, even at the lowest
			// zoom.
			TimeWidth = Math.Min(TimeWidth, VideoDuration / MinTimelineWidth);
			Double MaxMarkTime = TimeWidth * MarkWidthDefault * MarkCount;
			MajorMarkTime = RoundMarksTime(MaxMarkTime);
			MarkWidth = MajorMarkTime / MarkCount / TimeWidth;
			PixelsPerSecond = 1 / TimeWidth;
		}

		/// <summary>
		/// Snaps a positive interval to 1, 2 or 5 times a power of ten. It first rounds to one
		/// significant digit, maps mantissas above 5 to 10 and those above 2 to 5, and leaves 1 and
		/// 2 as they are. Examples: 7.5 → 10, 0.3 → 0.5, 120 → 100, 1.5 → 2.
		/// </summary>
		private static Double RoundMarksTime(Double value)
		{
			if (value == 0) return 0;

			int log10 = -(int)Math.Floor(Math.Log10(Math.Abs(value)));
			Double value10dec = log10 >= 0 ?
				Math.Round(value, log10) :
				Math.Round(value / Math.Pow(10, -log10)) * Math.Pow(10, -log10);
			Double valueLog10 = value10dec * Math.Pow(10, log10);

			if (valueLog10 > 5)
				valueLog10 = 10;
			else if (valueLog10 > 2)
				valueLog10 = 5;

			return valueLog10 / Math.Pow(10, log10);
		}

		/// <summary>
		/// Clamps the playhead to 0..VideoDuration. Unless KeepSelection is set, it collapses the
		/// selection onto the playhead when asked to, or when the selection is already empty. It
		/// then pages the view so the playhead is visible.
		/// </summary>
		private void SetPosition(Double value, bool resetSelection, bool checkBounds)
		{
			_Position = value;
			_Position = Math.Max(0, Math.Min(VideoDuration, _Position));

			if (!KeepSelection)
			{
				if (resetSelection || _SelectionStart == _SelectionEnd)
					SetSelectionInternal(_Position, _Position, false);
			}

            ScrollTimelineEven(_Position, false);
        }

        /// <summary>
        /// Changes zoom while keeping a point fixed on screen. If the playhead is visible, it stays
        /// at the same pixel offset; otherwise the time at the left edge stays put. Example:
        /// playhead at 30 s and 100 px into the view, zooming to 40 pps puts scroll at 30 × 40 −
        /// 100 = 1100.
        /// </summary>
        private void SetScale(Double value)
		{
			Double oldTime = 0;
			Double oldOffsetX = 0;
			if (PixelsPerSecond != 0)
			{
				Double oldPositionX = _Position * PixelsPerSecond;
				if (oldPositionX >= scroll.Value && oldPositionX < scroll.Value + scroll.ViewportSize)
				{
					oldTime = _Position;
					oldOffsetX = oldPositionX - scroll.Value;
				}
				else
				{
					oldTime = scroll.Value / PixelsPerSecond;
				}
			}
			_Scale = Math.Max(0, Math.Min(1, value));

			CalcMarks();

			var newValue = oldTime * PixelsPerSecond - oldOffsetX;
            UpdateScroll(newValue);
            Redraw();
		}

		/// <summary>
		/// Formats a tick time as mm:ss, with hh: in front once hours are non-zero and one tenths
		/// digit when milliseconds are non-zero. Unless roundCeil is set, the fraction is first
		/// snapped: to 0.1 s for major intervals under 0.2 s, to 0.2 s under 0.5 s, and to 0.5 s
		/// otherwise. Example: 3.27 s with 1 s marks gives 3 + round(0.054, 1) × 5 = 3.5, shown as
		/// "00:03.5".
		/// </summary>
		private String MarkTimeFormat(Double time, bool roundCeil = false)
		{
			// Used for the end-of-video label, so the last label never shows less than the full
			// length.
			if (roundCeil)
				time = Math.Ceiling(time);
			else
			{
				Double digit = time - Math.Round(time);
				if (MajorMarkTime < 0.2)
					time = Math.Round(time, 1);
				else if (MajorMarkTime < 0.5)
					time = Math.Round(time) + Math.Round(digit / 2, 1) * 2;
				else
					time = Math.Round(time) + Math.Round(digit / 5, 1) * 5;
			}

			TimeSpan ts = TimeSpan.FromSeconds(time);
			int h = ts.Hours;
			int m = ts.Minutes;
			int s = ts.Seconds;
			int ms = ts.Milliseconds;

			String res = String.Format("{0:00}:{1:00}", m, s);
			if (h > 0)
				res = String.Format("{0:00}:", h) + res;
			if (ms > 0)
				res += String.Format(".{0}", ms / 100);

			return res;
		}

		/// <summary>
		/// Rebuilds the ruler: two bottom border lines, then major ticks and time labels for the
		/// visible part. The drawing stops at the video's end when that is inside the view.
		/// </summary>
		private void RedrawTimelineBack()
		{
			cvTimelineBack.Children.Clear();
			cvTimelineMarkers.Children.Clear();

			// The ruler ends at the video end, or at the canvas edge if the video continues past
			// it.
			Double timelineActualWidth = Math.Min(cvTimeline.ActualWidth, VideoDuration * PixelsPerSecond - scroll.Value);
			Double timelineHeigth = cvTimeline.ActualHeight;

			Double majorMarkValue = (MajorMarkTime * PixelsPerSecond);
			// Starting at minus the remainder makes ticks fall on whole multiples of MajorMarkTime
			// in absolute time. Example: scroll 250 px with 200 px spacing gives the first tick at
			// −50, which is skipped, then 150.
			Double markX = -(scroll.Value % majorMarkValue);

			Brush timelineBorder = Application.Current.Resources["FBexEditorTimelineBorder"] as System.Windows.Media.Brush;
			Brush timelineMark = Application.Current.Resources["FBexEditorTimelineMark"] as System.Windows.Media.Brush;
			Brush timelineDigits = Application.Current.Resources["FBexEditorTimelineDigits"] as System.Windows.Media.Brush;

			Typeface typeface = new Typeface(Application.Current.Resources["FBFontFamily"] as FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal); // FontFamily, style, weight, stretch

			Path pathBorder = new Path();
			StreamGeometry geomBorder = new StreamGeometry();
			pathBorder.Data = geomBorder;
			pathBorder.Stroke = timelineBorder;
			RenderOptions.SetEdgeMode(pathBorder, EdgeMode.Aliased);
			cvTimelineBack.Children.Add(pathBorder);
			using (StreamGeometryContext ctx = geomBorder.Open())
			{
				ctx.BeginFigure(new Point(0, timelineHeigth - 1), false, false);
				ctx.LineTo(new Point(cvTimeline.ActualWidth, timelineHeigth - 1), true, false);
				ctx.BeginFigure(new Point(0, timelineHeigth), false, false);
				ctx.LineTo(new Point(cvTimeline.ActualWidth, timelineHeigth), true, false);
			}
			geomBorder.Freeze();

			if (VideoDuration != 0)
			{
				pathBorder = new Path();
				geomBorder = new StreamGeometry();
				pathBorder.Data = geomBorder;
				pathBorder.Stroke = timelineMark;
				pathBorder.StrokeThickness = 2;
				RenderOptions.SetEdgeMode(pathBorder, EdgeMode.Aliased);
				cvTimelineBack.Children.Add(pathBorder);
				using (StreamGeometryContext ctx = geomBorder.Open())
				{
					Double yTop = timelineHeigth - 1;
					for (Double x = markX; x < timelineActualWidth; x += majorMarkValue)
					{
						if (x >= 0)
						{
							ctx.BeginFigure(new Point(x, yTop), false, false);
							ctx.LineTo(new Point(x, yTop - MajorMarkHeight), true, false);
						}
					}

					// When scrolled fully right, an extra tick marks the exact video end, which
					// usually falls between regular ticks.
					if (scroll.Value >= scroll.Maximum)
					{
						Double x = VideoDuration * PixelsPerSecond - scroll.Value;
						ctx.BeginFigure(new Point(x, yTop), false, false);
						ctx.LineTo(new Point(x, yTop - MajorMarkHeight), true, false);
					}
				}
				geomBorder.Freeze();
			}

			if (VideoDuration != 0)
			{
				pathBorder = new Path();
				GeometryGroup geomGroup = new GeometryGroup();
				pathBorder.Data = geomGroup;
				pathBorder.Fill = timelineDigits;
				cvTimelineBack.Children.Add(pathBorder);

				Double timelineEndX = VideoDuration * PixelsPerSecond - scroll.Value;
				// isEnd means the video end is inside the view. The label loop then clamps its
				// last step to the end x, so the end label is drawn there exactly.
				bool isEnd = timelineEndX <= timelineActualWidth;

				String txt = MarkTimeFormat(VideoDuration);
				FormattedText ftEnd = new FormattedText(txt, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, Brushes.White);

				for (Double x = markX; x <= timelineActualWidth; )
				{
					Double timeCurrent = (x + scroll.Value) / PixelsPerSecond;
					txt = MarkTimeFormat(timeCurrent, isEnd && x == timelineActualWidth);
					FormattedText ft = new FormattedText(txt, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 12, Brushes.White);

					Double formattedX = x - ft.Width / 2;
					// The first label is left-aligned at the canvas edge, and the end label is
					// right-aligned, so neither is cut off.
					if (x == 0) formattedX = x;
					if (x == timelineActualWidth && isEnd) formattedX = x - ft.Width;

					// When the end is visible, ordinary labels are drawn only if they end at least
					// 10 px before the end label, so they do not overlap it.
					if (!isEnd || x == timelineActualWidth || (formattedX + ft.Width < timelineEndX - ftEnd.Width - 10))
					{
						Geometry geom = ft.BuildGeometry(new Point(formattedX, (timelineHeigth - ft.Height) / 2));
						geomGroup.Children.Add(geom);
					}

					if (isEnd && x < timelineActualWidth)
						x = Math.Min(x + majorMarkValue, timelineActualWidth);
					else
						x += majorMarkValue;
				}
			}
		}

		/// <summary>
		/// Segment controls start collapsed; RedrawMovieObjects makes them visible once they fall
		/// inside the view.
		/// </summary>
		private MOBaseTimeline CreateMOControl()
		{
			MOBaseTimeline mOControl = new MOBaseTimeline();
			mOControl.Style = Application.Current.Resources["FBEditorMOBaseTimeline"] as Style;
			mOControl.Margin = new Thickness(MovieObjectMargin, MovieObjectMargin, MovieObjectMargin, MovieObjectMargin);
			mOControl.Height = MovieObjectHeight;
			mOControl.Visibility = Visibility.Collapsed;
			mOControl.MouseLeftButtonDown += MovieObject_MouseLeftButtonDown;
			mOControl.MouseLeftButtonUp += MovieObject_MouseLeftButtonUp;
			mOControl.MouseMove += MovieObject_MouseMove;

			mOControl.IsEditable = IsEditable;
			mOControl.Action += mObject_Action;
			return mOControl;
		}

        /// <summary>
        /// Rebuilds one control for each non-empty segment of every object in
        /// moManager.ObjectsVisibleAtTimeline. With no manager, only the row heights are reset to
        /// one row.
        /// </summary>
        public void CreateMovieObjects()
        {
			cvMovieObjects.Children.Clear();

			if (moManager == null)
			{
                cvObjects.Height = cvObjects.MinHeight;
                svObjects.Height = svObjects.MinHeight;
                return;
            }

            foreach (MovieObject obj in moManager.ObjectsVisibleAtTimeline)
			{
				CreateMovieObject(obj);
			}

            UpdateObjectsLevel();
			UpdateObjectsContent();
		}

        /// <summary>
        /// Replaces all controls of one object with fresh ones for its current segments. The index
        /// is stepped back after each removal so the next child is not skipped.
        /// </summary>
        public void UpdateMovieObject(MovieObject obj)
        {
			for (Int32 i = 0; i < cvMovieObjects.Children.Count; i++)
			{
				MOBaseTimeline ctrl = cvMovieObjects.Children[i] as MOBaseTimeline;
				if (ctrl.MovieObject == obj)
				{
					cvMovieObjects.Children.RemoveAt(i);
					i--;
				}
			}

			CreateMovieObject(obj);
			UpdateObjectsLevel();
			UpdateObjectsContent();
		}

		private void CreateMovieObject(MovieObject obj)
		{
			for (int i = 0; i < obj.SegmentCount; i++)
				if (!obj.GetSegmentEmpty(i))
				{
					MOBaseTimeline ctrl = CreateMOControl();
					ctrl.MovieObject = obj;
					ctrl.SegmentId = obj.GetSegmentIdByIndex(i);
					cvMovieObjects.Children.Add(ctrl);
				}
		}

		/// <summary>
		/// Selects only the control matching both object and segment id, and highlights its row
		/// label. If nothing matches, the level stays −1 and no label is highlighted.
		/// </summary>
		public void SetSelectedMovieObject(MovieObject obj, int segmentId)
		{
			int selectedLevel = -1;
			foreach (MOBaseTimeline ctrl in cvMovieObjects.Children)
			{
				ctrl.IsSelected = (ctrl.MovieObject != null) && (ctrl.MovieObject == obj) && (ctrl.SegmentId == segmentId);
				if (ctrl.IsSelected)
				{
					ctrl.BringIntoView();
					selectedLevel = GetObjectLevel(ctrl.MovieObject);
				}
			}
			SetSelectedLevel(selectedLevel);
		}

		/// <summary>
		/// Multi-selection form: each control matching any (object, segment id) pair is selected,
		/// and the row labels of every such control are highlighted.
		/// </summary>
		public void SetSelectedMovieObjects(Tuple<MovieObject, int>[] objs)
		{
			List<int> selectedLevels = new List<int>();
			foreach (MOBaseTimeline ctrl in cvMovieObjects.Children)
			{
				ctrl.IsSelected = objs.Any(x => x.Item1 == ctrl.MovieObject && x.Item2 == ctrl.SegmentId);
				if (ctrl.IsSelected)
				{
					ctrl.BringIntoView();
					selectedLevels.Add(GetObjectLevel(ctrl.MovieObject));
				}
			}
			SetSelectedLevels(selectedLevels.ToArray());
		}

		/// <summary>
		/// Returns the selected segments as (object, segment id) pairs, in child order.
		/// </summary>
		public Tuple<MovieObject, Int32>[] GetSelectedObjects()
		{
			return cvMovieObjects.Children
				.OfType<MOBaseTimeline>()
				.Where(x => x.IsSelected)
				.Select(x => new Tuple<MovieObject, int>(x.MovieObject, x.SegmentId))
				.ToArray();
		}

		private void MovieObject_MouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
		{
			// Drops a lock whose mouse capture has been lost, so a new press can start a drag.
			if (lockedMovieObject != null && !lockedMovieObject.IsMouseCaptured)
				lockedMovieObject = null;

			if (videoEditor.isPlaying)
				videoEditor.VideoPlayer.Stop();

			if ((sender as MOBaseTimeline).IsEditable && lockedMovieObject == null)
			{
				lockedMovieObject = sender as MOBaseTimeline;

				lastX = e.GetPosition(cvTimeline).X;

				lockedMoviePosition = lockedMovieObject.Position;
				lockedMovieDuration = lockedMovieObject.Duration;
				// Offset in pixels from the segment's left edge to the press point, with
				// scroll.Value turning the view x into an absolute x.
				lockedMovieObjectX = lastX + scroll.Value - lockedMoviePosition * PixelsPerSecond;
				lockedMovieObjectMode = VisualDragMode.Normal;

				bool isCtrl = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));

				// Ctrl-click only toggles selection, so the resize zones apply only without Ctrl.
				// A press within 6 px of either edge resizes that edge instead of moving the
				// segment.
				if (!isCtrl)
				{
					Double posX2 = (lockedMoviePosition + lockedMovieDuration) * PixelsPerSecond;
					if (lockedMovieObjectX <= MovieObjectResizeWidth)
					{
						lockedMovieObjectMode = VisualDragMode.ResizeLeft;
						Mouse.OverrideCursor = Cursors.SizeWE;
					}
					else if (posX2 - lastX - scroll.Value <= MovieObjectResizeWidth)
					{
						lockedMovieObjectMode = VisualDragMode.ResizeRight;
						// Rebases the offset to the right edge, where it is zero or negative, so
						// UpdateLockedMovieObject can treat X as the new end.
						lockedMovieObjectX = lastX + scroll.Value - posX2;
						Mouse.OverrideCursor = Cursors.SizeWE;
					}
				}

				// Removing and re-adding the control moves it to the end of Children, which draws
				// it above the other segments.
				cvMovieObjects.Children.Remove(lockedMovieObject);
				cvMovieObjects.Children.Add(lockedMovieObject);

				if (lockedMovieObject.MovieObject != null)
				{
					// A Ctrl-click toggles membership in the selection. The current selection set
					// is captured before SaveMovieObject and reapplied after it. The lock is then
					// released, so no drag follows.
					if (isCtrl)
					{
						lockedMovieObject.IsSelected = !lockedMovieObject.IsSelected;
                        var backup = GetSelectedObjects();
                        videoEditor.SaveMovieObject(true);
                        SetSelectedMovieObjects(backup);

                        lockedMovieObject = null;

						videoEditor.UpdateForm();
					}
					else
					{
						// A plain press opens the segment for editing. EditObjectLocked stays true
						// until the button is released.
						if (videoEditor.EditMovieObject(lockedMovieObject.MovieObject, lockedMovieObject.SegmentId, false, false))
							videoEditor.EditObjectLocked = true;
					}
				}

				if (lockedMovieObject != null)
					lockedMovieObject.CaptureMouse();

				lockedMovieObjectMoved = false;
				e.Handled = true;
			}
		}

		/// <summary>
		/// Ends a segment drag. A moved segment is committed with the final position and duration.
		/// Left-edge resizes go through SetMOSegmentMediaPositionAndDuration, while moves and
		/// right-edge resizes go through SetMOSegmentPositionAndDuration.
		/// </summary>
		private void MovieObject_MouseLeftButtonUp(Object sender, MouseButtonEventArgs e)
		{
			if (lockedMovieObject != null)
			{
				MOBaseTimeline curObj = lockedMovieObject;

				lockedMovieObject.ReleaseMouseCapture();
				lockedMovieObject = null;
				MouseMoveTimer.Stop();
				Mouse.OverrideCursor = null;

				videoEditor.EditObjectLocked = false;

				if (lockedMovieObjectMoved && curObj.MovieObject != null)
				{
					switch (lockedMovieObjectMode)
					{
						case VisualDragMode.Normal:
						case VisualDragMode.ResizeRight:
							videoEditor.SetMOSegmentPositionAndDuration(curObj.MovieObject, curObj.SegmentId, lockedMoviePosition, lockedMovieDuration);
							break;
						case VisualDragMode.ResizeLeft:
							videoEditor.SetMOSegmentMediaPositionAndDuration(curObj.MovieObject, curObj.SegmentId, lockedMoviePosition, lockedMovieDuration);
							break;
					}
				}

				// If the object still exists, the playhead goes to the segment start, or to 1 ms
				// before its end after a right-edge resize.
				if (moManager.Objects.Any(x => x == curObj.MovieObject))
				{
                    if (lockedMovieObjectMode == VisualDragMode.ResizeRight)
                        ScrollAndPosition(curObj.Position + curObj.Duration - 0.001, false);
                    else
                        ScrollAndPosition(curObj.Position, false);
                }

				videoEditor.UpdateEditControlSettings();
			}
		}

		/// <summary>
		/// While captured and pressed, a cursor inside the canvas updates the drag directly. A
		/// cursor beyond either side starts the autoscroll timer instead.
		/// </summary>
		private void MovieObject_MouseMove(Object sender, MouseEventArgs e)
		{
			if (lockedMovieObject != null)
			{
				if (lockedMovieObject.IsMouseCaptured)
				{
					if (e.LeftButton == MouseButtonState.Pressed)
					{
						lockedMovieObjectMoved = true;

						Double x = e.GetPosition(cvTimeline).X;
						if (x < 0 || x >= cvTimeline.ActualWidth)
						{
							MouseMoveTimer.Start();
						}
						else
						{
							MouseMoveTimer.Stop();

							UpdateLockedMovieObject();
							lastX = x;
						}
					}
				}
			}
		}

		/// <summary>
		/// Snaps a time to the start or end of another segment if it lies within stackedArea pixels
		/// of it. The first match in child order wins. Example: at 20 pps, 10.05 s lies 1 px from a
		/// start at 10.0 s, so it returns 10.0.
		/// </summary>
		private Double GetStackedObjectTime(Double time)
		{
			foreach (object o in cvMovieObjects.Children)
			{
				MOBaseTimeline ctrl = o as MOBaseTimeline;
				if (ctrl == lockedMovieObject) continue;
				if (Math.Abs(ctrl.Position - time) * PixelsPerSecond <= stackedArea) return ctrl.Position;
				if (Math.Abs(ctrl.Position + ctrl.Duration - time) * PixelsPerSecond <= stackedArea) return ctrl.Position + ctrl.Duration;
			}

			return time;
		}


		/// <summary>
		/// Applies the cursor to the locked segment in local variables only. Normal mode snaps the
		/// start and keeps the end at or before VideoDuration. ResizeLeft keeps the end fixed and
		/// leaves at least 10 px of width. ResizeRight snaps the end and clamps the duration
		/// between 10 px and the video end.
		/// </summary>
		private void UpdateLockedMovieObject()
		{
			Double X = Mouse.GetPosition(cvTimeline).X + scroll.Value - lockedMovieObjectX;

			switch (lockedMovieObjectMode)
			{
				case VisualDragMode.Normal:
					lockedMoviePosition = GetStackedObjectTime(Math.Max(0, X / PixelsPerSecond));
					lockedMoviePosition = Math.Min(VideoDuration - lockedMovieDuration, lockedMoviePosition);
					break;

				case VisualDragMode.ResizeLeft:
					Double End = lockedMoviePosition + lockedMovieDuration;
					lockedMoviePosition = GetStackedObjectTime(Math.Max(0, X / PixelsPerSecond));
					lockedMoviePosition = Math.Max(0, Math.Min(End - MovieObjectMinWidth / PixelsPerSecond, lockedMoviePosition));
					lockedMovieDuration = End - lockedMoviePosition;
					break;

				case VisualDragMode.ResizeRight:
					lockedMovieDuration = GetStackedObjectTime(Math.Max(0, X / PixelsPerSecond)) - lockedMoviePosition;
					lockedMovieDuration = Math.Min(VideoDuration - lockedMoviePosition, Math.Max(MovieObjectMinWidth / PixelsPerSecond, lockedMovieDuration));
					break;
			}

			// The playhead follows the edge being dragged. The locked segment is left out of the
			// scroll redraw and then drawn here with the provisional values.
			if (lockedMovieObjectMode == VisualDragMode.ResizeRight)
				ScrollAndPosition(lockedMoviePosition + lockedMovieDuration, false, lockedMovieObject.MovieObject, lockedMovieObject.SegmentId);
			else
				ScrollAndPosition(lockedMoviePosition, false, lockedMovieObject.MovieObject, lockedMovieObject.SegmentId);

			DrawMovieObject(lockedMovieObject, lockedMoviePosition, lockedMovieDuration);
		}

		// labels

		public void UpdateObjectsLevel()
		{
			// Places each control at the row given by its object's TimelineLevel. It sizes the
			// object area, rebuilds the numbered row labels and redraws the row separators.
			// Example: with 37 px rows, level 2 sits at y = (37 + 1) × 2 = 76.
			Double maxHeight = 0;
			int maxLevel = 0;

			List<int> selectedLevels = new List<int>();

			foreach (object o in cvMovieObjects.Children)
			{
				MOBaseTimeline ctrl = o as MOBaseTimeline;
				Double h = ctrl.Height + ctrl.Margin.Top + ctrl.Margin.Bottom;
				Double y = (h + MovieObjectBorder) * GetObjectLevel(ctrl.MovieObject) + MovieObjectMargin;
				ctrl.SetValue(Canvas.TopProperty, y);

				maxHeight = Math.Max(maxHeight, y + h);
				maxLevel = Math.Max(maxLevel, GetObjectLevel(ctrl.MovieObject));

				if (ctrl.IsSelected)
					selectedLevels.Add(GetObjectLevel(ctrl.MovieObject));
			}


			cvObjects.Height = Math.Max(cvObjects.MinHeight, maxHeight + 0);
			// The visible area grows with the rows but never goes past the five-row MaxHeight set
			// in the constructor; beyond that, svObjects has to scroll.
			svObjects.Height = Math.Min(svObjects.MaxHeight, Math.Max(svObjects.MinHeight, maxHeight));

			pnlObjectLevels.Children.Clear();

			Brush timelineBorder = Application.Current.Resources["FBexEditorTimelineBorder"] as System.Windows.Media.Brush;
			for (int i = 0; i <= maxLevel; i++)
			{
				Border border = new Border();
				border.Height = MovieObjectHeight;
				// Every label except the last gets a 1 px bottom border, matching the separator
				// lines drawn by RedrawObjectsBack.
				if (i < maxLevel)
				{
					border.Height += MovieObjectBorder;
					border.BorderBrush = timelineBorder;
					border.BorderThickness = new Thickness(0, 0, 0, MovieObjectBorder);
				}

				TextBlock tbl = new TextBlock();
				tbl.Margin = new Thickness(1, 0, 0, 0);
				tbl.VerticalAlignment = VerticalAlignment.Center;
				tbl.HorizontalAlignment = HorizontalAlignment.Center;
				tbl.Text = (i + 1).ToString();
				border.Child = tbl;

				pnlObjectLevels.Children.Add(border);
			}

			RedrawObjectsBack();

			SetSelectedLevels(selectedLevels.ToArray());
		}

		/// <summary>
		/// Draws one horizontal separator between adjacent rows. The count is taken from
		/// pnlObjectLevels, so UpdateObjectsLevel must have built the labels first.
		/// </summary>
		private void RedrawObjectsBack()
		{
			cvObjectsBack.Children.Clear();

			Brush backBorder = Application.Current.Resources["FBexEditorTimelineBorder"] as System.Windows.Media.Brush;
			Path pathBorder = new Path();
			StreamGeometry geomBorder = new StreamGeometry();
			pathBorder.Data = geomBorder;
			pathBorder.Stroke = backBorder;
			RenderOptions.SetEdgeMode(pathBorder, EdgeMode.Aliased);
			cvObjectsBack.Children.Add(pathBorder);

			int cnt = pnlObjectLevels.Children.Count - 1;
			using (StreamGeometryContext ctx = geomBorder.Open())
			{
				for (int i = 1; i <= cnt; i++)
				{
					Double y = (MovieObjectHeight + MovieObjectBorder) * i + MovieObjectMargin;
					ctx.BeginFigure(new Point(0, y), false, false);
					ctx.LineTo(new Point(cvObjects.ActualWidth, y), true, false);
				}
			}
			geomBorder.Freeze();
		}

		private int GetObjectLevel(object obj)
		{
			return (obj as MovieObject).TimelineLevel;
		}

		/// <summary>
		/// Highlights the label at index level; −1 highlights none.
		/// </summary>
		private void SetSelectedLevel(int level)
		{
			Brush timelineDigits = Application.Current.Resources["FBexEditorTimelineDigits"] as System.Windows.Media.Brush;
			Brush timelineDigitsSelected = Application.Current.Resources["FBexEditorTimelineDigitsSelected"] as System.Windows.Media.Brush;
			for (int i = 0; i < pnlObjectLevels.Children.Count; i++)
			{
				((pnlObjectLevels.Children[i] as Border).Child as TextBlock).Foreground = (i == level) ? timelineDigitsSelected : timelineDigits;
			}
		}

		private void SetSelectedLevels(int[] level)
		{
			Brush timelineDigits = Application.Current.Resources["FBexEditorTimelineDigits"] as System.Windows.Media.Brush;
			Brush timelineDigitsSelected = Application.Current.Resources["FBexEditorTimelineDigitsSelected"] as System.Windows.Media.Brush;
			for (int i = 0; i < pnlObjectLevels.Children.Count; i++)
			{
				((pnlObjectLevels.Children[i] as Border).Child as TextBlock).Foreground = level.Contains(i) ? timelineDigitsSelected : timelineDigits;
			}
		}

		// scroll, draw

		public void Redraw()
		{
			RedrawTimelineBack();
			RedrawObjectsBack();
			RedrawMovieObjects();
			SetPosMark();
			RedrawSelection();
		}

		/// <summary>
		/// Collapses controls lying entirely outside the visible time window and positions the
		/// rest. A skipSegmentId of −1 skips every segment of skipObject.
		/// </summary>
		private void RedrawMovieObjects(object skipObject = null, int skipSegmentId = -1)
		{
			Double pos1 = scroll.Value / PixelsPerSecond;
			Double pos2 = pos1 + cvTimeline.ActualWidth / PixelsPerSecond;
			foreach (object o in cvMovieObjects.Children)
			{
				MOBaseTimeline ctrl = o as MOBaseTimeline;
				if (ctrl.MovieObject != null && ctrl.MovieObject == skipObject && (skipSegmentId == -1 || ctrl.SegmentId == skipSegmentId))
					continue;

				if (ctrl.Position >= pos2 || ctrl.Position + ctrl.Duration <= pos1)
					ctrl.Visibility = Visibility.Collapsed;
				else
				{
					DrawMovieObject(ctrl);
					ctrl.Visibility = Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Left edge is pos × pps − scroll. The width is at least MovieObjectMinWidth pixels, so
		/// very short segments stay visible and clickable.
		/// </summary>
		private void DrawMovieObject(MOBaseTimeline ctrl, Double? position = null, Double? duration = null)
		{
			Double pos = position.HasValue ? position.Value : ctrl.Position;
			Double dur = duration.HasValue ? duration.Value : ctrl.Duration;

			Double posX1 = pos * PixelsPerSecond - scroll.Value;
			ctrl.SetValue(Canvas.LeftProperty, posX1);

			Double posX2 = pos * PixelsPerSecond + Math.Max(MovieObjectMinWidth, dur * PixelsPerSecond) - scroll.Value;
			ctrl.Width = Math.Max(posX2 - posX1, 1);
		}

		private void UpdateObjectsContent()
		{
			foreach (object o in cvMovieObjects.Children)
				UpdateObjectContent(o as MOBaseTimeline);
		}

		private void UpdateObjectContent(MOBaseTimeline ctrl)
		{
			if (ctrl.MovieObject != null)
			{
				ctrl.Header = String.Format("{0}: id {1}/{2}", ctrl.MovieObject.MOType, ctrl.MovieObject.Id, ctrl.SegmentId);
			}
		}

		/// <summary>
		/// Scroll range is in pixels: the content width minus the viewport, plus 1. Example: 60 s
		/// at 20 pps in a 1000 px canvas gives 201. The default −1 keeps the current value but
		/// pages to the playhead and forces a full redraw.
		/// </summary>
		private void UpdateScroll(Double newValue = -1)
        {
			scroll.Maximum = Math.Max(0, VideoDuration * PixelsPerSecond - cvTimeline.ActualWidth + 1);
			scroll.ViewportSize = scroll.LargeChange = cvTimeline.ActualWidth;
			if (newValue != -1)
				scroll.Value = Math.Max(Math.Min(newValue, scroll.Maximum), 0);

			if (newValue == -1)
                ScrollTimelineEven(_Position, true);
		}

		/// <summary>
		/// Scrolls by whole pages. When the playhead leaves the view, the view jumps to the
		/// viewport-sized page that contains it. Example: playhead at 2500 px with a 1000 px
		/// viewport gives scroll 2000. The playhead and selection are always repositioned.
		/// </summary>
		private void ScrollTimelineEven(Double time, bool alwaysUpdateTimeline)
		{
			Double timePosX = time * PixelsPerSecond;
			Double newValue = scroll.Value;
			if (scroll.Maximum != 0)
			{
				if (timePosX < scroll.Value || timePosX > scroll.Value + scroll.ViewportSize)
				{
					newValue = (Math.Floor(timePosX / scroll.ViewportSize)) * scroll.ViewportSize;
				}
			}
			if (scroll.Value != newValue || alwaysUpdateTimeline)
			{
				scroll.Value = newValue;
				RedrawTimelineBack();
				RedrawObjectsBack();
				RedrawMovieObjects();
			}
			SetPosMark();
			RedrawSelection();
		}

		/// <summary>
		/// Scrolls as little as needed to show the time, at the left edge if it is before the view
		/// and at the right edge if it is after. exact always puts it at the left edge. The view is
		/// redrawn only when the scroll value changed.
		/// </summary>
		private void ScrollTimeline(Double time, Boolean exact = false, object skipObject = null, int skipSegmentId = -1)
		{
			Double timePosX = time * PixelsPerSecond;
			Double newValue = scroll.Value;
			if (scroll.Maximum != 0)
			{
				if (exact)
					newValue = timePosX;
				else if (timePosX < scroll.Value)
				{
					newValue = timePosX;
				}
				else if (timePosX > scroll.Value + scroll.ViewportSize)
				{
					newValue = timePosX - scroll.ViewportSize;
				}
			}
			if (scroll.Value != newValue)
			{
				scroll.Value = newValue;
				RedrawTimelineBack();
				RedrawObjectsBack();
				RedrawMovieObjects(skipObject, skipSegmentId);
			}
			SetPosMark();
			RedrawSelection();
		}

		private void scroll_Scroll(object sender, ScrollEventArgs e)
		{
			Redraw();
		}

		private void SetPosMark()
		{
			Double posX = _Position * PixelsPerSecond;
			thumbPosMark.SetValue(Canvas.LeftProperty, posX - scroll.Value);
			pathPosMarkLine.SetValue(Canvas.LeftProperty, posX - scroll.Value);
		}

		/// <summary>
		/// Converts a pixel delta to seconds, clamps the result to the video, and moves the
		/// playhead there.
		/// </summary>
		private void ChangePosition(Double delta)
		{
			Double newPosition = Math.Max(0, Math.Min(VideoDuration, _Position + delta / PixelsPerSecond));
			ScrollAndPosition(newPosition, true);
		}

		public void ClearSelection()
		{
			SetSelection(Position, Position);
		}

		public void SetSelection(Double start, Double end)
		{
			SetSelectionInternal(start, end, true);
		}

		/// <summary>
		/// Swaps reversed bounds and clamps both to 0..VideoDuration. The edge hints are hidden
		/// when an edge moved or the range is empty. SelectionChanged is raised for every non-empty
		/// selection, and also once when the selection becomes empty. The player's loop playback is
		/// reset on every call.
		/// </summary>
		private void SetSelectionInternal(Double start, Double end, bool checkBounds)
		{
			if (start > end)
			{
				Double tmp = start;
				start = end;
				end = tmp;
			}

			start = Math.Max(Math.Min(start, VideoDuration), 0);
			end = Math.Max(Math.Min(end, VideoDuration), 0);

			if (_SelectionStart != start || start == end)
				gridSelectionLeft.Visibility = Visibility.Hidden;
			if (_SelectionEnd != end || start == end)
				gridSelectionRight.Visibility = Visibility.Hidden;

			_SelectionStart = start;
			_SelectionEnd = end;

			bool hasSelectionNow = (_SelectionStart != _SelectionEnd);
			if (hasSelectionNow || hasSelectionNow != hasSelection)
			{
				Visibility visibility = hasSelectionNow ? Visibility.Visible : Visibility.Hidden;
				cvSelection.Visibility = visibility;
				moSelection.Visibility = visibility;

				RedrawSelection();

				RaiseTimelineTimeEvent(_Position, TimelineTimeKind.SelectionChanged);
			}
			hasSelection = hasSelectionNow;

			if (videoEditor != null)
			{
				if (videoEditor.videoPlayer != null)
					videoEditor.videoPlayer.ResetLoopPlayback();
			}
		}

		private void RedrawSelection()
		{
            if (_SelectionStart != _SelectionEnd)
			{
				Double posX1 = _SelectionStart * PixelsPerSecond - scroll.Value;
				Double posX2 = _SelectionEnd * PixelsPerSecond - scroll.Value;

				pathSelection.Width = posX2 - posX1;
				pathSelection.SetValue(Canvas.LeftProperty, posX1);

				moSelection.Width = posX2 - posX1;
				moSelection.SetValue(Canvas.LeftProperty, posX1);

				// Places the edge hint grids centred on the selection edges, with small fixed
				// adjustments.
				gridSelectionLeft.SetValue(Canvas.LeftProperty, posX1 - gridSelectionLeft.Width / 2 + 4);
				gridSelectionRight.SetValue(Canvas.LeftProperty, posX2 - gridSelectionRight.Width / 2 - 2);
			}
		}

		public void ShowSelectionHints(bool show)
		{
			gridSelectionLeft.Visibility = (show) ? Visibility.Visible : Visibility.Hidden;
			gridSelectionRight.Visibility = (show) ? Visibility.Visible : Visibility.Hidden;
		}

		/// <summary>
		/// Re-clamps the selection after a shift-drag. If the playhead sat on one edge, it is put
		/// back on that edge afterwards.
		/// </summary>
		private void UpdateSelectionBounds()
		{
			int isPositionBound = 0;
			if (_Position == _SelectionStart) isPositionBound = -1;
			else if (_Position == _SelectionEnd) isPositionBound = 1;

			SetSelectionInternal(_SelectionStart, _SelectionEnd, true);

			if (isPositionBound == -1)
				SetPosition(_SelectionStart, false, true);
			else if (isPositionBound == 1)
				SetPosition(_SelectionEnd, false, true);
		}

        /// <summary>
        /// Converts the press to a time. With Shift held and selection enabled, it extends the
        /// selection: a time outside the range becomes the new near edge, and a time inside it
        /// moves the nearer edge. Example: for 10–20 s, 13 moves the start and 18 moves the end.
        /// Without Shift, the selection collapses onto the new playhead.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (LockMouseEvents) return;

			Double time = (scroll.Value + e.GetPosition(cvTimeline).X) / PixelsPerSecond;
			lastX = e.GetPosition(cvTimeline).X;
			lastShift = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));

			if (lastShift)	// Start selection
			{
				if (!IsSelectionEnabled) return;

				if (time < _SelectionStart)
					SetSelectionInternal(time, _SelectionEnd, false);
				else if (time > _SelectionEnd)
					SetSelectionInternal(_SelectionStart, time, false);
				else if (Math.Abs(_SelectionStart - time) > Math.Abs(_SelectionEnd - time))
					SetSelectionInternal(_SelectionStart, time, false);
				else
					SetSelectionInternal(time, _SelectionEnd, false);
			}
			SetPosition(time, !lastShift, false);
			RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);

			if (!lastShift)
			{
				// Passes the same press on to the playhead thumb after input processing, so a
				// plain click can continue as a thumb drag.
				Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
					{
						thumbPosMark.RaiseEvent(e);
					}
				));
			}

			cvTimeline.CaptureMouse();
		}

		private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (cvTimeline.IsMouseCaptured)
			{
				MouseMoveTimer.Stop();
				cvTimeline.ReleaseMouseCapture();

				if (lastShift)
					UpdateSelectionBounds();
				else
					SetPosition(_Position, false, true);

				RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);
			}
		}

		/// <summary>
		/// Moves the playhead, or the selection edge during a shift-drag, by the pixel movement
		/// since the last event. Leaving the canvas starts the autoscroll timer.
		/// </summary>
		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (cvTimeline.IsMouseCaptured)
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					Double x = e.GetPosition(cvTimeline).X;
					if (x < 0 || x >= cvTimeline.ActualWidth)
					{
						MouseMoveTimer.Start();
					}
					else
					{
						MouseMoveTimer.Stop();

						if (lastShift)
							ChangeSelection(x - lastX);
						else
							ChangePosition(x - lastX);

						lastX = x;
					}
				}
			}
		}

		/// <summary>
		/// Runs on a timer thread, so the work is invoked on the dispatcher. The timer is stopped
		/// once the cursor is back over the canvas, and the Enabled check ignores ticks that arrive
		/// after that.
		/// </summary>
		private void OnMouseMoveTimer(object sender, ElapsedEventArgs e)
		{
			Dispatcher.Invoke
			(
				new Action(() =>
					{
						Double x = Mouse.GetPosition(cvTimeline).X;
						if (x >= 0 && x < cvTimeline.ActualWidth)
						{
							MouseMoveTimer.Stop();
						}
						else
						{
							if (MouseMoveTimer.Enabled)
							{
								// Turns x into the overshoot past the nearer edge: negative on the
								// left and positive on the right. Example: 30 px past the right
								// edge moves the view 30 px on each 100 ms tick.
								if (x > 0)
									x -= cvTimeline.ActualWidth;

								Double newTime = Math.Max(0, Math.Min(VideoDuration, (scroll.Value + x) / PixelsPerSecond));

								if (lockedMovieObject != null)
								{
									// A segment drag scrolls exactly by the overshoot and then
									// re-applies the cursor to the locked segment.
									ScrollTimeline(newTime, true, lockedMovieObject.MovieObject, lockedMovieObject.SegmentId);
									UpdateLockedMovieObject();
								}
								else if (moSelection.IsMouseCaptured || lastShift)
								{
									if (moSelection.IsMouseCaptured)
									{
										if (lockedSelectionMode == VisualDragMode.Normal)
											ScrollTimeline(newTime, true);
									}

									ChangeSelection(x);
								}
								else
								{
									ChangePosition(x);
								}
							}
						}
					}
				)
			);
		}

		private void thumbPosMark_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			MouseMoveTimer.Stop();

			SetPosition(_Position, false, true);
			RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);
		}

		/// <summary>
		/// Starts autoscroll when the dragged playhead would leave the canvas; otherwise it moves
		/// the playhead by the drag delta.
		/// </summary>
		private void thumbPosMark_DragDelta(object sender, DragDeltaEventArgs e)
		{
			Double posX = _Position * PixelsPerSecond - scroll.Value + e.HorizontalChange;
			if (posX < 0 || posX >= cvTimeline.ActualWidth)
			{
				MouseMoveTimer.Start();
			}
			else
			{
				MouseMoveTimer.Stop();

				ChangePosition(e.HorizontalChange);
			}
		}

		/// <summary>
		/// Scrolls first, so the playhead is already in view and SetPosition's page jump normally
		/// does nothing. Then it moves the playhead and reports PosChanged.
		/// </summary>
		private void ScrollAndPosition(double pos, bool resetSelection, object skipObject = null, int skipSegmentId = -1)
		{
			ScrollTimeline(pos, false, skipObject, skipSegmentId);
			SetPosition(pos, resetSelection, false);
			RaiseTimelineTimeEvent(_Position, TimelineTimeKind.PosChanged);
		}

		/// <summary>
		/// X is the absolute pixel of the grabbed point minus the grab offset. Dragging the
		/// selection body shifts the whole range, keeping its width and staying inside the video,
		/// and the playhead follows the start. Otherwise the edge under the playhead moves, and the
		/// range is never narrower than SelectionMinWidth pixels; at 20 pps that is 0.7 s.
		/// </summary>
		private void ChangeSelection(Double delta)
		{
			Double X = Mouse.GetPosition(cvTimeline).X + scroll.Value - lockedSelectionX;
			if (moSelection.IsMouseCaptured && lockedSelectionMode == VisualDragMode.Normal)
			{
				Double w = _SelectionEnd - _SelectionStart;
				Double x1 = Math.Min(Math.Max(X, 0) / PixelsPerSecond, VideoDuration - w);
				Double x2 = x1 + w;
				if (_SelectionStart != x1)
					gridSelectionLeft.Visibility = Visibility.Hidden;
				if (_SelectionEnd != x2)
					gridSelectionRight.Visibility = Visibility.Hidden;
				_SelectionStart = x1;
				_SelectionEnd = x2;

				ScrollAndPosition(_SelectionStart, false);
				SetSelectionInternal(_SelectionStart, _SelectionEnd, false);
			}
			else
			{
				Double newTime = Math.Min(VideoDuration, Math.Max(X, 0) / PixelsPerSecond);
				bool isTimeStart = _Position == _SelectionStart;
				if (isTimeStart)
					newTime = Math.Max(0, Math.Min(_SelectionEnd - SelectionMinWidth / PixelsPerSecond, newTime));
				else
					newTime = Math.Min(VideoDuration, Math.Max(_SelectionStart + SelectionMinWidth / PixelsPerSecond, newTime));

				ScrollAndPosition(newTime, false);

				if (isTimeStart)
					SetSelectionInternal(newTime, _SelectionEnd, false);
				else
					SetSelectionInternal(_SelectionStart, newTime, false);
			}
		}

		/// <summary>
		/// Segments can be edited only while nothing is playing.
		/// </summary>
		private bool IsEditable
		{
			get { return !videoEditor.isPlaying; }
		}

		private bool IsSelectionEnabled
		{
			get { return !videoEditor.isPlaying && videoEditor.isSelectionEnabled; }
		}

		public void UpdateState()
		{
			foreach (object o in cvMovieObjects.Children)
				(o as MOBaseTimeline).IsEditable = IsEditable;

			moSelection.IsEditable = IsSelectionEnabled;
			moSelection.UpdateState(videoEditor.isPlaying);
		}

		/// <summary>
		/// Recomputes the scroll range and viewport for the new canvas width, keeping the current
		/// offset where it still fits.
		/// </summary>
		private void cvTimeline_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateScroll(scroll.Value);
			Redraw();
		}

		/// <summary>
		/// Presses within 6 px of a selection edge start a resize of that edge. The playhead is
		/// moved onto the edge and lastShift is set, so ChangeSelection moves that edge. Other
		/// presses drag the whole selection.
		/// </summary>
		private void moSelection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (IsSelectionEnabled && !moSelection.IsMouseCaptured)
			{
				lastX = e.GetPosition(cvTimeline).X;

				lockedSelectionX = lastX + scroll.Value - SelectionStart * PixelsPerSecond;
				lockedSelectionMode = VisualDragMode.Normal;

				if (lockedSelectionX <= SelectionResizeWidth)
				{
					lockedSelectionMode = VisualDragMode.ResizeLeft;
					Mouse.OverrideCursor = Cursors.SizeWE;
				}
				else if (moSelection.ActualWidth - lockedSelectionX <= SelectionResizeWidth)
				{
					lockedSelectionMode = VisualDragMode.ResizeRight;
					lockedSelectionX = lastX + scroll.Value - SelectionEnd * PixelsPerSecond;
					Mouse.OverrideCursor = Cursors.SizeWE;
				}

				if (lockedSelectionMode == VisualDragMode.ResizeLeft || lockedSelectionMode == VisualDragMode.ResizeRight)
				{
					Double newPos = (lockedSelectionMode == VisualDragMode.ResizeLeft) ? _SelectionStart : _SelectionEnd;
					lastShift = true;
					ScrollAndPosition(newPos, false);
				}

				moSelection.CaptureMouse();
				e.Handled = true;
			}
		}

		private void moSelection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (moSelection.IsMouseCaptured)
			{
				MouseMoveTimer.Stop();
				Mouse.OverrideCursor = null;
				moSelection.ReleaseMouseCapture();
			}
		}

		private void moSelection_MouseMove(object sender, MouseEventArgs e)
		{
			if (moSelection.IsMouseCaptured)
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					Double x = e.GetPosition(cvTimeline).X;
					if (x < 0 || x >= cvTimeline.ActualWidth)
					{
						MouseMoveTimer.Start();
					}
					else
					{
						MouseMoveTimer.Stop();

						ChangeSelection(x - lastX);
						lastX = x;
					}
				}
			}
		}

		/// <summary>
		/// Play runs the player over the current selection range; Stop stops the player.
		/// </summary>
		private void moSelection_Action(object sender, MOBaseTimelineActionEventArgs e)
		{
			if (videoEditor == null) return;
			if (videoEditor.videoPlayer == null) return;

			switch (e.Kind)
			{
				case MOBaseTimelineActionKind.Play:
					videoEditor.VideoPlayer.Play(_SelectionStart, _SelectionEnd);
					break;

				case MOBaseTimelineActionKind.Stop:
					videoEditor.VideoPlayer.Stop();
					break;
			}
		}

		private void mObject_Action(object sender, MOBaseTimelineActionEventArgs e)
		{
			if (videoEditor == null) return;

			MOBaseTimeline ctrl = sender as MOBaseTimeline;
			switch (e.Kind)
			{
				case MOBaseTimelineActionKind.Clone:
					// Cloning runs only when the pending edit saves successfully.
					if (ctrl.MovieObject != null && videoEditor.SaveMovieObject(true))
						videoEditor.CloneMOSegment(ctrl.MovieObject, ctrl.SegmentId);
					break;

				case MOBaseTimelineActionKind.Remove:
					if (ctrl.MovieObject != null)
						videoEditor.DeleteMOSegment(ctrl.MovieObject, ctrl.SegmentId);
                    break;
			}
		}

		/// <summary>
		/// Left edge of the selection in this control's coordinates, adding cvTimeline's offset
		/// within the control to the canvas x.
		/// </summary>
		public Double SelectionUILeft
		{
			get
			{
				Point ptRel = cvTimeline.TranslatePoint(new Point(0, 0), this);
				return (SelectionStart - ScrollPosition) * PixelsPerSecond + ptRel.X;
			}
		}

		public Double SelectionUIWidth
		{
			get
			{
				return (SelectionEnd - SelectionStart) * PixelsPerSecond;
			}
		}
	}
}

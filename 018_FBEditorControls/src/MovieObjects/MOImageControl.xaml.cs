/*
 * Shows a movie object's picture and, in edit mode, lets the user move, resize and rotate it with
 * handle elements. SetProperties needs an MOImage: it shows its SourceImage and keeps the object
 * so CurrentPositionChanged can refresh the picture later. GetProperties fills a new MOImage
 * through the base class. A drag begins in OnMouseLeftButtonDown, which records the anchor points
 * relative to the click and the current angle, then captures the mouse on the pressed element.
 * OnMouseMove uses that locked state to rotate, move or resize the control, and mouse-up or a
 * released button clears it.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows;
using System.Drawing.Imaging;
using System.Windows.Input;
using FBTypesCore;
using BBLogLibraryCore;
using System.Windows.Controls;



namespace FBEditorControls.MovieObjects
{
	/// <summary>
	/// Interaction logic for MOImageControl.xaml
	/// </summary>
	public partial class MOImageControl : MOBaseControl
	{
		public MOImageControl()
		{
			InitializeComponent();
			// Sets the edit grid's visibility from IsEditMode as soon as the control is built.
			UpdateControl();
		}



		protected override void IsEditModeChanged()
		{
			base.IsEditModeChanged();
			UpdateControl();
		}



		/// <summary>
		/// With StartDrag true, a drag of the whole control begins at once; the null event args are
		/// never read, and nothing locks unless the left button is actually down.
		/// </summary>
		public override void StartEdit(bool StartDrag)
		{
			base.StartEdit(StartDrag);
			if (StartDrag)
				OnMouseLeftButtonDown(this, null);
		}



		void UpdateControl()
		{
			gridEdit.Visibility = IsEditMode ? Visibility.Visible : Visibility.Collapsed;
		}



		/// <summary>
		/// Sides get 0 or 90 degrees and corners get 45, 135, 225 or 315; this runs again after
		/// each rotation step in OnMouseMove.
		/// </summary>
		private void UpdateResizeCursors()
		{
			pathLeft.Cursor = GetResizeCursor(0);
			pathTop.Cursor = GetResizeCursor(90);
			pathRight.Cursor = GetResizeCursor(0);
			pathBottom.Cursor = GetResizeCursor(90);
			pathLeftTop.Cursor = GetResizeCursor(135);
			pathRightTop.Cursor = GetResizeCursor(45);
			pathRightBottom.Cursor = GetResizeCursor(315);
			pathLeftBottom.Cursor = GetResizeCursor(225);
		}



		/// <summary>
		/// props must be an MOImage; it is kept in iPropsCurrent for CurrentPositionChanged.
		/// </summary>
		public override void SetProperties(MOVisualBase props)
		{
			BBLog.InfoD(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			base.SetProperties(props);
			MOImage mo = props as MOImage;

			image.Source = mo.SourceImage;

			iPropsCurrent = mo;

			UpdateResizeCursors();
			BBLog.InfoD(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}



		/// <summary>
		/// Null until SetProperties runs, so CurrentPositionChanged must not be called before that.
		/// </summary>
		private MOImage iPropsCurrent = null;



		public override bool HasChanged(MOVisualBase props, out bool visualChanged)
		{

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			// Any visual change counts as a change: base false with visualChanged true returns
			// true.
			bool result = base.HasChanged(props, out visualChanged);

			result |= visualChanged;

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}",
				result, visualChanged);
			return result;
		}



		public override MOVisualBase GetProperties()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			MOImage mo = new MOImage();
			bool visualChanged;

			// visualChanged is discarded; only the filled object is returned.
			GetProperties(mo, out visualChanged);

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
			return mo;
		}



		public override bool GetProperties(MOVisualBase props, out bool visualChanged)
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			bool result = base.GetProperties(props, out visualChanged);

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}",
				result, visualChanged);
			return result;
		}


		/// <summary>
		/// A non-null lockedEl marks an active drag and holds the mouse capture; lockedPnts are
		/// anchor points relative to the drag's start click, and lockedAngle is the rotation at
		/// that moment.
		/// </summary>
		Point[] lockedPnts = null;
		double lockedAngle;
		private FrameworkElement lockedEl = null;



		private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A lock whose element no longer holds capture is stale, so it is dropped to let a new
			// drag start.
			if (lockedEl != null && !lockedEl.IsMouseCaptured)
				lockedEl = null;
			if (lockedEl != null)
				return;
			if (Mouse.LeftButton != MouseButtonState.Pressed)
				return;
			lockedEl = sender as FrameworkElement;

			Point pntClick = Mouse.GetPosition(this.Parent as FrameworkElement);
			lockedPnts = CreateAnchors();
			TransformPoints(lockedPnts, false);
			// Offsets from the click let OnMouseMove add the pointer back: anchor (100,50) with
			// click (120,60) stores (-20,-10), so the pointer at (130,70) targets (110,60).
			for (int i = 0; i < lockedPnts.Count(); i++) { lockedPnts[i].X -= pntClick.X; lockedPnts[i].Y -= pntClick.Y; }

			// RenderTransform must be a RotateTransform here and in OnMouseMove.
			lockedAngle = (this.RenderTransform as RotateTransform).Angle;

			lockedEl.CaptureMouse();
		}



		private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (lockedEl == null) return;

			lockedEl.ReleaseMouseCapture();
			lockedEl = null;
		}



		/// <summary>
		/// Corners map to 0–3 from left-top clockwise, sides to 4–7 folded back to 0–3 with
		/// oneDimension set, so pathLeft shares index 0 with pathLeftTop; other senders give -1.
		/// </summary>
		private int GetAnchorIndex(object sender, out bool oneDimension)
		{
			oneDimension = false;
			int iA = -1;
			if (sender == pathLeftTop) iA = 0;
			if (sender == pathRightTop) iA = 1;
			if (sender == pathRightBottom) iA = 2;
			if (sender == pathLeftBottom) iA = 3;
			if (sender == pathLeft) iA = 4;
			if (sender == pathTop) iA = 5;
			if (sender == pathRight) iA = 6;
			if (sender == pathBottom) iA = 7;
			if (iA > 3) { oneDimension = true; iA = iA - 4; }
			return iA;
		}



		private void OnMouseMove(object sender, MouseEventArgs e)
		{
			// Only the element that started the drag drives it.
			if (lockedEl == null || sender != lockedEl) return;
			if (!lockedEl.IsMouseCaptured) { lockedEl = null; return; }

			// Ends the drag if the button came up without a mouse-up reaching this control.
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				lockedEl.ReleaseMouseCapture();
				lockedEl = null;
				return;
			}

			Point pntClick = Mouse.GetPosition(this.Parent as FrameworkElement);

			Point[] pnts = CreateAnchors();
			TransformPoints(pnts, false);

			if (sender == brdRotate)
			{
				// vA is the origin-weighted centre of the box at drag start, already relative to
				// the click; vB is the current centre relative to the pointer; their angle is
				// added to the start angle and passed through CheckAngle.
				Vector vA = new Vector((lockedPnts[0].X + lockedPnts[2].X) * this.RenderTransformOrigin.X, (lockedPnts[0].Y + lockedPnts[2].Y) * this.RenderTransformOrigin.Y);
				Vector vB = new Vector((pnts[0].X + pnts[2].X) * this.RenderTransformOrigin.X - pntClick.X, (pnts[0].Y + pnts[2].Y) * this.RenderTransformOrigin.Y - pntClick.Y);
				(this.RenderTransform as RotateTransform).Angle = CheckAngle(lockedAngle + Vector.AngleBetween(vA, vB), pnts);
				UpdateResizeCursors();
				return;
			}
			else if (sender == this)
			{
				Size pS = new Size((this.Parent as FrameworkElement).ActualWidth, (this.Parent as FrameworkElement).ActualHeight);
				// Clamping to the parent stops a whole-control move at the parent's edges; Shift
				// keeps anchor 0 at its locked offset from the pointer.
				pntClick.X = Math.Min(Math.Max(pntClick.X, 0), pS.Width);
				pntClick.Y = Math.Min(Math.Max(pntClick.Y, 0), pS.Height);
				Shift(pnts, lockedPnts[0].X + pntClick.X - pnts[0].X,
							lockedPnts[0].Y + pntClick.Y - pnts[0].Y, true);
			}
			else
			{
				bool one;
				int iA = GetAnchorIndex(sender, out one);
				if (iA != -1)
					ShiftPoint(iA, pnts, lockedPnts[iA].X + pntClick.X - pnts[iA].X,
										 lockedPnts[iA].Y + pntClick.Y - pnts[iA].Y,
										one, true, true);
			}

			// Anchor 0 becomes the top-left margin and anchor 2 the far corner; size never drops
			// below MinWidth or MinHeight.
			TransformPoints(pnts, true);
			this.Margin = new Thickness(pnts[0].X, pnts[0].Y, 0, 0);
			this.Width = Math.Max(pnts[2].X - pnts[0].X, MinWidth);
			this.Height = Math.Max(pnts[2].Y - pnts[0].Y, MinHeight);
		}



		public override void Move(Point offset)
		{
			// Outside moves are ignored during a drag so they do not fight the mouse.
			if (lockedEl != null)
				return;
			base.Move(offset);
		}



		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			UpdateEditBox();
		}



		protected override void OnParentScaleChanged()
		{
			UpdateEditBox();
		}



		private void UpdateEditBox()
		{
			// Half the size difference goes on each side: width 200 at ParentScaleX 0.5 gives 50;
			// a scale above 1 gives negative margins.
			var x = ActualWidth * (1 - ParentScaleX) / 2;
			var y = ActualHeight * (1 - ParentScaleY) / 2;
			gridEdit.Margin = new Thickness(x, y, x, y);
		}



		private void btnClone_Click(object sender, RoutedEventArgs e)
		{
			RaiseActionEvent(MOBaseControlActionKind.Clone);
		}



		private void btnRemove_Click(object sender, RoutedEventArgs e)
		{
			RaiseActionEvent(MOBaseControlActionKind.Remove);
		}



		public override void CurrentPositionChanged()
		{
			// Reloads the picture from the object kept by SetProperties.
			image.Source = iPropsCurrent.SourceImage;
		}
	}
}

/*
 * Shows a movie object's video frame and, in edit mode, lets the user move, resize and rotate it
 * with handle elements. SetProperties needs an MOVideo, displays its SourceImage and keeps the
 * object so CurrentPositionChanged can reload the frame. GetProperties returns a new MOVideo
 * filled by the base class. Pressing a handle or the control records anchor offsets from the click
 * and the starting angle, then captures the mouse; OnMouseMove turns later pointer positions into
 * rotation, movement or resizing until the button is released.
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
	/// Interaction logic for MOVideoControl.xaml
	/// </summary>
	public partial class MOVideoControl : MOBaseControl
	{
		public MOVideoControl()
		{
			InitializeComponent();
			// Applies the edit-mode visibility straight after construction.
			UpdateControl();
		}



		protected override void IsEditModeChanged()
		{
			base.IsEditModeChanged();
			UpdateControl();
		}



		/// <summary>
		/// StartDrag true begins dragging the whole control through the press handler; the null
		/// args are unused, and the lock only takes if the left button is down.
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
		/// Side handles use 0 or 90 degrees, corners the four diagonals; rerun after each rotation
		/// step.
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
		/// props must be an MOVideo; vPropsCurrent keeps it for CurrentPositionChanged.
		/// </summary>
		public override void SetProperties(MOVisualBase props)
		{
			BBLog.InfoD(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			base.SetProperties(props);
			MOVideo mo = props as MOVideo;

			image.Source = mo.SourceImage;

			vPropsCurrent = mo;

			UpdateResizeCursors();
			BBLog.InfoD(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit");
		}



		/// <summary>
		/// Stays null until SetProperties, which CurrentPositionChanged relies on.
		/// </summary>
		private MOVideo vPropsCurrent = null;



		public override bool HasChanged(MOVisualBase props, out bool visualChanged)
		{

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");

			bool result = base.HasChanged(props, out visualChanged);

			// Reports a change whenever visualChanged is true, even if the base result is false.
			result |= visualChanged;

			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}",
				result, visualChanged);
			return result;
		}



		public override MOVisualBase GetProperties()
		{
			BBLog.Info(System.Reflection.MethodInfo.GetCurrentMethod(), "Enter");
			MOVideo mo = new MOVideo();
			bool visualChanged;

			// The visualChanged flag is not used; the caller gets only the object.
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
		/// Drag state shared by the mouse handlers: lockedEl is the capturing element, lockedPnts
		/// the anchors minus the start click, lockedAngle the rotation at press time.
		/// </summary>
		Point[] lockedPnts = null;
		double lockedAngle;
		private FrameworkElement lockedEl = null;



		private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Clears a lock whose element has lost capture so a fresh press can start a drag.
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
			// With anchor (40,40) and click (50,45), (-10,-5) is stored; the pointer at (70,65)
			// later places that anchor at (60,60).
			for (int i = 0; i < lockedPnts.Count(); i++) { lockedPnts[i].X -= pntClick.X; lockedPnts[i].Y -= pntClick.Y; }

			// RenderTransform is assumed to be a RotateTransform.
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
		/// Corners give 0 to 3 clockwise from left-top; sides give 4 to 7, reduced by 4 with
		/// oneDimension true; unknown senders give -1.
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
			// Move events from any element other than the locked one are ignored.
			if (lockedEl == null || sender != lockedEl) return;
			if (!lockedEl.IsMouseCaptured) { lockedEl = null; return; }

			// Drops the drag if the button is no longer pressed even though no mouse-up arrived.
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
				// Rotation adds the angle between the start centre offset and the current
				// centre-to-pointer vector to lockedAngle, limited by CheckAngle.
				Vector vA = new Vector((lockedPnts[0].X + lockedPnts[2].X) * this.RenderTransformOrigin.X, (lockedPnts[0].Y + lockedPnts[2].Y) * this.RenderTransformOrigin.Y);
				Vector vB = new Vector((pnts[0].X + pnts[2].X) * this.RenderTransformOrigin.X - pntClick.X, (pnts[0].Y + pnts[2].Y) * this.RenderTransformOrigin.Y - pntClick.Y);
				(this.RenderTransform as RotateTransform).Angle = CheckAngle(lockedAngle + Vector.AngleBetween(vA, vB), pnts);
				UpdateResizeCursors();
				return;
			}
			else if (sender == this)
			{
				Size pS = new Size((this.Parent as FrameworkElement).ActualWidth, (this.Parent as FrameworkElement).ActualHeight);
				// The pointer is kept inside the parent, so a move stops at the parent's edges.
				pntClick.X = Math.Min(Math.Max(pntClick.X, 0), pS.Width);
				pntClick.Y = Math.Min(Math.Max(pntClick.Y, 0), pS.Height);
				Shift(pnts, lockedPnts[0].X + pntClick.X - pnts[0].X,
							lockedPnts[0].Y + pntClick.Y - pnts[0].Y, true);
			}
			else
			{
				bool one;
				int iA = GetAnchorIndex(sender, out one);
				// A handle moves only its own anchor, along one axis for side handles.
				if (iA != -1)
					ShiftPoint(iA, pnts, lockedPnts[iA].X + pntClick.X - pnts[iA].X,
										 lockedPnts[iA].Y + pntClick.Y - pnts[iA].Y,
										one, true, true);
			}

			// Back in layout space, anchor 0 sets the margin and anchor 2 the far corner, floored
			// at MinWidth and MinHeight.
			TransformPoints(pnts, true);
			this.Margin = new Thickness(pnts[0].X, pnts[0].Y, 0, 0);
			this.Width = Math.Max(pnts[2].X - pnts[0].X, MinWidth);
			this.Height = Math.Max(pnts[2].Y - pnts[0].Y, MinHeight);
		}



		public override void Move(Point offset)
		{
			// No outside offset applies while a mouse drag is active.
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
			// Height 100 at ParentScaleY 0.8 gives 10 above and below.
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
			// Reloads the frame from the object kept by SetProperties.
			image.Source = vPropsCurrent.SourceImage;
		}
	}
}

/*
 * An overlay rectangle on the project area that lets the user move and resize a MOZoomPan's
 * ZoomRect. BBVisualControlHandler does the mouse work through four corner anchors plus the
 * control body as the move anchor. It asks OnCreateAnchorPoints for the starting corners and
 * reports new corners to OnUpdateVisual. Sync runs both ways: ZoomRect changes set the control's
 * Margin and size in SetVisualProperties, and user edits write back in UpdateVisualProperties.
 * Both paths rebuild ParentClip, which is the project rectangle minus the zoom rectangle.
 */
using PrideVex;
using FBProEditorUI.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FBProEditorUI.MovieObjects
{
    /// <summary>
    /// Interaction logic for MOZoomPanSidePanelControl.xaml
    /// </summary>
    public partial class MOZoomPanSidePanelControl : UserControl
    {
        protected BBVisualControlHandler visualControlHandler;

        public MOZoomPanSidePanelControl()
        {
            InitializeComponent();
            // A 4-unit minimum on both axes is passed to the handler, so a resize cannot collapse
            // the rectangle.
            MinWidth = MinHeight = 4;
            Cursor = Cursors.Hand;
            visualControlHandler = new BBVisualControlHandler(this);
            // Corner drags keep the current width-to-height ratio.
            visualControlHandler.KeepAspectRatio = true;
            visualControlHandler.MinWidth = MinWidth;
            visualControlHandler.MinHeight = MinHeight;
            visualControlHandler.OnCreateAnchorPointsEvent += OnCreateAnchorPoints;
            visualControlHandler.OnGetMousePositionEvent += OnGetMousePosition;
            visualControlHandler.OnUpdateVisualEvent += OnUpdateVisual;

            // The corners are listed left-top, right-top, right-bottom, left-bottom, the same
            // order OnCreateAnchorPoints returns. Move = this makes a drag on the body move the
            // rectangle instead of resizing it.
            visualControlHandler.Anchors = new BBVisualControlAnchors
            {
                LeftTop = ctrlLeftTop,
                RightTop = ctrlRightTop,
                RightBottom = ctrlRightBottom,
                LeftBottom = ctrlLeftBottom,
                Move = this,
            };
            UpdateResizeCursors();
        }

        /// <summary>
        /// Returning null turns off layout clipping, so content extending past the control's bounds
        /// stays visible.
        /// </summary>
        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            return null;
        }

        private void UpdateResizeCursors()
        {
            ctrlLeftTop.Cursor = Cursors.SizeNWSE;
            ctrlRightTop.Cursor = Cursors.SizeNESW;
            ctrlRightBottom.Cursor = Cursors.SizeNWSE;
            ctrlLeftBottom.Cursor = Cursors.SizeNESW;
        }

        /// <summary>
        /// The corners of ZoomRect in anchor order. With no object bound, all four points are the
        /// origin.
        /// </summary>
        protected virtual void OnCreateAnchorPoints(out Point[] points)
        {
            if (PropsZoomPan != null)
                points = new Point[] { new Point(PropsZoomPan.ZoomRect.Left, PropsZoomPan.ZoomRect.Top), new Point(PropsZoomPan.ZoomRect.Right, PropsZoomPan.ZoomRect.Top), new Point(PropsZoomPan.ZoomRect.Right, PropsZoomPan.ZoomRect.Bottom), new Point(PropsZoomPan.ZoomRect.Left, PropsZoomPan.ZoomRect.Bottom) };
            else
                points = new Point[] { new Point(0, 0), new Point(0, 0), new Point(0, 0), new Point(0, 0) };
        }

        protected virtual void OnGetMousePosition(out Point pnt)
        {
            // Mouse coordinates are taken in the parent's space, the same space as Margin and
            // ConstraintRect. The control itself is used when the parent is not a
            // FrameworkElement.
            pnt = Mouse.GetPosition(Parent as FrameworkElement ?? this);
        }

        protected virtual void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The constraint is refreshed on every press, so drags stay inside the parent's
            // current size.
            visualControlHandler.ConstraintRect = new Rect(0, 0, ProjectSize.Width, ProjectSize.Height);
            visualControlHandler.ProcessMouseLeftButtonDown(sender, e, 0);
        }

        protected virtual void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            visualControlHandler.ProcessMouseLeftButtonUp(sender, e);
        }

        protected virtual void OnMouseMove(object sender, MouseEventArgs e)
        {
            visualControlHandler.ProcessMouseMove(sender, e, null);
        }

        /// <summary>
        /// pnts[0] is the top-left corner and pnts[2] the bottom-right. A move changes only Margin.
        /// A resize from (10,20) to (110,70) gives Width 100 and Height 50, each clamped to the
        /// minimums. The result is then written into ZoomRect.
        /// </summary>
        protected virtual void OnUpdateVisual(object anchor, Point[] pnts, double angle, bool oneDimension)
        {
            Margin = new Thickness(pnts[0].X, pnts[0].Y, 0, 0);
            if (anchor != visualControlHandler.Anchors.Move)
            {
                Width = Math.Max(pnts[2].X - pnts[0].X, MinWidth);
                Height = Math.Max(pnts[2].Y - pnts[0].Y, MinHeight);
            }
            UpdateVisualProperties();
        }

        #region Data

        public static readonly DependencyProperty PropsZoomPanProperty = DependencyProperty.Register("PropsZoomPan", typeof(MOZoomPan), typeof(MOZoomPanSidePanelControl), new PropertyMetadata(null, OnPropsZoomPanChanged));
        public MOZoomPan PropsZoomPan { get { return (MOZoomPan)GetValue(PropsZoomPanProperty); } set { SetValue(PropsZoomPanProperty, value); } }
        /// <summary>
        /// Unhooks the old object before hooking the new one, so a replaced object stops driving
        /// this control. The new rectangle is applied right away.
        /// </summary>
        private static void OnPropsZoomPanChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var ctrl = (MOZoomPanSidePanelControl)sender;
            if (e.OldValue != null)
                (e.OldValue as MOZoomPan).PropertyChanged -= ctrl.PropsZoomPan_PropertyChanged;
            ctrl.SetVisualProperties();
            if (e.NewValue != null)
                (e.NewValue as MOZoomPan).PropertyChanged += ctrl.PropsZoomPan_PropertyChanged;
        }

        /// <summary>
        /// The parent is expected to be a FrameworkElement sized to the project area; without one the size is empty.
        /// </summary>
        public Size ProjectSize { get { var parent = Parent as FrameworkElement; return parent != null ? new Size(parent.ActualWidth, parent.ActualHeight) : new Size(0, 0); } }
        /// <summary>
        /// Both scale properties start at 1.0 and trigger OnParentScaleChanged, which updates the
        /// snap size and the edit box inset.
        /// </summary>
        public static readonly DependencyProperty ParentScaleXProperty = DependencyProperty.Register("ParentScaleX", typeof(double), typeof(MOZoomPanSidePanelControl), new PropertyMetadata(1.0, OnParentScaleChanged));
        public double ParentScaleX { get { return (double)GetValue(ParentScaleXProperty); } set { SetValue(ParentScaleXProperty, value); } }
        public static readonly DependencyProperty ParentScaleYProperty = DependencyProperty.Register("ParentScaleY", typeof(double), typeof(MOZoomPanSidePanelControl), new PropertyMetadata(1.0, OnParentScaleChanged));
        public double ParentScaleY { get { return (double)GetValue(ParentScaleYProperty); } set { SetValue(ParentScaleYProperty, value); } }
        private static void OnParentScaleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as MOZoomPanSidePanelControl).OnParentScaleChanged();
        }
        /// <summary>
        /// Has no default, so it is null until UpdateParentClip assigns it.
        /// </summary>
        public static readonly DependencyProperty ParentClipProperty = DependencyProperty.Register("ParentClip", typeof(Geometry), typeof(MOZoomPanSidePanelControl));
        public Geometry ParentClip { get { return (Geometry)GetValue(ParentClipProperty); } set { SetValue(ParentClipProperty, value); } }

        private void PropsZoomPan_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ZoomRect changes move the control; other properties are ignored.
            if (e.PropertyName == "ZoomRect")
                SetVisualProperties();
        }

        protected void SetVisualProperties()
        {
            if (PropsZoomPan != null)
            {
                // Position comes from Margin's left and top, relative to the parent's origin.
                Margin = new Thickness(PropsZoomPan.ZoomRect.Left, PropsZoomPan.ZoomRect.Top, 0, 0);
                Width = PropsZoomPan.ZoomRect.Width;
                Height = PropsZoomPan.ZoomRect.Height;
            }
            UpdateParentClip();
        }

        public void UpdateVisualProperties()
        {
            if (PropsZoomPan != null)
            {
                // Writes the control's position and size back as the new ZoomRect. Nothing happens
                // when no object is bound.
                PropsZoomPan.ZoomRect = new Rect(Margin.Left, Margin.Top, Width, Height);
            }
            UpdateParentClip();
        }

        #endregion

        #region UI

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateEditBox();
        }

        protected void OnParentScaleChanged()
        {
            // The snap size is 5 divided by the X scale, capped at 1. A scale of 0.5 gives a snap
            // of 10; any scale of 1 or more gives 5.
            visualControlHandler.SnapSize = 5 / Math.Min(ParentScaleX, 1);
            UpdateEditBox();
        }

        private void UpdateEditBox()
        {
            // Centers gridEdit at the parent's scale. For ActualWidth 200 and ParentScaleX 0.5, x
            // is 50 per side, leaving 100 in the middle. Scales above 1 give negative margins.
            var x = ActualWidth * (1 - ParentScaleX) / 2;
            var y = ActualHeight * (1 - ParentScaleY) / 2;
            gridEdit.Margin = new Thickness(x, y, x, y);
        }

        private void UpdateParentClip()
        {
            if (PropsZoomPan != null)
            {
                // Exclude subtracts the zoom rectangle from the project rectangle. With a
                // 1920x1080 project and a zoom rect at (100,100) sized 800x450, only the frame
                // around the zoom area is left. The geometry is frozen before it is published.
                CombinedGeometry cg = new CombinedGeometry();
                cg.GeometryCombineMode = GeometryCombineMode.Exclude;
                cg.Geometry1 = new RectangleGeometry(new Rect(0, 0, ProjectSize.Width, ProjectSize.Height));
                cg.Geometry2 = new RectangleGeometry(PropsZoomPan.ZoomRect);
                cg.Freeze();
                ParentClip = cg;
            }
            else
                ParentClip = null;
        }

        #endregion
    }
}

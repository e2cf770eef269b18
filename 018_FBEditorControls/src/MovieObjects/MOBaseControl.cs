/*
 * Base for shapes on a canvas that the user can move, resize and rotate. The control's frame is
 * described by four anchor points built from Margin, Width and Height, and these are put through
 * the control's rotation. The move, resize and rotate methods then edit those points and write
 * them back. When KeepInsideParent is set, each edit is clamped to the parent element's actual
 * size. SetProperties, HasChanged and GetProperties copy and compare this state against an
 * MOVisualBase instance. Edits are announced through a bubbling Action routed event.
 */
using BBLogLibraryCore;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FBEditorControls.MovieObjects
{
    /// <summary>
    /// Base class for movie object on canvas elements from the XmlTemplateEditor (template region)
    /// </summary>
    public class MOBaseControl : UserControl
    {
        /// <summary>
        /// When true, Shift, ShiftPoint and CheckAngle clamp the frame to the parent's ActualWidth
        /// and ActualHeight; when false (the default), moves and rotations are unbounded. Those
        /// paths cast Parent to FrameworkElement, so the control must sit inside one.
        /// </summary>
        public bool KeepInsideParent;

        #region object opacity (inherited)

        public double ObjectOpacity
        {
            get { return (double)GetValue(ObjectOpacityProperty); }
            set { SetValue(ObjectOpacityProperty, value); }
        }

        /// <summary>
        /// Opacity of the represented object, default 1. It is copied to and from
        /// MOVisualBase.Opacity and compared exactly, without rounding, in HasChanged.
        /// </summary>
        public static readonly DependencyProperty ObjectOpacityProperty =
                DependencyProperty.Register("ObjectOpacity", typeof(double), typeof(MOBaseControl),
                new PropertyMetadata(1D)
        );
        #endregion

        #region edit mode

        public bool IsEditMode
        {
            get { return (bool)GetValue(IsEditModeProperty); }
            set { SetValue(IsEditModeProperty, value); }
        }

        /// <summary>
        /// Defaults to true. The change callback fires only when the value actually changes, so the
        /// default alone never runs IsEditModeChanged.
        /// </summary>
        public static readonly DependencyProperty IsEditModeProperty =
                DependencyProperty.Register("IsEditMode", typeof(bool), typeof(MOBaseControl),
                new PropertyMetadata(true, new PropertyChangedCallback(IsEditModeChanged))
        );

        /// <summary>
        /// Static property callbacks cannot be virtual, so this forwards to the instance method
        /// that subclasses override.
        /// </summary>
        private static void IsEditModeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as MOBaseControl).IsEditModeChanged();
        }

        #endregion

        #region parent scale (inherited)

        public double ParentScaleX
        {
            get { return (double)GetValue(ParentScaleXProperty); }
            set { SetValue(ParentScaleXProperty, value); }
        }

        public double ParentScaleY
        {
            get { return (double)GetValue(ParentScaleYProperty); }
            set { SetValue(ParentScaleYProperty, value); }
        }

        /// <summary>
        /// ScaleX and ScaleY hold only +1 or -1 here. SetProperties writes -1 for a flipped axis,
        /// and the sign is read back as FlipHoriz or FlipVert.
        /// </summary>
        public double ScaleX
        {
            get { return (double)GetValue(ScaleXProperty); }
            set { SetValue(ScaleXProperty, value); }
        }

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty); }
            set { SetValue(ScaleYProperty, value); }
        }

        /// <summary>
        /// A change to either parent scale calls the virtual OnParentScaleChanged, which does
        /// nothing in this base class.
        /// </summary>
        public static readonly DependencyProperty ParentScaleXProperty =
                DependencyProperty.Register("ParentScaleX", typeof(double), typeof(MOBaseControl),
                new PropertyMetadata(1D, new PropertyChangedCallback(OnParentScaleChanged))
        );

        public static readonly DependencyProperty ParentScaleYProperty =
                DependencyProperty.Register("ParentScaleY", typeof(double), typeof(MOBaseControl),
                new PropertyMetadata(1D, new PropertyChangedCallback(OnParentScaleChanged))
        );

        public static readonly DependencyProperty ScaleXProperty =
                DependencyProperty.Register("ScaleX", typeof(double), typeof(MOBaseControl),
                new PropertyMetadata(1D)
        );

        public static readonly DependencyProperty ScaleYProperty =
                DependencyProperty.Register("ScaleY", typeof(double), typeof(MOBaseControl),
                new PropertyMetadata(1D)
        );

        private static void OnParentScaleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            (sender as MOBaseControl).OnParentScaleChanged();
        }

        #endregion

        #region action event

        public delegate void MOBaseControlActionEventHandler(object sender, MOBaseControlActionEventArgs e);

        /// <summary>
        /// Bubbles up the element tree, so a container can handle Action from any control below it
        /// with one handler.
        /// </summary>
        public static readonly RoutedEvent MOBaseControlActionEvent =
               EventManager.RegisterRoutedEvent("Action",
               RoutingStrategy.Bubble, typeof(MOBaseControlActionEventHandler), typeof(MOBaseControl));

        public event MOBaseControlActionEventHandler Action
        {
            add { AddHandler(MOBaseControlActionEvent, value); }
            remove { RemoveHandler(MOBaseControlActionEvent, value); }
        }

        /// <summary>
        /// Protected so that subclasses report user actions, identified by kind, through the shared
        /// Action event.
        /// </summary>
        protected void RaiseActionEvent(MOBaseControlActionKind kind)
        {
            var evt = new MOBaseControlActionEventArgs(MOBaseControlActionEvent, kind);
            RaiseEvent(evt);
        }

        #endregion

        /// <summary>
        /// Tolerance in degrees within which NormalAngle snaps an angle to the nearest multiple of
        /// 90.
        /// </summary>
        const double normalAngle = 3;

        /// <summary>
        /// When true and a corner is dragged freely, ShiftPoint limits the drag to the diagonal, so
        /// the width-to-height ratio is kept. It also scales the minimum size to that ratio.
        /// </summary>
        public bool keepAspectRatio = true;

        public MOBaseControl()
        {
            this.Cursor = Cursors.Hand;

            // Rotation is about the centre. Other members cast RenderTransform to RotateTransform,
            // so it has to stay a RotateTransform.
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = new RotateTransform(0);
        }

        protected override Geometry GetLayoutClip(Size layoutSlotSize)
        {
            // Returning null stops WPF from clipping the control to its layout slot, so rotated
            // content that reaches past the slot is still drawn.
            return null;
        }

        protected virtual void OnParentScaleChanged() {
        }

        protected virtual void IsEditModeChanged()
        {
            // Only a control in edit mode can take keyboard focus.
            this.Focusable = IsEditMode;
        }

        /// <summary>
        /// Called when user starts to edit object
        /// </summary>
        /// <param name="StartDrag"></param>
        public virtual void StartEdit(bool StartDrag)
        {

        }

        /// <summary>
        /// Called when user stops editing (Mouse Up)
        /// </summary>
        public virtual void UpdateDefaultSettings()
        {

        }

        /// <summary>
        /// Translates angle into normal
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        private double NormalAngle(double angle)
        {
            // Wraps the angle into [0, 360). For example, -358 gives -358 from the remainder and
            // then 2 after adding 360.
            angle %= 360;

            if (angle < 0)
            {
                angle += 360;
            }

            // Snaps to 0, 90, 180 or 270 when the angle is less than normalAngle degrees from one
            // of them. For example, 2 and 358.5 become 0 and 91.5 becomes 90, while 45 stays
            // unchanged.
            if (angle < normalAngle || Math.Abs(angle - 360) < normalAngle)
            {
                angle = 0;
            }
            else if (Math.Abs(angle - 90) < normalAngle)
            {
                angle = 90;
            }
            else if (Math.Abs(angle - 180) < normalAngle)
            {
                angle = 180;
            }
            else if (Math.Abs(angle - 270) < normalAngle)
            {
                angle = 270;
            }

            return angle;
        }

        protected virtual Cursor GetResizeCursor(double angle)
        {
            // remove other transforms
            if (RenderTransform != null)
            {
                // Makes the angle relative to the control's own rotation. For example, a handle at
                // 100 degrees on a control rotated by 30 gives 70.
                angle -= (RenderTransform as RotateTransform).Angle;
            }

            angle = NormalAngle(angle);

            // Each multiple of 45 owns the range (i-22.5, i+22.5]. For example, 70 lies in (67.5,
            // 112.5] and gives SizeNS, and 350 lies in the 360 range and gives SizeWE. Opposite
            // directions share a cursor.
            for (int i = 0; i <= 360; i += 45)
            {
                if (angle > i - 22.5 && angle <= i + 22.5)
                {
                    switch (i)
                    {
                        case 0: case 180: case 360:
                            return Cursors.SizeWE;
                        case 45: case 225:
                            return Cursors.SizeNESW;
                        case 90: case 270:
                            return Cursors.SizeNS;
                        case 135: case 315:
                            return Cursors.SizeNWSE;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates array points that define anchors that describe object frame
        /// </summary>
        /// <returns></returns>
        protected virtual Point[] CreateAnchors()
        {
            // Corners in the order top-left, top-right, bottom-right, bottom-left, taken from the
            // unrotated frame. Indices 0 and 2 are opposite corners, and ShiftPoint and Move
            // depend on that order.
            Point[] pnts = new Point[]
            {
                new Point(Margin.Left, Margin.Top),
                new Point(Margin.Left + Width, Margin.Top),
                new Point(Margin.Left + Width, Margin.Top + Height),
                new Point(Margin.Left, Margin.Top + Height),
            };

            return pnts;
        }

        /// <summary>
        /// Transforms points array applying transform and excluding existing object Rotate/FlipHoriz/FlipVert transformations
        /// </summary>
        /// <param name="transform"></param>
        /// <param name="pnts"></param>
        /// <param name="inverse"></param>
        private void TransformPointsInternal(GeneralTransform transform, Point[] pnts, bool inverse)
        {
            if (RenderTransform != null)
            {
                // RenderTransformOrigin times the sum of the opposite corners 0 and 2. With the
                // origin at 0.5 this is the rectangle's centre, for example (0.5*(10+110),
                // 0.5*(20+70)) = (60, 45).
                Point renderOrigin = new Point(RenderTransformOrigin.X * (pnts[0].X + pnts[2].X), RenderTransformOrigin.Y * (pnts[0].Y + pnts[2].Y));

                if (inverse)
                {
                    // Inverse undoes the rotation, so one method can map points in both
                    // directions.
                    transform = transform.Inverse;
                }

                for (int i = 0; i < pnts.Count(); i++)
                {
                    // Each point is moved so the origin sits at zero, then transformed, then moved
                    // back, so the rotation turns about the origin and not about (0,0). The whole
                    // step is skipped when this control's RenderTransform is null, even when a
                    // different transform is passed in.
                    pnts[i].Offset(-renderOrigin.X, -renderOrigin.Y);
                    pnts[i] = transform.Transform(pnts[i]);
                    pnts[i].Offset(renderOrigin.X, renderOrigin.Y);
                }
            }
        }

        /// <summary>
        /// Transforms points array applying transform and excluding existing object Rotate/FlipHoriz/FlipVert transformations
        /// </summary>
        /// <param name="pnts"></param>
        /// <param name="inverse"></param>
        protected virtual void TransformPoints(Point[] pnts, bool inverse)
        {
            TransformPointsInternal(RenderTransform, pnts, inverse);
        }

        protected virtual void ShiftPoint(int index, Point[] pnts, double shiftX, double shiftY, bool oneDimension, bool checkConstraints, bool snapToGrid = false)
        {
            // Clamping happens only when the caller asks for it and the control has
            // KeepInsideParent set.
            checkConstraints &= KeepInsideParent;

            int indexPrev = index - 1;
            if (indexPrev < 0)
            {
                // Neighbours of a corner wrap around the four anchors. Index 0 has previous
                // neighbour 3 and next neighbour 1, and index 3 has next neighbour 0.
                indexPrev = pnts.Count() + indexPrev;
            }
            int indexNext = (index + 1) % pnts.Count();
            // The opposite corner, two places away, is the fixed pivot of the resize. For example,
            // dragging 0 (top-left) keeps 2 (bottom-right) in place.
            int indexOpp = (index + 2) % pnts.Count();

            Size parentSize = new Size((Parent as FrameworkElement).ActualWidth, (Parent as FrameworkElement).ActualHeight);

            if (checkConstraints)
            {
                // Limits the shift so the dragged corner itself ends up inside [0, width] by [0,
                // height] of the parent.
                if (pnts[index].X + shiftX < 0)
                {
                    shiftX = -pnts[index].X;
                }
                if (pnts[index].X + shiftX > parentSize.Width)
                {
                    shiftX = parentSize.Width - pnts[index].X;
                }
                if (pnts[index].Y + shiftY < 0)
                {
                    shiftY = -pnts[index].Y;
                }
                if (pnts[index].Y + shiftY > parentSize.Height)
                {
                    shiftY = parentSize.Height - pnts[index].Y;
                }
            }

            // one dimensional shift to service object size changes
            if (oneDimension)
            {
                // Projects the shift onto the unit edge from this corner to its next neighbour, so
                // only one side length changes. For example, with no rotation, dragging corner 0
                // by (5, 7) keeps (5, 0).
                Vector sizeAxe = new Vector(pnts[indexNext].X - pnts[index].X, pnts[indexNext].Y - pnts[index].Y);

                sizeAxe.Normalize();

                Vector shift = Vector.Multiply(sizeAxe, Vector.Multiply(new Vector(shiftX, shiftY), sizeAxe));
                shiftX = shift.X;
                shiftY = shift.Y;
            }
            // one dimensional shift to keep aspect ratio
            else if (keepAspectRatio)
            {
                // Projects the shift onto the diagonal toward the opposite corner, so both sides
                // scale by the same factor. For example, a 200x100 frame dragged at corner 0 keeps
                // its 2:1 shape.
                Vector sizeAxe = new Vector(pnts[indexOpp].X - pnts[index].X, pnts[indexOpp].Y - pnts[index].Y);

                sizeAxe.Normalize();

                Vector shift = Vector.Multiply(sizeAxe, Vector.Multiply(new Vector(shiftX, shiftY), sizeAxe));
                shiftX = shift.X;
                shiftY = shift.Y;
            }

            // check against min size constraints
            double width = MinWidth, height = MinHeight;

            if (keepAspectRatio && !oneDimension)
            {
                // First calculate aspect ratio of designated size
                Vector widthHeight = new Vector(pnts[1].X - pnts[0].X, pnts[1].Y - pnts[0].Y);
                // The aspect ratio is the length of edge 0-1 over the length of edge 0-3, which is
                // width over height in the frame's own axes.
                double aspectRatio = widthHeight.Length;
                widthHeight = new Vector(pnts[3].X - pnts[0].X, pnts[3].Y - pnts[0].Y);
                aspectRatio /= widthHeight.Length;

                // Then calculate minimums based on aspect ratio
                if (height * aspectRatio < width)
                {
                    // Raises one minimum so that both minimums match the ratio. For example, with
                    // ratio 2, MinWidth 30 and MinHeight 10, 10*2 < 30 so height becomes 15; with
                    // MinWidth 20 instead, width becomes 10*2 = 20.
                    height = width / aspectRatio;
                }
                else
                {
                    width = height * aspectRatio;
                }
            }

            // calculate pivot direction
            if (index % 2 > 0)
            {
                // For odd corners, the edge toward the previous neighbour runs along the height
                // axis, so the minimums are swapped to match the here and there axes below.
                double tmp = width;
                width = height;
                height = tmp;
            }

            // Wanted position of the dragged corner measured from the fixed opposite corner.
            Vector p2pos = new Vector(pnts[index].X + shiftX - pnts[indexOpp].X, pnts[index].Y + shiftY - pnts[indexOpp].Y);

            Vector here = new Vector(pnts[indexPrev].X - pnts[indexOpp].X, pnts[indexPrev].Y - pnts[indexOpp].Y);
            here.Normalize();
            // Length along each edge axis is floored at the minimum. The corner can therefore
            // neither shrink the frame below MinWidth or MinHeight nor cross over the pivot,
            // because a negative projection also becomes the minimum.
            here = Vector.Multiply(Math.Max(width, Vector.Multiply(p2pos, here)), here);

            Vector there = new Vector(pnts[indexNext].X - pnts[indexOpp].X, pnts[indexNext].Y - pnts[indexOpp].Y);
            there.Normalize();
            there = Vector.Multiply(Math.Max(height, Vector.Multiply(p2pos, there)), there);

            // translate this points' X and Y into normalized axis vector projections
            p2pos = Vector.Add(here, there);
            // Turns the clamped position back into a shift relative to the corner's current place.
            shiftX = p2pos.X + pnts[indexOpp].X - pnts[index].X;
            shiftY = p2pos.Y + pnts[indexOpp].Y - pnts[index].Y;

            foreach (int ind in new int[] { indexPrev, indexNext })
            {
                // This vector is perpendicular to the edge joining the dragged corner and this
                // neighbour. Each neighbour takes only the part of the shift across their shared
                // edge. For example, with no rotation, dragging corner 0 by (5, 7) moves corner 1
                // by (0, 7) and corner 3 by (5, 0), so the frame stays a rectangle.
                Vector intoVector = new Vector(pnts[index].Y - pnts[ind].Y, pnts[ind].X - pnts[index].X);
                intoVector.Normalize();

                Vector shiftVector = new Vector(shiftX, shiftY);
                shiftVector = Vector.Multiply(Vector.Multiply(shiftVector, intoVector), intoVector);

                pnts[ind].Offset(shiftVector.X, shiftVector.Y);
            }

            // The dragged corner moves last, because the neighbour updates above measure from its
            // old position.
            pnts[index].Offset(shiftX, shiftY);

            // check constraints for all remaining (changed) points
            if (checkConstraints)
            {
                foreach (int ind in new int[] { indexPrev, indexNext })
                {
                    // The dragged corner was already clamped, but its neighbours can still be
                    // pushed out of the parent.
                    if (pnts[ind].X < 0 || pnts[ind].X > parentSize.Width || pnts[ind].Y < 0 || pnts[ind].Y > parentSize.Height)
                    {
                        shiftX = 0;
                        if (pnts[ind].X < 0)
                        {
                            shiftX = -pnts[ind].X;
                        }
                        if (pnts[ind].X > parentSize.Width)
                        {
                            shiftX = parentSize.Width - pnts[ind].X;
                        }

                        shiftY = 0;
                        if (pnts[ind].Y < 0)
                        {
                            shiftY = -pnts[ind].Y;
                        }
                        if (pnts[ind].Y > parentSize.Height)
                        {
                            shiftY = parentSize.Height - pnts[ind].Y;
                        }

                        // The correction is applied along the edge from the neighbour toward the
                        // pivot.
                        Vector intoVector = new Vector(pnts[indexOpp].X - pnts[ind].X, pnts[indexOpp].Y - pnts[ind].Y);
                        intoVector.Normalize();

                        Vector shiftVector = new Vector(shiftX, shiftY);

                        // this is to protect from Length == 0
                        double tmp = 1;
                        if (shiftVector.Length != 0)
                        {
                            // Dividing by the cosine between the edge and the wanted correction
                            // makes the move along the edge long enough that its part in the
                            // correction's direction equals the overshoot. For a zero correction
                            // the factor stays 1 and the move is zero.
                            tmp = Vector.Multiply(intoVector, Vector.Divide(shiftVector, shiftVector.Length));
                        }
                        intoVector = Vector.Multiply(shiftVector.Length / tmp, intoVector);

                        // Recurses for the neighbour with clamping switched off, so the recursion
                        // goes only one level deep.
                        ShiftPoint(ind, pnts, intoVector.X, intoVector.Y, false, false);
                    }
                }
            }
        }

        /// <summary>
        /// Shifts object anchors array taking into account parent size constraints
        /// </summary>
        /// <param name="pnts"></param>
        /// <param name="shiftX"></param>
        /// <param name="shiftY"></param>
        protected virtual void Shift(Point[] pnts, double shiftX, double shiftY, bool snapToGrid = false)
        {

            // Every anchor moves by the same offset. With KeepInsideParent off, nothing else
            // happens.
            for (int i = 0; i < pnts.Count(); i++)
            {
                pnts[i].Offset(shiftX, shiftY);
            }

            // if shift out of bounds, adjust shiftX and shiftY
            if (!KeepInsideParent)
            {
                return;
            }

            Size parentSize = new Size((Parent as FrameworkElement).ActualWidth, (Parent as FrameworkElement).ActualHeight);

            // minPt starts at (0, 0), so it only records overshoot past the left or top edge. For
            // example, X values from -30 to 170 push every point 30 to the right.
            Point minPt = new Point(0, 0);
            for (int i = 0; i < pnts.Count(); i++)
            {
                minPt = new Point(Math.Min(minPt.X, pnts[i].X), Math.Min(minPt.Y, pnts[i].Y));
            }
            for (int i = 0; i < pnts.Count(); i++)
            {
                pnts[i].Offset(-minPt.X, -minPt.Y);
            }

            // Then the frame is pulled back by any overshoot past the right or bottom edge. For
            // example, X from 700 to 900 in an 800-wide parent moves every point 100 to the left.
            Point maxPt = new Point(0, 0);
            for (int i = 0; i < pnts.Count(); i++)
            {
                maxPt = new Point(Math.Max(maxPt.X, pnts[i].X - parentSize.Width), Math.Max(maxPt.Y, pnts[i].Y - parentSize.Height));
            }
            for (int i = 0; i < pnts.Count(); i++)
            {
                pnts[i].Offset(-maxPt.X, -maxPt.Y);
            }

            // A frame larger than the parent still has negative coordinates after both passes.
            // Those corners are dragged inward, which resizes the frame instead of moving it.
            for (int i = 0; i < pnts.Count(); i++)
            {
                ShiftPoint(i, pnts, pnts[i].X < 0 ? -pnts[i].X : 0, pnts[i].Y < 0 ? -pnts[i].Y : 0, false, false);
            }
        }

        /// <summary>
        /// Checks rotation angle against pivot point position and movie size
        /// </summary>
        /// <param name="angle"></param>
        /// <param name="pnts"></param>
        /// <returns></returns>
        protected virtual double CheckAngle(double angle, Point[] pnts)
        {
            // uncontrolled
            if (!KeepInsideParent)
            {
                // Without bounds, the angle is only normalised and snapped.
                return NormalAngle(angle);
            }

            Size parentSize = new Size((Parent as FrameworkElement).ActualWidth, (Parent as FrameworkElement).ActualHeight);

            // no other transforms
            Point renderOrigin = new Point(RenderTransformOrigin.X * (pnts[0].X + pnts[2].X), RenderTransformOrigin.Y * (pnts[0].Y + pnts[2].Y));
            // Half the diagonal, which is the radius of the circle the corners follow while
            // rotating about the centre.
            double radius = new Vector(pnts[0].X - renderOrigin.X, pnts[0].Y - renderOrigin.Y).Length;

            RotateTransform t = new RotateTransform(angle);
            Point[] pnts2 = CreateAnchors();
            // Fresh unrotated anchors are rotated to the requested angle. The pnts argument
            // supplies only the centre and radius.
            TransformPointsInternal(t, pnts2, false);
            // Direction of the requested rotation relative to the current angle, used to step back
            // toward the current angle.
            int sign = Math.Sign(angle - (RenderTransform as RotateTransform).Angle);

            double safeAngle = 0;
            pnts = pnts2;
            // For each corner that crosses a parent side, the side line is intersected with the
            // rotation circle. The angle from that intersection to the corner is how far the
            // rotation overshoots. The largest such angle, never below 0, is kept.
            for (int i = 0; i < pnts.Count(); i++)
            {
                if (pnts[i].X < 0 || pnts[i].X > parentSize.Width)
                {
                    double x = (pnts[i].X < 0 ? 0 : parentSize.Width);
                    Point pnt1 = new Point(x, renderOrigin.Y - radius), pnt2 = new Point(x, renderOrigin.Y + radius);
                    Point p1 = new Point(), p2 = new Point();
                    PrideVex.BBUtils.FindLineCircleIntersections(renderOrigin.X, renderOrigin.Y, radius, pnt1, pnt2, out p1, out p2);

                    // select correct point
                    if (pnts[i].X < 0)
                    {
                        // Picks p2 from the intersections when the corner is past the left edge,
                        // and p1 when it is past the right edge.
                        p1 = p2;
                    }

                    // when rotating, point outside parent rect and circle with center renderOrigin and pass point are the same when width < height and vice versa
                    safeAngle = Math.Max(safeAngle, Vector.AngleBetween(new Vector(p1.X - renderOrigin.X, p1.Y - renderOrigin.Y),
                        new Vector(pnts[i].X - renderOrigin.X, pnts[i].Y - renderOrigin.Y)));
                }

                if (pnts[i].Y < 0 || pnts[i].Y > parentSize.Height)
                {
                    double y = pnts[i].Y < 0 ? 0 : parentSize.Height;
                    Point pnt1 = new Point(renderOrigin.X - radius, y), pnt2 = new Point(renderOrigin.X + radius, y);
                    Point p1 = new Point(), p2 = new Point();
                    PrideVex.BBUtils.FindLineCircleIntersections(renderOrigin.X, renderOrigin.Y, radius, pnt1, pnt2, out p1, out p2);

                    // select correct point
                    if (pnts[i].Y < 0)
                    {
                        p1 = p2;
                    }

                    // when rotating, point outside parent rect and circle with center renderOrigin and pass point are the same when width < height and vice versa
                    safeAngle = Math.Max(safeAngle, Vector.AngleBetween(new Vector(p1.X - renderOrigin.X, p1.Y - renderOrigin.Y),
                        new Vector(pnts[i].X - renderOrigin.X, pnts[i].Y - renderOrigin.Y)));

                }
            }

            // Steps the angle back by the overshoot, then checks the corners again at the new
            // angle.
            angle -= safeAngle * sign;
            angle = NormalAngle(angle);
            t = new RotateTransform(angle);
            pnts2 = CreateAnchors();
            TransformPointsInternal(t, pnts2, false);

            // check if inside parent rect
            for (int i = 0; i < pnts2.Count(); i++)
            {
                if (pnts2[i].X < 0 || pnts2[i].X > parentSize.Width || pnts2[i].Y < 0 || pnts2[i].Y > parentSize.Height)
                {
                    // If any corner is still outside, the rotation is refused and the current
                    // angle is kept.
                    return (RenderTransform as RotateTransform).Angle;
                }
            }

            return angle;
        }

        /// <summary>
        /// Sets object anchor properties
        /// </summary>
        /// <param name="props"></param>
        public virtual void SetProperties(MOVisualBase props)
        {
            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Enter");

            // Position is stored as the left and top of Margin. The right and bottom margins stay
            // 0.
            Margin = new Thickness(props.Origin.X, props.Origin.Y, 0, 0);

            Width = props.Size.Width;
            Height = props.Size.Height;

            ObjectOpacity = props.Opacity;

            ScaleX = props.FlipHoriz ? -1 : 1;
            ScaleY = props.FlipVert ? -1 : 1;

            // The angle is normalised into [0, 360) but not snapped. For example, -90 becomes 270.
            double angle = props.Angle % 360;
            if (angle < 0)
            {
                angle += 360;
            }
            (RenderTransform as RotateTransform).Angle = angle;

            BBLog.InfoD(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Checks whether object anchor props are different from existing movie object ( this - Movie Designer control, props - MovieObject )
        /// </summary>
        /// <param name="props"></param>
        /// <returns></returns>
        public virtual bool HasChanged(MOVisualBase props, out bool visualChanged)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            double angle = props.Angle % 360;
            if (angle < 0)
            {
                angle += 360;
            }

            // Sizes and angle are compared after rounding to 2 decimals, so 100.004 and 100.0
            // count as equal; opacity and flips are compared exactly. The incoming angle is
            // normalised the same way SetProperties does it. visualChanged leaves out position.
            visualChanged =
                Math.Round(props.Size.Width, 2) != Math.Round(Width, 2) ||
                Math.Round(props.Size.Height, 2) != Math.Round(Height, 2) ||
                props.Opacity != ObjectOpacity ||
                Math.Round((RenderTransform as RotateTransform).Angle, 2) != Math.Round(angle, 2) ||
                props.FlipHoriz != (ScaleX < 0) ||
                props.FlipVert != (ScaleY < 0);

            // The overall result also counts a change of origin, so a plain move makes it true
            // while visualChanged stays false.
            bool result = visualChanged || Math.Round(props.Origin.X, 2) != Math.Round(Margin.Left, 2) ||
                Math.Round(props.Origin.Y, 2) != Math.Round(Margin.Top, 2);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", result, visualChanged);

            return result;
        }

        /// <summary>
        /// Abstract method should be overriden in subclasses
        /// </summary>
        /// <returns></returns>
        public virtual MOVisualBase GetProperties()
        {
            return null;
        }

        /// <summary>
        /// Gets anchors and common properties form object (used in subclasses)
        /// </summary>
        /// <param name="props"></param>
        /// <returns></returns>
        public virtual bool GetProperties(MOVisualBase props, out bool visualChanged)
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // hasChanged checks for changes first ( to be able to check changes )
            bool result = HasChanged(props, out visualChanged);

            // Writes the control's frame back into props, reversing SetProperties field for field.
            props.Origin.X = Margin.Left;
            props.Origin.Y = Margin.Top;

            props.Size.Width = Width;
            props.Size.Height = Height;

            props.Opacity = ObjectOpacity;
            // The current rotation is written as it is. It lies in [0, 360) after SetProperties,
            // NormalAngle or CheckAngle.
            props.Angle = (RenderTransform as RotateTransform).Angle;
            props.FlipHoriz = (ScaleX < 0);
            props.FlipVert = (ScaleY < 0);

            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", result, visualChanged);

            return result;
        }

        public virtual void ResetPosition()
        {
            Size parentSize = new Size((Parent as FrameworkElement).ActualWidth, (Parent as FrameworkElement).ActualHeight);

            // Centres the frame in the parent and clears rotation. For example, a 200x100 frame in
            // an 800x600 parent gets margin (300, 250).
            Margin = new Thickness((parentSize.Width - Width) / 2D, (parentSize.Height - Height) / 2D, 0, 0);
            (RenderTransform as RotateTransform).Angle = 0;
        }

        public virtual void Move(Point offset)
        {
            // The anchors are shifted in the frame's own rotated space, then mapped back, so the
            // parent bounds are tested against the corners as they are drawn on screen.
            Point[] pnts = CreateAnchors();
            // put points in local coordinates
            TransformPoints(pnts, false);
            // shift
            Shift(pnts, offset.X, offset.Y);
            // back in world coordinates
            TransformPoints(pnts, true);

            Margin = new Thickness(pnts[0].X, pnts[0].Y, 0, 0);
            // Size is read from the opposite corners 0 and 2 and floored at MinWidth and
            // MinHeight.
            Width = Math.Max(pnts[2].X - pnts[0].X, MinWidth);
            Height = Math.Max(pnts[2].Y - pnts[0].Y, MinHeight);
        }

        // When current position in player changes (MOBaseControl is used for FMODisplayMO as movie objects we want to display)
        public virtual void CurrentPositionChanged()
        {
        }
    }
}

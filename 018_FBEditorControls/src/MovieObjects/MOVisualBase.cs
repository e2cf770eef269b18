/*
 * Base for movie objects that occupy a placed, rotated and flipped rectangle on the canvas.
 * GetTransform builds one transform from the public placement fields, and both GetBoundingPath and
 * GetRect apply it to the local rectangle from (0,0) to Size. GetBoundingPath caches the resulting
 * geometry along with the field values it was built from, so Contains can hit-test cheaply until a
 * placement field changes. SetDefault fills the placement from the owner's moCore corners, so
 * Owner must be set first.
 */
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;

namespace FBEditorControls.MovieObjects
{
    public class MOVisualBase : MOBase
    {
        public Point Origin;
        public Size Size;
        public double Angle;
        public double Opacity = 1.0f;
        public bool FlipVert;
        public bool FlipHoriz;

        /// <summary>
        /// The cache fields below are excluded from XML serialization; they only record the
        /// geometry last built and the placement it was built from.
        /// </summary>
        [XmlIgnore]
        protected Geometry _BoundingPathGeom = null;
        [XmlIgnore]
        protected Point _LastOrigin;
        [XmlIgnore]
        protected Size _LastSize;
        [XmlIgnore]
        protected double _LastAngle;
        [XmlIgnore]
        protected bool _LastFlipVert;
        [XmlIgnore]
        protected bool _LastFlipHoriz;

        protected virtual Geometry GetBoundingPath()
        {
            // The cached geometry is reused while Origin, Size, Angle and the flip flags equal the
            // values it was last built from.
            if (_BoundingPathGeom != null && _LastOrigin == Origin && _LastSize == Size && _LastAngle == Angle
                && _LastFlipVert == FlipVert && _LastFlipHoriz == FlipHoriz)
            {
                return _BoundingPathGeom;
            }

            // The figure is built in local coordinates with (0,0) at the top-left; all placement
            // comes from the transform assigned afterwards.
            StreamGeometry sgeom = new StreamGeometry();
            using (var ctx = sgeom.Open())
            {
                // The figure is filled and closed, so FillContains in Contains counts interior
                // points and not just the outline.
                ctx.BeginFigure(new Point(0, 0), true /* is filled */, true /* is closed */);

                ctx.LineTo(new Point(Size.Width, 0), false, false);
                ctx.LineTo(new Point(Size.Width, Size.Height), false, false);

                ctx.LineTo(new Point(0, Size.Height), false, false);
            }

            sgeom.Transform = GetTransform();
            // Freezing makes the cached geometry immutable, so it cannot drift from the recorded
            // inputs.
            sgeom.Freeze();
            _BoundingPathGeom = sgeom;

            // Recording these inputs lets the check at the top reuse this geometry. Opacity is not
            // recorded because it does not change the shape.
            _LastOrigin = Origin;
            _LastSize = Size;
            _LastAngle = Angle;
            _LastFlipVert = FlipVert;
            _LastFlipHoriz = FlipHoriz;

            return _BoundingPathGeom;
        }

        public virtual bool Contains(Point pnt)
        {
            return GetBoundingPath().FillContains(pnt);
        }

        public virtual Cursor GetCursor()
        {
            return Cursors.Hand;
        }

        public override void SetDefault()
        {
            base.SetDefault();

            // Owner and its moCore must be set before this call. For example, LeftTop (10,20) and
            // RightBottom (110,70) give Origin (10,20) and Size 100x50. A RightBottom left of or
            // above LeftTop gives a negative side, which the Size constructor rejects with
            // ArgumentException.
            this.Origin = this.Owner.moCore.LeftTop;
            this.Size = new Size(this.Owner.moCore.RightBottom.X - this.Owner.moCore.LeftTop.X,
                this.Owner.moCore.RightBottom.Y - this.Owner.moCore.LeftTop.Y);

            this.Angle = 0;
            this.FlipVert = false;
            this.FlipHoriz = false;
            this.Opacity = 1.0f;
        }

        protected virtual Transform GetTransform()
        {
            // The children apply in order: a scale about (0,0), then a rotation by Angle degrees
            // about the rectangle's centre, then a move by Origin. For example, Size 100x50, Angle
            // 0 and Origin (10,20) map local (100,50) to (110,70).
            TransformGroup tfmGr = new TransformGroup();
            tfmGr.Children.Add(new ScaleTransform(this.FlipVert ? -1 : 1, this.FlipHoriz ? -1 : 1));
            tfmGr.Children.Add(new RotateTransform(this.Angle, this.Size.Width / 2, this.Size.Height / 2));
            tfmGr.Children.Add(new TranslateTransform(this.Origin.X, this.Origin.Y));
            tfmGr.Freeze();
            return tfmGr;
        }

        // Return TopLeft, TopRight, BottomRight, BottomLeft coordinates of underlying movie object
        // in canvas coordinates, with flip, rotation and position of the object applied
        public void GetRect(out Point LeftTop, out Point RightTop, out Point RightBottom, out Point LeftBottom)
        {
            // The transform is built fresh rather than taken from the cached geometry, so the
            // corners always reflect the current field values.
            Transform transform = GetTransform();
            LeftTop = transform.Transform(new Point(0, 0));
            RightTop = transform.Transform(new Point(Size.Width, 0));
            RightBottom = transform.Transform(new Point(Size.Width, Size.Height));
            LeftBottom = transform.Transform(new Point(0, Size.Height));
        }
    }
}

/*
 * Builds a frozen rounded-rectangle clip geometry from a width, a height and a CornerRadius
 * supplied by a multi-binding. Convert checks the three inputs, clamps each corner radius to half
 * the width and half the height, then traces one closed figure clockwise. The figure starts just
 * right of the top-left corner, runs along each edge and draws an elliptical arc at every corner
 * whose radius is positive. ConvertBack is not supported.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using System.Globalization;

namespace NorvoFen
{
    public class BorderClipConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The binding order is fixed: values[0] is the width, values[1] the height and
            // values[2] the CornerRadius. Any other count or type yields UnsetValue, so the target
            // keeps its fallback.
            if (values.Length != 3 ||
                !(values[0] is double) ||
                !(values[1] is double) ||
                !(values[2] is CornerRadius))
                return DependencyProperty.UnsetValue;

            double width = (double)values[0];
            double height = (double)values[1];

            //We can't make a geometry with empty values,
            //absorb this bogus error quietly.
            if (width < double.Epsilon || height < double.Epsilon)
                return Geometry.Empty;

            CornerRadius radii = (CornerRadius)values[2];

            Geometry clip = new StreamGeometry();

            double topLeftWidth;
            double topLeftHeight;
            double topRightWidth;
            double topRightHeight;
            double bottomLeftWidth;
            double bottomLeftHeight;
            double bottomRightWidth;
            double bottomRightHeight;

            using (StreamGeometryContext ctx = (clip as StreamGeometry).Open())
            {
                double x;
                double y;

                // Clamping keeps opposite arcs from overlapping, and a corner becomes elliptical
                // when one side is short: width 100, height 20 and radius 15 give a top-left arc
                // 15 wide and 10 tall.
                topLeftWidth = Math.Min(radii.TopLeft, width / 2);
                topLeftHeight = Math.Min(radii.TopLeft, height / 2);

                topRightWidth = Math.Min(radii.TopRight, width / 2);
                topRightHeight = Math.Min(radii.TopRight, height / 2);

                bottomLeftWidth = Math.Min(radii.BottomLeft, width / 2);
                bottomLeftHeight = Math.Min(radii.BottomLeft, height / 2);

                bottomRightWidth = Math.Min(radii.BottomRight, width / 2);
                bottomRightHeight = Math.Min(radii.BottomRight, height / 2);

                //Initial Arc Value
                //Offset due to TopLeft arc
                x = topLeftWidth;
                y = 0;

                // The figure is filled and closed, so the final arc ends back at this start point
                // and the shape needs no closing line.
                ctx.BeginFigure(new Point(x, y), true, true);                

                //Top line
                x = width - topRightWidth;
                // Segments are added unstroked, so the geometry describes an area rather than a
                // visible outline.
                ctx.LineTo(new Point(x, y), false, true);

                //Right Top Arc
                x = width;
                y = topRightHeight;

                // A zero radius skips the arc, and its clamped sizes are then zero too, so the
                // next line starts from the exact corner.
                if (radii.TopRight > 0)
                    ctx.ArcTo(new Point(x, y), new Size(topRightWidth, topRightHeight), 0, false, SweepDirection.Clockwise, false, true);

                //Right line
                y = height - bottomRightHeight;
                ctx.LineTo(new Point(x, y), false, true);
                
                //Right Bottom Arc
                x = width - bottomRightWidth;
                y = height;

                if (radii.BottomRight > 0)
                    ctx.ArcTo(new Point(x, y), new Size(bottomRightWidth, bottomRightHeight), 0, false, SweepDirection.Clockwise, false, true);

                //Bottom line
                x = bottomLeftWidth;
                ctx.LineTo(new Point(x, y), false, true);

                //Left Bottom Arc
                x = 0;
                y = height - bottomLeftHeight;

                if (radii.BottomLeft > 0)
                    ctx.ArcTo(new Point(x, y), new Size(bottomLeftWidth, bottomLeftHeight), 0, false, SweepDirection.Clockwise, false, true);

                //Left Line
                y = topLeftHeight;
                ctx.LineTo(new Point(x, y), false, true);

                //Left Top Arc
                x = topLeftWidth;
                y = 0;

                if (radii.TopLeft > 0)
                    ctx.ArcTo(new Point(x, y), new Size(topLeftWidth, topLeftHeight), 0, false, SweepDirection.Clockwise, false, true);
            }

            // Freezing makes the geometry immutable, which lets WPF share it and use it from other
            // threads.
            clip.Freeze();

            return clip;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

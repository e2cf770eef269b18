// Stands in for the maker's FBThirdPartyToolkit.BBSVGImage: shows an SVG document read from a stream,
// stretched uniformly into the element. Plain renderer: path, rect, circle, ellipse, line,
// polyline and polygon with fill, stroke and stroke-width (attributes or style, inherited from
// groups); transforms, gradients and text are not drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace FBThirdPartyToolkit
{
    public class BBSVGImage : FrameworkElement
    {
        public static readonly DependencyProperty StreamSourceProperty =
            DependencyProperty.Register("StreamSource", typeof(Stream), typeof(BBSVGImage), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure, (d, e) => ((BBSVGImage)d).ReRenderSvg()));

        /// <summary>When set, every filled or stroked shape is drawn in this colour.</summary>
        public static readonly DependencyProperty OverrideColorProperty =
            DependencyProperty.Register("OverrideColor", typeof(Color?), typeof(BBSVGImage), new FrameworkPropertyMetadata(null, (d, e) => ((BBSVGImage)d).ReRenderSvg()));

        public Stream StreamSource
        {
            get { return (Stream)GetValue(StreamSourceProperty); }
            set { SetValue(StreamSourceProperty, value); }
        }

        public Color? OverrideColor
        {
            get { return (Color?)GetValue(OverrideColorProperty); }
            set { SetValue(OverrideColorProperty, value); }
        }

        private DrawingGroup drawing;

        /// <summary>Size of the document (its viewBox, else width and height).</summary>
        public Size DrawingSize { get; private set; }

        /// <summary>Reads the document again from StreamSource with the current properties.</summary>
        public void ReRenderSvg()
        {
            drawing = null;
            DrawingSize = new Size();
            Stream stream = StreamSource;
            if (stream != null)
            {
                if (stream.CanSeek)
                    stream.Position = 0;
                XElement root = XDocument.Load(stream).Root;
                double[] viewBox = Numbers((string)root.Attribute("viewBox"));
                double width = Length((string)root.Attribute("width")), height = Length((string)root.Attribute("height"));
                Rect box = viewBox.Length == 4 ? new Rect(viewBox[0], viewBox[1], viewBox[2], viewBox[3]) : new Rect(0, 0, width, height);
                drawing = new DrawingGroup();
                Draw(root, new Dictionary<string, string>(), drawing);
                drawing.Transform = new TranslateTransform(-box.X, -box.Y);
                DrawingSize = box.Size;
            }
            InvalidateMeasure();
            InvalidateVisual();
        }

        private void Draw(XElement element, Dictionary<string, string> inherited, DrawingGroup group)
        {
            var style = new Dictionary<string, string>(inherited);
            foreach (var attr in element.Attributes())
                style[attr.Name.LocalName] = attr.Value;
            foreach (var part in ((string)element.Attribute("style") ?? "").Split(';').Select(x => x.Split(':')).Where(x => x.Length == 2))
                style[part[0].Trim()] = part[1].Trim();

            Geometry geometry = null;
            double[] p;
            switch (element.Name.LocalName)
            {
                case "path":
                    geometry = Geometry.Parse("F" + (Get(style, "fill-rule") == "evenodd" ? "0 " : "1 ") + Get(style, "d"));
                    break;
                case "rect":
                    double rx = Length(Get(style, "rx")), ry = Length(Get(style, "ry"));
                    geometry = new RectangleGeometry(new Rect(Length(Get(style, "x")), Length(Get(style, "y")), Length(Get(style, "width")), Length(Get(style, "height"))), rx > 0 ? rx : ry, ry > 0 ? ry : rx);
                    break;
                case "circle":
                    geometry = new EllipseGeometry(new Point(Length(Get(style, "cx")), Length(Get(style, "cy"))), Length(Get(style, "r")), Length(Get(style, "r")));
                    break;
                case "ellipse":
                    geometry = new EllipseGeometry(new Point(Length(Get(style, "cx")), Length(Get(style, "cy"))), Length(Get(style, "rx")), Length(Get(style, "ry")));
                    break;
                case "line":
                    geometry = new LineGeometry(new Point(Length(Get(style, "x1")), Length(Get(style, "y1"))), new Point(Length(Get(style, "x2")), Length(Get(style, "y2"))));
                    break;
                case "polyline":
                case "polygon":
                    p = Numbers(Get(style, "points"));
                    if (p.Length >= 4)
                    {
                        var figure = new PathFigure { StartPoint = new Point(p[0], p[1]), IsClosed = element.Name.LocalName == "polygon" };
                        for (int i = 2; i + 1 < p.Length; i += 2)
                            figure.Segments.Add(new LineSegment(new Point(p[i], p[i + 1]), true));
                        geometry = new PathGeometry(new[] { figure }) { FillRule = FillRule.Nonzero };
                    }
                    break;
                case "defs":
                case "title":
                case "desc":
                case "style":
                    return;
            }

            if (geometry != null)
            {
                Brush fill = Paint(Get(style, "fill") ?? "black");
                Brush stroke = Paint(Get(style, "stroke"));
                group.Children.Add(new GeometryDrawing(fill, stroke != null ? new Pen(stroke, Length(Get(style, "stroke-width") ?? "1")) : null, geometry));
            }

            // Only presentation attributes pass on to children.
            style.Remove("d"); style.Remove("style"); style.Remove("points");
            foreach (var child in element.Elements())
                Draw(child, style, group);
        }

        private Brush Paint(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "none" || value.StartsWith("url("))
                return null;
            return new SolidColorBrush(OverrideColor ?? (Color)ColorConverter.ConvertFromString(value));
        }

        private static string Get(Dictionary<string, string> style, string name)
        {
            return style.TryGetValue(name, out string value) ? value : null;
        }

        private static double Length(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : double.Parse(value.Replace("px", ""), CultureInfo.InvariantCulture);
        }

        private static double[] Numbers(string value)
        {
            return (value ?? "").Split(new[] { ' ', ',', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }

        private Size Fit(Size available)
        {
            if (drawing == null || DrawingSize.Width <= 0 || DrawingSize.Height <= 0)
                return new Size(0, 0);
            double scale = Math.Min(available.Width / DrawingSize.Width, available.Height / DrawingSize.Height);
            if (double.IsInfinity(scale))
                scale = 1;
            return new Size(DrawingSize.Width * scale, DrawingSize.Height * scale);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return Fit(availableSize);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Size size = Fit(RenderSize);
            if (size.Width <= 0)
                return;
            // Centred like an Image with uniform stretch.
            dc.PushTransform(new TranslateTransform((RenderSize.Width - size.Width) / 2, (RenderSize.Height - size.Height) / 2));
            dc.PushTransform(new ScaleTransform(size.Width / DrawingSize.Width, size.Height / DrawingSize.Height));
            dc.DrawDrawing(drawing);
            dc.Pop();
            dc.Pop();
        }
    }
}

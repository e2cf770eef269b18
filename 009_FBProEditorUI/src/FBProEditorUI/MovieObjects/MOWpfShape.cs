/*
 * Vector shape object (frame, oval or line) that holds stroke color, stroke width and corner
 * radius, and rasterizes itself to a bitmap. The stroke color is kept twice: a string that is
 * serialized, and a lazily built BBColor for editing. The two stay in step through the
 * StrokeColorStored setter and a PropertyChanged handler on the BBColor. For lines, the box height
 * follows the stroke width, so changing StrokeWidth also reshapes the box through UpdateLineSize.
 * RenderToImage draws the shape at up to twice its size and records the bitmap bounds in CropRect
 * and MaxCropRect.
 */
using PrideVex;
using BBLogLibraryCore;
using FBThirdPartyToolkit;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
    public class MOWpfShape : MOVisualBase
    {
        MOWpfShapeType _ShapeType;
        string _StrokeColorStored = null;
        /// <summary>
        /// Built from _StrokeColorStored on first access to StrokeColor, not when it is
        /// deserialized.
        /// </summary>
        BBColor _StrokeColor = null;
        double _StrokeWidth;
        double _CornerRadiusNum;

        public MOWpfShapeType ShapeType
        {
            get { return _ShapeType; }
            set { SetProperty<MOWpfShapeType>(ref _ShapeType, value); }
        }

        public string StrokeColorStored
        {
            get
            {
                return _StrokeColorStored;
            }
            set
            {
                // Pushes the new string into the BBColor. Its AlphaColor change comes back through
                // Color_PropertyChanged as a write of the same string, which SetProperty does not
                // report as a change.
                if (SetProperty<string>(ref _StrokeColorStored, value))
                    StrokeColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
            }
        }
        [JsonIgnore]
        public BBColor StrokeColor
        {
            get
            {
                if (_StrokeColor == null)
                {
                    _StrokeColor = BBColor.ColorFromString(_StrokeColorStored);
                    _StrokeColor.PropertyChanged += Color_PropertyChanged;
                }
                return _StrokeColor;
            }
        }
        void Color_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AlphaColor")
            {
                BBColor color = sender as BBColor;
                // Only the current BBColor may write back, so a handler left on an older instance,
                // such as one dropped by Clone, has no effect.
                if (color == _StrokeColor)
                    StrokeColorStored = color.ToString();
            }
        }

        public double StrokeWidth
        {
            get { return _StrokeWidth; }
            set {
                // UpdateLineSize runs before the field is stored, so it gets the new width as a
                // parameter rather than reading StrokeWidth.
                if (_StrokeWidth != value)
                    UpdateLineSize(value);
                SetProperty<double>(ref _StrokeWidth, value); }
        }
        [JsonIgnore]
        public double StrokeWidthMin => 1;
        [JsonIgnore]
        public double StrokeWidthMax => 100;
        [JsonIgnore]
        public double StrokeWidthSmallChange => 1;
        [JsonIgnore]
        public double StrokeWidthLargeChange => 10;

        public double CornerRadiusNum
        {
            get { return _CornerRadiusNum; }
            set { SetProperty<double>(ref _CornerRadiusNum, value); }
        }

        public override object Clone()
        {
            MOWpfShape shape = base.Clone() as MOWpfShape;
            // Dropping the reference makes the clone build its own BBColor from its stored string
            // on next access, with its own handler attached.
            shape._StrokeColor = null;
            shape.OnPropertyChanged("StrokeColor");
            return shape;
        }

        public override void SetDefault()
        {
            base.SetDefault();
            SubType = MovieObjectUISubType.WPFShape;
            ShapeType = MOWpfShapeType.Frame;
            StrokeColorStored = "#FF202020";
            StrokeWidth = 2;
            CornerRadiusNum = 0;
        }

        /// <summary>
        /// Fits the requested size to the shape kind. Frame: 2:1 inside the box, so 400x100 gives
        /// 200x100 and 300x200 gives 300x150. Oval: a square of the shorter side. Line: the width
        /// is kept and the height becomes the stroke width, at least 4.
        /// </summary>
        public void UpdateDefaultSize(Size size)
        {
            switch (ShapeType)
            {
                case MOWpfShapeType.Frame:
                    if (size.Height < size.Width / 2)
                        size.Width = size.Height * 2;
                    else
                        size.Height = size.Width / 2;
                    break;
                case MOWpfShapeType.Oval:
                    size.Width = size.Height = Math.Min(size.Width, size.Height);
                    break;
                case MOWpfShapeType.Line:
                    size.Height = Math.Max(StrokeWidth, 4);
                    break;
            }
            Size = size;
        }

        public void UpdateLineSize(double newStrokeWidth)
        {
            if (ShapeType == MOWpfShapeType.Line)
            {
                // Keeps the vertical center fixed. With Origin.Y 10 and Height 4 (center 12), a
                // new width of 10 gives Height 10 and Origin.Y 7.
                double r = Origin.Y + (Size.Height / 2);
                Size = new Size(Size.Width, Math.Max(newStrokeWidth, 4));
                Origin = new Point(Origin.X, r - (Size.Height / 2));
            }
        }

        public BitmapSource RenderToImage()
        {
            BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");
            double scale = 2;
            // The default scale is 2, lowered so neither scaled side exceeds 4096. A 3000-wide
            // shape gets a scale of about 1.365.
            scale = Math.Min(Math.Min(4096 / Size.Width, 4096 / Size.Height), scale);
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Geometry geo = null;
                Pen pen = new Pen(StrokeColor.AlphaColorBrush, StrokeWidth * scale);
                // The inset comes from half the scaled stroke, capped at the shape size. With
                // StrokeWidth 2 and scale 2, the value is 2, so the rect starts at (1,1) and is 2
                // smaller in each dimension, before the geometry transform scales it.
                double halfStrokeWidth = Math.Min(StrokeWidth / 2 * scale, Size.Width);
                double halfStrokeHeight = Math.Min(StrokeWidth / 2 * scale, Size.Height);
                Rect rect = new Rect(halfStrokeWidth / 2, halfStrokeHeight / 2, Size.Width - halfStrokeWidth, Size.Height - halfStrokeHeight);
                switch (ShapeType)
                {
                    case MOWpfShapeType.Frame:
                        double wh = Math.Min(Size.Width, Size.Height);
                        // CornerRadiusNum is a fraction of half the shorter side, so 1 rounds the
                        // short ends fully and 0 gives square corners.
                        double cornerRadius = (CornerRadiusNum * wh / 2);
                        geo = new RectangleGeometry(rect, cornerRadius, cornerRadius);
                        break;
                    case MOWpfShapeType.Oval:
                        geo = new EllipseGeometry(rect);
                        break;
                    case MOWpfShapeType.Line:
                        // The line runs along the vertical middle of the box with round caps. Its
                        // thickness comes only from the pen.
                        geo = new LineGeometry(new Point(rect.Left, Size.Height / 2), new Point(rect.Right, Size.Height / 2));
                        pen.StartLineCap = pen.EndLineCap = PenLineCap.Round;
                        break;
                }
                if (geo != null)
                {
                    geo.Transform = new ScaleTransform(scale, scale);
                    dc.DrawDrawing(new GeometryDrawing(null, pen, geo));
                }
            }
            double width = Size.Width * scale;
            double height = Size.Height * scale;
            int w = (int)Math.Ceiling(width);
            int h = (int)Math.Ceiling(height);
            // The bitmap is the scaled size rounded up, at 96 DPI. It is then converted from
            // premultiplied Pbgra32 to Bgra32 and frozen, so it can no longer be changed and can
            // be used from other threads.
            RenderTargetBitmap resizedImage = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            resizedImage.Render(visual);
            FormatConvertedBitmap bitmapImage = new FormatConvertedBitmap(resizedImage, PixelFormats.Bgra32, null, 0);
            bitmapImage.Freeze();

            // Side effect: the crop bounds are reset to the full scaled bitmap, in scaled pixel
            // units.
            CropRect = MaxCropRect = new Rect(0, 0, width, height);
            BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
            return bitmapImage;
        }

        public override void UpdateProperties()
        {
            base.UpdateProperties();
        }

    }
}

using BBLogLibraryCore;
using FBThirdPartyToolkit;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FBProEditorUI.MovieObjects
{
	public partial class MOSvg
	{
		/// <summary>
		/// Renders like RenderToImageNormal (which also sets the size and crop rectangles), but scales the
		/// graphic's geometry instead of the drawing, so every stroke is StrokeWidth wide (in object units)
		/// whatever the object's size.
		/// </summary>
		BitmapSource RenderToImageFixedStrokeWidth(bool updateSize, double renderScale = 2.0)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			BitmapSource normal = RenderToImageNormal(updateSize, renderScale);

			Grid grid = new Grid() { UseLayoutRounding = false, SnapsToDevicePixels = false, DataContext = this, Width = Size.Width, Height = Size.Height };
			BBSVGImage image = new BBSVGImage() { Style = Application.Current.Resources["FBMOSvg_Image"] as Style };
			grid.Children.Add(image);
			PrideVex.BBUtils.UpdateWPFContolActualSize(grid);
			image.ReRenderSvg();
			PrideVex.BBUtils.UpdateWPFContolActualSize(grid);

			// The drawing as laid out in the grid: the placement and fit transforms of its groups are
			// folded into one geometry transform, so that they no longer widen the pens.
			DrawingGroup drawing = VisualTreeHelper.GetDrawing(image)?.Clone();
			if (drawing == null || grid.ActualWidth <= 0)
			{
				BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit, nothing drawn");
				return normal;
			}
			double scale = normal.PixelWidth / grid.ActualWidth;
			Matrix m = drawing.Transform?.Value ?? Matrix.Identity;
			drawing.Transform = null;
			while (drawing.Children.Count == 1 && drawing.Children[0] is DrawingGroup inner)
			{
				m = (inner.Transform?.Value ?? Matrix.Identity) * m;
				inner.Transform = null;
				drawing = inner;
			}
			m.Scale(scale, scale);
			UpdateDrawingGroup(drawing, new MatrixTransform(m), new Pen(Color.AlphaColorBrush, StrokeWidth * scale));

			DrawingVisual v = new DrawingVisual();
			using (DrawingContext dc = v.RenderOpen())
			{
				dc.DrawDrawing(drawing);
			}
			var bmp = new RenderTargetBitmap(normal.PixelWidth, normal.PixelHeight, 96, 96, PixelFormats.Pbgra32);
			bmp.Render(v);

			var result = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
			result.Freeze();

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

			return result;
		}
	}
}

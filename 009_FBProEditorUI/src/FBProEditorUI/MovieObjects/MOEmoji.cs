/*
 * An emoji text object that turns itself into a bitmap. An off-screen WPF tree holds an Emoji.Wpf
 * TextBlock styled by the "FBMOEmoji_Text" resource, with this object as its data context. When
 * asked, rendering first fits Size to the measured aspect ratio and scales the font to match. It
 * then draws at up to twice the size, capped at 4096 pixels per side, and resets both crop
 * rectangles to the full image. Scale also shrinks or grows FontSize along with the base scaling.
 */
using PrideVex;
using FBProEditorUI.Data;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Emoji.Wpf;
using Newtonsoft.Json;
using System.Windows.Media.Effects;

namespace FBProEditorUI.MovieObjects
{
    public class MOEmoji : MOVisualBase
    {
        #region Properties

        private string _Text;
        public string Text { get { return _Text; } set { SetProperty(ref _Text, value); } }

		private double _FontSize;
		public double FontSize { get { return _FontSize; } set { SetProperty(ref _FontSize, value); } }

		#endregion

		#region Create

		public override void SetDefault()
		{
			base.SetDefault();
			SubType = MovieObjectUISubType.Emoji;
			FontSize = 52;
		}

		#endregion

		#region Update

		public BitmapSource RenderToImage(bool updateSize)
		{
			BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Prepare

            var cv = new ContainerVisual();

			var grid = new Grid();
			grid.UseLayoutRounding = false;
            grid.SnapsToDevicePixels = false;

            // The style's bindings resolve against this object, so the rendered text follows its
            // current properties.
            grid.DataContext = this;
			var tb = new Emoji.Wpf.TextBlock();
            grid.Children.Add(tb);
            cv.Children.Add(grid);
			tb.Style = Application.Current.Resources["FBMOEmoji_Text"] as Style;

            // Update size

            BBUtils.UpdateWPFContolActualSize(grid);
            // Example: Size 200x100 (ratio 2) and a measured grid of 50x50 (ratio 1). The ratio is
            // not greater, so the width becomes 100*1 and Size becomes 100x100. Scale then gets
            // 100/50 = 2, doubling FontSize. After re-measuring, Size takes the ceiling of the new
            // grid size.
            if (updateSize)
            {
                // Update values if downsized
                var size = this.Size;
                var imgRatio = grid.ActualWidth / grid.ActualHeight;
                if (imgRatio > Size.Width / Size.Height)
                    size.Height = size.Width / imgRatio;
                else
                    size.Width = size.Height * imgRatio;
                Size = size;
                Scale(null, Size.Width / grid.ActualWidth);
                BBUtils.UpdateWPFContolActualSize(tb);
                BBUtils.UpdateWPFContolActualSize(grid);
                Size = new Size(Math.Ceiling(grid.ActualWidth), Math.Ceiling(grid.ActualHeight));
			}

			// Create image

			// Scale
            var scale = 2.0;
            // Keeps each side of the bitmap at no more than 4096 pixels. For a grid 3000 wide,
            // 4096/3000 ≈ 1.37 replaces 2.
            scale = Math.Min(Math.Min(4096 / grid.ActualWidth, 4096 / grid.ActualHeight), scale); // limit max size for .NET Framework bug
            cv.Transform = new ScaleTransform(scale, scale);

            // Create bitmaps

            var width = grid.ActualWidth * scale;
            var height = grid.ActualHeight * scale;
			// Renders at 96 DPI into premultiplied Pbgra32, then converts to straight-alpha
			// Bgra32. Freeze makes the result read-only and usable from other threads.
			var rtb = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
			rtb.Render(cv);
            var ret = new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0);
            ret.Freeze();

            {
                Rect rect = new Rect(0, 0, width, height);
                // Both crop rectangles cover the whole scaled image, so any earlier crop is
                // discarded on each render.
                MaxCropRect = rect;
                CropRect = rect;

                BBLogLibraryCore.BBLog.Info(MethodBase.GetCurrentMethod(), "Exit");
                return ret;
			}
		}

		#endregion

		#region Events

		public override void UpdateProperties()
		{
			base.UpdateProperties();
		}

		public override void Scale(double? timePos, double scale)
		{
			base.Scale(timePos, scale);
			// The font size is floored and never falls below 1. For example, 52*0.5 gives 26, and
			// 3*0.3 = 0.9 floors to 0, which becomes 1.
			FontSize = Math.Max(1, Math.Floor(FontSize * scale));
		}

        #endregion
    }
}

/*
 * Holds an SVG movie object's markup, colour override and stroke settings, and renders it to a
 * bitmap through an off-screen WPF tree. The markup is kept as a string and handed to bindings as
 * a lazily rebuilt stream, which is dropped when the markup changes or the override is switched
 * off. The colour lives twice, as the ColorStored string that JSON keeps and as a lazily created
 * BBColor, and each writes into the other when it changes. FixedStrokeWidth picks the renderer;
 * the normal one can also refit Size to the drawing's aspect ratio.
 */
using PrideVex;
using FBProEditorUI.Data;
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Linq;
using FBThirdPartyToolkit;
using BBLogLibraryCore;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
	public partial class MOSvg : MOVisualBase
	{
		private string _TemplateId;

		private string _Data;
		private Stream _DataStream = null;

		private bool _UseOverrideColor;
		private bool _FixedStrokeWidth;
		private string _ColorStored;
		private BBColor _Color;
		private double _StrokeWidth;

		public string TemplateId
		{
			get { return _TemplateId; }
			set
			{
				if (SetProperty(ref _TemplateId, value))
				{
					OnPropertyChanged("Template");
				}
			}
		}

		/// <summary>
		/// Resolved by id from the owner's graphics library on every read; null without an owner or
		/// a match.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		public GraphicsItem Template
		{
			get
			{
				var owner = Owner;
				if (owner == null)
					return null;
				return owner.moManager.MainParams.GraphicsLibrary.Graphics.
					FirstOrDefault(x => x.Id == TemplateId);
			}
		}

		public string Data
		{
			get { return _Data; }
			set
			{
				if (SetProperty(ref _Data, value))
				{
					ResetDataStream();
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public Stream DataStream
		{
			get 
			{
				// Stream is created on demand. It allows us to change data and forget about stream
				if (_DataStream == null && !string.IsNullOrEmpty(_Data))
				{
					// The writer is left open because disposing a StreamWriter would also close
					// the MemoryStream; rewinding to 0 lets the reader start at the first
					// character.
					_DataStream = new MemoryStream();
					var writer = new StreamWriter(_DataStream);
					writer.Write(_Data);
					writer.Flush();
					_DataStream.Position = 0;
				}
				return _DataStream; 
			}
		}

		private void ResetDataStream()
		{
			_DataStream = null;
			OnPropertyChanged("DataStream");
		}

		public bool UseOverrideColor
		{
			get { return _UseOverrideColor; }
			set
			{
				if (SetProperty(ref _UseOverrideColor, value))
				{
					OnPropertyChanged("OverrideColor");
					if (!_UseOverrideColor)
					{
						ResetDataStream();
					}
				}
			}
		}

		public bool FixedStrokeWidth
		{
			get { return _FixedStrokeWidth; }
			set
			{
				SetProperty(ref _FixedStrokeWidth, value);
			}
		}

		public string ColorStored
		{
			get { return _ColorStored; }
			set
			{
				if (SetProperty(ref _ColorStored, value))
				{
					// Throws on text ColorConverter cannot parse; setting AlphaColor fires
					// Color_PropertyChanged, which writes ColorStored back and re-enters this
					// setter.
					Color.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
					OnPropertyChanged("OverrideColor");
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public Color? OverrideColor
		{
			get
			{
				if (UseOverrideColor)
				{
					return Color.AlphaColor;
				}
				else
					return null;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public BBColor Color
		{
			get
			{
				if (_Color == null)
				{
					// Built from the stored string on first access and subscribed once, so later
					// AlphaColor edits flow back into ColorStored.
					_Color = BBColor.ColorFromString(_ColorStored);
					_Color.PropertyChanged += Color_PropertyChanged;
				}
				return _Color;
			}
		}

		private void Color_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "AlphaColor")
			{
				var c = sender as BBColor;
				if (c == _Color)
					ColorStored = c.ToString();
			}
		}

		public double StrokeWidth
		{
			get { return _StrokeWidth; }
			set
			{
				SetProperty(ref _StrokeWidth, value);
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double StrokeWidthMin
		{
			get
			{
				return 1;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double StrokeWidthMax
		{
			get
			{
				return 100;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double StrokeWidthSmallChange
		{
			get
			{
				return 1;
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public double StrokeWidthLargeChange
		{
			get
			{
				return 10;
			}
		}

		public override object Clone()
		{
			var result = base.Clone() as MOSvg;
			// The clone builds and subscribes its own BBColor from its ColorStored on first use.
			result._Color = null;
			result.OnPropertyChanged("Color");
			return result;
		}

		public override void SetDefault()
		{
			base.SetDefault();
			SubType = MovieObjectUISubType.Svg;
			ColorStored = "#FFFFFFFF";
			UseOverrideColor = false;
			FixedStrokeWidth = false;
			StrokeWidth = 2;
		}

		BitmapSource RenderToImageNormal(bool updateSize, double renderScale = 2.0)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			ContainerVisual v = new ContainerVisual();

			// The grid's DataContext is this object so the FBMOSvg_Image style can bind to its
			// properties.
			Grid grid = new Grid()
			{
				UseLayoutRounding = false,
				SnapsToDevicePixels = false,
				DataContext = this
			};

			BBSVGImage image = new BBSVGImage();
			grid.Children.Add(image);
			v.Children.Add(grid);

			image.Style = Application.Current.Resources["FBMOSvg_Image"] as Style;

			grid.Width = Size.Width;
			grid.Height = Size.Height;

			// Forces layout so ActualWidth and ActualHeight hold values before they are read
			// below.
			PrideVex.BBUtils.UpdateWPFContolActualSize(grid);

			if (updateSize)
			{
				var drawingSize = image.DrawingSize;
				var size = Size;

				// Size keeps its bounding box and shrinks one side to the drawing's ratio: a
				// 200x100 size with a 4:1 drawing becomes 200x50, with a 1:1 drawing 100x100.
				double drawingAspectRatio = drawingSize.Width / drawingSize.Height;

				if (
					drawingAspectRatio >
					(Size.Width / Size.Height)
					)
				{
					size.Height = size.Width / drawingAspectRatio;
				}
				else
				{
					size.Width = size.Height * drawingAspectRatio;
				}

				Size = size;

				grid.Width = Size.Width;
				grid.Height = Size.Height;

				PrideVex.BBUtils.UpdateWPFContolActualSize(grid);
			}

			// Caps the scale so neither bitmap side passes 4096 pixels: a 3000-wide grid at scale
			// 2 gets about 1.365, giving 4096.
			renderScale = Math.Min(
				Math.Min(4096 / grid.ActualWidth, 4096 / grid.ActualHeight), 
				renderScale);

			v.Transform = new ScaleTransform(renderScale, renderScale);

			var rw = grid.ActualWidth * renderScale;
			var rh = grid.ActualHeight * renderScale;

			int width = (int)Math.Ceiling(rw);
			int height = (int)Math.Ceiling(rh);

			// update properties and render image
			image.ReRenderSvg();

			// The premultiplied 96-DPI render is converted to straight-alpha Bgra32 and frozen so
			// other threads can read it.
			var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
			bmp.Render(v);

			var result = new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
			result.Freeze();

			var cropRect = new Rect(0, 0, rw, rh);
			MaxCropRect = cropRect;
			CropRect = cropRect;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

			return result;
		}

		void UpdateGeometryTransform(Geometry geom, Transform tr)
		{
			if (geom is GeometryGroup)
			{
				foreach(Geometry g in (geom as GeometryGroup).Children)
				{
					UpdateGeometryTransform(g, tr);
				}
			}
			else
				geom.Transform = tr;
		}

		void UpdateDrawingGroup(DrawingGroup group, Transform tr, Pen pen)
		{
			foreach(var d in group.Children)
			{
				if (d is DrawingGroup)
				{
					UpdateDrawingGroup(d as DrawingGroup, tr, pen);
				}
				else
				{
					// Pen-less drawings get the shared pen; existing pens take its thickness, and
					// the override brush only when UseOverrideColor is on.
					GeometryDrawing gd = d as GeometryDrawing;
					if (gd != null)
					{
						if (gd.Pen == null)
						{
							gd.Pen = pen;
						}
						else
						{
							if (UseOverrideColor)
							{
								gd.Pen.Brush = Color.AlphaColorBrush;
							}
							gd.Pen.Thickness = pen.Thickness;
						}

						UpdateGeometryTransform(gd.Geometry, tr);
					}
				}
			}
		}

		public BitmapSource RenderToImage(bool updateSize, double renderScale = 2.0)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			var bs = FixedStrokeWidth ? 
				RenderToImageFixedStrokeWidth(updateSize, renderScale) : 
				RenderToImageNormal(updateSize, renderScale);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit");

			return bs;
		}

		public override void UpdateProperties()
		{
			base.UpdateProperties();
		}
	}
}

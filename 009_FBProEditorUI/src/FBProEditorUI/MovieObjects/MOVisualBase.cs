/*
 * Holds the on-screen layout of a visual movie object and answers geometry questions about it. The
 * layout covers origin, size, crop, angle and flips, along with opacity, fade and in/out
 * animation-script settings, mostly raised through SetProperty. Each geometry and editing method
 * can take a time position. When a layout keyframe sibling exists at that time, its values replace
 * the object's own. GetBoundingPath builds the rotated rectangle and caches it against its last
 * inputs, and Contains and GetBoundingBox reuse it. Offset, Scale and the centering methods write
 * to the keyframe when one is found, otherwise to the object's own properties.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using BBLogLibraryCore;
using FBProEditorUI.Data;
using Newtonsoft.Json;

namespace FBProEditorUI.MovieObjects
{
	public class MOVisualBase : MOBase
	{
		public Point Origin { get; set; }
		public Size Size { get; set; }
		public Rect CropRect { get; set; }
		public double Angle { get; set; }

		private bool _FlipVert;
		public bool FlipVert
		{
			get => _FlipVert;
			set => SetProperty(ref _FlipVert, value);
		}
		private bool _FlipHoriz;
		public bool FlipHoriz
		{
			get => _FlipHoriz;
			set => SetProperty(ref _FlipHoriz, value);
		}

		private double _Opacity;
		public double Opacity
		{
			get => _Opacity;
			set => SetProperty(ref _Opacity, value);
		}

		private bool _UseFadeIn;
		public bool UseFadeIn
		{
			get => _UseFadeIn;
			set => SetProperty(ref _UseFadeIn, value);
		}
		private double _FadeInDuration;
		public double FadeInDuration
		{
			get => _FadeInDuration;
			set => SetProperty(ref _FadeInDuration, value);
		}

		/// <summary>
		/// Fixed fade limits are recomputed on each get and left out of JSON. The fade duration
		/// setters don't clamp to them.
		/// </summary>
		[JsonIgnore]
		public double FadeMin => 0.0;
		[JsonIgnore]
		public double FadeMax => 5.0;
		[JsonIgnore]
		public double FadeSmallChange => 0.1;
		[JsonIgnore]
		public double FadeLargeChange => 0.2;

		private bool _UseFadeOut;
		public bool UseFadeOut
		{
			get => _UseFadeOut;
			set => SetProperty(ref _UseFadeOut, value);
		}
		private double _FadeOutDuration;
		public double FadeOutDuration
		{
			get => _FadeOutDuration;
			set => SetProperty(ref _FadeOutDuration, value);
		}

		/// <summary>
		/// Returns the stored script text for the kind, and null for any kind other than In, Out or
		/// Free.
		/// </summary>
		public string GetAnimationScriptCodeByKind(MovieObject.AnimationKind kind)
		{
			switch (kind)
			{
				case MovieObject.AnimationKind.In:
					return AnimationInScriptCode;
				case MovieObject.AnimationKind.Out:
					return AnimationOutScriptCode;
				case MovieObject.AnimationKind.Free:
					return AnimationFreeScriptCode;
				default:
					return null;
			}
		}
		private string _AnimationInScriptName;
		public string AnimationInScriptName
		{
			get => _AnimationInScriptName;
			// Also passes AnimationInScriptItem, because that property's getter is derived from
			// this name.
			set => SetPropertyWithNotify(ref _AnimationInScriptName, value, nameof(AnimationInScriptItem));
		}
		[JsonIgnore]
		public AnimationScriptItem AnimationInScriptItem
		{
			// The item is looked up in the library by name on every get. It is null when
			// MainParams is null.
			get => MainParams?.AnimationScriptLibrary.GetScriptByName(AnimationInScriptName);
			set
			{
				// Choosing the "None" item, or a null item, stores a null name. That is how no
				// in-animation is recorded.
				var animationInScriptName = value?.Name == "None" ? null : value?.Name;
				// The code is refreshed only when the name changes, so reselecting the same script
				// keeps the current AnimationInScriptCode.
				if (animationInScriptName != AnimationInScriptName)
				{
					AnimationInScriptName = animationInScriptName;
					// This reads through the getter after the name is set, so the code comes from
					// the library item for the new name. It is null when none is found, as after
					// "None".
					AnimationInScriptCode = AnimationInScriptItem?.GetScriptCode();
				}
			}
		}
		private string _AnimationInScriptCode;
		public string AnimationInScriptCode
		{
			get => _AnimationInScriptCode;
			set => SetProperty(ref _AnimationInScriptCode, value);
		}

		private double _AnimationInScriptDuration;
		public double AnimationInScriptDuration
		{
			get => _AnimationInScriptDuration;
			set => SetPropertyWithNotify(ref _AnimationInScriptDuration, value, "AnimationInScriptDurationF");
		}
		[JsonIgnore]
		public double AnimationInScriptDurationF
		{
			get => AnimationDurationF(AnimationInScriptDuration);
			set => AnimationInScriptDuration = AnimationDurationFBack(value);
		}

		[JsonIgnore]
		private string _AnimationOutScriptName;
		public string AnimationOutScriptName
		{
			get => _AnimationOutScriptName;
			set => SetPropertyWithNotify(ref _AnimationOutScriptName, value, nameof(AnimationOutScriptItem));
		}
		[JsonIgnore]
		public AnimationScriptItem AnimationOutScriptItem
		{
			get => MainParams?.AnimationScriptLibrary.GetScriptByName(AnimationOutScriptName);
			set
			{
				var animationOutScriptName = value?.Name == "None" ? null : value?.Name;
				if (animationOutScriptName != AnimationOutScriptName)
				{
					AnimationOutScriptName = animationOutScriptName;
					AnimationOutScriptCode = AnimationOutScriptItem?.GetScriptCode();
				}
			}
		}
		private string _AnimationOutScriptCode;
		public string AnimationOutScriptCode
		{
			get => _AnimationOutScriptCode;
			set => SetProperty(ref _AnimationOutScriptCode, value);
		}

		private double _AnimationOutScriptDuration;
		public double AnimationOutScriptDuration
		{
			get => _AnimationOutScriptDuration;
			set => SetPropertyWithNotify(ref _AnimationOutScriptDuration, value, "AnimationOutScriptDurationF");
		}
		[JsonIgnore]
		public double AnimationOutScriptDurationF
		{
			get => AnimationDurationF(AnimationOutScriptDuration);
			set => AnimationOutScriptDuration = AnimationDurationFBack(value);
		}

		private string _AnimationFreeScriptCode;
		public string AnimationFreeScriptCode
		{
			get => _AnimationFreeScriptCode;
			set => SetProperty(ref _AnimationFreeScriptCode, value);
		}

		/// <summary>
		/// A duration of 0 maps to 0. Any value below -1 gives NaN.
		/// </summary>
		private static double AnimationDurationF(double v) => Math.Log(v + 1);
		private static double AnimationDurationFBack(double v) => Math.Exp(v) - 1;

		[JsonIgnore]
		public double AnimationDurationMin => 0.2;
		[JsonIgnore]
		public double AnimationDurationMinF => AnimationDurationF(AnimationDurationMin);
		[JsonIgnore]
		public double AnimationDurationMax => 30.0;
		[JsonIgnore]
		public double AnimationDurationMaxF => AnimationDurationF(AnimationDurationMax);
		[JsonIgnore]
		public double AnimationDurationSmallChange => 0.2;
		/// <summary>
		/// The linear step is converted into F units using the ratio of the two ranges. F spans
		/// ln(1.2) ≈ 0.182 to ln(31) ≈ 3.434, so the ratio is 3.252 / 29.8 ≈ 0.109. A small change
		/// of 0.2 therefore becomes about 0.0218, and the large change of 1.0 becomes about 0.109.
		/// </summary>
		[JsonIgnore]
		public double AnimationDurationSmallChangeF => AnimationDurationSmallChange * (AnimationDurationMaxF - AnimationDurationMinF) / (AnimationDurationMax - AnimationDurationMin);
		[JsonIgnore]
		public double AnimationDurationLargeChange => 1.0;
		[JsonIgnore]
		public double AnimationDurationLargeChangeF => AnimationDurationLargeChange * (AnimationDurationMaxF - AnimationDurationMinF) / (AnimationDurationMax - AnimationDurationMin);

		/// <summary>
		/// Returns the ratio of the displayed size to the crop rectangle, using keyframe values
		/// when one exists at timePos. For example, size 1920x1080 with crop 960x540 gives (2, 2).
		/// A zero crop width or height divides to Infinity or NaN.
		/// </summary>
		public Point GetScale(double timePos)
		{
			var mOLayoutKeyframe = GetLayoutKeyframe(timePos);
			var size = mOLayoutKeyframe?.Size ?? Size;
			Rect rect = mOLayoutKeyframe?.CropRect ?? CropRect;
			return new Point(size.Width / rect.Width, size.Height / rect.Height);
		}

		/// <summary>
		/// Returns null when there is no Owner, no sibling at timePos, or the sibling is not a
		/// MovieObjectLayoutKeyframe.
		/// </summary>
		public MOLayoutKeyframe GetLayoutKeyframe(double timePos)
		{
			return
				(Owner?.GetSibling(FBEditorCore.TFBMovieObjectType.LayoutKeyframe, MovieObjectUISubType.LayoutKeyframe, timePos) as
					MovieObjectLayoutKeyframe)?.MOLayoutKeyframe;
		}

		/// <summary>
		/// Rect.Empty means the media size isn't known yet. MaxCropRect fills it lazily.
		/// </summary>
		protected Rect _MaxCropRect = Rect.Empty;

		/// <summary>
		/// These fields cache the last bounding path together with the inputs it was built from.
		/// </summary>
		[JsonIgnore]
		protected Geometry _BoundingPathGeom;
		[JsonIgnore]
		protected Point _LastOrigin;
		[JsonIgnore]
		protected Size _LastSize;
		[JsonIgnore]
		protected double _LastAngle;
		[JsonIgnore]
		protected double? _LastTimePos;

		protected virtual Geometry GetBoundingPath(double? timePos = null)
		{
			// A null timePos skips the keyframe lookup, so only the object's own layout is used.
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			Point curOrigin = mOLayoutKeyframe?.Origin ?? Origin;
			Size curSize = mOLayoutKeyframe?.Size ?? Size;
			double curAngle = mOLayoutKeyframe?.Angle ?? Angle;
			// The cache is reused only when timePos and the resolved origin, size and angle all
			// equal the last call. Alternating between time positions rebuilds the geometry each
			// time.
			if (_BoundingPathGeom != null && _LastTimePos == timePos && _LastOrigin == curOrigin && _LastSize == curSize && _LastAngle == curAngle)
				return _BoundingPathGeom;

			// The figure is a closed, filled rectangle from (0,0) to (w,h) in local space. Being
			// filled is what lets FillContains test points inside it.
			var geom = new StreamGeometry();
			using (StreamGeometryContext ctx = geom.Open())
			{
				ctx.BeginFigure(new Point(0, 0), true, true);
				ctx.LineTo(new Point(curSize.Width, 0), false, false);
				ctx.LineTo(new Point(curSize.Width, curSize.Height), false, false);
				ctx.LineTo(new Point(0, curSize.Height), false, false);
			}
			geom.Transform = GetTransform(curOrigin, curSize, curAngle);

			// Freezing makes the cached geometry immutable, so it can be shared and handed out
			// repeatedly.
			geom.Freeze();

			_BoundingPathGeom = geom;
			_LastOrigin = curOrigin;
			_LastSize = curSize;
			_LastAngle = curAngle;
			_LastTimePos = timePos;

			return _BoundingPathGeom;
		}

		public virtual bool Contains(double timePos, Point pnt, Transform visualTransform)
		{
			// Maps the point from view coordinates back into the object's layout space before hit
			// testing.
			pnt = visualTransform.Inverse.Transform(pnt);
			return GetBoundingPath(timePos).FillContains(pnt);
		}

		public virtual Rect GetBoundingBox(double? timePos = null)
		{
			// The bounds are axis-aligned around the rotated rectangle. For example, a 100x100
			// object at 45° gives bounds about 141.4 wide.
			return GetBoundingPath(timePos).Bounds;
		}

		public virtual Cursor GetCursor()
		{
			return Cursors.Hand;
		}

		public Rect MaxCropRect
		{
			get
			{
				// The rectangle is filled once the owner has visual media. Until then it stays
				// empty, so later reads retry.
				if (_MaxCropRect.IsEmpty && (Owner != null) && Owner.HasVisualMedia)
					_MaxCropRect = new Rect(0, 0, Owner.MediaWidth, Owner.MediaHeight);
				return _MaxCropRect;
			}
			set => SetProperty(ref _MaxCropRect, value);
		}

		public override void SetDefault()
		{
			base.SetDefault();

			Origin = new Point(0, 0);
			Size = new Size(0, 0);
			if (Owner != null)
			{
				// The starting layout comes from the owner's bounding box. A NaN origin coordinate
				// resets the origin to (0,0).
				var rect = Owner.GetBoundingBox();
				Origin = rect.Location;
				Size = rect.Size;

				if (double.IsNaN(Origin.X) || double.IsNaN(Origin.Y))
				{
					Origin = new Point(0, 0);
				}
			}

			// The crop defaults to the full media rectangle. It is still Rect.Empty if no media
			// size is available yet.
			CropRect = MaxCropRect;
			Angle = 0;

			FlipVert = false;
			FlipHoriz = false;

			Opacity = 1;

			UseFadeIn = false;
			FadeInDuration = 1;

			UseFadeOut = false;
			FadeOutDuration = 1;

			AnimationInScriptName = "";
			AnimationInScriptCode = "";
			AnimationInScriptDuration = 1;

			AnimationOutScriptName = "";
			AnimationOutScriptCode = "";
			AnimationOutScriptDuration = 1;
		}

		public override void UpdateProperties()
		{
			base.UpdateProperties();
			// Repairs an empty or zero-area crop, which would otherwise make GetScale divide by
			// zero.
			if (CropRect.IsEmpty || (CropRect.Width == 0) || (CropRect.Height == 0))
				CropRect = MaxCropRect;
		}

		/// <summary>
		/// The rotation pivots on the rectangle's own centre before the translation moves it to the
		/// origin. For example, a 200x100 object at angle 90 with origin (50,50) turns about
		/// (100,50), then shifts by (50,50).
		/// </summary>
		protected virtual Transform GetTransform(Point curOrigin, Size curSize, double curAngle)
		{
			var groupTransform = new TransformGroup
			{
				Children =
				{
					new RotateTransform(curAngle, curSize.Width / 2.0, curSize.Height / 2.0),
					new TranslateTransform(curOrigin.X, curOrigin.Y)
				}
			};
			groupTransform.Freeze();
			return groupTransform;
		}

		public virtual void GetRect(double? timePos, out Point LeftTop, out Point RightTop, out Point RightBottom, out Point LeftBottom)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			Point curOrigin = mOLayoutKeyframe?.Origin ?? Origin;
			Size curSize = mOLayoutKeyframe?.Size ?? Size;
			double curAngle = mOLayoutKeyframe?.Angle ?? Angle;

			Transform transform = GetTransform(curOrigin, curSize, curAngle);

			// Returns the four corners in canvas coordinates, clockwise from the top-left of the
			// unrotated rectangle.
			LeftTop = transform.Transform(new Point(0, 0));
			RightTop = transform.Transform(new Point(curSize.Width, 0));
			RightBottom = transform.Transform(new Point(curSize.Width, curSize.Height));
			LeftBottom = transform.Transform(new Point(0, curSize.Height));
		}

		private static void ExchPoints(ref Point p1, ref Point p2)
		{
			Point tmp = p1;
			p1 = p2;
			p2 = tmp;
		}

		/// <summary>
		/// Returns the crop corners in source coordinates, reordered by the flips so each output
		/// names the source point that lands in that corner. A vertical flip swaps top and bottom,
		/// and a horizontal flip swaps left and right. For example, crop (0,0,100,50) with both
		/// flips gives LeftTop = (100,50).
		/// </summary>
		public virtual void GetCropRect(double? timePos, out Point LeftTop, out Point RightTop, out Point RightBottom, out Point LeftBottom)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			Rect curCropRect = mOLayoutKeyframe?.CropRect ?? CropRect;
			bool curFlipVert = mOLayoutKeyframe?.FlipVert ?? FlipVert;
			bool curFlipHoriz = mOLayoutKeyframe?.FlipHoriz ?? FlipHoriz;

			LeftTop = curCropRect.TopLeft;
			RightTop = curCropRect.TopRight;
			RightBottom = curCropRect.BottomRight;
			LeftBottom = curCropRect.BottomLeft;
			if (curFlipVert)
			{
				ExchPoints(ref LeftTop, ref LeftBottom);
				ExchPoints(ref RightTop, ref RightBottom);
			}
			if (curFlipHoriz)
			{
				ExchPoints(ref LeftTop, ref RightTop);
				ExchPoints(ref LeftBottom, ref RightBottom);
			}
		}
		/// <summary>
		/// The move goes to the keyframe at timePos when one exists, otherwise to the object's own
		/// origin.
		/// </summary>
		public virtual void Offset(double? timePos, double x, double y)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			if (mOLayoutKeyframe != null)
				mOLayoutKeyframe.Origin = new Point(mOLayoutKeyframe.Origin.X + x, mOLayoutKeyframe.Origin.Y + y);
			else
				Origin = new Point(Origin.X + x, Origin.Y + y);
		}
		/// <summary>
		/// Origin and size are multiplied together, so scaling is about the canvas point (0,0), not
		/// the object's centre. For example, origin (100,50) and size 200x100 at scale 2 become
		/// origin (200,100) and size 400x200.
		/// </summary>
		public virtual void Scale(double? timePos, double scale)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			if (mOLayoutKeyframe != null)
			{
				mOLayoutKeyframe.Origin = new Point(mOLayoutKeyframe.Origin.X * scale, mOLayoutKeyframe.Origin.Y * scale);
				mOLayoutKeyframe.Size = new Size(mOLayoutKeyframe.Size.Width * scale, mOLayoutKeyframe.Size.Height * scale);
			}
			else
			{
				Origin = new Point(Origin.X * scale, Origin.Y * scale);
				Size = new Size(Size.Width * scale, Size.Height * scale);
			}
		}
		public virtual void CenterAndFill(double? timePos = null)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			// The larger ratio makes the object cover the whole video, with overflow on one axis.
			// For example, a 960x720 object in 1920x1080 video gets max(2, 1.5) = 2 and becomes
			// 1920x1440.
			var scale = Math.Max(
				EditorCore.VideoWidth / (mOLayoutKeyframe?.Size ?? Size).Width,
				EditorCore.VideoHeight / (mOLayoutKeyframe?.Size ?? Size).Height);
			Scale(timePos, scale);
			// Size and origin are read again after Scale, so the centring uses the scaled values.
			// Continuing the example with origin (0,0): deltaX = 0 and deltaY = (1080 - 1440) / 2
			// = -180.
			var deltaX = (EditorCore.VideoWidth - (mOLayoutKeyframe?.Size ?? Size).Width) / 2 - (mOLayoutKeyframe?.Origin ?? Origin).X;
			var deltaY = (EditorCore.VideoHeight - (mOLayoutKeyframe?.Size ?? Size).Height) / 2 - (mOLayoutKeyframe?.Origin ?? Origin).Y;
			Offset(timePos, deltaX, deltaY);
			// The angle is reset so the result stays axis-aligned with the video.
			if (mOLayoutKeyframe != null)
				mOLayoutKeyframe.Angle = 0;
			else
				Angle = 0;
		}
		public virtual void CenterAndFit(double? timePos = null)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			// The smaller ratio keeps the whole object inside the video. For example, 960x720 gets
			// min(2, 1.5) = 1.5, becomes 1440x1080, and is then offset to x = (1920 - 1440) / 2 =
			// 240.
			var scale = Math.Min(
				EditorCore.VideoWidth / (mOLayoutKeyframe?.Size ?? Size).Width,
				EditorCore.VideoHeight / (mOLayoutKeyframe?.Size ?? Size).Height);
			Scale(timePos, scale);
			var deltaX = (EditorCore.VideoWidth - (mOLayoutKeyframe?.Size ?? Size).Width) / 2 - (mOLayoutKeyframe?.Origin ?? Origin).X;
			var deltaY = (EditorCore.VideoHeight - (mOLayoutKeyframe?.Size ?? Size).Height) / 2 - (mOLayoutKeyframe?.Origin ?? Origin).Y;
			Offset(timePos, deltaX, deltaY);
			if (mOLayoutKeyframe != null)
				mOLayoutKeyframe.Angle = 0;
			else
				Angle = 0;
		}
		/// <summary>
		/// Moves the object, without resizing it, so its centre lands on centerPoint, which
		/// defaults to the video centre. The angle is then reset to 0.
		/// </summary>
		public virtual void Center(double? timePos = null, Point? centerPoint = null)
		{
			var mOLayoutKeyframe = timePos != null ? GetLayoutKeyframe(timePos.Value) : null;
			if (centerPoint == null)
				centerPoint = new Point(EditorCore.VideoWidth / 2, EditorCore.VideoHeight / 2);
			var deltaX = centerPoint.Value.X - (mOLayoutKeyframe?.Size ?? Size).Width / 2 - (mOLayoutKeyframe?.Origin ?? Origin).X;
			var deltaY = centerPoint.Value.Y - (mOLayoutKeyframe?.Size ?? Size).Height / 2 - (mOLayoutKeyframe?.Origin ?? Origin).Y;
			Offset(timePos, deltaX, deltaY);
			if (mOLayoutKeyframe != null)
				mOLayoutKeyframe.Angle = 0;
			else
				Angle = 0;
		}
	}
}

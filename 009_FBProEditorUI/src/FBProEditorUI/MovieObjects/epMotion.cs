/*
 * Holds the data models and editing controls for layout keyframe and zoom/pan objects.
 * MOLayoutKeyframe and MOZoomPan are MOBase objects that report changes through SetProperty, clamp
 * their durations to the owning object's duration, and expose JSON-ignored ranges and step sizes
 * for sliders. Each duration has an "F" form that is logarithmic in linear motion and unchanged in
 * easing motion, and changing the motion kind re-announces every dependent range. The two controls
 * compare an incoming props object with their own Props to detect changes, copy their values back
 * in GetProperties, and raise a Changed action on property changes unless notifications are held.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Windows;
using BBLogLibraryCore;
using System.Windows.Controls;
using FBProEditorUI.Data;
using System.Reflection;

namespace FBProEditorUI.MovieObjects
{
	//
	// MOLayoutKeyframe
	//

	public class MOLayoutKeyframe : MOBase
	{
		//
		// Entries
		//

		static public readonly double DefaultTransitionDuration = 0.5; // sec

		/// <summary>
		/// These plain auto-properties raise no change notification when set, unlike the flags and
		/// durations below.
		/// </summary>
		public Point Origin { get; set; } // Image origin
		public Size Size { get; set; } // Image size
		public Rect CropRect { get; set; } // Visible rectangle of original image to display, empty means full image
		public double Angle { get; set; }

		//
		// Properties
		//

		private bool _FlipVert;
		public bool FlipVert
		{
			get
			{
				return _FlipVert;
			}
			set
			{
				SetProperty(ref _FlipVert, value);
			}
		}

		private bool _FlipHoriz;
		public bool FlipHoriz
		{
			get
			{
				return _FlipHoriz;
			}
			set
			{
				SetProperty(ref _FlipHoriz, value);
			}
		}

		private double _TransitionDuration;
		public double TransitionDuration
		{
			get
			{
				return _TransitionDuration;
			}
			set
			{
				// With an owner, the value is clamped to [0, owner Duration], e.g. 5 with a 3 s
				// keyframe becomes 3 and -1 becomes 0; without an owner it is stored as given, and
				// OnUpdateDuration reapplies the clamp later.
				if (Owner != null)
					value = Math.Max(Math.Min(value, (Owner as MovieObjectLayoutKeyframe).Duration), 0);

				// The slider form depends on this value, so it is announced as well.
				if (SetProperty(ref _TransitionDuration, value)) OnPropertyChanged("TransitionDurationF");
			}
		}

		[JsonIgnore]
		public double TransitionDurationF
		{
			get
			{
				return GetTransitionDurationF(TransitionDuration);
			}

			set
			{
				TransitionDuration = GetTransitionDurationFBack(value);
			}
		}

		/// <summary>
		/// In linear motion F = ln(v + 1), which gives the slider finer steps at short durations: 1
		/// s maps to about 0.69 and 60 s to about 4.11. Easing motion leaves the value unchanged.
		/// </summary>
		private double GetTransitionDurationF(double v)
		{
			if (MotionKind != MOLayoutKeyframeMotionKind.Linear) return v;
			return Math.Log(v + 1);
		}

		/// <summary>
		/// Inverse of the mapping above, so exp(0.69) - 1 returns about 1 s.
		/// </summary>
		private double GetTransitionDurationFBack(double v)
		{
			if (MotionKind != MOLayoutKeyframeMotionKind.Linear) return v;
			return Math.Exp(v) - 1;
		}

		[JsonIgnore]
		public double TransitionDurationMin { get { return 0; } }
		[JsonIgnore]
		public double TransitionDurationMinF { get { return GetTransitionDurationF(TransitionDurationMin); } }

		/// <summary>
		/// Linear motion allows up to 60 s, easing up to 5 s.
		/// </summary>
		[JsonIgnore]
		public double TransitionDurationMax { get { return MotionKind == MOLayoutKeyframeMotionKind.Linear ? 60 : 5; } }
		[JsonIgnore]
		public double TransitionDurationMaxF { get { return GetTransitionDurationF(TransitionDurationMax); } }

		[JsonIgnore]
		public double TransitionDurationSmallChange { get { return TransitionDurationMax / 100; } }
		/// <summary>
		/// Converts the seconds step into F units using the ratio of the two ranges: in linear
		/// motion 0.6 * 4.11 / 60 gives about 0.041; in easing motion it stays 0.05.
		/// </summary>
		[JsonIgnore]
		public double TransitionDurationSmallChangeF { get { return TransitionDurationSmallChange * (TransitionDurationMaxF - TransitionDurationMinF) / (TransitionDurationMax - TransitionDurationMin); } }

		[JsonIgnore]
		public double TransitionDurationLargeChange { get { return TransitionDurationMax / 10; } }
		[JsonIgnore]
		public double TransitionDurationLargeChangeF { get { return TransitionDurationLargeChange * (TransitionDurationMaxF - TransitionDurationMinF) / (TransitionDurationMax - TransitionDurationMin); } }

		private MOLayoutKeyframeMotionKind _MotionKind;
		public MOLayoutKeyframeMotionKind MotionKind
		{
			get
			{
				return _MotionKind;
			}
			set
			{
				// A new motion kind changes the maximum, the step sizes and the F mapping, so
				// every dependent value is re-announced; the stored duration in seconds is kept.
				if (SetProperty(ref _MotionKind, value))
				{
					OnPropertyChanged("IsSmoothMotion");
					OnPropertyChanged("TransitionDurationMin");
					OnPropertyChanged("TransitionDurationMinF");
					OnPropertyChanged("TransitionDurationMax");
					OnPropertyChanged("TransitionDurationMaxF");
					OnPropertyChanged("TransitionDurationSmallChange");
					OnPropertyChanged("TransitionDurationSmallChangeF");
					OnPropertyChanged("TransitionDurationLargeChange");
					OnPropertyChanged("TransitionDurationLargeChangeF");
					OnPropertyChanged("TransitionDurationF");
				}
			}
		}

		/// <summary>
		/// True selects easing and false selects linear motion.
		/// </summary>
		public bool IsSmoothMotion { get { return MotionKind == MOLayoutKeyframeMotionKind.Easing; } set { MotionKind = value ? MOLayoutKeyframeMotionKind.Easing : MOLayoutKeyframeMotionKind.Linear; } }

		//
		// Methods
		//

		public void OnUpdateDuration()
		{
			// Update limited properties
			TransitionDuration = _TransitionDuration;
		}

		public override object Clone()
		{
			return base.Clone() as MOLayoutKeyframe;
		}

		public override void SetDefault()
		{
			base.SetDefault();

			FixedLengthAlignment = MovieObjectFixedLengthAlignment.Free;

			// Defaults are easing motion and a 0.5 s transition, clamped to the owner's duration
			// if one is set.
			MotionKind = MOLayoutKeyframeMotionKind.Easing;
			TransitionDuration = DefaultTransitionDuration;
		}
	}

	//
	// MOLayoutKeyframeControl
	//

	public class MOLayoutKeyframeControl : MOBaseControl
	{
		//
		// Properties
		//

		public MOLayoutKeyframe PropsLayoutKeyframe { get { return Props as MOLayoutKeyframe; } }

		//
		// Constructor
		//

		public MOLayoutKeyframeControl(MovieObject obj) : base(obj)
		{
		}

		//
		// Methods
		//

		public override void SetProperties(MOBase props)
		{
			BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");

			base.SetProperties(props);

			BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override bool HasChanged(MOBase props, out bool visualChanged)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			bool hasChanged = base.HasChanged(props, out visualChanged);

			var p = props as MOLayoutKeyframe;
			// Size is compared by whole pixels rounded up, so 100.2 against 100.9 counts as
			// unchanged (both 101) while 100.0 against 100.1 counts as changed (100 against 101).
			visualChanged = visualChanged || (Math.Ceiling(p.Size.Width) != Math.Ceiling(PropsLayoutKeyframe.Size.Width) || Math.Ceiling(p.Size.Height) != Math.Ceiling(PropsLayoutKeyframe.Size.Height));

			// Any visual change also counts as a change. Origin, crop edges and angle are compared
			// to two decimals, so smaller drifts are ignored.
			hasChanged = hasChanged ||
						 visualChanged ||
						 p.TransitionDuration != PropsLayoutKeyframe.TransitionDuration ||
						 p.MotionKind != PropsLayoutKeyframe.MotionKind ||
						 Math.Round(p.Origin.X, 2) != Math.Round(PropsLayoutKeyframe.Origin.X, 2) ||
						 Math.Round(p.Origin.Y, 2) != Math.Round(PropsLayoutKeyframe.Origin.Y, 2) ||
						 Math.Round(p.CropRect.Left, 2) != Math.Round(PropsLayoutKeyframe.CropRect.Left, 2) ||
						 Math.Round(p.CropRect.Top, 2) != Math.Round(PropsLayoutKeyframe.CropRect.Top, 2) ||
						 Math.Round(p.CropRect.Right, 2) != Math.Round(PropsLayoutKeyframe.CropRect.Right, 2) ||
						 Math.Round(p.CropRect.Bottom, 2) != Math.Round(PropsLayoutKeyframe.CropRect.Bottom, 2) ||
						 Math.Round(p.Angle, 2) != Math.Round(PropsLayoutKeyframe.Angle, 2) ||
						 p.FlipHoriz != PropsLayoutKeyframe.FlipHoriz ||
						 p.FlipVert != PropsLayoutKeyframe.FlipVert;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", hasChanged, visualChanged);
			return hasChanged;
		}

		public override bool GetProperties(MOBase props, out bool visualChanged)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// The return value and visualChanged come only from the base call; the copies below
			// don't change them.
			bool hasWrittenChanges = base.GetProperties(props, out visualChanged);

			(props as MOLayoutKeyframe).TransitionDuration = PropsLayoutKeyframe.TransitionDuration;
			(props as MOLayoutKeyframe).MotionKind = PropsLayoutKeyframe.MotionKind;
			(props as MOLayoutKeyframe).Origin = PropsLayoutKeyframe.Origin;
			(props as MOLayoutKeyframe).Size = PropsLayoutKeyframe.Size;
			(props as MOLayoutKeyframe).CropRect = PropsLayoutKeyframe.CropRect;
			(props as MOLayoutKeyframe).Angle = PropsLayoutKeyframe.Angle;
			(props as MOLayoutKeyframe).FlipHoriz = PropsLayoutKeyframe.FlipHoriz;
			(props as MOLayoutKeyframe).FlipVert = PropsLayoutKeyframe.FlipVert;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", hasWrittenChanges, visualChanged);
			return hasWrittenChanges;
		}

		//
		// Events handlers
		//

		override protected void Props_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Notify about action completion
			base.Props_PropertyChanged(sender, e);
			// Base handling always runs; only the Changed action is suppressed while notifications
			// are held.
			if (holdPropertyChanged) return;
			RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
		}
	}

	//
	// MOZoomPanControl
	//

	public class MOZoomPanControl : MOBaseControl
	{
		//
		// Properties
		//

		public MOZoomPan PropsZoomPan { get { return Props as MOZoomPan; } }

		//
		// Constructor
		//

		public MOZoomPanControl(MovieObject obj) : base(obj)
		{
		}

		//
		// Methods
		//

		public override void SetProperties(MOBase props)
		{
			BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Enter");

			base.SetProperties(props);

			BBLog.InfoD(MethodInfo.GetCurrentMethod(), "Exit");
		}

		public override bool HasChanged(MOBase props, out bool visualChanged)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			bool hasChanged = base.HasChanged(props, out visualChanged);

			var p = props as MOZoomPan;
			// Unlike the layout keyframe, these fields are compared exactly, and visualChanged is
			// left as the base call set it.
			hasChanged = hasChanged ||
						(p.ZoomRect != PropsZoomPan.ZoomRect ||
						 p.ZoomInDuration != PropsZoomPan.ZoomInDuration ||
						 p.MotionKind != PropsZoomPan.MotionKind ||
						 p.BlurIntensity != PropsZoomPan.BlurIntensity ||
						 p.BlurSampleCount != PropsZoomPan.BlurSampleCount);

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", hasChanged, visualChanged);
			return hasChanged;
		}

		public override bool GetProperties(MOBase props, out bool visualChanged)
		{
			BBLog.Info(MethodInfo.GetCurrentMethod(), "Enter");

			// The result comes only from the base call; the zoom fields are copied afterwards.
			bool hasWrittenChanges = base.GetProperties(props, out visualChanged);

			(props as MOZoomPan).ZoomRect = PropsZoomPan.ZoomRect;
			(props as MOZoomPan).ZoomInDuration = PropsZoomPan.ZoomInDuration;
			(props as MOZoomPan).MotionKind = PropsZoomPan.MotionKind;
			(props as MOZoomPan).BlurIntensity = PropsZoomPan.BlurIntensity;
			(props as MOZoomPan).BlurSampleCount = PropsZoomPan.BlurSampleCount;

			BBLog.Info(MethodInfo.GetCurrentMethod(), "Exit with {0}, visualChanged {1}", hasWrittenChanges, visualChanged);
			return hasWrittenChanges;
		}

		//
		// Events handlers
		//

		override protected void Props_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Notify about action completion
			base.Props_PropertyChanged(sender, e);
			if (holdPropertyChanged) return;
			RaiseActionEvent(MOBaseControlActionKind.Changed, MovieObject);
		}
	}

	//
	// MOZoomPan
	//

	public class MOZoomPan : MOBase
	{
		//
		// Entries
		//

		static public readonly double DefaultZoomInDuration = 1.5;

		/// <summary>
		/// An empty rectangle stands for the full project frame; see the ZoomRect getter.
		/// </summary>
		public Rect _ZoomRect;

		//
		// Properties
		//

		public Rect ZoomRect
		{
			get
			{
				if (_ZoomRect.IsEmpty && Owner != null) return new Rect(0, 0, (Owner as MovieObjectZoomPan).GetProjectSize().Width, (Owner as MovieObjectZoomPan).GetProjectSize().Height);
				else return _ZoomRect;
			}
			set
			{
				// The stored rectangle is forced to the project's aspect ratio, with its width
				// kept between 1 and the project width and its height no larger than the project
				// height. It is resized about its centre, then shifted inside the project. E.g.
				// with a 1920x1080 project, (1500,900,800,300) becomes 800x450 at (1500,825) and
				// is then moved to (1120,630).
				if (Owner != null && !value.IsEmpty)
				{
					Rect r = value;
					Size projectSize = (Owner as MovieObjectZoomPan).GetProjectSize();
					double aspectRatio = projectSize.Width / projectSize.Height;
					double sw = Math.Min(Math.Max(r.Width, 1), projectSize.Width);
					double sh = sw / aspectRatio;
					sh = Math.Min(sh, projectSize.Height);
					sw = sh * aspectRatio;
					r.Inflate((sw - r.Width) / 2, (sh - r.Height) / 2);

					r.X = Math.Min(Math.Max(r.X, 0), projectSize.Width - r.Width);
					r.Y = Math.Min(Math.Max(r.Y, 0), projectSize.Height - r.Height);
					value = r;
				}

				// ZoomBy is derived from the width, so it is announced with every change.
				if (SetProperty(ref _ZoomRect, value)) OnPropertyChanged("ZoomBy");
			}
		}

		public double ZoomBy
		{
			get
			{
				if (Owner == null || ZoomRect.IsEmpty) return 1;
				// Zoom factor is project width over zoom width, e.g. 1920 / 800 = 2.4; the default
				// empty rectangle reads as the full project and gives 1.
				return ((Owner as MovieObjectZoomPan).GetProjectSize().Width / ZoomRect.Width);
			}

			set
			{
				if (Owner != null)
				{
					Size projectSize = (Owner as MovieObjectZoomPan).GetProjectSize();
					Rect r = ZoomRect;
					// The rectangle is resized about its centre to the project size divided by the
					// factor, e.g. 2 on a full 1920x1080 frame gives (480,270,960,540); the
					// ZoomRect setter then enforces aspect ratio and bounds.
					r.Inflate((projectSize.Width / value - r.Width) / 2, (projectSize.Height / value - r.Height) / 2);
					ZoomRect = r;
				}
			}
		}

		[JsonIgnore]
		public double ZoomByMin { get { return 1; } }
		[JsonIgnore]
		public double ZoomByMax { get { return 4; } }
		[JsonIgnore]
		public double ZoomBySmallChange { get { return 0.04; } }
		[JsonIgnore]
		public double ZoomByLargeChange { get { return 0.4; } }

		private double _ZoomInDuration;
		public double ZoomInDuration
		{
			get
			{
				return _ZoomInDuration;
			}
			set
			{
				// Clamped to [0, owner Duration] in the same way as the keyframe transition.
				if (Owner != null)
					value = Math.Max(Math.Min(value, (Owner as MovieObjectZoomPan).Duration), 0);

				if (SetProperty(ref _ZoomInDuration, value)) OnPropertyChanged("ZoomInDurationF");
			}
		}

		[JsonIgnore]
		public double ZoomInDurationF
		{
			get
			{
				return ZoomDurationF(ZoomInDuration);
			}

			set
			{
				ZoomInDuration = ZoomDurationFBack(value);
			}
		}

		private double ZoomDurationF(double v)
		{
			// Same mapping as the transition: ln(v + 1) in linear motion, unchanged in easing.
			if (MotionKind != MOZoomPanMotionKind.Linear) return v;
			return Math.Log(v + 1);
		}

		private double ZoomDurationFBack(double v)
		{
			if (MotionKind != MOZoomPanMotionKind.Linear) return v;
			return Math.Exp(v) - 1;
		}

		[JsonIgnore]
		public double ZoomDurationMin { get { return 0; } }
		[JsonIgnore]
		public double ZoomDurationMinF { get { return ZoomDurationF(ZoomDurationMin); } }
		[JsonIgnore]
		public double ZoomDurationMax { get { return MotionKind == MOZoomPanMotionKind.Linear ? 60 : 5; } }
		[JsonIgnore]
		public double ZoomDurationMaxF { get { return ZoomDurationF(ZoomDurationMax); } }
		[JsonIgnore]
		public double ZoomDurationSmallChange { get { return ZoomDurationMax / 100; } }
		[JsonIgnore]
		public double ZoomDurationSmallChangeF { get { return ZoomDurationSmallChange * (ZoomDurationMaxF - ZoomDurationMinF) / (ZoomDurationMax - ZoomDurationMin); } }
		[JsonIgnore]
		public double ZoomDurationLargeChange { get { return ZoomDurationMax / 10; } }
		[JsonIgnore]
		public double ZoomDurationLargeChangeF { get { return ZoomDurationLargeChange * (ZoomDurationMaxF - ZoomDurationMinF) / (ZoomDurationMax - ZoomDurationMin); } }

		private MOZoomPanMotionKind _MotionKind;
		public MOZoomPanMotionKind MotionKind
		{
			get
			{
				return _MotionKind;
			}
			set
			{
				// Re-announces every range, step and F value that depends on the motion kind.
				if (SetProperty(ref _MotionKind, value))
				{
					OnPropertyChanged("IsSmoothMotion");
					OnPropertyChanged("ZoomDurationMin");
					OnPropertyChanged("ZoomDurationMinF");
					OnPropertyChanged("ZoomDurationMax");
					OnPropertyChanged("ZoomDurationMaxF");
					OnPropertyChanged("ZoomDurationSmallChange");
					OnPropertyChanged("ZoomDurationSmallChangeF");
					OnPropertyChanged("ZoomDurationLargeChange");
					OnPropertyChanged("ZoomDurationLargeChangeF");
					OnPropertyChanged("ZoomInDurationF");
				}
			}
		}

		public bool IsSmoothMotion { get { return MotionKind == MOZoomPanMotionKind.Easing; } set { MotionKind = value ? MOZoomPanMotionKind.Easing : MOZoomPanMotionKind.Linear; } }

		private double _BlurIntensity;
		public double BlurIntensity
		{
			get
			{
				return _BlurIntensity;
			}
			set
			{
				// The setter doesn't enforce the 0 to 100 range exposed below.
				SetProperty(ref _BlurIntensity, value);
			}
		}

		[JsonIgnore]
		public double BlurIntensityMin { get { return 0; } }
		[JsonIgnore]
		public double BlurIntensityMax { get { return 100; } }
		[JsonIgnore]
		public double BlurIntensitySmallChange { get { return BlurIntensityMax / 100; } }
		[JsonIgnore]
		public double BlurIntensityLargeChange { get { return BlurIntensityMax / 10; } }

		private int _BlurSampleCount;
		public int BlurSampleCount
		{
			get
			{
				return _BlurSampleCount;
			}
			set
			{
				// The range of 8 to 16 below is exposed for sliders and isn't enforced by the
				// setter.
				SetProperty(ref _BlurSampleCount, value);
			}
		}

		[JsonIgnore]
		public int BlurSampleCountMin { get { return 8; } }
		[JsonIgnore]
		public int BlurSampleCountMax { get { return 16; } }
		[JsonIgnore]
		public int BlurSampleCountSmallChange { get { return 1; } }
		[JsonIgnore]
		public int BlurSampleCountLargeChange { get { return 2; } }

		//
		// Methods
		//

		public void OnUpdateDuration()
		{
			// Update limited properties
			ZoomInDuration = _ZoomInDuration;
		}

		public override object Clone()
		{
			return base.Clone() as MOZoomPan;
		}

		public override void SetDefault()
		{
			base.SetDefault();

			FixedLengthAlignment = MovieObjectFixedLengthAlignment.Free;

			MotionKind = MOZoomPanMotionKind.Easing;
			// An empty rectangle selects the full-frame default, and with an owner present the
			// getter substitutes the whole project.
			ZoomRect = Rect.Empty;
			// Defaults are a 1.5 s zoom-in, clamped to the owner's duration if set, and the lowest
			// blur settings: intensity 0 with 8 samples.
			ZoomInDuration = DefaultZoomInDuration;
			BlurIntensity = BlurIntensityMin;
			BlurSampleCount = BlurSampleCountMin;
		}
	}
}

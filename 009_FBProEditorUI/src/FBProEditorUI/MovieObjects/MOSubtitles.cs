/*
 * Wraps a cloned FBSubtitlesProps as a bindable model. Its properties read and write the clone's
 * fields through SetProperty, which raises change notifications. Several fields also have a
 * derived form: FontFamily maps to the Font name, FontSizeStr to FontSize, PaddingNum and
 * CornerRadiusNum to a uniform Thickness and CornerRadius, and the two BBColor objects to the
 * Foreground and Background strings. Each color pair is kept in step in both directions through
 * Color_PropertyChanged. Init rebuilds the color objects from the stored strings.
 */
using PrideVex;
using BBLogLibraryCore;
using FBEditorCore;
using FBThirdPartyToolkit;
using FBUtils;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FBProEditorUI.MovieObjects
{
	public class MOSubtitles : BBModelBase
	{
		private FBSubtitlesProps _fbSubtitlesProps;
		private bool _FontSizeStrReset = false;
		private BBColor _ForegroundColor;
		private BBColor _BackgroundColor;

		public FBSubtitlesProps fbSubtitlesProps
		{
			get { return _fbSubtitlesProps; }
		}

		public void SetSubtitlesProps(FBSubtitlesProps props)
		{
			// Stores the result of Clone rather than the passed object, so edits made through this
			// model land on the clone.
			_fbSubtitlesProps = (FBSubtitlesProps)props.Clone();
		}

		public string Font
		{
			get { return _fbSubtitlesProps.Font; }
			set
			{
				// FontFamily is derived from Font, so bindings to it are notified too, but only
				// when the name actually changes.
				if (SetProperty(ref _fbSubtitlesProps.Font, value))
				{
					OnPropertyChanged(nameof(FontFamily));
				}
			}
		}
		public FontFamily FontFamily
		{
			// Finds the installed family whose name matches Font; yields null when no family
			// matches.
			get { return Data.MainParams.SystemFontFamilies.FirstOrDefault(x => Data.MainParams.GetFontFamilyName(x) == Font); }
			set
			{
				Font = Data.MainParams.GetFontFamilyName(value);
			}
		}


		[JsonIgnore]
		public string FontSizeStr
		{
			get
			{
				// While a rejected entry is being reset, the getter reports an empty string.
				if (_FontSizeStrReset)
				{
					return "";
				}
				return ((int)FontSize).ToString();
			}
			set
			{
				double val;
				// Accepts only text that parses to a number from 5 to 1000. For example, "24" sets
				// FontSize to 24, while "2" or "abc" fall through to the reset below. Values above
				// 250 pass this check but are clamped by FontSize, so "600" ends up as 250.
				if (Double.TryParse(value, out val))
				{
					if ((val >= 5) && (val <= 1000))
					{
						FontSize = val;
						return;
					}
				}
				// For rejected input, the getter first reports an empty string. A queued
				// dispatcher callback then clears the flag and notifies again, so the bound text
				// is redrawn from FontSize.
				_FontSizeStrReset = true;
				OnPropertyChanged(nameof(FontSizeStr));
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					_FontSizeStrReset = false;
					OnPropertyChanged(nameof(FontSizeStr));
				}));
			}
		}

		public double FontSize
		{
			get { return _fbSubtitlesProps.FontSize; }
			// Clamps to 5..250 before storing; for example, 300 becomes 250 and 3 becomes 5.
			set { SetProperty(ref _fbSubtitlesProps.FontSize, Math.Max(Math.Min(value, 250), 5)); }
		}

		public FBSubtitlesPosition Position
		{
			// Stored as TLocationCore and cast to and from FBSubtitlesPosition on every access.
			get { return (FBSubtitlesPosition)_fbSubtitlesProps.Position; }
			set { SetProperty(ref _fbSubtitlesProps.Position, (TLocationCore)value); }
		}

		public string Foreground
		{
			get { return _fbSubtitlesProps.Foreground; }
			set
			{
				if (SetProperty(ref _fbSubtitlesProps.Foreground, value))
				{
					// Pushes the parsed string into the BBColor; ConvertFromString throws for text
					// that is not a valid color. The AlphaColor change returns through
					// Color_PropertyChanged as a new Foreground string, and the round trip ends
					// once SetProperty reports no change.
					ForegroundColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
				}
			}
		}
		[JsonIgnore]
		public BBColor ForegroundColor
		{
			get { return _ForegroundColor; }
			set
			{
				if (SetProperty(ref _ForegroundColor, value))
				{
					// Subscribes the new color, so edits to its AlphaColor flow back into the
					// Foreground string.
					_ForegroundColor.PropertyChanged += Color_PropertyChanged;
					Foreground = _ForegroundColor.ToString();
				}
			}
		}
		/// <summary>
		/// Handles both color objects, telling them apart by reference, and ignores every property
		/// name other than AlphaColor.
		/// </summary>
		private void Color_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(BBColor.AlphaColor))
			{
				BBColor col = sender as BBColor;
				if (col == _ForegroundColor)
				{
					Foreground = col.ToString();
				}
				else if (col == _BackgroundColor)
				{
					Background = col.ToString();
				}
			}
		}


		public string Background
		{
			get { return _fbSubtitlesProps.Background; }
			set
			{
				if (SetProperty(ref _fbSubtitlesProps.Background, value))
				{
					BackgroundColor.AlphaColor = (Color)ColorConverter.ConvertFromString(value);
				}
			}
		}
		[JsonIgnore]
		public BBColor BackgroundColor
		{
			get { return _BackgroundColor; }
			set
			{
				if (SetProperty(ref _BackgroundColor, value))
				{
					_BackgroundColor.PropertyChanged += Color_PropertyChanged;
					Background = _BackgroundColor.ToString();
				}
			}
		}


		public bool ShowBackground
		{
			get { return _fbSubtitlesProps.ShowBackground; }
			set { SetProperty(ref _fbSubtitlesProps.ShowBackground, value); }
		}

		public Thickness Padding
		{
			get { return _fbSubtitlesProps.Padding; }
			set
			{
				if (SetProperty(ref _fbSubtitlesProps.Padding, value))
				{
					OnPropertyChanged(nameof(PaddingNum));
				}
			}
		}
		public double PaddingNum
		{
			// Reads only the left edge, treating the padding as uniform.
			get { return Padding.Left; }
			set
			{
				// SetProperty runs on a local copy only to compare old and new values and raise
				// the PaddingNum notification. The real store goes through Padding as a uniform
				// Thickness, so 12 gives 12 on all four sides.
				double prev = Padding.Left;
				if (SetProperty(ref prev, value, nameof(PaddingNum)))
				{
					Padding = new Thickness(value);
				}
			}
		}
		/// <summary>
		/// Fixed range 0..200 with steps of 1 and 10, exposed for binding; PaddingNum itself does
		/// not enforce these limits.
		/// </summary>
		public double PaddingMin
		{
			get { return 0; }
		}
		public double PaddingMax
		{
			get { return 200; }
		}
		public double PaddingSmallChange
		{
			get { return 1; }
		}
		public double PaddingLargeChange
		{
			get { return 10; }
		}


		public CornerRadius CornerRadius
		{
			get { return _fbSubtitlesProps.CornerRadius; }
			set
			{
				if(SetProperty(ref _fbSubtitlesProps.CornerRadius, value))
				{
					OnPropertyChanged(nameof(CornerRadiusNum));
				}
			}
		}
		public double CornerRadiusNum
		{
			get { return CornerRadius.TopLeft; }
			set
			{
				// Same local-copy comparison as PaddingNum; the value is stored as a uniform
				// CornerRadius on all four corners.
				double prev = CornerRadius.TopLeft;
				if (SetProperty(ref prev, value, nameof(CornerRadiusNum)))
				{
					CornerRadius = new CornerRadius(value);
				}
			}
		}
		/// <summary>
		/// Fixed range 0..50 with steps of 1 and 5, exposed for binding; CornerRadiusNum does not
		/// enforce these limits.
		/// </summary>
		public double CornerRadiusMin
		{
			get { return 0; }
		}
		public double CornerRadiusMax
		{
			get { return 50; }
		}
		public double CornerRadiusSmallChange
		{
			get { return 1; }
		}
		public double CornerRadiusLargeChange
		{
			get { return 5; }
		}

		public void Init()
		{
			// Rebuilds both BBColor objects from the stored strings. Each assignment subscribes
			// the new color and writes its ToString back into the props.
			ForegroundColor = BBColor.ColorFromString(Foreground);
			BackgroundColor = BBColor.ColorFromString(Background);
		}


		public MOSubtitles() : base()
		{
			// Starts with default colors, so the Foreground and Background setters have a BBColor
			// to update.
			ForegroundColor = new BBColor();
			BackgroundColor = new BBColor();
		}
	}
}

/*
 * Provides WPF binding converters for the editor's views. Some close a shared generic enum
 * converter over specific enum types, some map a single value (font family to display name, object
 * type to visibility, fraction to percent), and two combine several bound values into a Rect or a
 * copied array. Converters that return Binding.DoNothing or throw NotSupportedException from
 * ConvertBack are one-way only.
 */
using FBThirdPartyToolkit;
using FBEditorCore;
using FBUtils;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace FBProEditorUI.Data
{
	/// <summary>
	/// Closes the generic EnumTypeConverter over a single enum, giving XAML a non-generic type it
	/// can declare as a resource.
	/// </summary>
	public class ToolPanelConverter : EnumTypeConverter<FBToolPanelItem>
	{ }

	public class PropsPanelConverter : EnumTypeConverter<FBPropsPanelItem>
	{ }

	public class TextPanelConverter : EnumTypeConverter<FBTextPanelItem>
	{ }


	public class MediaFileTypeConverter : EnumTypeConverter<FBMediaFileType>
	{ }

	public class TextAlignmentTypeConverter : EnumTypeConverter<TextAlignment>
	{ }

	public class FontFamilyConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			String res = null;
			if (value is FontFamily)
			{
				var fontFamily = value as FontFamily;
				// A source such as "./Fonts/#Name" yields "Name", the part after the first '#'; a
				// plain family name is used as is.
				if (fontFamily.Source.Contains("#"))
				{
					res = fontFamily.Source.Split('#')[1];
				}
				else
				{
					res = fontFamily.Source;
				}
				// Maps this one font's family name to its shorter display name.
				if (res == "DM Sans 14pt")
				{
					res = "DM Sans";
				}
			}
			// Any value that is not a FontFamily gives null.
			return res;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}

	public class ObjectTypeToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Compares only the short runtime type name, without its namespace, against the
			// parameter string; a null value or a non-string parameter collapses the element.
			return value != null && parameter is string && value.GetType().Name == parameter as string ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Binding.DoNothing;
		}
	}

	public class Double1to100Converter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// The view shows a percentage of a stored fraction, e.g. 0.25 becomes 25, and
			// ConvertBack turns 25 back into 0.25.
			return System.Convert.ToDouble(value) * 100;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return System.Convert.ToDouble(value) / 100;
		}
	}

	public class ScrollViewerViewportConverter : IMultiValueConverter
	{
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			// Expects x, y, width and height in that order; any other count of values yields null.
			if (values.Length == 4)
			{
				var x = System.Convert.ToDouble(values[0]);
				var y = System.Convert.ToDouble(values[1]);
				var width = System.Convert.ToDouble(values[2]);
				var height = System.Convert.ToDouble(values[3]);
				return new Rect(x, y, width, height);
			}
			return null;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	/// <summary>The bound values as one array, e.g. a script's code and "in" / "out" for AnimationScriptApplyCommand.</summary>
	public class ValuesConverter : IMultiValueConverter
	{
		/// <summary>
		/// Returns a shallow copy, so the result does not share the array that the binding passes
		/// in.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) => values.Clone();

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
	}
}

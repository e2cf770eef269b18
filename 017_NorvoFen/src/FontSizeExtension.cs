/*
 * Markup extension that returns its Size as a double; the FontSizeConverter attribute lets XAML
 * give Size as a string for that converter to parse.
 */
using System;
using System.Windows;
using System.Windows.Markup;

namespace NorvoFen
{
    public class FontSizeExtension : MarkupExtension
    {
		[System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
		public double Size { get; set; }

        public FontSizeExtension()
        {
            Size = 0.0;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this.Size;
        }
    }
}

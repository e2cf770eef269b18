// Stands in for Syncfusion.Shared.Wpf: ChromelessWindow as a plain window, and UpDown, a number box
// with up/down buttons (template in Themes/Generic.xaml).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]

namespace Syncfusion.Windows.Shared
{
    /// <summary>
    /// Adds nothing to Window, so the system title bar and border stay, unlike the Syncfusion
    /// ChromelessWindow, which draws its own.
    /// </summary>
    public class ChromelessWindow : Window
    {
    }

    /// <summary>
    /// Steps Value by 1 within MinValue..MaxValue; Value is rounded to NumberDecimalDigits and
    /// ValueChanged is raised on every change.
    /// </summary>
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
    public class UpDown : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double?), typeof(UpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, (d, v) => ((UpDown)d).Coerce((double?)v)));

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(UpDown), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(UpDown), new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty NumberDecimalDigitsProperty =
            DependencyProperty.Register("NumberDecimalDigits", typeof(int), typeof(UpDown), new PropertyMetadata(2, (d, e) => d.CoerceValue(ValueProperty)));

        private TextBox textBox;

        static UpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(UpDown), new FrameworkPropertyMetadata(typeof(UpDown)));
        }

        public event PropertyChangedCallback ValueChanged;

        public double? Value { get { return (double?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public double MinValue { get { return (double)GetValue(MinValueProperty); } set { SetValue(MinValueProperty, value); } }
        public double MaxValue { get { return (double)GetValue(MaxValueProperty); } set { SetValue(MaxValueProperty, value); } }
        public int NumberDecimalDigits { get { return (int)GetValue(NumberDecimalDigitsProperty); } set { SetValue(NumberDecimalDigitsProperty, value); } }

        private double? Coerce(double? value)
        {
            return value.HasValue ? Math.Round(Math.Max(MinValue, Math.Min(MaxValue, value.Value)), NumberDecimalDigits) : value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (UpDown)d;
            upDown.ShowValue();
            upDown.ValueChanged?.Invoke(d, e);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (textBox != null)
            {
                textBox.LostFocus += (s, e) => ReadText();
                textBox.KeyDown += (s, e) => { if (e.Key == Key.Enter) ReadText(); };
            }
            if (GetTemplateChild("PART_Up") is ButtonBase up)
                up.Click += (s, e) => Value = (Value ?? 0) + 1;
            if (GetTemplateChild("PART_Down") is ButtonBase down)
                down.Click += (s, e) => Value = (Value ?? 0) - 1;
            ShowValue();
        }

        /// <summary>Takes the typed number; text that is not a number puts the current value back.</summary>
        private void ReadText()
        {
            if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
                Value = value;
            ShowValue();
        }

        private void ShowValue()
        {
            if (textBox != null)
                textBox.Text = Value?.ToString("F" + NumberDecimalDigits, CultureInfo.CurrentCulture) ?? "";
        }
    }
}

// Stands in for FBThirdPartyToolkit.MahApps.NumericUpDown (the toolkit's MahApps number box): a text
// box with up/down buttons that steps Value by Interval within Minimum..Maximum
// (template in Themes/Generic.xaml).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FBThirdPartyToolkit.MahApps
{
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Up", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_Down", Type = typeof(ButtonBase))]
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((NumericUpDown)d).ShowValue(), (d, v) => ((NumericUpDown)d).Clamp((double?)v)));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        /// <summary>
        /// Maximum is not coerced here, so a Maximum below Minimum makes every value Minimum;
        /// MahApps raises such a Maximum to Minimum.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty IntervalProperty =
            DependencyProperty.Register("Interval", typeof(double), typeof(NumericUpDown), new PropertyMetadata(1.0));

        private TextBox textBox;

        static NumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
        }

        public double? Value { get { return (double?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double Interval { get { return (double)GetValue(IntervalProperty); } set { SetValue(IntervalProperty, value); } }

        private double? Clamp(double? value)
        {
            return value.HasValue ? Math.Max(Minimum, Math.Min(Maximum, value.Value)) : value;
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
                up.Click += (s, e) => Step(Interval);
            if (GetTemplateChild("PART_Down") is ButtonBase down)
                down.Click += (s, e) => Step(-Interval);
            ShowValue();
        }

        /// <summary>
        /// Only the arrow keys step the value in this stub; MahApps's NumericUpDown also steps it
        /// on the mouse wheel.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                ReadText();
                Step(e.Key == Key.Up ? Interval : -Interval);
                e.Handled = true;
            }
        }

        private void Step(double delta)
        {
            Value = (Value ?? 0) + delta;
        }

        /// <summary>Takes the typed number; text that is not a number puts the current value back.</summary>
        private void ReadText()
        {
            if (textBox == null)
                return;
            if (string.IsNullOrWhiteSpace(textBox.Text))
                Value = null;
            else if (double.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value))
                Value = value;
            ShowValue();
        }

        private void ShowValue()
        {
            if (textBox != null)
                textBox.Text = Value?.ToString(CultureInfo.CurrentCulture) ?? "";
        }
    }
}

/*
 * Wraps the slVideoVolume slider as a volume control that reuses RangeBase's Value property and
 * ValueChanged event, so it can be bound and handled like a slider. Focus is passed on to the
 * inner slider. A press anywhere on the track jumps the slider straight to the point clicked.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FBEditorControls
{
    /// <summary>
    /// Interaction logic for Volume.xaml
    /// </summary>
    public partial class Volume : UserControl
    {
        public static readonly DependencyProperty ValueProperty = RangeBase.ValueProperty.AddOwner(typeof(Volume));
        
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        #region ValueChanged event handling
        public static readonly RoutedEvent ValueChangedEvent = RangeBase.ValueChangedEvent.AddOwner(typeof(Volume)); 
            
        public event RoutedPropertyChangedEventHandler<double> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }
        #endregion
        
        public Volume()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Hides UIElement.Focus so that focusing this control focuses the slider inside it.
        /// </summary>
        public new bool Focus()
        {
            return this.slVideoVolume.Focus();
        }

        private void slVideoVolume_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Maps the press to a value, allowing a 5 px inset on each side of the track, then
            // rounds and clamps it to 0..Maximum. Example: width 110 and Maximum 100, a click at x
            // = 60 gives (60 − 5) / 100 × 100 = 55.
            double x = System.Math.Round((e.GetPosition(this.slVideoVolume).X - 5) / (this.slVideoVolume.ActualWidth - 10) * this.slVideoVolume.Maximum);
            this.slVideoVolume.Value = System.Math.Max(0, System.Math.Min(x, this.slVideoVolume.Maximum));
        }
    }
}

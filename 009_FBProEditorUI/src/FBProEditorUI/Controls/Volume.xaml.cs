/*
 * Wraps a slider named slVideoVolume. It takes the RangeBase Value property and ValueChanged
 * routed event as its own through AddOwner, and a left click moves the slider straight to the
 * clicked position.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FBProEditorUI.Controls
{
  /// <summary>
  /// Interaction logic for Volume.xaml
  /// </summary>
  public partial class Volume : UserControl
  {
    public double Value
    {
      get { return (double)GetValue(ValueProperty); }
      set { SetValue(ValueProperty, value); }
    }

    public static readonly DependencyProperty ValueProperty = RangeBase.ValueProperty.AddOwner(typeof(Volume));

    public event RoutedPropertyChangedEventHandler<double> ValueChanged
    {
      add { AddHandler(ValueChangedEvent, value); }
      remove { RemoveHandler(ValueChangedEvent, value); }
    }

    public static readonly RoutedEvent ValueChangedEvent = RangeBase.ValueChangedEvent.AddOwner(typeof(Volume));


    public Volume()
    {
      InitializeComponent();
    }

    new public bool Focus()
    {
      return slVideoVolume.Focus();
    }

    private void slVideoVolume_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // The click X is mapped onto the range 0..Maximum, leaving a 5-pixel inset at each end of
      // the track. For example, with width 210, Maximum 100 and a click at X 105, the value is
      // (105-5)/200*100 = 50. Clicks in the insets are clamped to 0 or Maximum.
      double dVal = Math.Round((e.GetPosition(slVideoVolume).X - 5) / (slVideoVolume.ActualWidth - 10) * slVideoVolume.Maximum);
      slVideoVolume.Value = Math.Max(0, Math.Min(dVal, slVideoVolume.Maximum));
    }
  }
}

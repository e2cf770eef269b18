/*
 * Lets a Slider jump to the pressed point and keep dragging from there. Setting MoveToPointOnDrag
 * hooks or unhooks a preview mouse-down handler. That handler turns the press position into a
 * value between Minimum and Maximum, then queues a synthetic press on the track's thumb so the
 * thumb takes over the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace BBCustomControlsNew
{
    public class SliderTools : DependencyObject
    {
        public static readonly DependencyProperty MoveToPointOnDragProperty =
           DependencyProperty.RegisterAttached("MoveToPointOnDrag", typeof(bool), typeof(SliderTools), new PropertyMetadata()
           {
               PropertyChangedCallback = (DependencyObject o, DependencyPropertyChangedEventArgs e) =>
               {
                   // Attaching the flag to anything but a Slider throws here. Removing the handler
                   // first means setting true twice hooks it once.
                   var slider = (Slider)o;
                   slider.PreviewMouseLeftButtonDown -= Slider_PreviewMouseLeftButtonDown;
                   if ((bool)e.NewValue)
                   {
                       slider.PreviewMouseLeftButtonDown += Slider_PreviewMouseLeftButtonDown;
                   }
               }
           });

        public static bool GetMoveToPointOnDrag(DependencyObject obj)
        {
            return (bool)obj.GetValue(MoveToPointOnDragProperty);
        }

        public static void SetMoveToPointOnDrag(DependencyObject obj, bool value)
        {
            obj.SetValue(MoveToPointOnDragProperty, value);
        }

        private static void Slider_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var slider = sender as Slider;
            // Without a template part named PART_Track, the press is left to the slider's normal
            // handling.
            var track = slider.Template.FindName("PART_Track", slider) as Track;

            if (track != null)
            {
                double value = slider.Value;
                var outerBorder = slider.Template.FindName("OuterBorder", slider) as Border;

                if (slider.Orientation == Orientation.Horizontal)
                {
                    // OuterBorder margins come off both position and length. For example, width
                    // 200, margins 10 and 10, and a press at X=60 give 50/180 ≈ 0.28, so a range
                    // of 0..100 gives Value ≈ 27.8.
                    var p = e.GetPosition(slider).X - (outerBorder != null ? outerBorder.Margin.Left : 0);
                    var w = slider.ActualWidth - (outerBorder != null ? outerBorder.Margin.Left + outerBorder.Margin.Right : 0);
                    value = p / w;
                }
                else
                {
                    var p = e.GetPosition(slider).Y - (outerBorder != null ? outerBorder.Margin.Top : 0);
                    var w = slider.ActualHeight - (outerBorder != null ? outerBorder.Margin.Top + outerBorder.Margin.Bottom : 0);
                    // Y grows downward while a vertical slider's value grows upward, hence 1 minus
                    // the fraction.
                    value = 1 - (p / w);
                }

                slider.Value = slider.Minimum + value * (slider.Maximum - slider.Minimum);

                MouseButtonEventArgs newArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, e.ChangedButton);
                newArgs.RoutedEvent = UIElement.MouseLeftButtonDownEvent;
                newArgs.Source = slider;

                slider.Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
                {
                    track.Thumb.RaiseEvent(newArgs);
                }));
            }
        }
    }
}

/*
 * Routed event arguments carrying one double time value, which only the constructor sets.
 */
namespace FBEditorControls
{
    using System.Windows;

    public class VideoTimeEventArgs : RoutedEventArgs
    {
        public double Time { get; private set; }

        public VideoTimeEventArgs(RoutedEvent id, double time) : base(id)
        {
            this.Time = time;
        }
    }
}

/*
 * Routed event arguments that carry a video state kind and a boolean result, set once at
 * construction.
 */
namespace FBEditorControls
{
    using System.Windows;

    public class VideoStateEventArgs : RoutedEventArgs
    {
        public VideoStateKind Kind { get; private set; }

        public bool Result { get; private set; }

        public VideoStateEventArgs(RoutedEvent id, VideoStateKind kind, bool result) : base(id)
        {
            this.Kind = kind;
            this.Result = result;
        }
    }
}

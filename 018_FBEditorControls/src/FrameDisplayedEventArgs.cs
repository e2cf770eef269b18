/*
 * Event data holding one public long field, an audio sample index.
 */
namespace FBEditorControls
{
    public class FrameDisplayedEventArgs
    {
        public long i64AudioSampleIndex;
    }
}

// Stand-in for the engine's detector of drawn shapes (arrows, rectangles, circles) in a picture. The
// stand-in recognises nothing.
using System.Windows;
using System.Windows.Media.Imaging;

namespace FBEditorCore
{
    /// <summary>The bounds of each shape found.</summary>
    public class TObjectsDetectorResultCore
    {
        public Rect[] Arrows = new Rect[0];
        public Rect[] Rectangles = new Rect[0];
        public Rect[] Circles = new Rect[0];
    }

    public static class TObjectDetectorCore
    {
        /// <summary>Null when no shape is found, as always here.</summary>
        public static TObjectsDetectorResultCore DetectObjects(BitmapSource pImage, bool bReserved)
        {
            return null;
        }
    }
}

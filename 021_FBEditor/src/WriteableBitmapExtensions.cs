/*
 * Extension methods that encode a WriteableBitmap as a single-frame PNG or JPEG file at the given
 * path.
 */
using System.Windows.Media.Imaging;
using System.IO;

namespace FBEditor
{
    public static class WriteableBitmapExtensions
    {
        public static void SaveAsPng(this WriteableBitmap bitmap, string filePath)
        {
            // FileMode.Create makes a new file or overwrites an existing one, and the using block
            // closes it after encoding.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(fs);
            }
        }

        public static void SaveAsJpeg(this WriteableBitmap bitmap, string filePath, int quality = 90)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                // The quality value, 90 by default, is passed to JpegBitmapEncoder.QualityLevel,
                // which accepts 1 to 100.
                var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(fs);
            }
        }
    }
}

/*
 * Finds vertical and horizontal lines in a bitmap so rectangle edges can snap to them. The
 * constructor scans the whole image once with GetVHLines into one byte array per direction and
 * wraps each in a LinesArray. Later lookups use only those arrays, so the bitmap can be disposed
 * after the constructor returns.
 */
using System.Drawing;

namespace FBRecorderWPFTest
{
    /// <summary>
    /// /////////////////////////////////////////////////////////////////////////
    /// </summary>
    public enum VertHoriLinesAlign
    {
        /// <summary>
        /// RegionSelection uses End for left and top edges and Start for right and bottom edges.
        /// </summary>
        Start, End, Nearest
    }

    /// <summary>
    /// /////////////////////////////////////////////////////////////////////////
    /// </summary>
    public partial class VertHoriLinesOnBitmap
    {
        public VertHoriLinesOnBitmap(Bitmap bmp, byte threshold, int spanSize)
        {
            // for TestMethodDebug
            if (bmp == null)
            {
                // A null bitmap is replaced by a 1920x1080 image with one filled black rectangle.
                bmp = new Bitmap(1920, 1080);
                Graphics gr = Graphics.FromImage(bmp);
                gr.FillRectangle(Brushes.Black, 700, 99, 500, 400);
                gr.Dispose();
            }

            int width = bmp.Width; int height = bmp.Height;
            byte[] vert; byte[] hori;
            GetVHLines(bmp, 0, 0, width, height, threshold, out vert, out hori);

            vertLines = new LinesArray(vert, 0, threshold, false);
            horiLines = new LinesArray(hori, 0, threshold, false);
        }

        public int GetVerticalLine(int x, int top, int height, VertHoriLinesAlign align, int spanSize, out bool ixIsDifferent)
        {
            // The coordinate is moved back by one before the lookup; ixIsDifferent comes from
            // GetNearestLine.
            return vertLines.GetNearestLine(x - 1, top, height, spanSize, align, out ixIsDifferent);
        }

        public int GetHorizontalLine(int y, int left, int width, VertHoriLinesAlign align, int spanSize, out bool ixIsDifferent)
        {
            return horiLines.GetNearestLine(y - 1, left, width, spanSize, align, out ixIsDifferent);
        }

        #region private vars ---------------------------------------------
        private LinesArray vertLines;
        private LinesArray horiLines;
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Size = System.Windows.Size;
using System.Threading;


namespace PrideVex
{
    /// <summary>
    /// Содержит данные о вертикальных и горизонтальных линиях на найденнном bitmap изображении
    /// </summary>
    public class VertHoriLinesOnBitmap
    {
        /// <summary>
        /// Run of marked pixels along one row or column; Begin and End are both inclusive indices.
        /// </summary>
        private class VHLine
        {
            public int Begin;
            public int End;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public bool Intersects(int begin, int end)
            {
                // The overlap test is strict, so two ranges that only touch, e.g. [0,5] and [5,9],
                // do not intersect.
                return Math.Max(Begin, begin) < Math.Min(End, end);
            }
        }
        private VHLine[][] vertLines;
        private VHLine[][] horiLines;

        /// <summary>
        /// Создаёт экземпляр класса, генерирует данные о линиях по изображению
        /// </summary>
        /// <param name="sourceBitmap">Изображение</param>
        /// <param name="threshold">Чувствительность линий теней. (0  - нет теней)</param> 
        /// <param name="minLineLength">Длина линии в пикселах для учёта</param>
        public VertHoriLinesOnBitmap(Bitmap sourceBitmap, byte threshold, int minLineLength)
        {
            GenerateFromBitmap(sourceBitmap, threshold, minLineLength, null);
        }

        /// <summary>
        /// Создаёт экземпляр класса, генерирует данные о линиях по изображению
        /// </summary>
        /// <param name="sourceBitmap">Изображение</param>
        /// <param name="threshold">Чувствительность линий теней. (0  - нет теней)</param> 
        /// <param name="minLineLength">Длина линии в пикселах для учёта</param>
        public VertHoriLinesOnBitmap(Bitmap sourceBitmap, byte threshold, int minLineLength, CancellationToken? cancelToken)
        {
            GenerateFromBitmap(sourceBitmap, threshold, minLineLength, cancelToken);
        }

        /// <summary>
        /// Создаёт экземпляр класса, генерирует данные о линиях по изображению
        /// </summary>
        /// <param name="pixelBuffer">Буфер варьбазовых пикселей</param>
        /// <param name="srcWidth">Ширина изображения</param>       
        /// <param name="srcHeight">Высота изображения</param>
        /// <param name="stride">Длина строки</param>
        /// <param name="threshold">Чувствительность линий теней. (0  - нет теней)</param> 
        /// <param name="minLineLength">Длина линии в пикселах для учёта</param>
        public VertHoriLinesOnBitmap(byte[] pixelBuffer, int srcWidth, int srcHeight, int stride, byte threshold, int minLineLength, CancellationToken? cancelToken)
        {
            GenerateFromBitmap(pixelBuffer, srcWidth, srcHeight, stride, threshold, minLineLength, cancelToken);
        }

        /// <summary>
        /// Генерирует данные о линиях по изображению
        /// </summary>
        /// <param name="sourceBitmap">Изображение</param> 
        /// <param name="threshold">Чувствительность линий теней. (0  - нет теней)</param> 
        /// <param name="minLineLength">Длина линии в пикселах для учёта </param>
        private void GenerateFromBitmap(Bitmap sourceBitmap, byte threshold, int minLineLength, CancellationToken? cancelToken)
        {
            var srcWidth = sourceBitmap.Width;
            var srcHeight = sourceBitmap.Height;
            // The bitmap is read as 32bpp ARGB, so each pixel is 4 bytes in B,G,R,A order; the
            // loops below rely on this.
            var srcData = sourceBitmap.LockBits(new Rectangle(0, 0, srcWidth, srcHeight), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var stride = srcData.Stride;
            var pixelBuffer = new byte[stride * srcData.Height];
            System.Runtime.InteropServices.Marshal.Copy(srcData.Scan0, pixelBuffer, 0, pixelBuffer.Length);
            // Unlocked before the cancel check so the bitmap is not left locked when cancellation
            // throws.
            sourceBitmap.UnlockBits(srcData);
            if (cancelToken.HasValue && cancelToken.Value.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }

            GenerateFromBitmap(pixelBuffer, srcWidth, srcHeight, stride, threshold, minLineLength, cancelToken);
        }

        /// <summary>
        /// Генерирует данные о линиях по изображению
        /// </summary>
        /// <param name="pixelBuffer">Буфер варьбазовых пикселей</param>
        /// <param name="srcWidth">Ширина изображения</param>       
        /// <param name="srcHeight">Высота изображения</param>
        /// <param name="stride">Длина строки</param>
        /// <param name="threshold">Чувствительность линий теней. (0  - нет теней)</param> 
        /// <param name="minLineLength">Длина линии в пикселах для учёта</param>  
        private void GenerateFromBitmap(byte[] pixelBuffer, int srcWidth, int srcHeight, int stride, byte threshold, int minLineLength, CancellationToken? cancelToken)
        {
            bool[] grayWidth = new bool[srcWidth * srcHeight];

            int byteOffset = 1;
            int offset = 0;
            int a = 0;
            bool ispoit = false;

            // Starting at 1 leaves row 0 and column 0 unmarked, since they have no upper or left
            // neighbour.
            for (int y = 1; y < srcHeight; y++)
            {
                for (int x = 1; x < srcWidth; x++)
                {
                    if (cancelToken.HasValue && cancelToken.Value.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    offset = y * stride + x * 4;

                    // Compares the B,G,R bytes with the pixel to the left, 4 bytes back; alpha is
                    // not compared. Dividing by byteOffset, which is 1, changes nothing.
                    var p = Math.Abs(pixelBuffer[offset - 4] - pixelBuffer[offset]) / byteOffset;
                    offset++;

                    var b = Math.Abs(pixelBuffer[offset - 4] - pixelBuffer[offset]) / byteOffset;
                    offset++;

                    var g = Math.Abs(pixelBuffer[offset - 4] - pixelBuffer[offset]) / byteOffset;

                    // A pixel is marked if the summed horizontal difference exceeds threshold;
                    // with threshold 0 any difference counts.
                    if (p + b + g > threshold)
                    {
                        ispoit = true;
                    }
                    else
                    {
                        // Returns to the blue byte to compare the same channels with the pixel one
                        // row up.
                        offset -= 2;

                        a = Math.Abs(pixelBuffer[offset - stride] - pixelBuffer[offset]);
                        offset++;

                        b = Math.Abs(pixelBuffer[offset - stride] - pixelBuffer[offset]);
                        offset++;

                        g = Math.Abs(pixelBuffer[offset - stride] - pixelBuffer[offset]);

                        if (a + b + g > threshold)
                        {
                            ispoit = true;
                        }
                        else
                        {
                            ispoit = false;
                        }
                    }

                    grayWidth[x + y * srcWidth] = ispoit;
                }
            }

            horiLines = new VHLine[srcHeight][];
            for (var y = 0; y < srcHeight; y++)
            {
                var tLines = new List<VHLine>();
                // start = srcWidth means "no open run"; a marked pixel opens a run at x.
                var start = srcWidth;

                for (var x = 0; x < srcWidth; x++)
                {
                    if (cancelToken.HasValue && cancelToken.Value.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    if (grayWidth[x + srcWidth * y])
                    {
                        if (start > x) start = x;
                    }
                    else
                    {
                        // At an unmarked pixel the run covers start..x-1, so its length is x -
                        // start; with no open run this is negative and nothing is added.
                        if (x - start >= minLineLength) tLines.Add(
                            new VHLine { Begin = start, End = x - 1 });
                        start = srcWidth;
                    }
                }

                // Closes a run that reaches the right edge; e.g. start 90 on width 100 gives
                // length 10.
                if (srcWidth - start >= minLineLength) tLines.Add(
                    new VHLine { Begin = start, End = srcWidth - 1 });

                // Rows without runs stay null; GetLine checks for this.
                if (tLines.Count > 0) horiLines[y] = tLines.ToArray();
            }

            vertLines = new VHLine[srcWidth][];
            for (var x = 0; x < srcWidth; x++)
            {
                var tLines = new List<VHLine>();
                var start = srcHeight;

                for (var y = 0; y < srcHeight; y++)
                {
                    if (cancelToken.HasValue && cancelToken.Value.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    if (grayWidth[x + srcWidth * y])
                    {
                        if (start > y) start = y;
                    }
                    else
                    {
                        if (y - start >= minLineLength)
                        {
                            tLines.Add(new VHLine { Begin = start, End = y - 1 });
                        }

                        start = srcHeight;
                    }
                }

                if (srcHeight - start >= minLineLength) tLines.Add(
                    new VHLine { Begin = start, End = srcHeight - 1 });

                if (tLines.Count > 0) vertLines[x] = tLines.ToArray();
            }
        }

        /// <summary>
        /// Найти положение вертикальной линии
        /// </summary>
        /// <param name="pos">Позиция в пикселах на изображении</param>
        /// <param name="start">Начало диапазона в пикселах</param>
        /// <param name="end">Конец диапазона в пикселах</param>
        /// <param name="align">Возможное смещение относительно позиции</param> 
        /// <param name="areaSize">Размер поиска окрестностей</param>
        /// <param name="found">Выходная переменная, была ли найдена линия</param>
        /// <returns>Позиция найденной линии или originPos</returns>
        public int GetVerticalLine(int pos, int start, int end, VertHoriLinesAlign align, int areaSize, out bool found)
        {
            return GetLine(vertLines, pos, start, end, align, areaSize, out found);
        }

        /// <summary>
        /// Найти положение горизонтальной линии
        /// </summary>
        /// <param name="pos">Позиция в пикселах на изображении</param>
        /// <param name="start">Начало диапазона в пикселах</param>
        /// <param name="end">Конец диапазона в пикселах</param>
        /// <param name="align">Возможное смещение относительно позиции</param> 
        /// <param name="areaSize">Размер поиска окрестностей</param>
        /// <param name="found">Выходная переменная, была ли найдена линия</param>
        /// <returns>Позиция найденной линии или originPos</returns>
        public int GetHorizontalLine(int pos, int start, int end, VertHoriLinesAlign align, int areaSize, out bool found)
        {
            return GetLine(horiLines, pos, start, end, align, areaSize, out found);
        }

        /// <summary>
        /// Найти положение линии
        /// </summary>
        /// <param name="lines">Вертикальные или горизонтальные линии</param>
        /// <param name="pos">Позиция в пикселах на изображении</param>
        /// <param name="start">Начало диапазона в пикселах</param>
        /// <param name="end">Конец диапазона в пикселах</param>
        /// <param name="align">Возможное смещение относительно позиции</param>        
        /// <param name="areaSize">Размер поиска окрестностей</param>
        /// <param name="found">Выходная переменная, была ли найдена линия</param>
        /// <returns>Позиция найденной линии или originPos</returns>
        private int GetLine(VHLine[][] lines, int pos, int start, int end, VertHoriLinesAlign align, int areaSize, out bool found)
        {
            if (pos >= 0 && pos < lines.Length)
            {
                found = true;

                // Checks 2*areaSize-1 positions; with areaSize 0 or less the loop does not run and
                // found becomes false.
                for (var i = 1; i < areaSize * 2; i++)
                {
                    var iPos = pos;
                    switch (align)
                    {
                        case VertHoriLinesAlign.Start:
                            // Start scans from pos-(areaSize-1) upward to pos+(areaSize-1); End
                            // scans the same span downward.
                            iPos -= areaSize - i;
                            break;
                        case VertHoriLinesAlign.End:
                            iPos += areaSize - i;
                            break;
                        case VertHoriLinesAlign.Nearest:
                            if (i > 1)
                            {
                                // Nearest moves outward from pos in turn: offsets 0, -1, +1, -2,
                                // +2, and so on.
                                iPos += i % 2 == 0 ? -(i / 2) : (i - 1) / 2;
                            }
                            break;
                    }

                    // Clamping means positions outside the image are checked at the edge row or
                    // column, which can repeat it.
                    int aPos = Math.Min(Math.Max(0, iPos), lines.Length - 1);
                    if (lines[aPos] != null)
                    {
                        foreach (var line in lines[aPos])
                        {
                            if (line.Intersects(start, end))
                            {
                                return aPos;
                            }
                        }
                    }
                }
            }

            // Also reached when pos is outside the image; pos is then returned unchanged.
            found = false;
            return pos;
        }
    }
}
